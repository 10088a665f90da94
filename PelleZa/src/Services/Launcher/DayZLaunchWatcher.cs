/*
 * Waits after a launch for the DayZ game window to appear, polling the DayZ processes for a main
 * window, and tells how long after the launch stopwatch started it was seen.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;

namespace PelleZa.Services.Launcher;

public static class DayZLaunchWatcher
{
    private static readonly string[] GameProcessNames = ["DayZ_x64", "DayZDiag_x64", "DayZ_BE"];

    /// <summary>The stopwatch's elapsed time when a DayZ window was first seen, or null after the timeout.</summary>
    public static async Task<TimeSpan?> WaitForWindowAsync(Stopwatch launchTimer, TimeSpan timeout, TimeSpan pollInterval)
    {
        var deadline = DateTime.UtcNow + timeout;
        while (DateTime.UtcNow < deadline)
        {
            if (GameProcessNames.SelectMany(Process.GetProcessesByName).Any(HasWindow))
                return launchTimer.Elapsed;
            await Task.Delay(pollInterval).ConfigureAwait(false);
        }
        return null;
    }

    private static bool HasWindow(Process process)
    {
        using (process)
        {
            try { return process.MainWindowHandle != IntPtr.Zero; }
            catch (InvalidOperationException) { return false; }
        }
    }
}
