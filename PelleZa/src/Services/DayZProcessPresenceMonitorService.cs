/*
 * Polls every 15 seconds for a running DayZ_x64.exe, reads its command line for a -connect target,
 * and drives Discord presence through a small state machine so the presence service is only called
 * when the state or server changes. Start launches a background loop. Each tick reads per-account
 * settings, detects the process and its connection, looks up the server name and player count in
 * the local database, then updates or clears presence. If the WMI command-line query ever throws,
 * detection switches for good to a process-name lookup, which can only tell running from not
 * running. Dispose cancels the loop and releases the timer, token source and lock.
 */
using System.Management;
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using PelleZa.Data;

namespace PelleZa.Services;

public sealed class DayZProcessPresenceMonitorService : IDisposable
{
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(15);
    private static readonly Regex ConnectRegex = new(@"-connect(?:=|\s+)(?<target>[^ \t\r\n""]+)", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private readonly ILogger<DayZProcessPresenceMonitorService> _logger;
    private readonly DiscordRichPresenceService _discord;
    private readonly SettingsService _settingsService;
    private readonly IDbContextFactory<WelvarenDbContext> _contextFactory;
    private readonly SteamAccountService _steamAccountService;
    private readonly CustomSteamworksService _steamworksService;
    /// <summary>
    /// Taken with a zero timeout at each tick, so a tick that finds it held is skipped rather than
    /// queued.
    /// </summary>
    private readonly SemaphoreSlim _tickLock = new(1, 1);
    private readonly CancellationTokenSource _cts = new();

    private PeriodicTimer? _timer;
    private bool _started;
    /// <summary>
    /// Together with _lastIpPort, this records what was last pushed, so ticks in an unchanged state
    /// make no Discord calls; starting at Unknown makes the first tick always push something.
    /// </summary>
    private PresenceState _lastState = PresenceState.Unknown;
    private string _lastIpPort = string.Empty;
    /// <summary>
    /// Set once the WMI query throws and never reset, so the name-only fallback is used for the
    /// rest of this object's lifetime.
    /// </summary>
    private bool _commandLineQueryUnavailable;

    private enum PresenceState
    {
        Unknown,
        Disabled,
        Browsing,
        OfflineHidden,
        Playing
    }

    public DayZProcessPresenceMonitorService(
        ILogger<DayZProcessPresenceMonitorService> logger,
        DiscordRichPresenceService discord,
        SettingsService settingsService,
        IDbContextFactory<WelvarenDbContext> contextFactory,
        SteamAccountService steamAccountService,
        CustomSteamworksService steamworksService)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _discord = discord ?? throw new ArgumentNullException(nameof(discord));
        _settingsService = settingsService ?? throw new ArgumentNullException(nameof(settingsService));
        _contextFactory = contextFactory ?? throw new ArgumentNullException(nameof(contextFactory));
        _steamAccountService = steamAccountService ?? throw new ArgumentNullException(nameof(steamAccountService));
        _steamworksService = steamworksService ?? throw new ArgumentNullException(nameof(steamworksService));
    }

    /// <summary>
    /// Only the first call creates the timer and starts the loop; later calls return at once. The
    /// loop task is not awaited, so its outcome is seen only through logging.
    /// </summary>
    public void Start()
    {
        if (_started)
        {
            return;
        }

        _started = true;
        _timer = new PeriodicTimer(PollInterval);
        _ = Task.Run(RunAsync);
        _logger.LogInformation("DayZ presence monitor started (interval: {Seconds}s)", PollInterval.TotalSeconds);
    }

