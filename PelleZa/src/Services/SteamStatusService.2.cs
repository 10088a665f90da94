using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using PelleZa.Data.Entities;
using PelleZa.Services.Contracts;

namespace PelleZa.Services
{
    /// <summary>
    /// Polls Steam every 2 seconds and tracks status and the signed-in ID and username. It creates
    /// a local profile for newly seen accounts and holds a separate download lock flag. Polling
    /// pauses while SteamDisconnectionService is in disconnected mode.
    /// </summary>
    public class SteamStatusService : IDisposable
    {
        private readonly ILogger<SteamStatusService> _logger;
        private readonly object _lock = new(); // Lock for thread safety
        private int _checkInProgress;
        private readonly IWorkshopService _workshopService;
        private readonly SteamDetectionService _steamDetectionService;
        private readonly SteamAccountService _steamAccountService;
        private readonly SteamDisconnectionService _steamDisconnectionService;
        private readonly Timer _statusCheckTimer;
        private bool _disposed;
        private bool _downloadsLocked;
        private string _lockReason = string.Empty;
        private SteamStatus _status;
        private ulong _currentSteamId;
        private string? _currentSteamUsername;

        /// <summary>
        /// Gets the current Steam status
        /// </summary>
        public SteamStatus Status
        {
            get { lock (_lock) { return _status; } }
            private set { lock (_lock) { _status = value; } }
        }

        /// <summary>
        /// Gets the current Steam ID (0 if offline/not detected)
        /// </summary>
        public ulong CurrentSteamId
        {
            get { lock (_lock) { return _currentSteamId; } }
            private set { lock (_lock) { _currentSteamId = value; } }
        }

        /// <summary>
        /// Gets the current Steam username (null if offline/not detected)
        /// </summary>
        public string? CurrentSteamUsername
        {
            get { lock (_lock) { return _currentSteamUsername; } }
            private set { lock (_lock) { _currentSteamUsername = value; } }
        }

        /// <summary>
        /// Gets whether downloads are locked
        /// </summary>
        public bool DownloadsLocked => _downloadsLocked;

        /// <summary>
        /// Gets the reason why downloads are locked
        /// </summary>
        public string LockReason => _lockReason;

        /// <summary>
        /// Event raised when Steam status changes
        /// </summary>
        public event EventHandler<SteamStatusChangedEventArgs>? StatusChanged;

        /// <summary>
        /// Event raised when download lock status changes
        /// </summary>
        public event EventHandler<DownloadLockChangedEventArgs>? DownloadLockChanged;

        /// <summary>
        /// Event raised when Steam profile changes (different Steam ID or username)
        /// </summary>
        public event EventHandler<SteamProfileChangedEventArgs>? ProfileChanged;

        /// <summary>
        /// Initializes a new instance of the SteamStatusService class
        /// </summary>
        /// <param name="logger">Logger instance</param>
        /// <param name="workshopService">Workshop service for Steam status detection</param>
        /// <param name="steamDetectionService">Steam detection service for username detection</param>
        /// <param name="steamAccountService">Steam account service for profile management</param>
        /// <param name="steamDisconnectionService">Steam disconnection service for Steam API operations</param>
        public SteamStatusService(ILogger<SteamStatusService> logger, 
            IWorkshopService workshopService, 
            SteamDetectionService steamDetectionService,
            SteamAccountService steamAccountService,
            SteamDisconnectionService steamDisconnectionService)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _workshopService = workshopService ?? throw new ArgumentNullException(nameof(workshopService));
            _steamDetectionService = steamDetectionService ?? throw new ArgumentNullException(nameof(steamDetectionService));
            _steamAccountService = steamAccountService ?? throw new ArgumentNullException(nameof(steamAccountService));
            _steamDisconnectionService = steamDisconnectionService ?? throw new ArgumentNullException(nameof(steamDisconnectionService));
            
            _logger.LogDebug("SteamStatusService constructor called - starting timer");

            // Subscribe to disconnection state changes
            _steamDisconnectionService.DisconnectionStateChanged += OnDisconnectionStateChanged;

            // Start checking status every 2 seconds
            _statusCheckTimer = new Timer(CheckSteamStatus, null, TimeSpan.Zero, TimeSpan.FromSeconds(2));
        }

