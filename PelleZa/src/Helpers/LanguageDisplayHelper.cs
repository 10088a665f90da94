/*
 * Turns a language tag or name into a short English display name. Tags are looked up in .NET
 * culture data, and anything else falls back to title-casing the input.
 */
using System;
using System.Globalization;

namespace PelleZa.Helpers;

public static class LanguageDisplayHelper
{
    public static string Normalize(string language)
    {
        if (string.IsNullOrWhiteSpace(language))
        {
            return string.Empty;
        }

        string trimmed = language.Trim();
        string normalized = trimmed.Replace('_', '-');
        if (normalized.Equals("en", StringComparison.OrdinalIgnoreCase) ||
            normalized.Equals("en-us", StringComparison.OrdinalIgnoreCase) ||
            normalized.Equals("en-gb", StringComparison.OrdinalIgnoreCase))
        {
            return "English";
        }

        // Hyphenated or short inputs are tried as culture tags. For example, "pt_BR" becomes
        // "pt-BR", whose EnglishName "Portuguese (Brazil)" is cut at " (" to "Portuguese".
        if (normalized.Contains('-', StringComparison.Ordinal) || normalized.Length <= 3)
        {
            try
            {
                string englishName = CultureInfo.GetCultureInfo(normalized).EnglishName;
                int nativeNameIndex = englishName.IndexOf(" (", StringComparison.Ordinal);
                return nativeNameIndex > 0 ? englishName[..nativeNameIndex] : englishName;
            }
            catch
            {
                // Fall through to a title-cased language word below.
            }
        }

        // Reached by longer names and by tags that fail lookup. Uses the trimmed text with
        // underscores kept, so "klingon" becomes "Klingon".
        return CultureInfo.InvariantCulture.TextInfo.ToTitleCase(trimmed);
    }
}
