/*
 * The update server's answer for one release channel: the newest version and where to get it.
 * JSON names are snake_case, as the version server sends them.
 */
using System.Text.Json.Serialization;

namespace PelleZa.Data.Models;

public class VersionResponse
{
    [JsonPropertyName("version")] public string Version { get; set; } = string.Empty;
    [JsonPropertyName("track")] public string? Track { get; set; }
    [JsonPropertyName("download_url")] public string DownloadUrl { get; set; } = string.Empty;
    [JsonPropertyName("releases_url")] public string? ReleasesUrl { get; set; }
    [JsonPropertyName("setup_url")] public string? SetupUrl { get; set; }
    [JsonPropertyName("package_type")] public string? PackageType { get; set; }
    [JsonPropertyName("sha256")] public string? Sha256 { get; set; }
    [JsonPropertyName("filename")] public string Filename { get; set; } = string.Empty;
}