        /// <summary>
        /// Locks downloads
        /// </summary>
        /// <param name="reason">Reason for locking downloads</param>
        public void LockDownloads(string reason)
        {
            // Locking is a no-op when already locked, so the first reason is kept until unlocked.
            // The flag and reason are updated without _lock.
            if (_downloadsLocked)
                return;

            _downloadsLocked = true;
            _lockReason = reason;
            
            _logger.LogInformation("Downloads locked: {Reason}", reason);
            
            DownloadLockChanged?.Invoke(this, new DownloadLockChangedEventArgs(true, reason));
        }

        /// <summary>
        /// Unlocks downloads
        /// </summary>
        public void UnlockDownloads()
        {
            if (!_downloadsLocked)
                return;

            // The lifted reason is passed with the unlock event so handlers know which lock ended.
            var previousReason = _lockReason;
            _downloadsLocked = false;
            _lockReason = string.Empty;
            
            _logger.LogInformation("Downloads unlocked (was: {PreviousReason})", previousReason);
            
            DownloadLockChanged?.Invoke(this, new DownloadLockChangedEventArgs(false, previousReason));
        }

        /// <summary>
        /// Checks if Steam operations can be performed
        /// </summary>
        /// <param name="reason">Output parameter for reason if operations cannot be performed</param>
        /// <returns>True if Steam operations can be performed; otherwise, false.</returns>
        public bool CanPerformSteamOperations(out string reason)
        {
            // Not being Online is reported before a download lock, so only the first blocking
            // reason is returned.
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
        /// Gets the path to Steam executable using registry detection
        /// </summary>
        /// <returns>Path to Steam executable, or null if not found</returns>
        private static string? GetSteamExe()
        {
            try
            {
                using var steamKey = Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam");
                
                // Try to get SteamExe first
                var steamExe = steamKey?.GetValue("SteamExe") as string;
                // An explicit SteamExe value is preferred. Otherwise steam.exe is joined onto
                // SteamPath. If neither exists, the result is null.
                if (steamExe == null)
                {
                    // Fallback: construct SteamExe from SteamPath
                var steamPath = steamKey?.GetValue("SteamPath") as string;
                    steamExe = steamPath != null ? Path.Combine(steamPath, "steam.exe") : null;
                }
                
                return steamExe;
            }
            catch (Exception)
            {
                // Silent fail - no logging in helper method
                return null;
            }
        }

        /// <summary>
        /// Attempts to start Steam client using registry detection
        /// </summary>
        /// <returns>True if Steam was started successfully; otherwise, false.</returns>
        public async Task<bool> TryStartSteamAsync()
        {
            try
            {
                _logger.LogInformation("Attempting to start Steam...");
                
                var steamExe = GetSteamExe();
                
                // The registry path is used only if the file exists. If Process.Start returns
                // null, the common install paths are tried next.
                if (!string.IsNullOrEmpty(steamExe) && File.Exists(steamExe))
                {
                    var startInfo = new ProcessStartInfo
                    {
                        FileName = steamExe,
                        UseShellExecute = true
                    };
                    
                    using var process = Process.Start(startInfo);
                    if (process != null)
                    {
                        _logger.LogInformation("Steam started from registry path: {Path}", steamExe);
                        return await WaitForSteamUpTo(TimeSpan.FromSeconds(20));
                    }
                }
                
                // Fallback: try common installation paths
                var commonPaths = new[]
                {
                    @"C:\Program Files (x86)\Steam\steam.exe",
                    @"C:\Program Files\Steam\steam.exe",
                    @"C:\Steam\steam.exe"
                };
                
                foreach (var path in commonPaths)
                {
                    if (File.Exists(path))
                    {
                        var startInfo = new ProcessStartInfo
                        {
                            FileName = path,
                            UseShellExecute = true
                        };
                        
                        using var process = Process.Start(startInfo);
                        if (process != null)
                        {
                            _logger.LogInformation("Steam started from: {Path}", path);
                            return await WaitForSteamUpTo(TimeSpan.FromSeconds(20));
                        }
                    }
                }
                
                // Last resort: try protocol
                var protocolStartInfo = new ProcessStartInfo
                {
                    FileName = "steam://",
                    UseShellExecute = true
                };
                
                // A URI is not an executable file, so this relies on UseShellExecute to hand it to
                // the registered protocol handler. Start may return null even when the request was
                // sent, and that case returns false.
                using var protocolProcess = Process.Start(protocolStartInfo);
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
        /// Waits for Steam to start up within the specified timeout
        /// </summary>
        private async Task<bool> WaitForSteamUpTo(TimeSpan timeout)
        {
            var sw = Stopwatch.StartNew();
            
            // The loop waits 500 ms before each probe, so the first check comes half a second
            // after launch. A 20 second timeout allows at most 40 probes.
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
        /// Checks if Steam is currently running
        /// </summary>
        /// <returns>True if Steam is running; otherwise, false.</returns>
        private async Task<bool> IsSteamRunningAsync()
        {
            try
            {
                // Run Steam API call on background thread to avoid UI blocking
                return await Task.Run(() =>
                {
                    var result = SteamworksNative.SteamAPI_IsSteamRunning();
                    return result;
                });
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Error checking if Steam is running");
                return false;
            }
        }

        /// <summary>
        /// Checks Steam status periodically
        /// </summary>
        /// <param name="state">Timer state (unused)</param>
        private async void CheckSteamStatus(object? state)
        {
            // This is async void and runs as a timer callback, so everything is wrapped. An
            // escaping exception would be unobserved and could end the process. A tick that fires
            // while a previous check is still running is skipped.
            if (Interlocked.Exchange(ref _checkInProgress, 1) != 0)
                return;

            try
            {
                _logger.LogDebug("SteamStatusService timer fired - checking Steam status");
                
                SteamStatus previousStatus;
                ulong previousSteamId;
                string? previousUsername;
                // Previous values are captured together under one lock so the comparisons below
                // use a consistent snapshot.
                lock (_lock)
                {
                    previousStatus = _status;
                    previousSteamId = _currentSteamId;
                    previousUsername = _currentSteamUsername;
                }
                
                var newStatus = await DetermineSteamStatusAsync();

                // Try to detect Steam ID and username when Steam is online and detected
                if (newStatus == SteamStatus.Online)
                {
                    await UpdateSteamInfoAsync();
                }
                else
                {
                    // Clearing identity when not Online makes a sign-out show up as a profile
                    // change below.
                    lock (_lock)
                    {
                        _currentSteamId = 0;
                        _currentSteamUsername = null;
                    }
                }

                if (newStatus != previousStatus)
                {
                    // Status is stored only on change, so StatusChanged fires once per transition.
                    // It fires on a timer thread, so WPF handlers must marshal to the UI thread
                    // themselves.
                    lock (_lock) { _status = newStatus; }
                    _logger.LogInformation("Steam status changed: {PreviousStatus} -> {NewStatus}", previousStatus, newStatus);
                    StatusChanged?.Invoke(this, new SteamStatusChangedEventArgs(previousStatus, newStatus));
                }

                // Check if Steam profile changed
                ulong currentId;
                string? currentUsername;
                lock (_lock) { currentId = _currentSteamId; currentUsername = _currentSteamUsername; }

                // Any difference in ID or username counts, including going to or from 0/null.
                if (currentId != previousSteamId || currentUsername != previousUsername)
                {
                    _logger.LogInformation("Steam profile changed: ID {PreviousId} -> {NewId}, Username '{PreviousUsername}' -> '{NewUsername}'", 
                        previousSteamId, currentId, previousUsername ?? "null", currentUsername ?? "null");
                    ProfileChanged?.Invoke(this, new SteamProfileChangedEventArgs(previousSteamId, currentId, previousUsername, currentUsername));
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error checking Steam status");
                
                SteamStatus currentStatus;
                lock (_lock) { currentStatus = _status; }

                // When status cannot be determined, the service falls back to Offline. Identity is
                // cleared and the event raised only if the status was not already Offline.
                var newStatus = SteamStatus.Offline;
                
                // Ensure Steam is marked as offline if we can't determine its status
                if (currentStatus != newStatus)
                {
                    lock (_lock)
                    {
                        _status = newStatus;
                        _currentSteamId = 0;
                        _currentSteamUsername = null;
                    }
                    StatusChanged?.Invoke(this, new SteamStatusChangedEventArgs(currentStatus, newStatus));
                }
            }
            finally
            {
                Interlocked.Exchange(ref _checkInProgress, 0);
            }
        }

        /// <summary>
        /// Updates Steam ID and username information
        /// </summary>
        private async Task UpdateSteamInfoAsync()
        {
            try
            {
                ulong steamId = 0;
                
                // Get Steam ID from the Steamworks service
                if (_workshopService is CustomSteamworksService customSteamworks)
                {
                    // Initialization is attempted lazily on each online tick until it succeeds. If
                    // the workshop service is another type or initialization fails, steamId stays
                    // 0 and the username lookup is still made with 0.
                    if (customSteamworks.IsInitialized || await customSteamworks.InitializeAsync())
                    {
                        steamId = customSteamworks.GetCurrentUserSteamID64();
                    }
                }

                // Use the centralized method to get username
                var username = _steamDetectionService.GetSteamUserId(steamId);
                
                // Store the detected values
                lock (_lock)
                {
                    _currentSteamUsername = username;
                    _currentSteamId = steamId;
                }
                
                // If we have a valid Steam ID and username, create/update the profile
                if (steamId > 0 && !string.IsNullOrEmpty(username))
                {
                    try
                    {
                        // Ensure Steam account exists
                        var steamAccount = await _steamAccountService.GetOrCreateSteamAccountAsync(steamId, username);
                        
                        // Check if profile already exists
                        var existingProfile = await _steamAccountService.GetSteamAccountProfileAsync(steamAccount.Id);
                        
                        // A profile is created only when none exists, and an existing one is left
                        // unchanged. Failures are logged here so they never change the reported
                        // status.
                        if (existingProfile == null)
                        {
                            // Create new profile automatically on Steam connection
                            await _steamAccountService.GetOrCreateSteamAccountProfileAsync(steamAccount.Id, "Welvaren", "");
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
                _logger.LogDebug(ex, "Error updating Steam info");
            }
        }

        /// <summary>
        /// Determines the current Steam status
        /// </summary>
        /// <returns>The current Steam status</returns>
        private async Task<SteamStatus> DetermineSteamStatusAsync()
        {
            try
            {
                // Check if we're in disconnection mode
                if (_steamDisconnectionService.IsDisconnected)
                {
                    return SteamStatus.Offline;
                }

                // For persistent connection, check status
                if (_workshopService.IsInitialized)
                {
                    return SteamStatus.Online;
                }

                // If not initialized, check if Steam is running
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
        /// Forces an immediate status check
        /// </summary>
        public void ForceStatusCheck()
        {
            try
            {
                _logger.LogDebug("Forcing immediate Steam status check");
                // CheckSteamStatus is async void, so this returns at its first await. This catch
                // only covers the synchronous start, and it handles its own errors anyway.
                CheckSteamStatus(null);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error forcing status check");
            }
        }

        /// <summary>
        /// Handles changes in Steam disconnection state
        /// </summary>
        private void OnDisconnectionStateChanged(object? sender, SteamDisconnectionStateChangedEventArgs e)
        {
            try
            {
                if (e.IsDisconnected)
                {
                    _logger.LogDebug("Pausing Steam status monitoring during disconnection");
                    // Pause the status check timer during disconnection
                    _statusCheckTimer.Change(-1, -1);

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
                    // Resume the status check timer after reconnection
                    _statusCheckTimer.Change(TimeSpan.Zero, TimeSpan.FromSeconds(2));
                    
                    // Force immediate status check to detect the new connection
                    _ = Task.Run(() => ForceStatusCheck());
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error handling disconnection state change");
            }
        }

        /// <summary>
        /// Disposes resources used by the SteamStatusService
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
                return;

            _logger.LogInformation("Disposing SteamStatusService");

            // Unsubscribe from events
            if (_steamDisconnectionService != null)
            {
                // Unsubscribing first stops a later reconnection event from restarting a timer
                // that is about to be disposed.
                _steamDisconnectionService.DisconnectionStateChanged -= OnDisconnectionStateChanged;
            }

            _statusCheckTimer?.Dispose();
            _disposed = true;
        }
    }

    /// <summary>
    /// Event args for Steam status changes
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
    /// Event args for download lock changes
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

    /// <summary>
    /// Event args for profile changes (Steam ID or username)
    /// </summary>
    public class SteamProfileChangedEventArgs : EventArgs
    {
        public ulong PreviousSteamId { get; }
        public ulong NewSteamId { get; }
        public string? PreviousUsername { get; }
        public string? NewUsername { get; }

        public SteamProfileChangedEventArgs(ulong previousSteamId, ulong newSteamId, 
            string? previousUsername, string? newUsername)
        {
            PreviousSteamId = previousSteamId;
            NewSteamId = newSteamId;
            PreviousUsername = previousUsername;
            NewUsername = newUsername;
        }
    }
}
