/*
 * The state and the start-up helpers the other App pieces share: the host and provider, the
 * single-instance mutex, the timers, the pending command-line actions, and the steps OnStartup
 * runs before the host exists (software rendering, fonts, elevation report, installer clean-up)
 * or after the main window is shown (activation, UI watchdog). Also the global exception handlers.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using PelleZa.Services.Launcher;
using PelleZa.Shared;

namespace PelleZa;

public partial class App : System.Windows.Application
{
    /// <summary>Written by the running copy once it has shown its window for another launch.</summary>
    private const string ActivationAckFileName = "activate.ack";

    /// <summary>Nesting limit for the untrusted JSON of a .zmb file.</summary>
    private const int MaxJsonDepth = 64;

    /// <summary>Longest server password a zmb:// link may carry.</summary>
    private const int MaxPasswordLength = 256;

    /// <summary>A UI-thread stall longer than this is logged by the watchdog.</summary>
    private static readonly TimeSpan UiStallThreshold = TimeSpan.FromSeconds(2);

    private static readonly string[] FallbackFontFamilies = { "Segoe UI", "Tahoma", "Arial", "DejaVu Sans", "Liberation Sans" };

    private static Mutex? _singleInstanceMutex;

    private IHost? _host;
    private ServiceProvider? _serviceProvider;

    private DispatcherTimer? _ipcCheckTimer;
    private FileSystemWatcher? _ipcFileWatcher;
    private DispatcherTimer? _discordTimer;
    private DispatcherTimer? _perfMonitorTimer;
    private DispatcherTimer? _modUpdateCheckTimer;
    private DispatcherTimer? _updateCheckerTimer;

    private bool _pendingFileAssociationRegister;
    private bool _pendingFileAssociationUnregister;
    private bool _pendingProtocolHandlerUnregister;

    private static bool IsRunningUnderWine() => WineHost.IsWine;

    /// <summary>
    /// Whether the window can be seen and used: loaded, visible, not minimized and at least partly
    /// on the virtual screen. Otherwise reason says what is wrong.
    /// </summary>
    private static bool IsWindowPresentable(Window window, out string reason)
    {
        if (!window.IsLoaded)
            reason = "the main window has not finished loading";
        else if (!window.IsVisible)
            reason = "the main window is hidden";
        else if (window.WindowState == WindowState.Minimized)
            reason = "the main window is minimized";
        else if (window.WindowState == WindowState.Normal
                 && !new Rect(window.Left, window.Top, window.ActualWidth, window.ActualHeight).IntersectsWith(
                     new Rect(SystemParameters.VirtualScreenLeft, SystemParameters.VirtualScreenTop,
                         SystemParameters.VirtualScreenWidth, SystemParameters.VirtualScreenHeight)))
            reason = $"the main window is off-screen at ({window.Left}, {window.Top})";
        else
        {
            reason = string.Empty;
            return true;
        }

        return false;
    }

    /// <summary>Logs the process's memory, threads, handles and uptime.</summary>
    private void LogPerformanceMetrics()
    {
        var logger = _serviceProvider?.GetService<ILogger<App>>();
        if (logger is null)
            return;
        try
        {
            using var process = Process.GetCurrentProcess();
            logger.LogInformation(
                "Performance: working set {WorkingSetMb} MB, private {PrivateMb} MB, managed heap {HeapMb} MB, " +
                "GC {Gen0}/{Gen1}/{Gen2}, threads {Threads}, handles {Handles}, uptime {Uptime}",
                process.WorkingSet64 / (1024 * 1024),
                process.PrivateMemorySize64 / (1024 * 1024),
                GC.GetTotalMemory(false) / (1024 * 1024),
                GC.CollectionCount(0), GC.CollectionCount(1), GC.CollectionCount(2),
                process.Threads.Count,
                process.HandleCount,
                DateTime.Now - process.StartTime);
        }
        catch (Exception ex)
        {
            logger.LogDebug(ex, "Could not read performance metrics");
        }
    }

    /// <summary>
    /// The .zmb file an argument names (surrounding quotes removed), or null when it names no
    /// existing .zmb file.
    /// </summary>
    private static string? GetZmbFilePathFromArgument(string? argument)
    {
        var candidate = argument?.Trim();
        if (string.IsNullOrEmpty(candidate))
            return null;
        if (candidate.Length >= 2 && candidate.StartsWith('"') && candidate.EndsWith('"'))
            candidate = candidate[1..^1].Trim();
        return File.Exists(candidate) && Path.GetExtension(candidate).Equals(".zmb", StringComparison.OrdinalIgnoreCase)
            ? candidate
            : null;
    }

    /// <summary>
    /// Draws without the GPU where hardware rendering is unreliable: under Wine, and where WPF finds
    /// no usable graphics hardware (render tier 0).
    /// </summary>
    private static void ApplySoftwareRenderingIfRequired()
    {
        if (IsRunningUnderWine() || (RenderCapability.Tier >> 16) == 0)
            RenderOptions.ProcessRenderMode = RenderMode.SoftwareOnly;
    }

    /// <summary>
    /// Wine ships no Segoe UI; its font replacement table then maps it to an installed font, so
    /// native dialogs drawn by the Windows host show text too.
    /// </summary>
    private static void EnsureWineHostHasFonts()
    {
        if (!IsRunningUnderWine())
            return;
        try
        {
            if (Fonts.SystemFontFamilies.Any(f => f.Source.Equals("Segoe UI", StringComparison.OrdinalIgnoreCase)))
                return;
            var installed = FallbackFontFamilies.Skip(1)
                .FirstOrDefault(name => Fonts.SystemFontFamilies.Any(f => f.Source.Equals(name, StringComparison.OrdinalIgnoreCase)));
            if (installed is null)
                return;
            using var replacements = Registry.CurrentUser.CreateSubKey(@"Software\Wine\Fonts\Replacements");
            if (replacements.GetValue("Segoe UI") is null)
                replacements.SetValue("Segoe UI", installed);
        }
        catch
        {
            // best-effort
        }
    }

    /// <summary>
    /// Points App.FontFamily at the fonts of the list that are installed, so text never falls
    /// back to a font without the glyphs the layout expects.
    /// </summary>
    private void RegisterFallbackFont()
    {
        var installed = FallbackFontFamilies
            .Where(name => Fonts.SystemFontFamilies.Any(f => f.Source.Equals(name, StringComparison.OrdinalIgnoreCase)))
            .ToList();
        if (installed.Count > 0)
            this.Resources["App.FontFamily"] = new FontFamily(string.Join(", ", installed));
    }

    /// <summary>
    /// The launcher needs no administrator rights; run elevated (or marked to always run
    /// elevated) it cannot take files dropped from Explorer and starts DayZ elevated too. Reported
    /// on the trace output before any logger exists.
    /// </summary>
    private static void ReportElevationProblems()
    {
        try
        {
            var exePath = Environment.ProcessPath;
            if (!string.IsNullOrEmpty(exePath) && WindowsElevation.HasRunAsAdminFlag(exePath, out bool isUserScope))
            {
                Trace.TraceWarning(
                    "The launcher is set to always run as administrator ({0}); untick 'Run this program as an administrator' in {1} Properties, Compatibility tab.",
                    isUserScope ? "this user" : "all users", exePath);
            }

            if (OperatingSystem.IsWindows()
                && new System.Security.Principal.WindowsPrincipal(System.Security.Principal.WindowsIdentity.GetCurrent())
                    .IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator))
            {
                Trace.TraceWarning("The launcher runs elevated; files dropped from Explorer are refused and DayZ starts elevated.");
            }
        }
        catch
        {
            // best-effort
        }
    }

    /// <summary>Deletes the installers earlier updates downloaded to the temp folder.</summary>
    private static void CleanupOldInstallerFiles()
    {
        var temp = Path.GetTempPath();
        try
        {
            var updateDir = Path.Combine(temp, "WelvarenUpdate");
            if (Directory.Exists(updateDir))
                Directory.Delete(updateDir, recursive: true);
        }
        catch
        {
            // in use by a running installer: left for the next start
        }

        foreach (var pattern in new[] { "PelleZa-Setup*.exe", "Welvaren-*.exe" })
        {
            try
            {
                foreach (var file in Directory.GetFiles(temp, pattern))
                {
                    try { File.Delete(file); } catch { }
                }
            }
            catch
            {
            }
        }
    }

    private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        _serviceProvider?.GetService<ILogger<App>>()?.LogError(e.Exception, "Unhandled UI exception");
        // The failed action is dropped; the launcher keeps running.
        e.Handled = true;
    }

    private void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
    {
        _serviceProvider?.GetService<ILogger<App>>()?.LogCritical(e.ExceptionObject as Exception,
            "Unhandled exception (terminating: {Terminating})", e.IsTerminating);
    }

    private void OnUnobservedTaskException(object? sender, UnobservedTaskExceptionEventArgs e)
    {
        _serviceProvider?.GetService<ILogger<App>>()?.LogError(e.Exception, "Unobserved task exception");
        e.SetObserved();
    }

    /// <summary>
    /// Wine often shows a new window behind others without focus; raising it topmost for a moment
    /// brings it to the front.
    /// </summary>
    private static void ActivateHostedMainWindow(Window window)
    {
        try
        {
            if (window.WindowState == WindowState.Minimized)
                window.WindowState = WindowState.Normal;
            window.Topmost = true;
            window.Activate();
            window.Topmost = false;
            window.Focus();
        }
        catch
        {
            // best-effort
        }
    }

    /// <summary>
    /// Every few seconds posts an empty item to the window's dispatcher and logs when the UI thread
    /// takes longer than UiStallThreshold to run it, and how long the stall lasted. Stops when the
    /// window closes.
    /// </summary>
    private static void StartUiResponsivenessWatchdog(Window window, ILogger logger)
    {
        var dispatcher = window.Dispatcher;
        var closed = false;
        window.Closed += (_, _) => closed = true;
        _ = Task.Run(async () =>
        {
            while (!closed && !dispatcher.HasShutdownStarted)
            {
                await Task.Delay(TimeSpan.FromSeconds(5)).ConfigureAwait(false);
                var watch = Stopwatch.StartNew();
                var ping = dispatcher.InvokeAsync(() => { }, DispatcherPriority.Input).Task;
                if (await Task.WhenAny(ping, Task.Delay(UiStallThreshold)).ConfigureAwait(false) == ping)
                    continue;
                logger.LogWarning("UI thread has not responded for {Ms} ms", (long)UiStallThreshold.TotalMilliseconds);
                await ping.ConfigureAwait(false);
                logger.LogWarning("UI thread responsive again after {Ms} ms", watch.ElapsedMilliseconds);
            }
        });
    }
}
