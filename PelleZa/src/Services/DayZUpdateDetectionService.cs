/*
 * Reports whether a Steam-installed DayZ edition has an update pending or running, reports live
 * download progress, and hands installing an update over to the Steam client. Status comes from
 * the StateFlags value in the edition's app manifest, which DayZVersionService finds across the
 * Steam library folders; with no manifest, an app the Steam session reports as not installed has
 * its install pending. Progress comes from the Steamworks apps interface obtained through
 * CustomSteamworksService. MonitorUpdateProgressAsync polls GetUpdateProgressAsync until the
 * download stops or is cancelled, and passes each snapshot to a callback. The status and progress
 * methods log their failures and return a neutral result instead of throwing.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using PelleZa.Shared;

namespace PelleZa.Services
{
    /// <summary>
    /// Detects pending and running Steam updates for a DayZ version by reading the StateFlags
    /// from Steam's app manifest (appmanifest_{appid}.acf).
    /// </summary>
    public class DayZUpdateDetectionService
    {
        private readonly ILogger<DayZUpdateDetectionService> _logger;
        private readonly CustomSteamworksService _steamworksService;
        private readonly DayZVersionService _dayZVersionService;

        // Steam app states, EAppState - https://partner.steamgames.com/doc/api/isteamapps
        private const int StateUpdateRequired = 0x00000002; // Update needs downloading
        /// <summary>
        /// Bit masks tested against StateFlags; CheckUpdateStatusAsync groups them into an
        /// in-progress set and a pending set.
        /// </summary>
        private const int StateFilesMissing = 0x00000020;
        private const int StateFilesCorrupt = 0x00000080;
        private const int StateUpdateRunning = 0x00000100;
        private const int StateUpdatePaused = 0x00000200;
        private const int StateUpdateStarted = 0x00000400;
        private const int StateDownloading = 0x00100000;
        private const int StateStaging = 0x00200000;
        private const int StateCommitting = 0x00400000;

        /// <summary>
        /// Result of CheckUpdateStatusAsync; None is also returned whenever the manifest or its
        /// flags cannot be read.
        /// </summary>
        public enum UpdateStatus
        {
            None,        // no update pending or in progress
            InProgress,  // actively downloading or committing
            Pending,     // an update is waiting to be installed
        }

        public DayZUpdateDetectionService(
            ILogger<DayZUpdateDetectionService> logger,
            CustomSteamworksService steamworksService,
            DayZVersionService dayZVersionService)
        {
            _logger            = logger ?? throw new ArgumentNullException(nameof(logger));
            _steamworksService = steamworksService ?? throw new ArgumentNullException(nameof(steamworksService));
            _dayZVersionService = dayZVersionService ?? throw new ArgumentNullException(nameof(dayZVersionService));
        }

        /// <summary>
        /// Maps an edition to the app id whose manifest and download progress are queried. Internal
        /// shares the Retail id, and any other value throws, which the callers' catch blocks turn
        /// into a neutral result.
        /// </summary>
        private uint GetSteamAppId(DayZVersionType versionType) => versionType switch
        {
            DayZVersionType.Retail       => 221100,
            DayZVersionType.Experimental => 1024020,
            DayZVersionType.Internal     => 221100,
            _ => throw new ArgumentException($"Unsupported DayZ version type: {versionType}", nameof(versionType))
        };

        /// <summary>
        /// Parses Steam's StateFlags for the DayZ app and reports whether an update is
        /// pending, running, or absent.
        /// </summary>
        public async Task<UpdateStatus> CheckUpdateStatusAsync(DayZVersionType versionType)
        {
            // Any failure, including an unreadable manifest file, is logged and reported as None,
            // so callers cannot tell an error from an up-to-date game.
            try
            {
                uint appId = GetSteamAppId(versionType);
                string? manifestPath = _dayZVersionService.FindAppManifestPath(appId);
                if (manifestPath == null)
                {
                    _logger.LogDebug("No Steam manifest for DayZ {VersionType} (app {AppId})", versionType, appId);
                    // Without a manifest, a Steam session that reports the app as not installed
                    // means its install is pending.
                    if (_steamworksService.GetAppsInterface() != IntPtr.Zero && !await IsAppInstalledAsync(appId))
                    {
                        _logger.LogInformation("DayZ {VersionType} is not installed, update may be pending", versionType);
                        return UpdateStatus.Pending;
                    }
                    return UpdateStatus.None;
                }

                int? stateFlags = ReadStateFlags(manifestPath);
                if (stateFlags == null)
                {
                    _logger.LogDebug("Could not read StateFlags from {Manifest}", manifestPath);
                    return UpdateStatus.None;
                }

                int flags = stateFlags.Value;

                // In-progress bits are tested before pending bits, so a manifest carrying both is
                // reported as InProgress. For example, StateUpdateRequired | StateDownloading
                // (0x00100002) matches here first. Flags with none of the listed bits fall through
                // to None.
                int inProgress = StateUpdateRunning | StateUpdatePaused | StateUpdateStarted
                               | StateDownloading | StateStaging | StateCommitting;
                if ((flags & inProgress) != 0)
                {
                    _logger.LogInformation("DayZ {VersionType} update in progress (StateFlags {Flags})",
                        versionType, flags);
                    return UpdateStatus.InProgress;
                }

                int pending = StateUpdateRequired | StateFilesMissing | StateFilesCorrupt;
                if ((flags & pending) != 0)
                {
                    _logger.LogInformation("DayZ {VersionType} has an update waiting (StateFlags {Flags})",
                        versionType, flags);
                    return UpdateStatus.Pending;
                }

                return UpdateStatus.None;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error checking update status for DayZ {VersionType}", versionType);
                return UpdateStatus.None;
            }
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
        /// Scans line by line and stops at the first line whose quoted StateFlags value parses as
        /// an int. A value too large for int is skipped and the scan continues. IO exceptions
        /// propagate to the caller's catch.
        /// </summary>
        private static int? ReadStateFlags(string manifestPath)
        {
            foreach (string line in File.ReadLines(manifestPath))
            {
                Match match = Regex.Match(line, @"""StateFlags""\s*""(\d+)""");
                if (match.Success && int.TryParse(match.Groups[1].Value, out int value))
                    return value;
            }
            return null;
        }

        /// <summary>
        /// Snapshot returned by GetUpdateProgressAsync; a freshly constructed instance (not
        /// downloading, zero bytes) is also what every failure path returns.
        /// </summary>
        public class UpdateProgress
        {
            public bool IsDownloading { get; set; }
            public ulong BytesDownloaded { get; set; }
            public ulong BytesTotal { get; set; }

            /// <summary>
            /// Guards against division by zero: with BytesTotal 0 the percentage is 0, and with 512
            /// of 2048 bytes it is 25.
            /// </summary>
            public double ProgressPercentage => BytesTotal > 0 ? (double)BytesDownloaded / BytesTotal * 100.0 : 0.0;

            public string FormattedDownloaded => FormatBytes(BytesDownloaded);
            public string FormattedTotal => FormatBytes(BytesTotal);

            /// <summary>
            /// Divides by 1024 until the value drops below 1024 or the largest unit, TB, is
            /// reached, then prints up to two decimals. 1536 becomes "1.5 KB", 0 becomes "0 B", and
            /// sizes past 1024 TB stay in TB.
            /// </summary>
            private static string FormatBytes(ulong bytes)
            {
                string[] sizes = { "B", "KB", "MB", "GB", "TB" };
                int order = 0;
                double size = bytes;
                while (size >= 1024 && order < sizes.Length - 1)
                {
                    order++;
                    size /= 1024;
                }

                return $"{size:0.##} {sizes[order]}";
            }
        }

        /// <summary>
        /// Gets the current update/download progress for a specific DayZ version
        /// </summary>
        public async Task<UpdateProgress> GetUpdateProgressAsync(DayZVersionType versionType)
        {
            var progress = new UpdateProgress();

            try
            {
                // Initialize Steamworks if needed
                var steamworksInitialized = await _steamworksService.InitializeAsync();
                // Without an initialized Steamworks session the empty snapshot is returned, and
                // MonitorUpdateProgressAsync treats that snapshot as finished.
                if (!steamworksInitialized)
                {
                    return progress;
                }

                uint appId = GetSteamAppId(versionType);

                IntPtr appsPtr = _steamworksService.GetAppsInterface();
                if (appsPtr == IntPtr.Zero)
                {
                    _logger.LogWarning("ISteamApps interface not available");
                    return progress;
                }

                // Get download progress
                ulong bytesDownloaded = 0;
                ulong bytesTotal      = 0;

                bool isDownloading = SteamworksNative.ISteamApps_GetDlcDownloadProgress(
                    appsPtr, appId, out bytesDownloaded, out bytesTotal);

                progress.IsDownloading  = isDownloading;
                progress.BytesDownloaded = bytesDownloaded;
                progress.BytesTotal     = bytesTotal;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting update progress for DayZ {VersionType}", versionType);
            }

            return progress;
        }

        /// <summary>
        /// Starts a DayZ update by asking Steam to install the pending build.
        ///
        /// Installation is owned by Steam, so the launcher never rewrites game files itself:
        /// it opens the app through Steam and lets Steam stage, verify, and commit the update.
        /// </summary>
        public async Task<bool> StartUpdateAsync(DayZVersionType versionType)
        {
            // Only Retail and Experimental have an app id here; Internal or any other value maps
            // to 0, and the method returns false before any Steam interaction.
            int appId = versionType switch
            {
                DayZVersionType.Retail       => 221100,
                DayZVersionType.Experimental => 1024020,
                _                            => 0
            };

            if (appId == 0)
            {
                _logger.LogWarning("No Steam app id for DayZ {VersionType}; cannot start an update", versionType);
                return false;
            }

            // Suspend the launcher's own Steam session for the duration of the install hand-off.
            using var session = _steamworksService.SuspendSession($"installing the pending update for DayZ {versionType}");

            // Give Steam a moment to pick up the pending update before the install dialog opens.
            await Task.Delay(TimeSpan.FromSeconds(3)).ConfigureAwait(false);

            // The suspended session from above stays active until the method returns, so it covers
            // both delays and the URL hand-off. It is released on every exit path, including an
            // exception from OpenSteamUrlAsync.
            _logger.LogInformation("Asking Steam to update DayZ {VersionType} (app {AppId})", versionType, appId);

            // `steam://install/<appid>` raises Steam's own install/update prompt for the app.
            string? url = $"steam://install/{appId}";
            // True means only that Steam accepted the install URL, not that the update has been
            // applied; callers can follow progress with CheckUpdateStatusAsync or
            // MonitorUpdateProgressAsync.
            if (await _steamworksService.OpenSteamUrlAsync(url).ConfigureAwait(false))
            {
                // Give Steam a moment to pick up the request before the launcher regains its
                // normal session.
                await Task.Delay(TimeSpan.FromSeconds(10)).ConfigureAwait(false);
                return true;
            }

            _logger.LogError("Could not ask Steam to update DayZ {VersionType}", versionType);
            return false;
        }

        /// <summary>
        /// Monitors update progress continuously
        /// </summary>
        public async Task MonitorUpdateProgressAsync(DayZVersionType versionType,
            Action<UpdateProgress> progressCallback, CancellationToken cancellationToken = default)
        {
            // Catches cancellation from Task.Delay and any other exception, including one thrown
            // by progressCallback, so the returned task completes normally in every case.
            try
            {
                string displayName = _dayZVersionService.GetVersionDisplayName(versionType);

                // If the token is already cancelled at entry, there is no poll and no callback.
                while (!cancellationToken.IsCancellationRequested)
                {
                    var progress = await GetUpdateProgressAsync(versionType);
                    // The callback runs before the stop test, so the caller always receives the
                    // final snapshot, including the empty one produced when Steamworks is
                    // unavailable.
                    progressCallback(progress);

                    // Stop monitoring if update is complete
                    if (!progress.IsDownloading ||
                        (progress.BytesTotal > 0 && progress.BytesDownloaded >= progress.BytesTotal))
                    {
                        // Either condition ends the loop: not downloading, or a known total that
                        // has been reached, for example 2048 of 2048 bytes. A total of 0 never
                        // counts as complete by itself.
                        _logger.LogInformation("Update monitoring stopped - update complete for {VersionType}", versionType);
                        break;
                    }

                    // Wait before next check (1.5 seconds for smoother progress updates)
                    await Task.Delay(1500, cancellationToken);
                }
            }
            catch (OperationCanceledException)
            {
                _logger.LogInformation("Update monitoring cancelled for {VersionType}", versionType);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error monitoring update progress for {VersionType}", versionType);
            }
        }
    }
}
