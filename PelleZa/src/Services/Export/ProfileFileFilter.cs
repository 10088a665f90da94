/*
 * Filters profile files while an export is built. A profile-relative path is dropped when any of
 * its segments names a generated-output folder or when its extension marks a log or dump file, and
 * is kept otherwise.
 */
using System.IO;

namespace PelleZa.Services.Export;

/// <summary>
/// Decides whether a file found under a profile folder belongs in an environment
/// export.
/// </summary>
/// <remarks>
/// Profiles carry the user's DayZ configuration - configs, scripts, mod folders -
/// and that is the whole point of carrying them. What does not travel is the
/// output of using them: logs, crash dumps and the <c>VPPDebugMissions</c> scratch
/// folder the VPP admin tool writes to. They are large, meaningless on any other
/// machine, and would make a "small" bundle enormous.
/// </remarks>
public static class ProfileFileFilter
{
    /// <summary>
    /// Extensions that are produced by running DayZ or a mod rather than authored.
    /// Comparison is case-insensitive and the value includes the leading dot.
    /// </summary>
    private static readonly string[] JunkExtensions =
    [
        ".rpt",   // report logs
        ".log",
        ".mdmp",  // minidump
        ".dmp",
    ];

    /// <summary>
    /// Directory names that are generated output regardless of extension.
    /// Compared case-insensitively against every path segment, so a nested path
    /// cannot smuggle one in.
    /// </summary>
    private static readonly string[] JunkFolders =
    [
        "VPPDebugMissions",
    ];

    /// <summary>
    /// Reports whether <paramref name="relativePath"/> — a path relative to a
    /// profile folder — should be exported.
    /// </summary>
    /// <param name="relativePath">
    /// Path relative to the profile folder, using <c>/</c> or <c>\</c> separators.
    /// </param>
    /// <returns>
    /// <c>true</c> when the file is authored content and should ship in the bundle;
    /// <c>false</c> when it is runtime output and should be skipped.
    /// </returns>
    public static bool ShouldExport(string relativePath)
    {
        // Blank input is treated as nothing to export.
        if (string.IsNullOrWhiteSpace(relativePath))
        {
            return false;
        }

        // Splits on both separators and drops empty segments, so "a//b\\c.cfg" becomes a, b,
        // c.cfg.
        var segments = relativePath.Split(['/', '\\'], StringSplitOptions.RemoveEmptyEntries);

        // Matches whole segments only: "VPPDebugMissions\\x.txt" is skipped, but
        // "VPPDebugMissionsOld\\x.txt" is kept.
        if (segments.Any(segment => JunkFolders.Contains(segment, StringComparer.OrdinalIgnoreCase)))
        {
            return false;
        }

        // A path made only of separators, such as "//", leaves no segments and is rejected.
        var fileName = segments.LastOrDefault();
        if (string.IsNullOrEmpty(fileName))
        {
            return false;
        }

        // GetExtension returns only the last extension with its dot: "server.RPT" gives ".RPT" and
        // is skipped, "crash.log.txt" gives ".txt" and is kept, and a name without an extension
        // gives "" and is kept.
        var extension = Path.GetExtension(fileName);
        return !JunkExtensions.Contains(extension, StringComparer.OrdinalIgnoreCase);
    }
}
