/*
 * Downloads or updates one Steam Workshop item through the workshop service and records the
 * outcome in the InstalledMods table. Each in-flight request is held as a session in a concurrent
 * dictionary keyed by workshop ID, so this instance never runs two requests for the same ID at
 * once. DownloadOrUpdateAsync runs fixed steps in order: back up an existing install that can be
 * located and hashed, make sure the item is subscribed, request the download while forwarding
 * progress into the session, then check installation and write the database row. Status queries
 * read the same dictionary, so they see a session only from registration until the finally block
 * removes it. Every database access uses a short-lived context from the factory, and the change
 * notifier fires only after a successful save.
 */
using Microsoft.EntityFrameworkCore;
using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using PelleZa.Services.Contracts;
using PelleZa.Data;
using PelleZa.Data.DTOs;
using PelleZa.Data.Entities;

namespace PelleZa.Services;

/// <summary>
/// Service for downloading and managing Steam Workshop items programmatically
/// </summary>
public class SteamWorkshopDownloader : ISteamWorkshopDownloader
{
    private readonly ILogger<SteamWorkshopDownloader> _logger;
    private readonly IWorkshopService _workshopService;
    private readonly ModBackupManager _backupManager;
    private readonly IDbContextFactory<WelvarenDbContext> _dbContextFactory;
    private readonly ModChangeNotifier _modChangeNotifier;
    private readonly SteamWorkshopApiService _steamWorkshopApiService;
    /// <summary>
    /// Optional dependency; when it is null, hash exceptions are never cleared after an update.
    /// </summary>
    private readonly ServerModHashExceptionService? _hashExceptionService;
    /// <summary>
    /// Holds a session only while DownloadOrUpdateAsync is running for that ID. TryAdd and
    /// TryRemove make registration and removal atomic for concurrent callers.
    /// </summary>
    private readonly ConcurrentDictionary<ulong, DownloadSession> _activeDownloads = new();

