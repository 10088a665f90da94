/*
 * Tracks whether the Steam client is running and which user is signed in, by polling on a
 * threading timer and publishing changes through events. Each tick, CheckSteamStatus snapshots the
 * shared status, ID and username under _lock. It then asks DetermineSteamStatusAsync, which checks
 * the disconnection flag first and then the process list or the Wine helper, fills in the
 * signed-in user through UpdateSteamInfoAsync when online, and raises StatusChanged and
 * ProfileChanged against the snapshot. The poll period drops to 500 ms while Steam runs with no
 * user and returns to 2 s otherwise, and a disconnection pauses the timer until reconnection
 * restarts it with an immediate check. TryStartSteamAsync launches the client by helper, registry,
 * known paths or protocol, while a separate download lock gates CanPerformSteamOperations.
 */
using System.Threading;
using System.Threading.Tasks;
using System;
using Microsoft.Extensions.Logging;
using System.IO;
using PelleZa.Services;
using PelleZa.Services.Contracts;

namespace PelleZa.Services
{
    public class SteamStatusService : IDisposable
    {
        private readonly ILogger<SteamStatusService> _logger;
        private readonly IWorkshopService _workshopService;
        private readonly SteamDetectionService _steamDetectionService;
        private readonly SteamAccountService _steamAccountService;
        private readonly SteamDisconnectionService _steamDisconnectionService;
        /// <summary>
        /// Its callback is CheckSteamStatus; ApplyPollInterval and OnDisconnectionStateChanged
        /// change its period, and pausing uses Timeout.Infinite.
        /// </summary>
        private readonly Timer _statusCheckTimer;
        private bool _disposed;
        /// <summary>
        /// Guards _status, _currentSteamId and _currentSteamUsername, which the timer thread writes
        /// and callers on other threads read; the download-lock fields are not accessed under it.
        /// </summary>
        private readonly object _lock = new();
        private int _checkInProgress;

        /// <summary>
        /// Changed only by LockDownloads and UnlockDownloads; _lockReason is empty whenever
        /// downloads are unlocked.
        /// </summary>
        private bool _downloadsLocked = false;
        private string _lockReason = string.Empty;

        /// <summary>
        /// Poll faster while Steam is running but no user is signed in; fall back to the
        /// relaxed interval once signed in.
        /// </summary>
        private static readonly TimeSpan NormalPollInterval = TimeSpan.FromSeconds(2);
        /// <summary>
        /// At 500 ms a newly signed-in user is noticed within half a second instead of up to two.
        /// </summary>
        private static readonly TimeSpan AwaitingSignInPollInterval = TimeSpan.FromMilliseconds(500);

        /// <summary>
        /// Starting at Offline means the first tick that finds Steam running raises StatusChanged
        /// Offline -&gt; Online.
        /// </summary>
        private SteamStatus _status = SteamStatus.Offline;
        /// <summary>
        /// Zero means no known user; it is both the offline value and the "running but not signed
        /// in" value that switches on fast polling.
        /// </summary>
        private ulong _currentSteamId = 0UL;
        private string? _currentSteamUsername = null;
        /// <summary>
        /// Records which period the timer is on so ApplyPollInterval can skip redundant changes;
        /// false matches the 2-second period the constructor starts with.
        /// </summary>
        private bool _fastPolling;

        /// <summary>
        /// Consulted only under Wine; when null, detection and launch use the process list and
        /// registry paths even under Wine.
        /// </summary>
        private readonly PelleZa.Services.Steam.SteamHelperClient? _helper;

        public SteamStatusService(
            ILogger<SteamStatusService> logger,
            IWorkshopService workshopService,
            SteamDetectionService steamDetectionService,
            SteamAccountService steamAccountService,
            SteamDisconnectionService steamDisconnectionService,
            PelleZa.Services.Steam.SteamHelperClient? helper = null)
        {
            _helper = helper;
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _workshopService = workshopService ?? throw new ArgumentNullException(nameof(workshopService));
            _steamDetectionService = steamDetectionService ?? throw new ArgumentNullException(nameof(steamDetectionService));
            _steamAccountService = steamAccountService ?? throw new ArgumentNullException(nameof(steamAccountService));
            _steamDisconnectionService = steamDisconnectionService ?? throw new ArgumentNullException(nameof(steamDisconnectionService));

            // The zero due time below makes the first check run at once on a thread-pool thread
            // rather than after two seconds.
            _logger.LogDebug("SteamStatusService constructor called - starting timer");

            // Subscribe to disconnection state changes
            _steamDisconnectionService.DisconnectionStateChanged += OnDisconnectionStateChanged;

            // Start timer to check Steam status every 2 seconds.
            _statusCheckTimer = new Timer(
                CheckSteamStatus,
                null,
                TimeSpan.Zero,
                TimeSpan.FromSeconds(2));
        }

