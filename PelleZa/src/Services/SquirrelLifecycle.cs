/*
 * The installer's (Squirrel) lifecycle hooks: Update.exe starts the installed executable with
 * --squirrel-install/-updated/-uninstall/-obsolete <version> and expects it to do its set-up and
 * exit at once. Install and update register the .zmb file association and the zmb:// link handler
 * for this executable and create the shortcuts; uninstall removes them.
 */
using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Extensions.Logging.Abstractions;

namespace PelleZa.Services;

public static class SquirrelLifecycle
{
    /// <summary>
    /// Handles a lifecycle hook given in the arguments; true when this launch was one (the caller
    /// then exits). --squirrel-firstrun and ordinary launches return false.
    /// </summary>
    public static bool TryHandleSquirrelLifecycle(string[]? args)
    {
        string? hook = args is { Length: > 0 } ? args[0]?.Trim().ToLowerInvariant() : null;
        switch (hook)
        {
            case "--squirrel-install":
            case "--squirrel-updated":
                RegisterHandlersForCurrentExe();
                RunUpdateExe("--createShortcut");
                return true;
            case "--squirrel-uninstall":
                try { new FileAssociationService(NullLogger<FileAssociationService>.Instance).Unregister(); } catch { }
                try { new UrlProtocolHandlerService(NullLogger<UrlProtocolHandlerService>.Instance).Unregister(); } catch { }
                RunUpdateExe("--removeShortcut");
                return true;
            case "--squirrel-obsolete":
                return true;
            default:
                return false;
        }
    }

    /// <summary>Points the per-user .zmb association and zmb:// handler at the running executable.</summary>
    public static void RegisterHandlersForCurrentExe()
    {
        try { new FileAssociationService(NullLogger<FileAssociationService>.Instance).Register(); } catch { }
        try { new UrlProtocolHandlerService(NullLogger<UrlProtocolHandlerService>.Instance).Register(); } catch { }
    }

    /// <summary>Runs the install root's Update.exe (the parent of app-x.y.z) for this executable.</summary>
    private static void RunUpdateExe(string option)
    {
        try
        {
            string? exePath = Environment.ProcessPath;
            string? installRoot = Path.GetDirectoryName(Path.GetDirectoryName(exePath));
            if (exePath is null || installRoot is null)
                return;
            string updateExe = Path.Combine(installRoot, "Update.exe");
            if (!File.Exists(updateExe))
                return;
            using Process? process = Process.Start(new ProcessStartInfo(updateExe, $"{option}={Path.GetFileName(exePath)}")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
            });
            process?.WaitForExit(15000);
        }
        catch
        {
            // best-effort: the hook must still exit quickly
        }
    }
}
