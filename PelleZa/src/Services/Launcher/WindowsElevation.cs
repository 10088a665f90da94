/*
 * Reads Windows' compatibility layers for an executable: the "run as administrator" flag set on
 * the Compatibility tab is a RUNASADMIN entry under AppCompatFlags\Layers, for this user (HKCU) or
 * for all users (HKLM).
 */
using System;
using System.Linq;
using Microsoft.Win32;

namespace PelleZa.Services.Launcher;

public static class WindowsElevation
{
    private const string LayersKey = @"Software\Microsoft\Windows NT\CurrentVersion\AppCompatFlags\Layers";

    /// <summary>True when the executable is marked to always run elevated; isUserScope tells whether the mark is this user's.</summary>
    public static bool HasRunAsAdminFlag(string exePath, out bool isUserScope)
    {
        isUserScope = false;
        if (!OperatingSystem.IsWindows())
            return false;
        if (HasFlag(Registry.CurrentUser, exePath))
        {
            isUserScope = true;
            return true;
        }
        return HasFlag(Registry.LocalMachine, exePath);
    }

    private static bool HasFlag(RegistryKey hive, string exePath)
    {
        using RegistryKey? layers = hive.OpenSubKey(LayersKey);
        return layers?.GetValue(exePath) is string value &&
               value.Split(' ', StringSplitOptions.RemoveEmptyEntries).Contains("RUNASADMIN", StringComparer.OrdinalIgnoreCase);
    }
}
