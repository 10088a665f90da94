/*
 * Builds a list of folders and patterns holding game logs, crash dumps, caches and launcher logs,
 * scans each into a list of matching paths with sizes, and deletes those paths on request. Calls
 * go BuildTargets, then Scan per target, then Cleanup on a scan result. Cleanup deletes exactly
 * the paths the scan listed. Scan either collects whole directories (cache targets) or individual
 * files. It records per-item problems in Errors instead of throwing.
 */
using System.IO;
using Microsoft.Extensions.Logging;

namespace PelleZa.Services;

/// <summary>
/// One place to clean: a root folder, patterns matched beneath it, and whether subfolders are
/// searched. Patterns act as file globs, except when Scan switches to matching directory names.
/// </summary>
public class MaintenanceTarget
{
    public string Name { get; set; } = string.Empty;
    public string RootPath { get; set; } = string.Empty;
    public IReadOnlyList<string> Patterns { get; set; } = Array.Empty<string>();
    public bool Recursive { get; set; } = true;
}

/// <summary>
/// In directory mode, FileCount and Files count whole directories, and TotalBytes sums all files
/// inside them. Files is the exact list Cleanup acts on.
/// </summary>
public class MaintenanceScanResult
{
    public string TargetName { get; set; } = string.Empty;
    public string RootPath { get; set; } = string.Empty;
    public int FileCount { get; set; }
    public long TotalBytes { get; set; }
    public List<string> Files { get; set; } = new();
    public List<string> Errors { get; set; } = new();
}

public class MaintenanceService
{
    private readonly ILogger<MaintenanceService> _logger;

    public MaintenanceService(ILogger<MaintenanceService> logger)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Empty or whitespace roots are skipped. Each profile root yields a logs/dumps target and a
    /// cache target. The CrashDumps target is always added, and Scan reports it if the folder is
    /// missing.
    /// </summary>
    public IReadOnlyList<MaintenanceTarget> BuildTargets(string enhancedProfilesRoot, string defaultProfilesRoot, IReadOnlyList<string> dayZInstallDirs)
    {
        var targets = new List<MaintenanceTarget>();

        // Unlike the vanilla profile target below, this one also collects *.txt files.
        if (!string.IsNullOrWhiteSpace(enhancedProfilesRoot))
        {
            targets.Add(new MaintenanceTarget
            {
                Name = "Welvaren Profiles (logs/dumps)",
                RootPath = enhancedProfilesRoot,
                Patterns = new[] { "*.rpt", "*.log", "*.mdmp", "*.dmp", "*.txt" },
                Recursive = true,
            });

            // Every pattern here ends with '*' and names a cache or crash-dump folder, so Scan
            // collects matching directories rather than files.
            targets.Add(new MaintenanceTarget
            {
                Name = "Welvaren Profiles (cache repair)",
                RootPath = enhancedProfilesRoot,
                Patterns = new[] { "shadercache*", "cache*", "CrashDumps*", "crash_dumps*" },
                Recursive = true,
            });
        }

        if (!string.IsNullOrWhiteSpace(defaultProfilesRoot))
        {
            targets.Add(new MaintenanceTarget
            {
                Name = "Vanilla Profiles (Documents\\DayZ) logs/dumps",
                RootPath = defaultProfilesRoot,
                Patterns = new[] { "*.rpt", "*.log", "*.mdmp", "*.dmp" },
                Recursive = true,
            });

            targets.Add(new MaintenanceTarget
            {
                Name = "Vanilla Profiles (Documents\\DayZ) cache repair",
                RootPath = defaultProfilesRoot,
                Patterns = new[] { "shadercache*", "cache*", "CrashDumps*", "crash_dumps*" },
                Recursive = true,
            });
        }

        // Non-recursive and limited to DayZ-prefixed dump files, so dumps from other programs in
        // this shared folder are never matched.
        var crashDumpsRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CrashDumps");
        targets.Add(new MaintenanceTarget
        {
            Name = "Windows CrashDumps (DayZ only if present)",
            RootPath = crashDumpsRoot,
            Patterns = new[] { "DayZ*.dmp", "DayZ*.mdmp", "DayZ_BE*.dmp", "DayZ_BE*.mdmp" },
            Recursive = false,
        });

        // Duplicates are removed case-insensitively before the whitespace check. For example,
        // "C:\Games\DayZ" and "c:\games\dayz" give one target.
        foreach (var dayzInstallDir in dayZInstallDirs.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (!string.IsNullOrWhiteSpace(dayzInstallDir))
            {
                targets.Add(new MaintenanceTarget
                {
                    Name = $"DayZ Install ({Path.GetFileName(dayzInstallDir)}) crash/log artifacts",
                    RootPath = dayzInstallDir,
                    Patterns = new[] { "*.mdmp", "*.dmp", "*.rpt", "*.log" },
                    Recursive = true,
                });
            }
        }

        // Client log directory.
        var logDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "MineVo",
            "PelleZa",
            "logs");
        // Existence is checked when targets are built, so this target only appears if the folder
        // exists at that moment.
        if (Directory.Exists(logDir))
        {
            // Matches the live welvaren.log that LogSubmissionService uploads, so cleaning this
            // target removes the log that would otherwise be submitted.
            targets.Add(new MaintenanceTarget
            {
                Name = "PelleZa Application Logs",
                RootPath = logDir,
                Patterns = new[] { "welvaren.log", "welvaren-*.7z", "welvaren-*.zip", "welvaren-*.log", "log*.txt" },
                Recursive = false,
            });
        }

