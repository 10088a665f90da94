/*
 * Drives a topmost text bar for one game session at a time, fed by two loops that share state
 * through three locks. StartForServerAsync and StartForLocalAsync resolve settings, stop any
 * earlier session, publish the session fields and a fresh CancellationTokenSource under _sync,
 * build the window on the UI thread, then hand the token source to MonitorSessionAsync on a
 * background task. Every 5s that loop checks the game process and fires a network probe into the
 * _netSync fields. Every sixth pass it refreshes A2S data into _dto under _dtoSync. A 1s
 * DispatcherTimer copies those snapshots, evaluates the reboot warning, decides visibility and
 * renders the template into segments. The window closes only when neither an active session nor
 * preview mode still needs it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Extensions.Logging;
using SteamServerQuery.Protocol;
using PelleZa.Data.Entities;
using PelleZa.DataContracts;
using PelleZa.Database;
using PelleZa.Mixers;
using PelleZa.Overlay.Win32;
using PelleZa.Services;
using PelleZa.Services.Launcher;

namespace PelleZa.Overlay;

/// <summary>
/// Drives the in-game overlay for one DayZ session at a time: watches the
/// foreground window, refreshes A2S data on a cadence, measures ping and
/// query round-trip periodically, applies the user's template and styling, and
/// shows/hides the WPF window.
/// </summary>
/// <remarks>
/// Token values are pulled from a private <see cref="ServerDisplayDto"/> that is refreshed
/// through <see cref="IDataMixer.ForceRefreshAsync"/>. Ping and query latency are measured
/// independently here at ~5s cadence while a session is active.
///
/// Phase + DN countdown tokens come from <see cref="ServerPhaseCalculator"/> using the
/// server's day/night accel from the latest A2S response.
/// </remarks>
public sealed class OverlayController
{
    // ---------- injected deps ----------

    private readonly DayZProcessService _processService;
    /// <summary>
    /// Settings source for enable flags, templates, style and reboot-warning config; its Changed
    /// event is wired in the constructor.
    /// </summary>
    private readonly OverlaySettingsService _overlaySettings;
    private readonly IDataMixer _dataMixer;
    private readonly OverlayTemplateRenderer _renderer;
    private readonly PingService _pingService;
    private readonly ILogger<OverlayController> _logger;

    /// <summary>
    /// Compared case-insensitively in OnUiTick with the foreground process name; the bar is shown
    /// during a session only while this name matches.
    /// </summary>
    private const string DayZProcessName = "DayZ_x64";

    // ---------- runtime state ----------

    private OverlayWindow? _window;
    /// <summary>
    /// Window, view model and timer are created together in EnsureWindowShown and released together
    /// in CloseWindow, and every shown access to them runs through the dispatcher.
    /// </summary>
    private OverlayViewModel? _viewModel;
    private DispatcherTimer? _uiTimer;

    /// <summary>
    /// Guards the session identity, _monitorCts, the reboot schedule and the warn config; readers
    /// copy values out under the lock and work on the copies.
    /// </summary>
    private readonly object _sync = new();
    /// <summary>
    /// Non-null exactly while a session is active, which is what SessionActive reports; set by the
    /// start methods and cleared by Stop or EndSession.
    /// </summary>
    private CancellationTokenSource? _monitorCts;
    private string _serverName = string.Empty;
    private string _ipAddress = string.Empty;
    private int _queryPort;
    /// <summary>
    /// Replaced by the resolved template before any session window is built, so this text is
    /// rendered only if preview settings fail to load.
    /// </summary>
    private string _template = "{time}{ - {nextphase} in {dncountdown}}{ - Reboots in {reboot}}{ - {playercount} players}{  {Updates {modupdate}}} - {ping}ms - {query}ms - {localtime}";
    private OverlayStyle _style = OverlaySettingsService.DefaultStyle;
    /// <summary>
    /// Server and group ids key the template and warn-config lookups in ApplyCurrentSettings and
    /// the match in UpdateRebootSchedule; offline sessions set both to 0.
    /// </summary>
    private int _serverId;
    private int _groupId;

    // Offline-mode state (used for local profile sessions that have no queryable A2S endpoint).
    // All access also guarded by _sync.
    private bool _offlineMode;
    /// <summary>
    /// Used by ApplyCurrentSettings to reload the offline template while an offline session runs.
    /// </summary>
    private int _offlineProfileId;
    private string? _rebootBaseTime;       // UTC HH:mm or null
    private int? _rebootIntervalMinutes;   // null/0 = no recurring reboot

    // Live preview mode (settings page opened). True while the user is actively editing
    // settings — the overlay shows and animates using sample numbers even with no session.
    // No own CTS: the preview window lives on the UI thread and is torn down the moment
    // the settings page closes and no other trigger (session start / foreground) needs it.
    private volatile bool _previewMode;

    // Reboot warning (settings snapshot + last fired-state memory).
    private OverlayRebootWarnConfig? _warnConfig;
    /// <summary>
    /// Reset and recomputed each tick by EvaluateRebootWarning just before OnUiTick reads it, both
    /// on the UI thread.
    /// </summary>
    private bool _rebootWarnActive; // drives the red segment this tick
    /// <summary>
    /// Created lazily on the first warning that plays sound and released in CloseWindow, so each
    /// new window starts without a player.
    /// </summary>
    private System.Windows.Media.MediaPlayer? _mediaPlayer;
    /// <summary>
    /// Never reset, so a missing sound file is logged at most once per controller lifetime.
    /// </summary>
    private bool _soundFileMissingLogged;
    // Guards against re-firing the sound for the same reboot moment: remember the
    // UTC time of the reboot we warned about and don't re-arm until that reboot passes.
    private DateTime? _warnedNextRebootUtc;

    // Helpers: pure phase math (no state), reboot schedule, display snapshot.
    private readonly ServerPhaseCalculator _phaseCalc = new();
    /// <summary>
    /// Turns the reboot base time and interval into the time left until the next reboot; used for
    /// both the {reboot} token and the warning.
    /// </summary>
    private readonly RebootScheduleCalculator _rebootCalc = new();
    private readonly object _dtoSync = new();
    /// <summary>
    /// Written by the start method and by ApplyServerData on background threads and read by
    /// BuildTokenValues on the UI thread, always under _dtoSync.
    /// </summary>
    private readonly ServerDisplayDto _dto = new();

    // Network metrics (independent of the A2S cadence — measured at overlay cadence).
    private readonly object _netSync = new();
    /// <summary>
    /// -1 means no measurement yet or the last one failed; BuildTokenValues turns a negative value
    /// into an unusable token.
    /// </summary>
    private int _pingMs = -1;
    private int _queryMs = -1;
    private int _probeInFlight; // 0/1, guarded with Interlocked so we never overlap probes

    // Refresh cadence knobs.
    /// <summary>UI clock tick (foreground monitor + visibility updates). Once per second.</summary>
    private static readonly TimeSpan UiTickInterval = TimeSpan.FromSeconds(1);
    /// <summary>Background loop tick (network probes + A2S refresh check). One per 5s.</summary>
    private static readonly TimeSpan BackgroundLoopInterval = TimeSpan.FromSeconds(5);
    /// <summary>How long to wait after the DayZ process disappears before tearing the overlay down (avoids flicker on transient exits).</summary>
    private static readonly TimeSpan ProcessGracePeriod = TimeSpan.FromSeconds(15);
    /// <summary>
    /// How long to wait before checking whether the DayZ process exists at all.
    /// Platform launches (Steam, Epic) go through a launcher and only spawn DayZ minutes later,
    /// so a session that never appears in this window is treated as abandoned.
    /// </summary>
    private static readonly TimeSpan ProcessStartupTimeout = TimeSpan.FromMinutes(5);
    /// <summary>
    /// Upper bound on one A2S info round-trip in MeasureQueryLatencyAsync; past it the probe
    /// reports -1.
    /// </summary>
    private static readonly TimeSpan QueryProbeTimeout = TimeSpan.FromSeconds(3);

    /// <summary>
    /// A single instance serves every launch; each start call replaces the previous session rather
    /// than adding a second one.
    /// </summary>
    public OverlayController(
        DayZProcessService processService,
        OverlaySettingsService overlaySettings,
        IDataMixer dataMixer,
        OverlayTemplateRenderer renderer,
        PingService pingService,
        ILogger<OverlayController> logger)
    {
        // Every dependency is required; a null throws at construction instead of failing later
        // inside a timer tick.
        _processService = processService ?? throw new ArgumentNullException(nameof(processService));
        _overlaySettings = overlaySettings ?? throw new ArgumentNullException(nameof(overlaySettings));
        _dataMixer = dataMixer ?? throw new ArgumentNullException(nameof(dataMixer));
        _renderer = renderer ?? throw new ArgumentNullException(nameof(renderer));
        _pingService = pingService ?? throw new ArgumentNullException(nameof(pingService));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));

        // Subscribed for the controller's whole life, so any saved settings change is pushed to an
        // open window through ApplyCurrentSettings.
        _overlaySettings.Changed += OnOverlayConfigChanged;
    }

    /// <summary>
    /// Begins watching the foreground for DayZ after a launch. Loads the overlay
    /// config, resets the DTO and starts the background session monitor.
    /// </summary>
    public async Task StartForServerAsync(Server server, string ipPort, string profilePath)
    {
        // A null server starts nothing and leaves any running session untouched.
        if (server is null) return;

        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        // Without an application dispatcher no window can be built, so the method returns before
        // touching any state.
        if (dispatcher is null) return; // headless / no UI for some reason

        // Resolve template + style BEFORE building the window (so the first paint is correct).
        try
        {
            // Disabled overlays return here, before Stop, so a session already running for another
            // launch keeps going.
            var enabled = await _overlaySettings.ResolveEnabledAsync(server.Id, server.GroupId);
            if (!enabled)
            {
                _logger.LogInformation(
                    "Overlay: disabled for server #{ServerId} ({ServerName}, group #{GroupId}); not starting",
                    server.Id, server.Name, server.GroupId);
                return;
            }

            // Template and style are plain fields, not lock-guarded; they are written here and
            // read by the UI tick.
            _template = await _overlaySettings.ResolveTemplateAsync(server.Id, server.GroupId);
            _style = await _overlaySettings.GetStyleAsync();
            var warnCfg = await _overlaySettings.ResolveRebootWarnAsync(server.Id, server.GroupId);
            // Taken under _sync because EvaluateRebootWarning reads the warn config on the UI
            // thread.
            lock (_sync) _warnConfig = warnCfg;
        }
        catch (Exception ex)
        {
            // Any settings read failure aborts the start as a whole; no state has been changed at
            // this point.
            _logger.LogWarning(ex, "Overlay: failed to read settings for server #{ServerId}; not starting", server.Id);
            return;
        }

        // Stop cancels the old monitor's token and closes the old window through Invoke, so the
        // window built below is always new.
        Stop(); // tear down any previous session before starting a fresh one

        // Reset the DTO for the new server. Subsequent updates come from
        // RefreshServerDataAsync in the session monitor.
        lock (_dtoSync)
        {
            // Clears the previous server's data so stale name, time or player counts can't render
            // before the first A2S refresh lands.
            _dto.Name = server.Name ?? string.Empty;
            _dto.ServerTime = string.Empty;
            _dto.PlayerCount = 0;
            _dto.MaxPlayers = 0;
            _dto.MapName = string.Empty;
            _dto.TimeAcceleration = 0;
            _dto.NightTimeAcceleration = 0;
        }
        // Both metrics go back to -1, so the {ping} and {query} segments drop until the first
        // probe of this session completes.
        lock (_netSync) { _pingMs = -1; _queryMs = -1; }

        // The token source is published under the same lock as the session fields, so
        // SessionActive never sees a session whose fields are half set.
        var monitorCts = new CancellationTokenSource();
        lock (_sync)
        {
            _monitorCts = monitorCts;
            _serverName = server.Name ?? string.Empty;
            _ipAddress = server.IpAddress ?? string.Empty;
            _queryPort = server.QueryPort;
            _serverId = server.Id;
            _groupId = server.GroupId;
            // Clears offline mode and loads the server's reboot schedule that AddRebootToken and
            // EvaluateRebootWarning read.
            _offlineMode = false;
            _rebootBaseTime = server.RebootBaseTimeLocal;
            _rebootIntervalMinutes = server.RebootIntervalMinutes;
        }
        // Clearing the fired-reboot memory lets the first reboot of this session sound its warning
        // even if the time matches the last one.
        _warnedNextRebootUtc = null;

        // Build/show the window on the UI thread.
        dispatcher.Invoke(EnsureWindowShown);

        // Foreground / process probe loop on a background task.
        // MonitorSessionAsync OWNS the ownCts and disposes it when the session ends.
        _ = Task.Run(() => MonitorSessionAsync(ipPort ?? string.Empty, profilePath ?? string.Empty, monitorCts));

        // Records which server has the active session; a failure here is ignored because the
        // overlay already runs.
        try { await _overlaySettings.SetActiveSessionServerIdAsync(server.Id); } catch { }
        // Logged once the window exists and the monitor task is queued.
        _logger.LogInformation("Overlay started for server {ServerName} ({IpPort})", server.Name, ipPort);
    }

    /// <summary>
    /// Begins an overlay session for an offline / single-player profile launch. The overlay
    /// shows local time and the profile name — but no network, phase or reboot tokens, since
    /// there's no A2S endpoint to probe.
    /// </summary>
    public async Task StartForLocalAsync(int profileId, string profileName, string profilePath)
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        // As in the server path, no dispatcher means no window, so nothing is started.
        if (dispatcher is null) return;

        try
        {
            // Offline overlays are enabled per profile id rather than per server or group.
            var enabled = await _overlaySettings.GetOfflineEnabledAsync(profileId);
            if (!enabled) return;

            // Template resolved per profile; the style is the same shared style the server
            // sessions use.
            _template = await _overlaySettings.ResolveOfflineTemplateAsync(profileId);
            _style = await _overlaySettings.GetStyleAsync();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Overlay: failed to read offline settings for profile #{ProfileId}; not starting", profileId);
            return;
        }

        // Stops any running server or offline session before the offline fields overwrite it.
        Stop();

        // Same publishing pattern as StartForServerAsync, with every network field emptied.
        var monitorCts = new CancellationTokenSource();
        lock (_sync)
        {
            _monitorCts = monitorCts;
            _serverName = profileName ?? string.Empty;
            // An empty address and a query port of 0 make RefreshServerDataAsync and
            // ProbeNetworkAsync return at once for this session.
            _ipAddress = string.Empty;
            _queryPort = 0;
            _serverId = 0;
            _groupId = 0;
            _offlineMode = true;
            _offlineProfileId = profileId;
            _rebootBaseTime = null;
            _rebootIntervalMinutes = null;
            // A null warn config makes EvaluateRebootWarning return early, so no colour or sound
            // fires offline.
            _warnConfig = null; // offline sessions have no A2S reboot to track
        }

        // Blocks until the window exists on the UI thread, before the monitor is queued.
        dispatcher.Invoke(EnsureWindowShown);
        // The monitor gets an empty ipPort, so the process check is given only the profile path to
        // work with.
        _ = Task.Run(() => MonitorSessionAsync(string.Empty, profilePath ?? string.Empty, monitorCts));
        // Logged after the window is built and the monitor is queued.
        _logger.LogInformation("Overlay started for offline profile {ProfileName} (#{ProfileId})", profileName, profileId);
    }

    /// <summary>Tears down the overlay (cancel loops, close window). Idempotent.</summary>
    public void Stop()
    {
        // The token source is swapped out under the lock and cancelled outside it, so the lock is
        // never held while cancellation callbacks run.
        CancellationTokenSource? cts;
        lock (_sync)
        {
            cts = _monitorCts;
            _monitorCts = null;
        }

        // Once the token is cancelled, MonitorSessionAsync skips EndSession, so Stop and
        // EndSession never both tear down the same session.
        CancelAndDispose(cts);

        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        // With no dispatcher only the cancellation above happens.
        if (dispatcher is null) return;

        // CloseWindow runs even while preview mode is on, unlike EndSession, which goes through
        // MaybeCloseWindow.
        dispatcher.Invoke(CloseWindow);
    }

    /// <summary>
    /// Toggles a live preview of the overlay:
    /// on → the window shows and animates using sample numbers, off → it closes if no
    /// session is active. No CTS, no background loop — the preview window lives on the
    /// UI thread's <see cref="DispatcherTimer"/> and disappears the moment it's no longer
    /// needed. <see cref="StartForServerAsync"/> / <see
    /// cref="StartForLocalAsync"/> / <see cref="EndSession"/> pick up the rest.
    /// </summary>
    public void SetPreviewMode(bool on)
    {
        // Lock-free flip — the UI thread reads this on the next tick regardless,
        // and the dispatcher calls below drive the visible window.
        _previewMode = on;

        // The flag is already set before this check, so it keeps its value even when no dispatcher
        // exists.
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is null) return;

        // The on path uses InvokeAsync so the settings loads can be awaited on the UI thread
        // without blocking the caller.
        if (on)
        {
            // The async lambda is not awaited; SetPreviewMode returns before the settings load or
            // the window appears.
            dispatcher.InvokeAsync(async () =>
            {
                // With a session active its own template and style are kept, so the preview shows
                // what the session would show.
                if (!SessionActive())
                {
                    try
                    {
                        // Ids 0 and 0 are passed because no server is in context; on failure the
                        // previous template and style stay in place.
                        _template = await _overlaySettings.ResolveTemplateAsync(0, 0);
                        _style = await _overlaySettings.GetStyleAsync();
                    }
                    catch (Exception ex)
                    {
                        _logger.LogDebug(ex, "Overlay: failed to load settings for preview");
                    }
                }
                // Preview may have been turned off while the settings were loading.
                if (!_previewMode) return;
                // Builds the window, or re-applies style and placement to the one already open.
                EnsureWindowShown();
            });
        }
        else
        {
            // MaybeCloseWindow keeps the window open while a session is active, so leaving
            // settings doesn't hide a running overlay.
            dispatcher.Invoke(MaybeCloseWindow);
        }
    }

    // ---------- session lifecycle helpers ----------

    /// <summary>
    /// Called by MonitorSessionAsync when the session ends. Drops CancellationToken the
    /// way <see cref="Stop"/> would + closes the window if no other session/preview is
    /// active (so a session ending while the Settings page is still open leaves
    /// the preview alive).
    /// </summary>
    /// <param name="ownCts">The CTS the monitor task owns. Only nulls _monitorCts if it's the same one.</param>
    private void EndSession(CancellationTokenSource ownCts)
    {
        // The identity check and the clearing happen under one lock, so a session that has just
        // replaced this one is never cleared by mistake.
        lock (_sync)
        {
            // Identity comparison is what ties a monitor task to its own session; a token source
            // stored by a later start is a different object.
            if (!ReferenceEquals(_monitorCts, ownCts))
            {
                // A new session has already replaced us (e.g. user clicked Launch twice) — leave that one running.
                return;
            }
            // From this point SessionActive reports false, so the MaybeCloseWindow call below may
            // close the window.
            _monitorCts = null;
        }

        // Cancels and disposes the token source this monitor task owns; no other code still holds
        // it after the swap above.
        CancelAndDispose(ownCts);
        // The window stays open if preview mode is on, so an open settings page keeps its live
        // preview after the game exits.
        System.Windows.Application.Current?.Dispatcher?.Invoke(MaybeCloseWindow);
        // Clears the stored active-session server id by passing null.
        try { _overlaySettings.SetActiveSessionServerIdAsync(null); } catch { }
    }

    /// <summary>
    /// Cancel + dispose helper. Safe to call twice on the same CTS — the second Dispose
    /// is a no-op, and the monitor task's own ownership exit knows the reference has
    /// already been replaced.
    /// </summary>
    private static void CancelAndDispose(CancellationTokenSource? cts)
    {
        // Cancel runs before Dispose so any code waiting on the token is released before the
        // source goes away.
        try
        {
            cts?.Cancel();
            // Exceptions from either call are swallowed, so a source that is already disposed
            // can't break teardown.
            cts?.Dispose();
        }
        catch { /* best effort */ }
    }

    /// <summary>Whether a session is active (CancellationToken set). Lock-protected.</summary>
    private bool SessionActive()
    {
        // Used by the UI tick, MaybeCloseWindow and SetPreviewMode to decide between live tokens,
        // sample tokens and closing.
        lock (_sync) return _monitorCts is not null;
    }

    // ---------- window & UI ----------

    private void EnsureWindowShown()
    {
        // A second caller, such as preview mode turning on during a session, reuses the window
        // instead of stacking a new one.
        if (_window is not null)
        {
            // Reuse the existing window — re-apply style/placement and let the UI tick handle visibility.
            ApplyStyleToViewModel(_style);
            // Called again here because the style may carry a new position or offsets.
            ApplyPlacement();
            return;
        }

        // The view model is created before the window, so the first binding pass already has text
        // and brushes.
        _viewModel = new OverlayViewModel
        {
            Text = _serverName // initial fallback before the first token evaluation
        };
        ApplyStyleToViewModel(_style);

        // The window is built around the view model, which later receives text, segments and
        // brushes.
        _window = new OverlayWindow(_viewModel);
        // Placement depends on ActualWidth and ActualHeight, which are known only after layout, so
        // it is recomputed on Loaded and on every size change.
        _window.Loaded += (_, _) => ApplyPlacement();
        _window.SizeChanged += (_, _) => ApplyPlacement();
        // Hidden before Show so the window never flashes on screen before the first tick decides
        // whether the game is in front.
        _window.Visibility = Visibility.Hidden; // shown by the UI tick when the foreground is DayZ

        // Show runs while the window is still hidden, so it exists and is laid out without being
        // visible.
        _window.Show();

        // A DispatcherTimer ticks on the UI thread, so OnUiTick can touch the window and view
        // model directly; Background priority puts ticks behind input and rendering.
        _uiTimer = new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = UiTickInterval
        };
        // The handler is detached again in CloseWindow, so a closed window is never ticked.
        _uiTimer.Tick += OnUiTick;
        // Starts the 1s cadence that drives visibility, text and the reboot warning.
        _uiTimer.Start();

        // One tick right away sets visibility and text without waiting a full interval.
        OnUiTick(this, EventArgs.Empty);
    }

    private void MaybeCloseWindow()
    {
        // The window closes only if no session is active and no preview is running.
        if (SessionActive() || _previewMode) return;
        // Closes the window through the same path Stop uses.
        CloseWindow();
    }

    private void ApplyStyleToViewModel(OverlayStyle style)
    {
        // Called before the view model exists would otherwise throw; the style is applied again
        // when EnsureWindowShown creates it.
        if (_viewModel is null) return;
        // Font size is copied straight from the style.
        _viewModel.FontSize = style.FontSize;
        // Each brush multiplies the colour's own alpha by its opacity setting; the warning colour
        // reuses the text opacity so red segments fade the same way as normal text.
        _viewModel.Foreground = BrushFromHex(style.TextColourHex, style.TextOpacity);
        _viewModel.Background = BrushFromHex(style.BackgroundColourHex, style.BackgroundOpacity);
        _viewModel.WarnForeground = BrushFromHex(style.RebootWarnColourHex, style.TextOpacity);
    }

    private void ApplyPlacement()
    {
        // No window means nothing to place.
        if (_window is null) return;
        // Anchors are computed against the primary screen in device-independent units only; other
        // monitors are never considered.
        var area = new Rect(0, 0, SystemParameters.PrimaryScreenWidth, SystemParameters.PrimaryScreenHeight);
        // Before layout these sizes are 0, which is why placement is redone on Loaded and
        // SizeChanged.
        var w = _window.ActualWidth;
        var h = _window.ActualHeight;
        // Fixed inset from the screen edge, before the user's offsets are added.
        const double padding = 24;
        // Example: TopRight with a 300-wide window on a 1920-wide screen gives 1920 - 300 - 24 =
        // 1596, while TopCentre gives (1920 - 300) / 2 = 810.
        double left = _style.Position switch
        {
            OverlayPosition.TopLeft or OverlayPosition.BottomLeft => area.Left + padding,
            OverlayPosition.TopCentre or OverlayPosition.BottomCentre => area.Left + ((area.Width - w) / 2),
            OverlayPosition.TopRight or OverlayPosition.BottomRight => area.Right - w - padding,
            _ => area.Left + padding
        };
        // Example: BottomCentre with a 40-high window on a 1080-high screen gives 1080 - 40 - 24 =
        // 1016; unknown positions fall back to the top-left inset.
        double top = _style.Position switch
        {
            OverlayPosition.TopLeft or OverlayPosition.TopCentre or OverlayPosition.TopRight => area.Top + padding,
            OverlayPosition.BottomLeft or OverlayPosition.BottomCentre or OverlayPosition.BottomRight => area.Bottom - h - padding,
            _ => area.Top + padding
        };
        // Offsets are added last, so they shift the window from whichever anchor was chosen and
        // can push it partly off screen.
        _window.Left = left + _style.OffsetX;
        _window.Top = top + _style.OffsetY;
    }

    /// <summary>
    /// Applies the user's saved overlay config to the current window.
    /// Position/style/size changes take effect immediately; the template change
    /// affects the next UI tick (within ~1s).
    /// </summary>
    private void OnOverlayConfigChanged(object? sender, EventArgs e)
    {
        // Fire-and-forget — settings are tiny and the window apply is UI-thread.
        ApplyCurrentSettings();
    }

    /// <summary>
    /// Updates the reboot schedule for a running session in place — called when the
    /// flyout saves a changed schedule mid-session. The overlay's <see
    /// cref="RebootScheduleCalculator"/> reads from the same fields, so the next UI
    /// tick picks up the change without a restart.
    /// </summary>
    public void UpdateRebootSchedule(int serverId, string? rebootBaseTimeLocal, int? rebootIntervalMinutes)
    {
        lock (_sync)
        {
            // Ignored for offline sessions, for another server's id, or when no session runs; the
            // warning and the {reboot} token read these fields on the next tick.
            if (_offlineMode || _serverId != serverId || _monitorCts is null) return;
            // Both values are replaced together under the lock, so a reader never sees a new base
            // time paired with the old interval.
            _rebootBaseTime = rebootBaseTimeLocal;
            _rebootIntervalMinutes = rebootIntervalMinutes;
        }

        // The log shows "-" for a cleared base time or interval.
        _logger.LogInformation(
            "Overlay: reboot schedule updated live for server #{ServerId} ({BaseTime}, every {Interval}m)",
            serverId, rebootBaseTimeLocal ?? "-", rebootIntervalMinutes?.ToString(CultureInfo.InvariantCulture) ?? "-");
    }

    /// <summary>Re-applies resolved settings to the live window. No-op if the window isn't shown.</summary>
    public void ApplyCurrentSettings()
    {
        // With no dispatcher no window can exist, so there is nothing to apply.
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is null) return;

        // Runs on the UI thread, because it reads and writes the window, the view model and the
        // template fields the tick uses.
        dispatcher.InvokeAsync(async () =>
        {
            // No window means nothing to update; the next start resolves settings itself anyway.
            if (_window is null || _viewModel is null) return;
            try
            {
                int serverId, groupId, offlineProfileId;
                // Session identity is copied under the lock, so the lookups below use one
                // consistent set even if a new session starts meanwhile.
                bool offline; lock (_sync) { offline = _offlineMode; serverId = _serverId; groupId = _groupId; offlineProfileId = _offlineProfileId; }
                _template = offline
                    ? await _overlaySettings.ResolveOfflineTemplateAsync(offlineProfileId)
                    : await _overlaySettings.ResolveTemplateAsync(serverId, groupId);
                _style = await _overlaySettings.GetStyleAsync();
                // Offline sessions keep their warn config null, so the reboot warning stays off.
                if (!offline)
                {
                    var warn = await _overlaySettings.ResolveRebootWarnAsync(serverId, groupId);
                    lock (_sync) _warnConfig = warn;
                }
                // Style, placement and an immediate tick are applied after every await, so the
                // user sees the saved change at once.
                ApplyStyleToViewModel(_style);
                ApplyPlacement();
                OnUiTick(this, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                // A failure keeps whatever template and style were already applied.
                _logger.LogWarning(ex, "Overlay: failed to apply config change");
            }
        });
    }

    /// <summary>Parses "#RRGGBB" + opacity 0..1 into an immutable, frozen SolidColorBrush.</summary>
    private static System.Windows.Media.Brush BrushFromHex(string hex, double opacity)
    {
        try
        {
            // ColorConverter accepts both #RRGGBB and #AARRGGBB forms; any parse failure ends in
            // the catch.
            var c = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex)!;
            // Opacity scales the colour's own alpha. Example: #80FF0000 at opacity 0.5 gives 128 ×
            // 0.5 = 64, and opacity 1.5 is clamped to 1, leaving the alpha at 255.
            var alpha = (byte)Math.Clamp(c.A * Math.Clamp(opacity, 0.0, 1.0), 0.0, 255.0);
            var brush = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromArgb(alpha, c.R, c.G, c.B));
            // Frozen brushes are read-only and can be shared across threads without copying.
            brush.Freeze();
            return brush;
        }
        catch
        {
            // A bad colour string falls back to opaque white instead of failing the whole style.
            return System.Windows.Media.Brushes.White;
        }
    }

    /// <summary>
    /// Timer tick and the forced refresh path; it always runs on the UI thread.
    /// </summary>
    private void OnUiTick(object? sender, EventArgs e)
    {
        // A tick queued before CloseWindow can still arrive afterwards, and this guard makes it a
        // no-op.
        if (_window is null || _viewModel is null) return;

        // Reboot-warning state is evaluated every tick (even hidden) so the sound / fired-memory
        // can both fire for a reboot that lands while DayZ is unfocused.
        var sessionActive = SessionActive();
        // Evaluated before the visibility check, so the sound can fire and the fired-reboot memory
        // can update while the game is in the background.
        EvaluateRebootWarning(sessionActive);

        // The overlay is visible in preview mode, or during a session while DayZ is in the foreground.
        var foreground = string.Equals(
            NativeMethods.GetForegroundProcessName(),
            DayZProcessName,
            StringComparison.OrdinalIgnoreCase);
        // Preview mode shows the window even when the game is not in front, so edits are visible
        // on the settings page.
        var show = _previewMode || (sessionActive && foreground);
        // Hidden rather than closed, so the window, its placement and its timer survive the user
        // switching away.
        _window.Visibility = show ? Visibility.Visible : Visibility.Hidden;
        // While hidden, token building and rendering are skipped.
        if (!show) return;

        // Re-assert topmost every tick so we stay above DayZ even if its window flips us down.
        _window.ReassertTopMost();

        // During a session the preview shows real values; sample values appear only when no
        // session is active.
        var tokens = sessionActive ? BuildTokenValues() : BuildPreviewSampleValues();
        // The renderer returns both the plain line and the per-token segments used for colouring.
        OverlayRenderResult rendered = _renderer.Render(_template, tokens);

        // Plain-text rendering of the whole line.
        _viewModel.Text = rendered.Text;

        // Bind the styled segments — the {reboot} tokens carry the red-warning flag.
        var segmentList = new List<OverlayDisplaySegment>(rendered.Segments.Count);
        // The warning colour marks only segments whose token is reboot, and only while
        // _rebootWarnActive is set this tick.
        foreach (var seg in rendered.Segments)
        {
            bool warn = _rebootWarnActive && string.Equals(seg.Token, "reboot", StringComparison.OrdinalIgnoreCase);
            segmentList.Add(new OverlayDisplaySegment(seg.Text, warn));
        }
        // A new list is assigned each tick rather than being changed in place.
        _viewModel.Segments = segmentList;
    }

    /// <summary>Computes whether the reboot-warning is active this tick and fires the sound once per reboot moment.</summary>
    private void EvaluateRebootWarning(bool sessionActive)
    {
        // Schedule, warn config and mode are copied under _sync, because UpdateRebootSchedule and
        // ApplyCurrentSettings may change them from other threads.
        OverlayRebootWarnConfig? cfg;
        string? baseTime;
        int? interval;
        bool offline;
        lock (_sync)
        {
            cfg = _warnConfig;
            baseTime = _rebootBaseTime;
            interval = _rebootIntervalMinutes;
            offline = _offlineMode;
        }

        // Cleared at the start of every pass, so the red colour goes away once the reboot passes,
        // the session ends or warnings are turned off.
        _rebootWarnActive = false;
        if (cfg is null || offline || !sessionActive) return;

        // Without a computable next reboot there is nothing to warn about, and the colour stays
        // off.
        if (!_rebootCalc.TryGetTimeUntilNextReboot(DateTime.UtcNow, baseTime, interval, out var until))
            return;

        // Colour and sound are independent: with ColourEnabled off the sound can still fire, and
        // with SoundEnabled off only the colour shows.
        bool inWarnWindow = until <= TimeSpan.FromMinutes(cfg.WarnMinutes);
        _rebootWarnActive = inWarnWindow && cfg.ColourEnabled;

        // Outside the warning window the fired-reboot memory is left alone; a later match for the
        // same reboot is still blocked by it.
        if (!inWarnWindow) return;

        // Fire the sound at most once per upcoming reboot: re-arm only once the reboot we
        // warned about has passed (next reboot lies further in the future than the one we fired for).
        var nextRebootUtc = DateTime.UtcNow + until;
        // UtcNow is read twice per tick, so the computed reboot moment drifts slightly; a 2-minute
        // tolerance treats such near matches as the same reboot.
        const int sameRebootToleranceMinutes = 2;
        if (_warnedNextRebootUtc.HasValue
            && Math.Abs((nextRebootUtc - _warnedNextRebootUtc.Value).TotalMinutes) < sameRebootToleranceMinutes)
            return;

        // Example with WarnMinutes 5 and a reboot at 12:00 UTC: at 11:55:10 the sound plays and
        // 12:00 is stored; later ticks compute about 12:00 and stay silent, and the next reboot
        // at, say, 16:00 differs enough to sound again.
        _warnedNextRebootUtc = nextRebootUtc;
        if (cfg.SoundEnabled)
            PlayRebootWarningSound();
    }

    /// <summary>Plays the bundled reboot warning sound from Media/ping.mp3 next to the application.</summary>
    private void PlayRebootWarningSound()
    {
        try
        {
            // The path is resolved from the application base directory, not the working directory,
            // so it holds however the app was started.
            var soundPath = Path.Combine(AppContext.BaseDirectory, "Media", "ping.mp3");
            // A missing file skips playback; the warning colour still works.
            if (!File.Exists(soundPath))
            {
                if (!_soundFileMissingLogged)
                {
                    _soundFileMissingLogged = true;
                    _logger.LogWarning("Overlay: reboot warning sound not found at {Path}", soundPath);
                }
                return;
            }

            // One player is reused; opening the file again restarts playback from the beginning.
            _mediaPlayer ??= new System.Windows.Media.MediaPlayer();
            _mediaPlayer.Open(new Uri(soundPath, UriKind.Absolute));
            _mediaPlayer.Play();
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Overlay: failed to play reboot warning sound");
        }
    }

    private void CloseWindow()
    {
        // The timer is stopped and its handler removed first, so no tick runs against a window
        // that is half torn down.
        if (_uiTimer is not null)
        {
            _uiTimer.Stop();
            _uiTimer.Tick -= OnUiTick;
            _uiTimer = null;
        }
        if (_window is not null)
        {
            // Close errors are ignored; the reference is dropped either way, and the next
            // EnsureWindowShown builds a new window.
            try { _window.Close(); } catch { /* ignored */ }
            _window = null;
        }
        _viewModel = null;
        // Closing the player stops any warning sound still playing once the window goes away.
        try { _mediaPlayer?.Close(); } catch { }
        _mediaPlayer = null;
    }

    /// <summary>
    /// Builds the token map fed to <see cref="OverlayTemplateRenderer"/>. Built from the
    /// <see cref="ServerDisplayDto"/> (lock-protected snapshot) plus locally-measured
    /// ping/query latencies.
    /// </summary>
    private IReadOnlyDictionary<string, OverlayTokenValue> BuildTokenValues()
    {
        // Offline / single-player profile sessions have no A2S endpoint, so the network,
        // server and phase tokens have nothing to report. Local time still works.
        if (_offlineMode)
            return BuildOfflineTokenValues();

        // All DTO fields are copied inside one lock, so a concurrent ApplyServerData can't mix
        // values from two refreshes into one line.
        string serverTime;
        bool hasTime;
        TimeSpan currentInGame;
        string mapIdRaw;
        string mapIdCap;
        string serverName;
        int playerCount;
        int maxPlayers;
        string playerCountText;
        double dayAccel;
        double nightAccel;
        lock (_dtoSync)
        {
            serverTime = _dto.CurrentServerTimeText;
            hasTime = _dto.TryGetEstimatedServerTime(out currentInGame);
            mapIdCap = _dto.MapNameCapitalized;
            mapIdRaw = _dto.MapName;
            // Falls back to the session's stored name until A2S reports a server name.
            serverName = string.IsNullOrEmpty(_dto.Name) ? _serverName : _dto.Name;
            playerCount = _dto.PlayerCount;
            maxPlayers = _dto.MaxPlayers;
            playerCountText = _dto.PlayerCountText;
            // Live day/night accel from the latest A2S response — drives phase transition estimates.
            dayAccel = _dto.TimeAcceleration;
            nightAccel = _dto.NightTimeAcceleration;
        }

        int pingMs, queryMs;
        // Ping and query are read under one lock as a pair, matching how ProbeNetworkAsync writes
        // them.
        lock (_netSync)
        {
            pingMs = _pingMs;
            queryMs = _queryMs;
        }

        // The case-insensitive comparer makes the renderer's token lookups ignore case when they
        // look up this map.
        var dict = new Dictionary<string, OverlayTokenValue>(StringComparer.OrdinalIgnoreCase)
        {
            ["time"] = string.Equals(serverTime, "N/A", StringComparison.Ordinal)
                 ? OverlayTokenValue.UnusableValue()
                 : OverlayTokenValue.Value(serverTime),
            ["localtime"] = OverlayTokenValue.Value(DateTime.Now.ToString("HH:mm", CultureInfo.InvariantCulture)),
            ["localtime12"] = OverlayTokenValue.Value(DateTime.Now.ToString("h:mm tt", CultureInfo.InvariantCulture)),
            // Player tokens — players/maxplayers individual, playercount combined.
            // Unusable (segment drops) when no maxplayers value was returned.
            ["players"] = OverlayTokenValue.Value(playerCount.ToString(CultureInfo.InvariantCulture)),
            ["maxplayers"] = maxPlayers > 0
                 ? OverlayTokenValue.Value(maxPlayers.ToString(CultureInfo.InvariantCulture))
                 : OverlayTokenValue.UnusableValue(),
            ["playercount"] = maxPlayers > 0
                 ? OverlayTokenValue.Value(playerCountText)
                 : OverlayTokenValue.UnusableValue(),
            ["server"] = OverlayTokenValue.Value(serverName),
            ["map"] = OverlayTokenValue.Value(mapIdCap),
            ["ping"] = pingMs >= 0
                 ? OverlayTokenValue.Value(pingMs.ToString(CultureInfo.InvariantCulture))
                 : OverlayTokenValue.UnusableValue(),
            ["query"] = queryMs >= 0
                 ? OverlayTokenValue.Value(queryMs.ToString(CultureInfo.InvariantCulture))
                 : OverlayTokenValue.UnusableValue(),
            // {modupdate} is always reported as a false flag here; the preview shows it set.
            ["modupdate"] = OverlayTokenValue.Flag(false),
        };

        // Phase and reboot tokens are added after the base map, overwriting nothing already in it.
        AddPhaseTokens(dict, hasTime, currentInGame, dayAccel, nightAccel, mapIdRaw);
        // Reads the reboot schedule under _sync, separately from the DTO snapshot.
        AddRebootToken(dict);

        return dict;
    }

    /// <summary>
    /// Builds tokens for an offline / single-player profile session — local time and the
    /// profile name. Network, phase, reboot and server-data tokens are unusable since there's no A2S row.
    /// </summary>
    private IReadOnlyDictionary<string, OverlayTokenValue> BuildOfflineTokenValues()
    {
        // The profile name is stored in _serverName, so {server} shows it.
        string serverName;
        // Read under _sync like the other session fields.
        lock (_sync) serverName = _serverName;

        // Reboot is emitted as unusable so any "Reboots in {reboot}" segment drops
        // rather than showing a bogus countdown.
        var dict = new Dictionary<string, OverlayTokenValue>(StringComparer.OrdinalIgnoreCase)
        {
            ["localtime"] = OverlayTokenValue.Value(DateTime.Now.ToString("HH:mm", CultureInfo.InvariantCulture)),
            ["localtime12"] = OverlayTokenValue.Value(DateTime.Now.ToString("h:mm tt", CultureInfo.InvariantCulture)),
            ["server"] = OverlayTokenValue.Value(serverName),

            // Network tokens — unusable offline.
            ["time"] = OverlayTokenValue.UnusableValue(),
            ["phase"] = OverlayTokenValue.UnusableValue(),
            ["nextphase"] = OverlayTokenValue.UnusableValue(),
            ["dncountdown"] = OverlayTokenValue.UnusableValue(),
            ["phaselength"] = OverlayTokenValue.UnusableValue(),
            ["reboot"] = OverlayTokenValue.UnusableValue(),
            ["players"] = OverlayTokenValue.UnusableValue(),
            ["maxplayers"] = OverlayTokenValue.UnusableValue(),
            ["playercount"] = OverlayTokenValue.UnusableValue(),
            ["map"] = OverlayTokenValue.UnusableValue(),
            ["ping"] = OverlayTokenValue.UnusableValue(),
            ["query"] = OverlayTokenValue.UnusableValue(),
            ["modupdate"] = OverlayTokenValue.Flag(false),
        };

        // Every server-side key is present as unusable, so templates written for server sessions
        // drop those segments instead of showing raw braces.
        return dict;
    }

    /// <summary>
    /// Adds {phase}, {nextphase}, {dncountdown}, {phaselength} using <see cref="ServerPhaseCalculator"/>
    /// against the current A2S clock and the latest acceleration values.
    /// When the clock hasn't been reported yet (or server doesn't publish it), tokens drop with Unusable
    /// instead of carrying zeros into the segment — DZSA-style behaviour.
    /// </summary>
    private void AddPhaseTokens(
        Dictionary<string, OverlayTokenValue> v,
        bool hasTime,
        TimeSpan currentInGame,
        double dayAccel,
        double nightAccel,
        string mapId)
    {
        // Without an estimated clock all four phase tokens are unusable together, so no template
        // shows half of the phase information.
        if (!hasTime)
        {
            v["phase"] = OverlayTokenValue.UnusableValue();
            v["nextphase"] = OverlayTokenValue.UnusableValue();
            v["dncountdown"] = OverlayTokenValue.UnusableValue();
            v["phaselength"] = OverlayTokenValue.UnusableValue();
            return;
        }

        // A zero or negative acceleration falls back to 1.0, the real-time rate. Example: day 4
        // and night 2 give a day rate of 4 and a night rate of 8.
        double day = dayAccel > 0.0 ? dayAccel : 1.0;
        double night = nightAccel > 0.0 ? nightAccel : 1.0;
        // Night accel is a multiplier ON TOP of day accel — the effective night
        // rate is day × night.
        ServerPhaseResult phase = _phaseCalc.Compute(currentInGame, day, day * night, mapId);

        // Only two phases exist, so the next phase is always the opposite of the current one.
        v["phase"] = OverlayTokenValue.Value(phase.IsDay ? "Day" : "Night");
        v["nextphase"] = OverlayTokenValue.Value(phase.IsDay ? "Night" : "Day");
        // Countdown shows seconds under one minute and hours and minutes above that, while the
        // phase length always uses HH:MM.
        v["dncountdown"] = OverlayTokenValue.Value(Countdown(phase.UntilNextTransition));
        v["phaselength"] = OverlayTokenValue.Value(HhMm(phase.CurrentPhaseLength));
    }

    /// <summary>
    /// Adds {reboot} using <see cref="RebootScheduleCalculator"/> against the session's
    /// reboot base time + interval. Drops the token (segment dropped) when no schedule is configured.
    /// </summary>
    private void AddRebootToken(Dictionary<string, OverlayTokenValue> v)
    {
        string? baseTime;
        int? interval;
        lock (_sync)
        {
            baseTime = _rebootBaseTime;
            interval = _rebootIntervalMinutes;
        }

        // The current time is passed in UTC, the same time source EvaluateRebootWarning uses, so
        // the countdown and the warning agree.
        if (_rebootCalc.TryGetTimeUntilNextReboot(DateTime.UtcNow, baseTime, interval, out var until))
            v["reboot"] = OverlayTokenValue.Value(Countdown(until));
        else
            v["reboot"] = OverlayTokenValue.UnusableValue();
    }

    /// <summary>
    /// Plausible values used in live preview mode. Covers every token including
    /// network + modupdate, so the user sees a representative render while editing settings.
    ///
    /// Deliberately hardcoded — hitting A2S on every keystroke for the preview is overkill,
    /// and it avoids leaking "no session yet" empty values into the rendered preview.
    /// </summary>
    private static IReadOnlyDictionary<string, OverlayTokenValue> BuildPreviewSampleValues()
    {
        // A new map is built each tick so {localtime} follows the clock; the other values are
        // fixed and {modupdate} is set to show its segment.
        return new Dictionary<string, OverlayTokenValue>(StringComparer.OrdinalIgnoreCase)
        {
            ["time"] = OverlayTokenValue.Value("19:42"),
            ["localtime"] = OverlayTokenValue.Value(DateTime.Now.ToString("HH:mm", CultureInfo.InvariantCulture)),
            ["localtime12"] = OverlayTokenValue.Value(DateTime.Now.ToString("h:mm tt", CultureInfo.InvariantCulture)),
            ["phase"] = OverlayTokenValue.Value("Night"),
            ["nextphase"] = OverlayTokenValue.Value("Day"),
            ["dncountdown"] = OverlayTokenValue.Value("01:18"),
            ["phaselength"] = OverlayTokenValue.Value("03:20"),
            ["reboot"] = OverlayTokenValue.Value("02:35"),
            ["players"] = OverlayTokenValue.Value("42"),
            ["maxplayers"] = OverlayTokenValue.Value("60"),
            ["playercount"] = OverlayTokenValue.Value("42/60"),
            ["server"] = OverlayTokenValue.Value("My DayZ Server"),
            ["map"] = OverlayTokenValue.Value("Chernarus"),
            ["ping"] = OverlayTokenValue.Value("24"),
            ["query"] = OverlayTokenValue.Value("38"),
            ["modupdate"] = OverlayTokenValue.Flag(true),
        };
    }

    private static string HhMm(TimeSpan ts)
    {
        // Negative spans clamp to zero. Example: 3h20m gives "03:20" and 26h05m gives "26:05",
        // because hours come from TotalHours and are not wrapped at 24.
        if (ts < TimeSpan.Zero) ts = TimeSpan.Zero;
        return $"{(int)ts.TotalHours:00}:{ts.Minutes:00}";
    }

    private static string Countdown(TimeSpan ts)
    {
        // Negative spans clamp to zero so a reboot just passed shows "0:00" instead of a negative
        // value.
        if (ts < TimeSpan.Zero) ts = TimeSpan.Zero;
        // From 1 minute up use HH:MM ; below 1 minute use 0:SS so the UI doesn't show "00:00" flat.
        return ts.TotalMinutes >= 1.0
             ? $"{(int)ts.TotalHours:00}:{ts.Minutes:00}"
             : $"0:{ts.Seconds:00}";
    }

    // ---------- background monitor ----------

    /// <summary>
    /// Background loop owning the DayZ process probe + A2S refresh + network metrics
    /// cadence. Lifetime = the CancellationToken passed in; when the session ends on its own
    /// (process exit / startup timeout / error) the CTS is cancelled and disposed here.
    /// </summary>
    /// <param name="ipPort">"ip:port" string for the running DayZ process; may be empty for offline sessions.</param>
    /// <param name="profilePath">-profile=&lt;path&gt; to match against the running DayZ instance.</param>
    /// <param name="ownCts">The CTS the caller stored in _monitorCts.</param>
    private async Task MonitorSessionAsync(string ipPort, string profilePath, CancellationTokenSource ownCts)
    {
        // The token is read once; after EndSession disposes the source, this copy is still safe to
        // check.
        var cancellationToken = ownCts.Token;
        try
        {
            // Give DayZ process a moment to appear after launch.
            await Task.Delay(2000, cancellationToken);

            // Immediate A2S refresh on session start — don't wait for the first cadence.
            await RefreshServerDataAsync(cancellationToken);

            // Timestamps for the two phases of the start-up watch: first wait for DayZ to
            // appear at all (launchers spawn it late), then switch to grace-period teardown
            // once we've seen it.
            var waitingSinceUtc = DateTime.UtcNow;
            // Both clocks start after the initial delay and refresh, so the startup timeout and
            // grace period count from here, not from the launch itself.
            var lastSeenActiveUtc = DateTime.UtcNow;
            var everSeenProcess = false;
            // Before the process is first seen only the startup timeout applies; afterwards only
            // the grace period does.
            var loop = 0;
            while (!cancellationToken.IsCancellationRequested)
            {
                // loop counts from 1, so with DataRefreshEveryNLoops at 6 the A2S refresh runs on
                // passes 6, 12 and so on, about every 30s; the network probe runs every pass
                // without being awaited.
                loop++;
                // The process check runs on every 5s pass, and a match resets the grace timer.
                var active = _processService.IsDayZProcessActive(ipPort, profilePath);
                if (active)
                {
                    if (!everSeenProcess)
                    {
                        everSeenProcess = true;
                        _logger.LogInformation(
                            "Overlay: DayZ process detected {Seconds:F0}s after launch",
                            (DateTime.UtcNow - waitingSinceUtc).TotalSeconds);
                    }
                    // Example: last seen at 10:00:00, then gone; checks at about 10:00:05 and
                    // 10:00:10 are under 15s, and the first check at or past 10:00:15 breaks the
                    // loop.
                    lastSeenActiveUtc = DateTime.UtcNow;
                }
                else if (everSeenProcess
                    ? DateTime.UtcNow - lastSeenActiveUtc >= ProcessGracePeriod // closed gracefully
                    : DateTime.UtcNow - waitingSinceUtc >= ProcessStartupTimeout) // never started → abandoned
                {
                    if (!everSeenProcess)
                        _logger.LogWarning(
                            "Overlay: DayZ never started within {Minutes} minutes of launch; tearing down",
                            ProcessStartupTimeout.TotalMinutes);
                    // Leaving the loop with the token still live sends control to the EndSession
                    // call below.
                    break;
                }

                // Network metrics independent of the A2S cadence — these need a fast pulse to look live.
                _ = ProbeNetworkAsync(cancellationToken);

                // A2S refresh on its own cadence (~30s) to catch ServerTime drift.
                if (loop % DataRefreshEveryNLoops == 0)
                    await RefreshServerDataAsync(cancellationToken);

                // The delay observes the token, so Stop or EndSession ends the wait at once via
                // OperationCanceledException.
                await Task.Delay(BackgroundLoopInterval, cancellationToken);
            }
        }
        catch (OperationCanceledException)
        {
            // normal shutdown
            return;
        }
        catch (Exception ex)
        {
            // An unexpected error also falls through to EndSession, so a crashed monitor never
            // leaves a window with no live session behind it.
            _logger.LogWarning(ex, "Overlay: session monitor error; tearing down");
        }

        // When Stop cancelled the token, Stop owns teardown and EndSession is skipped.
        if (!cancellationToken.IsCancellationRequested)
        {
            // Reached after a process exit, a startup timeout or a monitor error.
            _logger.LogInformation("Overlay: DayZ session ended, tearing down");
            // Cascade: EndSession cancels the CTS + disposes it + closes the window (if not previewing).
            EndSession(ownCts);
        }
    }

    /// <summary>A2S refresh cadence in loop iterations (~30s at 5s per loop).</summary>
    private const int DataRefreshEveryNLoops = 6;

    /// <summary>Forces a refresh through the data mixer to update accel/playercount/name/etc.</summary>
    private async Task RefreshServerDataAsync(CancellationToken cancellationToken)
    {
        // Address and port are copied under _sync so a new session can't change them partway
        // through a refresh.
        string ip;
        int queryPort;
        lock (_sync)
        {
            ip = _ipAddress;
            queryPort = _queryPort;
        }

        // Offline sessions and servers without a query port return here, leaving the DTO
        // untouched.
        if (string.IsNullOrEmpty(ip) || queryPort <= 0) return;

        try
        {
            // A null result or one with an error is ignored, so the overlay keeps showing the last
            // good values.
            ServerData? data = await _dataMixer.ForceRefreshAsync(ip, queryPort, cancellationToken);
            if (data is null) return;
            if (!string.IsNullOrEmpty(data.Error)) return;

            // Only a successful response reaches the DTO.
            ApplyServerData(data);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            // Other failures are logged at debug only; the next refresh pass tries again.
            _logger.LogDebug(ex, "Overlay: A2S refresh failed for {Ip}:{Port}", ip, queryPort);
        }
    }

    /// <summary>
    /// One ping + one A2S query prober pair every ~5s. Ping uses <see cref="PingService"/> (ICMP),
    /// query latency is timed straight off the A2S probe. Failures are swallowed here.
    /// </summary>
    private async Task ProbeNetworkAsync(CancellationToken cancellationToken)
    {
        // Session values are copied under _sync before any awaits, so one probe always targets one
        // endpoint.
        string ip;
        int queryPort;
        bool offline;
        lock (_sync)
        {
            ip = _ipAddress;
            queryPort = _queryPort;
            offline = _offlineMode;
        }

        // Offline sessions have no server endpoint to probe — ping and query tokens are
        // reported unusable, and firing off A2S + ICMP calls every 5s would be noise.
        if (offline || string.IsNullOrEmpty(ip)) return;

        // Re-entrancy guard: skip this tick if the previous probe hasn't returned, so
        // slow probes don't pile up.
        if (Interlocked.CompareExchange(ref _probeInFlight, 1, 0) != 0) return;

        try
        {
            // Ping and query are started together and awaited together, so one probe takes about
            // as long as the slower of the two.
            var pingTask = MeasurePingAsync(ip);
            var queryTask = MeasureQueryLatencyAsync(ip, queryPort, cancellationToken);
            await Task.WhenAll(pingTask, queryTask).ConfigureAwait(false);

            lock (_netSync)
            {
                // Both values are replaced as a pair, and a failed measurement writes -1 over an
                // earlier good value, dropping that segment.
                _pingMs = pingTask.Result;
                _queryMs = queryTask.Result;
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Overlay: network probe failed for {Ip}:{Port}", ip, queryPort);
        }
        finally
        {
            // The flag is released in finally, so a failing probe can't block every later one.
            Interlocked.Exchange(ref _probeInFlight, 0);
        }
    }

    /// <summary>ICMP ping. Returns −1 on any failure so the {ping} token drops cleanly.</summary>
    private async Task<int> MeasurePingAsync(string ip)
    {
        try
        {
            // result.IsSuccess decides between the measured latency and -1.
            PingResult result = await _pingService.MeasurePingAsync(ip, 2000).ConfigureAwait(false);
            // Negative latencies clamp to 0, leaving -1 only as the failure marker.
            return result.IsSuccess ? Math.Max(0, result.LatencyMs) : -1;
        }
        catch
        {
            // Any exception becomes -1 instead of faulting the probe task.
            return -1;
        }
    }

    /// <summary>
    /// Times a one-shot A2S query round-trip. Returns −1 on failure / timeout so the
    /// {query} token drops cleanly in the template.
    /// </summary>
    private async Task<int> MeasureQueryLatencyAsync(string ip, int queryPort, CancellationToken cancellationToken)
    {
        // Missing endpoint data reports failure at once instead of opening a client.
        if (string.IsNullOrEmpty(ip) || queryPort <= 0) return -1;

        A2SProtocol? client = null;
        try
        {
            // A new client is created for each probe and disposed on every exit path.
            client = new A2SProtocol(ip, queryPort);
            // The stopwatch starts after the client is built, so only the info request round-trip
            // is timed.
            var sw = System.Diagnostics.Stopwatch.StartNew();
            var infoTask = client.GetInfoAsync();
            // If the token is cancelled, the delay ends as cancelled; WhenAny then returns it and
            // the probe reports -1.
            var timeoutTask = Task.Delay(QueryProbeTimeout, cancellationToken);

            var completed = await Task.WhenAny(infoTask, timeoutTask).ConfigureAwait(false);
            // Reference comparison tells which task won the race; anything but the info task
            // counts as a timeout.
            if (!ReferenceEquals(completed, infoTask))
            {
                // Probe timed out — dispose the client and observe any late fault.
                try { client.Dispose(); } catch { /* best effort */ }
                // Setting client to null keeps the finally block from disposing it a second time.
                client = null;
                // The continuation reads the late task's exception so a fault after the timeout is
                // observed instead of going unobserved.
                _ = infoTask.ContinueWith(
                    static t => _ = t.Exception,
                    CancellationToken.None,
                    TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously,
                    TaskScheduler.Default);
                return -1;
            }

            // Surface inner exceptions (and completes the UDP I/O cleanly).
            await infoTask.ConfigureAwait(false);
            sw.Stop();
            // Example: an info reply after 38 ms gives 38, which {query} shows.
            return (int)sw.ElapsedMilliseconds;
        }
        catch (OperationCanceledException)
        {
            return -1;
        }
        catch (Exception)
        {
            return -1;
        }
        finally
        {
            // Disposes the client on success and on failure; after a timeout client is already
            // null.
            try { client?.Dispose(); } catch { /* best effort */ }
        }
    }

    /// <summary>
    /// Pushes fresh server-level fields into the DTO under its lock. The
    /// overlay renderer reads from that same DTO every tick, so the next redraw
    /// will pick these up without further coordination.
    /// </summary>
    private void ApplyServerData(ServerData data)
    {
        lock (_dtoSync)
        {
            // An empty server name keeps the name already stored.
            if (!string.IsNullOrEmpty(data.ServerName))
                _dto.Name = data.ServerName;

            // Map and player counts are overwritten on every successful refresh, even with empty
            // or zero values.
            _dto.MapName = data.Map;
            _dto.PlayerCount = data.Players;
            _dto.MaxPlayers = data.MaxPlayers;

            // Anchor the estimate at the response timestamp minus half the query
            // round-trip latency, so the renderer's clock starts from a time that best
            // matches when the A2S response actually shipped state.
            double queryLatencySeconds = data.QueryLatencyMs / 1000.0;
            // Example: a response stamped 12:00:00.000 with an 80 ms query latency anchors
            // LastSeen at 11:59:59.960.
            _dto.LastSeen = data.Timestamp.AddSeconds(-queryLatencySeconds / 2.0);

            // Carry through the last non-empty values.
            if (!string.IsNullOrEmpty(data.InGameTime))
                _dto.ServerTime = data.InGameTime;

            // A zero acceleration keeps the previous value, and AddPhaseTokens treats values that
            // are still zero as 1.0.
            if (data.TimeAcceleration != 0.0)
                _dto.TimeAcceleration = (float)data.TimeAcceleration;

            // Night acceleration follows the same keep-last rule before being multiplied by the
            // day rate in AddPhaseTokens.
            if (data.NightTimeAcceleration != 0.0)
                _dto.NightTimeAcceleration = (float)data.NightTimeAcceleration;
        }
    }
}
