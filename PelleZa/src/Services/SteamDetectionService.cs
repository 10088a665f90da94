/*
 * Finds Steam and DayZ files on a Windows machine by reading the registry, probing fixed folders
 * and parsing Steam's text configuration files with regular expressions. DetectSteamPath is the
 * starting point. The DayZ and BattlEye lookups call it when given no path, and the account-name
 * lookup calls it every time. The game lookups then widen that path into every library folder
 * through GetSteamLibraryRoots. No state is kept between calls, so each call reads the registry
 * and disk again, and failures are logged and returned as null or false rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace PelleZa.Services;

/// <summary>
/// Service for detecting Steam installation paths and game directories.
/// </summary>
public class SteamDetectionService
{
    private readonly ILogger<SteamDetectionService> _logger;

    public SteamDetectionService(ILogger<SteamDetectionService> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Detect Steam installation path from registry.
    /// </summary>
    public string? DetectSteamPath()
    {
        // Any registry or file-system exception ends the search and yields null.
        try
        {
            // Try 32-bit registry path first (most common on 64-bit systems)
            using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WOW6432Node\Valve\Steam"))
            {
                if (key != null)
                {
                    var installPath = key.GetValue("InstallPath") as string;
                    if (!string.IsNullOrEmpty(installPath) && Directory.Exists(installPath))
                    {
                        return installPath;
                    }
                }
            }

            // Try 64-bit registry path
            using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Valve\Steam"))
            {
                if (key != null)
                {
                    var installPath = key.GetValue("InstallPath") as string;
                    if (!string.IsNullOrEmpty(installPath) && Directory.Exists(installPath))
                    {
                        return installPath;
                    }
                }
            }

            // Fallback: check common installation paths
            var commonPaths = new[]
            {
                @"C:\Program Files (x86)\Steam",
                @"C:\Program Files\Steam",
                @"D:\Steam",
                @"E:\Steam",
                @"F:\Steam"
            };

            // Fixed folders are tried in the listed order. A folder counts only if steam.exe is
            // also present in it.
            foreach (var path in commonPaths)
            {
                if (Directory.Exists(path) && File.Exists(Path.Combine(path, "steam.exe")))
                {
                    return path;
                }
            }

            _logger.LogWarning("Steam installation not found");
            return null;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error detecting Steam installation");
            return null;
        }
    }

    /// <summary>
    /// Detect DayZ game executable path from Steam installation.
    /// Reads libraryfolders.vdf to search all Steam library folders.
    /// </summary>
    public string? DetectDayZPath(string? steamPath = null)
    {
        try
        {
            // Only a null argument triggers detection. A passed empty string skips detection and
            // returns null at once.
            steamPath ??= DetectSteamPath();
            if (string.IsNullOrEmpty(steamPath))
            {
                return null;
            }

            var libraryRoots = GetSteamLibraryRoots(steamPath);

            foreach (var root in libraryRoots)
            {
                var commonPaths = new[]
                {
                    Path.Combine(root, "steamapps", "common", "DayZ"),
                    Path.Combine(root, "steamapps", "common", "DayZ Experimental"),
                    Path.Combine(root, "steamapps", "common", "DayZ Server")
                };

                // Within each library root, the three game folder names are tried in the listed
                // order, and the search stops at the first executable found.
                foreach (var gamePath in commonPaths)
                {
                    if (!Directory.Exists(gamePath))
                        continue;

                    var dayzExe = Path.Combine(gamePath, "DayZ_x64.exe");
                    if (File.Exists(dayzExe))
                        return dayzExe;

                    // If DayZ_x64.exe is missing, any top-level executable matching DayZ*.exe is
                    // used, so DayZ_BE.exe can be returned here. The StartsWith filter is
                    // case-sensitive, which drops a match such as dayz.exe that the file pattern
                    // would accept.
                    var anyDayZExe = Directory.GetFiles(gamePath, "DayZ*.exe", SearchOption.TopDirectoryOnly)
                        .FirstOrDefault(f => Path.GetFileName(f).StartsWith("DayZ"));
                    if (!string.IsNullOrEmpty(anyDayZExe))
                        return anyDayZExe;
                }
            }

            _logger.LogWarning("DayZ installation not found");
            return null;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error detecting DayZ installation");
            return null;
        }
    }

    /// <summary>
    /// Check if Steam is currently running.
    /// </summary>
    public bool IsSteamRunning()
    {
        try
        {
            // Process names are given without the .exe extension. The returned Process objects are
            // disposed once they have been counted.
            var steamProcesses = Process.GetProcessesByName("steam");
            var isRunning = steamProcesses.Length > 0;
            
            // Dispose processes
            foreach (var process in steamProcesses)
            {
                process.Dispose();
            }

            return isRunning;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error checking if Steam is running");
            return false;
        }
    }

    /// <summary>
    /// Get the Steam account name for a Steam ID from loginusers.vdf.
    /// </summary>
    public string? GetSteamUserId(ulong steamId)
    {
        try
        {
            // This method takes no path argument and always runs Steam detection itself.
            var steamPath = DetectSteamPath();
            if (string.IsNullOrEmpty(steamPath))
            {
                return null;
            }

            // Read loginusers.vdf to find account name for Steam ID
            var loginUsersPath = Path.Combine(steamPath, "config", "loginusers.vdf");
            if (!File.Exists(loginUsersPath))
            {
                return null;
            }

            var content = File.ReadAllText(loginUsersPath);
            var steamIdStr = steamId.ToString();
            // In the interpolated pattern, doubled braces become literal braces. It matches the
            // quoted decimal Steam ID, optional whitespace and an opening brace, then captures the
            // text up to the first closing brace. For ID 42, the text "42" { ... } yields the
            // contents between the braces.
            var pattern = $"\"{steamIdStr}\"\\s*\\{{([^}}]+)}}";
            var match = Regex.Match(content, pattern);
            
            if (match.Success)
            {
                // The AccountName value inside that block is returned; a block without one gives
                // null.
                var accountNameMatch = Regex.Match(match.Groups[1].Value, "\"AccountName\"\\s*\"([^\"]+)\"");
                if (accountNameMatch.Success)
                {
                    return accountNameMatch.Groups[1].Value;
                }
            }

            return null;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting Steam user ID for SteamID {SteamId}", steamId);
            return null;
        }
    }

    /// <summary>
    /// Detect BattlEye installation path from DayZ installation.
    /// </summary>
    public string? DetectBattlEyePath(string? steamPath = null)
    {
        try
        {
            steamPath ??= DetectSteamPath();
            if (string.IsNullOrEmpty(steamPath))
            {
                return null;
            }

            var libraryRoots = GetSteamLibraryRoots(steamPath);

            foreach (var root in libraryRoots)
            {
                var commonPaths = new[]
                {
                    Path.Combine(root, "steamapps", "common", "DayZ"),
                    Path.Combine(root, "steamapps", "common", "DayZ Experimental"),
                    Path.Combine(root, "steamapps", "common", "DayZ Server")
                };

                foreach (var gamePath in commonPaths)
                {
                    if (!Directory.Exists(gamePath))
                        continue;

                    // Only the exact DayZ_BE.exe name is accepted here, with no wildcard fallback
                    // as in DetectDayZPath.
                    var beExe = Path.Combine(gamePath, "DayZ_BE.exe");
                    if (File.Exists(beExe))
                        return beExe;
                }
            }

            _logger.LogWarning("BattlEye installation not found in Steam directory");
            return null;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error detecting BattlEye installation");
            return null;
        }
    }

    /// <summary>
    /// Parses libraryfolders.vdf to enumerate all Steam library root folders.
    /// Falls back to steamPath itself if the file is missing or unreadable.
    /// </summary>
    private static IReadOnlyList<string> GetSteamLibraryRoots(string steamPath)
    {
        // The set ignores case, so the same folder listed with different casing appears once. A
        // non-blank steamPath is added before parsing, so it stays in the result even if the file
        // cannot be read.
        var roots = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        if (!string.IsNullOrWhiteSpace(steamPath))
            roots.Add(steamPath);

        try
        {
            var vdfPath = Path.Combine(steamPath, "steamapps", "libraryfolders.vdf");
            if (!File.Exists(vdfPath))
                return roots.ToList();

            var content = File.ReadAllText(vdfPath);
            // Every quoted "path" key in the file is captured, whatever its nesting.
            foreach (Match match in Regex.Matches(content, @"""path""\s*""([^""]+)"""))
            {
                var raw = match.Groups[1].Value;
                if (string.IsNullOrWhiteSpace(raw))
                    continue;

                // VDF escapes backslashes as double-backslash
                var normalized = raw.StartsWith(@"\\", StringComparison.Ordinal)
                    ? raw
                    : raw.Contains(@"\\", StringComparison.Ordinal)
                        ? raw.Replace(@"\\", @"\")
                        : raw;

                // Entries are added only if the folder exists, so listed libraries on missing
                // drives are skipped.
                if (Directory.Exists(normalized))
                    roots.Add(normalized);
            }
        }
        catch
        {
            // Parsing is best-effort — main steamPath always works as fallback
        }

        // This line is also reached after an exception, returning whatever roots were collected
        // before it, including steamPath when it is not blank.
        return roots.ToList();
    }
}
