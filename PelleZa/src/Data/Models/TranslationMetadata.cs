using System.Text.Json.Serialization;

namespace PelleZa.Data.Models;

/// <summary>
/// The "metadata" object of an exported translation file: which language it holds, who made it and
/// for which client version.
/// </summary>
public class TranslationMetadata
{
    [JsonPropertyName("languageCode")]
    public string LanguageCode { get; set; } = string.Empty;

    [JsonPropertyName("contributorName")]
    public string? ContributorName { get; set; }

    [JsonPropertyName("clientVersion")]
    public string? ClientVersion { get; set; }

    [JsonPropertyName("translationVersion")]
    public string? TranslationVersion { get; set; }

    [JsonPropertyName("translationCount")]
    public int TranslationCount { get; set; }
}
