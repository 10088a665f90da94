/*
 * Whether the launcher runs under Wine (Linux/macOS through Proton or plain Wine), and the
 * translation of the paths the native Linux Steam reports into paths the Windows client can open.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace PelleZa.Shared;

public static class WineHost
{
    private static readonly Lazy<bool> _isWine = new(DetectWine);

    /// <summary>True when the process runs under Wine (ntdll exports wine_get_version).</summary>
    public static bool IsWine => _isWine.Value;

    private static bool DetectWine()
    {
        if (!OperatingSystem.IsWindows())
            return false;
        try
        {
            return NativeLibrary.TryLoad("ntdll.dll", out IntPtr ntdll)
                && NativeLibrary.TryGetExport(ntdll, "wine_get_version", out _);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// A path from the Linux Steam's configuration (its root, a libraryfolders.vdf entry) as the
    /// client sees it: under Wine a Unix path becomes its Z: drive path; a Windows path, or any
    /// path outside Wine, is returned unchanged.
    /// </summary>
    public static string TranslateSteamConfigPath(string path)
    {
        if (!IsWine || string.IsNullOrEmpty(path) || !path.StartsWith('/'))
            return path;
        return "Z:" + path.TrimEnd('/').Replace('/', '\\');
    }
}
