using System;
using System.IO;
using System.Windows;
using System.Linq;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using PelleZa.Services;
using PelleZa.Services.Steam;
using WpfApplication = System.Windows.Application;
using System.Windows.Threading;

namespace PelleZa
{
    public partial class App : WpfApplication
    {
        /// <summary>
        /// Every service below is resolved from _serviceProvider, so all of it has to run before
        /// the provider is disposed near the end of this method.
        /// </summary>
        protected override void OnExit(ExitEventArgs e)
        {
            // Stopping the IPC poll first keeps a tick from reading requests or touching the
            // window while services are being torn down.
            _ipcCheckTimer?.Stop();
            _ipcCheckTimer = null;
            _ipcFileWatcher?.Dispose();
            _ipcFileWatcher = null;

            try
            {
                var clientProcesses = Process.GetProcesses()
                    .Where(p => p.ProcessName.StartsWith("Welvaren-", StringComparison.OrdinalIgnoreCase) ||
                                p.ProcessName.StartsWith("PelleZa-Setup", StringComparison.OrdinalIgnoreCase))
                    .ToList();
            }
            catch (Exception)
            {
            }

            // Resolved once and reused below. It is null if the provider was never built or no
            // logger is registered, which is why every log call is guarded.
            var logger = _serviceProvider?.GetService<ILogger<App>>();
            logger?.LogInformation("Application Exiting.");

            try
            {
                var steamManaged = _serviceProvider?.GetService<SteamHelperClient>();
                if (steamManaged != null)
                {
                    // Blocks the UI thread until the shutdown completes. The token is cancelled
                    // after 2 seconds, which bounds the wait only as far as ShutdownAsync observes
                    // it.
                    steamManaged.ShutdownAsync(new CancellationTokenSource(TimeSpan.FromSeconds(2)).Token).GetAwaiter().GetResult();
                }
            }
            catch
            {
            }

            // All of these steps share one try, so an exception from one service skips the rest of
            // this block, including the timer stops. It does not skip the host stop or the mutex
            // release that follow.
            try
            {
                var backgroundCoordinator = _serviceProvider?.GetService<IBackgroundTaskCoordinator>();
                if (backgroundCoordinator != null)
                {
                    backgroundCoordinator.CancelAllTasks();
                }

                var steamService = _serviceProvider?.GetService<TimerService>();
                if (steamService != null)
                {
                    steamService.Dispose();
                }

                var modScanner = _serviceProvider?.GetService<ModScannerService>();
                if (modScanner != null)
                {
                    modScanner.Dispose();
                }

                var pingService = _serviceProvider?.GetService<PingService>();
                if (pingService != null)
                {
                    pingService.Dispose();
                }

                var dbMonitoringService = _serviceProvider?.GetService<IDatabaseMonitoringService>();
                if (dbMonitoringService != null)
                {
                    dbMonitoringService.Dispose();
                }

                var discordService = _serviceProvider?.GetService<DiscordRichPresenceService>();
                if (discordService != null)
                {
                    discordService.Dispose();
                }

                var dayzPresenceMonitorService = _serviceProvider?.GetService<DayZProcessPresenceMonitorService>();
                dayzPresenceMonitorService?.Dispose();

                var discoverUpdateService = _serviceProvider?.GetService<DiscoverServerNameUpdateService>();
                discoverUpdateService?.Dispose();

                var steamworksService = _serviceProvider?.GetService<CustomSteamworksService>();
                // The shutdown call is made only when IsInitialized is true. Its own try/catch
                // logs a failure without aborting the remaining steps of the outer block.
                if (steamworksService != null && steamworksService.IsInitialized)
                {
                    try
                    {
                        if (logger != null) logger.LogInformation("Shutting down Steam API on application exit");
                        steamworksService.Shutdown();
                        if (logger != null) logger.LogInformation("Steam API shutdown complete");
                    }
                    catch (Exception steamEx)
                    {
                        if (logger != null) logger.LogError(steamEx, "Error shutting down Steam API on exit");
                    }
                }

                // The timer fields are nulled after stopping, so any later ?. access on them does
                // nothing.
                _discordTimer?.Stop();
                _discordTimer = null;

                _perfMonitorTimer?.Stop();
                _perfMonitorTimer = null;

                _modUpdateCheckTimer?.Stop();
                _modUpdateCheckTimer = null;

                if (logger != null) logger.LogInformation("Background services stopped.");
            }
            catch (Exception ex)
            {
                if (logger != null) logger.LogError(ex, "Error stopping background services during shutdown");
            }

            try
            {
                // The stop is waited on synchronously with no token, and its errors are ignored so
                // the Dispose calls below always run.
                _host?.StopAsync().GetAwaiter().GetResult();
            }
            catch
            {
            }

            // After this point the provider can no longer be used, which is why every GetService
            // call sits above.
            _host?.Dispose();
            _serviceProvider?.Dispose();

            // In a launch that lost the mutex, CheckSingleInstance already set this field to null,
            // so these calls are skipped and only the owning instance releases it.
            _singleInstanceMutex?.ReleaseMutex();
            _singleInstanceMutex?.Dispose();
            _singleInstanceMutex = null;

            try { Current.Shutdown(); } catch { }

            base.OnExit(e);
        }

