/*
 * The work App starts once the host runs and leaves to timers or the thread pool: Discord presence
 * pumping, update checks and the update dialog, the periodic mod update check, the fast-hash
 * back-fill after its migration, backup retention, and re-attaching the overlay to a DayZ client
 * that was already running when the launcher started.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using PelleZa.Data;
using PelleZa.Dialogs;
using PelleZa.Overlay;
using PelleZa.Services;
using PelleZa.Services.Launcher;

namespace PelleZa;

public partial class App : System.Windows.Application
{
    /// <summary>True when the WELVAREN_DISABLE list names the subsystem (any letter case).</summary>
    internal static bool SubsystemDisabled(string name) => _disabledSubsystems.Contains(name);

    /// <summary>Lets the Discord client raise its queued events (on the UI thread).</summary>
    private static void OnDiscordTimerTick(DiscordRichPresenceService discord)
    {
        try
        {
            discord.Invoke();
        }
        catch
        {
            // the next tick tries again
        }
    }

    /// <summary>Re-sends the last presence so Discord keeps showing it.</summary>
    private static async void OnDiscordPresenceRefreshTick(DiscordRichPresenceService discord)
    {
        try
        {
            if (discord.IsPresenceReadyForRefresh)
                await discord.RefreshPresenceAsync();
        }
        catch
        {
            // the next refresh tries again
        }
    }

    private void OnUpdateCheckerTimerTick(UpdateCheckerService updateChecker)
    {
        // A dialog already open, or a dismissed update, is not asked about again.
        if (_updateDialogOpen || _updateCancelled)
            return;
        _ = CheckForUpdatesAtStartupAsync(updateChecker,
            (ILogger?)_serviceProvider?.GetService<ILogger<App>>() ?? NullLogger.Instance);
    }

    /// <summary>Checks for a newer version and, when there is one, offers it on the UI thread.</summary>
    private async Task CheckForUpdatesAtStartupAsync(UpdateCheckerService updateChecker, ILogger logger)
    {
        try
        {
            if (await updateChecker.CheckForUpdateAsync().ConfigureAwait(false))
            {
                logger.LogInformation("Update available: {Version}", updateChecker.LatestVersionInfo?.Version);
                await Current.Dispatcher.InvokeAsync(() => ShowUpdateNotification(updateChecker));
            }
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Update check failed");
        }
    }

    private void ShowUpdateNotification(UpdateCheckerService updateChecker)
    {
        if (_updateDialogOpen || _updateCancelled)
            return;
        _updateDialogOpen = true;
        try
        {
            var version = updateChecker.LatestVersionInfo?.Version ?? string.Empty;
            var owner = MainWindow is { IsVisible: true } ? MainWindow : null;
            var dialog = new UpdateNotificationDialog
            {
                Owner = owner,
                Message = $"Welvaren {version} is available.",
                Changelog = updateChecker.Changelog ?? string.Empty,
                ChangelogFetcher = updateChecker.GetChangelogAsync,
            };
            if (dialog.ShowDialog() == true && dialog.UpdateRequested)
            {
                new UpdateProgressDialog(updateChecker, version) { Owner = owner }.ShowDialog();
            }
            else
            {
                // Not offered again in this session.
                _updateCancelled = true;
            }
        }
        finally
        {
            _updateDialogOpen = false;
        }
    }

    /// <summary>
    /// Checks Steam for mod updates every "UpdateTimers.ModUpdateCheckIntervalMinutes" minutes
    /// (default and minimum as the mods tab reads it: 5, at least 1).
    /// </summary>
    private async Task InitializeModUpdateCheckTimerAsync(ModSynchronizationService modSynchronization, SettingsService settingsService)
    {
        var intervalText = await settingsService.GetSettingAsync("UpdateTimers.ModUpdateCheckIntervalMinutes", "5");
        var minutes = int.TryParse(intervalText, out var parsed) && parsed >= 1 ? parsed : 5;
        var logger = _serviceProvider?.GetService<ILogger<App>>();

        _modUpdateCheckTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(minutes) };
        _modUpdateCheckTimer.Tick += async (_, _) =>
        {
            try
            {
                await Task.Run(modSynchronization.CheckForSteamUpdatesAsync);
            }
            catch (Exception ex)
            {
                logger?.LogWarning(ex, "Mod update check failed");
            }
        };
        _modUpdateCheckTimer.Start();
        logger?.LogInformation("Mod update check every {Minutes} minute(s)", minutes);
    }

    /// <summary>Start-up work nothing waits on: old mod backups past their retention are removed.</summary>
    private async Task RunBackgroundStartupTasksAsync(ILogger logger)
    {
        try
        {
            using var scope = _serviceProvider?.CreateScope();
            var backupManager = scope?.ServiceProvider.GetService<ModBackupManager>();
            if (backupManager != null)
            {
                var removed = await backupManager.CleanupOldBackupsAsync().ConfigureAwait(false);
                logger.LogInformation("Background start-up: {Count} old mod backup(s) removed", removed);
            }
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Background start-up tasks failed");
        }
    }

    /// <summary>
    /// A fast hash is computed once for every installed mod that has none (after the migration
    /// that added the column).
    /// </summary>
    private async Task PopulateFastHashForExistingModsAsync(ILogger logger)
    {
        try
        {
            var factory = _serviceProvider?.GetService<IDbContextFactory<WelvarenDbContext>>();
            if (factory == null)
                return;
            await using var db = await factory.CreateDbContextAsync().ConfigureAwait(false);
            var mods = await db.InstalledMods.Where(m => m.FastHash == null).ToListAsync().ConfigureAwait(false);
            var computed = 0;
            foreach (var mod in mods)
            {
                if (string.IsNullOrEmpty(mod.InstallationPath) || !Directory.Exists(mod.InstallationPath))
                    continue;
                try
                {
                    mod.FastHash = await FastModHashCalculator.CalculateFastHashAsync(mod.InstallationPath).ConfigureAwait(false);
                    computed++;
                }
                catch (Exception ex)
                {
                    logger.LogWarning(ex, "Fast hash of mod {WorkshopId} failed", mod.WorkshopId);
                }
            }

            await db.SaveChangesAsync().ConfigureAwait(false);
            logger.LogInformation("Fast hash computed for {Computed} of {Count} installed mod(s)", computed, mods.Count);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Fast hash back-fill failed");
        }
    }

    /// <summary>
    /// Tells the player, over the main window, that mod fingerprints are computed once in the
    /// background. A dialog opened before the main window would become the application's main
    /// window (and closing it would end the application), so until then it waits for activation.
    /// </summary>
    private void ShowFastHashPopulationNotice()
    {
        if (MainWindow is not PelleZa.MainWindow { IsLoaded: true })
        {
            EventHandler? onActivated = null;
            onActivated = (_, _) =>
            {
                if (MainWindow is PelleZa.MainWindow { IsLoaded: true })
                {
                    Activated -= onActivated;
                    ShowFastHashPopulationNotice();
                }
            };
            Activated += onActivated;
            return;
        }

        DialogHelper.ShowMessage(
            "Welvaren is computing a quick fingerprint of each installed mod once, in the background. Mod checks can be slower until it has finished.",
            "Mods",
            MessageBoxButton.OK,
            MessageBoxImage.Information);
    }

    /// <summary>
    /// When DayZ already runs connected to a saved server (the launcher was restarted during a
    /// game), the overlay session for that server is started again.
    /// </summary>
    private async Task TryReattachOverlayAsync()
    {
        var logger = _serviceProvider?.GetService<ILogger<App>>();
        try
        {
            var processService = _serviceProvider?.GetService<DayZProcessService>();
            var overlay = _serviceProvider?.GetService<OverlayController>();
            var factory = _serviceProvider?.GetService<IDbContextFactory<WelvarenDbContext>>();
            if (processService == null || overlay == null || factory == null)
                return;

            var (anyProcess, connectedTo) = await Task.Run(processService.FindRunningDayZConnection);
            if (!anyProcess || string.IsNullOrEmpty(connectedTo))
                return;

            var separator = connectedTo.LastIndexOf(':');
            if (separator <= 0 || !int.TryParse(connectedTo[(separator + 1)..], out var port))
                return;
            var ip = connectedTo[..separator];

            await using var db = await factory.CreateDbContextAsync();
            var server = await db.Servers.AsNoTracking().FirstOrDefaultAsync(s => s.IpAddress == ip && s.GamePort == port);
            if (server == null)
                return;

            logger?.LogInformation("DayZ is running on {Target}; re-attaching the overlay for server #{ServerId}", connectedTo, server.Id);
            await overlay.StartForServerAsync(server, connectedTo, string.Empty);
        }
        catch (Exception ex)
        {
            logger?.LogWarning(ex, "Could not re-attach the overlay");
        }
    }
}
