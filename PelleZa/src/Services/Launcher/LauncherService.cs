/*
 * Drives game startup for a chosen server or for a local session without one. A server launch
 * passes an ordered chain of gates (running client, silent cache cleanup, game update status, mod
 * availability before and after a server query refresh, required DLC, missing password), and any
 * refusal returns false. It then resolves the profile, writes the resolution, builds mod junctions
 * and the command line, and starts the game natively or through the Steam helper under Wine. The
 * in-memory Server is shared state: the refresh writes the database and ReloadServerFromDbAsync
 * copies the result back before junctions and arguments are built.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using Microsoft.EntityFrameworkCore;
using System.Linq;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using PelleZa.Data;
using PelleZa.Data.Entities;
using PelleZa.Data.Enums;
using PelleZa.Shared.Application.Errors;
using PelleZa.Shared.Application.Logging;
using PelleZa.Shared.Application.Results;
using PelleZa.Services.Contracts;
using PelleZa.Dialogs;
using PelleZa.Services.Dlc;
using PelleZa.Services.Localization;
using PelleZa.Services.Steam;
using PelleZa.Shared;
using PelleZa.ViewModels;

namespace PelleZa.Services.Launcher;

/// <summary>
/// DayZ launcher service implementation
/// </summary>
public class LauncherService : ILauncherService
{
    private readonly ILogger<LauncherService> _logger;
    private readonly IDbContextFactory<WelvarenDbContext> _contextFactory;
    private readonly SteamDetectionService _steamDetectionService;
    private readonly DayZVersionService _dayZVersionService;
    private readonly SteamWorkshopApiService _steamApiService;
    /// <summary>
    /// Used as a service locator: the status bar, server management, DLC ownership, Steam helper,
    /// Steam account and game resolution services are fetched at the moment they are needed. A
    /// missing optional one turns the matching step into a no-op or a fallback instead of failing
    /// construction.
    /// </summary>
    private readonly IServiceProvider _serviceProvider;
    private readonly ProfileResolutionService _profileResolutionService;
    private readonly IModAvailabilityService _modAvailabilityService;
    private readonly ISteamWorkshopDownloader _steamWorkshopDownloader;
    /// <summary>
    /// The junction manager owns the !Workshop directory under the install path; cleanup, creation
    /// and path collection all go through it with that same base path, so changing the folder name
    /// must happen in every call site at once.
    /// </summary>
    private readonly ModJunctionManager _junctionManager;
    /// <summary>
    /// The process service starts the game on the native path and is also asked about running
    /// clients by the instance check and by the presence monitor that runs after launch.
    /// </summary>
    private readonly DayZProcessService _processService;
    /// <summary>
    /// The presence service may be absent; UpdateDiscordPresenceForLaunchAsync returns at once when
    /// it is, so no settings are read and no monitor is started.
    /// </summary>
    private readonly DiscordRichPresenceService _discordRichPresence;
    private readonly SettingsService _settingsService;
    /// <summary>
    /// These three may be absent from the container; every use is guarded, which gives Manual fix
    /// behavior, no update gate and no overlay respectively.
    /// </summary>
    private readonly ModFixBehaviorService? _modFixBehaviorService;
    private readonly DayZUpdateDetectionService? _updateDetectionService;
    /// <summary>
    /// Cache cleanup feeds the silent autofix that every server launch, load and local launch runs
    /// before anything else.
    /// </summary>
    private readonly DayZCacheCleanupService _cacheCleanupService;
    private readonly PelleZa.Overlay.OverlayController? _overlayController;
    
    /// <summary>
    /// Initializes a new instance of the <see cref="LauncherService"/> class.
    /// </summary>
    public LauncherService(
        ILogger<LauncherService> logger,
        IDbContextFactory<WelvarenDbContext> contextFactory,
        SteamDetectionService steamDetectionService,
        DayZVersionService dayZVersionService,
        SteamWorkshopApiService steamApiService,
        IServiceProvider serviceProvider,
        ProfileResolutionService profileResolutionService,
        IModAvailabilityService modAvailabilityService,
        ISteamWorkshopDownloader steamWorkshopDownloader,
        ModJunctionManager junctionManager,
        DayZProcessService processService,
        DiscordRichPresenceService? discordRichPresence = null,
        SettingsService? settingsService = null,
        ModFixBehaviorService? modFixBehaviorService = null,
        DayZUpdateDetectionService? updateDetectionService = null,
        DayZCacheCleanupService? cacheCleanupService = null,
        PelleZa.Overlay.OverlayController? overlayController = null)
    {
        // Required collaborators are checked here so a missing registration fails when the
        // launcher is built rather than halfway through a launch, after dialogs have already been
        // shown.
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _contextFactory = contextFactory ?? throw new ArgumentNullException(nameof(contextFactory));
        _steamDetectionService = steamDetectionService ?? throw new ArgumentNullException(nameof(steamDetectionService));
        _dayZVersionService = dayZVersionService ?? throw new ArgumentNullException(nameof(dayZVersionService));
        _steamApiService = steamApiService ?? throw new ArgumentNullException(nameof(steamApiService));
        _serviceProvider = serviceProvider ?? throw new ArgumentNullException(nameof(serviceProvider));
        _profileResolutionService = profileResolutionService ?? throw new ArgumentNullException(nameof(profileResolutionService));
        _modAvailabilityService = modAvailabilityService ?? throw new ArgumentNullException(nameof(modAvailabilityService));
        _steamWorkshopDownloader = steamWorkshopDownloader ?? throw new ArgumentNullException(nameof(steamWorkshopDownloader));
        _junctionManager = junctionManager ?? throw new ArgumentNullException(nameof(junctionManager));
        _processService = processService ?? throw new ArgumentNullException(nameof(processService));
        _discordRichPresence = discordRichPresence;
        _settingsService = settingsService ?? throw new ArgumentNullException(nameof(settingsService));
        _modFixBehaviorService = modFixBehaviorService;
        _updateDetectionService = updateDetectionService;
        _cacheCleanupService = cacheCleanupService ?? throw new ArgumentNullException(nameof(cacheCleanupService));
        _overlayController = overlayController;
    }
    
    /// <summary>
    /// Launches DayZ with the specified server
    /// </summary>
    public async Task<bool> LaunchDayZAsync(Server server, bool useBattlEye = true, bool skipModCheck = false, CancellationToken cancellationToken = default)
    {
        // Returns false whenever a gate or the user stops the launch and true once the process has
        // started and the bookkeeping is done; real failures are thrown. skipModCheck can be
        // raised to true by AutoSkip or by the user skipping the fix, and it then reaches the
        // junction manager so missing mods are left out of the command line.
        _logger.LogInformation("Starting DayZ launch for server: {ServerName} ({IpAddress}:{GamePort})", 
            server.Name, server.IpAddress, server.GamePort);
        // Complete is only reached on a successful launch, so aborted or failed launches write no
        // timing summary.
        var launchTimer = PhaseTimer.Start("Launch");
        
        try
        {
            // Step 0: Check for existing DayZ instance
            var cancelForExistingInstance = await CheckForExistingDayZInstanceAsync(cancellationToken);
            // True means the user declined to start a second client; a failed detection returns
            // false inside the check, so the launch continues rather than blocking on an error.
            if (cancelForExistingInstance)
            {
                _logger.LogInformation("User cancelled launch due to existing DayZ instance");
                return false;
            }
            launchTimer.Mark("instance-check");

            // Step 0a: Autofix bugs if enabled (runs Fix Bugs silently before launch)
            await RunAutoFixBugsBeforeLaunchAsync();
            launchTimer.Mark("autofix");

            // Step 1: Check if DayZ is being updated
            if (!await ConfirmDayZUpdateStatusAsync(server.DayZVersionType))
            {
                // An update in progress, a user cancel, or a requested Steam update all stop the
                // launch here; only "launch anyway" or having no pending update continues.
                return false;
            }
            launchTimer.Mark("dayz-update-check");

            // Resolve fix mods behavior before mod check so AutoSkip can skip mod checking entirely
            var (resolvedBehavior, autoLaunchAfterFix) = await ResolveModFixContextAsync(server);
            // AutoSkip disables both mod checks below and, because skipModCheck is passed on, also
            // tells the junction code to leave missing mods out.
            if (resolvedBehavior == FixModsBehavior.AutoSkip)
            {
                _logger.LogDebug("AutoSkip mode: Skipping mod check for server {ServerName}", server.Name);
                skipModCheck = true;
            }

            // Capture the per-mod identity set (workshop id + hash) BEFORE the A2S refresh,
            // so we can detect whether the server actually changed its mods.
            var modSignatureBefore = await GetServerModSignatureAsync(server.Id, cancellationToken);

            // Step 2: Start the A2S refresh of the server data.
            var a2sRefreshTask = EnsureServerHasA2SDataAsync(server, cancellationToken);

            // Step 3 (first gate): Check which mods are available/unavailable while the refresh runs.
            if (!skipModCheck)
            {
                // The refresh task is not awaited yet, so this first check runs on the mod rows
                // already held in memory while the server query runs alongside it; it catches mods
                // known to be missing before the refresh finishes.
                var preRefreshDecision = await CheckModAvailabilityWithDialogAsync(server, resolvedBehavior, autoLaunchAfterFix, false, "launch", cancellationToken);
                if (preRefreshDecision == ModCheckDecision.Abort)
                {
                    // Observe the refresh that may still be in flight before bailing out.
                    try { await a2sRefreshTask; } catch { }
                    // The refresh is awaited, with any exception discarded, before returning, so
                    // the background task is observed and its database writes are done by the time
                    // the caller regains control.
                    return false;
                }
                if (preRefreshDecision == ModCheckDecision.ProceedSkippingMods)
                {
                    // From here on the second check is skipped and junction creation leaves
                    // missing mods out.
                    skipModCheck = true; // User chose to skip mods
                }
            }
            launchTimer.Mark("mod-check-1");

            // Step 4: The refresh must complete before the junctions/command line are built; then reload the
            // server's current mod set so newly discovered mods are taken into account.
            await a2sRefreshTask;
            // Awaiting the refresh before the reload guarantees the reload reads what the refresh
            // wrote; reversing these two lines would copy stale rows into the entity used for
            // junctions and arguments.
            await ReloadServerFromDbAsync(server, cancellationToken);
            launchTimer.Mark("a2s-refresh");

            var modSignatureAfter = await GetServerModSignatureAsync(server.Id, cancellationToken);
            // The second check runs only when the mod identity changed. Example: before
            // "45:aa;67:cc", after "45:ab;67:cc" because mod 45 got a new hash; the strings differ
            // and availability is checked again, while identical strings skip that round trip. A
            // failed signature read always counts as a change.
            if (!skipModCheck && !string.Equals(modSignatureBefore, modSignatureAfter, StringComparison.Ordinal))
            {
                var postRefreshDecision = await CheckModAvailabilityWithDialogAsync(server, resolvedBehavior, autoLaunchAfterFix, false, "launch after A2S refresh", cancellationToken);
                if (postRefreshDecision == ModCheckDecision.Abort)
                {
                    return false;
                }
                if (postRefreshDecision == ModCheckDecision.ProceedSkippingMods)
                {
                    skipModCheck = true;
                }
            }
            launchTimer.Mark("mod-check-2");

            // Step 4b: Warn when the server requires DLC this player might not own.
            var hasRequiredDlc = server.RequiredDlcFlags != 0;
            // Zero flags means no DLC requirement. The variable is reused as "stop the launch":
            // ConfirmRequiredDlcAsync returns false when the player declines, which negated
            // becomes true and ends the launch, while a confirmation or no missing DLC leaves it
            // false.
            if (hasRequiredDlc)
                hasRequiredDlc = !await ConfirmRequiredDlcAsync(server, cancellationToken);
            if (hasRequiredDlc)
                return false;
            launchTimer.Mark("dlc-check");

            // Step 4c: Ask for the password when the server is passworded and none is stored.
            if (server.IsPassworded && string.IsNullOrEmpty(server.Password))
            {
                // This gate runs after the reload, so it sees the refreshed password flag and
                // stored password. An empty entry is still accepted and stored, and the command
                // line then omits -password because it is empty.
                if (!await PromptAndStoreServerPasswordAsync(server, cancellationToken))
                    return false;
            }
            
            // Step 5: Resolve profile settings for the active Steam account and server.
            var profileSettings = await ResolveProfileSettingsAsync(server, cancellationToken);

            // Step 5a: Resolve profile path to absolute path BEFORE creating directories or launching
            var resolvedProfilePath = await ResolveAbsoluteProfilePathAsync(profileSettings.ProfilePath, cancellationToken);
            // A failed resolution leaves the possibly relative path in place, so directory
            // creation, the resolution write and the -profiles argument all use it as is.
            if (!string.IsNullOrEmpty(resolvedProfilePath))
            {
                profileSettings.ProfilePath = resolvedProfilePath;
            }
            else
            {
                _logger.LogWarning("Failed to resolve profile path, using original: {OriginalPath}", profileSettings.ProfilePath);
            }

            // Step 5b: Ensure profile directory exists with resolved absolute path
            await EnsureProfileDirectoryExistsAsync(profileSettings, cancellationToken);

            // Step 5c: Write the chosen game resolution into this profile.
            await ApplyGameResolutionAsync(profileSettings, cancellationToken);

            // Get DayZ installation path
            var dayZInstallDir = _dayZVersionService.GetDayZInstallationPath(server.DayZVersionType);
            // Checked only here, after profile work has already run. A missing or nonexistent
            // install directory throws DayZNotFoundException, which skips the logging catch below
            // and reaches the caller unchanged.
            if (string.IsNullOrEmpty(dayZInstallDir) || !Directory.Exists(dayZInstallDir))
            {
                throw new DayZNotFoundException($"DayZ installation not found for {server.DayZVersionType}. Please install it in Steam.");
            }
            
            // Step 6: Create junctions for mods
            var junctionBasePath = Path.Combine(dayZInstallDir, "!Workshop");
            launchTimer.Mark("profile+paths");

            // Any value other than the exact, case-sensitive "IncludeAllMods", including the
            // default "RebuildPerServer", removes the server's old junctions and creates fresh
            // ones; IncludeAllMods leaves the directory untouched and only collects paths from
            // junctions already there.
            List<string> modPaths;
            if (await _settingsService.GetOrCreateSettingAsync("WorkshopDirectoryBehavior", "RebuildPerServer", "!Workshop directory behavior: IncludeAllMods or RebuildPerServer") == "IncludeAllMods")
            {
                _logger.LogInformation("WorkshopDirectoryBehavior is 'IncludeAllMods', skipping cleanup and junction creation");
                modPaths = await _junctionManager.GetModPathsFromExistingJunctionsAsync(junctionBasePath, server, skipModCheck, cancellationToken);
            }
            else
            {
                await _junctionManager.CleanupServerJunctionsAsync(junctionBasePath, server, cancellationToken);
                modPaths = await _junctionManager.CreateModJunctionsAsync(junctionBasePath, server, skipModCheck, cancellationToken);
            }

            // Step 7: Resolve executable path
            var executableName = useBattlEye ? "DayZ_BE.exe" : "DayZ_x64.exe";
            // With BattlEye the BattlEye executable is started and BuildCommandLineArguments adds
            // tokens naming the x64 executable for it; without BattlEye the x64 executable is
            // started directly. Both must exist in the install directory.
            var executablePath = Path.Combine(dayZInstallDir, executableName);
            if (!File.Exists(executablePath))
            {
                throw new DayZNotFoundException($"Expected executable not found: {executablePath}");
            }

            // Step 8: Build command line with mods (read game-launch toggles/modes from settings)
            launchTimer.Mark("junctions");

            // Read only after the junctions exist. A stored setting that is not a valid bool or
            // int makes bool.Parse or int.Parse throw, and the launch fails at this point with
            // junctions already built.
            var launchOptions = await GetLaunchOptionsAsync();
            // includeConnect true selects the server layout of BuildCommandLineArguments; a server
            // launch never takes extra arguments.
            var arguments = BuildCommandLineArguments(
                server,
                modPaths,
                profileSettings,
                useBattlEye,
                includeConnect: true,
                extraArgsRaw: null,
                options: launchOptions,
                logger: _logger);

            // FormatArgumentsForLog masks the -password argument, so the stored server password
            // does not reach the debug log.
            _logger.LogDebug("DayZ Command Line: {CommandLine}", $"{executablePath} {FormatArgumentsForLog(arguments)}");

            // Step 9: Log the launch decision & parameters to the launcher log
            _logger.LogInformation(
                "=== DayZ Launch === ClientType: {ClientType} | ServerId: {ServerId} | Server: {ServerName} | IP:Port: {IpAddress}:{GamePort} | PlayerName: {PlayerName} | ProfilePath: {ProfilePath} | ProfileSource: {ProfileSource} | UseBattlEye: {UseBattlEye} | LaunchOptions: {LaunchOptions}",
                server.DayZVersionType,
                server.Id,
                server.Name,
                server.IpAddress,
                server.GamePort,
                profileSettings.PlayerName,
                profileSettings.ProfilePath,
                profileSettings.Source,
                useBattlEye,
                string.Join(" ", launchOptions.ToArguments()));
            
            // Step 10: Launch DayZ (through the Steam helper when running under Wine/Proton)
            if (WineHost.IsWine)
            {
                // Under Wine the executable path and arguments built above are not used; the
                // helper receives its own list with mod paths made relative, the profile path
                // translated and no BattlEye tokens.
                await LaunchViaSteamProtonAsync(server.DayZVersionType, dayZInstallDir, modPaths,
                    server, profileSettings, extraArgsRaw: null, options: launchOptions, cancellationToken: cancellationToken);
            }
            else
            {
                await _processService.LaunchProcessAsync(executablePath, arguments, server.DayZVersionType, cancellationToken);
            }

            launchTimer.Mark("dayz-started");

            // Start the in-game overlay tracking this DayZ session (best-effort, non-blocking).
            if (_overlayController is not null)
            {
                var connectionTarget = $"{server.IpAddress}:{server.GamePort}";
                _overlayController.StartForServerAsync(server, connectionTarget, profileSettings.ProfilePath);
            }

            // Step 11: Update Discord Rich Presence
            await UpdateDiscordPresenceForLaunchAsync(server, profileSettings, cancellationToken);

            // Step 12: Set Last Played timestamp
            await UpdateLastPlayedAsync(server, cancellationToken);
            launchTimer.Mark("presence+db");

            launchTimer.Complete(_logger);
            _logger.LogInformation("DayZ launched successfully for server: {ServerName} with profile: {PlayerName} ({ProfilePath})", 
                server.Name, profileSettings.PlayerName, profileSettings.ProfilePath);
            return true;
        }
        catch (Exception ex) when (!(ex is ModValidationException || ex is DayZNotFoundException || ex is JunctionCreationException))
        {
            // The filter lets the three launcher-specific exceptions pass without this log entry;
            // everything else is logged here and rethrown, so every exception still reaches the
            // caller.
            _logger.LogError(ex, "Unexpected error launching DayZ for server: {ServerName}", server.Name);
            throw;
        }
    }

    /// <summary>
    /// Loads DayZ with the server's mods without connecting to the server
    /// </summary>
    public async Task LoadDayZAsync(Server server, bool useBattlEye = true, bool skipModCheck = false, CancellationToken cancellationToken = default)
    {
        // Unlike a full launch there is no running-instance warning, and the server query refresh
        // runs after the first mod check instead of alongside it. The second check runs whenever
        // mods are not skipped, without comparing signatures. The last step hands off to
        // LaunchLocalAsync, which runs its own autofix and update check and starts the game
        // without -connect.
        _logger.LogInformation("Starting DayZ load (no connection) for server: {ServerName} ({IpAddress}:{GamePort})",
            server.Name, server.IpAddress, server.GamePort);

        try
        {
            await RunAutoFixBugsBeforeLaunchAsync();

            var (resolvedBehavior, autoLaunchAfterFix) = await ResolveModFixContextAsync(server);
            if (resolvedBehavior == FixModsBehavior.AutoSkip)
            {
                _logger.LogDebug("AutoSkip mode: Skipping mod check for server {ServerName} (Load)", server.Name);
                skipModCheck = true;
            }

            if (!skipModCheck)
            {
                var preRefreshDecision = await CheckModAvailabilityWithDialogAsync(server, resolvedBehavior, autoLaunchAfterFix, true, "load", cancellationToken);
                if (preRefreshDecision == ModCheckDecision.Abort)
                {
                    return;
                }
                if (preRefreshDecision == ModCheckDecision.ProceedSkippingMods)
                {
                    skipModCheck = true;
                }
            }

            // Awaited in sequence, then reloaded, so the second check and the mod list built below
            // see the refreshed rows.
            await EnsureServerHasA2SDataAsync(server, cancellationToken);
            await ReloadServerFromDbAsync(server, cancellationToken);

            if (!skipModCheck)
            {
                var postRefreshDecision = await CheckModAvailabilityWithDialogAsync(server, resolvedBehavior, autoLaunchAfterFix, true, "load after A2S refresh", cancellationToken);
                if (postRefreshDecision == ModCheckDecision.Abort)
                {
                    return;
                }
                if (postRefreshDecision == ModCheckDecision.ProceedSkippingMods)
                {
                    skipModCheck = true;
                }
            }

            // Mods are passed in load order with ties broken by row id, and each entry carries
            // only the workshop id. Example: rows (Id 7, LoadOrder 2), (Id 3, LoadOrder 1), (Id 5,
            // LoadOrder 1) come out as 3, 5, 7. A null collection gives an empty list, so the game
            // starts with no mods.
            var orderedMods = server.ServerMods?
                .OrderBy(m => m.LoadOrder)
                .ThenBy(m => m.Id)
                .Select(m => new LaunchModEntry(m.WorkshopId, null, null))
                .ToList() ?? new List<LaunchModEntry>();

            // serverId lets LaunchLocalAsync apply this server's profile rules; no overlay starts
            // because no local profile id is passed.
            await LaunchLocalAsync(server.DayZVersionType, orderedMods, useBattlEye: useBattlEye, serverId: server.Id, cancellationToken: cancellationToken);

            _logger.LogInformation("DayZ loaded successfully (no connection) for server: {ServerName}", server.Name);
        }
        catch (Exception ex) when (!(ex is ModValidationException || ex is DayZNotFoundException || ex is JunctionCreationException))
        {
            _logger.LogError(ex, "Unexpected error loading DayZ for server: {ServerName}", server.Name);
            throw;
        }
    }

    /// <summary>
    /// Launches DayZ locally (no server connection) with the given ordered mods
    /// </summary>
    public async Task LaunchLocalAsync(
        DayZVersionType dayZVersionType,
        IReadOnlyList<LaunchModEntry> orderedMods,
        string? extraArgs = null,
        string? profilePathOverride = null,
        bool useBattlEye = false,
        int? serverId = null,
        int? localLaunchProfileId = null,
        string? localLaunchProfileName = null,
        bool diagnostics = false,
        CancellationToken cancellationToken = default)
    {
        // orderedMods may be null; the count then logs as 0 and junction creation receives an
        // empty array.
        _logger.LogInformation("Starting local DayZ launch (branch={Branch}, diagnostics={Diag}) with {Count} mods",
            dayZVersionType, diagnostics, orderedMods?.Count ?? 0);

        await RunAutoFixBugsBeforeLaunchAsync();

        // The update gate sits outside the try, so a declined launch returns quietly and an
        // exception thrown by the gate is not logged by the catch below.
        if (!await ConfirmDayZUpdateStatusAsync(dayZVersionType))
        {
            return;
        }

        try
        {
            // Profile resolution, directory creation and the resolution write run before the
            // install check, in the same order as a server launch.
            var profileSettings = await ResolveLocalProfileSettingsAsync(serverId, profilePathOverride, cancellationToken);
            await EnsureProfileDirectoryExistsAsync(profileSettings, cancellationToken);
            await ApplyGameResolutionAsync(profileSettings, cancellationToken);

            var dayZInstallDir = _dayZVersionService.GetDayZInstallationPath(dayZVersionType);
            if (string.IsNullOrEmpty(dayZInstallDir) || !Directory.Exists(dayZInstallDir))
            {
                throw new DayZNotFoundException($"DayZ installation not found for {dayZVersionType}. Please install it in Steam.");
            }

            var junctionBasePath = Path.Combine(dayZInstallDir, "!Workshop");
            // Local launches use a separate junction method that takes the explicit ordered list
            // instead of a server.
            var modPaths = await _junctionManager.GetOrCreateJunctionsForLocalLaunchAsync(junctionBasePath, orderedMods ?? Array.Empty<LaunchModEntry>(), cancellationToken);

            var executableName = useBattlEye ? "DayZ_BE.exe" : "DayZ_x64.exe";
            // Diagnostics replaces the chosen executable only when the diagnostic build exists;
            // otherwise the BattlEye or x64 choice stays and a warning is logged.
            if (diagnostics)
            {
                if (File.Exists(Path.Combine(dayZInstallDir, "DayZDiag_x64.exe")))
                {
                    executableName = "DayZDiag_x64.exe";
                }
                else
                {
                    _logger.LogWarning("Diagnostics requested but DayZDiag_x64.exe not found in {Dir}; using {Exe}", dayZInstallDir, executableName);
                }
            }

            var executablePath = Path.Combine(dayZInstallDir, executableName);
            if (!File.Exists(executablePath))
            {
                throw new DayZNotFoundException($"Expected executable not found: {executablePath}");
            }

            var launchOptions = await GetLaunchOptionsAsync();
            // Passing null for the server selects the local layout: no -connect or -password, and
            // -mod after the launch options. The caller's extra arguments are tokenized and
            // appended last.
            var arguments = BuildCommandLineArguments(
                null,
                modPaths,
                profileSettings,
                useBattlEye,
                includeConnect: false,
                extraArgsRaw: extraArgs,
                options: launchOptions,
                logger: _logger);

            // The logged options text joins the settings-driven flags with the raw extra
            // arguments. Example: no flags enabled and extra "-foo" gives " -foo", and Trim
            // removes the leading space to leave "-foo".
            var launchOptionsText = string.Join(" ", launchOptions.ToArguments());
            if (!string.IsNullOrWhiteSpace(extraArgs))
            {
                launchOptionsText = (launchOptionsText + " " + extraArgs).Trim();
            }

            _logger.LogInformation(
                "=== DayZ Launch (Local) === ClientType: {ClientType} | ServerId: N/A | Server: Local Launch | IP:Port: N/A | PlayerName: {PlayerName} | ProfilePath: {ProfilePath} | ProfileSource: {ProfileSource} | UseBattlEye: {UseBattlEye} | LaunchOptions: {LaunchOptions}",
                dayZVersionType,
                profileSettings.PlayerName,
                profileSettings.ProfilePath,
                profileSettings.Source,
                useBattlEye,
                launchOptionsText);

            if (WineHost.IsWine)
            {
                // Local Wine launches pass no server, so the helper gets no -connect, while the
                // caller's extra arguments are still appended.
                await LaunchViaSteamProtonAsync(dayZVersionType, dayZInstallDir, modPaths,
                    null, profileSettings, extraArgsRaw: extraArgs, options: launchOptions, cancellationToken: cancellationToken);
            }
            else
            {
                await _processService.LaunchProcessAsync(executablePath, arguments, dayZVersionType, cancellationToken);
            }

            // The overlay starts only for launches that carry a local profile id; a missing name
            // is passed as an empty string.
            if (_overlayController is not null && localLaunchProfileId.HasValue)
            {
                _overlayController.StartForLocalAsync(localLaunchProfileId.Value, localLaunchProfileName ?? string.Empty, profileSettings.ProfilePath);
            }
        }
        catch (Exception ex)
        {
            // Every failure is logged once here and rethrown, including the launcher-specific
            // exceptions that the server paths leave out of their logging.
            _logger.LogError(ex, "Local DayZ launch failed");
            throw;
        }
    }

    /// <summary>
    /// Removes the mod junctions created for a server
    /// </summary>
    public async Task CleanupJunctionsAsync(Server server, CancellationToken cancellationToken = default)
    {
        // Only an empty path stops cleanup; a path to a directory that no longer exists is still
        // passed to the junction manager.
        var dayZInstallDir = _dayZVersionService.GetDayZInstallationPath(server.DayZVersionType);
        if (string.IsNullOrEmpty(dayZInstallDir))
        {
            return;
        }

        var junctionBasePath = Path.Combine(dayZInstallDir, "!Workshop");
        await _junctionManager.CleanupServerJunctionsAsync(junctionBasePath, server, cancellationToken);
    }

    /// <summary>
    /// Detects the DayZ installation path through Steam
    /// </summary>
    public string? GetDayZPath()
    {
        try
        {
            // Detection goes through the Steam install first; either lookup failing, or any
            // exception, yields null with a log entry, so callers must handle null. The result is
            // not tied to a version type, unlike GetDayZInstallationPath.
            var steamPath = _steamDetectionService.DetectSteamPath();
            if (string.IsNullOrEmpty(steamPath))
            {
                _logger.LogWarning("Steam installation not found");
                return null;
            }

            var dayZPath = _steamDetectionService.DetectDayZPath(steamPath);
            if (string.IsNullOrEmpty(dayZPath))
            {
                _logger.LogWarning("DayZ installation not found in Steam directory");
                return null;
            }

            return dayZPath;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error detecting DayZ installation");
            return null;
        }
    }

    /// <summary>
    /// Detects the BattlEye installation path through Steam
    /// </summary>
    public string? GetBattlEyePath()
    {
        try
        {
            // Same two-step detection as GetDayZPath, with the second step locating BattlEye under
            // the Steam directory.
            var steamPath = _steamDetectionService.DetectSteamPath();
            if (string.IsNullOrEmpty(steamPath))
            {
                _logger.LogWarning("Steam installation not found");
                return null;
            }

            var battlEyePath = _steamDetectionService.DetectBattlEyePath(steamPath);
            if (string.IsNullOrEmpty(battlEyePath))
            {
                _logger.LogWarning("BattlEye installation not found in Steam directory");
                return null;
            }

            return battlEyePath;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error detecting BattlEye installation");
            return null;
        }
    }
    
    /// <summary>
    /// Outcome of a pre-/post-refresh mod availability gate.
    /// </summary>
    private enum ModCheckDecision
    {
        /// <summary>All required mods are ready - proceed with the launch unchanged.</summary>
        Proceed,

        /// <summary>The user chose to skip fixing - proceed with missing mods skipped.</summary>
        ProceedSkippingMods,

        /// <summary>The launch must not proceed.</summary>
        Abort,
    }

    /// <summary>
    /// Outcome of handing the mod fix to the status bar.
    /// </summary>
    private enum ModFixDialogOutcome
    {
        /// <summary>The user skipped fixing; the launch may continue skipping mods.</summary>
        Skipped,
        /// <summary>The fix session was handed to the status bar.</summary>
        Completed,
        /// <summary>The fix could not be shown.</summary>
        Cancelled
    }

    /// <summary>
    /// Runs the available-mod check and, when something is wrong, shows the mod fix and decides how the
    /// pending launch should continue. Runs both before and after the A2S refresh.
    /// </summary>
    private async Task<ModCheckDecision> CheckModAvailabilityWithDialogAsync(
        Server server,
        FixModsBehavior resolvedBehavior,
        bool autoLaunchAfterFix,
        bool isLoadRequest,
        string phase,
        CancellationToken cancellationToken)
    {
        // Three outcomes: a failed availability result aborts with a warning; a successful result
        // with everything present proceeds; a successful result with gaps goes to the fix flow,
        // where the resolved behavior decides between abort and proceed-with-skipping.
        var modAvailabilityResult = await _modAvailabilityService.CheckModAvailabilityAsync(server, cancellationToken);

        if (modAvailabilityResult.IsSuccess && modAvailabilityResult.Value.AreModsAvailable)
        {
            return ModCheckDecision.Proceed;
        }

        if (modAvailabilityResult.IsSuccess)
        {
            // Only AutoUpdate makes the non-Manual branch start the fix on its own. AutoSkip never
            // reaches this method from the launch and load paths, because those callers skip the
            // check entirely.
            var autoStartFix = resolvedBehavior == FixModsBehavior.AutoUpdate;
            if (resolvedBehavior == FixModsBehavior.Manual)
            {
                // Manual repair: show the update/launch confirmation (server name, N mods, total size) and only
                // start once they confirm. The disk info it yields seeds the run so it doesn't fetch again.
                var diskInfo = await CalculateDiskSpaceAsync(modAvailabilityResult.Value);
                // The count adds downloads and updates; mods restorable from backups are not
                // counted. Example: 2 to download and 1 to update shows 3 mods.
                var modCount = modAvailabilityResult.Value.ModsToDownload.Count + modAvailabilityResult.Value.ModsToUpdate.Count;
                // sizeText is null when nothing has to be downloaded, for instance when only
                // backup restores are pending; otherwise it is the FormatBytes text of the summed
                // size.
                var sizeText = diskInfo.RequiredSpace > 0 ? FormatBytes(diskInfo.RequiredSpace) : null;

                // Shown as a modal dialog, marshalled to the UI dispatcher when needed. A decline
                // aborts before anything is handed to the status bar.
                if (!ShowUpdateLaunchConfirm(server, modCount, sizeText, isLoadRequest))
                {
                    _logger.LogInformation("User declined the mod-update confirm ({Phase}); launch cancelled", phase);
                    return ModCheckDecision.Abort;
                }

                // The fix starts automatically and launches once it is done, so this launch attempt stops here.
                await ShowModFixDialog(
                    server,
                    modAvailabilityResult.Value,
                    autoStartFix: true,
                    autoLaunchAfterFix: true,
                    isLoadRequest,
                    prepareOnly: false,
                    precomputedDiskInfo: diskInfo);
                // Returning Abort stops this attempt so it does not also go on to start the game
                // with mods still missing while the fix runs.
                return ModCheckDecision.Abort;
            }
            else
            {
                // The caller's auto-launch flag is passed through and no disk info is supplied, so
                // ShowModFixDialog calculates it itself.
                var fixResult = await ShowModFixDialog(
                    server,
                    modAvailabilityResult.Value,
                    autoStartFix: autoStartFix,
                    autoLaunchAfterFix,
                    isLoadRequest,
                    prepareOnly: false);
                // Only "Skip Fixing" proceeds with mods skipped; any other outcome stops this launch attempt.
                if (fixResult == ModFixDialogOutcome.Skipped)
                {
                    // User clicked "Skip Fixing" - proceed with the launch, skipping mod-related checks/junctions
                    _logger.LogInformation("User skipped mod fixing ({Phase}), continuing (missing mods will be skipped)", phase);
                    return ModCheckDecision.ProceedSkippingMods;
                }
            }
        }

        // Reached on a failed availability result, or when the non-Manual fix flow returned
        // anything other than Skipped.
        _logger.LogWarning("Cannot proceed due to mod availability issues ({Phase})", phase);
        return ModCheckDecision.Abort;
    }

    /// <summary>
    /// Refreshes the server's A2S data and checks its mods WITHOUT launching. Returns true only when all required
    /// mods are already available; otherwise the fix is handed to the status bar and false is returned.
    /// </summary>
    public async Task<bool> PrepareServerModsAsync(Server server, CancellationToken cancellationToken = default)
    {
        // Unlike the launch path there is no behavior lookup: the fix always starts automatically,
        // never launches afterwards, and runs with prepareOnly set. A failed availability result
        // returns false without showing anything.
        _logger.LogInformation("Preparing mods (no launch) for server: {ServerName}", server.Name);

        // Populate A2S data first, then reload, so the check sees the server's current mod composition.
        await EnsureServerHasA2SDataAsync(server, cancellationToken);
        await ReloadServerFromDbAsync(server, cancellationToken);

        var r = await _modAvailabilityService.CheckModAvailabilityAsync(server, cancellationToken);
        if (r.IsSuccess && r.Value.AreModsAvailable)
        {
            return true; // nothing to fix - ready to launch
        }

        if (r.IsSuccess)
        {
            // The fix runs on its own in the status bar, so the server is not ready yet.
            await ShowModFixDialog(server, r.Value, autoStartFix: true, autoLaunchAfterFix: false, isLoadRequest: false, prepareOnly: true);
        }

        return false;
    }

    /// <summary>
    /// Resolves the effective mod fix behavior and auto-launch flag for a server, accounting for the active Steam account.
    /// </summary>
    /// <param name="server">The server being launched or loaded.</param>
    /// <returns>A tuple of the resolved FixModsBehavior and the auto-launch flag.</returns>
    private async Task<(FixModsBehavior Behavior, bool AutoLaunchAfterFix)> ResolveModFixContextAsync(Server server)
    {
        // Without the behavior service every server falls back to Manual with no auto-launch,
        // which sends mod gaps through the confirm dialog in CheckModAvailabilityWithDialogAsync.
        if (_modFixBehaviorService == null)
        {
            return (FixModsBehavior.Manual, false);
        }

        int? steamAccountId = null;
        try
        {
            var steamAccountService = _serviceProvider.GetService<SteamAccountService>();
            if (steamAccountService != null)
            {
                var steamworksService = _serviceProvider.GetService<CustomSteamworksService>();
                // Steam is not initialized here; when it is not already running, steamId stays 0
                // and the most recently used account is taken instead. Any exception leaves the
                // account id null, and null is then passed to the behavior service.
                var steamId = steamworksService != null && steamworksService.IsInitialized
                    ? steamworksService.GetCurrentUserSteamID64() : 0UL;

                var steamAccount = steamId > 0UL
                    ? await steamAccountService.GetSteamAccountBySteamIdAsync(steamId)
                    : null;
                steamAccount ??= await steamAccountService.GetMostRecentSteamAccountAsync();

                steamAccountId = steamAccount?.Id;
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to get active Steam account for mod fix behavior resolution");
        }

        // Both lookups use the same account id, so behavior and auto-launch are resolved for the
        // same account.
        var behavior = await _modFixBehaviorService.GetResolvedBehaviorAsync(server, steamAccountId);
        var autoLaunch = await _modFixBehaviorService.GetResolvedAutoLaunchAsync(server, steamAccountId);

        _logger.LogDebug("Resolved mod fix behavior: {Behavior}, AutoLaunch: {AutoLaunch} for server {ServerName}",
            behavior, autoLaunch, server.Name);

        return (behavior, autoLaunch);
    }
    
    /// <summary>
    /// Hands the mod fix to the status bar and reports what happened in the returned ModFixDialogOutcome.
    /// </summary>
    /// <param name="precomputedDiskInfo">
    /// Disk/size info already calculated by the caller (e.g. the Manual-behavior confirm flow), so
    /// CalculateDiskSpaceAsync does not run twice for the same launch. When null it is calculated here.
    /// </param>
    private async Task<ModFixDialogOutcome> ShowModFixDialog(Server server, ModAvailabilityResult modAvailability, bool autoStartFix = false, bool autoLaunchAfterFix = false, bool isLoadRequest = false, bool prepareOnly = false, (long RequiredSpace, long? AvailableSpace, Dictionary<ulong, long> FileSizes)? precomputedDiskInfo = null)
    {
        try
        {
            // Reuses the caller's disk info when given, so the batched Steam API call made by the
            // Manual flow is not repeated.
            var diskInfo = precomputedDiskInfo ?? await CalculateDiskSpaceAsync(modAvailability);

            // Build the view model that drives the mod fix inside the status bar.
            var viewModel = new ModFixDialogViewModel(
                _serviceProvider.GetRequiredService<ILogger<ModFixDialogViewModel>>(),
                _modAvailabilityService,
                _steamWorkshopDownloader,
                _serviceProvider.GetRequiredService<ModSynchronizationService>(),
                _serviceProvider.GetRequiredService<IDialogService>(),
                server,
                this,
                _serviceProvider,
                _serviceProvider.GetService<ServerModHashExceptionService>(),
                autoStartFix,
                autoLaunchAfterFix,
                isLoadRequest,
                prepareOnly);
            // Disk totals and per-mod sizes are set on the view model before it is handed to the
            // status bar.
            viewModel.SetDiskSpaceInfo(diskInfo.RequiredSpace, diskInfo.AvailableSpace);
            viewModel.InitializeWithFileSizes(modAvailability, diskInfo.FileSizes);

            var hostHandled = false;

            // The status bar is optional in the container. When present, ShowSession takes the
            // session and this method returns Completed at once without waiting for downloads, so
            // callers cannot learn here whether the fix succeeded.
            var statusBar = _serviceProvider.GetService<StatusBarViewModel>();
            if (statusBar != null)
            {
                statusBar.ShowSession(viewModel);
                hostHandled = true;
                _logger.LogInformation("Handed mod fix for {ServerName} to the status bar (autoStart={AutoStart}, autoLaunch={AutoLaunch}, load={Load}, prepareOnly={Prepare})",
                    server.Name, autoStartFix, autoLaunchAfterFix, isLoadRequest, prepareOnly);
            }

            if (!hostHandled)
            {
                // Without a status bar the only feedback is the warning box listing the mods, and
                // Cancelled makes the callers abort.
                _logger.LogError("StatusBarViewModel is not available; cannot display mod fix progress for {ServerName}", server.Name);
                await ShowModAvailabilityDebugMessage(server, modAvailability);
                return ModFixDialogOutcome.Cancelled;
            }

            // No modal wait - the status bar takes over.
            return ModFixDialogOutcome.Completed;
        }
        catch (Exception ex)
        {
            // Any exception while building or handing off the session falls back the same way as a
            // missing status bar.
            _logger.LogError(ex, "Failed to start mod fix status session");
            await ShowModAvailabilityDebugMessage(server, modAvailability);
            return ModFixDialogOutcome.Cancelled;
        }
    }

    /// <summary>
    /// Confirms a "missing/old mods will be fixed before launch" update-and-launch, owned by the main window
    /// when it is loaded. Runs on the dispatcher thread when one is available.
    /// </summary>
    private bool ShowUpdateLaunchConfirm(Server server, int modCount, string? sizeText, bool isLoadRequest)
    {
        bool ShowConfirmDialog()
        {
            // A null server name shows as empty. The main window becomes the owner only when it is
            // loaded and is not the dialog itself, because WPF rejects an owner window that has
            // not been shown.
            var dialog = new UpdateLaunchConfirmDialog(server.Name ?? string.Empty, modCount, sizeText, isLoadRequest);
            var owner = System.Windows.Application.Current?.MainWindow;
            if (owner is not null && owner.IsLoaded && !ReferenceEquals(owner, dialog))
                dialog.Owner = owner;
            dialog.ShowDialog();
            return dialog.Confirmed;
        }

        // WPF windows must be created on the dispatcher thread, so a call from a worker thread is
        // marshalled with a blocking Invoke; with no application dispatcher the dialog is shown on
        // the current thread.
        var app = System.Windows.Application.Current;
        var dispatcher = app?.Dispatcher;
        if (dispatcher is null) return ShowConfirmDialog();
        if (!dispatcher.CheckAccess()) return dispatcher.Invoke(new Func<bool>(ShowConfirmDialog));
        return ShowConfirmDialog();
    }

    /// <summary>
    /// Shows the mod fix for the multiplayer Load flow and reports whether loading should proceed.
    /// </summary>
    /// <returns>True to continue with the load; false if the user cancelled the load.</returns>
    public async Task<bool> ShowModFixDialogForLoadAsync(Server server, ModAvailabilityResult modAvailability, bool autoStartFix = false, bool autoLaunchAfterFix = false)
    {
        // Only Cancelled means "don't load".
        var load = await ShowModFixDialog(server, modAvailability, autoStartFix, autoLaunchAfterFix, isLoadRequest: true);
        // Completed and Skipped both return true; only Cancelled, from a missing status bar or a
        // failed hand-off, stops the load.
        return load != ModFixDialogOutcome.Cancelled;
    }
    
    /// <summary>
    /// Shows debug message with mod availability status
    /// </summary>
    private async Task ShowModAvailabilityDebugMessage(Server server, ModAvailabilityResult modAvailability)
    {
        try
        {
            // Calculate disk space information
            var (requiredSpace, availableSpace, _) = await CalculateDiskSpaceAsync(modAvailability);
            
            // Create a simple debug message with mod lists
            var modsNeedingDownloadList = string.Join(", ", modAvailability.ModsToDownload.Select(m => m.ModName));
            var modsNeedingUpdateList = string.Join(", ", modAvailability.ModsToUpdate.Select(m => m.ModName));
            var modsFromBackupsList = string.Join(", ", modAvailability.ModsFromBackups.Select(m => m.ModName));
            
            // Disk space is computed again here, so the Steam API is queried once more for this
            // message. Sections with no mods are left out; example: one missing mod named A and
            // nothing else gives the heading line, then "Not Installed: A", then the disk line.
            var debugMessage = $"Mod availability check failed for server: {server.Name}\n\n";
            
            if (!string.IsNullOrEmpty(modsNeedingDownloadList))
                debugMessage += $"Not Installed: {modsNeedingDownloadList}\n";
            if (!string.IsNullOrEmpty(modsNeedingUpdateList))
                debugMessage += $"Needs Update: {modsNeedingUpdateList}\n";
            if (!string.IsNullOrEmpty(modsFromBackupsList))
                debugMessage += $"Backup Available: {modsFromBackupsList}\n";
            
            // With free space unknown the line shows only the requirement. Example: 1,610,612,736
            // bytes required and 21,474,836,480 free prints "Disk Space: 1.5 GB/20.0 GB
            // available".
            debugMessage += availableSpace.HasValue
                ? $"\nDisk Space: {FormatBytes(requiredSpace)}/{FormatBytes(availableSpace.Value)} available"
                : $"\nDisk Space: {FormatBytes(requiredSpace)} required, free space unknown (DayZ path unresolved)";
            
            DialogHelper.ShowWarning(debugMessage, "Mod Availability Debug");
        }
        catch (Exception ex)
        {
            // Failures here are only logged; the caller's Cancelled outcome does not change.
            _logger.LogError(ex, "Failed to show mod availability debug message");
        }
    }
    
    /// <summary>
    /// Calculates the required and available disk space for mod downloads/updates
    /// </summary>
    private async Task<(long RequiredSpace, long? AvailableSpace, Dictionary<ulong, long> FileSizes)> CalculateDiskSpaceAsync(ModAvailabilityResult modAvailability)
    {
        // Sums download and update sizes only; backup restores are not counted against disk space.
        long requiredSpace = 0;
        var fileSizes = new Dictionary<ulong, long>();
        
        // Calculate space needed for downloads and updates
        var modsNeedingSpace = modAvailability.ModsToDownload
            .Concat(modAvailability.ModsToUpdate)
            .ToList();
            
        if (modsNeedingSpace.Any())
        {
            // Batch all needing mods into a single API call instead of one API call per mod
            var workshopIds = modsNeedingSpace.Select(m => (long)m.WorkshopId).ToList();
            // Workshop ids are ulong but the API dictionary is keyed by long, so ids are cast the
            // same way on the request and on the lookup to keep the keys matching.
            var modDetailsDict = await _steamApiService.GetModDetailsAsync(workshopIds);

            foreach (var modInfo in modsNeedingSpace)
            {
                // A missing entry or a non-positive size uses the fixed estimate of 300 MiB
                // (314,572,800 bytes). Example: one mod reported at 52,428,800 bytes plus one
                // unknown gives 367,001,600 bytes required, shown as 350.0 MB.
                if (modDetailsDict.TryGetValue((long)modInfo.WorkshopId, out var mod) && mod.FileSize > 0)
                {
                    requiredSpace += mod.FileSize;
                    fileSizes[modInfo.WorkshopId] = mod.FileSize;
                }
                else
                {
                    // Fallback estimate if mod details not available
                    const long fallbackSize = 300L * 1024 * 1024;
                    requiredSpace += fallbackSize;
                    fileSizes[modInfo.WorkshopId] = fallbackSize;
                }
            }
        }
        
        // Get available disk space for the DayZ install drive
        long? availableSpace = null;
        try
        {
            // Free space is measured on the volume of the Steam-detected install, not the
            // version-specific path. An unknown path, a path without a root or a DriveInfo error
            // leaves it null, which callers show as unknown.
            var dayzPath = GetDayZPath();
            if (string.IsNullOrEmpty(dayzPath))
            {
                _logger.LogWarning("Cannot check free space: DayZ install path is unknown");
            }
            else
            {
                var driveRoot = Path.GetPathRoot(dayzPath);
                if (string.IsNullOrEmpty(driveRoot))
                {
                    _logger.LogWarning("Cannot check free space: no volume root for {Path}", dayzPath);
                }
                else
                {
                    var drive = new DriveInfo(driveRoot);
                    availableSpace = drive.AvailableFreeSpace;
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to get available disk space");
        }
        
        return (requiredSpace, availableSpace, fileSizes);
    }

    /// <summary>
    /// Formats bytes into human-readable units
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        // Negative input prints "0 B"; zero prints "0.0 B" because the loop never runs. Each step
        // divides by 1024 and the index stops at TB, so larger values stay in TB. Example: 1536
        // becomes "1.5 KB" and 5,368,709,120 becomes "5.0 GB".
        if (bytes < 0) return "0 B";

        string[] suffixes = { "B", "KB", "MB", "GB", "TB" };
        int suffixIndex = 0;
        double size = bytes;

        while (size >= 1024 && suffixIndex < suffixes.Length - 1)
        {
            size /= 1024;
            suffixIndex++;
        }

        return $"{size:F1} {suffixes[suffixIndex]}";
    }

    /// <summary>
    /// Checks DayZ update status and asks user for confirmation if an update is pending or in progress
    /// </summary>
    private async Task<bool> ConfirmDayZUpdateStatusAsync(DayZVersionType versionType)
    {
        // Returns true to continue. Any status other than InProgress and Pending continues without
        // a prompt.
        if (_updateDetectionService == null)
        {
            return true; // No detection service available, proceed
        }

        var status = await _updateDetectionService.CheckUpdateStatusAsync(versionType);

        if (status == DayZUpdateDetectionService.UpdateStatus.InProgress)
        {
            // An update in progress always blocks with no override; the progress figures come from
            // the detection service.
            var progress = await _updateDetectionService.GetUpdateProgressAsync(versionType);
            var versionName = _dayZVersionService.GetVersionDisplayName(versionType);

            var message = $"{versionName} is currently being updated.\n\n" +
                         $"Progress: {progress.ProgressPercentage:F1}% ({progress.FormattedDownloaded} / {progress.FormattedTotal})\n\n" +
                         $"Please wait for the update to complete before launching.";

            DialogHelper.ShowWarning(message, "Update In Progress");
            _logger.LogWarning("Launch blocked - DayZ {VersionType} update in progress", versionType);
            return false;
        }
        else if (status == DayZUpdateDetectionService.UpdateStatus.Pending)
        {
            var versionName = _dayZVersionService.GetVersionDisplayName(versionType);
            var message = $"{versionName} has an update waiting to be installed.\n\n" +
                         $"You can launch anyway, but the game may not work correctly until the update is installed.\n\n" +
                         $"What would you like to do?";

            // Cancel and StartUpdate both stop the launch, StartUpdate after asking Steam to
            // update and reporting whether that request started; any other result falls through
            // and launches anyway.
            var result = PelleZa.Dialogs.DayZUpdateDialog.Show(message, "Update Pending", true);

            if (result == PelleZa.Dialogs.DayZUpdateDialogResult.Cancel)
            {
                _logger.LogInformation("Launch cancelled by user - update pending");
                return false;
            }
            if (result == PelleZa.Dialogs.DayZUpdateDialogResult.StartUpdate)
            {
                var started = await _updateDetectionService.StartUpdateAsync(versionType);
                if (started)
                {
                    DialogHelper.ShowMessage("Message_UpdateRequestedInSteam", "Title_UpdateStarted", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else
                {
                    DialogHelper.ShowMessage("Message_UpdateCouldNotBeStarted", "Title_UpdateNotStarted", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                return false;
            }
            // Otherwise the user chose to launch anyway
            _logger.LogInformation("User chose to launch anyway despite pending update");
        }

        return true;
    }
    
    /// <summary>
    /// Ensures server A2S data is populated before mod checking to prevent false
    /// "server needs mods but none found" warnings
    /// </summary>
    private async Task EnsureServerHasA2SDataAsync(Server server, CancellationToken cancellationToken = default)
    {
        // Every exception, and a missing ServerManagementService, is swallowed so launch and
        // prepare flows continue on stored data. The refresh result is not read here; callers pick
        // up any rows it writes through ReloadServerFromDbAsync.
        _logger.LogDebug("Refreshing A2S data for server {ServerName} before launch to detect mod updates", server.Name);
        
        try
        {
            var serverManagementService = _serviceProvider.GetService<ServerManagementService>();
            if (serverManagementService == null)
            {
                _logger.LogWarning("ServerManagementService not available, cannot populate A2S data for server {ServerName}", server.Name);
                return;
            }

            // Always refresh the server before the pre-launch gate so changed mods are detected.
            await serverManagementService.RefreshServerAsync(server.Id);

            _logger.LogDebug("Successfully populated A2S data for server {ServerName}", server.Name);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to populate A2S data for server {ServerName}, proceeding with launch", server.Name);
            // Don't throw - allow launch to proceed even if A2S population fails
        }
    }

    /// <summary>
    /// An identity signature for the server's current mod set: each mod as "workshopId:modHash", ordered by
    /// workshop id, joined with ';'. Compared before vs. after the pre-launch A2S refresh to detect a genuine
    /// mod-set change. A read failure yields a fresh random value, so it is treated as a change.
    /// </summary>
    private async Task<string> GetServerModSignatureAsync(int serverId, CancellationToken cancellationToken)
    {
        try
        {
            // A fresh untracked context reads the stored rows, unaffected by whatever the
            // in-memory entity holds. Example: rows (67, hash "cc") and (45, hash "aa") give
            // "45:aa;67:cc", so row order in the table does not matter.
            using var snapshotContext = _contextFactory.CreateDbContext();
            var pairs = await snapshotContext.ServerMods
                .AsNoTracking()
                .Where(sm => sm.ServerId == serverId)
                .OrderBy(sm => sm.WorkshopId)
                .Select(sm => new { sm.WorkshopId, sm.ModHash })
                .ToListAsync(cancellationToken);
            return string.Join(";", pairs.Select(p => $"{p.WorkshopId}:{p.ModHash}"));
        }
        catch
        {
            return Guid.NewGuid().ToString(); // fresh per call: a failed read counts as a change
        }
    }

    /// <summary>
    /// Re-fetches the server's password, version, required DLC and mod rows into the in-memory entity, so the
    /// launch uses the data written by the A2S refresh. Only mutates the in-memory <paramref name="server"/>;
    /// on failure keeps the current data so a transient DB error cannot break launch.
    /// </summary>
    private async Task ReloadServerFromDbAsync(Server server, CancellationToken cancellationToken)
    {
        try
        {
            // Only the password, password flag, version type, DLC flags and mods are copied; name,
            // address and player count keep their in-memory values. The mod collection is cleared
            // and refilled in place, so code holding the same collection sees the new rows. A
            // missing row leaves everything unchanged.
            using var reloadContext = _contextFactory.CreateDbContext();
            var dbServer = await reloadContext.Servers
                .AsNoTracking()
                .Include(s => s.ServerMods)
                .FirstOrDefaultAsync(s => s.Id == server.Id, cancellationToken);

            if (dbServer != null)
            {
                server.IsPassworded = dbServer.IsPassworded;
                // A null stored password becomes empty, so the password gate treats it as missing
                // and prompts.
                server.Password = dbServer.Password ?? string.Empty;
                server.DayZVersionType = dbServer.DayZVersionType;
                server.RequiredDlcFlags = dbServer.RequiredDlcFlags;
                server.ServerMods.Clear();
                foreach (var mod in dbServer.ServerMods)
                {
                    server.ServerMods.Add(mod);
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to reload server after A2S refresh; proceeding with in-memory values");
        }
    }

    /// <summary>
    /// Warns about the server's required DLC that this player does not own, or that could not be
    /// determined. Launching anyway is the player's choice. Returns false when the player cancels.
    /// </summary>
    private async Task<bool> ConfirmRequiredDlcAsync(Server server, CancellationToken cancellationToken)
    {
        // With no ownership service registered the warning is skipped and the launch continues.
        var dlcOwnershipService = _serviceProvider.GetService<IDlcOwnershipService>();
        if (dlcOwnershipService is null)
            return true;

        var required = await dlcOwnershipService.GetRequiredDlcAsync(server.RequiredDlcFlags, cancellationToken);
        // Everything not reported as Installed counts as missing, including DLC whose ownership
        // could not be determined; the switch below gives those the "could not check" wording.
        var missing = required.Where(d => d.Ownership != DlcOwnership.Installed).ToList();
        if (missing.Count == 0)
            return true;

        _logger.LogInformation(
            "Server {ServerId} requires DLC the player may lack: {Dlc}",
            server.Id,
            string.Join(", ", missing.Select(d => $"{d.SteamAppId?.ToString() ?? "unknown"}={d.Ownership}")));

        // Each line fills the localized format with the DLC's localized name, or the key itself
        // when no translation exists, and its state. Example with the fallback format: a name and
        // NotOwned give "Name: not owned".
        string lineFormat = GetLocalizedString("Launch_Dlc_Line_Format", "{0}: {1}");
        var lines = missing.Select(d =>
        {
            var name = GetLocalizedString(d.NameKey, d.NameKey);
            var state = d.Ownership switch
            {
                DlcOwnership.NotOwned => GetLocalizedString("Launch_Dlc_State_NotOwned", "not owned"),
                DlcOwnership.OwnedNotInstalled => GetLocalizedString("Launch_Dlc_State_NotInstalled", "owned, not installed"),
                _ => GetLocalizedString("Launch_Dlc_State_Unknown", "could not check"),
            };
            return string.Format(lineFormat, name, state);
        });

        var message = string.Format(
            GetLocalizedString("Launch_Dlc_Warning_Message", "This server requires DLC:\n\n{0}\n\nDayZ will not let you join without it. Launch anyway?"),
            string.Join("\n", lines));
        // Only Yes continues; No or closing the box returns false and the caller stops the launch.
        var result = DialogHelper.ShowWarning(
            message,
            GetLocalizedString("Launch_Dlc_Warning_Title", "DLC required"),
            MessageBoxButton.YesNo);

        if (result != MessageBoxResult.Yes)
        {
            _logger.LogInformation("Player cancelled the launch of server {ServerId} at the DLC warning", server.Id);
            return false;
        }

        return true;
    }

    /// <summary>
    /// Asks for the password of a passworded server that has none stored and persists it for next time.
    /// </summary>
    private async Task<bool> PromptAndStoreServerPasswordAsync(Server server, CancellationToken cancellationToken)
    {
        // Builds and shows a window directly and reads the main window, so it must be called on
        // the UI thread.
        var dialog = new InputDialog(
            "Server Password Required",
            $"Enter password for:\n{server.Name}\n{server.IpAddress}:{server.GamePort}",
            string.Empty,
            true)
        {
            Owner = System.Windows.Application.Current.MainWindow
        };
        // Anything but an explicit true from ShowDialog counts as cancel and stops the launch.
        var confirmed = dialog.ShowDialog() == true;
        if (!confirmed)
        {
            _logger.LogInformation("User cancelled password entry; aborting launch for server {ServerId}", server.Id);
            return false;
        }

        var enteredPassword = dialog.Answer ?? string.Empty;
        // The in-memory entity is updated first, so this launch uses the password even when the
        // row is gone. The database copy is written only when the row exists, with UpdatedAt in
        // UTC, and a save failure propagates to the launch.
        server.Password = enteredPassword;
        using (var saveContext = _contextFactory.CreateDbContext())
        {
            var dbServer = await saveContext.Servers.FirstOrDefaultAsync(s => s.Id == server.Id, cancellationToken);
            if (dbServer != null)
            {
                dbServer.Password = enteredPassword;
                dbServer.UpdatedAt = DateTime.UtcNow;
                await saveContext.SaveChangesAsync(cancellationToken);
            }
        }
        return true;
    }

    /// <summary>
    /// Resolves launch profile settings (player name + profile path) for the active Steam account and server,
    /// falling back to defaults so a launch always proceeds.
    /// </summary>
    private async Task<ResolvedProfileSettings> ResolveProfileSettingsAsync(Server server, CancellationToken cancellationToken)
    {
        try
        {
            // Account id 0 is passed for every fallback: Steam not starting, no current Steam ID,
            // no stored account for it, or any exception, including a missing service. The catch
            // calls the resolution service again, so an exception from it there propagates.
            var steamworksService = _serviceProvider.GetRequiredService<CustomSteamworksService>();
            var steamAccountService = _serviceProvider.GetRequiredService<SteamAccountService>();

            var steamInitialized = await steamworksService.InitializeAsync();
            if (!steamInitialized)
            {
                _logger.LogWarning("Steam initialization failed, using default profile settings");
                return await _profileResolutionService.ResolveProfileSettingsAsync(0, server.Id);
            }

            var steamId = steamworksService.GetCurrentUserSteamID64();
            if (steamId == 0)
            {
                _logger.LogWarning("No Steam ID detected, using default profile settings");
                return await _profileResolutionService.ResolveProfileSettingsAsync(0, server.Id);
            }

            var steamAccount = await steamAccountService.GetSteamAccountBySteamIdAsync(steamId);
            if (steamAccount == null)
            {
                _logger.LogWarning("No Steam account found for Steam ID {SteamId}, using default profile settings", steamId);
                return await _profileResolutionService.ResolveProfileSettingsAsync(0, server.Id);
            }

            return await _profileResolutionService.ResolveProfileSettingsAsync(steamAccount.Id, server.Id);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error resolving profile settings for server {ServerId}, using defaults", server.Id);
            return await _profileResolutionService.ResolveProfileSettingsAsync(0, server.Id);
        }
    }

    /// <summary>
    /// Local (no-server) launch: active Steam account + server profile overrides when a server is given,
    /// then optional explicit profile path override (non-null, non-whitespace wins).
    /// </summary>
    private async Task<ResolvedProfileSettings> ResolveLocalProfileSettingsAsync(int? serverId, string? profilePathOverride, CancellationToken cancellationToken)
    {
        // Unlike the server path, Steam is not initialized here and nothing is caught; a missing
        // service or a failing lookup throws into LaunchLocalAsync, which logs and rethrows.
        var steamworks = _serviceProvider.GetRequiredService<CustomSteamworksService>();
        var steamAccountService = _serviceProvider.GetRequiredService<SteamAccountService>();
        var steamId = steamworks.GetCurrentUserSteamID64();

        ResolvedProfileSettings profileSettings;

        // A positive server id plus a current Steam user uses that server's profile rules and
        // wraps the source text; null, zero or negative ids take the defaults branch.
        if (serverId is > 0 && steamId != 0)
        {
            var steamAccount = await steamAccountService.GetSteamAccountBySteamIdAsync(steamId);
            if (steamAccount != null)
            {
                profileSettings = await _profileResolutionService.ResolveProfileSettingsAsync(steamAccount.Id, serverId.Value);
                profileSettings.Source = $"Local launch (Server profile override: {profileSettings.Source})";
            }
            else
            {
                // A current Steam user without a stored account gets the hard-coded default name
                // and the relative "Default" profile.
                profileSettings = new ResolvedProfileSettings { PlayerName = "Welvaren", ProfilePath = "Default", Source = "Local launch defaults" };
            }
        }
        else
        {
            profileSettings = new ResolvedProfileSettings
            {
                PlayerName = "Welvaren",
                ProfilePath = "Default",
                Source = "Local launch defaults"
            };

            // Defaults are refined per account: the player name comes from the account's
            // PlayerName setting and the profile path becomes the Steam ID followed by Default.
            // Example: Steam ID 12345 gives "12345\Default".
            if (steamId != 0)
            {
                var steamAccount = await steamAccountService.GetSteamAccountBySteamIdAsync(steamId);
                if (steamAccount != null)
                {
                    var steamNameSetting = await _settingsService.GetSettingAsync("PlayerName", "Welvaren", steamAccount.Id);
                    profileSettings.PlayerName = steamNameSetting;
                    profileSettings.ProfilePath = $"{steamAccount.SteamId}\\Default";
                    profileSettings.Source = "Local launch (SteamAccount defaults)";
                }
            }
        }

        // A non-blank override wins over every branch above and is trimmed first. It is applied
        // before absolute resolution, so a relative override is resolved the same way.
        if (!string.IsNullOrWhiteSpace(profilePathOverride))
        {
            profileSettings.ProfilePath = profilePathOverride.Trim();
            profileSettings.Source = "Local launch (explicit override)";
        }

        // When resolution fails the unresolved path is kept and used as is.
        var resolvedPath = await ResolveAbsoluteProfilePathAsync(profileSettings.ProfilePath, cancellationToken);
        if (!string.IsNullOrEmpty(resolvedPath))
        {
            profileSettings.ProfilePath = resolvedPath;
        }

        return profileSettings;
    }
    
    /// <summary>
    /// Resolves profile path to absolute path for DayZ launch
    /// </summary>
    private async Task<string?> ResolveAbsoluteProfilePathAsync(string? profilePath, CancellationToken cancellationToken)
    {
        try
        {
            // Null means "keep what you had": it is returned for an empty input, an empty result
            // from the resolution service, or any exception. Callers never receive an empty string
            // from here.
            if (string.IsNullOrEmpty(profilePath))
            {
                _logger.LogDebug("Profile path is null or empty, cannot resolve");
                return null;
            }

            var resolvedPath = await _profileResolutionService.ResolveProfilePathAsync(profilePath);
            if (!string.IsNullOrEmpty(resolvedPath))
            {
                _logger.LogDebug("Successfully resolved profile path: {OriginalPath} -> {ResolvedPath}", profilePath, resolvedPath);
                return resolvedPath;
            }

            _logger.LogWarning("ProfileResolutionService returned null for path: {ProfilePath}", profilePath);
            return null;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error resolving absolute profile path: {ProfilePath}", profilePath);
            return null;
        }
    }

    /// <summary>
    /// Writes the game resolution into this launch's profile. Best effort: a resolution write must never
    /// stop the launch.
    /// </summary>
    private async Task ApplyGameResolutionAsync(ResolvedProfileSettings profileSettings, CancellationToken cancellationToken)
    {
        // Blank paths skip the write. The setting is parsed inside the try, so an unreadable
        // ForceWindowMode value is logged and the launch goes on, whereas GetLaunchOptionsAsync
        // throws on the same value.
        if (string.IsNullOrWhiteSpace(profileSettings.ProfilePath)) return;

        try
        {
            var resolutions = _serviceProvider.GetService<GameResolutionService>();
            if (resolutions == null) return;

            // Force-to-windowed is a launcher-level setting (default OFF).
            var forceWindowed = bool.Parse(await _settingsService.GetOrCreateSettingAsync("Launcher.ForceWindowMode", "False", "Force DayZ to run in windowed mode").ConfigureAwait(false));
            var applied = await resolutions.ApplyToProfileAsync(profileSettings.ProfilePath, forceWindowed).ConfigureAwait(false);
            if (applied != null)
                _logger.LogInformation("Game resolution for this launch: {Resolution} ({Mode})", applied, forceWindowed ? "windowed" : "fullscreen");
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not apply the game resolution to {Path}", profileSettings.ProfilePath);
        }
    }

    /// <summary>
    /// Ensures profile directory exists with resolved path
    /// </summary>
    private async Task EnsureProfileDirectoryExistsAsync(ResolvedProfileSettings profileSettings, CancellationToken cancellationToken)
    {
        try
        {
            // Never throws: a false result or an exception is only logged, so the game may still
            // start with a profile directory that does not exist.
            var created = await _profileResolutionService.EnsureProfileDirectoryExistsAsync(profileSettings.ProfilePath);
            if (!created)
            {
                _logger.LogWarning("Failed to ensure profile directory exists: {ProfilePath}", profileSettings.ProfilePath);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error ensuring profile directory exists: {ProfilePath}", profileSettings.ProfilePath);
        }
    }

    /// <summary>
    /// User-facing launch options read from settings and appended to the DayZ command line.
    /// </summary>
    internal sealed record DayZLaunchOptions(bool NoSplash, bool NoPauseEnabled, int NoPauseMode,
        bool NoBenchmark, bool ScriptDebug, bool ForceWindowMode)
    {
        /// <summary>
        /// Flags come out in a fixed order and only when enabled. Example: NoSplash plus
        /// NoPauseEnabled with mode 1, everything else off, yields "-nosplash" then "-nopause=1".
        /// The record is built fresh for each launch, so setting changes apply on the next launch.
        /// </summary>
        public IEnumerable<string> ToArguments()
        {
            if (NoSplash) yield return "-nosplash";
            if (NoPauseEnabled) yield return $"-nopause={NoPauseMode}";
            if (NoBenchmark) yield return "-nobenchmark";
            if (ScriptDebug) yield return "-scriptDebug";
            if (ForceWindowMode) yield return "-window";
        }
    }

    /// <summary>
    /// Reads the launch options (Launcher.NoSplash / NoPauseEnabled / NoPauseMode / NoBenchmark /
    /// ScriptDebug / ForceWindowMode) from settings.
    /// </summary>
    private async Task<DayZLaunchOptions> GetLaunchOptionsAsync()
    {
        // Missing settings are created with these defaults, so a first launch has splash skip,
        // no-pause mode 1 and benchmark skip on. bool.Parse accepts only "True" or "False" in any
        // letter case and int.Parse only integers; anything else throws to the caller.
        var noSplash = bool.Parse(await _settingsService.GetOrCreateSettingAsync("Launcher.NoSplash", "True", "Skip DayZ splash screen"));
        var noPauseEnabled = bool.Parse(await _settingsService.GetOrCreateSettingAsync("Launcher.NoPauseEnabled", "True", "Enable No Pause option"));
        var noPauseMode = int.Parse(await _settingsService.GetOrCreateSettingAsync("Launcher.NoPauseMode", "1", "No Pause mode: 0=Graphics only, 1=Graphics and Sound"));
        var noBenchmark = bool.Parse(await _settingsService.GetOrCreateSettingAsync("Launcher.NoBenchmark", "True", "Skip DayZ benchmark"));
        var scriptDebug = bool.Parse(await _settingsService.GetOrCreateSettingAsync("Launcher.ScriptDebug", "False", "Enable DayZ script debugging"));
        var forceWindowMode = bool.Parse(await _settingsService.GetOrCreateSettingAsync("Launcher.ForceWindowMode", "False", "Force DayZ to run in windowed mode"));

        return new DayZLaunchOptions(noSplash, noPauseEnabled, noPauseMode, noBenchmark, scriptDebug, forceWindowMode);
    }

    /// <summary>
    /// Builds the DayZ_x64.exe / DayZ_BE.exe command line. Server launches add -connect (and -password for
    /// passworded servers); local launches have no server and declare the mods after the launch options.
    /// Caller-supplied extra arguments are appended last.
    /// </summary>
    internal static List<string> BuildCommandLineArguments(
        Server? server,
        List<string> modPaths,
        ResolvedProfileSettings profileSettings,
        bool useBattlEye,
        bool includeConnect,
        string? extraArgsRaw,
        DayZLaunchOptions options,
        ILogger logger)
    {
        var arguments = new List<string>();

        if (server is not null && includeConnect)
        {
            // With BattlEye the list begins with three numeric tokens and -exe naming the x64
            // executable; this layout uses 0 1 0 and the local layout 0 1 1, differing only in the
            // third token.
            if (useBattlEye)
            {
                arguments.Add("0");
                arguments.Add("1");
                arguments.Add("0");
                arguments.Add("-exe");
                arguments.Add("DayZ_x64.exe");
            }

            if (modPaths.Any())
            {
                // All mod paths form one argument, joined with semicolons in the order the
                // junction manager returned them.
                arguments.Add($"-mod={string.Join(";", modPaths)}");
            }

            arguments.Add($"-connect={server.IpAddress}:{server.GamePort}");

            // The password is sent only when the server is marked passworded and one is stored; a
            // stored password on an open server is not passed.
            if (server.IsPassworded && !string.IsNullOrEmpty(server.Password))
            {
                arguments.Add("-password=" + server.Password);
            }

            // -name is always added, even for an empty player name, while -profiles is dropped for
            // an empty path.
            arguments.Add($"-name={profileSettings.PlayerName}");
            if (!string.IsNullOrEmpty(profileSettings.ProfilePath))
            {
                arguments.Add($"-profiles={profileSettings.ProfilePath}");
            }
            arguments.AddRange(options.ToArguments());
        }
        else
        {
            if (useBattlEye)
            {
                arguments.Add("0");
                arguments.Add("1");
                arguments.Add("1");
                arguments.Add("-exe");
                arguments.Add("DayZ_x64.exe");
            }

            arguments.Add($"-name={profileSettings.PlayerName}");

            if (!string.IsNullOrEmpty(profileSettings.ProfilePath))
            {
                arguments.Add($"-profiles={profileSettings.ProfilePath}");
            }

            arguments.AddRange(options.ToArguments());

            if (modPaths.Any())
            {
                arguments.Add($"-mod={string.Join(";", modPaths)}");
            }

            // Only the local layout is logged here, before any extra arguments are appended.
            logger.LogInformation("Local launch command line parameters: {Parameters}", string.Join(" ", arguments));
        }

        if (!string.IsNullOrWhiteSpace(extraArgsRaw))
        {
            arguments.AddRange(LaunchArguments.Tokenize(extraArgsRaw));
        }

        return arguments;
    }

    /// <summary>
    /// Launches DayZ through the Steam helper when running under Wine/Proton on Linux. Mod paths are passed
    /// relative to the DayZ installation and the profile path is translated to its Proton form.
    /// </summary>
    private async Task LaunchViaSteamProtonAsync(
        DayZVersionType versionType, string dayZInstallDir, List<string> modPaths, Server? server,
        ResolvedProfileSettings profileSettings, string? extraArgsRaw, DayZLaunchOptions options, CancellationToken cancellationToken)
    {
        // A missing helper throws DayZLaunchException before anything else, and a false result
        // from the helper throws as well, so a Wine launch either starts or fails with an
        // exception.
        var helper = _serviceProvider.GetService<SteamHelperClient>();
        if (helper is null)
            throw new DayZLaunchException("Steam helper is unavailable; cannot launch DayZ under Proton on Linux.");

        // The Experimental version type selects one Steam app id; every other version type selects
        // the other.
        var appId = versionType == DayZVersionType.Experimental
            ? "1024020"
            : "221100";

        // -nolauncher comes first and no BattlEye tokens are added; the caller's BattlEye choice
        // is not passed to this method.
        var arguments = new List<string>
        {
            "-nolauncher"
        };

        if (modPaths.Any())
        {
            // Each mod path is made relative to the install directory. Example: install C:\G and
            // mod C:\G\!Workshop\@M give "!Workshop\@M"; Path.GetRelativePath leaves a path on
            // another drive absolute.
            var modString = string.Join(";", modPaths.Select(p => Path.GetRelativePath(dayZInstallDir, p)));
            arguments.Add($"-mod={modString}");
        }

        if (server is not null)
        {
            arguments.Add($"-connect={server.IpAddress}:{server.GamePort}");
            if (server.IsPassworded && !string.IsNullOrEmpty(server.Password))
            {
                arguments.Add("-password=" + server.Password);
            }
        }

        // Unlike the native command line, -name is skipped for an empty player name.
        if (!string.IsNullOrEmpty(profileSettings.PlayerName))
        {
            arguments.Add($"-name={profileSettings.PlayerName}");
        }

        if (!string.IsNullOrEmpty(profileSettings.ProfilePath))
        {
            var unixProfilePath = WineNative.ToUnix(profileSettings.ProfilePath);
            if (!string.IsNullOrEmpty(unixProfilePath))
            {
                var protonProfilePath = "Z:" + unixProfilePath.Replace('/', '\\');
                arguments.Add($"-profiles={protonProfilePath}");
                _logger.LogInformation("Profile path for Proton: {Windows} -> {Proton}", profileSettings.ProfilePath, protonProfilePath);
            }
            else
            {
                _logger.LogWarning("Could not translate the profile path for Proton; launching without -profiles: {Path}", profileSettings.ProfilePath);
            }
        }

        arguments.AddRange(options.ToArguments());

        if (!string.IsNullOrWhiteSpace(extraArgsRaw))
        {
            arguments.AddRange(LaunchArguments.Tokenize(extraArgsRaw));
        }

        _logger.LogInformation(
            "=== DayZ Launch (Linux/Proton via helper) === AppId: {AppId} | Args: {Args}",
            appId, FormatArgumentsForLog(arguments));

        // The helper's bool result is the only success signal; false throws, so callers do not
        // record presence or last-played for a launch that never began.
        if (!await helper.LaunchDayZAsync(appId, arguments, cancellationToken).ConfigureAwait(false))
            throw new DayZLaunchException("The Steam helper could not launch DayZ under Proton (is Steam signed in?).");
    }

    /// <summary>
    /// Joins command-line arguments for logging with the server password masked.
    /// </summary>
    private static string FormatArgumentsForLog(IEnumerable<string> arguments)
    {
        // Only arguments beginning with -password= in any letter case are masked; everything else,
        // including extra arguments, is logged as is. Example: "-password=abc" becomes
        // "-password=***".
        return string.Join(" ", arguments.Select(a =>
            a != null && a.StartsWith("-password=", StringComparison.OrdinalIgnoreCase) ? "-password=***" : a));
    }

    /// <summary>
    /// Updates Discord Rich Presence to show the user is playing DayZ
    /// </summary>
    private async Task UpdateDiscordPresenceForLaunchAsync(Server server, ResolvedProfileSettings profileSettings, CancellationToken cancellationToken)
    {
        // All three switches are per-account settings, created as "true" when absent; a stored
        // value bool.Parse rejects throws to the caller even though the game has already started.
        if (_discordRichPresence == null)
            return;

        // Resolve the active Steam account ID once, then read per-account "Show" settings
        var steamAccountId = await TryGetSteamAccountIdAsync().ConfigureAwait(false);
        var enableDiscordPresence = bool.Parse(await _settingsService.GetOrCreateSettingAsync("EnableDiscordPresence", "true", "Enable Discord Rich Presence", steamAccountId));
        var showPlaying = bool.Parse(await _settingsService.GetOrCreateSettingAsync("ShowPlaying", "true", "Show 'Playing DayZ' in Discord when launched", steamAccountId));
        var showServer = bool.Parse(await _settingsService.GetOrCreateSettingAsync("ShowServer", "true", "Show server information in Discord presence", steamAccountId));

        // Use the loaded mod count, falling back to the database when none are loaded
        var modCount = server.ServerMods?.Count ?? 0;
        // A server with no loaded mods triggers a count query, so the presence shows the stored
        // mod count; zero stored rows still ends at zero.
        if (modCount == 0)
        {
            using (var context = _contextFactory.CreateDbContext())
            {
                modCount = await context.ServerMods.Where(sm => sm.ServerId == server.Id).CountAsync(cancellationToken);
            }
        }

        var playerCount = server.Players;
        var ipPort = $"{server.IpAddress}:{server.GamePort}";

        _logger.LogDebug("Discord Presence launch update: ServerId={ServerId} Name={ServerName} IpPort={IpPort} Players={Players} Enable={Enable} ShowPlaying={ShowPlaying} ShowServer={ShowServer}",
            server.Id, server.Name, ipPort, playerCount, enableDiscordPresence, showPlaying, showServer);

        await _discordRichPresence.UpdatePresenceAsync(server.Name, ipPort, modCount, playerCount, true, enableDiscordPresence, showPlaying, showServer);

        // Start the playing session for revert detection
        _discordRichPresence.StartPlayingSession(server.Id, server.Name, ipPort, enableDiscordPresence, showPlaying, showServer);
        
        // Monitor DayZ process and revert presence when DayZ exits
        var monitoredIpPort = ipPort;
        // The address and profile path are captured for the monitor, which passes them to
        // IsDayZProcessActive to find the client belonging to this launch.
        var monitoredProfilePath = profileSettings.ProfilePath;
        
        // Start background task to monitor DayZ process
        _ = Task.Run(async () =>
        {
            // Runs detached: the launch returns without waiting, and the launch token stops it.
            // Cancellation during a delay throws TaskCanceledException, which ends the task
            // without reverting presence.
            try
            {
                // Give DayZ a moment to start
                await Task.Delay(2000, cancellationToken);
                
                // Only revert after ~15 s of continuous absence, so a transient miss does not end the session.
                var lastSeenActiveUtc = DateTime.UtcNow;
                // Polls every 5 s and reverts after 15 s of continuous absence. Example: last seen
                // at 20 s, missing at 25 and 30 s, and at 35 s the gap reaches 15 s and the loop
                // ends; a single sighting in between resets the clock.
                var checkInterval = TimeSpan.FromSeconds(5);
                var revertGracePeriod = TimeSpan.FromSeconds(15);

                // If the token is set between delays the loop exits normally, and presence is then
                // reverted as if the game had closed.
                while (!cancellationToken.IsCancellationRequested)
                {
                    if (_processService.IsDayZProcessActive(monitoredIpPort, monitoredProfilePath))
                        lastSeenActiveUtc = DateTime.UtcNow;
                    else if (DateTime.UtcNow - lastSeenActiveUtc >= revertGracePeriod)
                        break;

                    await Task.Delay(checkInterval, cancellationToken);
                }
                
                // DayZ process ended - revert to basic presence and end the session
                var currentEnableDiscordPresence = bool.Parse(await _settingsService.GetOrCreateSettingAsync("EnableDiscordPresence", "true", "Enable Discord Rich Presence", steamAccountId));
                // The enable switch is read again at exit, so turning presence off during play
                // clears it instead of restoring idle presence.
                if (currentEnableDiscordPresence)
                {
                    // Pass empty server info to revert to basic idle presence
                    await _discordRichPresence.UpdatePresenceAsync("", "", 0, 0, false, currentEnableDiscordPresence, true, true);
                }
                else
                {
                    // Remove the presence entirely when disabled
                    await _discordRichPresence.ClearPresenceAsync();
                }
                
                // The session ends on both paths, so the next launch starts a new one.
                _discordRichPresence.EndPlayingSession();
                _logger.LogDebug("DayZ process ended, Discord Rich Presence restored to basic");
            }
            catch (TaskCanceledException)
            {
                // Expected when app closes
            }
            catch (Exception monitorEx)
            {
                _logger.LogWarning(monitorEx, "Error monitoring DayZ process for Discord Rich Presence");
            }
        }, cancellationToken);
    }

    /// <summary>
    /// Attempts to resolve the current/most recent Steam account ID.
    /// Used to keep per-account settings (e.g., "ShowPlaying", "ShowServer") accurate.
    /// </summary>
    private async Task<int?> TryGetSteamAccountIdAsync()
    {
        // Initializes Steam only when it is not already running, then falls back to the most
        // recent account when there is no current Steam ID or no stored account for it. Any
        // exception or missing service gives null.
        try
        {
            var steamworks = _serviceProvider.GetService<CustomSteamworksService>();
            var steamAccountService = _serviceProvider.GetService<SteamAccountService>();
            if (steamworks == null || steamAccountService == null)
            {
                return null;
            }

            var initialized = steamworks.IsInitialized || await steamworks.InitializeAsync();
            if (initialized)
            {
                var steamId = steamworks.GetCurrentUserSteamID64();
                if (steamId > 0)
                {
                    var account = await steamAccountService.GetSteamAccountBySteamIdAsync(steamId);
                    if (account != null)
                    {
                        return account.Id;
                    }
                }
            }

            // Fallback: most recent account
            var latest = await steamAccountService.GetMostRecentSteamAccountAsync();
            return latest?.Id;
        }
        catch
        {
            // Tolerate failures - caller will use global defaults
            return null;
        }
    }
    
    /// <summary>
    /// Checks if there's already a DayZ instance running and asks user for confirmation.
    /// Returns true when the launch should be cancelled.
    /// </summary>
    private async Task<bool> CheckForExistingDayZInstanceAsync(CancellationToken cancellationToken)
    {
        try
        {
            // The return value is inverted: true cancels. When no connected client is detected the
            // launch proceeds without a prompt, and any exception proceeds as well.
            var (isDayZConnectedToServer, serverAddress) = _processService.FindRunningDayZConnection();

            if (!isDayZConnectedToServer)
                return false;

            // Resolve the address to the known server's name when possible.
            string? serverDisplay = null;
            if (!string.IsNullOrWhiteSpace(serverAddress))
            {
                serverDisplay = await ResolveServerDisplayAsync(serverAddress, cancellationToken).ConfigureAwait(false);
            }

            var title = GetLocalizedString("Title_DayZAlreadyRunning", "DayZ Already Running");
            string message;
            // A known server name or the address wins; otherwise running process ids are listed,
            // for example "process ID 4120, 5008"; with neither, the generic text is used. Each
            // text is localized with its own fallback.
            if (!string.IsNullOrWhiteSpace(serverDisplay))
            {
                message = string.Format(
                    GetLocalizedString("Message_DayZAlreadyRunning_WithServer", "A DayZ client is already running on {0}. Launching another instance may cause issues. Do you want to continue?"),
                    serverDisplay);
            }
            else
            {
                var pidList = _processService.GetRunningDayZProcessIds();
                message = pidList.Count > 0
                    ? string.Format(
                        GetLocalizedString("Message_DayZAlreadyRunning_WithProcess", "A DayZ client is already running (process ID {0}). If DayZ is not on screen it may have crashed and got stuck - end that process in Task Manager. Launching another instance may cause issues. Do you want to continue?"),
                        string.Join(", ", pidList))
                    : GetLocalizedString("Message_DayZAlreadyRunning", "A DayZ client is already running. Launching another instance may cause issues. Do you want to continue?");
            }

            var result = DialogHelper.ShowWarning(message, title, MessageBoxButton.YesNo);

            // Yes continues; any other answer cancels.
            return result != MessageBoxResult.Yes;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to check for existing DayZ instance");
            return false;
        }
    }

    /// <summary>
    /// Resolves a running client's target address to "server name (address)" when the server is in the
    /// user's known list; otherwise returns the address itself.
    /// </summary>
    private async Task<string?> ResolveServerDisplayAsync(string ipPort, CancellationToken cancellationToken)
    {
        try
        {
            var split = ipPort.Split(':');
            if (split.Length != 2 || !int.TryParse(split[1], out var port))
                return ipPort;

            using var context = _contextFactory.CreateDbContext();
            var server = await context.Servers
                .AsNoTracking()
                .FirstOrDefaultAsync(s => s.IpAddress == split[0] && s.GamePort == port, cancellationToken)
                .ConfigureAwait(false);

            // The first matching row is used; a blank name or no match returns the raw address,
            // and errors return it too.
            return server != null && !string.IsNullOrWhiteSpace(server.Name)
                ? $"{server.Name} ({ipPort})"
                : ipPort;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to resolve server display for existing DayZ instance");
            return ipPort;
        }
    }

    /// <summary>
    /// Gets a localized string or returns the fallback if localization is not available
    /// </summary>
    private static string GetLocalizedString(string key, string fallback)
    {
        try
        {
            // A null entry or any exception from the resource manager returns the fallback, so
            // callers always get text.
            return PelleZa.Services.Localization.LocalizationResourceManager.Instance[key] ?? fallback;
        }
        catch
        {
            return fallback;
        }
    }

    /// <summary>
    /// Autofix bugs silently before launch: clears the DayZ cache directories when the setting is enabled.
    /// Non-fatal: failures are logged; launch continues.
    /// </summary>
    private async Task RunAutoFixBugsBeforeLaunchAsync()
    {
        try
        {
            // On by default, since the setting is created as "true". TryParse is used, so an
            // unreadable value disables the cleanup instead of failing the launch.
            var autoFixValue = await _settingsService.GetOrCreateSettingAsync("Maintenance.AutoFixBugsBeforeLaunch", "true", "Run Fix Bugs silently before server launch");
            if (!bool.TryParse(autoFixValue, out var autoFixEnabled) || !autoFixEnabled)
                return;

            // Every directory the cleanup service lists is deleted; with none listed there is
            // nothing to do.
            var cacheDirs = await _cacheCleanupService.GetCacheDirectoriesAsync(null);
            if (cacheDirs.Count == 0)
                return;

            var paths = cacheDirs.Select(c => c.Path).ToList();
            // Errors only decide the log level; the launch continues either way.
            var (deletedCount, errors) = await _cacheCleanupService.ClearCacheAsync(paths);
            if (errors.Count > 0)
            {
                _logger.LogWarning("Auto Fix Bugs completed with {ErrorCount} errors", errors.Count);
            }
            else
            {
                _logger.LogInformation("Auto Fix Bugs completed (deleted {Count} cache directories)", deletedCount);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Auto Fix Bugs failed");
        }
    }

    /// <summary>
    /// Updates the last played timestamp for a server
    /// </summary>
    private async Task UpdateLastPlayedAsync(Server server, CancellationToken cancellationToken)
    {
        try
        {
            // Looked up by key in a fresh context and stamped in UTC; a missing row is ignored and
            // a save failure is only logged, leaving the already started game unaffected.
            using var context = _contextFactory.CreateDbContext();
            var dbServer = await context.Servers.FindAsync(new object[] { server.Id });
            if (dbServer is not null)
            {
                dbServer.LastPlayed = DateTime.UtcNow;
                await context.SaveChangesAsync(cancellationToken);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to update Last Played timestamp for server: {ServerName}", server.Name);
        }
    }
}