    private async Task RunAsync()
    {
        if (_timer == null)
        {
            return;
        }

        try
        {
            // The first tick fires one interval after Start, not immediately. Cancelling the token
            // throws OperationCanceledException, which the outer catch swallows to end the loop
            // quietly.
            while (await _timer.WaitForNextTickAsync(_cts.Token))
            {
                if (!await _tickLock.WaitAsync(0, _cts.Token))
                {
                    continue;
                }

                try
                {
                    // A failed tick is logged and the loop goes on; the state fields keep whatever
                    // they held before the failure.
                    await TickAsync(_cts.Token).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "DayZ presence monitor tick failed");
                }
                finally
                {
                    _tickLock.Release();
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (ObjectDisposedException)
        {
            // Dispose ran while a tick was in flight; the loop ends here.
        }
    }

    /// <summary>
    /// The account id is resolved first because every setting is stored per account. Missing
    /// settings are created with "true". Any other stored text that is not a boolean makes
    /// bool.Parse throw, which ends the tick without a state change.
    /// </summary>
    private async Task TickAsync(CancellationToken cancellationToken)
    {
        var accountId = await TryGetSteamAccountIdAsync().ConfigureAwait(false);

        var enablePresence = bool.Parse(await _settingsService.GetOrCreateSettingAsync(
            "EnableDiscordPresence", "true", "Enable Discord Rich Presence", accountId));
        if (!enablePresence)
        {
            // Presence is cleared only on the transition into Disabled, not on every tick while
            // disabled.
            if (_lastState != PresenceState.Disabled)
            {
                await _discord.ClearPresenceAndResetAsync().ConfigureAwait(false);
                _lastState = PresenceState.Disabled;
                _lastIpPort = string.Empty;
            }
            return;
        }

        var showPlaying = bool.Parse(await _settingsService.GetOrCreateSettingAsync(
            "ShowPlaying", "true", "Show 'Playing DayZ' in Discord when launched", accountId));
        var showServer = bool.Parse(await _settingsService.GetOrCreateSettingAsync(
            "ShowServer", "true", "Show server information in Discord presence", accountId));

        var (isDayZRunning, isConnectedToServer, ipPort) = DetectDayZConnection();

        if (isConnectedToServer && !string.IsNullOrWhiteSpace(ipPort))
        {
            if (_lastState != PresenceState.Playing || !string.Equals(_lastIpPort, ipPort, StringComparison.OrdinalIgnoreCase))
            {
                var (serverName, playerCount) = await ResolveServerInfoAsync(ipPort, cancellationToken).ConfigureAwait(false);
                await _discord.UpdatePresenceAsync(
                    serverName,
                    ipPort,
                    0,
                    playerCount,
                    true,
                    enablePresence,
                    showPlaying,
                    showServer).ConfigureAwait(false);
                _lastState = PresenceState.Playing;
                _lastIpPort = ipPort;
            }
            return;
        }

        // Reached when the game runs without a known target, either in its menus or because the
        // name-only fallback is active; presence is then cleared rather than shown.
        if (isDayZRunning)
        {
            if (_lastState != PresenceState.OfflineHidden)
            {
                await _discord.ClearPresenceAndResetAsync().ConfigureAwait(false);
                _lastState = PresenceState.OfflineHidden;
                _lastIpPort = string.Empty;
            }
            return;
        }

        if (_lastState != PresenceState.Browsing)
        {
            // The browsing presence always passes true for both display flags, whatever
            // ShowPlaying and ShowServer hold.
            await _discord.UpdatePresenceAsync("", "", 0, 0, false, enablePresence, true, true).ConfigureAwait(false);
            _lastState = PresenceState.Browsing;
            _lastIpPort = string.Empty;
        }
    }

    /// <summary>
    /// Returns the first DayZ process whose command line carries a connect target. If no process
    /// has one, the result only reports whether any process was found.
    /// </summary>
    private (bool DayZRunning, bool ConnectedToServer, string? IpPort) DetectDayZConnection()
    {
        if (!_commandLineQueryUnavailable)
        {
            try
            {
                using var searcher = new ManagementObjectSearcher("SELECT Name, CommandLine FROM Win32_Process WHERE Name='DayZ_x64.exe'");
                using var results = searcher.Get();

                var foundAny = false;
                foreach (ManagementObject mo in results)
                {
                    // Each ManagementObject is disposed even when the loop returns early with a
                    // match.
                    using (mo)
                    {
                        foundAny = true;
                        var commandLine = mo["CommandLine"] as string ?? string.Empty;
                        var ipPort = TryParseConnect(commandLine);
                        if (!string.IsNullOrWhiteSpace(ipPort))
                        {
                            return (true, true, ipPort);
                        }
                    }
                }

                return (foundAny, false, null);
            }
            catch (Exception ex)
            {
                _commandLineQueryUnavailable = true;
                _logger.LogWarning(ex, "Command-line process query unavailable; falling back to process-name detection. The connected server cannot be determined this way, so presence shows DayZ as running only.");
            }
        }

        try
        {
            // Process names are matched without the ".exe" suffix. The Process objects are
            // disposed in the finally block after the result has been computed.
            var processes = System.Diagnostics.Process.GetProcessesByName("DayZ_x64");
            try
            {
                return (processes.Length > 0, false, null);
            }
            finally
            {
                foreach (var process in processes)
                {
                    process.Dispose();
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Process-name detection failed");
            return (false, false, null);
        }
    }

    private static string? TryParseConnect(string commandLine)
    {
        if (string.IsNullOrWhiteSpace(commandLine))
        {
            return null;
        }

        var match = ConnectRegex.Match(commandLine);
        if (!match.Success)
        {
            return null;
        }

        // Trim guards against surrounding whitespace; a target that is blank after trimming counts
        // as no match.
        var target = match.Groups["target"].Value.Trim();
        return string.IsNullOrWhiteSpace(target) ? null : target;
    }

    /// <summary>
    /// Returns the address itself as the name and 0 players whenever the lookup cannot succeed. It
    /// needs exactly one ':' and a numeric port, so an IPv6 address or a host without a port falls
    /// back. Matching uses the exact IP text and game port. A missing row, a blank name or a
    /// database error also leaves the fallbacks in place.
    /// </summary>
    private async Task<(string serverName, int playerCount)> ResolveServerInfoAsync(string ipPort, CancellationToken cancellationToken)
    {
        var fallbackName = ipPort;
        var playerCount = 0;
        try
        {
            var split = ipPort.Split(':');
            if (split.Length != 2 || !int.TryParse(split[1], out var port))
            {
                return (fallbackName, playerCount);
            }

            using var context = _contextFactory.CreateDbContext();
            var info = await context.Servers
                .AsNoTracking()
                .FirstOrDefaultAsync(s => s.IpAddress == split[0] && s.GamePort == port, cancellationToken)
                .ConfigureAwait(false);

            if (info != null)
            {
                fallbackName = string.IsNullOrWhiteSpace(info.Name) ? ipPort : info.Name;
                playerCount = info.Players;
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to resolve server info for Discord presence");
        }

        return (fallbackName, playerCount);
    }

    /// <summary>
    /// Prefers the saved account matching the signed-in Steam user and initializes Steamworks first
    /// if needed. Otherwise it falls back to the most recently saved account. Any exception yields
    /// null, and settings are then read with a null account id.
    /// </summary>
    private async Task<int?> TryGetSteamAccountIdAsync()
    {
        try
        {
            var initialized = _steamworksService.IsInitialized;
            if (!initialized)
            {
                initialized = await _steamworksService.InitializeAsync().ConfigureAwait(false);
            }

            if (initialized)
            {
                var steamId = _steamworksService.GetCurrentUserSteamID64();
                if (steamId > 0)
                {
                    var account = await _steamAccountService.GetSteamAccountBySteamIdAsync(steamId).ConfigureAwait(false);
                    if (account != null)
                    {
                        return account.Id;
                    }
                }
            }

            var fallback = await _steamAccountService.GetMostRecentSteamAccountAsync().ConfigureAwait(false);
            return fallback?.Id;
        }
        catch
        {
            return null;
        }
    }

    public void Dispose()
    {
        // Cancelling before disposing the timer ends the loop through the token rather than
        // leaving a pending tick wait on a disposed timer.
        _cts.Cancel();
        _timer?.Dispose();
        _cts.Dispose();
        _tickLock.Dispose();
    }
}
