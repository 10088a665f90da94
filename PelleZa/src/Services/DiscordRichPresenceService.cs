/*
 * Shows the launcher's activity as Discord presence through a DiscordRpcClient. InitializeAsync
 * must run first; every other call does nothing until then, and again after Dispose. Each update
 * builds a presence from localized strings and caches it in _lastPresence. It is sent at once when
 * connected, otherwise the OnReady handler sends it later. StartPlayingSession stores the server
 * details, so UpdatePlayingPlayersThrottledAsync can rebuild the presence with a new player count,
 * at most once per minute. The async methods do their work synchronously and return an
 * already-completed task.
 */
using DiscordRPC;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using System;
using System.Threading.Tasks;
using PelleZa.Services.Localization;

namespace PelleZa.Services;

/// <summary>
/// Service for managing Discord Rich Presence
/// </summary>
public class DiscordRichPresenceService : IDisposable
{
    private readonly ILogger<DiscordRichPresenceService> _logger;
    /// <summary>
    /// Null until InitializeAsync creates it, and set back to null by Dispose.
    /// </summary>
    private DiscordRpcClient? _client;
    private bool _isInitialized = false;
    private bool _disposed = false;
    /// <summary>
    /// Set by OnReady and cleared by OnConnectionFailed. It decides whether an update is sent now
    /// or queued.
    /// </summary>
    private bool _isConnected = false;
    /// <summary>
    /// Optional; when null, Localize returns the English fallback text.
    /// </summary>
    private readonly ILocalizationService? _localizationService;

    // Discord Application ID for DayZ Launcher, from the configuration key Discord:ApplicationId
    private readonly string _applicationId;

    // Cache last presence so we can restore after connect/reconnect
    private RichPresence? _lastPresence;
    /// <summary>
    /// The minimum gap between throttled player-count updates, measured from _lastUpdateUtc.
    /// </summary>
    private static readonly TimeSpan MinPresenceUpdateInterval = TimeSpan.FromMinutes(1);

    // Gameplay presence state (throttled player count updates)
    private RichPresence? _pendingPresence; // stored while not connected yet
    /// <summary>
    /// Compared with the incoming count so that an unchanged count never causes an update.
    /// </summary>
    private int? _lastPlayerCount;
    private bool _isPlayingSession;
    /// <summary>
    /// Throttled updates are accepted only for this server id, which StartPlayingSession sets.
    /// </summary>
    private int? _activeServerId;
    /// <summary>
    /// MinValue makes the first throttled update pass the interval check.
    /// </summary>
    private DateTime _lastUpdateUtc = DateTime.MinValue;
    private string _activeServerName = string.Empty;
    private string _activeServerIpPort = string.Empty;
    /// <summary>
    /// These three flags copy the caller's display choices at StartPlayingSession, so throttled
    /// updates keep the same settings.
    /// </summary>
    private bool _sessionEnablePresence = true;
    private bool _sessionShowPlaying = true;
    private bool _sessionShowServer = true;
    private int _sessionModCount;
    private DateTime? _playStartUtc;
    private string? _playStartIpPort;
    private readonly object _presenceLock = new object();

