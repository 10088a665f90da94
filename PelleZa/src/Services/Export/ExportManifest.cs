/*
 * Shapes the manifest.json shipped in an export bundle, mapping each property by its explicit JSON
 * name. The importer uses FormatVersion and SchemaVersion to refuse newer bundles, Sha256 to
 * verify every listed file, SourceMachine in its completion log and SourceAppDataRoot for the
 * merge. Properties missing from the JSON keep their initial values: zero, an empty string or an
 * empty dictionary.
 */
using System.Text.Json.Serialization;

namespace PelleZa.Services.Export;

/// <summary>
/// Describes an environment export bundle. The manifest ships inside the bundle
/// (<c>manifest.json</c>) and is what allows an import to be validated before any
/// of its contents are applied.
/// </summary>
public sealed class ExportManifest
{
    /// <summary>
    /// Version of the bundle <em>layout</em> (which entries exist and what they mean).
    /// Distinct from <see cref="SchemaVersion"/>, which versions the SQLite schema
    /// inside the bundle.
    /// </summary>
    [JsonPropertyName("formatVersion")]
    public int FormatVersion { get; set; }

    /// <summary>
    /// Schema version of the source database. The importer rejects bundles newer
    /// than its own maximum rather than silently dropping columns it does not
    /// understand.
    /// </summary>
    [JsonPropertyName("schemaVersion")]
    public int SchemaVersion { get; set; }

    /// <summary>
    /// The version gates on import compare FormatVersion and SchemaVersion; this string is not part
    /// of them.
    /// </summary>
    [JsonPropertyName("appVersion")]
    public string AppVersion { get; set; } = string.Empty;

    /// <summary>
    /// System.Text.Json reads this from an ISO 8601 string by default.
    /// </summary>
    [JsonPropertyName("createdUtc")]
    public DateTime CreatedUtc { get; set; }

    /// <summary>
    /// Machine name of the source, recorded so the import summary can say where the
    /// environment came from. Informational only - it does not drive logic.
    /// </summary>
    [JsonPropertyName("sourceMachine")]
    public string SourceMachine { get; set; } = string.Empty;

    /// <summary>
    /// Absolute path the source used for its Welvaren data. Machine-coupled values
    /// stored inside the bundle are relative to this root, which is what lets the
    /// destination re-root them.
    /// </summary>
    [JsonPropertyName("sourceAppDataRoot")]
    public string SourceAppDataRoot { get; set; } = string.Empty;

    /// <summary>
    /// True when the bundle includes stored credentials.
    /// </summary>
    [JsonPropertyName("containsCredentials")]
    public bool ContainsCredentials { get; set; }

    /// <summary>
    /// Per-table row counts of the bundled database, keyed by table name.
    /// </summary>
    [JsonPropertyName("contents")]
    public Dictionary<string, int> Contents { get; set; } = new();

    /// <summary>
    /// SHA-256 of each non-manifest file in the bundle, keyed by its path inside
    /// the bundle. Verified during validation so a truncated or corrupted
    /// transfer is caught before anything is applied.
    /// </summary>
    [JsonPropertyName("sha256")]
    public Dictionary<string, string> Sha256 { get; set; } = new();
}
