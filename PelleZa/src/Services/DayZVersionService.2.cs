/*
 * Resolves where DayZ clients and workshop mod folders live on disk for the retail, experimental
 * and internal version types. An install path comes from the optional Steamworks service when one
 * is given and the version has an install app ID. Otherwise it comes from scanning each Steam
 * library root, which is the configured Steam path plus the paths parsed from its
 * libraryfolders.vdf. Mod content paths are an '@'-prefixed folder under the install path, while
 * workshop paths come from the Steam app ID under each root's workshop/content folder. Most
 * lookups return an empty string, empty list or false instead of throwing when nothing is
 * configured or found.
 */
namespace PelleZa.Services;

using Microsoft.Extensions.Logging;
using PelleZa.Models;

/// <summary>
/// Service for managing DayZ version detection and mod directory resolution
/// </summary>
public class DayZVersionService
{
    private readonly ILogger<DayZVersionService> _logger;
    /// <summary>
    /// Root Steam folder; when empty, mod directory lookups and the filesystem install scan give
    /// empty results, though the Steamworks query still runs.
    /// </summary>
    private readonly string _steamPath;
    /// <summary>
    /// Only written to the log in GetInstalledVersions.
    /// </summary>
    private readonly string _dayZPath;
    /// <summary>
    /// When null, install paths come only from the filesystem scan.
    /// </summary>
    private readonly CustomSteamworksService? _steamworksService;
    /// <summary>
    /// Install app IDs, used for the Steam API query and for appmanifest file names; Internal has
    /// none and maps to 0 wherever these are used.
    /// </summary>
    private const int DayZRetailInstallAppId = 221100;
    private const int DayZExperimentalInstallAppId = 1024020;