        /// <summary>
        /// Switch the status-poll cadence. <paramref name="fast"/> while waiting for a Steam
        /// user to sign in, relaxed once a user is detected.
        /// </summary>
        private void ApplyPollInterval(bool fast)
        {
            // Returning when the cadence is unchanged matters because Change resets the due time;
            // calling it every tick would reschedule the next tick from now each time.
            if (fast == _fastPolling)
            {
                return;
            }

            _fastPolling = fast;
            try
            {
                // Due time and period are both set, so after the tick that found no user the next
                // tick comes 500 ms later, not 2 s.
                var interval = fast ? AwaitingSignInPollInterval : NormalPollInterval;
                _statusCheckTimer.Change(interval, interval);
                _logger.LogDebug("Steam status poll interval now {Interval}", interval);
            }
            catch (ObjectDisposedException)
            {
                // timer already disposed (shutdown)
            }
        }

        /// <summary>
        /// Callers read through _lock; CheckSteamStatus writes the backing field directly under the
        /// same lock instead of through this setter.
        /// </summary>
        public SteamStatus Status
        {
            get
            {
                lock (_lock)
                {
                    return _status;
                }
            }
            private set
            {
                lock (_lock)
                {
                    _status = value;
                }
            }
        }

        /// <summary>
        /// Zero when Steam is offline or when no signed-in user could be resolved.
        /// </summary>
        public ulong CurrentSteamId
        {
            get
            {
                lock (_lock)
                {
                    return _currentSteamId;
                }
            }
            private set
            {
                lock (_lock)
                {
                    _currentSteamId = value;
                }
            }
        }

        public string? CurrentSteamUsername
        {
            get
            {
                lock (_lock)
                {
                    return _currentSteamUsername;
                }
            }
            private set
            {
                lock (_lock)
                {
                    _currentSteamUsername = value;
                }
            }
        }

        /// <summary>
        /// Reflect the last LockDownloads or UnlockDownloads call; LockReason is empty while
        /// unlocked.
        /// </summary>
        public bool DownloadsLocked => _downloadsLocked;
        public string LockReason => _lockReason;

        public event EventHandler<SteamStatusChangedEventArgs>? StatusChanged;
        public event EventHandler<DownloadLockChangedEventArgs>? DownloadLockChanged;
        public event EventHandler<SteamProfileChangedEventArgs>? ProfileChanged;

        /// <summary>
        /// A call while already locked keeps the first reason and raises no event, so the reported
        /// reason is always the one that took the lock.
        /// </summary>
        public void LockDownloads(string reason)
        {
            if (_downloadsLocked)
                return;

            _downloadsLocked = true;
            _lockReason = reason;
            _logger.LogInformation("Downloads locked: {Reason}", reason);
            DownloadLockChanged?.Invoke(this, new DownloadLockChangedEventArgs(true, reason));
        }

        /// <summary>
        /// The event carries the reason that was in force, not an empty string, so subscribers can
        /// tell which lock was lifted; calling while unlocked does nothing.
        /// </summary>
        public void UnlockDownloads()
        {
            if (!_downloadsLocked)
                return;

            var previousReason = _lockReason;
            _downloadsLocked = false;
            _lockReason = string.Empty;
            _logger.LogInformation("Downloads unlocked (was: {PreviousReason})", previousReason);
            DownloadLockChanged?.Invoke(this, new DownloadLockChangedEventArgs(false, previousReason));
        }

        /// <summary>
        /// The Steam check comes first, so when Steam is offline and downloads are locked the
        /// reason is "Steam is not running"; reason is empty only when true is returned.
        /// </summary>
        public bool CanPerformSteamOperations(out string reason)
        {
            if (Status != SteamStatus.Online)
            {
                reason = "Steam is not running";
                return false;
            }

            if (_downloadsLocked)
            {
                reason = $"Downloads are locked: {_lockReason}";
                return false;
            }

            reason = string.Empty;
            return true;
        }