    /// <summary>
    /// A null logger throws here; a null localization service is allowed.
    /// </summary>
    public DiscordRichPresenceService(ILogger<DiscordRichPresenceService> logger, ILocalizationService? localizationService = null, IConfiguration? configuration = null)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _localizationService = localizationService;
        _applicationId = (configuration?.GetSection("Discord")["ApplicationId"] ?? "").Trim();
    }

    /// <summary>
    /// Initialize Discord Rich Presence
    /// </summary>
    public async Task InitializeAsync()
    {
        // Repeat calls are ignored, and a disposed instance is never initialized again.
        if (_isInitialized || _disposed)
            return;

        try
        {
            _client = new DiscordRpcClient(_applicationId);

            // Once connected, re-sends the cached _lastPresence, so an update made before the
            // connection existed still shows up.
            _client.OnReady += (sender, e) =>
            {
                lock (_presenceLock)
                {
                    _isConnected = true;
                    _logger.LogDebug("Discord Rich Presence connected successfully");

                    // Apply last known presence after connection is ready
                    try
                    {
                        if (_lastPresence != null)
                        {
                            _client.SetPresence(_lastPresence);
                            _pendingPresence = null;
                            _logger.LogDebug("Discord Rich Presence applied after connection ready");
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "Failed to apply Discord Rich Presence on ready");
                    }
                }
            };

            // Errors are only logged and do not change _isConnected.
            _client.OnError += (sender, e) =>
            {
                _logger.LogWarning("Discord Rich Presence error: {Message}", e.Message);
            };

            // Clearing the flag makes later updates queue until OnReady fires again.
            _client.OnConnectionFailed += (sender, e) =>
            {
                _isConnected = false;
                _logger.LogWarning("Discord Rich Presence connection failed");
            };

            // _isInitialized is set only if Initialize returns normally. If it throws, every other
            // method keeps returning early.
            _client.Initialize();
            _isInitialized = true;
            _logger.LogDebug("Discord Rich Presence initialized");
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to initialize Discord Rich Presence (Discord may not be running)");
            // Don't throw - Discord presence is optional
        }

        await Task.CompletedTask;
    }

    /// <summary>
    /// Update presence to show what game the user is playing
    /// </summary>
    public async Task UpdatePresenceAsync(
        string serverName,
        string ipPort,
        int modCount,
        int playerCount,
        bool isPlaying,
        bool enableDiscordPresence = true,
        bool showPlaying = true,
        bool showServer = true)
    {
        // Before initialization or after disposal, updates are dropped without being cached.
        if (!_isInitialized || _client == null || _disposed)
            return;

        // If disabled, clear presence (explicit clear)
        if (!enableDiscordPresence)
        {
            // Clearing the cache as well means a later RefreshPresenceAsync or OnReady has nothing
            // to restore.
            await ClearPresenceAsync();
            _lastPresence = null;
            return;
        }

        try
        {
            RichPresence presence;

            // While playing, Details shows the server name, or generic text when showPlaying is
            // false. State shows address and counts, or "Browsing servers" when showServer is
            // false.
            if (isPlaying)
            {
                var details = showPlaying
                    ? string.Format(Localize("DiscordRichPresence_PlayingOn", "Playing on {0}"), (object)serverName)
                    : Localize("DiscordRichPresence_InApp", "In PelleZa");
                var playerInfo = showServer
                    ? FormatServerDetails(ipPort, playerCount, modCount)
                    : Localize("DiscordRichPresence_BrowsingServers", "Browsing servers");
                _sessionModCount = modCount;
                // The start timestamp is kept across playing updates on the same server, including
                // throttled player-count updates, until the session ends or a non-playing presence
                // is built.
                _playStartUtc = ipPort == _playStartIpPort ? _playStartUtc : null;
                _playStartIpPort = ipPort;
                presence = new RichPresence
                {
                    Details = details,
                    State = playerInfo,
                    Timestamps = new Timestamps
                    {
                        Start = _playStartUtc ??= DateTime.UtcNow
                    },
                    Assets = new Assets
                    {
                        LargeImageKey = "welvaren_logo", // This will use the Welvaren application icon
                        LargeImageText = serverName ?? Localize("App_Title", "PelleZa"),
                        SmallImageKey = "dayz_icon", // DayZ-specific icon from Discord assets
                        SmallImageText = Localize("DiscordRichPresence_SmallImageText_DayZ", "DayZ")
                    }
                };
            }
            else
            {
                _playStartUtc = null;
                presence = new RichPresence
                {
                    Details = Localize("DiscordRichPresence_InApp", "In PelleZa"),
                    State = Localize("DiscordRichPresence_BrowsingServers", "Browsing servers"),
                    Assets = new Assets
                    {
                        LargeImageKey = "welvaren_logo", // This will use the Welvaren application icon
                        LargeImageText = Localize("App_Title", "PelleZa"),
                        SmallImageKey = "welvaren_icon", // PelleZa-specific icon from Discord assets
                        SmallImageText = Localize("App_Title", "PelleZa")
                    }
                };
            }

            // Cache last presence for restoring after connect/reconnect (single source of truth)
            lock (_presenceLock)
            {
                _lastPresence = presence;
                // Time and count are recorded on every successful build, so the throttle also counts
                // updates made by callers other than the throttled path.
                _lastUpdateUtc = DateTime.UtcNow;
                _lastPlayerCount = playerCount;

                // When not connected, the presence is kept so the OnReady handler can send it.
                if (_isConnected)
                {
                    _client.SetPresence(presence);
                    _pendingPresence = null;
                    _logger.LogDebug("Discord Rich Presence updated: {ServerName}", serverName);
                }
                else
                {
                    // If the pipe isn't connected yet, store it and apply on OnReady
                    _pendingPresence = presence;
                    _logger.LogDebug("Discord Rich Presence queued (not connected yet): {ServerName}", serverName);
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to update Discord Rich Presence");
        }

        await Task.CompletedTask;
    }

    /// <summary>
    /// Starts a playing session. While active, player count updates are throttled.
    /// </summary>
    public void StartPlayingSession(int serverId, string serverName, string ipPort, bool enablePresence, bool showPlaying, bool showServer)
    {
        // Only records the session; nothing is sent until the next update. Null names are stored
        // as empty strings.
        _activeServerId = serverId;
        _activeServerName = serverName ?? string.Empty;
        _activeServerIpPort = ipPort ?? string.Empty;
        _isPlayingSession = true;
        _sessionEnablePresence = enablePresence;
        _sessionShowPlaying = showPlaying;
        _sessionShowServer = showServer;
    }

    /// <summary>
    /// Ends the playing session and resets throttling state.
    /// </summary>
    public void EndPlayingSession()
    {
        // The show flags and _lastUpdateUtc stay as they are, so the next update still respects
        // the last one's time.
        _isPlayingSession = false;
        _activeServerId = null;
        _activeServerName = string.Empty;
        _activeServerIpPort = string.Empty;
        _lastPlayerCount = null;
        _playStartUtc = null;
        _sessionModCount = 0;
    }

    /// <summary>
    /// Updates Discord presence (player count) at most once per minute while playing.
    /// </summary>
    public async Task UpdatePlayingPlayersThrottledAsync(int serverId, int playerCount)
    {
        // Checks run in a fixed order: service state, matching session and server, display flags,
        // unchanged count, then the interval.
        if (!_isInitialized || _client == null || _disposed)
            return;

        if (!_isPlayingSession || !_activeServerId.HasValue || _activeServerId.Value != serverId)
            return;

        // If presence or server details are disabled, do nothing
        if (!_sessionEnablePresence || !_sessionShowServer)
            return;

        var now = DateTime.UtcNow;

        // No-op if count hasn't changed
        if (_lastPlayerCount.HasValue && _lastPlayerCount.Value == playerCount)
            return;

        // Throttle: at most one update per minute
        if (now - _lastUpdateUtc < MinPresenceUpdateInterval)
            return;

        // Passes the mod count from the last playing update, so a three-value server format keeps it.
        await UpdatePresenceAsync(
            serverName: _activeServerName,
            ipPort: _activeServerIpPort,
            modCount: _sessionModCount,
            playerCount: playerCount,
            isPlaying: true,
            enableDiscordPresence: _sessionEnablePresence,
            showPlaying: _sessionShowPlaying,
            showServer: _sessionShowServer);
    }

    /// <summary>
    /// Re-applies the last known presence (useful when toggle is turned back on).
    /// If not connected yet, it will be queued and applied on OnReady.
    /// </summary>
    public async Task RefreshPresenceAsync()
    {
        if (!_isInitialized || _client == null || _disposed)
            return;

        // Nothing to restore after a clear with reset, or before the first update.
        if (_lastPresence == null)
            return;

        try
        {
            // Sends the cached presence as is, including its original start time.
            if (_isConnected)
            {
                _client.SetPresence(_lastPresence);
                _pendingPresence = null;
                _logger.LogDebug("Discord Rich Presence refreshed");
            }
            else
            {
                _pendingPresence = _lastPresence;
                _logger.LogDebug("Discord Rich Presence refresh queued (not connected yet)");
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to refresh Discord Rich Presence");
        }

        await Task.CompletedTask;
    }

    /// <summary>
    /// True if there is a last known presence and it will be restored on connect/reconnect.
    /// </summary>
    public bool IsPresenceReadyForRefresh => _lastPresence != null;

    /// <summary>
    /// Clear Discord Rich Presence
    /// </summary>
    public async Task ClearPresenceAsync()
    {
        if (!_isInitialized || _client == null || _disposed)
            return;

        try
        {
            // _lastPresence is kept, so RefreshPresenceAsync can bring the same presence back.
            _client.ClearPresence();
            _logger.LogDebug("Discord Rich Presence cleared");
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to clear Discord Rich Presence");
        }

        await Task.CompletedTask;
    }

    /// <summary>
    /// Clear Discord Rich Presence and reset internal/session state (throttling + pending).
    /// Intended for explicit calls (e.g. user disables Discord status while using the app).
    /// </summary>
    public async Task ClearPresenceAndResetAsync()
    {
        // Clears the cached presence as well as Discord's copy, so nothing is restored on
        // reconnect.
        await ClearPresenceAsync();

        _lastPresence = null;
        _pendingPresence = null;

        _lastPlayerCount = null;
        // Resetting the time lets the next throttled update through without waiting a minute.
        _lastUpdateUtc = DateTime.MinValue;
        // Intentionally do NOT end local app session state (playing state).
        // This method is meant to only reset Discord-side state.
    }

    /// <summary>
    /// Invoke Discord RPC callbacks (should be called regularly)
    /// </summary>
    public void Invoke()
    {
        // Does nothing before initialization or after disposal, and any exception from the client
        // is logged, not thrown.
        if (_isInitialized && _client != null && !_disposed)
        {
            try
            {
                _client.Invoke();
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to invoke Discord RPC callbacks");
            }
        }
    }

    /// <summary>
    /// Check if Discord is connected
    /// </summary>
    public bool IsConnected => _isConnected && _isInitialized && _client != null && !_disposed;

    /// <summary>
    /// Clears the shown presence first, so it does not outlive the launcher.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
            return;

        try
        {
            if (_client != null)
            {
                try
                {
                    _client.ClearPresence();
                }
                finally
                {
                    _client.Dispose();
                    _client = null;
                }
            }
            _isInitialized = false;
            _logger.LogDebug("Discord Rich Presence disposed");
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Error disposing Discord Rich Presence");
        }

        // Set even when cleanup threw, so every method does nothing from here on.
        _disposed = true;
    }

    /// <summary>
    /// Localize a string, with fallback if localization fails
    /// </summary>
    private string Localize(string key, string fallback = "")
    {
        // Without a service, the English fallback is used directly.
        if (_localizationService == null)
            return fallback;

        var result = _localizationService.GetString(key);
        // A blank result, or the key echoed back, counts as missing. For example,
        // GetString("App_Title") returning "App_Title" gives "PelleZa".
        return string.IsNullOrWhiteSpace(result) || result == key ? fallback : result;
    }

    /// <summary>
    /// Format server details string, handling both new format ({1} as player count) and legacy format ({1} as mod count, {2} as player count)
    /// </summary>
    private string FormatServerDetails(string ipPort, int playerCount, int modCount)
    {
        // Translations may use either two or three placeholders, so formatting is tried with the
        // two-value layout first.
        var format = Localize("DiscordRichPresence_ServerDetails", "{0} | {1} players");

        // Try new format with {1} as player count
        try
        {
            // A format that refers to {2} throws FormatException with only two arguments, which
            // moves on to the three-value layout.
            return string.Format(format, ipPort, playerCount);
        }
        catch (FormatException)
        {
            // Fallback to legacy format with mod count and player count
            try
            {
                // With "{0} | {1} mods | {2} players", this gives "host:port | 12 mods | 40
                // players" for 12 mods and 40 players.
                return string.Format(format, ipPort, modCount, playerCount);
            }
            catch
            {
                // Last resort: build manually
                return $"{ipPort} | {playerCount} players";
            }
        }
    }
}
