using System.Text.Json.Serialization;

namespace SteamServerQuery.Models;

/// <summary>
/// Represents a creator DLC
/// </summary>
public class CreatorDlcInfo
{
    /// <summary>
    /// Steam DLC ID
    /// </summary>
    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// Url of the DLC
    /// </summary>
    [JsonPropertyName("url")]
    public string Url { get; set; } = string.Empty;
}
