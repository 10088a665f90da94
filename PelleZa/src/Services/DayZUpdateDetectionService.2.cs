namespace PelleZa.Services;

using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;
using PelleZa.Models;

/// <summary>
/// Service for detecting DayZ application updates via Steam API
/// </summary>
public class DayZUpdateDetectionService
{
    private readonly ILogger<DayZUpdateDetectionService> _logger;
    private readonly CustomSteamworksService _steamworksService;
    private readonly DayZVersionService _dayZVersionService;

    public DayZUpdateDetectionService(
        ILogger<DayZUpdateDetectionService> logger,
        CustomSteamworksService steamworksService,
        DayZVersionService dayZVersionService)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _steamworksService = steamworksService ?? throw new ArgumentNullException(nameof(steamworksService));
        _dayZVersionService = dayZVersionService ?? throw new ArgumentNullException(nameof(dayZVersionService));
    }

    /// <summary>
    /// Update status enumeration
    /// </summary>
    public enum UpdateStatus
    {
        /// <summary>
        /// No update available
        /// </summary>
        None,

        /// <summary>
        /// Update is currently downloading
        /// </summary>
        InProgress,

        /// <summary>
        /// Update is pending (queued but not started)
        /// </summary>
        Pending
    }

    /// <summary>
    /// Update progress information
    /// </summary>
    public class UpdateProgress
    {
        /// <summary>
        /// Indicates if an update is currently downloading
        /// </summary>
        public bool IsDownloading { get; set; }

        /// <summary>
        /// Bytes downloaded so far
        /// </summary>
        public ulong BytesDownloaded { get; set; }

        /// <summary>
        /// Total bytes to download
        /// </summary>
        public ulong BytesTotal { get; set; }

        /// <summary>
        /// Progress percentage (0-100)
        /// </summary>
        public double ProgressPercentage => 
            BytesTotal > 0 ? (BytesDownloaded / (double)BytesTotal) * 100.0 : 0.0;

        /// <summary>
        /// Formatted downloaded size (e.g., "1.5 GB")
        /// </summary>
        public string FormattedDownloaded => FormatBytes(BytesDownloaded);

        /// <summary>
        /// Formatted total size (e.g., "2.34 GB")
        /// </summary>
        public string FormattedTotal => FormatBytes(BytesTotal);

        /// <summary>
        /// Divides by 1024 until the value drops under 1024 or the largest suffix is reached, then
        /// keeps up to two decimals. Example: 2,516,582,400 bytes gives 2400 MB, then 2.34 GB.
        /// </summary>
        private static string FormatBytes(ulong bytes)
        {
            string[] suffixes = { "B", "KB", "MB", "GB", "TB" };
            double size = bytes;
            int suffixIndex = 0;

            // The index bound stops at TB, so sizes of 1024 TB and above print as large TB values
            // instead of running past the array.
            while (size >= 1024 && suffixIndex < suffixes.Length - 1)
            {
                size /= 1024;
                suffixIndex++;
            }

            return $"{size:0.##} {suffixes[suffixIndex]}";
        }
    }

    /// <summary>
    /// Get Steam application ID for a DayZ version type
    /// </summary>
    /// <param name="versionType">DayZ version type</param>
    /// <returns>Steam application ID</returns>
    private uint GetSteamAppId(DayZVersionType versionType)
    {
        // Retail and Internal share one app ID, so their download progress and install checks read
        // the same Steam app.
        return versionType switch
        {
            DayZVersionType.Retail => 221100u,
            DayZVersionType.Experimental => 1024020u,
            DayZVersionType.Internal => 221100u, // Internal uses same app ID as retail
            _ => throw new ArgumentException($"Unsupported DayZ version type: {versionType}", nameof(versionType))
        };
    }

    /// <summary>
    /// Check update status for a DayZ version
    /// </summary>
    /// <param name="versionType">DayZ version type</param>
    /// <returns>Update status</returns>
    public async Task<UpdateStatus> CheckUpdateStatusAsync(DayZVersionType versionType)
    {
        try
        {
            // Initialization is awaited on every check; when it fails the caller gets None, the
            // same as "no update".
            if (!await _steamworksService.InitializeAsync())
            {
                _logger.LogWarning("Steam API not initialized, cannot check update status");
                return UpdateStatus.None;
            }

            var steamAppId = GetSteamAppId(versionType);
            // Progress is read before the install check, so a running download wins over the "not
            // installed" case.
            var progress = await GetUpdateProgressAsync(versionType);

            // Check if downloading
            if (progress.IsDownloading && progress.BytesTotal > 0 && progress.BytesDownloaded < progress.BytesTotal)
            {
                _logger.LogInformation("DayZ {VersionType} update in progress: {Progress}% ({Downloaded} / {Total})",
                    versionType, progress.ProgressPercentage, progress.FormattedDownloaded, progress.FormattedTotal);
                return UpdateStatus.InProgress;
            }

            // A missing app counts as Pending, since an update that has not yet started leaves it
            // uninstalled.
            var isInstalled = await IsAppInstalledAsync(steamAppId);
            if (!isInstalled)
            {
                _logger.LogInformation("DayZ {VersionType} is not installed, update may be pending", versionType);
                return UpdateStatus.Pending;
            }

            return UpdateStatus.None;
        }
        catch (Exception ex)
        {
            // Errors are logged and reported as None, so callers never see an exception from this
            // method.
            _logger.LogError(ex, "Error checking update status for DayZ {VersionType}", versionType);
            return UpdateStatus.None;
        }
    }

    /// <summary>
    /// Get update progress for a DayZ version
    /// </summary>
    /// <param name="versionType">DayZ version type</param>
    /// <returns>Update progress information</returns>
    public async Task<UpdateProgress> GetUpdateProgressAsync(DayZVersionType versionType)
    {
        // Created up front so every early return and the catch hand back a zeroed object with
        // IsDownloading false rather than null.
        var progress = new UpdateProgress();
        try
        {
            if (!await _steamworksService.InitializeAsync())
            {
                return progress;
            }

            var steamAppId = GetSteamAppId(versionType);
            var appsInterface = _steamworksService.GetAppsInterface();
            
            // A zero handle means the Steam apps interface could not be obtained; calling into it
            // would pass a null pointer to native code.
            if (appsInterface == IntPtr.Zero)
            {
                _logger.LogWarning("ISteamApps interface not available");
                return progress;
            }

            ulong bytesDownloaded = 0;
            ulong bytesTotal = 0;
            // The out values are only copied into the result after the native call returns, so a
            // throw leaves the zeroed defaults in place.
            bool isDownloading = SteamworksNative.ISteamApps_GetDlcDownloadProgress(
                appsInterface,
                steamAppId,
                out bytesDownloaded,
                out bytesTotal);

            progress.IsDownloading = isDownloading;
            progress.BytesDownloaded = bytesDownloaded;
            progress.BytesTotal = bytesTotal;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting update progress for DayZ {VersionType}", versionType);
        }
        return progress;
    }

    /// <summary>
    /// Check if a Steam app is installed
    /// </summary>
    /// <param name="appId">Steam application ID</param>
    /// <returns>True if installed, false otherwise</returns>
    private async Task<bool> IsAppInstalledAsync(uint appId)
    {
        try
        {
            if (!await _steamworksService.InitializeAsync())
            {
                return false;
            }

            var appsInterface = _steamworksService.GetAppsInterface();
            if (appsInterface == IntPtr.Zero)
            {
                return false;
            }

            // Any failure on the way (no init, no interface, exception) answers false, so callers
            // cannot tell "not installed" from "could not check".
            return SteamworksNative.ISteamApps_BIsAppInstalled(appsInterface, appId);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error checking if app {AppId} is installed", appId);
            return false;
        }
    }

    /// <summary>
    /// Start an update for a DayZ version (if an update is available)
    /// </summary>
    /// <param name="versionType">DayZ version type</param>
    /// <returns>True if update started, false otherwise</returns>
    /// <remarks>
    /// Note: Steam API doesn't provide a direct method to trigger app updates.
    /// This method may require manual intervention through Steam client.
    /// </remarks>
    public async Task<bool> StartUpdateAsync(DayZVersionType versionType)
    {
        try
        {
            // This method never starts anything; it always returns false after logging the
            // warning.
            _logger.LogInformation("Attempting to start update for DayZ {VersionType}", versionType);
            _logger.LogWarning("Steam API does not provide a direct method to trigger app updates. User may need to start update manually in Steam.");
            
            // Steam API doesn't have a direct "update app" method
            // Updates are typically handled by Steam client automatically
            // or require the user to trigger them manually
            return await Task.FromResult(false);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error attempting to start update for DayZ {VersionType}", versionType);
            return false;
        }
    }

    /// <summary>
    /// Monitor update progress for a DayZ version
    /// </summary>
    /// <param name="versionType">DayZ version type</param>
    /// <param name="progressCallback">Callback function to receive progress updates</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Task that completes when monitoring stops</returns>
    public async Task MonitorUpdateProgressAsync(
        DayZVersionType versionType,
        Action<UpdateProgress> progressCallback,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // The result is discarded; an unknown version type throws here and is caught below
            // before any polling.
            _dayZVersionService.GetVersionDisplayName(versionType);

            // Polls every 1.5 seconds and calls the callback once per poll, including the final
            // poll that ends the loop.
            while (!cancellationToken.IsCancellationRequested)
            {
                var progress = await GetUpdateProgressAsync(versionType);
                progressCallback(progress);

                // Stop monitoring if update is complete
                if (!progress.IsDownloading || (progress.BytesTotal > 0 && progress.BytesDownloaded >= progress.BytesTotal))
                {
                    // Also reached when nothing was downloading on the first poll, so the callback
                    // gets exactly one call in that case.
                    _logger.LogInformation("Update monitoring stopped - update complete for {VersionType}", versionType);
                    break;
                }

                // Wait before next check
                await Task.Delay(1500, cancellationToken);
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation during the delay lands here and is logged, not rethrown, so the
            // returned task completes normally.
            _logger.LogInformation("Update monitoring cancelled for {VersionType}", versionType);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error monitoring update progress for {VersionType}", versionType);
        }
    }
}
