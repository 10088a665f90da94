/*
 * Downloads or updates one Steam Workshop item per call by subscribing to it, then records the
 * installed result in the InstalledMods table. DownloadOrUpdateAsync registers a DownloadSession
 * for the item and backs up the current copy once. It then runs subscription, download, a wait for
 * Steam to settle and final validation, retrying up to three times. The sessions dictionary is
 * shared state: it allows one download per workshop id at a time and is what the status queries
 * read. On success the row's hash, sizes, name and pinned version are saved, and ModChangeNotifier
 * is told.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using System.IO;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using PelleZa.Data;
using PelleZa.Data.Entities;
using PelleZa.DataContracts;
using PelleZa.Services.Contracts;
using PelleZa.Data.DTOs;
using PelleZa.Shared;
using DTOs = PelleZa.Data.DTOs;

namespace PelleZa.Services;

/// <summary>
/// Steam Workshop download service that implements true Steam Workshop downloading via subscription.
/// Handles downloading workshop items through Steam's subscription system.
/// </summary>
public class SteamWorkshopDownloader : ISteamWorkshopDownloader
{
    private readonly ILogger<SteamWorkshopDownloader> _logger;
    private readonly IWorkshopService _workshopService;
    private readonly ModBackupManager _backupManager;
    /// <summary>
    /// A fresh context is created from this factory for each database read or write, so no context
    /// is held across the long waits below.
    /// </summary>
    private readonly IDbContextFactory<WelvarenDbContext> _dbContextFactory;
    private readonly ModChangeNotifier _modChangeNotifier;
    private readonly SteamWorkshopApiService _steamWorkshopApiService;
    private readonly ServerModHashExceptionService _hashExceptionService;
    /// <summary>
    /// Holds one session per workshop id for as long as DownloadOrUpdateAsync runs; entries are
    /// added before any work starts and removed in its finally block.
    /// </summary>
    private readonly ConcurrentDictionary<ulong, DownloadSession> _activeDownloads = new();

    /// <summary>
    /// True while at least one DownloadOrUpdateAsync call is between its TryAdd and its finally
    /// block.
    /// </summary>
    public bool HasActiveDownloads => !_activeDownloads.IsEmpty;

    public SteamWorkshopDownloader(
        ILogger<SteamWorkshopDownloader> logger,
        IWorkshopService workshopService,
        ModBackupManager backupManager,
        IDbContextFactory<WelvarenDbContext> dbContextFactory,
        ModChangeNotifier modChangeNotifier,
        SteamWorkshopApiService steamWorkshopApiService,
        ServerModHashExceptionService? hashExceptionService = null)
    {
        // Every dependency except the hash exception service is required and fails fast here when
        // missing.
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _workshopService = workshopService ?? throw new ArgumentNullException(nameof(workshopService));
        _backupManager = backupManager ?? throw new ArgumentNullException(nameof(backupManager));
        _dbContextFactory = dbContextFactory ?? throw new ArgumentNullException(nameof(dbContextFactory));
        _modChangeNotifier = modChangeNotifier ?? throw new ArgumentNullException(nameof(modChangeNotifier));
        _steamWorkshopApiService = steamWorkshopApiService ?? throw new ArgumentNullException(nameof(steamWorkshopApiService));
        // This service is optional and may stay null; its only use, in
        // UpdateInstalledModsDatabaseAsync, checks for null first.
        _hashExceptionService = hashExceptionService!;
    }

    /// <summary>
    /// Download or update a SteamWorkshop item via Steam's subscription system.
    /// </summary>
    /// <param name="workshopId">The Steam Workshop ID of the item to download</param>
    /// <param name="itemName">Display name for the item</param>
    /// <param name="installPath">Optional custom installation path</param>
    /// <param name="cancellationToken">Token for canceling the download</param>
    /// <param name="progress">Progress reporter for download status updates</param>
    /// <returns>Download result with success status and details</returns>
    public async Task<WorkshopDownloadResult> DownloadOrUpdateAsync(ulong workshopId, string itemName, string? installPath = null, CancellationToken cancellationToken = default, IProgress<DownloadStatus>? progress = null)
    {
        _logger.LogInformation("Starting download/update for {WorkshopId}: {ItemName}", workshopId, itemName);

        // The callback is a lambda over the nullable progress, so a null reporter just makes
        // status reports do nothing.
        var session = new DownloadSession(workshopId, itemName, installPath, status => progress?.Report(status));

        // TryAdd is atomic, so a second concurrent call for the same id fails here before touching
        // Steam or the backup.
        if (!_activeDownloads.TryAdd(workshopId, session))
        {
            _logger.LogWarning("Download already in progress for {WorkshopId}", workshopId);
            throw new InvalidOperationException($"Download already in progress for workshop item {workshopId}");
        }

        _logger.LogDebug("Created session for {WorkshopId}, active sessions count: {Count}", workshopId, _activeDownloads.Count);

        try
        {
            // The backup runs once, before the retry loop, so a retried attempt does not back up a
            // half-updated copy.
            await CreateBackupIfNeededAsync(session, cancellationToken);
            
            // Retry logic for transient failures (Steam connectivity issues, etc.)
            const int maxAttempts = 3;
            // All three steps are retried together, because a failure part way through leaves the
            // subscription state unknown.
            for (int attempt = 1; attempt <= maxAttempts; attempt++)
            {
                try
                {
                    await VerifySubscriptionAsync(session, cancellationToken);
                    await StartDownloadAsync(session, cancellationToken);
                    return await GetFinalResultAsync(session);
                }
                catch (OperationCanceledException)
                {
                    // Cancellation, InvalidOperationException and TimeoutException pass straight
                    // to the outer catch on any attempt. A failed Steam download result and a
                    // failed database update both surface as InvalidOperationException, so they
                    // are never retried.
                    throw; // Don't retry cancellations
                }
                catch (InvalidOperationException)
                {
                    throw; // Don't retry validation errors
                }
                catch (TimeoutException)
                {
                    throw; // Don't retry timeouts - they're already long
                }
                catch (Exception ex) when (attempt < maxAttempts)
                {
                    // The filter only lets attempts 1 and 2 into this branch, so an error on
                    // attempt 3 falls through to the outer catch with its original exception.
                    _logger.LogWarning(ex, "Download attempt {Attempt}/{MaxAttempts} failed for {WorkshopId}, retrying...", 
                        attempt, maxAttempts, session.WorkshopId);
                    // Progress drops back to 0 and the message counts retries, not attempts:
                    // attempt 1 failing shows "Retry 1/2", and attempt 2 failing shows "Retry
                    // 2/2".
                    session.SetProgress(0, $"Retry {attempt}/{maxAttempts - 1} after error: {ex.Message}");
                    // Backoff grows linearly: 2 seconds after attempt 1 and 4 seconds after
                    // attempt 2. Cancellation during the delay ends the loop with
                    // OperationCanceledException.
                    await Task.Delay(TimeSpan.FromSeconds(2 * attempt), cancellationToken);
                }
            }
            
            throw new InvalidOperationException($"Download failed after {maxAttempts} attempts for {workshopId}");
        }
        catch (Exception ex)
        {
            // Every failure, retried or not, is logged once here and put on the session as an
            // error before being rethrown to the caller.
            _logger.LogError(ex, "Download failed for {WorkshopId}: {ItemName}", workshopId, itemName);
            session.SetError(ex.Message);
            throw;
        }
        finally
        {
            // Removal always runs, so the id can be downloaded again afterwards; after this,
            // GetDownloadStatus returns null for it.
            var removed = _activeDownloads.TryRemove(workshopId, out _);
            _logger.LogDebug("Cleaned up session for {WorkshopId}, removed: {Removed}, active sessions count: {Count}", workshopId, removed, _activeDownloads.Count);
        }
    }

    /// <summary>
    /// Gets the current download status for a workshop item.
    /// </summary>
    /// <param name="workshopId">The workshop item ID</param>
    /// <returns>Current download status, or null if no download is active</returns>
    public DownloadStatus? GetDownloadStatus(ulong workshopId)
    {
        // Only running downloads are visible; a finished or failed session has already been
        // removed by the finally block.
        if (_activeDownloads.TryGetValue(workshopId, out var session))
        {
            return session.GetStatus();
        }

        return null;
    }

    /// <summary>
    /// Gets all currently active downloads.
    /// </summary>
    /// <returns>Dictionary of workshop IDs to their download status</returns>
    public IReadOnlyDictionary<ulong, DownloadStatus> GetAllActiveDownloads()
    {
        var result = new Dictionary<ulong, DownloadStatus>();
        // Enumerating a ConcurrentDictionary does not throw when sessions are added or removed
        // meanwhile, so this is a best-effort snapshot that may miss a session changing during the
        // loop.
        foreach (var kvp in _activeDownloads)
        {
            result[kvp.Key] = kvp.Value.GetStatus();
        }
        return result;
    }

    /// <summary>
    /// Ensures the item is subscribed. When it is already subscribed and installed, it is
    /// re-subscribed to force an update check.
    /// </summary>
    /// <remarks>
    /// Unsubscribe/subscribe only queues the item; <see cref="WaitForSteamToFinishAsync"/>
    /// confirms Steam is done before the files are read.
    /// </remarks>
    private async Task VerifySubscriptionAsync(DownloadSession session, CancellationToken cancellationToken)
    {
        session.SetState(DownloadState.CheckingSubscription);
        session.SetProgress(0, "Checking subscription status...");

        // The subscription check and the database check are separate, so an item can be subscribed
        // yet not count as installed.
        var isSubscribed = await _workshopService.IsWorkshopItemSubscribedAsync(session.WorkshopId);
        var isInstalled = false;

        try
        {
            using var context = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
            var installedMod = await context.InstalledMods
                .FirstOrDefaultAsync(m => m.WorkshopId == (long)session.WorkshopId, cancellationToken);

            // A row alone is not enough: its recorded folder must still exist on disk for the item
            // to count as installed.
            isInstalled = installedMod != null &&
                         !string.IsNullOrEmpty(installedMod.InstallationPath) &&
                         Directory.Exists(installedMod.InstallationPath);
        }
        catch (Exception ex)
        {
            // A database failure is only logged and leaves isInstalled false, which sends a
            // subscribed item down the "Already subscribed" branch.
            _logger.LogWarning(ex, "Failed to check installation status for {WorkshopId} from database", session.WorkshopId);
        }

        // Three cases: not subscribed means subscribe; subscribed and installed means unsubscribe
        // then subscribe again; subscribed but not installed means leave it as it is.
        if (!isSubscribed)
        {
            session.SetProgress(5, "Subscribing to workshop item...");
            await _workshopService.SubscribeToWorkshopItemAsync(session.WorkshopId);
            session.SetProgress(10, "Successfully subscribed");
        }
        else if (isInstalled)
        {
            _logger.LogInformation("Mod {WorkshopId} is already installed - forcing re-subscription to check for updates", session.WorkshopId);
            session.SetProgress(5, "Re-subscribing to check for updates...");

            // Unsubscribe and resubscribe to trigger a fresh update check from Steam
            // This forces Steam to download any available updates for the item
            await _workshopService.UnsubscribeFromWorkshopItemAsync(session.WorkshopId);
            // Poll until Steam confirms the unsubscribe (up to ~5s) rather than a blind delay.
            var unsubDeadline = DateTime.UtcNow.AddSeconds(5);
            // Polls every 250 ms for up to about 5 seconds. The loop ends early once Steam reports
            // the item unsubscribed, and if it never does the subscribe below still runs. The wait
            // is not cancellable, so a cancel cannot leave the item unsubscribed.
            while (DateTime.UtcNow < unsubDeadline)
            {
                await Task.Delay(250);
                if (!await _workshopService.IsWorkshopItemSubscribedAsync(session.WorkshopId)) break;
            }
            await _workshopService.SubscribeToWorkshopItemAsync(session.WorkshopId);
            session.SetProgress(10, "Re-subscribed - Steam will check for updates");
        }
        else
        {
            session.SetProgress(10, "Already subscribed");
        }
    }

    /// <summary>
    /// Starts the actual download process.
    /// </summary>
    private async Task StartDownloadAsync(DownloadSession session, CancellationToken cancellationToken)
    {
        session.SetState(DownloadState.StartingDownload);
        session.SetProgress(15, "Requesting download from Steam...");

        // Progress<T> runs its handler on the captured synchronization context, or on the thread
        // pool when there is none, so session updates may arrive after this await has resumed.
        var progressReporter = new Progress<DTOs.WorkshopDownloadProgress>(wp => session.UpdateFromWorkshopProgress(wp));

        var downloadTask = _workshopService.DownloadWorkshopItemAsync(session.WorkshopId, session.ItemName, progressReporter, cancellationToken);
        var result = await downloadTask;

        // A reported failure becomes InvalidOperationException, which DownloadOrUpdateAsync does
        // not retry.
        if (!result.Success)
        {
            throw new InvalidOperationException("Download failed: " + result.ErrorMessage);
        }

        // Steam installs asynchronously, so wait until it has finished before reading the files.
        await WaitForSteamToFinishAsync(session, cancellationToken);
    }

    /// <summary>
    /// Blocks until Steam reports the workshop item as no longer busy and its files have
    /// stopped changing, or until 30 minutes have passed.
    /// </summary>
    private async Task WaitForSteamToFinishAsync(DownloadSession session, CancellationToken cancellationToken)
    {
        // The caller's path wins; otherwise it is resolved the same way as for backups and the
        // final result.
        var installPath = session.InstallPath ?? await GetDefaultInstallPathAsync(session.WorkshopId);
        // The timeout is not an error: after 30 minutes the method just returns, and
        // GetFinalResultAsync then decides from Steam's installed flag.
        var deadline = DateTime.UtcNow.AddMinutes(30); // Large collections/maps can take far longer than a quick mod.

        // Track the newest file timestamp so a brief Steam "downloading" blip between chunks
        // cannot be mistaken for genuine completion.
        DateTime? lastWrite = null;
        // stableSince marks when the newest file timestamp last changed. Completion needs five
        // quiet seconds, so even an item that is already idle waits about five one-second polls.
        var stableSince = DateTime.UtcNow;

        while (DateTime.UtcNow < deadline)
        {
            var downloading = await _workshopService.IsWorkshopItemBusyAsync(session.WorkshopId);
            // Returns null while the folder does not exist. Null equals the starting null, so a
            // missing folder counts as "unchanged" and stability is only judged by time.
            var newestWrite = NewestWriteUtc(installPath);

            // Any change in the newest timestamp restarts the five-second window. For example, a
            // write at t=12s pushes completion to t=17s or later, even if Steam briefly reports
            // the item as idle at t=13s.
            if (newestWrite != lastWrite)
            {
                lastWrite = newestWrite;
                stableSince = DateTime.UtcNow;
            }

            // Done only when Steam reports the item as not busy AND the files have not
            // changed for at least 5 seconds.
            if (!downloading && DateTime.UtcNow - stableSince >= TimeSpan.FromSeconds(5))
            {
                _logger.LogInformation("Steam finished {WorkshopId}: not downloading and content settled", session.WorkshopId);
                return;
            }

            // The reported progress stays at 99 for the whole wait; nothing here estimates real
            // progress.
            if (downloading)
                session.SetProgress(99, "Steam is still installing (downloading or patching)...");

            await Task.Delay(1000, cancellationToken);
        }

        // Reached only when the deadline passes without both conditions holding at the same poll.
        _logger.LogWarning("Gave up waiting for Steam to settle on {WorkshopId} after 30 minutes; continuing", session.WorkshopId);
    }

    /// <summary>
    /// Newest file write timestamp under a path, or null when it does not exist yet. Directory
    /// write times change as files are added/modified, so this tracks in-progress Steam writes.
    /// </summary>
    private static DateTime? NewestWriteUtc(string? path)
    {
        // A blank or missing path gives null, and so does any IO error below, which the caller
        // treats as a timestamp value in its own right.
        if (string.IsNullOrWhiteSpace(path) || !Directory.Exists(path)) return null;
        try
        {
            // The folder's own timestamp is the starting point, so an empty folder still yields a
            // value.
            var newest = Directory.GetLastWriteTimeUtc(path);
            // Files under symlinked folders are skipped, matching how the hash and size
            // calculations enumerate the same tree.
            foreach (var file in Directory.EnumerateFiles(path, "*", FastModHashCalculator.RecurseSkipSymlinks))
            {
                var ts = File.GetLastWriteTimeUtc(file);
                if (ts > newest) newest = ts;
            }
            return newest;
        }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// Formats bytes into a human-readable string.
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        // A negative size shows as "0 B".
        if (bytes < 0) return "0 B";
        string[] suffixes = { "B", "KB", "MB", "GB", "TB" };
        int counter = 0;
        double number = bytes;
        // The value is divided by 1024 until it drops below 1024 or reaches TB. For example,
        // 1,572,864 becomes 1536 and then 1.5, giving "1.5 MB", while 5 PB stays in TB as "5120.0
        // TB".
        while (number >= 1024 && counter < suffixes.Length - 1)
        {
            number = number / 1024;
            counter++;
        }
        return $"{number:F1} {suffixes[counter]}";
    }

    /// <summary>
    /// Gets the final download result with validation.
    /// </summary>
    private async Task<WorkshopDownloadResult> GetFinalResultAsync(DownloadSession session)
    {
        // These lookups use no cancellation token, so once validation starts it runs to the end.
        var isInstalled = await _workshopService.IsWorkshopItemInstalledAsync(session.WorkshopId);
        var itemInfo = await _workshopService.GetWorkshopItemInfoAsync(session.WorkshopId);
        var installPath = session.InstallPath ?? await GetDefaultInstallPathAsync(session.WorkshopId);

        // Not being installed is returned as a failed result rather than thrown, so the caller
        // gets no exception and the retry loop does not run again.
        if (!isInstalled)
        {
            return new WorkshopDownloadResult
            {
                Success = false,
                WorkshopId = session.WorkshopId,
                ItemName = session.ItemName,
                DownloadPath = installPath ?? "Unknown",
                InstalledPath = installPath ?? "Unknown",
                ContentSize = (long)(itemInfo?.FileSize ?? 0UL),
                DownloadTime = session.ElapsedTime,
                ErrorMessage = "Steam has not reported the item as installed yet."
            };
        }

        // Update the InstalledMods table with new hash if installation succeeded
        if (!string.IsNullOrEmpty(installPath))
        {
            // The database update can throw InvalidOperationException, which escapes to the caller
            // without a retry. It is skipped when no path could be resolved.
            await UpdateInstalledModsDatabaseAsync(session.WorkshopId, installPath, session.ItemName);
        }

        return new WorkshopDownloadResult
        {
            Success = true,
            WorkshopId = session.WorkshopId,
            ItemName = session.ItemName,
            DownloadPath = installPath ?? "Unknown",
            InstalledPath = installPath ?? "Unknown",
            ContentSize = (long)(itemInfo?.FileSize ?? 0UL),
            DownloadTime = session.ElapsedTime,
            Details = $"Installed to {installPath}"
        };
    }

    /// <summary>
    /// Creates a backup of the current mod if it exists and backup functionality is enabled.
    /// </summary>
    private async Task CreateBackupIfNeededAsync(DownloadSession session, CancellationToken cancellationToken)
    {
        // Every failure in this method is swallowed, so a missing or broken backup never stops the
        // download that follows.
        try
        {
            // Check if mod is currently installed
            var isInstalled = await _workshopService.IsWorkshopItemInstalledAsync(session.WorkshopId);
            if (!isInstalled)
            {
                _logger.LogDebug("Mod {WorkshopId} is not installed, skipping backup", session.WorkshopId);
                return;
            }

            // Get current installation path
            var installPath = session.InstallPath ?? await GetDefaultInstallPathAsync(session.WorkshopId);
            if (string.IsNullOrEmpty(installPath) || !Directory.Exists(installPath))
            {
                _logger.LogDebug("Mod {WorkshopId} installation path not found, skipping backup", session.WorkshopId);
                return;
            }

            // Calculate current hash for version tracking
            var currentHash = ModHashCalculator.CalculateModHash(installPath);
            // The hash is passed to the backup as its version marker; a zero value is taken to
            // mean it could not be calculated.
            if (currentHash == 0)
            {
                _logger.LogWarning("Could not calculate current hash for mod {WorkshopId}, skipping backup", session.WorkshopId);
                return;
            }

            // The state only changes once a backup is really going to be attempted, so an item
            // that is not installed never shows CreatingBackup.
            session.SetState(DownloadState.CreatingBackup);

            // Create backup
            var backupResult = await _backupManager.CreateBackupAsync(
                workshopId: (long)session.WorkshopId,
                sourcePath: installPath,
                modHash: currentHash,
                reason: "Pre-update backup");

            // A failed result whose message contains "disabled" (in any case) is logged as
            // information; any other failure is a warning. Neither case throws.
            if (backupResult.Success)
            {
                _logger.LogInformation("Backup created successfully for mod {WorkshopId} at {BackupPath}",
                    session.WorkshopId, backupResult.BackupPath);
            }
            else if (!backupResult.Success && backupResult.Message.Contains("disabled", StringComparison.OrdinalIgnoreCase))
            {
                _logger.LogInformation("Backup skipped for {WorkshopId}: {Message}", session.WorkshopId, backupResult.Message);
            }
            else
            {
                _logger.LogWarning("Backup not created for {WorkshopId}: {Error}. Continuing.",
                    session.WorkshopId, backupResult.Message);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Backup failed for {WorkshopId}. Proceeding with download anyway.", session.WorkshopId);
            // Don't throw - backup failure shouldn't block downloads
        }
    }

    /// <summary>
    /// Gets the default installation path for a workshop item.
    /// </summary>
    private async Task<string?> GetDefaultInstallPathAsync(ulong workshopId)
    {
        // Lookup order: the database row, then the runtime directory from CustomSteamworksService,
        // then an existing folder under each candidate Steam root, then a fixed default path.
        try
        {
            // First try to get path from InstalledMods table
            using var context = await _dbContextFactory.CreateDbContextAsync();
            var installedMod = await context.InstalledMods
                .FirstOrDefaultAsync(im => im.WorkshopId == (long)workshopId);

            // The recorded path is returned only while it still exists, like the later candidates.
            if (installedMod != null &&
                !string.IsNullOrEmpty(installedMod.InstallationPath) &&
                Directory.Exists(installedMod.InstallationPath))
            {
                return installedMod.InstallationPath;
            }

            // Only this concrete workshop service can report its install directory at runtime;
            // other implementations skip straight to the folder probing.
            if (_workshopService is CustomSteamworksService customService)
            {
                var runtimePath = await customService.GetWorkshopItemInstallDirectoryAsync(workshopId);
                if (!string.IsNullOrWhiteSpace(runtimePath) && Directory.Exists(runtimePath))
                    return runtimePath;
            }

            // Prefer the Steam app folder that actually has this workshop item before
            // falling back to the default location.
            foreach (var root in WellKnownPaths.SteamInstallCandidates())
            {
                if (string.IsNullOrEmpty(root)) continue;
                // The id becomes the last path segment, so each workshop item gets its own folder
                // under the shared content directory.
                var candidate = Path.Combine(root, "steamapps", "workshop", "content", "221100", workshopId.ToString());
                if (Directory.Exists(candidate)) return candidate;
            }

            // The fallback path is returned even when it does not exist, so callers check
            // Directory.Exists themselves where that matters.
            return Path.Combine(WellKnownPaths.ProgramFilesX86, "Steam", "steamapps", "workshop", "content", "221100", workshopId.ToString());
        }
        catch (Exception ex)
        {
            // Any error, including a database failure, falls back to the same fixed default path
            // instead of returning null.
            _logger.LogWarning(ex, "Failed to get installation path for {WorkshopId}, using fallback", workshopId);
            return Path.Combine(WellKnownPaths.ProgramFilesX86, "Steam", "steamapps", "workshop", "content", "221100", workshopId.ToString());
        }
    }

    /// <summary>
    /// Updates the InstalledMods table with the new hash after successful download.
    /// </summary>
    private async Task UpdateInstalledModsDatabaseAsync(ulong workshopId, string installPath, string? callerItemName, CancellationToken cancellationToken = default)
    {
        try
        {
            // Calculate new hash
            var newHash = ModHashCalculator.CalculateModHash(installPath);
            // A zero hash leaves the row unchanged and returns without error, so
            // GetFinalResultAsync still reports success.
            if (newHash == 0)
            {
                _logger.LogWarning("Could not calculate mod hash for {WorkshopId} at {InstallPath}",
                    workshopId, installPath);
                return;
            }

            // Get directory info
            var dirInfo = new DirectoryInfo(installPath);
            // Unlike the UTC LastRefreshed value set below, this is the directory's local-time
            // timestamp.
            var lastWriteTime = dirInfo.LastWriteTime;

            // Calculate directory size
            var localFileSize = CalculateDirectorySize(installPath);

            // Get workshop info for file size
            var itemInfo = await _workshopService.GetWorkshopItemInfoAsync(workshopId);
            // The size from Steam is stored next to the local size, so the two can be compared
            // later.
            var steamFileSize = (long)(itemInfo?.FileSize ?? 0UL);

            // Resolve a real DisplayName: the Steam API title first, then the caller-supplied
            // item name, then the workshop item info. Placeholder values like
            // "Workshop Item {id}" are skipped so they don't hide the real name.
            string? resolvedTitle = null;
            // A failure of the title lookup is only logged at debug level and falls through to the
            // next name source.
            try
            {
                var details = await _steamWorkshopApiService.GetModDetailsAsync((long)workshopId);
                if (!string.IsNullOrWhiteSpace(details?.Title))
                {
                    resolvedTitle = details.Title.Trim();
                }
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Failed to resolve mod title via SteamWorkshopApiService for {WorkshopId}", workshopId);
            }

            // Names starting with "Workshop Item " (in any case) count as placeholders. For
            // example, the caller's "Workshop Item 42" is skipped in favour of a real item-info
            // name.
            if (string.IsNullOrWhiteSpace(resolvedTitle) &&
                !string.IsNullOrWhiteSpace(callerItemName) &&
                !callerItemName.StartsWith("Workshop Item ", StringComparison.OrdinalIgnoreCase))
            {
                resolvedTitle = callerItemName.Trim();
            }

            if (string.IsNullOrWhiteSpace(resolvedTitle) &&
                !string.IsNullOrWhiteSpace(itemInfo?.Name) &&
                !itemInfo.Name.StartsWith("Workshop Item ", StringComparison.OrdinalIgnoreCase))
            {
                resolvedTitle = itemInfo.Name.Trim();
            }

            if (string.IsNullOrWhiteSpace(resolvedTitle))
            {
                // Last-resort placeholder so the DB never has a null/empty DisplayName.
                resolvedTitle = $"Workshop Item {workshopId}";
            }

            // Use a fresh DbContext from the factory.
            using var context = await _dbContextFactory.CreateDbContextAsync(cancellationToken);

            // Update or create InstalledMods record
            var installedMod = await context.InstalledMods
                .FirstOrDefaultAsync(im => im.WorkshopId == (long)workshopId, cancellationToken);

            // A new row gets every field from this run; an existing row keeps any field not set
            // below.
            if (installedMod == null)
            {
                // Create new record
                installedMod = new InstalledMod
                {
                    WorkshopId = (long)workshopId,
                    SteamName = resolvedTitle,
                    InstallationPath = installPath,
                    ModHash = newHash,
                    LocalFileSize = localFileSize,
                    SteamFileSize = steamFileSize,
                    DirectoryLastWriteTime = lastWriteTime,
                    LastRefreshed = DateTime.UtcNow
                };
                context.InstalledMods.Add(installedMod);
                // The context is not saved yet, so the pinned version is written together with the
                // new row in the single SaveChangesAsync call below.
                await PinInstalledVersionAsync(installedMod, cancellationToken);
            }
            else
            {
                // Only the Steam fields below are updated here; the rest of the saved row
                // is left untouched.
                var previousHash = installedMod.ModHash;
                // Only a real change between two known hashes counts: a previous hash of 0, or an
                // unchanged hash, means the exceptions are left alone.
                var updatedSpecificMod = previousHash != newHash && previousHash != 0;

                // A real name already stored is never replaced; only an empty or placeholder name
                // gets the resolved title.
                if (string.IsNullOrWhiteSpace(installedMod.SteamName) ||
                    installedMod.SteamName.StartsWith("Workshop Item ", StringComparison.OrdinalIgnoreCase))
                {
                    installedMod.SteamName = resolvedTitle;
                }
                installedMod.InstallationPath = installPath;
                installedMod.ModHash = newHash;
                installedMod.LocalFileSize = localFileSize;
                installedMod.SteamFileSize = steamFileSize;
                installedMod.DirectoryLastWriteTime = lastWriteTime;
                installedMod.LastRefreshed = DateTime.UtcNow;
                await PinInstalledVersionAsync(installedMod, cancellationToken);

                // Clearing exceptions is best effort: a failure is logged and the rest of the
                // update still saves.
                if (updatedSpecificMod && _hashExceptionService != null)
                {
                    try
                    {
                        await _hashExceptionService.ClearExceptionsForModUpdateAsync(
                            (long)workshopId, previousHash, newHash);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex,
                            "Failed to clear hash exceptions for mod {WorkshopId} after update",
                            workshopId);
                    }
                }

                // Calculate FastHash for the updated mod
                try
                {
                    // The fast hash is recalculated only for rows that already existed; on this
                    // path a new row is saved without one.
                    installedMod.FastHash = FastModHashCalculator.CalculateFastHash(installPath);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Failed to calculate FastHash for mod {WorkshopId} after update",
                        workshopId);
                }

                // Clear HasUpdate so the row no longer renders the "Update" badge after
                // a successful update.
                if (installedMod.HasUpdate)
                {
                    // PinInstalledVersionAsync already clears this flag when Steam details load;
                    // this also clears it when that lookup failed or returned no date.
                    installedMod.HasUpdate = false;
                }
            }

            // Everything changed above is written in this one save, and listeners are notified
            // only after it succeeds.
            await context.SaveChangesAsync(cancellationToken);
            _logger.LogInformation("Updated InstalledMods database for {WorkshopId} with hash {ModHash}", workshopId, newHash);
            _modChangeNotifier.Notify();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to update InstalledMods database for {WorkshopId}", workshopId);
            // Every failure, including the save, is rethrown as InvalidOperationException with the
            // original as inner exception, which the retry loop does not retry.
            throw new InvalidOperationException("Database update failed: " + ex.Message, ex);
        }
    }

    /// <summary>
    /// Pins the freshly installed version info onto the row, using the Steam item's
    /// last-updated date (PublishedFileDetails.TimeUpdated) as the version id, and clears
    /// the update flag.
    /// </summary>
    private async Task PinInstalledVersionAsync(InstalledMod installedMod, CancellationToken cancellationToken)
    {
        try
        {
            // refreshCache asks for current details, so the pinned version matches the update just
            // installed.
            var details = await _steamWorkshopApiService.GetModDetailsAsync(installedMod.WorkshopId, refreshCache: true);
            // Missing details or a default TimeUpdated leave the row's version fields and update
            // flag as they were.
            if (details == null || details.TimeUpdated <= DateTime.MinValue)
                return;

            // The same formatted id goes into both the installed and the Steam version fields, so
            // the two are equal right after an install.
            var versionId = InstalledMod.FormatVersionId(details.TimeUpdated);
            installedMod.InstalledVersionUtc = versionId;
            installedMod.SteamVersionIdUtc = versionId;
            installedMod.SteamLastUpdated = details.TimeUpdated;
            installedMod.HasUpdate = false;
        }
        catch (Exception ex)
        {
            // Failures are only logged; the row is still saved by the caller without a pinned
            // version.
            _logger.LogWarning(ex, "Could not pin the installed version for mod {WorkshopId}", installedMod.WorkshopId);
        }
    }

    /// <summary>
    /// Calculates the total size of all files in a directory.
    /// </summary>
    private long CalculateDirectorySize(string directoryPath)
    {
        try
        {
            var dirInfo = new DirectoryInfo(directoryPath);
            // Sizes are added as long values over every file found, so a folder with no files
            // gives 0.
            return dirInfo.EnumerateFiles("*", FastModHashCalculator.RecurseSkipSymlinks).Sum(f => f.Length);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to calculate directory size for {DirectoryPath}", directoryPath);
            // A scan failure is reported as size 0 rather than thrown, so the database update
            // still goes ahead.
            return 0;
        }
    }
}
