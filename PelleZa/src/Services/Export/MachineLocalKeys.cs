/*
 * Decides whether a settings key stays on this machine, from one list of exact keys and one of key
 * prefixes. IsMachineLocal answers for a single key in C#, and SqlPredicate renders the same lists
 * as a SQL condition.
 */
namespace PelleZa.Services.Export;

/// <summary>
/// Settings rows that deliberately DO NOT travel with an environment export, in
/// either direction: they are neither exported nor applied on import, and the
/// destination machine keeps whatever it already has for them.
/// </summary>
/// <remarks>
/// Two reasons a setting ends up here:
/// <list type="bullet">
/// <item>It is an absolute path into a specific user profile or drive
/// (<c>DefaultProfilePath</c>). Shipping it would point the destination at a
/// folder that may not exist.</item>
/// <item>It is infrastructure the user configured deliberately for this
/// machine - the backup <em>destination</em> directory is the example.</item>
/// </list>
/// </remarks>
public static class MachineLocalKeys
{
    // Exact keys, compared case-insensitively.
    private static readonly HashSet<string> ExactKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "DefaultProfilePath",
        "EnhancedProfilePath",
        "ModBackup.Directory",
        "Export.LastDirectory",
    };

    // Machine-local key FAMILIES. The window-placement family persists what is
    // a monitor/DPI-specific geometry; applying it on another machine risks an
    // off-screen window for no meaningful gain.
    private static readonly string[] Prefixes = ["WindowPlacement."];

    /// <summary>
    /// Blank or null keys are never machine-local. Matching ignores case: "windowplacement.Main"
    /// matches the prefix, while "ModBackup.Directory.Old" matches nothing because exact keys must
    /// match whole.
    /// </summary>
    public static bool IsMachineLocal(string key)
    {
        if (string.IsNullOrWhiteSpace(key))
        {
            return false;
        }

        return ExactKeys.Contains(key)
               || Prefixes.Any(p => key.StartsWith(p, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// SQL predicate naming every machine-local row, for embedding in a query.
    /// The values are compile-time literals, not input, so embedding them is not
    /// an injection surface.
    /// </summary>
    public static string SqlPredicate(string keyColumn = "Key")
    {
        // Each key is wrapped in single quotes as a SQL string literal; none of the listed keys
        // contains a quote.
        var exacts = string.Join(", ", ExactKeys.Select(k => "'" + k + "'"));

        // Build the prefix predicate as explicit LIKE clauses rather than GLOB:
        // Prefixes can be more than one entry, and GLOB's "prefix*" shorthand is
        // single-pattern per operator. OR of LIKEs is both correct and unambiguous.
        var prefixes = string.Join(" OR ", Prefixes.Select(p => $"{keyColumn} LIKE '{p}%'"));

        // With the default column this yields (Key IN ('DefaultProfilePath', ...) OR Key LIKE
        // 'WindowPlacement.%').
        return $"({keyColumn} IN ({exacts}) OR {prefixes})";
    }
}
