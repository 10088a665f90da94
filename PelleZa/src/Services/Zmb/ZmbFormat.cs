/*
 * Gatekeeping checks that .zmb readers run before they trust a file. There is a size check on disk
 * and a depth-capped JSON parse that pulls out only the declared version. A major-version
 * compatibility test follows, plus a filename-component test for strings that will become part of
 * a path. The methods share only the constants above and keep no state, so each can be called on
 * its own; only the size check touches the file system.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text.Json;

namespace PelleZa.Services.Zmb;

/// <summary>
/// Validation helpers shared by every <c>.zmb</c> reader. Knows nothing about any one
/// consumer's schema: it only answers "is this file safe and recognisable?".
/// </summary>
public static class ZmbFormat
{
    /// <summary>Format version the <c>.zmb</c> emitters write.</summary>
    public const string CurrentVersion = "3";

    /// <summary>Highest major version the client understands.</summary>
    public const int MaxSupportedMajor = 3;

    /// <summary>Maximum <c>.zmb</c> file size.</summary>
    public const int MaxFileBytes = 5 * 1024 * 1024;

    /// <summary>
    /// Maximum JSON nesting depth handed to <see cref="JsonDocumentOptions.MaxDepth"/>.
    /// </summary>
    public const int MaxJsonDepth = 64;

    /// <summary>Shared parse options: depth capped.</summary>
    public static JsonDocumentOptions JsonOptions => new()
    {
        MaxDepth = MaxJsonDepth
    };

    /// <summary>
    /// Checks a declared <c>formatVersion</c> string against the supported major version.
    /// Returns <c>(true, null)</c> when the version is absent or within range; invalid
    /// (non-numeric, negative) versions are rejected.
    /// </summary>
    public static (bool Compatible, string? Reason) ValidateVersion(string? formatVersion)
    {
        // A missing or blank version counts as compatible, so a file without a version key is
        // accepted.
        if (string.IsNullOrWhiteSpace(formatVersion))
            return (true, null);

        // AllowDecimalPoint permits only digits and a dot, so a leading sign or letter makes
        // parsing fail: "-1" and "v3" both land in the invalid branch. The invariant culture keeps
        // "3.1" meaning the same on every machine.
        if (!double.TryParse(formatVersion, NumberStyles.AllowDecimalPoint,
            CultureInfo.InvariantCulture, out var numericVersion) || double.IsNaN(numericVersion) || double.IsInfinity(numericVersion) || numericVersion < 0)
        {
            return (false, $"Invalid .zmb format version: {formatVersion}");
        }

        // Only the integer part matters: "3.9" floors to 3 and passes, while "4" or "4.0" gives 4,
        // which is above MaxSupportedMajor and is reported as unsupported.
        var major = Math.Floor(numericVersion);
        return major > MaxSupportedMajor
            ? (false, $"Unsupported .zmb format version: {formatVersion}")
            : (true, null);
    }

    /// <summary>
    /// Extracts the version string from the <c>formatVersion</c> or <c>version</c> key, without
    /// caring about any other content. Returns null when neither key is present, the root isn't
    /// an object, or the JSON is invalid or too deep.
    /// </summary>
    public static string? ReadVersion(string jsonContent)
    {
        try
        {
            // JsonOptions builds fresh options on each access; a document nested deeper than
            // MaxJsonDepth throws here and is caught below, giving null.
            using var doc = JsonDocument.Parse(jsonContent, JsonOptions);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
                return null;

            // formatVersion is preferred; a key whose value is not a string, such as the number 3,
            // is skipped, so the loop falls through to version.
            foreach (var key in new[] { "formatVersion", "version" })
            {
                if (root.TryGetProperty(key, out var prop) && prop.ValueKind == JsonValueKind.String)
                    return prop.GetString();
            }
        }
        catch (JsonException)
        {
            return null;
        }

        return null;
    }

    /// <summary>
    /// Safety check for something about to be used as part of a file path: rejects
    /// path traversal, separators, rooted paths, and invalid filename characters.
    /// </summary>
    public static bool IsSafeFileNameComponent(string? name)
    {
        if (string.IsNullOrWhiteSpace(name))
            return false;
        // The 100-character cap applies before any path-specific test.
        if (name.Length > 100)
            return false;
        // Any run of two dots is rejected, so even "a..b" fails, not just a bare "..".
        if (name.Contains("..", StringComparison.Ordinal))
            return false;
        if (name.Contains(Path.DirectorySeparatorChar) || name.Contains(Path.AltDirectorySeparatorChar))
            return false;
        if (Path.IsPathRooted(name))
            return false;
        if (name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            return false;
        return true;
    }

    /// <summary>
    /// Size gate: rejects a missing file or one over <see cref="MaxFileBytes"/> before anything
    /// reads its contents.
    /// </summary>
    public static bool IsWithinSizeLimit(string filePath, out long length)
    {
        // length is reset first, so callers see 0 when the file is missing or the lookup throws,
        // but the real size when the file only exceeds the limit.
        length = 0;
        try
        {
            var info = new FileInfo(filePath);
            if (!info.Exists) return false;
            length = info.Length;
            return length <= MaxFileBytes;
        }
        catch
        {
            // Any exception while reading file metadata, for example from a malformed path, fails
            // the gate.
            return false;
        }
    }
}
