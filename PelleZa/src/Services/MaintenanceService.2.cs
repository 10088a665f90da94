/*
 * Finds and deletes leftover log, dump and cache artifacts. BuildTargets turns profile roots and
 * install directories into targets, each a root folder with name patterns. Scan walks one target
 * and records matching files with their sizes, or whole matching directories for cache targets.
 * Cleanup then deletes exactly the paths that a scan recorded. The three are meant to be called in
 * that order, and the scan result is the only link between finding and deleting.
 */
using System.IO;
using System.Windows;
using Microsoft.Extensions.Logging;

namespace PelleZa.Services;

/// <summary>
/// One place to clean: a root folder, wildcard name patterns, and whether subfolders are searched.
/// </summary>
public class MaintenanceTarget
{
    public string Name { get; set; } = string.Empty;
    public string RootPath { get; set; } = string.Empty;
    public IReadOnlyList<string> Patterns { get; set; } = Array.Empty<string>();
    public bool Recursive { get; set; } = true;
}

/// <summary>
/// Files holds file paths or, for cache targets, directory paths, and FileCount counts those
/// entries rather than the files inside them.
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
    /// Targets are added in a fixed order: two per non-blank profile root (logs/dumps, then cache
    /// repair), then the Windows CrashDumps folder, then one per distinct install directory, then
    /// the application log folder if it exists.
    /// </summary>
    public IReadOnlyList<MaintenanceTarget> BuildTargets(
        string enhancedProfilesRoot,
        string defaultProfilesRoot,
        IReadOnlyList<string> dayZInstallDirs)
    {
        var targets = new List<MaintenanceTarget>();

        if (!string.IsNullOrWhiteSpace(enhancedProfilesRoot))
        {
            targets.Add(new MaintenanceTarget
            {
                Name = "Welvaren Profiles (logs/dumps)",
                RootPath = enhancedProfilesRoot,
                Patterns = new[] { "*.rpt", "*.log", "*.mdmp", "*.dmp", "*.txt" },
                Recursive = true
            });
            targets.Add(new MaintenanceTarget
            {
                Name = "Welvaren Profiles (cache repair)",
                RootPath = enhancedProfilesRoot,
                Patterns = new[] { "shadercache*", "cache*", "CrashDumps*", "crash_dumps*" },
                Recursive = true
            });
        }

        if (!string.IsNullOrWhiteSpace(defaultProfilesRoot))
        {
            targets.Add(new MaintenanceTarget
            {
                Name = "Vanilla Profiles (Documents\\DayZ) logs/dumps",
                RootPath = defaultProfilesRoot,
                Patterns = new[] { "*.rpt", "*.log", "*.mdmp", "*.dmp" },
                Recursive = true
            });
            targets.Add(new MaintenanceTarget
            {
                Name = "Vanilla Profiles (Documents\\DayZ) cache repair",
                RootPath = defaultProfilesRoot,
                Patterns = new[] { "shadercache*", "cache*", "CrashDumps*", "crash_dumps*" },
                Recursive = true
            });
        }

        // Added even when the folder is absent; Scan then reports that the root does not exist
        // instead of failing.
        var windowsCrashDumps = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "CrashDumps");
        targets.Add(new MaintenanceTarget
        {
            Name = "Windows CrashDumps (DayZ only if present)",
            RootPath = windowsCrashDumps,
            Patterns = new[] { "DayZ*.dmp", "DayZ*.mdmp", "DayZ_BE*.dmp", "DayZ_BE*.mdmp" },
            Recursive = false
        });

        // Paths differing only in letter case collapse to one target, and blank entries are
        // skipped.
        foreach (var installDir in dayZInstallDirs.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (string.IsNullOrWhiteSpace(installDir))
                continue;

            targets.Add(new MaintenanceTarget
            {
                Name = $"DayZ Install ({Path.GetFileName(installDir)}) crash/log artifacts",
                RootPath = installDir,
                Patterns = new[] { "*.mdmp", "*.dmp", "*.rpt", "*.log" },
                Recursive = true
            });
        }

        // Add application logs directory
        var appLogsPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "MineVo",
            "PelleZa",
            "logs");

        // Unlike the CrashDumps target, this one is added only when the folder already exists.
        if (Directory.Exists(appLogsPath))
        {
            targets.Add(new MaintenanceTarget
            {
                Name = "PelleZa Application Logs",
                RootPath = appLogsPath,
                Patterns = new[] { "welvaren.log", "log*.txt" },
                Recursive = false
            });
        }

        return targets;
    }

    public MaintenanceScanResult Scan(MaintenanceTarget target)
    {
        var result = new MaintenanceScanResult
        {
            TargetName = target.Name,
            RootPath = target.RootPath
        };

        // A blank or missing root ends the scan early with an error and zero totals; later
        // failures go into Errors rather than being thrown.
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
            // Directory mode is chosen when some pattern names a cache or crash-dump folder and
            // every pattern ends in a star. The cache-repair targets qualify, while the Windows
            // CrashDumps target, whose patterns end in .dmp or .mdmp, falls through to file mode.
            var isCacheRepairTarget = target.Patterns.Any(p =>
                p.Contains("cache", StringComparison.OrdinalIgnoreCase) ||
                p.Contains("CrashDumps", StringComparison.OrdinalIgnoreCase) ||
                p.Contains("crash_dumps", StringComparison.OrdinalIgnoreCase));

            if (isCacheRepairTarget && target.Patterns.All(p => p.EndsWith("*", StringComparison.Ordinal)))
            {
                // Cache and crash directories can contain many subdirectories; size reporting should be directory-level.
                foreach (var directory in EnumerateDirectoriesMatching(target.RootPath, target.Patterns, target.Recursive))
                {
                    try
                    {
                        // Each matching directory counts as one entry, sized by summing all files
                        // beneath it.
                        var size = GetDirectorySize(directory);
                        result.TotalBytes += size;
                        result.FileCount += 1;
                        result.Files.Add(directory);
                    }
                    catch (Exception ex)
                    {
                        result.Errors.Add($"Failed to size directory '{directory}': {ex.Message}");
                    }
                }

                return result;
            }

            var searchOption = target.Recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
            // Patterns can overlap: a file matched by the third CrashDumps pattern also matches
            // the first, and this case-insensitive set keeps it from being counted twice.
            var seenFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var pattern in target.Patterns)
            {
                foreach (var file in Directory.EnumerateFiles(target.RootPath, pattern, searchOption))
                {
                    if (!seenFiles.Add(file))
                        continue;

                    try
                    {
                        var info = new FileInfo(file);
                        result.TotalBytes += info.Length;
                        result.FileCount++;
                        result.Files.Add(file);
                    }
                    catch (Exception ex)
                    {
                        result.Errors.Add($"Failed to inspect '{file}': {ex.Message}");
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // An exception from enumeration stops the scan here, but the entries and totals
            // gathered so far are kept.
            result.Errors.Add(ex.Message);
        }

        return result;
    }

    /// <summary>
    /// Each recorded path is tried as a file first and then as a directory, and directories are
    /// removed with all their contents. Paths already gone are skipped without counting or error,
    /// so Deleted can be less than FileCount.
    /// </summary>
    public (int Deleted, List<string> Errors) Cleanup(MaintenanceScanResult scan)
    {
        var errors = new List<string>();
        var deleted = 0;

        foreach (var file in scan.Files)
        {
            try
            {
                if (File.Exists(file))
                {
                    File.Delete(file);
                    deleted++;
                }
                else if (Directory.Exists(file))
                {
                    Directory.Delete(file, true);
                    deleted++;
                }
            }
            catch (Exception ex)
            {
                errors.Add($"Failed to delete '{file}': {ex.Message}");
            }
        }

        return (deleted, errors);
    }

    /// <summary>
    /// Lists subdirectories (all levels when recursive) and yields those whose own name matches any
    /// pattern; the break yields each directory once even when several patterns match.
    /// </summary>
    private static IEnumerable<string> EnumerateDirectoriesMatching(string root, IReadOnlyList<string> patterns, bool recursive)
    {
        var searchOption = recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
        var directories = Directory.EnumerateDirectories(root, "*", searchOption);

        foreach (var directory in directories)
        {
            var name = Path.GetFileName(directory) ?? string.Empty;
            foreach (var pattern in patterns)
            {
                if (WildcardMatch(name, pattern))
                {
                    yield return directory;
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Matching is case-insensitive. A lone star matches anything, and no star means equality. A
    /// trailing star is a prefix test: 'cache*' matches 'Cache01' but not 'shadercache', which
    /// 'shadercache*' covers. A leading star is a suffix test, and in any other case the stars are
    /// dropped and the rest must appear somewhere in the name.
    /// </summary>
    private static bool WildcardMatch(string input, string pattern)
    {
        if (pattern == "*")
            return true;

        if (!pattern.Contains('*'))
            return string.Equals(input, pattern, StringComparison.OrdinalIgnoreCase);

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

        return input.Contains(pattern.Replace("*", ""), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Sums the lengths of every file below the folder; files or folders that cannot be read are
    /// skipped silently, so the total can fall short of the size on disk.
    /// </summary>
    private static long GetDirectorySize(string directoryPath)
    {
        long size = 0;
        try
        {
            foreach (var file in Directory.EnumerateFiles(directoryPath, "*", SearchOption.AllDirectories))
            {
                try
                {
                    size += new FileInfo(file).Length;
                }
                catch
                {
                }
            }
        }
        catch
        {
        }

        return size;
    }
}