        /// <summary>
        /// Prefers the full SteamExe value, otherwise appends steam.exe to SteamPath; returns null
        /// when the key is absent, neither value is a string, or registry access throws. The file's
        /// existence is checked by the caller.
        /// </summary>
        private static string? GetSteamExe()
        {
            try
            {
                using var steamKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam");
                if (steamKey?.GetValue("SteamExe") is string exe)
                {
                    return exe;
                }
                if (steamKey?.GetValue("SteamPath") is string steamPath)
                {
                    return Path.Combine(steamPath, "steam.exe");
                }
                return null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Tries launch methods in order and returns true only once IsSteamRunningAsync confirms
        /// within the wait; the first method that starts a process ends the search even if that
        /// wait then times out. Exceptions are logged and give false.
        /// </summary>
        public async Task<bool> TryStartSteamAsync()
        {
            try
            {
                _logger.LogInformation("Attempting to start Steam...");

                // Under Wine with a helper, this branch always returns, never falling through to
                // the Windows launch methods; its 90-second wait is longer than the 20 seconds
                // used below.
                if (Shared.WineHost.IsWine && _helper is not null)
                {
                    // Under Wine the helper owns the Steam client and launches it
                    var ready = await _helper.EnsureRunningAsync().ConfigureAwait(false);
                    if (ready)
                    {
                        ready = await _helper.StartSteamAsync().ConfigureAwait(false);
                    }

                    if (ready)
                    {
                        _logger.LogInformation("Steam started via the native helper");
                        return await WaitForSteamUpTo(TimeSpan.FromSeconds(90));
                    }

                    _logger.LogWarning("The Steam helper could not start Steam");
                    return false;
                }

                // Fast-path: try the registry value we already have.
                var steamExe = GetSteamExe();
                // A registry value pointing at a missing file is skipped and the well-known
                // candidates are tried next.
                if (!string.IsNullOrEmpty(steamExe) && File.Exists(steamExe))
                {
                    var psi = new System.Diagnostics.ProcessStartInfo { FileName = steamExe, UseShellExecute = true };
                    // With shell execute, Start can return null when no new process was created,
                    // in which case the candidates are tried; disposing the handle releases only
                    // the handle, not the launched process.
                    using var process = System.Diagnostics.Process.Start(psi);
                    if (process != null)
                    {
                        _logger.LogInformation("Steam started from registry path: {Path}", steamExe);
                        return await WaitForSteamUpTo(TimeSpan.FromSeconds(20));
                    }
                }

                // Candidates are tried in the order yielded, and the first existing path whose
                // launch returns a process wins.
                foreach (var candidatePath in Shared.WellKnownPaths.SteamExeCandidates())
                {
                    if (File.Exists(candidatePath))
                    {
                        var psi = new System.Diagnostics.ProcessStartInfo { FileName = candidatePath, UseShellExecute = true };
                        using var process = System.Diagnostics.Process.Start(psi);
                        if (process != null)
                        {
                            _logger.LogInformation("Steam started from: {Path}", candidatePath);
                            return await WaitForSteamUpTo(TimeSpan.FromSeconds(20));
                        }
                    }
                }

                // Final fallback - use protocol
                var fallbackPsi = new System.Diagnostics.ProcessStartInfo
                {
                    FileName = "steam://",
                    UseShellExecute = true
                };
                using var protocolProcess = System.Diagnostics.Process.Start(fallbackPsi);

                if (protocolProcess != null)
                {
                    _logger.LogInformation("Steam start command sent via protocol");
                    return await WaitForSteamUpTo(TimeSpan.FromSeconds(20));
                }

                return false;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to start Steam");
                return false;
            }
        }

        /// <summary>
        /// Checks every 500 ms, starting after the first delay; a 20-second timeout gives at most
        /// about 40 checks, fewer when checks are slow because elapsed time includes them.
        /// </summary>
        private async Task<bool> WaitForSteamUpTo(TimeSpan timeout)
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            while (sw.Elapsed < timeout)
            {
                await Task.Delay(500);

                if (await IsSteamRunningAsync())
                {
                    _logger.LogInformation("Steam is now running");
                    return true;
                }
            }

            _logger.LogWarning("Steam did not start within {Timeout} seconds", timeout.TotalSeconds);
            return false;
        }

        /// <summary>
        /// Never throws: every failure path yields false, except the Wine branch, which may fall
        /// back to the last known status.
        /// </summary>
        private async Task<bool> IsSteamRunningAsync()
        {
            try
            {
                // Under Wine the helper owns the Steam client, so ask it rather than the process list
                if (Shared.WineHost.IsWine && _helper is not null)
                {
                    var running = await _helper.IsSteamRunningAsync().ConfigureAwait(false);
                    // The helper's answer is three-state; a definite true or false is returned as
                    // is, and only a null answer reaches the fallbacks below.
                    if (running is bool fromHelper)
                    {
                        return fromHelper;
                    }
                    if (_helper.IsConnected)
                    {
                        // Helper reached but gave no answer - treat Steam as running
                        return true;
                    }

                    // Helper not connected: fall back to the last known state
                    return Status == SteamStatus.Online;
                }

                // Enumeration runs on a pool thread capped at five seconds; if that is exceeded
                // WaitAsync throws TimeoutException, which the outer catch turns into false.
                // Process names are matched without the .exe extension.
                return await Task.Run(() =>
                {
                    try
                    {
                        var processes = System.Diagnostics.Process.GetProcessesByName("steam");
                        return processes.Length > 0;
                    }
                    catch (Exception ex)
                    {
                        _logger.LogDebug(ex, "Could not enumerate processes to find Steam");
                        return false;
                    }
                }).WaitAsync(TimeSpan.FromSeconds(5))
                  .ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Error checking if Steam is running");
                return false;
            }
        }

        /// <summary>
        /// As an async void timer callback, nothing may escape it, so all work sits in try/catch.
        /// The snapshot taken first lets both events compare against the state from before this
        /// tick, and events are raised on the timer thread.
        /// </summary>
        private async void CheckSteamStatus(object? state)
        {
            if (Interlocked.Exchange(ref _checkInProgress, 1) != 0)
                return;

            try
            {
                _logger.LogDebug("SteamStatusService timer fired - checking Steam status");

                SteamStatus previousStatus;
                ulong previousSteamId;
                string? previousUsername;

                lock (_lock)
                {
                    previousStatus = _status;
                    previousSteamId = _currentSteamId;
                    previousUsername = _currentSteamUsername;
                }

                // Check if Steam is running
                var newStatus = await DetermineSteamStatusAsync();

                // When online, UpdateSteamInfoAsync writes the ID and username itself; the else
                // branch clears them, so every offline tick leaves ID 0 and a null username.
                if (newStatus == SteamStatus.Online)
                {
                    // Update Steam information
                    await UpdateSteamInfoAsync();
                }
                else
                {
                    lock (_lock)
                    {
                        _currentSteamId = 0;
                        _currentSteamUsername = null;
                    }
                }

                // The status field is written only on change, after the user fields, and the event
                // is raised after the lock is released.
                if (newStatus != previousStatus)
                {
                    lock (_lock)
                    {
                        _status = newStatus;
                    }
                    _logger.LogInformation("Steam status changed: {PreviousStatus} -> {NewStatus}", previousStatus, newStatus);
                    StatusChanged?.Invoke(this, new SteamStatusChangedEventArgs(previousStatus, newStatus));
                }

                // Check if profile changed (Steam user ID or username)
                ulong currentSteamId;
                string? currentUsername;

                // Re-reading after the update lets one tick raise both events; for example,
                // finding Steam started with user 765 signed in raises Offline -> Online and then
                // ProfileChanged 0 -> 765.
                lock (_lock)
                {
                    currentSteamId = _currentSteamId;
                    currentUsername = _currentSteamUsername;
                }

                // A username change alone, with the same ID, also raises ProfileChanged.
                if (currentSteamId != previousSteamId || currentUsername != previousUsername)
                {
                    _logger.LogInformation("Steam profile changed: ID {PreviousId} -> {NewId}, Username '{PreviousUsername}' -> '{NewUsername}'",
                        previousSteamId, currentSteamId, previousUsername ?? "null", currentUsername ?? "null");
                    ProfileChanged?.Invoke(this, new SteamProfileChangedEventArgs(previousSteamId, currentSteamId, previousUsername, currentUsername));
                }

                // Running but no signed-in user -> poll fast to catch the moment one appears
                ApplyPollInterval(newStatus == SteamStatus.Online && currentSteamId == 0);
            }
            catch (Exception ex)
            {
                // Any failure forces Offline and clears the user fields, raising StatusChanged
                // only if the status wasn't already Offline; ProfileChanged is not raised here and
                // the poll interval is left unchanged.
                _logger.LogError(ex, "Error checking Steam status");

                SteamStatus currentStatus;
                lock (_lock)
                {
                    currentStatus = _status;
                }
                if (currentStatus != SteamStatus.Offline)
                {
                    lock (_lock)
                    {
                        _status = SteamStatus.Offline;
                        _currentSteamId = 0;
                        _currentSteamUsername = null;
                    }
                    StatusChanged?.Invoke(this, new SteamStatusChangedEventArgs(currentStatus, SteamStatus.Offline));
                }
            }
            finally
            {
                Interlocked.Exchange(ref _checkInProgress, 0);
            }
        }

        /// <summary>
        /// A non-zero ID can come only from a CustomSteamworksService; with any other
        /// IWorkshopService the ID stays 0, so an online tick counts as "no user" and keeps fast
        /// polling on.
        /// </summary>
        private async Task UpdateSteamInfoAsync()
        {
            try
            {
                ulong steamId = 0;

                // Get Steam ID from Steamworks
                if (_workshopService is CustomSteamworksService customSteamworks)
                {
                    var initialized = customSteamworks.IsInitialized;
                    if (!initialized)
                    {
                        initialized = await customSteamworks.InitializeAsync();
                    }

                    // When initialization fails, the ID is 0 and the retry below runs.
                    steamId = initialized ? customSteamworks.GetCurrentUserSteamID64() : 0UL;

                    // InitializeAsync is called again even if it just ran above; there is one
                    // retry per tick, and later ticks retry again while the ID stays 0.
                    if (steamId == 0)
                    {
                        // Online but no user: re-establish the session and retry once
                        _logger.LogDebug("Steam is online but no Steam ID; re-establishing the session");
                        if (await customSteamworks.InitializeAsync())
                        {
                            steamId = customSteamworks.GetCurrentUserSteamID64();
                        }
                    }
                }

                // The username lookup runs even for ID 0, and its result is stored whatever it is.
                var username = _steamDetectionService.GetSteamUserId(steamId);

                // Both fields are written in one lock so a reader never sees the new ID paired
                // with the old username.
                lock (_lock)
                {
                    _currentSteamUsername = username;
                    _currentSteamId = steamId;
                }

                // Check if profile already exists for this Steam ID
                if (steamId > 0 && !string.IsNullOrEmpty(username))
                {
                    // Runs only when both an ID and a username are known; a failure here is logged
                    // but leaves the already stored ID and username in place.
                    try
                    {
                        // Runs on every online tick with a known user; creating a profile is
                        // attempted only when GetSteamAccountProfileAsync returns null for the
                        // account.
                        var steamAccount = await _steamAccountService.GetOrCreateSteamAccountAsync(steamId, username);

                        // Check if profile exists
                        var profile = await _steamAccountService.GetSteamAccountProfileAsync(steamAccount.Id);
                        // The default profile's relative path is derived from the Steam ID through
                        // ProfilePaths.
                        if (profile == null)
                        {
                            // First time seeing this Steam ID - create profile
                            await _steamAccountService.GetOrCreateSteamAccountProfileAsync(steamAccount.Id, "Welvaren", ProfilePaths.GetDefaultProfileRelative(steamId));
                            _logger.LogInformation("Profile created for Steam ID {SteamId} ({Username})", steamId, username);
                        }

                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Error creating/updating Steam account profile for Steam ID {SteamId}", steamId);
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures before the fields are written leave the previous ID and username in
                // place, so CheckSteamStatus sees no change and raises no ProfileChanged.
                _logger.LogDebug(ex, "Error updating Steam info");
            }
        }

        /// <summary>
        /// The disconnection flag takes precedence over the process check: a running but
        /// disconnected Steam reports Offline, which also clears the current user.
        /// </summary>
        private async Task<SteamStatus> DetermineSteamStatusAsync()
        {
            try
            {
                // If Steam is disconnected, always return Offline
                if (_steamDisconnectionService.IsDisconnected)
                {
                    return SteamStatus.Offline;
                }

                // Check if Steam process is running
                var isRunning = await IsSteamRunningAsync();
                return isRunning ? SteamStatus.Online : SteamStatus.Offline;
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Error determining Steam status");
                return SteamStatus.Offline;
            }
        }

        /// <summary>
        /// Runs the check on the calling thread until its first await and then returns without
        /// waiting for it; errors inside the check are handled by CheckSteamStatus itself.
        /// </summary>
        public void ForceStatusCheck()
        {
            try
            {
                _logger.LogDebug("Forcing immediate Steam status check");
                CheckSteamStatus(null);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error forcing status check");
            }
        }

        /// <summary>
        /// Pausing leaves _fastPolling as it was; resuming resets it to false to match the 2-second
        /// period set here, so a later ApplyPollInterval(true) really switches to fast polling.
        /// </summary>
        private void OnDisconnectionStateChanged(object? sender, SteamDisconnectionStateChangedEventArgs e)
        {
            try
            {
                if (e.IsDisconnected)
                {
                    _logger.LogDebug("Pausing Steam status monitoring during disconnection");
                    // While disconnected, DetermineSteamStatusAsync would only report Offline, so
                    // ticks are stopped entirely.
                    _statusCheckTimer.Change(Timeout.Infinite, Timeout.Infinite);

                    SteamStatus previousStatus;
                    lock (_lock)
                    {
                        previousStatus = _status;
                        _status = SteamStatus.Offline;
                    }
                    if (previousStatus != SteamStatus.Offline)
                    {
                        StatusChanged?.Invoke(this, new SteamStatusChangedEventArgs(previousStatus, SteamStatus.Offline));
                    }
                }
                else
                {
                    _logger.LogDebug("Resuming Steam status monitoring after reconnection");
                    _fastPolling = false;
                    // The zero due time makes the timer tick at once, in addition to the forced
                    // check queued below.
                    _statusCheckTimer.Change(TimeSpan.Zero, TimeSpan.FromSeconds(2));

                    // Force immediate status check after reconnection
                    Task.Run(ForceStatusCheck);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error handling disconnection state change");
            }
        }

        /// <summary>
        /// Unsubscribes before disposing the timer so a later reconnection event cannot try to
        /// restart it; a second call does nothing. ApplyPollInterval tolerates a disposed timer by
        /// catching ObjectDisposedException.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
                return;

            _logger.LogInformation("Disposing SteamStatusService");

            if (_steamDisconnectionService != null)
            {
                _steamDisconnectionService.DisconnectionStateChanged -= OnDisconnectionStateChanged;
            }

            _statusCheckTimer?.Dispose();
            _disposed = true;
        }
    }

    /// <summary>
    /// Raised only when the two statuses differ, including the forced drop to Offline after a
    /// failed check.
    /// </summary>
    public class SteamStatusChangedEventArgs : EventArgs
    {
        public SteamStatus PreviousStatus { get; }
        public SteamStatus NewStatus { get; }

        public SteamStatusChangedEventArgs(SteamStatus previousStatus, SteamStatus newStatus)
        {
            PreviousStatus = previousStatus;
            NewStatus = newStatus;
        }
    }

    /// <summary>
    /// Raised when the ID or username differs from the start of the tick; ID 0 and a null username
    /// mean no signed-in user.
    /// </summary>
    public class SteamProfileChangedEventArgs : EventArgs
    {
        public ulong PreviousSteamId { get; }
        public ulong NewSteamId { get; }
        public string? PreviousUsername { get; }
        public string? NewUsername { get; }

        public SteamProfileChangedEventArgs(ulong previousSteamId, ulong newSteamId, string? previousUsername, string? newUsername)
        {
            PreviousSteamId = previousSteamId;
            NewSteamId = newSteamId;
            PreviousUsername = previousUsername;
            NewUsername = newUsername;
        }
    }

    /// <summary>
    /// On unlock, Reason holds the reason that was lifted rather than an empty string.
    /// </summary>
    public class DownloadLockChangedEventArgs : EventArgs
    {
        public bool IsLocked { get; }
        public string Reason { get; }

        public DownloadLockChangedEventArgs(bool isLocked, string reason)
        {
            IsLocked = isLocked;
            Reason = reason;
        }
    }
}
