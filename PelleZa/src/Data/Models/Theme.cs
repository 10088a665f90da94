using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace PelleZa.Data.Models;

/// <summary>
/// A custom colour theme as stored in a theme .zmb file: brush resource keys mapped to colour
/// strings (#AARRGGBB), plus style overrides such as "WindowBackdrop".
/// </summary>
public class Theme
{
    /// <summary>
    /// Marks the file as a theme for the .zmb import, which reads "fileType" first.
    /// </summary>
    [JsonPropertyName("fileType")]
    public string FileType { get; set; } = "Theme";

    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    [JsonPropertyName("displayName")]
    public string DisplayName { get; set; } = string.Empty;

    [JsonPropertyName("author")]
    public string Author { get; set; } = string.Empty;

    [JsonPropertyName("description")]
    public string Description { get; set; } = string.Empty;

    [JsonPropertyName("isDark")]
    public bool IsDark { get; set; } = true;

    [JsonPropertyName("colorTokens")]
    public Dictionary<string, string> ColorTokens { get; set; } = new();

    [JsonPropertyName("styleOverrides")]
    public Dictionary<string, string> StyleOverrides { get; set; } = new();
}