    /// <summary>
    /// Only the logger is required; empty paths and a null Steamworks service are accepted and
    /// switch off the lookups that need them.
    /// </summary>
    public DayZVersionService(
        ILogger<DayZVersionService> logger,
        string steamPath = "",
        string dayZPath = "",
        CustomSteamworksService? steamworksService = null)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _steamPath = steamPath;
        _dayZPath = dayZPath;
        _steamworksService = steamworksService;
    }

    /// <summary>
    /// Detect DayZ version type from environment identifier
    /// </summary>
    /// <param name="environment">Environment identifier (l, e, i)</param>
    /// <returns>DayZVersionType enum value</returns>
    public DayZVersionType GetVersionType(char environment)
    {
        // The match is case-sensitive, so 'E', 'L' or any other character throws.
        return environment switch
        {
            'e' => DayZVersionType.Experimental,
            'i' => DayZVersionType.Internal,
            'l' => DayZVersionType.Retail,
            _ => throw new ArgumentException($"Unknown DayZ environment: {environment}", nameof(environment))
        };
    }

    /// <summary>
    /// Get the correct mod directory path for a specific DayZ version
    /// </summary>
    /// <param name="versionType">DayZ version type</param>
    /// <returns>Full path to the mod directory</returns>
    public string GetModDirectory(DayZVersionType versionType)
    {
        // Without this check the fallback below would build a relative path starting at
        // "steamapps".
        if (string.IsNullOrEmpty(_steamPath))
        {
            _logger.LogWarning("Steam path not configured, cannot determine mod directory");
            return string.Empty;
        }

        // Takes the first existing workshop folder in the order GetAllSteamLibraryRoots returns
        // the roots.
        var libraryModDirectory = GetAllModDirectories(versionType).FirstOrDefault();
        if (!string.IsNullOrEmpty(libraryModDirectory))
        {
            _logger.LogInformation("Mod directory for {VersionType} (from library roots): {ModDirectory}",
                versionType,
                libraryModDirectory);
            return libraryModDirectory;
        }

        // Reached when no library holds an existing workshop folder, and the path is returned even
        // though it does not exist. Example: Steam path C:\Steam gives
        // C:\Steam\steamapps\workshop\content\221100, because GetSteamAppId maps every version to
        // 221100.
        var steamAppId = GetSteamAppId(versionType);
        var modDirectory = Path.Combine(
            _steamPath,
            "steamapps",
            "workshop",
            "content",
            steamAppId.ToString());

        _logger.LogInformation("Mod directory for {VersionType} (fallback): {ModDirectory}", versionType, modDirectory);
        return modDirectory;
    }

    /// <summary>
    /// Gets all valid mod directories across all discovered Steam library roots.
    /// Retail direct-connect servers can publish IDs from retail, experimental, or internal dependency folders.
    /// </summary>
    public IReadOnlyList<string> GetAllModDirectories(DayZVersionType versionType)
    {
        if (string.IsNullOrEmpty(_steamPath))
        {
            _logger.LogWarning("Steam path not configured, cannot determine mod directories");
            return Array.Empty<string>();
        }

        // Every version type yields the same ID here, so all three get the same list.
        var steamAppId = GetSteamAppId(versionType).ToString();
        var libraryRoots = GetAllSteamLibraryRoots();
        var modDirectories = new List<string>();

        // Only folders that exist are kept, so the list can be empty even when roots are found;
        // GetModDirectory then uses its fallback.
        foreach (var libraryRoot in libraryRoots)
        {
            var modDirectory = Path.Combine(libraryRoot, "steamapps", "workshop", "content", steamAppId);
            if (Directory.Exists(modDirectory))
            {
                modDirectories.Add(modDirectory);
            }
        }

        return modDirectories;
    }

    private IReadOnlyList<string> GetAllSteamLibraryRoots()
    {
        // The set is case-insensitive and seeded with the configured Steam path, so a library
        // entry that repeats it in different casing is not added twice. The primary path is kept
        // even if it does not exist.
        var roots = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            _steamPath
        };

        try
        {
            var libraryFoldersPath = Path.Combine(_steamPath, "steamapps", "libraryfolders.vdf");
            if (!File.Exists(libraryFoldersPath))
            {
                return roots.ToList();
            }

            var content = File.ReadAllText(libraryFoldersPath);
            // Captures each quoted value that follows a "path" key in the VDF text, for example
            // "path"  "D:\\Games" yields D:\\Games with the doubled backslashes still in place.
            var matches = System.Text.RegularExpressions.Regex.Matches(content, "\"path\"\\s*\"([^\"]+)\"");
            foreach (System.Text.RegularExpressions.Match match in matches)
            {
                var rawPath = match.Groups[1].Value;
                if (string.IsNullOrWhiteSpace(rawPath))
                    continue;

                // The file stores each backslash doubled, so D:\\Games becomes D:\Games; entries
                // that do not exist on disk are skipped.
                var normalizedPath = rawPath.Replace("\\\\", "\\");
                if (Directory.Exists(normalizedPath))
                {
                    roots.Add(normalizedPath);
                }
            }
        }
        catch (Exception ex)
        {
            // A read or parse error keeps the roots gathered so far, and these include the primary
            // path.
            _logger.LogWarning(ex, "Failed to parse Steam library folders; falling back to primary Steam path only");
        }

        return roots.ToList();
    }

    /// <summary>
    /// Gets the installed DayZ client path for the requested version type.
    /// </summary>
    public string GetDayZInstallationPath(DayZVersionType versionType)
    {
        // The Steam API is tried first; an exception, an ID of 0 or a blank or missing directory
        // falls through to the scan below.
        if (_steamworksService != null)
        {
            try
            {
                // Internal maps to 0 and skips the API query.
                var appId = versionType switch
                {
                    DayZVersionType.Retail => DayZRetailInstallAppId,
                    DayZVersionType.Experimental => DayZExperimentalInstallAppId,
                    _ => 0
                };

                if (appId != 0)
                {
                    // Blocks the calling thread until the asynchronous query completes, because
                    // this method is synchronous.
                    var installDir = _steamworksService.GetAppInstallDirectoryAsync((uint)appId).GetAwaiter().GetResult();
                    if (!string.IsNullOrWhiteSpace(installDir) && Directory.Exists(installDir))
                    {
                        _logger.LogInformation("DayZ {VersionType} installation path resolved via Steam API: {Path}",
                            versionType,
                            installDir);
                        return installDir;
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Steam API query failed for DayZ {VersionType}, falling back to filesystem scan", versionType);
            }
        }

        // Filesystem scan: roots are visited in the order returned, and candidates within each
        // root in the order GetCandidateInstallDirsForRoot builds them; the first existing
        // directory wins.
        if (string.IsNullOrEmpty(_steamPath))
            return string.Empty;

        var libraryRoots = GetAllSteamLibraryRoots();
        foreach (var libraryRoot in libraryRoots)
        {
            foreach (var candidatePath in GetCandidateInstallDirsForRoot(versionType, libraryRoot))
            {
                if (!string.IsNullOrEmpty(candidatePath) && Directory.Exists(candidatePath))
                {
                    return candidatePath;
                }
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// Get the mod content directory for a specific mod
    /// </summary>
    /// <param name="versionType">DayZ version type</param>
    /// <param name="modName">Mod name</param>
    /// <returns>Full path to the mod content directory</returns>
    public string GetModContentDirectory(DayZVersionType versionType, string modName)
    {
        // Throws instead of returning empty; IsModDirectoryAccessible and EnsureModDirectory catch
        // this and report false or an empty string.
        if (string.IsNullOrEmpty(modName))
        {
            throw new ArgumentException("Mod name cannot be null or empty", nameof(modName));
        }

        var installationPath = GetDayZInstallationPath(versionType);
        if (string.IsNullOrEmpty(installationPath))
        {
            return string.Empty;
        }

        // Adds the '@' prefix only if it is missing, so "MyMod" and "@MyMod" both give
        // <install>\@MyMod.
        var modFolderName = modName.StartsWith("@") ? modName : $"@{modName}";
        
        var combined = Path.Combine(installationPath, modFolderName);

        return combined;
    }

    /// <summary>
    /// Check if a specific DayZ version is installed
    /// </summary>
    /// <param name="versionType">DayZ version type</param>
    /// <returns>True if version is installed, false otherwise</returns>
    public bool IsVersionInstalled(DayZVersionType versionType)
    {
        try
        {
            var installationPath = GetDayZInstallationPath(versionType);
            return !string.IsNullOrEmpty(installationPath) && Directory.Exists(installationPath);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error checking if DayZ version {VersionType} is installed", versionType);
            return false;
        }
    }

    private IEnumerable<string> GetCandidateInstallDirsForRoot(DayZVersionType versionType, string libraryRoot)
    {
        // A root with no steamapps\common folder yields no candidates, so it is skipped without
        // further checks.
        var candidates = new List<string>();
        var commonDir = Path.Combine(libraryRoot, "steamapps", "common");
        if (!Directory.Exists(commonDir))
        {
            return candidates;
        }

        var appId = versionType switch
        {
            DayZVersionType.Retail => DayZRetailInstallAppId,
            DayZVersionType.Experimental => DayZExperimentalInstallAppId,
            DayZVersionType.Internal => 0,
            _ => 0
        };

        if (appId != 0)
        {
            // A folder name read from the appmanifest's installdir is tried before the fixed
            // folder names below.
            var manifestPath = Path.Combine(libraryRoot, "steamapps", $"appmanifest_{appId}.acf");
            if (TryGetInstallDirFromAppManifest(manifestPath, out var installDir))
            {
                var manifestCandidate = Path.Combine(commonDir, installDir);
                candidates.Add(manifestCandidate);
            }
        }

        // Fixed folder-name guesses; Internal relies on these alone because it has no app ID.
        switch (versionType)
        {
            case DayZVersionType.Retail:
                candidates.Add(Path.Combine(commonDir, "DayZ"));
                break;
            case DayZVersionType.Experimental:
                candidates.Add(Path.Combine(commonDir, "DayZExp"));
                candidates.Add(Path.Combine(commonDir, "DayZ Experimental"));
                break;
            case DayZVersionType.Internal:
                candidates.Add(Path.Combine(commonDir, "DayZInternal"));
                candidates.Add(Path.Combine(commonDir, "DayZ Internal"));
                break;
        }

        return candidates;
    }

    /// <summary>
    /// Never throws: a missing file, no installdir key, a blank value or any I/O error all return
    /// false, with installDir left empty or blank.
    /// </summary>
    private static bool TryGetInstallDirFromAppManifest(string manifestPath, out string installDir)
    {
        installDir = string.Empty;

        try
        {
            if (!File.Exists(manifestPath))
                return false;

            var manifestContent = File.ReadAllText(manifestPath);
            // Only the first "installdir" entry is used, for example "installdir"  "DayZ" gives
            // DayZ.
            var match = System.Text.RegularExpressions.Regex.Match(
                manifestContent,
                "\"installdir\"\\s*\"([^\"]+)\"");

            if (!match.Success)
                return false;

            installDir = match.Groups[1].Value;
            return !string.IsNullOrWhiteSpace(installDir);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Get list of all installed DayZ versions
    /// </summary>
    /// <returns>List of installed DayZVersionType values</returns>
    public IEnumerable<DayZVersionType> GetInstalledVersions()
    {
        _logger.LogInformation("Checking for installed DayZ versions...");
        _logger.LogInformation("Steam path: {SteamPath}", _steamPath);
        _logger.LogInformation("DayZ path: {DayZPath}", _dayZPath);

        var installedVersions = new List<DayZVersionType>();

        // Checks every defined enum value, and each check runs a full install lookup, including
        // the Steam API query and the library scan.
        foreach (var version in Enum.GetValues<DayZVersionType>())
        {
            var isInstalled = IsVersionInstalled(version);
            _logger.LogInformation("DayZ version {VersionType}: {IsInstalled}", version, isInstalled ? "INSTALLED" : "NOT INSTALLED");
            if (isInstalled)
            {
                installedVersions.Add(version);
            }
        }

        return installedVersions;
    }

    /// <summary>
    /// Get Steam app ID for a DayZ version (used for Steam API updates)
    /// </summary>
    /// <param name="versionType">DayZ version type</param>
    /// <returns>Steam application ID</returns>
    public ulong GetSteamAppId(DayZVersionType versionType)
    {
        // Every version type returns 221100, including Experimental, whose install lookups use
        // DayZExperimentalInstallAppId instead; every workshop path built from this ID points at
        // the same folder name.
        return versionType switch
        {
            DayZVersionType.Retail => 221_100,
            DayZVersionType.Experimental => 221_100,
            DayZVersionType.Internal => 221_100,
            _ => throw new ArgumentException($"Unsupported DayZ version type: {versionType}", nameof(versionType))
        };
    }

    /// <summary>
    /// Get display name for a DayZ version
    /// </summary>
    /// <param name="versionType">DayZ version type</param>
    /// <returns>Display name</returns>
    public string GetVersionDisplayName(DayZVersionType versionType)
    {
        // Throws for values outside the three named members, such as an integer cast to the enum.
        return versionType switch
        {
            DayZVersionType.Retail => "DayZ (Retail)",
            DayZVersionType.Experimental => "DayZ (Experimental)",
            DayZVersionType.Internal => "DayZ (Internal)",
            _ => throw new ArgumentException($"Unsupported DayZ version type: {versionType}", nameof(versionType))
        };
    }

    /// <summary>
    /// Validate that a mod directory exists and is accessible
    /// </summary>
    /// <param name="versionType">DayZ version type</param>
    /// <param name="modName">Mod name</param>
    /// <returns>True if accessible, false otherwise</returns>
    public bool IsModDirectoryAccessible(DayZVersionType versionType, string modName)
    {
        try
        {
            // Any exception, including the ArgumentException for an empty name, is logged and
            // reported as false.
            var modPath = GetModContentDirectory(versionType, modName);
            return !string.IsNullOrEmpty(modPath) && Directory.Exists(modPath);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error checking mod directory accessibility for {VersionType} mod {ModName}", versionType, modName);
            return false;
        }
    }

    /// <summary>
    /// Create mod directory if it doesn't exist
    /// </summary>
    /// <param name="versionType">DayZ version type</param>
    /// <param name="modName">Mod name</param>
    /// <returns>Path of the mod directory, or an empty string on failure</returns>
    public string EnsureModDirectory(DayZVersionType versionType, string modName)
    {
        try
        {
            // Empty when no installation is found, so nothing is created under a guessed path.
            var modPath = GetModContentDirectory(versionType, modName);
            if (string.IsNullOrEmpty(modPath))
            {
                return string.Empty;
            }

            // The check limits the log line to real creations, because CreateDirectory also
            // succeeds without error on a folder that already exists.
            if (!Directory.Exists(modPath))
            {
                Directory.CreateDirectory(modPath);
                _logger.LogInformation("Created mod directory: {ModPath}", modPath);
            }
            return modPath;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error ensuring mod directory for {VersionType} mod {ModName}", versionType, modName);
            return string.Empty;
        }
    }
}