        return targets;
    }

    public MaintenanceScanResult Scan(MaintenanceTarget target)
    {
        var result = new MaintenanceScanResult
        {
            TargetName = target.Name,
            RootPath = target.RootPath,
        };

        // A missing or empty root produces a result with one error and no files instead of an
        // exception.
        if (string.IsNullOrWhiteSpace(target.RootPath))
        {
            result.Errors.Add("Root path is empty.");
            return result;
        }

        if (!Directory.Exists(target.RootPath))
        {
            result.Errors.Add("Root directory does not exist.");
            return result;
        }

        try
        {
            // Directory mode needs both conditions. The cache target ("cache*", "shadercache*" …)
            // qualifies, while the logs target fails because "*.rpt" does not end with '*'. The
            // CrashDumps file target fails because no pattern contains a cache or crash-dump name.
            var shouldSearchDirectories = target.Patterns.Any(p =>
                p.Contains("cache", StringComparison.OrdinalIgnoreCase) ||
                p.Contains("CrashDumps", StringComparison.OrdinalIgnoreCase) ||
                p.Contains("crash_dumps", StringComparison.OrdinalIgnoreCase));

            if (shouldSearchDirectories && target.Patterns.All(p => p.EndsWith("*", StringComparison.Ordinal)))
            {
                foreach (var directoryPath in EnumerateDirectoriesMatching(target.RootPath, target.Patterns, target.Recursive))
                {
                    try
                    {
                        var dirSize = GetDirectorySize(directoryPath);
                        result.TotalBytes += dirSize;
                        // Each matching directory counts as one entry, whatever it contains.
                        result.FileCount += 1;
                        result.Files.Add(directoryPath);
                    }
                    catch (Exception ex)
                    {
                        result.Errors.Add($"Failed to size directory '{directoryPath}': {ex.Message}");
                    }
                }

                // Returns early, so a directory-mode target never also enumerates files.
                return result;
            }

            // AttributesToSkip None makes the non-recursive search include hidden and system
            // files, which the default EnumerationOptions would skip.
            var options = target.Recursive
                ? FastModHashCalculator.RecurseSkipSymlinks
                : new EnumerationOptions { RecurseSubdirectories = false, AttributesToSkip = FileAttributes.None };

            var seenFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var pattern in target.Patterns)
            {
                // Enumeration is lazy. An error raised mid-enumeration lands in the outer catch,
                // and entries already collected stay in the result.
                foreach (var filePath in Directory.EnumerateFiles(target.RootPath, pattern, options))
                {
                    if (!seenFiles.Add(filePath))
                    {
                        continue;
                    }

                    try
                    {
                        var fileInfo = new FileInfo(filePath);
                        result.TotalBytes += fileInfo.Length;
                        result.FileCount++;
                        result.Files.Add(filePath);
                    }
                    catch (Exception ex)
                    {
                        result.Errors.Add($"Failed to inspect '{filePath}': {ex.Message}");
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // Only the message is kept, and the partially filled result is still returned.
            result.Errors.Add(ex.Message);
        }

        return result;
    }

    /// <summary>
    /// Returns how many listed paths were actually removed, plus one message per failure. It never
    /// throws for a single path.
    /// </summary>
    public (int DeletedCount, List<string> Errors) Cleanup(MaintenanceScanResult scan)
    {
        var errors = new List<string>();
        var deletedCount = 0;

        foreach (var artifactPath in scan.Files)
        {
            try
            {
                // Files are checked before directories. A path that no longer exists is skipped
                // without counting as deleted or as an error.
                if (File.Exists(artifactPath))
                {
                    File.Delete(artifactPath);
                    deletedCount++;
                }
                else if (Directory.Exists(artifactPath))
                {
                    // Deletes recursively, removing the whole cache or dump folder with its
                    // contents.
                    Directory.Delete(artifactPath, true);
                    deletedCount++;
                }
            }
            catch (Exception ex)
            {
                errors.Add($"Failed to delete '{artifactPath}': {ex.Message}");
            }
        }

        return (deletedCount, errors);
    }

    private static IEnumerable<string> EnumerateDirectoriesMatching(string root, IReadOnlyList<string> patterns, bool recursive)
    {
        var options = recursive
            ? FastModHashCalculator.RecurseSkipSymlinks
            : new EnumerationOptions { RecurseSubdirectories = false, AttributesToSkip = FileAttributes.None };

        // Lists every directory and filters by its name alone. Patterns therefore match the folder
        // name, never the full path.
        var matchedDirectories = new List<string>();
        foreach (var directoryPath in Directory.EnumerateDirectories(root, "*", options))
        {
            if (matchedDirectories.Any(m => directoryPath.StartsWith(m + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }

            var directoryName = Path.GetFileName(directoryPath) ?? string.Empty;
            foreach (var pattern in patterns)
            {
                if (WildcardMatch(directoryName, pattern))
                {
                    matchedDirectories.Add(directoryPath);
                    yield return directoryPath;
                    // The break makes a directory matching several patterns appear only once.
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Case-insensitive and limited to one wildcard position. "cache*" matches "Cache_v2" by
    /// prefix, "*dmp" matches by suffix, and a pattern without '*' needs an exact match.
    /// </summary>
    private static bool WildcardMatch(string input, string pattern)
    {
        if (pattern == "*")
        {
            return true;
        }

        if (!pattern.Contains('*'))
        {
            return string.Equals(input, pattern, StringComparison.OrdinalIgnoreCase);
        }

        if (pattern.EndsWith("*", StringComparison.Ordinal))
        {
            var prefix = pattern[..^1];
            return input.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
        }

        if (pattern.StartsWith("*", StringComparison.Ordinal))
        {
            var suffix = pattern[1..];
            return input.EndsWith(suffix, StringComparison.OrdinalIgnoreCase);
        }

        // Any other pattern is treated as a substring test after all stars are removed, so "a*b"
        // tests whether the input contains "ab".
        return input.Contains(pattern.Replace("*", ""), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Best effort: unreadable files or folders are skipped and the partial sum is returned. A
    /// folder that cannot be enumerated at all sizes as 0.
    /// </summary>
    private static long GetDirectorySize(string directoryPath)
    {
        var size = 0L;
        try
        {
            foreach (var filePath in Directory.EnumerateFiles(directoryPath, "*", FastModHashCalculator.RecurseSkipSymlinks))
            {
                try
                {
                    size += new FileInfo(filePath).Length;
                }
                catch
                {
                    // best-effort sizing
                }
            }
        }
        catch
        {
            // best-effort sizing
        }

        return size;
    }
}