    /// <summary>
    /// Every dependency except the hash exception service is required, and a null one throws
    /// ArgumentNullException at construction.
    /// </summary>
    public SteamWorkshopDownloader(
        ILogger<SteamWorkshopDownloader> logger,
        IWorkshopService workshopService,
        ModBackupManager backupManager,
        IDbContextFactory<WelvarenDbContext> dbContextFactory,
        ModChangeNotifier modChangeNotifier,
        SteamWorkshopApiService steamWorkshopApiService,
        ServerModHashExceptionService? hashExceptionService = null)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _workshopService = workshopService ?? throw new ArgumentNullException(nameof(workshopService));
        _backupManager = backupManager ?? throw new ArgumentNullException(nameof(backupManager));
        _dbContextFactory = dbContextFactory ?? throw new ArgumentNullException(nameof(dbContextFactory));
        _modChangeNotifier = modChangeNotifier ?? throw new ArgumentNullException(nameof(modChangeNotifier));
        _steamWorkshopApiService = steamWorkshopApiService ?? throw new ArgumentNullException(nameof(steamWorkshopApiService));
        _hashExceptionService = hashExceptionService;
    }

    /// <summary>
    /// Steps that fail, such as subscription or download, throw to the caller after the error is
    /// logged and stored on the session. Backup failures are swallowed. If Steam does not yet
    /// report the item as installed, the method returns a result with Success false instead of
    /// throwing.
    /// </summary>
    public async Task<WorkshopDownloadResult> DownloadOrUpdateAsync(
        ulong workshopId, 
        string itemName,
        string? installPath = null,
        CancellationToken cancellationToken = default,
        IProgress<DownloadStatus>? progress = null)
    {
        _logger.LogInformation("Starting download/update for {WorkshopId}: {ItemName}", workshopId, itemName);

        // The session reports status through this lambda, and the null-conditional call makes a
        // missing progress argument harmless.
        var session = new DownloadSession(workshopId, itemName, installPath, status => progress?.Report(status));
        
        // A second call for an ID that is still running throws here, before the try block. Its
        // finally therefore never runs, and it cannot remove the first caller's session.
        if (!_activeDownloads.TryAdd(workshopId, session))
        {
            _logger.LogWarning("Download already in progress for {WorkshopId}", workshopId);
            throw new InvalidOperationException($"Download already in progress for workshop item {workshopId}");
        }
        
        _logger.LogDebug("Created session for {WorkshopId}, active sessions count: {Count}", workshopId, _activeDownloads.Count);

        try
        {
            // Step 1: Create backup if mod exists (before any download operation)
            await CreateBackupIfNeededAsync(session, cancellationToken);

            // Step 2: Verify subscription
            await VerifySubscriptionAsync(session, cancellationToken);

            // Step 3: Start download
            await StartDownloadAsync(session, cancellationToken);

            // Download successful - return final result
            return await GetFinalResultAsync(session);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Download failed for {WorkshopId}: {ItemName}", workshopId, itemName);
            // The session is removed in the finally block right after this, so GetDownloadStatus
            // returns null once the exception leaves this method.
            session.SetError(ex.Message);
            throw;
        }
        finally
        {
            // Runs on both success and failure, which frees the ID so the item can be downloaded
            // again.
            var removed = _activeDownloads.TryRemove(workshopId, out _);
            _logger.LogDebug("Cleaned up session for {WorkshopId}, removed: {Removed}, active sessions count: {Count}", 
                workshopId, removed, _activeDownloads.Count);
        }
    }

    /// <summary>
    /// Returns null for any ID not currently in progress, including ones that have already
    /// finished.
    /// </summary>
    public DownloadStatus? GetDownloadStatus(ulong workshopId)
    {
        return _activeDownloads.TryGetValue(workshopId, out var session) 
            ? session.GetStatus() 
            : null;
    }

    /// <summary>
    /// Builds a new dictionary from a live enumeration of the concurrent map. Sessions added or
    /// removed during the loop may or may not appear, and the returned dictionary does not change
    /// afterwards.
    /// </summary>
    public IReadOnlyDictionary<ulong, DownloadStatus> GetAllActiveDownloads()
    {
        var result = new Dictionary<ulong, DownloadStatus>();
        
        foreach (var kvp in _activeDownloads)
        {
            result[kvp.Key] = kvp.Value.GetStatus();
        }
        
        return result;
    }

    // Private implementation methods

    private async Task VerifySubscriptionAsync(DownloadSession session, CancellationToken cancellationToken)
    {
        // Progress in this phase runs from 0 to 10 percent. StartDownloadAsync continues from 15.
        session.SetState(DownloadState.CheckingSubscription);
        session.SetProgress(0, "Checking subscription status...");

        var isSubscribed = await _workshopService.IsWorkshopItemSubscribedAsync(session.WorkshopId);
        
        // Force re-subscription for installed mods to trigger Steam's update checking
        var isInstalled = false;
        // If the database or file system check throws, isInstalled stays false. A subscribed item
        // then takes the "Already subscribed" branch instead of being unsubscribed and subscribed
        // again.
        try
        {
            // Check if mod is already installed locally
            await using var context = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
            var installedMod = await context.InstalledMods
                .FirstOrDefaultAsync(m => m.WorkshopId == (long)session.WorkshopId, cancellationToken);
            // Counts as installed only when a row exists, its path is non-empty and that directory
            // is still on disk.
            isInstalled = installedMod != null && !string.IsNullOrEmpty(installedMod.InstallationPath) && Directory.Exists(installedMod.InstallationPath);
        }
        catch
        {
            // If we can't check, assume not installed for safety
        }
        
        // Three cases: not subscribed leads to a subscribe; subscribed and installed leads to
        // unsubscribe, a pause, then subscribe; subscribed but not installed leads to no call at
        // all.
        if (!isSubscribed)
        {
            session.SetProgress(5, "Subscribing to workshop item...");
            await _workshopService.SubscribeToWorkshopItemAsync(session.WorkshopId);
            session.SetProgress(10, "Successfully subscribed");
        }
        else if (isInstalled)
        {
            // Mod is both subscribed AND installed - force re-subscription to trigger update check
            _logger.LogInformation("Mod {WorkshopId} is already installed - forcing re-subscription to check for updates", session.WorkshopId);
            session.SetProgress(5, "Re-subscribing to check for updates...");
            
            // Unsubscribe first if already subscribed
            await _workshopService.UnsubscribeFromWorkshopItemAsync(session.WorkshopId);
            // The pause gives Steam time to process the unsubscribe before the new subscribe
            // request; it is not cancellable so the subscribe always follows the unsubscribe.
            await Task.Delay(500); // Brief delay for Steam to process
            
            // Then subscribe fresh to trigger update check
            await _workshopService.SubscribeToWorkshopItemAsync(session.WorkshopId);
            session.SetProgress(10, "Re-subscribed - Steam will check for updates");
        }
        else
        {
            session.SetProgress(10, "Already subscribed");
        }
    }

    /// <summary>
    /// Starts at 15 percent. From here on, progress comes from the workshop service through the
    /// session.
    /// </summary>
    private async Task StartDownloadAsync(DownloadSession session, CancellationToken cancellationToken)
    {
        session.SetState(DownloadState.StartingDownload);
        session.SetProgress(15, "Requesting download from Steam...");
        
        // Create progress handler that updates our session
        var progress = new Progress<WorkshopDownloadProgress>(wp => session.UpdateFromWorkshopProgress(wp));
        
        // Progress<T> posts each report to the captured synchronization context, or to the thread
        // pool if there is none. Session updates can therefore arrive asynchronously, even after
        // this await completes.
        var downloadResult = await _workshopService.DownloadWorkshopItemAsync(session.WorkshopId, session.ItemName, progress, cancellationToken);
        
        // A failed result becomes an exception, so DownloadOrUpdateAsync's catch records it and
        // rethrows instead of returning a result.
        if (!downloadResult.Success)
        {
            throw new InvalidOperationException($"Download failed: {downloadResult.ErrorMessage}");
        }
    }

    /// <summary>
    /// Negative input gives "0 B". The number is shown with one decimal place, formatted for the
    /// current culture.
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        if (bytes < 0) return "0 B";
        
        string[] suffix = { "B", "KB", "MB", "GB", "TB" };
        int i = 0;
        double dbl = bytes;
        
        // Divides by 1024 until the value drops below 1024 or the largest suffix is reached. For
        // example, 1536 becomes 1.5 and i is 1, giving "1.5 KB". Values past the TB range stay in
        // TB, such as "2048.0 TB".
        while (dbl >= 1024 && i < suffix.Length - 1)
        {
            dbl /= 1024;
            i++;
        }
        
        return $"{dbl:F1} {suffix[i]}";
    }

    /// <summary>
    /// Runs only after the download step succeeded. A not-installed state is returned as a failed
    /// result, not thrown, so the caller gets it as a normal return value.
    /// </summary>
    private async Task<WorkshopDownloadResult> GetFinalResultAsync(DownloadSession session)
    {
        // Get installation state, item info and install path
        var isInstalled = await _workshopService.IsWorkshopItemInstalledAsync(session.WorkshopId);
        var itemInfo = await _workshopService.GetWorkshopItemInfoAsync(session.WorkshopId);
        // A caller-supplied path takes priority. Otherwise GetDefaultInstallPathAsync always
        // yields a path, even one that does not exist.
        var installPath = session.InstallPath ?? await GetDefaultInstallPathAsync(session.WorkshopId);
        
        if (!isInstalled)
        {
            return new WorkshopDownloadResult
            {
                Success = false,
                WorkshopId = session.WorkshopId,
                ItemName = session.ItemName,
                DownloadPath = installPath ?? "Unknown",
                InstalledPath = installPath ?? "Unknown",
                ContentSize = (long)(itemInfo?.FileSize ?? 0),
                DownloadTime = session.ElapsedTime,
                ErrorMessage = "Steam has not reported the item as installed yet."
            };
        }
        
        // Update InstalledMods table with the downloaded item information
        if (!string.IsNullOrEmpty(installPath))
        {
            // Passes default, so the database update cannot be cancelled. Its wrapped
            // InvalidOperationException propagates out through DownloadOrUpdateAsync. The row is
            // written only on the installed branch.
            await UpdateInstalledModsDatabaseAsync(session.WorkshopId, installPath, session.ItemName, cancellationToken: default);
        }

        return new WorkshopDownloadResult
        {
            Success = true,
            WorkshopId = session.WorkshopId,
            ItemName = session.ItemName,
            DownloadPath = installPath ?? "Unknown",
            InstalledPath = installPath ?? "Unknown",
            ContentSize = (long)(itemInfo?.FileSize ?? 0),
            DownloadTime = session.ElapsedTime,
            Details = $"Installed to {installPath}"
        };
    }

    /// <summary>
    /// Creates a backup of the mod if it's currently installed (before downloading updates)
    /// </summary>
    private async Task CreateBackupIfNeededAsync(DownloadSession session, CancellationToken cancellationToken)
    {
        // Every failure here is logged and swallowed, so a backup problem never stops the
        // download.
        try
        {
            // Check if mod is already installed
            var isInstalled = await _workshopService.IsWorkshopItemInstalledAsync(session.WorkshopId);
            if (!isInstalled)
            {
                _logger.LogDebug("Mod {WorkshopId} is not installed, skipping backup", session.WorkshopId);
                return;
            }

            // Get installation path - try from session install path or default Steam path
            var installPath = session.InstallPath ?? await GetDefaultInstallPathAsync(session.WorkshopId);
            // The default path resolver can return a location that does not exist, so existence is
            // checked before hashing.
            if (string.IsNullOrEmpty(installPath) || !Directory.Exists(installPath))
            {
                _logger.LogDebug("Mod {WorkshopId} installation path not found, skipping backup", session.WorkshopId);
                return;
            }

            // Calculate current hash for backup metadata
            var currentHash = ModHashCalculator.CalculateModHash(installPath);
            // A hash of 0 is treated as "could not calculate", here and in
            // UpdateInstalledModsDatabaseAsync.
            if (currentHash == 0)
            {
                _logger.LogWarning("Could not calculate current hash for mod {WorkshopId}, skipping backup", session.WorkshopId);
                return;
            }

            // The state changes only when a backup is actually attempted. Skipped cases leave the
            // session in its prior state.
            session.SetState(DownloadState.CreatingBackup);
            
            // Create backup using ModBackupManager
            var backupResult = await _backupManager.CreateBackupAsync(
                (long)session.WorkshopId,
                installPath,
                currentHash,
                "Pre-update backup",
                allowDuplicate: false
            );

            // The backup result is only logged. Neither outcome changes the flow, and the download
            // proceeds either way.
            if (backupResult.Success)
            {
                _logger.LogInformation("Backup created successfully for mod {WorkshopId} at {BackupPath}", session.WorkshopId, backupResult.BackupPath);
            }
            else
            {
                // Check if backup was skipped (e.g., disabled in config) - not an error
                if (!backupResult.Success && backupResult.Message.Contains("disabled", StringComparison.OrdinalIgnoreCase))
                {
                    // Distinguishes a backup skipped by configuration, logged as information, from
                    // other failures, logged as a warning. The test is a case-insensitive
                    // substring match on the message.
                    _logger.LogInformation("Backup skipped for {WorkshopId}: {Message}", session.WorkshopId, backupResult.Message);
                }
                else
                {
                    _logger.LogWarning("Backup not created for {WorkshopId}: {Error}. Continuing.", session.WorkshopId, backupResult.Message);
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Backup failed for {WorkshopId}. Proceeding with download anyway.", session.WorkshopId);
        }
    }


    /// <summary>
    /// Gets the default installation path for a workshop item
    /// </summary>
    private async Task<string> GetDefaultInstallPathAsync(ulong workshopId)
    {
        // First, try to get from database
        try
        {
            // Lookup order: the database row if its directory exists, then the path reported by
            // Steam, then the fixed candidate folders, then an unchecked fallback.
            await using var context = await _dbContextFactory.CreateDbContextAsync();
            var installedMod = await context.InstalledMods
                .FirstOrDefaultAsync(im => im.WorkshopId == (long)workshopId);
            
            // The stored database path is returned only if the directory still exists; otherwise
            // the Steam-reported path and the default paths are tried.
            if (installedMod != null && !string.IsNullOrEmpty(installedMod.InstallationPath) && Directory.Exists(installedMod.InstallationPath))
            {
                return installedMod.InstallationPath;
            }
            
            // Try to get from Steam service
            if (_workshopService is Steam.CustomSteamworksService steamService)
            {
                // Only used when the injected workshop service is this concrete Steam type. Any
                // other implementation skips straight to the fixed candidates.
                var steamPath = await steamService.GetWorkshopItemInstallDirectoryAsync(workshopId);
                if (!string.IsNullOrWhiteSpace(steamPath) && Directory.Exists(steamPath))
                {
                    return steamPath;
                }
            }
            
            // Default Steam workshop path
            var defaultPaths = new[]
            {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Steam", "steamapps", "workshop", "content", "221100", workshopId.ToString()),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Steam", "steamapps", "workshop", "content", "221100", workshopId.ToString()),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Steam", "steamapps", "workshop", "content", "221100", workshopId.ToString())
            };

            // The first candidate directory that exists wins, in the order Program Files (x86),
            // Program Files, local application data.
            foreach (var path in defaultPaths)
            {
                if (Directory.Exists(path))
                {
                    return path;
                }
            }
            
            // Fallback to most common location
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), 
                "Steam", "steamapps", "workshop", "content", "221100", workshopId.ToString());
        }
        catch (Exception ex)
        {
            // Both this path and the one above return a directory that may not exist, so callers
            // that need it on disk must check for themselves.
            _logger.LogWarning(ex, "Failed to get installation path for {WorkshopId}, using fallback", workshopId);
            
            // Fallback to most common location
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), 
                "Steam", "steamapps", "workshop", "content", "221100", workshopId.ToString());
        }
    }

    /// <summary>
    /// Updates the InstalledMods database with information about the downloaded/updated mod
    /// </summary>
    private async Task UpdateInstalledModsDatabaseAsync(ulong workshopId, string? installPath, string? callerItemName, CancellationToken cancellationToken = default)
    {
        // Any failure, including a missing directory, is logged and rethrown wrapped in
        // InvalidOperationException. A zero hash instead returns early without saving or
        // notifying.
        try
        {
            _logger.LogDebug("Updating InstalledMods database for {WorkshopId} at {InstallPath}", workshopId, installPath);

            await using var context = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
            
            // Calculate ModHash for the installed/updated mod
            var modHash = ModHashCalculator.CalculateModHash(installPath!);

            if (modHash == 0)
            {
                _logger.LogWarning("Could not calculate mod hash for {WorkshopId} at {InstallPath}", workshopId, installPath);
                return;
            }

            // Calculate directory size using DirectoryInfo
            var directoryInfo = new DirectoryInfo(installPath!);
            // This is the directory's own timestamp, not the newest file inside it.
            var lastWriteTime = directoryInfo.LastWriteTimeUtc;
            // Returns 0 on any enumeration error rather than a partial total.
            var totalSize = CalculateDirectorySize(installPath!);
            var itemInfo = await _workshopService.GetWorkshopItemInfoAsync(workshopId);
            var steamSize = (long)(itemInfo?.FileSize ?? 0);

            // Fetch a proper title: prefer SteamWorkshopApiService (official flow), then caller-provided name, then Steam formatting.
            string? steamTitle = null;
            // Title priority: the API title first, then the caller's name unless it starts with
            // "Workshop Item ", then the workshop service name under the same rule, then "Workshop
            // Item {id}". For example, if the API throws, the caller passes "Workshop Item 5" and
            // the service reports "River Map", the title becomes "River Map".
            try
            {
                var modDetails = await _steamWorkshopApiService.GetModDetailsAsync((long)workshopId);
                if (!string.IsNullOrWhiteSpace(modDetails?.Title))
                {
                    steamTitle = modDetails.Title.Trim();
                }
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Failed to resolve mod title via SteamWorkshopApiService for {WorkshopId}", workshopId);
            }

            if (string.IsNullOrWhiteSpace(steamTitle) &&
                !string.IsNullOrWhiteSpace(callerItemName) &&
                !callerItemName.StartsWith("Workshop Item ", StringComparison.OrdinalIgnoreCase))
            {
                steamTitle = callerItemName.Trim();
            }

            if (string.IsNullOrWhiteSpace(steamTitle))
            {
                if (!string.IsNullOrWhiteSpace(itemInfo?.Name) &&
                    !itemInfo.Name.StartsWith("Workshop Item ", StringComparison.OrdinalIgnoreCase))
                {
                    steamTitle = itemInfo.Name.Trim();
                }
            }

            if (string.IsNullOrWhiteSpace(steamTitle))
            {
                steamTitle = $"Workshop Item {workshopId}";
            }

            // Find existing entry or create new one
            var existingMod = await context.InstalledMods
                .FirstOrDefaultAsync(im => im.WorkshopId == (long)workshopId, cancellationToken);

            // New rows receive the same fields as updates except FastHash, which is only computed
            // in the update branch.
            if (existingMod == null)
            {
                existingMod = new InstalledMod
                {
                    WorkshopId = (long)workshopId,
                    SteamName = steamTitle,
                    InstallationPath = installPath!,
                    ModHash = modHash,
                    LocalFileSize = totalSize,
                    SteamFileSize = steamSize,
                    DirectoryLastWriteTime = lastWriteTime,
                    LastRefreshed = DateTime.UtcNow
                };

                context.InstalledMods.Add(existingMod);
            }
            else
            {
                // Update existing entry with new hash and info
                var oldHash = existingMod.ModHash;
                // An old hash of 0 means none was recorded. It does not count as a change, so
                // exceptions are not cleared the first time a hash is stored.
                bool hashChanged = oldHash != modHash && oldHash != 0;

                // Set Steam name if missing or old generic "Workshop Item..."
                if (string.IsNullOrWhiteSpace(existingMod.SteamName) ||
                    existingMod.SteamName.StartsWith("Workshop Item ", StringComparison.OrdinalIgnoreCase))
                {
                    existingMod.SteamName = steamTitle!;
                }
                existingMod.InstallationPath = installPath!;
                existingMod.ModHash = modHash;
                existingMod.LocalFileSize = totalSize;
                existingMod.SteamFileSize = steamSize;
                existingMod.DirectoryLastWriteTime = lastWriteTime;
                existingMod.LastRefreshed = DateTime.UtcNow;
                
                // Clear hash exceptions if hash changed (more specific than cleaning by directory)
                if (hashChanged && _hashExceptionService != null)
                {
                    // Clearing runs before SaveChangesAsync. If it fails, the failure is only
                    // logged, and the row is still saved with the new hash.
                    try
                    {
                        await _hashExceptionService.ClearExceptionsForModUpdateAsync(
                            (long)workshopId,
                            oldHash,
                            modHash
                        );
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "Failed to clear hash exceptions for mod {WorkshopId} after update", workshopId);
                    }
                }
                
                // Calculate FastHash for quick verification
                try
                {
                    // Failure leaves the previous FastHash on the row while the full hash is
                    // updated.
                    existingMod.FastHash = FastModHashCalculator.CalculateFastHash(installPath!);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Failed to calculate FastHash for mod {WorkshopId} after update", workshopId);
                }
                
                // Clear update flag if mod was updated
                if (existingMod.HasUpdate)
                {
                    // A completed download counts as applying the pending update.
                    existingMod.HasUpdate = false;
                }
            }

            // Saving happens once for either branch, and the notifier fires only if the save
            // succeeds.
            await context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation("Updated InstalledMods database for {WorkshopId} with hash {ModHash}", workshopId, modHash);

            // NOTIFY: Mod state changed - update indicator if needed
            _modChangeNotifier.Notify();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to update InstalledMods database for {WorkshopId}", workshopId);
            // The original exception is kept as the inner exception. Because GetFinalResultAsync
            // does not catch it, the whole download is reported as failed.
            throw new InvalidOperationException($"Database update failed: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Calculates the total size of all files in a directory recursively
    /// </summary>
    private long CalculateDirectorySize(string directoryPath)
    {
        // Sums file lengths in bytes across all subdirectories. Any error returns 0, including
        // access denied, a missing directory, or an overflow in the checked long sum.
        try
        {
            var dirInfo = new DirectoryInfo(directoryPath);
            return dirInfo.EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to calculate directory size for {DirectoryPath}", directoryPath);
            return 0;
        }
    }
}
