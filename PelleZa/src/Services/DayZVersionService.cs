/*
 * Resolves where each DayZ edition lives on disk: its install directory, its workshop content
 * folders, its Steam app manifest and named mod folders inside the install. Everything rests on
 * GetAllSteamLibraryRoots, which gathers Steam install roots plus the extra library folders each
 * one lists in libraryfolders.vdf. Callers then probe fixed sub-paths under every root.
 * GetDayZInstallationPath first asks CustomSteamworksService when one was supplied, and falls back
 * to that scan. The mod-folder methods build on the install path, and the check methods turn
 * errors into false or an empty string.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using PelleZa.Shared;

namespace PelleZa.Services
{
    /// <summary>
    /// Service for handling different DayZ version types and their respective directories
    /// </summary>
    public class DayZVersionService
    {
        private readonly ILogger<DayZVersionService> _logger;
        /// <summary>
        /// An empty Steam path makes the mod-directory methods return empty results and stops the
        /// filesystem fallback in GetDayZInstallationPath.
        /// </summary>
        private readonly string _steamPath;
        private readonly string _dayZPath;
        /// <summary>
        /// Optional; when null, install paths come from the filesystem scan alone.
        /// </summary>
        private readonly CustomSteamworksService? _steamworksService;

        // Steam app ids whose install directories hold the Retail and Experimental clients.
        //
        // When the Steamworks API is available it answers "where is this app installed?" directly;
        // the app manifests and folder names scanned below are the offline fallback.
        private const int DayZRetailInstallAppId        = 221100;
        private const int DayZExperimentalInstallAppId  = 1024020;

        /// <summary>
        /// The Steam path and DayZ path default to empty strings and the Steamworks service
        /// defaults to null, so an instance can be built with just a logger.
        /// </summary>
        public DayZVersionService(ILogger<DayZVersionService> logger, string steamPath = "", string dayZPath = "", CustomSteamworksService? steamworksService = null)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _steamPath = steamPath;
            _dayZPath = dayZPath;
            _steamworksService = steamworksService;
        }

        /// <summary>
        /// Gets the version type from an environment symbol
        /// </summary>
        /// <param name="environment">Environment symbol (e=experimental, i=internal, l=legacy/retail)</param>
        /// <returns>DayZVersionType</returns>
        public DayZVersionType GetVersionType(char environment)
        {
            // Matching is case-sensitive: 'E', or any character other than e, i and l, throws
            // ArgumentException.
            return environment switch
            {
                'e' => DayZVersionType.Experimental,
                'i' => DayZVersionType.Internal,
                'l' => DayZVersionType.Retail,
                _   => throw new ArgumentException($"Unknown DayZ environment: {environment}", nameof(environment))
            };
        }

        /// <summary>
        /// Gets the mod directory path for a specific DayZ version. Resolves through every Steam
        /// library folder across drives/partitions, falling back to the primary Steam path.
        /// </summary>
        /// <param name="versionType">The DayZ version type</param>
        /// <returns>Full path to the DayZ mod directory</returns>
        public string GetModDirectory(DayZVersionType versionType)
        {
            // Returns an empty string rather than a relative path when no Steam path is
            // configured.
            if (string.IsNullOrEmpty(_steamPath))
            {
                _logger.LogWarning("Steam path not configured, cannot determine mod directory");
                return string.Empty;
            }

            // First choice: the workshop `content/<appId>` folder that actually exists in one of the
            // Steam library folders registered on this machine (which may live on a different drive
            // than the primary Steam install).
            var firstExisting = GetAllModDirectories(versionType).FirstOrDefault();
            if (!string.IsNullOrEmpty(firstExisting))
            {
                _logger.LogInformation("Mod directory for {VersionType} (from library roots): {ModDirectory}",
                    versionType, firstExisting);
                return firstExisting;
            }

            // Fallback: the primary Steam install path, even if the folder doesn't exist yet.
            ulong appId = GetSteamAppId(versionType);
            // The app id comes from this class's GetSteamAppId, not from the install ids above.
            // The fallback is not checked for existence, so callers may receive a folder such as
            // <steamPath>/steamapps/workshop/content/221100 that has not been created yet.
            string fallback = Path.Combine(_steamPath, "steamapps", "workshop", "content", appId.ToString());

            _logger.LogInformation("Mod directory for {VersionType} (fallback): {ModDirectory}", versionType, fallback);
            return fallback;
        }

        /// <summary>
        /// Returns every existing workshop mod/content directory for a version across all Steam
        /// libraries discovered on the machine.
        /// </summary>
        public IReadOnlyList<string> GetAllModDirectories(DayZVersionType versionType)
        {
            if (string.IsNullOrEmpty(_steamPath))
            {
                _logger.LogWarning("Steam path not configured, cannot determine mod directories");
                return Array.Empty<string>();
            }

            // Probes steamapps/workshop/content/<appId> under every library root and keeps only
            // directories that exist, so the list may be empty even when a Steam path is
            // configured.
            string appId = GetSteamAppId(versionType).ToString();
            var roots = GetAllSteamLibraryRoots();
            var ordered = new List<string>();

            foreach (var root in roots)
            {
                string candidate = Path.Combine(root, "steamapps", "workshop", "content", appId);
                if (Directory.Exists(candidate))
                    ordered.Add(candidate);
            }

            return ordered;
        }

        /// <summary>
        /// Locates Steam's app manifest (appmanifest_{appId}.acf) across all known Steam library
        /// folders, so updates/downloads can be read from the drive that holds the real data.
        /// </summary>
        public string? FindAppManifestPath(uint appId)
        {
            // Does not require a configured Steam path, since roots can also come from the running
            // install and other candidates; returns the first root that holds the manifest, or
            // null.
            foreach (var root in GetAllSteamLibraryRoots())
            {
                string candidate = Path.Combine(root, "steamapps", $"appmanifest_{appId}.acf");
                if (File.Exists(candidate))
                    return candidate;
            }

            return null;
        }

        /// <summary>
        /// Builds a de-duplicated list of every Steam library root path discovered across
        /// more than one drive / partition: the running Steam's own install directory, the primary
        /// Steam install, and every Steam install candidate (root plus each
        /// steamapps/libraryfolders.vdf entry). Paths that do not exist on disk are skipped so only
        /// real, present Steam installations and library folders are returned.
        /// </summary>
        private IReadOnlyList<string> GetAllSteamLibraryRoots()
        {
            // The set both removes duplicates case-insensitively and becomes the returned list,
            // while ordered only fixes the sequence in which install roots are expanded.
            var roots     = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var ordered   = new List<string>();

            // The running Steam install is the most reliable anchor — add it first.
            string runningRoot = WellKnownPaths.RunningLinuxSteamRoot;
            // Added only when it passes IsSteamInstall; the configured Steam path below is added
            // without that check.
            if (!string.IsNullOrEmpty(runningRoot) && WellKnownPaths.IsSteamInstall(runningRoot)) ordered.Add(runningRoot);

            // Then the configured primary Steam path.
            if (!string.IsNullOrEmpty(_steamPath)) ordered.Add(_steamPath);

            // Finally every other Steam install candidate.
            try
            {
                // An exception while enumerating candidates is logged, and the roots gathered so
                // far are still used.
                foreach (var candidate in WellKnownPaths.SteamInstallCandidates())
                {
                    // Only candidates that actually hold Steam data.
                    if (WellKnownPaths.IsSteamInstall(candidate))
                    {
                        ordered.Add(candidate);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to enumerate Steam installations; using the primary Steam path only");
            }

            // Expand each found root with its parsed libraryfolders.vdf entries (extra libraries the
            // user added on other drives) — these are only included when they actually exist on disk.
            foreach (var root in ordered)
            {
                // Roots repeated in ordered are skipped here. Library folders added to the set
                // below are never expanded themselves, because only entries of ordered are
                // visited.
                if (!roots.Add(root)) continue; // already processed

                try
                {
                    // Each root lists its extra libraries in steamapps/libraryfolders.vdf; a root
                    // without that file contributes only itself.
                    string vdfPath = Path.Combine(root, "steamapps", "libraryfolders.vdf");
                    if (!File.Exists(vdfPath)) continue;

                    string text = File.ReadAllText(vdfPath, System.Text.Encoding.UTF8);
                    // Every quoted "path" value in the file counts as a library, wherever it
                    // appears in the VDF structure.
                    foreach (Match match in Regex.Matches(text, "\"path\"\\s*\"([^\"]+)\""))
                    {
                        var raw = match.Groups[1].Value;
                        if (string.IsNullOrWhiteSpace(raw)) continue;

                        // VDF escapes backslashes, so a raw value written as D:\\Games becomes
                        // D:\Games before the path goes through WineHost.TranslateSteamConfigPath.
                        var library = WineHost.TranslateSteamConfigPath(raw.Replace("\\\\", "\\"));
                        // Library folders absent from disk, such as one on an unplugged drive, are
                        // left out.
                        if (Directory.Exists(library))
                        {
                            roots.Add(library);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A failure reading one root's file only skips that root's libraries; the
                    // other roots are still processed.
                    _logger.LogWarning(ex, "Failed to parse Steam library folders under {Install}", root);
                }
            }

            return roots.ToList();
        }

        /// <summary>
        /// Resolves the installation directory for a specific DayZ flavour. Prefers the Steamworks
        /// API, then falls back to scanning every Steam library root discovered on the
        /// machine for the flavour's install dir.
        /// </summary>
        public string GetDayZInstallationPath(DayZVersionType versionType)
        {
            // Preferred path: ask Steamworks directly.
            if (_steamworksService != null)
            {
                try
                {
                    // Only Retail and Experimental have an id for the API query; Internal maps to
                    // 0 and goes straight to the filesystem scan.
                    int appId = versionType switch
                    {
                        DayZVersionType.Retail       => DayZRetailInstallAppId,
                        DayZVersionType.Experimental => DayZExperimentalInstallAppId,
                        _                            => 0
                    };

                    if (appId != 0)
                    {
                        // Blocks on the asynchronous query. A result that is empty or not an
                        // existing directory falls through to the scan, as does any exception.
                        var directory = _steamworksService.GetAppInstallDirectoryAsync((uint)appId)
                            .GetAwaiter()
                            .GetResult();

                        if (!string.IsNullOrWhiteSpace(directory) && Directory.Exists(directory))
                        {
                            _logger.LogInformation(
                                "DayZ {VersionType} installation path resolved via Steam API: {Path}",
                                versionType, directory);
                            return directory;
                        }
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Steam API query failed for DayZ {VersionType}, falling back to filesystem scan",
                        versionType);
                }
            }

            // The scan needs a configured Steam path, even though the roots could also be found
            // without it.
            if (string.IsNullOrEmpty(_steamPath))
            {
                return string.Empty;
            }

            // Roots form the outer loop, so an earlier root's well-known folder name wins over a
            // later root's manifest-named folder; the first existing candidate is returned.
            foreach (var root in GetAllSteamLibraryRoots())
            {
                foreach (var candidate in GetCandidateInstallDirsForRoot(versionType, root))
                {
                    if (!string.IsNullOrEmpty(candidate) && Directory.Exists(candidate))
                    {
                        return candidate;
                    }
                }
            }

            // An empty string means not found; IsVersionInstalled and GetModContentDirectory treat
            // it that way.
            return string.Empty;
        }

        /// <summary>
        /// Gets the mod content directory (for workshop mods) for a specific version
        /// </summary>
        /// <param name="versionType">The DayZ version type</param>
        /// <param name="modName">Name of the mod (e.g., "@PelleZa")</param>
        /// <returns>Full path to the mod's content directory</returns>
        public string GetModContentDirectory(DayZVersionType versionType, string modName)
        {
            // Throws for a null or empty name; IsModDirectoryAccessible and EnsureModDirectory
            // catch this and return false or an empty string.
            if (string.IsNullOrEmpty(modName))
            {
                throw new ArgumentException("Mod name cannot be null or empty", nameof(modName));
            }

            // The install path is resolved again on every call, so the Steam API query or
            // filesystem scan is repeated each time.
            string dayZPath = GetDayZInstallationPath(versionType);
            if (string.IsNullOrEmpty(dayZPath))
            {
                return string.Empty;
            }

            // Mod names typically start with @
            string modFolder = modName.StartsWith("@", StringComparison.Ordinal) ? modName : "@" + modName;
            // The name gets an @ prefix only when it lacks one, so "PelleZa" and "@PelleZa" both
            // map to <install>/@PelleZa. The path is built without checking that it exists.
            return Path.Combine(dayZPath, modFolder);
        }

        /// <summary>
        /// Checks if a DayZ version is installed
        /// </summary>
        /// <param name="versionType">The DayZ version type to check</param>
        /// <returns>True if the version is installed</returns>
        public bool IsVersionInstalled(DayZVersionType versionType)
        {
            try
            {
                string installPath = GetDayZInstallationPath(versionType);
                // Installed means a non-empty path that exists as a directory at the time of the
                // call.
                return !string.IsNullOrEmpty(installPath) && Directory.Exists(installPath);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error checking if DayZ version {VersionType} is installed", versionType);
                return false;
            }
        }

        /// <summary>
        /// Candidate DayZ install directories for a flavour under a single Steam library root,
        /// in order of preference. The install dir named by the Steam app manifest for the
        /// flavour's app id (where present) comes first; the well-known folder names follow.
        /// </summary>
        private IEnumerable<string> GetCandidateInstallDirsForRoot(DayZVersionType versionType, string libraryRoot)
        {
            // A root without steamapps/common yields no candidates at all, not even the well-known
            // names.
            var candidates = new List<string>();
            var common = Path.Combine(libraryRoot, "steamapps", "common");

            if (!Directory.Exists(common))
            {
                return candidates;
            }

            int appId = versionType switch
            {
                DayZVersionType.Retail       => DayZRetailInstallAppId,
                DayZVersionType.Experimental => DayZExperimentalInstallAppId,
                DayZVersionType.Internal     => 0,
                _ => 0
            };

            // The manifest is read from the same library root, so a manifest on one drive is
            // paired with that drive's common folder.
            if (appId != 0)
            {
                var manifestPath = Path.Combine(libraryRoot, "steamapps", $"appmanifest_{appId}.acf");
                if (TryGetInstallDirFromAppManifest(manifestPath, out var installDir))
                {
                    // A Retail manifest naming installdir "DayZ" gives
                    // <root>/steamapps/common/DayZ as the first candidate.
                    var fromManifest = Path.Combine(common, installDir);
                    candidates.Add(fromManifest);
                }
            }

            // The well-known folder names follow. The list may repeat the manifest entry, which
            // only costs an extra existence check.
            switch (versionType)
            {
                case DayZVersionType.Retail:
                    candidates.Add(Path.Combine(common, "DayZ"));
                    break;

                case DayZVersionType.Experimental:
                    candidates.Add(Path.Combine(common, "DayZExp"));
                    candidates.Add(Path.Combine(common, "DayZ Experimental"));
                    break;

                case DayZVersionType.Internal:
                    candidates.Add(Path.Combine(common, "DayZInternal"));
                    candidates.Add(Path.Combine(common, "DayZ Internal"));
                    break;
            }

            return candidates;
        }

        /// <summary>
        /// Reads the `"installdir" "..."` value from a Steam app manifest (.acf). Returns false if
        /// the manifest is missing or can't be parsed — the caller then falls back to its guess.
        /// </summary>
        private static bool TryGetInstallDirFromAppManifest(string manifestPath, out string installDir)
        {
            // installDir is set up front so every false return leaves a defined out value; callers
            // must ignore it when false is returned.
            installDir = string.Empty;

            try
            {
                if (!File.Exists(manifestPath))
                {
                    return false;
                }

                var text = File.ReadAllText(manifestPath, System.Text.Encoding.UTF8);
                // Takes the first installdir entry in the file. A value that is only whitespace is
                // rejected, and any IO or parsing exception also yields false.
                var match = Regex.Match(text, "\"installdir\"\\s*\"([^\"]+)\"");
                if (!match.Success)
                {
                    return false;
                }

                installDir = match.Groups[1].Value;
                return !string.IsNullOrWhiteSpace(installDir);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Lists every DayZ version that currently resolves to an existing install directory.
        /// </summary>
        public IEnumerable<DayZVersionType> GetInstalledVersions()
        {
            _logger.LogInformation("Checking for installed DayZ versions...");
            _logger.LogInformation("Steam path: {SteamPath}", _steamPath);
            _logger.LogInformation("DayZ path: {DayZPath}", _dayZPath);

            var installedVersions = new List<DayZVersionType>();

            // Each edition runs the full resolution, including a Steam API query when one is
            // available, and is logged as INSTALLED or NOT INSTALLED. An error for one edition
            // comes back as not installed and does not stop the rest.
            foreach (var versionType in Enum.GetValues<DayZVersionType>())
            {
                bool isInstalled = IsVersionInstalled(versionType);
                _logger.LogInformation("DayZ version {VersionType}: {IsInstalled}",
                    versionType, isInstalled ? "INSTALLED" : "NOT INSTALLED");

                if (isInstalled)
                {
                    installedVersions.Add(versionType);
                }
            }

            return installedVersions;
        }

        /// <summary>
        /// Gets the Steam App ID for a specific DayZ version
        /// </summary>
        /// <param name="versionType">The DayZ version type</param>
        /// <returns>Steam App ID</returns>
        public ulong GetSteamAppId(DayZVersionType versionType)
        {
            return versionType switch
            {
                DayZVersionType.Retail        => DayZRetailInstallAppId,
                DayZVersionType.Experimental  => 221100,
                DayZVersionType.Internal      => 221100,
                _ => throw new ArgumentException($"Unsupported DayZ version type: {versionType}", nameof(versionType))
            };
        }

        /// <summary>
        /// Gets a display name for a DayZ version type
        /// </summary>
        /// <param name="versionType">The DayZ version type</param>
        /// <returns>Display name</returns>
        public string GetVersionDisplayName(DayZVersionType versionType)
        {
            // Throws for any value outside Retail, Experimental and Internal.
            return versionType switch
            {
                DayZVersionType.Retail        => "DayZ (Retail)",
                DayZVersionType.Experimental  => "DayZ (Experimental)",
                DayZVersionType.Internal      => "DayZ (Internal)",
                _ => throw new ArgumentException($"Unsupported DayZ version type: {versionType}", nameof(versionType))
            };
        }

        /// <summary>
        /// Checks if a mod directory exists and is accessible
        /// </summary>
        /// <param name="versionType">The DayZ version type</param>
        /// <param name="modName">Name of the mod</param>
        /// <returns>True if the mod directory exists</returns>
        public bool IsModDirectoryAccessible(DayZVersionType versionType, string modName)
        {
            try
            {
                string modPath = GetModContentDirectory(versionType, modName);
                // False covers a missing install, an empty mod name and any logged exception.
                return !string.IsNullOrEmpty(modPath) && Directory.Exists(modPath);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error checking mod directory accessibility for {VersionType} mod {ModName}",
                    versionType, modName);
                return false;
            }
        }

        /// <summary>
        /// Ensures mod directory exists, creating it if necessary
        /// </summary>
        /// <param name="versionType">The DayZ version type</param>
        /// <param name="modName">Name of the mod</param>
        /// <returns>Full path to the mod directory</returns>
        public string EnsureModDirectory(DayZVersionType versionType, string modName)
        {
            try
            {
                string modPath = GetModContentDirectory(versionType, modName);
                if (string.IsNullOrEmpty(modPath))
                {
                    return string.Empty;
                }

                // Creates the folder and any missing parents under the install directory; an
                // existing folder is returned unchanged.
                if (!Directory.Exists(modPath))
                {
                    Directory.CreateDirectory(modPath);
                    _logger.LogInformation("Created mod directory: {ModPath}", modPath);
                }

                return modPath;
            }
            catch (Exception ex)
            {
                // Failures such as denied access are logged and reported as an empty string, the
                // same value used when DayZ is not installed.
                _logger.LogError(ex, "Error ensuring mod directory for {VersionType} mod {ModName}", versionType, modName);
                return string.Empty;
            }
        }
    }
}
