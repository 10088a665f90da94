/*
 * Folders the launcher looks in: the per-user data folder, Program Files (x86), and the places a
 * Steam install can be (registry, default folders, and under Wine the running Linux Steam).
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;

namespace PelleZa.Shared;

public static class WellKnownPaths
{
    private static string _runningLinuxSteamRoot = string.Empty;

    /// <summary>Raised when the root of the running Steam install changes.</summary>
    public static event EventHandler? RunningSteamRootChanged;

    public static string LocalApplicationData => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

    public static string ProgramFilesX86 => Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);

    /// <summary>
    /// Root of the Steam install the Steam helper reports running (under Wine, the Linux Steam as
    /// a client path); empty while unknown.
    /// </summary>
    public static string RunningLinuxSteamRoot
    {
        get => _runningLinuxSteamRoot;
        set
        {
            value ??= string.Empty;
            if (string.Equals(_runningLinuxSteamRoot, value, StringComparison.OrdinalIgnoreCase))
                return;
            _runningLinuxSteamRoot = value;
            RunningSteamRootChanged?.Invoke(null, EventArgs.Empty);
        }
    }

    /// <summary>True when the folder holds a Steam install (it has a steamapps folder).</summary>
    public static bool IsSteamInstall(string path)
        => !string.IsNullOrEmpty(path) && Directory.Exists(Path.Combine(path, "steamapps"));

    /// <summary>
    /// Folders that may hold a Steam install, most likely first, without duplicates: the running
    /// Steam, the registry's Steam path, the Program Files folders and, under Wine, the usual
    /// Linux Steam folders.
    /// </summary>
    public static IEnumerable<string> SteamInstallCandidates()
    {
        var candidates = new List<string?> { RunningLinuxSteamRoot };
        if (OperatingSystem.IsWindows())
        {
            try
            {
                candidates.Add((Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam")?.GetValue("SteamPath") as string)?.Replace('/', '\\'));
                candidates.Add(Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WOW6432Node\Valve\Steam")?.GetValue("InstallPath") as string);
                candidates.Add(Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Valve\Steam")?.GetValue("InstallPath") as string);
            }
            catch
            {
                // No registry access: the default folders below remain.
            }
        }

        candidates.Add(Path.Combine(ProgramFilesX86, "Steam"));
        candidates.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Steam"));

        if (WineHost.IsWine)
        {
            // Wine sets WINEHOMEDIR to the Unix home (e.g. \??\Z:\home\user).
            string? home = Environment.GetEnvironmentVariable("WINEHOMEDIR")?.Replace(@"\??\", string.Empty);
            if (!string.IsNullOrEmpty(home))
            {
                candidates.Add(Path.Combine(home, ".steam", "steam"));
                candidates.Add(Path.Combine(home, ".local", "share", "Steam"));
            }
        }

        return candidates
            .Where(c => !string.IsNullOrWhiteSpace(c) && Path.IsPathRooted(c))
            .Select(c => c!.TrimEnd('\\', '/'))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>steam.exe in each Steam install candidate, in the same order.</summary>
    public static string[] SteamExeCandidates()
        => SteamInstallCandidates().Select(root => Path.Combine(root, "steam.exe")).ToArray();
}