        /// <summary>
        /// Passing true for initial ownership grants ownership only when createdNew is true. Any
        /// exception returns false, so failing to open the mutex is treated the same as another
        /// copy already running.
        /// </summary>
        private static bool CheckSingleInstance()
        {
            try
            {
                _singleInstanceMutex = new Mutex(true, "PelleZa_SingleInstance_Mutex", out bool createdNew);

                if (createdNew)
                {
                    return true;
                }
                // Drops this process's handle to the other copy's mutex, so a second launch holds
                // no reference to it.
                _singleInstanceMutex?.Dispose();
                _singleInstanceMutex = null;
                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>Brings the main window forward on the UI thread (if still present).</summary>
        private static void RestoreMainWindow()
        {
            try
            {
                // Null before a main window exists or after it is gone. Every exception in this
                // method is swallowed, so a failed restore never reaches the IPC tick.
                var window = WpfApplication.Current?.MainWindow;
                if (window is null) return;

                window.Show();
                window.Visibility = Visibility.Visible;

                // A minimized window is set back to Normal before Activate and Focus bring it
                // forward and give it keyboard focus.
                if (window.WindowState == WindowState.Minimized)
                {
                    window.WindowState = WindowState.Normal;
                }

                window.ShowInTaskbar = true;
                window.Activate();
                window.Focus();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Asks an already-running instance to show its main window. Returns true if a trigger was written.
        /// </summary>
        private static bool TryActivateRunningInstance()
        {
            try
            {
                // Returns true as soon as the trigger is written, not when the running copy
                // reacts. WaitForActivationAck is what confirms the reaction.
                var ipcDir = Path.Combine(AppDataPath, "ipc");
                Directory.CreateDirectory(ipcDir);

                var ackPath = Path.Combine(ipcDir, ActivationAckFileName);
                // The old ack must be deleted before the trigger is written. An ack left from an
                // earlier activation would otherwise satisfy WaitForActivationAck at once, and
                // deleting after the write could remove the fresh one.
                try { File.Delete(ackPath); } catch { /* best effort */ }

                var triggerPath = Path.Combine(ipcDir, "activate.txt");
                // The content is only the UTC tick count; the receiving side checks only that the
                // file exists.
                File.WriteAllText(triggerPath, DateTime.UtcNow.Ticks.ToString());
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Polls every 150 ms for up to 5 seconds, roughly 33 checks. I/O errors during a check are
        /// ignored and retried, and a timeout returns false.
        /// </summary>
        private static bool WaitForActivationAck()
        {
            var ackPath = Path.Combine(AppDataPath, "ipc", ActivationAckFileName);
            var deadline = DateTime.UtcNow.AddSeconds(5);
            while (DateTime.UtcNow < deadline)
            {
                try
                {
                    if (File.Exists(ackPath))
                    {
                        // Deleting the ack on sight leaves the folder clean for the next
                        // activation.
                        try { File.Delete(ackPath); } catch { }
                        return true;
                    }
                }
                catch
                {
                }
                Thread.Sleep(150);
            }

            return false;
        }

        /// <summary>
        /// Asks an already-running instance to handle a launch file. Returns true if the file was accepted.
        /// </summary>
        private static bool TryPassFileToRunningInstance(string filePath)
        {
            try
            {
                var ipcDir = Path.Combine(AppDataPath, "ipc");
                Directory.CreateDirectory(ipcDir);

                // A fresh GUID per request means launches writing at the same moment never
                // overwrite each other's paths. The path is written verbatim, quotes included, and
                // the receiver trims and strips them.
                var fileRequestPath = Path.Combine(ipcDir, $"file_{Guid.NewGuid()}.txt");
                File.WriteAllText(fileRequestPath, filePath);

                // The request file is written before the trigger, so it already exists when the
                // trigger appears. The running copy's scan picks up every file_*.txt either way.
                var triggerPath = Path.Combine(ipcDir, "trigger.txt");
                File.WriteAllText(triggerPath, DateTime.UtcNow.Ticks.ToString());
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Mirrors TryPassFileToRunningInstance with a url_ prefix. The URL is written exactly as
        /// given, untrimmed.
        /// </summary>
        private static bool TryPassUrlToRunningInstance(string url)
        {
            try
            {
                var ipcDir = Path.Combine(AppDataPath, "ipc");
                Directory.CreateDirectory(ipcDir);

                var urlRequestPath = Path.Combine(ipcDir, $"url_{Guid.NewGuid()}.txt");
                File.WriteAllText(urlRequestPath, url);

                var triggerPath = Path.Combine(ipcDir, "trigger.txt");
                File.WriteAllText(triggerPath, DateTime.UtcNow.Ticks.ToString());
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Sets up IPC file watcher for handling .zmb files opened when app is already running.
        /// Polls for IPC trigger files every second.
        /// </summary>
        private void SetupIpcFileWatcher()
        {
            try
            {
                var ipcDir = Path.Combine(AppDataPath, "ipc");
                Directory.CreateDirectory(ipcDir);

                // Poll for IPC trigger files every second
                _ipcCheckTimer = new DispatcherTimer
                {
                    Interval = TimeSpan.FromSeconds(1)
                };
                // DispatcherTimer ticks run on the UI thread. The async lambda is fire-and-forget,
                // and CheckForIpcFilesAsync catches everything, so no exception escapes to the
                // dispatcher.
                _ipcCheckTimer.Tick += async (s, e) => await CheckForIpcFilesAsync();
                _ipcCheckTimer.Start();
            }
            catch (Exception ex)
            {
                // If setup fails, this copy never polls: later launches' requests sit unread and
                // their WaitForActivationAck calls time out.
                var logger = _serviceProvider?.GetService<ILogger<App>>();
                logger?.LogWarning(ex, "Failed to set up IPC file watcher");
            }
        }

        /// <summary>
        /// Checks for IPC trigger files and processes any pending .zmb file requests
        /// </summary>
        private async Task CheckForIpcFilesAsync()
        {
            try
            {
                var ipcDir = Path.Combine(AppDataPath, "ipc");
                if (!Directory.Exists(ipcDir))
                {
                    return;
                }

                var activationTriggerPath = Path.Combine(ipcDir, "activate.txt");
                // Deleting the trigger before handling means one restore answers every activation
                // request written since the last tick, and the next tick does not restore again.
                if (File.Exists(activationTriggerPath))
                {
                    try { File.Delete(activationTriggerPath); } catch { }

                    _ = WpfApplication.Current.Dispatcher.InvokeAsync(() =>
                    {
                        RestoreMainWindow();
                        try
                        {
                            var activationLogger = _serviceProvider?.GetService<ILogger<App>>();
                            // This default applies only when there is no main window;
                            // IsWindowPresentable overwrites reason otherwise.
                            string reason = "there is no main window";
                            var activationWindow = WpfApplication.Current?.MainWindow;
                            if (activationWindow is not null &&
                                IsWindowPresentable(activationWindow, out reason))
                            {
                                // The ack is written only when the window is presentable, so the
                                // waiting launch sees true only then. In every other case it times
                                // out after 5 seconds.
                                File.WriteAllText(Path.Combine(ipcDir, ActivationAckFileName), DateTime.UtcNow.Ticks.ToString());
                            }
                            else if (activationLogger is not null)
                            {
                                activationLogger.LogError(
                                    "Another launch asked us to show the window and we could not: {Reason}", reason);
                            }
                        }
                        catch (Exception)
                        {
                        }
                    });
                }

                // Handle .zmb file IPC requests
                var fileRequestFiles = Directory.GetFiles(ipcDir, "file_*.txt");
                foreach (var fileRequestFile in fileRequestFiles)
                {
                    try
                    {
                        // Trimmed first, then unquoted. For example, `  "C:\maps\a.zmb"  ` trims
                        // to the quoted text, and the range below yields C:\maps\a.zmb.
                        var filePath = (await File.ReadAllTextAsync(fileRequestFile)).Trim();

                        // Strip surrounding quotes if present
                        if (filePath.Length >= 2 && filePath.StartsWith("\"", StringComparison.Ordinal) && filePath.EndsWith("\"", StringComparison.Ordinal))
                        {
                            // The Length >= 2 test keeps this range valid: for a lone quote
                            // character the range would be 1..0 and throw. Two quotes become an
                            // empty string, which the check below rejects.
                            filePath = filePath[1..^1].Trim();
                        }

                        // Only an existing file with a .zmb extension, in any letter case, is
                        // handed on. Anything else is dropped without a log entry, but its request
                        // file is still deleted.
                        if (!string.IsNullOrWhiteSpace(filePath) && File.Exists(filePath) && 
                            Path.GetExtension(filePath).Equals(".zmb", StringComparison.OrdinalIgnoreCase))
                        {
                            // Queued on the dispatcher and not awaited, so the loop moves on to
                            // the next request immediately.
                            _ = System.Windows.Application.Current.Dispatcher.InvokeAsync(() => 
                                HandleZmbFileAsync(filePath), DispatcherPriority.Normal);
                        }
                        
                        // Clean up the file request
                        File.Delete(fileRequestFile);
                    }
                    catch (Exception ex)
                    {
                        var logger = _serviceProvider?.GetService<ILogger<App>>();
                        if (logger != null)
                        {
                            logger.LogWarning(ex, "Error processing IPC file: {File}", fileRequestFile);
                        }
                        
                        // Clean up on error
                        try
                        {
                            // Deleting on error too keeps an unreadable request from failing again
                            // every second.
                            File.Delete(fileRequestFile);
                        }
                        catch
                        {
                        }
                    }
                }

                // Handle .zmb URL protocol IPC requests
                var urlRequestFiles = Directory.GetFiles(ipcDir, "url_*.txt");
                foreach (var urlRequestFile in urlRequestFiles)
                {
                    try
                    {
                        var url = await File.ReadAllTextAsync(urlRequestFile);
                        
                        if (!string.IsNullOrWhiteSpace(url) && url.StartsWith("zmb://", StringComparison.OrdinalIgnoreCase))
                        {
                            _ = System.Windows.Application.Current.Dispatcher.InvokeAsync(() => 
                                HandleZmbUrlAsync(url), DispatcherPriority.Normal);
                        }
                        
                        // Clean up the URL request
                        File.Delete(urlRequestFile);
                    }
                    catch (Exception ex)
                    {
                        var logger = _serviceProvider?.GetService<ILogger<App>>();
                        if (logger != null)
                        {
                            logger.LogWarning(ex, "Error processing IPC URL file: {File}", urlRequestFile);
                        }
                        
                        // Clean up on error
                        try
                        {
                            File.Delete(urlRequestFile);
                        }
                        catch
                        {
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                var logger = _serviceProvider?.GetService<ILogger<App>>();
                // Failures here, such as listing the folder, are swallowed silently when no logger
                // is available; the next tick simply tries again.
                if (logger == null) return;
                logger.LogWarning(ex, "Error checking for IPC files");
            }
        }
        /// <summary>
        /// Gets the service provider for dependency injection.
        /// </summary>
        public ServiceProvider? ServiceProvider => _serviceProvider;

        /// <summary>
        /// Static service provider for dependency injection from anywhere in the application.
        /// </summary>
        public static ServiceProvider? StaticServiceProvider { get; private set; }

        /// <summary>
        /// Runs the database initialization service and reports whether it succeeded.
        /// </summary>
        private async Task<bool> InitializeDatabaseAsync(ILogger<App> logger)
        {
            try
            {
                logger.LogInformation("Initializing database connection...");
                // The null-forgiving operator assumes the provider is already built. A null
                // provider or a missing registration throws, and the catch turns that into false.
                var initService = _serviceProvider!.GetRequiredService<IDatabaseInitializationService>();
                // ConfigureAwait(false) lets the rest of this method continue off the UI thread;
                // nothing after the await touches UI objects.
                return await initService.InitializeAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // Every failure ends as false rather than propagating, leaving the caller to
                // decide whether startup can continue.
                logger.LogCritical(ex, "FATAL: Database initialization failed. Exception: {Message}", ex.ToString());
                return false;
            }
        }

        private static void ConfigureServices(IServiceCollection services)
        {
        }
    }
}
