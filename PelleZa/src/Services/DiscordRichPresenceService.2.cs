using DiscordRPC;
using DiscordRPC.Message;
using Microsoft.Extensions.Logging;

namespace PelleZa.Services;

/// <summary>
/// Service that handles Discord Rich Presence integration using discord-rpc-csharp library
/// </summary>
public class DiscordRichPresenceService : IDisposable
{
    /// <summary>
    /// Wraps a DiscordRpcClient; every public member checks _isInitialized, _client and _disposed
    /// first, so calls before InitializeAsync or after Dispose do nothing.
    /// </summary>
    private readonly ILogger<DiscordRichPresenceService> _logger;
    private DiscordRpcClient? _client;
    private bool _isInitialized;
    private bool _disposed;
    /// <summary>
    /// Set only by the client's OnReady and OnConnectionFailed handlers, which run from within
    /// Invoke, so it stays false until Invoke is called periodically.
    /// </summary>
    private bool _isConnected = false;
    
    // Application ID from Discord Developer Portal
    private const string ApplicationId = "YOUR_DISCORD_APPLICATION_ID";

    /// <summary>
    /// Kept so RefreshPresenceAsync can resend the same presence, including its original Start
    /// timestamp; null after presence is disabled, which makes refresh a no-op.
    /// </summary>
    private RichPresence? _lastPresence;

    public DiscordRichPresenceService(ILogger<DiscordRichPresenceService> logger)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Initializes the Discord RPC client
    /// </summary>
    public async Task InitializeAsync()
    {
        // Runs at most once; a failed attempt leaves _isInitialized false, so a later call builds
        // a new client.
        if (_isInitialized || _disposed)
        {
            return;
        }

        try
        {
            _client = new DiscordRpcClient(ApplicationId);

            // Set up event handlers
            _client.OnReady += (sender, e) =>
            {
                _isConnected = true;
                _logger.LogInformation("Discord Rich Presence connected successfully");
            };

            _client.OnError += (sender, e) =>
            {
                _logger.LogWarning("Discord Rich Presence error: {Message}", e.Message);
            };

            _client.OnConnectionFailed += (sender, e) =>
            {
                _isConnected = false;
                _logger.LogWarning("Discord Rich Presence connection failed");
            };

            // _isInitialized is set only after Initialize returns, so an exception here leaves the
            // service inactive and every other method returns early.
            _client.Initialize();
            _isInitialized = true;

            _logger.LogInformation("Discord Rich Presence initialized");
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to initialize Discord Rich Presence (Discord may not be running)");
        }

        // The work is synchronous; this only satisfies the async signature.
        await Task.CompletedTask;
    }

    /// <summary>
    /// Updates the Discord Rich Presence with server information
    /// </summary>
    /// <param name="serverName">Name of the server</param>
    /// <param name="ipPort">IP:Port of the server</param>
    /// <param name="modCount">Number of mods on the server</param>
    /// <param name="playerCount">Current player count</param>
    /// <param name="isPlaying">Whether the user is currently playing</param>
    /// <param name="enableDiscordPresence">Whether Discord Rich Presence is enabled</param>
    /// <param name="showPlaying">Whether to show playing status</param>
    /// <param name="showServer">Whether to show server information</param>
    public async Task UpdatePresenceAsync(string serverName, string ipPort, int modCount, int playerCount, bool isPlaying, bool enableDiscordPresence = true, bool showPlaying = true, bool showServer = true)
    {
        // Nothing is sent while the client is missing or disposed, so callers need no guard of
        // their own.
        if (!_isInitialized || _client == null || _disposed)
        {
            return;
        }

        // If Discord Rich Presence is disabled, clear the presence
        if (!enableDiscordPresence)
        {
            // Clearing on the client alone is not enough: _lastPresence is also dropped so a later
            // refresh cannot bring the old presence back.
            await ClearPresenceAsync();
            _lastPresence = null;
            return;
        }

        try
        {
            RichPresence presence;
            
            // Both flags must hold for the server view; otherwise the generic browsing presence is
            // shown, so showServer has no effect when not playing.
            if (isPlaying && showPlaying)
            {
                // Show server information when playing
                var details = showPlaying ? $"Playing on {serverName}" : "In PelleZa";
                // With showServer off the server details are hidden, giving e.g. "Playing on X"
                // with "Browsing servers".
                var state = showServer ? $"{ipPort} | {modCount} mods | {playerCount} players" : "Browsing servers";
                
                presence = new RichPresence()
                {
                    Details = details,
                    State = state,
                    Timestamps = new Timestamps()
                    {
                        Start = DateTime.UtcNow
                    },
                    Assets = new Assets()
                    {
                        LargeImageKey = "welvaren_logo",
                        LargeImageText = serverName,
                        SmallImageKey = "dayz_icon",
                        SmallImageText = "DayZ"
                    }
                };
            }
            else
            {
                // Show general presence when not playing
                presence = new RichPresence()
                {
                    Details = "In PelleZa",
                    State = "Browsing servers",
                    Assets = new Assets()
                    {
                        LargeImageKey = "welvaren_logo",
                        LargeImageText = "PelleZa",
                        SmallImageKey = "welvaren_icon",
                        SmallImageText = "PelleZa"
                    }
                };
            }

            // Stored before SetPresence, so a failed send can still be resent by
            // RefreshPresenceAsync.
            _lastPresence = presence;
            _client.SetPresence(presence);

            _logger.LogDebug("Discord Rich Presence updated: {ServerName}", serverName);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to update Discord Rich Presence");
        }

        await Task.CompletedTask;
    }

    /// <summary>
    /// Refreshes the Discord Rich Presence with the last known presence
    /// </summary>
    public async Task RefreshPresenceAsync()
    {
        // Does nothing until UpdatePresenceAsync has stored a presence.
        if (!_isInitialized || _client == null || _disposed || _lastPresence == null)
        {
            return;
        }

        try
        {
            _client.SetPresence(_lastPresence);
            _logger.LogDebug("Discord Rich Presence refreshed");
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to refresh Discord Rich Presence");
        }

        await Task.CompletedTask;
    }

    /// <summary>
    /// Clears the Discord Rich Presence
    /// </summary>
    public async Task ClearPresenceAsync()
    {
        if (!_isInitialized || _client == null || _disposed)
        {
            return;
        }

        try
        {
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
    /// Dispatches and processes Discord RPC messages. Must be called periodically for events to fire.
    /// </summary>
    public void Invoke()
    {
        // Callers must call this on a timer; the connection events that update IsConnected are
        // raised only here.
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
    /// Gets whether Discord Rich Presence is currently connected
    /// </summary>
    public bool IsConnected => _isConnected && _isInitialized && _client != null && !_disposed;

    /// <summary>
    /// Disposes the Discord RPC client
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        try
        {
            if (_client != null)
            {
                // Presence is cleared before disposing so the profile does not keep showing the
                // launcher after exit.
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
            _logger.LogInformation("Discord Rich Presence disposed");
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Error disposing Discord Rich Presence");
        }

        // Set outside the try so a failed dispose is still never retried.
        _disposed = true;
    }
}
