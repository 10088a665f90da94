using System;
using System.Collections.Generic;

namespace PelleZa.Services.Localization;

/// <summary>
/// Central definition of the languages WELVAREN ships UI for.
/// </summary>
public static class LanguageSupport
{
    /// <summary>
    /// Specific cultures offered as UI languages.
    /// </summary>
    public static readonly string[] CoreLanguageCodes =
    {
        "en-GB", "en-US", "fr-FR", "de-DE", "es-ES", "it-IT", "nl-NL",
        "pt-PT", "pt-BR", "ru-RU", "pl-PL", "tr-TR", "zh-CN", "zh-TW",
        "ja-JP", "ko-KR", "sv-SE", "nb-NO", "da-DK", "fi-FI",
        "cs-CZ", "hu-HU", "ro-RO", "el-GR", "he-IL", "ar-SA"
    };

    /// <summary>Two-letter language -> preferred core culture(s), most preferred first.</summary>
    public static readonly Dictionary<string, List<string>> PreferredCultureMap =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["en"] = new() { "en-GB", "en-US" },
            ["pt"] = new() { "pt-PT", "pt-BR" },
            ["zh"] = new() { "zh-CN", "zh-TW" },
            ["ja"] = new() { "ja-JP" },
            ["ko"] = new() { "ko-KR" },
            ["fr"] = new() { "fr-FR" },
            ["de"] = new() { "de-DE" },
            ["es"] = new() { "es-ES" },
            ["it"] = new() { "it-IT" },
            ["nl"] = new() { "nl-NL" },
            ["ru"] = new() { "ru-RU" },
            ["pl"] = new() { "pl-PL" },
            ["tr"] = new() { "tr-TR" },
            ["sv"] = new() { "sv-SE" },
            ["nb"] = new() { "nb-NO" },
            ["da"] = new() { "da-DK" },
            ["fi"] = new() { "fi-FI" },
            ["cs"] = new() { "cs-CZ" },
            ["hu"] = new() { "hu-HU" },
            ["ro"] = new() { "ro-RO" },
            ["el"] = new() { "el-GR" },
            ["he"] = new() { "he-IL" },
            ["ar"] = new() { "ar-SA" }
        };
}
