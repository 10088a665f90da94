using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;
using PelleZa.Data;
using PelleZa.Data.Entities;
using PelleZa.Data.Enums;
using PelleZa.Dialogs;
using PelleZa.ViewModels;
using PelleZa.Shared.Application.Errors;
using PelleZa.Shared.Application.Results;
using System.Windows;
using DiscordPresence = PelleZa.Services.Discord;

namespace PelleZa.Services.Launcher;

/// <summary>
/// Service for launching DayZ with server-specific mod configurations
/// </summary>
public class LauncherService : ILauncherService
{
    private readonly ILogger<LauncherService> _logger;
    private readonly IDbContextFactory<WelvarenDbContext> _contextFactory;
    private readonly SteamDetectionService _steamDetectionService;
    private readonly DayZVersionService _dayZVersionService;
    private readonly SteamWorkshopApiService _steamApiService;
    private readonly ModBackupManager _backupManager;
    private readonly IServiceProvider _serviceProvider;
    private readonly ProfileResolutionService _profileResolutionService;
    private readonly IModAvailabilityService _modAvailabilityService;
    private readonly ISteamWorkshopDownloader _steamWorkshopDownloader;
    private readonly DiscordPresence.DiscordRichPresenceService? _discordRichPresence;
    private readonly PelleZa.Services.Settings.SettingsService _settingsService;
    private readonly ModFixBehaviorService _modFixBehaviorService;
    private readonly DayZUpdateDetectionService _updateDetectionService;

    private string _junctionBasePath;

    /// <summary>
    /// Initializes a new instance of the LauncherService
    /// </summary>
    public LauncherService(
        ILogger<LauncherService> logger,
        IDbContextFactory<WelvarenDbContext> contextFactory,
        SteamDetectionService steamDetectionService,
        DayZVersionService dayZVersionService,
        SteamWorkshopApiService steamApiService,
        ModBackupManager backupManager,
        IServiceProvider serviceProvider,
        ProfileResolutionService profileResolutionService,
        IModAvailabilityService modAvailabilityService,
        ISteamWorkshopDownloader steamWorkshopDownloader,
        DiscordPresence.DiscordRichPresenceService? discordRichPresence = null,
        PelleZa.Services.Settings.SettingsService? settingsService = null,
        ModFixBehaviorService? modFixBehaviorService = null,
        DayZUpdateDetectionService? updateDetectionService = null)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _contextFactory = contextFactory ?? throw new ArgumentNullException(nameof(contextFactory));
        _steamDetectionService = steamDetectionService ?? throw new ArgumentNullException(nameof(steamDetectionService));
        _dayZVersionService = dayZVersionService ?? throw new ArgumentNullException(nameof(dayZVersionService));
        _steamApiService = steamApiService ?? throw new ArgumentNullException(nameof(steamApiService));
        _backupManager = backupManager ?? throw new ArgumentNullException(nameof(backupManager));
        _serviceProvider = serviceProvider ?? throw new ArgumentNullException(nameof(serviceProvider));
        _profileResolutionService = profileResolutionService ?? throw new ArgumentNullException(nameof(profileResolutionService));
        _modAvailabilityService = modAvailabilityService ?? throw new ArgumentNullException(nameof(modAvailabilityService));
        _steamWorkshopDownloader = steamWorkshopDownloader ?? throw new ArgumentNullException(nameof(steamWorkshopDownloader));
        _discordRichPresence = discordRichPresence;
        // This parameter defaults to null but is still required: null throws here.
        _settingsService = settingsService ?? throw new ArgumentNullException(nameof(settingsService));
        _modFixBehaviorService = modFixBehaviorService;
        _updateDetectionService = updateDetectionService;

        // Junction storage uses the !Workshop directory in DayZ installation
        var dayZPath = GetDayZPath();
        // At construction the base is !Workshop beside the path returned by GetDayZPath. It is an
        // empty string when DayZ is not found, which makes cleanup a no-op.
        _junctionBasePath = dayZPath != null ?
            Path.Combine(Path.GetDirectoryName(dayZPath)!, "!Workshop") : "";
    }

    /// <summary>
    /// Launches DayZ with the specified server's mod configuration
    /// </summary>
    public async Task LaunchDayZAsync(Server server, bool useBattlEye = true, bool skipModCheck = false, CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("Starting DayZ launch for server: {ServerName} ({IpAddress}:{GamePort})",
            server.Name, server.IpAddress, server.GamePort);

        try
        {
            // Check if DayZ game installation has pending update
            if (_updateDetectionService != null)
            {
                // The update check runs first, so an update in progress blocks the launch before
                // any mod or database work.
                var updateStatus = await _updateDetectionService.CheckUpdateStatusAsync(server.DayZVersionType);

                if (updateStatus == DayZUpdateDetectionService.UpdateStatus.InProgress)
                {
                    var updateProgress = await _updateDetectionService.GetUpdateProgressAsync(server.DayZVersionType);
                    var versionName = _dayZVersionService.GetVersionDisplayName(server.DayZVersionType);

                    DialogHelper.ShowWarning(
                        $"{versionName} is currently being updated.\n\n" +
                        $"Progress: {updateProgress.ProgressPercentage:F1}% ({updateProgress.FormattedDownloaded} / {updateProgress.FormattedTotal})\n\n" +
                        "Please wait for the update to complete before launching.",
                        "Update In Progress");

                    _logger.LogWarning("Launch blocked - DayZ {VersionType} update in progress", server.DayZVersionType);
                    return;
                }
                else if (updateStatus == DayZUpdateDetectionService.UpdateStatus.Pending)
                {
                    var versionName = _dayZVersionService.GetVersionDisplayName(server.DayZVersionType);
                    var message = $"{versionName} has an update waiting to be installed.\n\n" +
                                  "You can launch anyway, but the game may not work correctly until the update is installed.\n\n" +
                                  "What would you like to do?";

                    var allowStart = false;
                    var result = DayZUpdateDialog.Show(message, "Update Pending", allowStart);

                    if (result == DayZUpdateDialogResult.Cancel)
                    {
                        _logger.LogInformation("Launch cancelled by user - update pending");
                        return;
                    }
                    else if (result == DayZUpdateDialogResult.StartUpdate && allowStart)
                    {
                        // Try to start update
                        var updateStarted = await _updateDetectionService.StartUpdateAsync(server.DayZVersionType);
                        if (!updateStarted)
                        {
                            DialogHelper.ShowMessage(
                                "Unable to start update programmatically. Please start the update manually in Steam.",
                                "Update Not Started",
                                MessageBoxButton.OK,
                                MessageBoxImage.Information);
                        }
                        else
                        {
                            _logger.LogInformation("Update started, waiting for completion...");
                        }
                        return;
                    }
                    else
                    {
                        _logger.LogInformation("User chose to launch anyway despite pending update");
                    }
                }
            }

            // Resolve mod fix behavior
            var resolvedBehavior = FixModsBehavior.Manual;
            var autoLaunchAfterFix = false;

            if (_modFixBehaviorService != null)
            {
                int? steamAccountId = null;
                try
                {
                    // SteamAccountService is optional here. With none registered, or on failure,
                    // steamAccountId stays null and behaviour is resolved without an account.
                    var steamAccountService = _serviceProvider.GetService<PelleZa.Services.SteamAccountService>();
                    if (steamAccountService != null)
                    {
                        var activeAccount = (await steamAccountService.GetAllSteamAccountsAsync()).FirstOrDefault(a => a.IsActive);
                        steamAccountId = activeAccount?.Id;
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Failed to get active Steam account for mod fix behavior resolution");
                }

                resolvedBehavior = await _modFixBehaviorService.GetResolvedBehaviorAsync(server, steamAccountId);
                autoLaunchAfterFix = await _modFixBehaviorService.GetResolvedAutoLaunchAsync(server, steamAccountId);

                _logger.LogInformation("Resolved mod fix behavior: {Behavior}, AutoLaunch: {AutoLaunch} for server {ServerName}", 
                    resolvedBehavior, autoLaunchAfterFix, server.Name);

                // If AutoSkip, skip mod check and proceed directly
                if (resolvedBehavior == FixModsBehavior.AutoSkip)
                {
                    _logger.LogInformation("AutoSkip mode: Skipping mod check for server {ServerName}", server.Name);
                    // AutoSkip skips both availability checks. Through skipModCheck it also makes
                    // junction creation tolerate missing mods.
                    skipModCheck = true;
                }
            }

            // Mod validation
            if (!skipModCheck)
            {
                var modAvailabilityResult = await _modAvailabilityService.CheckModAvailabilityAsync(server, cancellationToken);
                // A failed check aborts at once without the dialog. Only a successful result that
                // reports missing mods offers a fix.
                if (!modAvailabilityResult.IsSuccess || !modAvailabilityResult.Value.AreModsAvailable)
                {
                    if (!modAvailabilityResult.IsSuccess)
                    {
                        _logger.LogWarning("Cannot proceed with launch due to mod availability issues");
                        return;
                    }
                    // With AutoUpdate the dialog starts fixing by itself. The dialog is still
                    // shown and still decides whether this launch continues.
                    bool autoStartFix = resolvedBehavior == FixModsBehavior.AutoUpdate;
                    // ShowModFixDialog returns true only when the user skipped. A completed sync
                    // also returns false, so this launch stops in that case too.
                    if (await ShowModFixDialog(server, modAvailabilityResult.Value, autoStartFix, autoLaunchAfterFix, isLoadRequest: false))
                    {
                        // User skipped mod fixing, continue with launch
                        skipModCheck = true;
                        _logger.LogInformation("User skipped mod fixing, continuing with launch (missing mods will be skipped)");
                    }
                    else
                    {
                        // User cancelled mod fixing, abort launch
                        _logger.LogWarning("Cannot proceed with launch due to mod availability issues");
                        return;
                    }
                }
            }

            // Refresh A2S data so version data and mod list are current
            await EnsureServerHasA2SDataAsync(server, cancellationToken);

            // Reload server with fresh version type and passworded state from database after A2S refresh
            // This also verifies ServerMods are complete and up-to-date
            try
            {
                // The reload overwrites fields on the caller's Server instance. Password and
                // version type can change here, and later steps use the new values.
                using var reloadContext = _contextFactory.CreateDbContext();
                var reloadedServer = await reloadContext.Servers
                    .AsNoTracking()
                    .Include(s => s.ServerMods)
                    .FirstOrDefaultAsync(s => s.Id == server.Id, cancellationToken);
                if (reloadedServer != null)
                {
                    server.IsPassworded = reloadedServer.IsPassworded;
                    // A null password is stored as empty, so the prompt check below treats it as
                    // missing.
                    server.Password = reloadedServer.Password ?? string.Empty;
                    server.DayZVersionType = reloadedServer.DayZVersionType;
                    
                    // Update ServerMods to ensure we have the complete mod list from database
                    server.ServerMods.Clear();
                    foreach (var mod in reloadedServer.ServerMods)
                    {
                        server.ServerMods.Add(mod);
                    }
                }
            }
            catch (Exception ex)
            {
                // A failed reload keeps the in-memory server and continues. The second mod check
                // then runs against stale data.
                _logger.LogWarning(ex, "Failed to reload server after A2S refresh; proceeding with in-memory values");
            }

            // Second mod check after A2S refresh if user hasn't skipped
            if (!skipModCheck)
            {
                // The A2S refresh can change the mod list or hashes, so availability is checked a
                // second time. This runs only if the user did not skip the first time.
                var modAvailabilityAfterA2S = await _modAvailabilityService.CheckModAvailabilityAsync(server, cancellationToken);
                if (!modAvailabilityAfterA2S.IsSuccess || !modAvailabilityAfterA2S.Value.AreModsAvailable)
                {
                    if (!modAvailabilityAfterA2S.IsSuccess)
                    {
                        _logger.LogWarning("Cannot proceed with launch due to mod availability issues after A2S refresh");
                        return;
                    }
                    bool autoStartFix2 = resolvedBehavior == FixModsBehavior.AutoUpdate;
                    if (await ShowModFixDialog(server, modAvailabilityAfterA2S.Value, autoStartFix2, autoLaunchAfterFix, isLoadRequest: false))
                    {
                        // User skipped mod fixing, continue with launch
                        skipModCheck = true;
                        _logger.LogInformation("User skipped mod fixing after A2S refresh, continuing with launch (missing mods will be skipped)");
                    }
                    else
                    {
                        // User cancelled mod fixing, abort launch
                        _logger.LogWarning("Cannot proceed with launch due to mod availability issues after A2S refresh");
                        return;
                    }
                }
            }

            // If still passworded but we don't have a password, prompt the user
            if (server.IsPassworded && string.IsNullOrEmpty(server.Password))
            {
                var dialog = new PelleZa.Dialogs.InputDialog(
                    "Server Password Required",
                    $"Enter password for:\n{server.Name}\n{server.IpAddress}:{server.GamePort}",
                    "",
                    true)
                {
                    Owner = Application.Current.MainWindow
                };
                // ShowDialog returns bool?. Anything other than true, including null, counts as
                // cancel.
                var dialogResult = dialog.ShowDialog();
                if (dialogResult != true)
                {
                    _logger.LogInformation("User cancelled password entry; aborting launch for server {ServerId}", server.Id);
                    return;
                }
                var enteredPassword = dialog.Answer ?? string.Empty;
                server.Password = enteredPassword;

                // Persist to DB for future launches
                using (var reloadContext = _contextFactory.CreateDbContext())
                {
                    // This query is tracked, unlike the reload above, because the row is changed
                    // and saved.
                    var persisted = await reloadContext.Servers.FirstOrDefaultAsync(s => s.Id == server.Id, cancellationToken);
                    if (persisted != null)
                    {
                        persisted.Password = enteredPassword;
                        persisted.UpdatedAt = DateTime.UtcNow;
                        await reloadContext.SaveChangesAsync(cancellationToken);
                    }
                }
            }

            // Resolve profile settings (player name and profile path)
            var profileSettings = await ResolveProfileSettingsAsync(server, cancellationToken);

            // Resolve absolute profile path - handle relative paths, profile names, and Documents-relative paths
            var originalProfilePath = profileSettings.ProfilePath;
            // Resolution failure keeps the original value, so a relative or name-only profile path
            // can reach -profiles= unchanged.
            var resolvedProfilePath = await ResolveAbsoluteProfilePathAsync(profileSettings.ProfilePath, cancellationToken);
            if (!string.IsNullOrEmpty(resolvedProfilePath))
            {
                profileSettings.ProfilePath = resolvedProfilePath;
                _logger.LogDebug("Resolved profile path: {OriginalPath} -> {ResolvedPath}", originalProfilePath, resolvedProfilePath);
            }
            else
            {
                _logger.LogWarning("Failed to resolve profile path, using original: {OriginalPath}", originalProfilePath);
            }

            // Ensure profile directory exists
            await EnsureProfileDirectoryExistsAsync(profileSettings, cancellationToken);

            // Find DayZ installation (version-specific based on server's DayZVersionType)
            var dayZVersionDir = _dayZVersionService.GetDayZInstallationPath(server.DayZVersionType);
            // The installation is looked up per version type, because the server's type may have
            // changed during the reload.
            if (string.IsNullOrEmpty(dayZVersionDir) || !Directory.Exists(dayZVersionDir))
            {
                throw new DayZNotFoundException($"DayZ installation not found for {server.DayZVersionType}. Please install it in Steam.");
            }

            // Update junction base path to use version-specific directory
            _junctionBasePath = Path.Combine(dayZVersionDir, "!Workshop");
            
            // Check WorkshopDirectoryBehavior setting
            var workshopBehavior = await _settingsService.GetOrCreateSettingAsync(
                "WorkshopDirectoryBehavior",
                "RebuildPerServer",
                "!Workshop directory behavior: IncludeAllMods or RebuildPerServer",
                null);
            
            List<string> modPaths;
            // Only the exact string "IncludeAllMods" keeps existing junctions. Any other stored
            // value, including a typo, takes the cleanup-and-rebuild path.
            if (workshopBehavior == "IncludeAllMods")
            {
                // Skip cleanup - preserve all junctions in !Workshop
                _logger.LogInformation("WorkshopDirectoryBehavior is 'IncludeAllMods', skipping cleanup and junction creation");
                // Get existing junctions instead of creating new ones
                modPaths = await GetModPathsFromExistingJunctionsAsync(server, skipModCheck, cancellationToken);
            }
            else
            {
                // Clean up old junctions before creating new ones (default behavior)
                await CleanupJunctionsAsync(server, cancellationToken);
                
                // skipModCheck is true after AutoSkip or a user skip, and it then lets missing
                // mods be left out instead of throwing.
                modPaths = await CreateModJunctionsAsync(server, skipModCheck, cancellationToken);
            }

            // Use the appropriate executable (BattlEye or non-BattlEye)
            var executableName = useBattlEye ? "DayZ_BE.exe" : "DayZ_x64.exe";
            var executablePath = Path.Combine(dayZVersionDir, executableName);
            if (!File.Exists(executablePath))
            {
                throw new DayZNotFoundException("Expected executable not found: " + executablePath);
            }

            // Build command line arguments (profile name resolved from server's SteamID)
            var arguments = BuildCommandLineArguments(server, modPaths, profileSettings, useBattlEye);

            // Log command line parameters before launching
            var commandLine = $"{executablePath} {string.Join(" ", arguments.Select(MaskPasswordArgument))}";
            _logger.LogInformation("DayZ Command Line: {CommandLine}", commandLine);
            _logger.LogInformation("Profile Settings - PlayerName: {PlayerName}, ProfilePath: {ProfilePath}, Source: {Source}", 
                profileSettings.PlayerName, profileSettings.ProfilePath, profileSettings.Source);

            // Build launch options string for consolidated log
            var launchOptions = new List<string>();
            var showSettingStr = await _settingsService.GetOrCreateSettingAsync("Launcher.NoSplash", "True", "Skip DayZ splash screen");
            // bool.Parse accepts only "True" or "False" in any letter case. Any other stored value
            // throws a FormatException that aborts the launch. The same applies to int.Parse for
            // the pause mode.
            bool noSplash = bool.Parse(showSettingStr);
            showSettingStr = await _settingsService.GetOrCreateSettingAsync("Launcher.NoPauseEnabled", "True", "Enable No Pause option");
            bool noPauseEnabled = bool.Parse(showSettingStr);
            showSettingStr = await _settingsService.GetOrCreateSettingAsync("Launcher.NoPauseMode", "1", "No Pause mode: 0=Graphics only, 1=Graphics and Sound");
            int noPauseMode = int.Parse(showSettingStr);
            showSettingStr = await _settingsService.GetOrCreateSettingAsync("Launcher.NoBenchmark", "True", "Skip DayZ benchmark");
            bool noBenchmark = bool.Parse(showSettingStr);
            showSettingStr = await _settingsService.GetOrCreateSettingAsync("Launcher.ScriptDebug", "False", "Enable DayZ script debugging");
            bool scriptDebug = bool.Parse(showSettingStr);
            // These values are used only for the log line. BuildCommandLineArguments reads the
            // same settings again for the real arguments.
            var forceWindow = bool.Parse(await _settingsService.GetOrCreateSettingAsync("Launcher.ForceWindowMode", "False", "Force DayZ to run in windowed mode"));

            if (noSplash) launchOptions.Add("-nosplash");
            if (noPauseEnabled) launchOptions.Add($"-nopause={noPauseMode}");
            if (noBenchmark) launchOptions.Add("-nobenchmark");
            if (scriptDebug) launchOptions.Add("-scriptDebug");
            if (forceWindow) launchOptions.Add("-window");

            // Consolidated launch log - ClientType first, then ServerId, Server Name, IP:Port, Profile Name, Profile Path, Profile Source, UseBattlEye, Launch Options
            _logger.LogInformation("=== DayZ Launch === ClientType: {ClientType} | ServerId: {ServerId} | Server: {ServerName} | IP:Port: {IpAddress}:{GamePort} | PlayerName: {PlayerName} | ProfilePath: {ProfilePath} | ProfileSource: {ProfileSource} | UseBattlEye: {UseBattlEye} | LaunchOptions: {LaunchOptions}",
                server.DayZVersionType, server.Id, server.Name, server.IpAddress, server.GamePort,
                profileSettings.PlayerName, profileSettings.ProfilePath, profileSettings.Source, useBattlEye, string.Join(" ", launchOptions));

            // Launch DayZ
            await LaunchDayZProcessAsync(executablePath, arguments, server.DayZVersionType, cancellationToken);

            // Update Discord Rich Presence if service is available
            if (_discordRichPresence != null)
            {
                // Load Discord presence settings
                int? steamAccountId = null;
                // A null account id reads the non-account settings.
                var enableDiscordPresenceStr = await _settingsService.GetOrCreateSettingAsync("EnableDiscordPresence", "true", "Enable Discord Rich Presence", steamAccountId);
                var enableDiscordPresence = bool.Parse(enableDiscordPresenceStr);
                var showPlayingStr = await _settingsService.GetOrCreateSettingAsync("ShowPlaying", "true", "Show 'Playing DayZ' in Discord when launched", steamAccountId);
                var showPlaying = bool.Parse(showPlayingStr);
                var showServerStr = await _settingsService.GetOrCreateSettingAsync("ShowServer", "true", "Show server information in Discord presence", steamAccountId);
                var showServer = bool.Parse(showServerStr);

                // Use already loaded ServerMods or count from database
                var modCount = server.ServerMods?.Count ?? 0;
                if (modCount == 0)
                {
                    using var presenceContext = _contextFactory.CreateDbContext();
                    modCount = await presenceContext.ServerMods
                        .Where(sm => sm.ServerId == server.Id)
                        .CountAsync(cancellationToken);
                }

                var playerCount = server.Players;
                var address = $"{server.IpAddress}:{server.GamePort}";

                await _discordRichPresence.UpdatePresenceAsync(
                    server.Name,
                    address,
                    modCount,
                    playerCount,
                    isPlaying: true,
                    enableDiscordPresence: enableDiscordPresence,
                    showPlaying: showPlaying,
                    showServer: showServer);

                // Monitor DayZ process and restore Discord Rich Presence when it closes
                _ = Task.Run(async () =>
                {
                    try
                    {
                        // Wait a bit for DayZ to fully start
                        await Task.Delay(2000, cancellationToken);
                        
                        // Wait for DayZ process to exit
                        var dayZProcesses = Process.GetProcessesByName("DayZ_x64");
                        if (dayZProcesses.Length == 0)
                        {
                            dayZProcesses = Process.GetProcessesByName("DayZ_BE");
                        }

                        if (dayZProcesses.Length > 0)
                        {
                            var dayZProcess = dayZProcesses[0];
                            // WaitForExit blocks a thread-pool thread for the whole game session.
                            dayZProcess.WaitForExit();

                            // Restore Discord Rich Presence based on settings
                            // Reload setting in case it changed
                            var enableDiscordPresenceStr = await _settingsService.GetOrCreateSettingAsync("EnableDiscordPresence", "true", "Enable Discord Rich Presence", steamAccountId);
                            var enableDiscordPresence = bool.Parse(enableDiscordPresenceStr);
                            if (enableDiscordPresence)
                            {
                                // Restore basic presence (desktop client)
                                await _discordRichPresence.UpdatePresenceAsync(
                                    serverName: string.Empty,
                                    address: string.Empty,
                                    modsCount: 0,
                                    playersCount: 0,
                                    isPlaying: false,
                                    enableDiscordPresence: enableDiscordPresence,
                                    showPlaying: true,
                                    showServer: true);
                            }
                            else
                            {
                                // Clear presence if disabled
                                await _discordRichPresence.ClearPresenceAsync();
                            }

                            _logger.LogInformation("DayZ process exited, Discord Rich Presence restored to basic");
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "Error monitoring DayZ process for Discord Rich Presence");
                    }
                }, cancellationToken);
            }

            // Update server's last played timestamp
            await UpdateLastPlayedAsync(server, cancellationToken);

            _logger.LogInformation("DayZ launched successfully for server: {ServerName} with profile: {PlayerName} ({ProfilePath})", 
                server.Name, profileSettings.PlayerName, profileSettings.ProfilePath);
        }
        catch (Exception ex) when (!(ex is ModValidationException || ex is DayZNotFoundException || ex is JunctionCreationException))
        {
            _logger.LogError(ex, "Unexpected error launching DayZ for server: {ServerName}", server.Name);
            throw;
        }
    }

    /// <summary>
    /// Loads DayZ directly to server without connecting (equivalent to File > Directly > Server button)
    /// Uses the same mod setup as LaunchDayZAsync (including Fix Mods) but loads directly to server instead of using -connect.
    /// </summary>
    public async Task LoadDayZAsync(Server server, bool useBattlEye = true, bool skipModCheck = false, CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("Starting DayZ load (no connection) for server: {ServerName} ({IpAddress}:{GamePort})",
            server.Name, server.IpAddress, server.GamePort);

        try
        {
            // Resolve mod fix behavior
            var resolvedBehavior = FixModsBehavior.Manual;
            var autoLaunchAfterFix = false;

            if (_modFixBehaviorService != null)
            {
                int? steamAccountId = null;
                try
                {
                    var steamAccountService = _serviceProvider.GetService<PelleZa.Services.SteamAccountService>();
                    if (steamAccountService != null)
                    {
                        var activeAccount = (await steamAccountService.GetAllSteamAccountsAsync()).FirstOrDefault(a => a.IsActive);
                        steamAccountId = activeAccount?.Id;
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Failed to get active Steam account for mod fix behavior resolution");
                }

                resolvedBehavior = await _modFixBehaviorService.GetResolvedBehaviorAsync(server, steamAccountId);
                autoLaunchAfterFix = await _modFixBehaviorService.GetResolvedAutoLaunchAsync(server, steamAccountId);

                _logger.LogInformation("Resolved mod fix behavior: {Behavior}, AutoLaunch: {AutoLaunch} for server {ServerName} (Load)", 
                    resolvedBehavior, autoLaunchAfterFix, server.Name);

                // If AutoSkip, skip mod check and proceed directly
                if (resolvedBehavior == FixModsBehavior.AutoSkip)
                {
                    _logger.LogInformation("AutoSkip mode: Skipping mod check for server {ServerName} (Load)", server.Name);
                    skipModCheck = true;
                }
            }

            // Mod validation
            if (!skipModCheck)
            {
                var modAvailabilityResult = await _modAvailabilityService.CheckModAvailabilityAsync(server, cancellationToken);
                if (!modAvailabilityResult.IsSuccess || !modAvailabilityResult.Value.AreModsAvailable)
                {
                    if (!modAvailabilityResult.IsSuccess)
                    {
                        _logger.LogWarning("Cannot proceed with load due to mod availability issues");
                        return;
                    }
                    bool autoStartFix = resolvedBehavior == FixModsBehavior.AutoUpdate;
                    if (await ShowModFixDialog(server, modAvailabilityResult.Value, autoStartFix, autoLaunchAfterFix, isLoadRequest: true))
                    {
                        // User skipped mod fixing, continue with load
                        skipModCheck = true;
                        _logger.LogInformation("User skipped mod fixing, continuing with load (missing mods will be skipped)");
                    }
                    else
                    {
                        // User cancelled mod fixing, abort load
                        _logger.LogWarning("Cannot proceed with load due to mod availability issues");
                        return;
                    }
                }
            }

            // Refresh A2S data and reload server from database
            await EnsureServerHasA2SDataAsync(server, cancellationToken);

            // Reload server with fresh data
            try
            {
                using var reloadContext = _contextFactory.CreateDbContext();
                var reloadedServer = await reloadContext.Servers
                    .AsNoTracking()
                    .Include(s => s.ServerMods)
                    .FirstOrDefaultAsync(s => s.Id == server.Id, cancellationToken);
                if (reloadedServer != null)
                {
                    server.IsPassworded = reloadedServer.IsPassworded;
                    server.Password = reloadedServer.Password ?? string.Empty;
                    server.DayZVersionType = reloadedServer.DayZVersionType;
                    
                    // Update ServerMods to ensure we have the complete mod list from database
                    server.ServerMods.Clear();
                    foreach (var mod in reloadedServer.ServerMods)
                    {
                        server.ServerMods.Add(mod);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to reload server after A2S refresh; proceeding with in-memory values");
            }

            // Second mod check after A2S refresh
            if (!skipModCheck)
            {
                var modAvailabilityAfterA2S = await _modAvailabilityService.CheckModAvailabilityAsync(server, cancellationToken);
                if (!modAvailabilityAfterA2S.IsSuccess || !modAvailabilityAfterA2S.Value.AreModsAvailable)
                {
                    if (!modAvailabilityAfterA2S.IsSuccess)
                    {
                        _logger.LogWarning("Cannot proceed with load due to mod availability issues after A2S refresh");
                        return;
                    }
                    bool autoStartFix2 = resolvedBehavior == FixModsBehavior.AutoUpdate;
                    if (await ShowModFixDialog(server, modAvailabilityAfterA2S.Value, autoStartFix2, autoLaunchAfterFix, isLoadRequest: true))
                    {
                        // User skipped mod fixing, continue with load
                        skipModCheck = true;
                        _logger.LogInformation("User skipped mod fixing after A2S refresh, continuing with load (missing mods will be skipped)");
                    }
                    else
                    {
                        // User cancelled mod fixing, abort load
                        _logger.LogWarning("Cannot proceed with load due to mod availability issues after A2S refresh");
                        return;
                    }
                }
            }

            // Launch using LaunchLocalAsync with server mod IDs
            var modIds = server.ServerMods?.Select(m => m.WorkshopId).ToList() ?? new List<long>();
            // Load goes through the local path: no -connect and no password, and the profile is
            // resolved from serverId when a Steam id is present.
            await LaunchLocalAsync(server.DayZVersionType, modIds, null, null, useBattlEye, server.Id, cancellationToken);

            _logger.LogInformation("DayZ loaded successfully (no connection) for server: {ServerName}", server.Name);
        }
        catch (Exception ex) when (!(ex is ModValidationException || ex is DayZNotFoundException || ex is JunctionCreationException))
        {
            _logger.LogError(ex, "Unexpected error loading DayZ for server: {ServerName}", server.Name);
            throw;
        }
    }

    /// <summary>
    /// Shows the mod fix dialog to synchronize mods
    /// </summary>
    /// <returns>True if user wants to skip mod fixing and continue with launch</returns>
    private async Task<bool> ShowModFixDialog(Server server, ModAvailabilityResult modAvailability, bool autoStartFix = false, bool autoLaunchAfterFix = false, bool isLoadRequest = false)
    {
        try
        {
            // Calculate disk space requirements including actual file sizes
            var (requiredSpace, availableSpace, fileSizes) = await CalculateDiskSpaceAsync(modAvailability);

            // Create ModFixDialogViewModel with all required services
            var viewModel = new ModFixDialogViewModel(
                _serviceProvider.GetRequiredService<ILogger<ModFixDialogViewModel>>(),
                _modAvailabilityService,
                _steamWorkshopDownloader,
                _serviceProvider.GetRequiredService<Services.ModSynchronizationService>(),
                _serviceProvider.GetRequiredService<Services.Contracts.IDialogService>(),
                server,
                this,
                _serviceProvider,
                _serviceProvider.GetService<Services.ServerModHashExceptionService>(),
                autoStartFix,
                autoLaunchAfterFix,
                isLoadRequest);

            // Update title to include server name
            viewModel.Title = $"Mod Synchronization - {server.Name}";

            // Set disk space information
            viewModel.SetDiskSpaceInfo(requiredSpace, availableSpace);

            // Initialize with properly identified mods and file sizes
            viewModel.InitializeWithFileSizes(modAvailability, fileSizes);

            // Create and show the dialog
            var modFixDialog = new ModFixDialog(viewModel);
            var dialogResult = modFixDialog.ShowDialog();

            // Check if user skipped (result is true and UserSkipped is true)
            if (dialogResult == true && viewModel.UserSkipped)
            {
                _logger.LogInformation("User skipped mod fixing for server {ServerName}, proceeding with launch", server.Name);
                return true; // User skipped, continue with launch
            }
            
            if (dialogResult == true)
            {
                _logger.LogInformation("User completed mod synchronization for server {ServerName}", server.Name);
                // A finished sync reports false, so the launch method returns without starting the
                // game.
                return false; // Mod fixing completed, caller does not continue this launch
            }
            
            _logger.LogInformation("User cancelled mod synchronization for server {ServerName}", server.Name);
            return false; // User cancelled, abort launch
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to show mod fix dialog");

            // Fallback to debug message if dialog fails
            await ShowModAvailabilityDebugMessage(server, modAvailability);
            // When the dialog cannot be shown, the user gets the text summary and the launch is
            // treated as cancelled.
            return false;
        }
    }

    /// <summary>
    /// Shows the mod fix dialog for Load DayZ (no connection)
    /// </summary>
    public async Task<bool> ShowModFixDialogForLoadAsync(Server server, ModAvailabilityResult modAvailability, bool autoStartFix = false, bool autoLaunchAfterFix = false)
    {
        try
        {
            // Calculate disk space requirements including actual file sizes
            var (requiredSpace, availableSpace, fileSizes) = await CalculateDiskSpaceAsync(modAvailability);

            // Create ModFixDialogViewModel with all required services
            var viewModel = new ModFixDialogViewModel(
                _serviceProvider.GetRequiredService<ILogger<ModFixDialogViewModel>>(),
                _modAvailabilityService,
                _steamWorkshopDownloader,
                _serviceProvider.GetRequiredService<Services.ModSynchronizationService>(),
                _serviceProvider.GetRequiredService<Services.Contracts.IDialogService>(),
                server,
                this,
                _serviceProvider,
                _serviceProvider.GetService<Services.ServerModHashExceptionService>(),
                autoStartFix,
                autoLaunchAfterFix,
                isLoadRequest: true);

            // Update title to indicate this is for Load Server
            viewModel.Title = $"Mod Synchronization - {server.Name} (Load Server)";

            // Set disk space information
            viewModel.SetDiskSpaceInfo(requiredSpace, availableSpace);

            // Initialize with properly identified mods and file sizes
            viewModel.InitializeWithFileSizes(modAvailability, fileSizes);

            // Create and show the dialog
            var modFixDialog = new ModFixDialog(viewModel);
            var dialogResult = modFixDialog.ShowDialog();

            // Check if user skipped (result is true and UserSkipped is true)
            if (dialogResult == true && viewModel.UserSkipped)
            {
                _logger.LogInformation("User skipped mod fixing for Load Server {ServerName}, proceeding with load", server.Name);
                return true; // User skipped, continue with load
            }
            
            if (dialogResult == true)
            {
                _logger.LogInformation("User completed mod synchronization for Load Server {ServerName}", server.Name);
                // In contrast with ShowModFixDialog, a completed sync returns true here.
                return true; // Mod fixing completed
            }
            
            _logger.LogInformation("User cancelled mod synchronization for Load Server {ServerName}", server.Name);
            return false; // User cancelled
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to show mod fix dialog for Load Server");

            // Fallback to debug message if dialog fails
            await ShowModAvailabilityDebugMessage(server, modAvailability);
            return false;
        }
    }

    /// <summary>
    /// Shows mod availability debug information as fallback
    /// </summary>
    private async Task ShowModAvailabilityDebugMessage(Server server, ModAvailabilityResult modAvailability)
    {
        try
        {
            var (requiredSpace, availableSpace, _) = await CalculateDiskSpaceAsync(modAvailability);

            var missingMods = string.Join(", ", modAvailability.ModsToDownload.Select(m => m.ModName));
            var outdatedMods = string.Join(", ", modAvailability.ModsToUpdate.Select(m => m.ModName));
            var backupMods = string.Join(", ", modAvailability.ModsFromBackups.Select(m => m.ModName));

            var message = $"Mod availability check failed for server: {server.Name}\n\n";

            if (!string.IsNullOrEmpty(missingMods))
            {
                message += $"Not Installed: {missingMods}\n";
            }

            if (!string.IsNullOrEmpty(outdatedMods))
            {
                message += $"Needs Update: {outdatedMods}\n";
            }

            if (!string.IsNullOrEmpty(backupMods))
            {
                message += $"Backup Available: {backupMods}\n";
            }

            message += $"\nDisk Space: {FormatBytes(requiredSpace)}/{FormatBytes(availableSpace)} available";

            DialogHelper.ShowWarning(message, "Mod Availability Debug");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to show mod availability debug message");
        }
    }

    /// <summary>
    /// Calculates disk space requirements for mod operations and returns file sizes for each mod
    /// </summary>
    /// <returns>Tuple containing (requiredSpace, availableSpace, fileSizes dictionary)</returns>
    private async Task<(long RequiredSpace, long AvailableSpace, Dictionary<ulong, long> FileSizes)> CalculateDiskSpaceAsync(
        ModAvailabilityResult modAvailability)
    {
        // Both missing and outdated mods count toward the required space. Sizes are summed in
        // bytes.
        long requiredSpace = 0;
        var fileSizes = new Dictionary<ulong, long>();

        // Get workshop IDs for mods that need space
        var modsNeedingSpace = modAvailability.ModsToDownload.Concat(modAvailability.ModsToUpdate);

        if (modsNeedingSpace.Any())
        {
            // Get file sizes from Steam API
            var workshopIds = modsNeedingSpace.Select(m => (long)m.WorkshopId).ToList();
            var modDetails = await _steamApiService.GetModDetailsAsync(workshopIds);

            foreach (var mod in modsNeedingSpace)
            {
                if (modDetails.TryGetValue((long)mod.WorkshopId, out var details))
                {
                    // A zero or negative size, or a mod absent from the API reply, counts as 300 *
                    // 1024 * 1024 = 314,572,800 bytes.
                    if (details.FileSize > 0)
                    {
                        requiredSpace += details.FileSize;
                        fileSizes[mod.WorkshopId] = details.FileSize;
                    }
                    else
                    {
                        // Fallback to estimated size if file size is not available
                        var estimatedSize = 300 * 1024 * 1024L; // 300MB default
                        requiredSpace += estimatedSize;
                        fileSizes[mod.WorkshopId] = estimatedSize;
                    }
                }
                else
                {
                    // Fallback to estimated size if mod details are not available
                    var estimatedSize = 300 * 1024 * 1024L; // 300MB default
                    requiredSpace += estimatedSize;
                    fileSizes[mod.WorkshopId] = estimatedSize;
                }
            }
        }

        // Free space stays 0 when DayZ is not found or the drive query fails. It is measured on
        // the drive of GetDayZPath, not the version-specific directory.
        var availableSpace = 0L;
        try
        {
            var dayZPath = GetDayZPath();
            if (!string.IsNullOrEmpty(dayZPath))
            {
                var driveInfo = new DriveInfo(Path.GetPathRoot(dayZPath)!);
                availableSpace = driveInfo.AvailableFreeSpace;
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to get available disk space");
        }

        return (requiredSpace, availableSpace, fileSizes);
    }

    /// <summary>
    /// Formats bytes to human readable format
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        // Negative input prints "0 B". Each step divides by 1024 and stops at TB. Example: 1536
        // gives "1.5 KB", and 5 * 1024^4 gives "5.0 TB".
        if (bytes < 0) return "0 B";
        string[] sizes = { "B", "KB", "MB", "GB", "TB" };
        double len = bytes;
        int order = 0;
        while (len >= 1024 && order < sizes.Length - 1)
        {
            order++;
            len = len / 1024;
        }
        return $"{len:F1} {sizes[order]}";
    }

    /// <summary>
    /// Ensures server has A2S data (version info) by refreshing it before launch.
    /// </summary>
    private async Task EnsureServerHasA2SDataAsync(Server server, CancellationToken cancellationToken = default)
    {
        // Always refresh so VersionData is up-to-date
        // This is critical because server's mod hash changes when mods are updated
        // Without fresh VersionData, mod hash comparison will be incorrect
        _logger.LogInformation("Refreshing A2S data for server {ServerName} before launch to detect mod updates", server.Name);
        
        try
        {
            // Without a registered ServerManagementService the refresh is skipped and launch
            // continues with existing data.
            var serverManagementService = _serviceProvider.GetService<ServerManagementService>();
            if (serverManagementService == null)
            {
                _logger.LogWarning("ServerManagementService not available, cannot populate A2S data for server {ServerName}", server.Name);
                return;
            }

            // Force immediate refresh (don't wait for background refresh)
            await serverManagementService.RefreshServerAsync(server.Id);
            
            _logger.LogInformation("Successfully populated A2S data for server {ServerName}", server.Name);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to populate A2S data for server {ServerName}, proceeding with launch", server.Name);
            // Don't throw - allow launch to continue even if A2S refresh fails
        }
    }

    /// <summary>
    /// Gets the DayZ installation path if available
    /// </summary>
    public string? GetDayZPath()
    {
        try
        {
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
    /// Gets the BattlEye installation path if available
    /// </summary>
    public string? GetBattlEyePath()
    {
        try
        {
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
    /// Removes junctions in the DayZ !Workshop directory that do not belong to the server's mods
    /// </summary>
    public async Task CleanupJunctionsAsync(Server server, CancellationToken cancellationToken = default)
    {
        // Cleanup does nothing when the base path is empty or does not exist yet.
        // CreateModJunctionsAsync creates the directory afterwards.
        if (string.IsNullOrEmpty(_junctionBasePath) || !Directory.Exists(_junctionBasePath))
            return;

        _logger.LogInformation("Cleaning up junctions for server: {ServerName}", server.Name);

        try
        {
            // Get current mod names for this server
            using var context = _contextFactory.CreateDbContext();
            // The rows are materialised first because GetServerModJunctionPath runs in memory and
            // cannot be translated to SQL. The kept names come from the same function that creates
            // junctions, so a folder survives only if creation would produce exactly that name.
            var currentModNames = (await context.ServerMods
                .Where(sm => sm.ServerId == server.Id)
                .ToListAsync(cancellationToken))
                .Select(sm => Path.GetFileName(GetServerModJunctionPath(sm.Name, sm.WorkshopId)))
                .ToHashSet();

            // Remove junctions that are no longer needed
            foreach (var junctionDir in Directory.GetDirectories(_junctionBasePath))
            {
                var folderName = Path.GetFileName(junctionDir);

                // Anything under !Workshop not in the kept set is removed, including plain
                // directories. Those are deleted recursively with their contents.
                if (!currentModNames.Contains(folderName))
                {
                    try
                    {
                        if (JunctionUtils.IsJunction(junctionDir))
                        {
                            JunctionUtils.DeleteJunction(junctionDir);
                        }
                        else
                        {
                            // Try to delete as directory as a fallback
                            Directory.Delete(junctionDir, true);
                        }
                    }
                    catch (Exception ex)
                    {
                        // A folder that cannot be deleted is logged and skipped, so cleanup
                        // continues with the rest. Only errors outside the loop abort the launch.
                        _logger.LogWarning(ex, "Failed to delete old junction: {JunctionPath}", junctionDir);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error during junction cleanup for server: {ServerName}", server.Name);
            throw;
        }
    }

    /// <summary>
    /// Creates symbolic links for all mods in the server configuration
    /// </summary>
    /// <param name="server">Server configuration</param>
    /// <param name="skipMissingMods">If true, skip mods that are not installed locally instead of throwing exception</param>
    /// <param name="cancellationToken">Cancellation token</param>
    private async Task<List<string>> CreateModJunctionsAsync(Server server, bool skipMissingMods = false, CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("Creating mod junctions for server: {ServerName} (skipMissingMods: {SkipMissing})", server.Name, skipMissingMods);

        var modPaths = new List<string>();

        // Create junction base directory if it doesn't exist
        if (!Directory.Exists(_junctionBasePath))
        {
            Directory.CreateDirectory(_junctionBasePath);
            // The Hidden attribute is applied only when the directory is newly created.
            // SetAttributes replaces the directory's attributes with Hidden alone.
            File.SetAttributes(_junctionBasePath, FileAttributes.Hidden);
        }

        using var context = _contextFactory.CreateDbContext();

        // Get server mods
        var serverMods = await context.ServerMods
            .Where(sm => sm.ServerId == server.Id)
            .ToListAsync(cancellationToken);

        foreach (var serverMod in serverMods)
        {
            // Check if mod is installed
            var installedMod = await context.InstalledMods
                .FirstOrDefaultAsync(im => im.WorkshopId == serverMod.WorkshopId, cancellationToken);

            // A null installation path means not installed. It is skipped only when
            // skipMissingMods is set, and the mod then gets neither a junction nor a -mod= entry.
            if (installedMod?.InstallationPath == null)
            {
                if (skipMissingMods)
                {
                    _logger.LogWarning("Mod '{ModName}' (Workshop ID: {WorkshopId}) is not installed locally. Skipping junction creation and command line parameter as requested.",
                        serverMod.Name, serverMod.WorkshopId);
                    continue; // Skip this mod, don't create junction, don't add to modPaths
                }
                else
                {
                    throw new ModNotInstalledException($"Mod '{serverMod.Name}' is not installed locally.");
                }
            }

            // Create junction path
            var junctionPath = GetServerModJunctionPath(serverMod.Name, serverMod.WorkshopId);

            // Get target path
            var targetPath = installedMod.InstallationPath;

            try
            {
                // Create junction with backup functionality enabled and hash verification
                var hashExceptionService = _serviceProvider.GetService<ServerModHashExceptionService>();
                // !installedMod.HasUpdate, the stored ModHash and the server id are passed into
                // JunctionUtils, which decides on verification. A hash mismatch is rethrown
                // unchanged below.
                JunctionUtils.CreateJunction(junctionPath, targetPath, true, _backupManager, serverMod.WorkshopId, serverMod.ModHash, false, ModHashCalculator.CalculateModHash, !installedMod.HasUpdate, hashExceptionService, server.Id);
                modPaths.Add(junctionPath);
            }
            catch (Data.Services.ModHashMismatchException ex)
            {
                _logger.LogError(ex, "Mod hash mismatch for mod '{ModName}': {JunctionPath} -> {TargetPath}", serverMod.Name, junctionPath, targetPath);
                // The mismatch keeps its own type instead of becoming a JunctionCreationException.
                // Callers can then tell a verification failure from a file-system failure.
                throw; // Re-throw to maintain hash verification failure behavior
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to create junction for mod '{ModName}': {JunctionPath} -> {TargetPath}",
                    serverMod.Name, junctionPath, targetPath);
                // Any other failure stops the whole launch. Junctions created earlier in this loop
                // are left in place.
                throw new JunctionCreationException($"Failed to create junction for mod '{serverMod.Name}': {ex.Message}", ex);
            }
        }

        _logger.LogInformation("Created {ModCount} mod junctions for server: {ServerName}", modPaths.Count, server.Name);
        return modPaths;
    }

    /// <summary>
    /// Resolves profile settings for the server using the active Steam account's SteamID
    /// </summary>
    private async Task<ResolvedProfileSettings> ResolveProfileSettingsAsync(Server server, CancellationToken cancellationToken)
    {
        try
        {
            var steamworksService = _serviceProvider.GetRequiredService<CustomSteamworksService>();
            var steamAccountService = _serviceProvider.GetRequiredService<SteamAccountService>();

            // Initialize Steam if not already done
            if (!await steamworksService.InitializeAsync())
            {
                _logger.LogWarning("Steam initialization failed, using default profile settings");
                // Account id 0 asks ProfileResolutionService for default settings. Every failure
                // path in this method uses it.
                return await _profileResolutionService.ResolveProfileSettingsAsync(0, server.Id);
            }

            // Get current Steam ID
            var steamId = steamworksService.GetCurrentUserSteamID64();
            if (steamId == 0)
            {
                _logger.LogWarning("No Steam ID detected, using default profile settings");
                return await _profileResolutionService.ResolveProfileSettingsAsync(0, server.Id);
            }

            // Find Steam account by Steam ID
            var steamAccount = await steamAccountService.GetSteamAccountBySteamIdAsync(steamId);
            if (steamAccount == null)
            {
                _logger.LogWarning("No Steam account found for Steam ID {SteamId}, using default profile settings", steamId);
                return await _profileResolutionService.ResolveProfileSettingsAsync(0, server.Id);
            }

            // Resolve profile settings for this Steam account and server
            return await _profileResolutionService.ResolveProfileSettingsAsync(steamAccount.Id, server.Id);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error resolving profile settings for server {ServerId}, using defaults", server.Id);
            return await _profileResolutionService.ResolveProfileSettingsAsync(0, server.Id);
        }
    }

    /// <summary>
    /// Resolves a profile path to an absolute path using ProfileResolutionService
    /// </summary>
    private async Task<string?> ResolveAbsoluteProfilePathAsync(string? profilePath, CancellationToken cancellationToken)
    {
        try
        {
            if (string.IsNullOrEmpty(profilePath))
            {
                _logger.LogDebug("Profile path is null or empty, cannot resolve");
                return null;
            }

            // Delegate to ProfileResolutionService which handles all path resolution logic
            var resolvedPath = await _profileResolutionService.ResolveProfilePathAsync(profilePath);
            
            if (!string.IsNullOrEmpty(resolvedPath))
            {
                _logger.LogDebug("Successfully resolved profile path: {OriginalPath} -> {ResolvedPath}", profilePath, resolvedPath);
                return resolvedPath;
            }
            else
            {
                _logger.LogWarning("ProfileResolutionService returned null for path: {ProfilePath}", profilePath);
                return null;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error resolving absolute profile path: {ProfilePath}", profilePath);
            return null;
        }
    }

    /// <summary>
    /// Ensures the profile directory exists
    /// </summary>
    private async Task EnsureProfileDirectoryExistsAsync(ResolvedProfileSettings profileSettings, CancellationToken cancellationToken)
    {
        try
        {
            var success = await _profileResolutionService.EnsureProfileDirectoryExistsAsync(profileSettings.ProfilePath);
            if (!success)
            {
                _logger.LogWarning("Failed to ensure profile directory exists: {ProfilePath}", profileSettings.ProfilePath);
                // Continue with launch anyway - DayZ might be able to create the directory
            }
            else
            {
                _logger.LogDebug("Profile directory ensured: {ProfilePath}", profileSettings.ProfilePath);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error ensuring profile directory exists: {ProfilePath}", profileSettings.ProfilePath);
            // Continue with launch anyway
        }
    }

    /// <summary>
    /// Builds DayZ command line arguments for the server with resolved profile settings
    /// </summary>
    private List<string> BuildCommandLineArguments(Server server, List<string> modPaths, ResolvedProfileSettings profileSettings, bool useBattlEye = false)
    {
        var args = new List<string>();

        // BattlEye arguments - only add when BattlEye is enabled
        if (useBattlEye)
        {
            // The BattlEye header differs from the one in the non-connecting builder below. The
            // two lists are not interchangeable.
            args.Add("0");
            args.Add("1");
            args.Add("0");
            args.Add("-exe");
            args.Add("DayZ_x64.exe"); // Target executable
        }

        // Mods parameter with semicolon-separated mod paths
        if (modPaths.Any())
        {
            // The -mod= list keeps the order of modPaths, joined by ';'.
            var modsParameter = "-mod=" + string.Join(";", modPaths);
            args.Add(modsParameter);
        }

        // Server address and port
        args.Add($"-connect={server.IpAddress}:{server.GamePort}");

        // Password for password-protected servers
        if (server.IsPassworded && !string.IsNullOrEmpty(server.Password))
        {
            var passwordParameter = $"-password={server.Password}";
            args.Add(passwordParameter);
        }

        // Player name - LaunchDayZ always uses SteamID-based profile resolution (from Steam client)
        args.Add($"-name={profileSettings.PlayerName}");

        // Profile path
        if (!string.IsNullOrEmpty(profileSettings.ProfilePath))
        {
            var profilePathParameter = $"-profiles={profileSettings.ProfilePath}";
            args.Add(profilePathParameter);
        }

        // Add DayZ launch options based on settings defaults (not directly from view)
        var noSplashStr = _settingsService.GetOrCreateSettingAsync("Launcher.NoSplash", "True", "Skip DayZ splash screen").GetAwaiter().GetResult();
        bool noSplash = bool.Parse(noSplashStr);
        var noPauseEnabledStr = _settingsService.GetOrCreateSettingAsync("Launcher.NoPauseEnabled", "True", "Enable No Pause option").GetAwaiter().GetResult();
        bool noPauseEnabled = bool.Parse(noPauseEnabledStr);
        var noPauseModeStr = _settingsService.GetOrCreateSettingAsync("Launcher.NoPauseMode", "1", "No Pause mode: 0=Graphics only, 1=Graphics and Sound").GetAwaiter().GetResult();
        int noPauseMode = int.Parse(noPauseModeStr);
        var noBenchmarkStr = _settingsService.GetOrCreateSettingAsync("Launcher.NoBenchmark", "True", "Skip DayZ benchmark").GetAwaiter().GetResult();
        bool noBenchmark = bool.Parse(noBenchmarkStr);
        var scriptDebugStr = _settingsService.GetOrCreateSettingAsync("Launcher.ScriptDebug", "False", "Enable DayZ script debugging").GetAwaiter().GetResult();
        bool scriptDebug = bool.Parse(scriptDebugStr);
        var forceWindow = bool.Parse(_settingsService.GetOrCreateSettingAsync("Launcher.ForceWindowMode", "False", "Force DayZ to run in windowed mode").GetAwaiter().GetResult());

        if (noSplash) args.Add("-nosplash");
        if (noPauseEnabled) args.Add($"-nopause={noPauseMode}");
        if (noBenchmark) args.Add("-nobenchmark");
        if (scriptDebug) args.Add("-scriptDebug");
        if (forceWindow) args.Add("-window");

        return args;
    }

    /// <summary>
    /// Builds DayZ command line arguments with or without a server connection.
    /// Allows launching with optional 0/1/1 header, player name, and profile path.
    /// </summary>
    private List<string> BuildCommandLineArguments(Server? server, List<string> modPaths, ResolvedProfileSettings profileSettings, bool useBattlEye, bool includeConnect, string? extraArgsRaw)
    {
        // If a server is provided and connect is requested, we can reuse the existing builder and simply append extras.
        if (server != null && includeConnect)
        {
            // Connecting builds reuse the server builder and append the raw extras as one final
            // argument.
            var combined = BuildCommandLineArguments(server, modPaths, profileSettings, useBattlEye);
            if (!string.IsNullOrWhiteSpace(extraArgsRaw))
                combined.Add(extraArgsRaw.Trim());
            return combined;
        }

        // Otherwise, build a minimal launcher that doesn't require -connect (e.g., "Load" with optional extra args)
        var args = new List<string>();

        // Respect BattlEye toggle
        if (useBattlEye)
        {
            args.Add("0");
            args.Add("1");
            args.Add("1");
            args.Add("-exe");
            args.Add("DayZ_x64.exe"); // Target executable
        }

        // Player name
        args.Add($"-name={profileSettings.PlayerName}");

        // Profile path (explicitly add once)
        if (!string.IsNullOrEmpty(profileSettings.ProfilePath))
        {
            args.Add($"-profiles={profileSettings.ProfilePath}");
        }

        // Standard launcher options from settings
        var noSplashStr = _settingsService.GetOrCreateSettingAsync("Launcher.NoSplash", "True", "Skip DayZ splash screen").GetAwaiter().GetResult();
        bool noSplash = bool.Parse(noSplashStr);
        var noPauseEnabledStr = _settingsService.GetOrCreateSettingAsync("Launcher.NoPauseEnabled", "True", "Enable No Pause option").GetAwaiter().GetResult();
        bool noPauseEnabled = bool.Parse(noPauseEnabledStr);
        var noPauseModeStr = _settingsService.GetOrCreateSettingAsync("Launcher.NoPauseMode", "1", "No Pause mode: 0=Graphics only, 1=Graphics and Sound").GetAwaiter().GetResult();
        int noPauseMode = int.Parse(noPauseModeStr);
        var noBenchmarkStr = _settingsService.GetOrCreateSettingAsync("Launcher.NoBenchmark", "True", "Skip DayZ benchmark").GetAwaiter().GetResult();
        bool noBenchmark = bool.Parse(noBenchmarkStr);
        var scriptDebugStr = _settingsService.GetOrCreateSettingAsync("Launcher.ScriptDebug", "False", "Enable DayZ script debugging").GetAwaiter().GetResult();
        bool scriptDebug = bool.Parse(scriptDebugStr);
        var forceWindow = bool.Parse(_settingsService.GetOrCreateSettingAsync("Launcher.ForceWindowMode", "False", "Force DayZ to run in windowed mode").GetAwaiter().GetResult());

        if (noSplash) args.Add("-nosplash");
        if (noPauseEnabled) args.Add($"-nopause={noPauseMode}");
        if (noBenchmark) args.Add("-nobenchmark");
        if (scriptDebug) args.Add("-scriptDebug");
        if (forceWindow) args.Add("-window");

        // Add mods if provided
        if (modPaths.Any())
        {
            // In this builder -mod= comes after the launch options, while the connecting builder
            // puts it before -connect.
            args.Add("-mod=" + string.Join(";", modPaths));
        }

        // The log is written before the extras are appended, so extraArgsRaw never appears in this
        // line.
        _logger.LogInformation("Local launch command line parameters: {Parameters}", string.Join(" ", args));

        // Append raw extra args last (e.g., -filePatching -doLogs -scriptDebug)
        if (!string.IsNullOrWhiteSpace(extraArgsRaw))
            args.AddRange(extraArgsRaw.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));

        return args;
    }

    /// <summary>
    /// Hides the value of a password argument for logging
    /// </summary>
    private static string MaskPasswordArgument(string arg)
    {
        // The prefix match ignores case, so "-Password=x" is masked too. A null argument is
        // returned unchanged.
        return arg != null && arg.StartsWith("-password=", StringComparison.OrdinalIgnoreCase) ? "-password=***" : arg;
    }

    /// <summary>
    /// Launches DayZ locally with provided mods and optional additional arguments, without connecting to a server.
    /// Uses existing junctions in !Workshop (creating missing ones) in the order of the provided Steam Workshop IDs.
    /// </summary>
    public async Task LaunchLocalAsync(DayZVersionType dayZVersionType, IReadOnlyList<long> orderedWorkshopIds, string? extraArgs = null, string? profilePathOverride = null, bool useBattlEye = false, int? serverId = null, CancellationToken cancellationToken = default)
    {
        // A null id list is logged as 0 mods and treated as empty further down.
        _logger.LogInformation("Starting local DayZ launch (branch={Branch}) with {Count} mods", dayZVersionType, orderedWorkshopIds?.Count ?? 0);

        // Check if DayZ game installation has pending update
        if (_updateDetectionService != null)
        {
            var updateStatus = await _updateDetectionService.CheckUpdateStatusAsync(dayZVersionType);

            if (updateStatus == DayZUpdateDetectionService.UpdateStatus.InProgress)
            {
                var updateProgress = await _updateDetectionService.GetUpdateProgressAsync(dayZVersionType);
                var versionName = _dayZVersionService.GetVersionDisplayName(dayZVersionType);

                DialogHelper.ShowWarning(
                    $"{versionName} is currently being updated.\n\n" +
                    $"Progress: {updateProgress.ProgressPercentage:F1}% ({updateProgress.FormattedDownloaded} / {updateProgress.FormattedTotal})\n\n" +
                    "Please wait for the update to complete before launching.",
                    "Update In Progress");

                _logger.LogWarning("Launch blocked - DayZ {VersionType} update in progress", dayZVersionType);
                return;
            }
            else if (updateStatus == DayZUpdateDetectionService.UpdateStatus.Pending)
            {
                var versionName = _dayZVersionService.GetVersionDisplayName(dayZVersionType);
                var message = $"{versionName} has an update waiting to be installed.\n\n" +
                              "You can launch anyway, but the game may not work correctly until the update is installed.\n\n" +
                              "What would you like to do?";

                var allowStart = false; // Start Update button is disabled
                var result = DayZUpdateDialog.Show(message, "Update Pending", allowStart);

                if (result == DayZUpdateDialogResult.Cancel)
                {
                    _logger.LogInformation("Launch cancelled by user - update pending");
                    return;
                }
                else if (result == DayZUpdateDialogResult.StartUpdate && allowStart)
                {
                    // Try to start update
                    var updateStarted = await _updateDetectionService.StartUpdateAsync(dayZVersionType);
                    if (!updateStarted)
                    {
                        DialogHelper.ShowMessage(
                            "Unable to start update programmatically. Please start the update manually in Steam.",
                            "Update Not Started",
                            MessageBoxButton.OK,
                            MessageBoxImage.Information);
                    }
                    else
                    {
                        _logger.LogInformation("Update started, waiting for completion...");
                    }
                    return;
                }
                else
                {
                    _logger.LogInformation("User chose to launch anyway despite pending update");
                }
            }
        }

        try
        {
            // Resolve profile settings for local launch
            var steamworksService = _serviceProvider.GetRequiredService<CustomSteamworksService>();
            var steamAccountService = _serviceProvider.GetRequiredService<SteamAccountService>();
            var steamId = steamworksService.GetCurrentUserSteamID64();
            ResolvedProfileSettings profileSettings;
            // A server profile is used only with a positive server id and a non-zero Steam id.
            // Otherwise defaults apply.
            if (serverId.HasValue && serverId.Value > 0 && steamId != 0)
            {
                // Resolve server profile for local launch (with optional server override)
                var steamAccount = await steamAccountService.GetSteamAccountBySteamIdAsync(steamId);
                if (steamAccount != null)
                {
                    profileSettings = await _profileResolutionService.ResolveProfileSettingsAsync(steamAccount.Id, serverId.Value);
                    profileSettings.Source = "Local launch (Server profile override: " + profileSettings.Source + ")";
                }
                else
                {
                    profileSettings = new ResolvedProfileSettings { PlayerName = "Welvaren", ProfilePath = "Default", Source = "Local launch defaults" };
                }
            }
            else
            {
                // Fallback to defaults or SteamAccount defaults for local launch
                profileSettings = new ResolvedProfileSettings { PlayerName = "Welvaren", ProfilePath = "Default", Source = "Local launch defaults" };

                if (steamId != 0)
                {
                    var steamAccount = await steamAccountService.GetSteamAccountBySteamIdAsync(steamId);
                    if (steamAccount != null)
                    {
                        var settingsService = _serviceProvider.GetRequiredService<PelleZa.Services.Settings.SettingsService>();
                        var namePref = await settingsService.GetSettingAsync("PlayerName", "Welvaren", steamAccount.Id);
                        profileSettings.PlayerName = namePref;
                        // This relative path is made absolute by ResolveAbsoluteProfilePathAsync
                        // below.
                        profileSettings.ProfilePath = $"{steamAccount.SteamId}\\Default";
                        profileSettings.Source = "Local launch (SteamAccount defaults)";
                    }
                }
            }

            // Allow explicit profile path override from launcher
            if (!string.IsNullOrWhiteSpace(profilePathOverride))
            {
                // An explicit override replaces any resolved path, and it is trimmed first.
                profileSettings.ProfilePath = profilePathOverride.Trim();
                profileSettings.Source = "Local launch (explicit override)";
            }

            // Ensure resolved profile path and directory exists
            var resolvedLocalProfilePath = await ResolveAbsoluteProfilePathAsync(profileSettings.ProfilePath, cancellationToken);
            if (!string.IsNullOrEmpty(resolvedLocalProfilePath))
            {
                profileSettings.ProfilePath = resolvedLocalProfilePath;
            }
            await EnsureProfileDirectoryExistsAsync(profileSettings, cancellationToken);

            // Validate DayZ installation
            var dayZVersionDir = _dayZVersionService.GetDayZInstallationPath(dayZVersionType);
            if (string.IsNullOrEmpty(dayZVersionDir) || !Directory.Exists(dayZVersionDir))
            {
                throw new DayZNotFoundException($"DayZ installation not found for {dayZVersionType}. Please install it in Steam.");
            }

            // Update junction base path to use version-specific directory
            _junctionBasePath = Path.Combine(dayZVersionDir, "!Workshop");

            // Get mod junctions from existing !Workshop directory instead of recreating them
            // This preserves all junctions in !Workshop for local launches
            var modPaths = await GetModPathsFromExistingJunctionsForLocalAsync(orderedWorkshopIds ?? Array.Empty<long>(), cancellationToken);

            // Use the appropriate executable (BattlEye or non-BattlEye)
            var executableName = useBattlEye ? "DayZ_BE.exe" : "DayZ_x64.exe";
            var executablePath = Path.Combine(dayZVersionDir, executableName);
            if (!File.Exists(executablePath))
            {
                throw new DayZNotFoundException("Expected executable not found: " + executablePath);
            }

            // Build arguments: no connect, no password, optional extra args
            var args = BuildCommandLineArguments(null, modPaths, profileSettings, useBattlEye, includeConnect: false, extraArgsRaw: extraArgs);

            // Build launch options string for consolidated log
            var launchOptions = new List<string>();
            var noSplashStr = await _settingsService.GetOrCreateSettingAsync("Launcher.NoSplash", "True", "Skip DayZ splash screen");
            bool noSplash = bool.Parse(noSplashStr);
            var noPauseEnabledStr = await _settingsService.GetOrCreateSettingAsync("Launcher.NoPauseEnabled", "True", "Enable No Pause option");
            bool noPauseEnabled = bool.Parse(noPauseEnabledStr);
            var noPauseModeStr = await _settingsService.GetOrCreateSettingAsync("Launcher.NoPauseMode", "1", "No Pause mode: 0=Graphics only, 1=Graphics and Sound");
            int noPauseMode = int.Parse(noPauseModeStr);
            var noBenchmarkStr = await _settingsService.GetOrCreateSettingAsync("Launcher.NoBenchmark", "True", "Skip DayZ benchmark");
            bool noBenchmark = bool.Parse(noBenchmarkStr);
            var scriptDebugStr = await _settingsService.GetOrCreateSettingAsync("Launcher.ScriptDebug", "False", "Enable DayZ script debugging");
            bool scriptDebug = bool.Parse(scriptDebugStr);
            var forceWindow = bool.Parse(await _settingsService.GetOrCreateSettingAsync("Launcher.ForceWindowMode", "False", "Force DayZ to run in windowed mode"));

            if (noSplash) launchOptions.Add("-nosplash");
            if (noPauseEnabled) launchOptions.Add($"-nopause={noPauseMode}");
            if (noBenchmark) launchOptions.Add("-nobenchmark");
            if (scriptDebug) launchOptions.Add("-scriptDebug");
            if (forceWindow) launchOptions.Add("-window");
            // The raw extras appear in this log but not in the builder's own log line.
            if (!string.IsNullOrWhiteSpace(extraArgs)) launchOptions.Add(extraArgs);

            // Consolidated local launch log - ClientType first, then ProfileName, Profile Path, Profile Source, UseBattlEye, Launch Options
            _logger.LogInformation("=== DayZ Launch (Local) === ClientType: {ClientType} | ServerId: N/A | Server: Local Launch | IP:Port: N/A | PlayerName: {PlayerName} | ProfilePath: {ProfilePath} | ProfileSource: {ProfileSource} | UseBattlEye: {UseBattlEye} | LaunchOptions: {LaunchOptions}",
                dayZVersionType, profileSettings.PlayerName, profileSettings.ProfilePath, profileSettings.Source, useBattlEye, string.Join(" ", launchOptions));

            await LaunchDayZProcessAsync(executablePath, args, dayZVersionType, cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Local DayZ launch failed");
            throw;
        }
    }

    /// <summary>
    /// Clean up all junctions in the DayZ !Workshop directory
    /// </summary>
    private Task CleanupAllJunctionsAsync(CancellationToken cancellationToken)
    {
        if (string.IsNullOrEmpty(_junctionBasePath))
            return Task.CompletedTask;

        try
        {
            if (!Directory.Exists(_junctionBasePath))
                return Task.CompletedTask;

            // Remove all junction folders
            foreach (var dir in Directory.GetDirectories(_junctionBasePath))
            {
                try
                {
                    if (JunctionUtils.IsJunction(dir))
                    {
                        JunctionUtils.DeleteJunction(dir);
                    }
                    else
                    {
                        // As a fallback, attempt to delete directory (may recurse)
                        Directory.Delete(dir, true);
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Failed to delete junction directory during local cleanup: {Dir}", dir);
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to cleanup junction root for local launch");
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Create safe folder name based on mod name and workshop ID
    /// </summary>
    private static string MakeSafeFolderName(string name, long workshopId)
    {
        // A leading '@' is stripped because every caller prefixes one itself. "@CF" becomes "CF"
        // and then "@CF", never "@@CF". A blank name falls back to the workshop id as text.
        var cleaned = (name ?? string.Empty).Trim().TrimStart('@');
        if (string.IsNullOrWhiteSpace(cleaned))
        {
            cleaned = workshopId.ToString();
        }

        foreach (var invalid in Path.GetInvalidFileNameChars())
        {
            cleaned = cleaned.Replace(invalid, '_');
        }

        // Invalid file-name characters are replaced with '_' before the length cap. Names longer
        // than 80 characters are cut to 80 and trimmed again, so two long names with the same
        // first 80 characters map to one folder.
        cleaned = cleaned.Trim();
        // Reasonably short
        if (cleaned.Length > 80)
            cleaned = cleaned.Substring(0, 80).Trim();

        return cleaned;
    }

    /// <summary>
    /// Builds the junction path for a server mod, keeping it a direct child of the !Workshop directory
    /// </summary>
    private string GetServerModJunctionPath(string? modName, long workshopId)
    {
        // The raw mod name is kept only when "@name" lands directly inside !Workshop. A name
        // holding separators or ".." is sent to the sanitised fallback instead. Example: "a/b"
        // gives parent "!Workshop\@a", which does not match the base, so the result is "@a_b".
        var junctionPath = Path.Combine(_junctionBasePath, $"@{modName}");
        // With an empty base path the comparison is made against the current directory, so that
        // base gets the same direct-child rule.
        var fullBase = Path.GetFullPath(string.IsNullOrEmpty(_junctionBasePath) ? "." : _junctionBasePath)
            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var parent = (Path.GetDirectoryName(Path.GetFullPath(junctionPath)) ?? string.Empty)
            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

        if (string.Equals(parent, fullBase, StringComparison.OrdinalIgnoreCase))
        {
            return junctionPath;
        }

        return Path.Combine(_junctionBasePath, "@" + MakeSafeFolderName(modName ?? string.Empty, workshopId));
    }

    /// <summary>
    /// Create symbolic links for the provided mods (ordered by workshop IDs) and return the list of junction paths
    /// </summary>
    private async Task<List<string>> CreateLocalModJunctionsAsync(IReadOnlyList<long> orderedWorkshopIds, CancellationToken cancellationToken)
    {
        var modPaths = new List<string>();

        if (!Directory.Exists(_junctionBasePath))
        {
            Directory.CreateDirectory(_junctionBasePath);
            try { File.SetAttributes(_junctionBasePath, FileAttributes.Hidden); } catch { }
        }

        using var context = _contextFactory.CreateDbContext();

        // Ids of zero or below are filtered and duplicates removed while keeping first-seen order.
        // Local junctions are created without backup or hash checking.
        foreach (var workshopId in orderedWorkshopIds.Where(id => id > 0).Distinct())
        {
            var installed = await context.InstalledMods
                .AsNoTracking()
                .FirstOrDefaultAsync(m => m.WorkshopId == workshopId, cancellationToken);

            if (installed == null || string.IsNullOrWhiteSpace(installed.InstallationPath) || !Directory.Exists(installed.InstallationPath))
            {
                throw new ModNotInstalledException($"Workshop mod {workshopId} is not installed locally.");
            }

            var safeName = MakeSafeFolderName(installed.SteamName ?? string.Empty, workshopId);
            var junctionPath = Path.Combine(_junctionBasePath, "@" + safeName);

            // Create junction for local launches without backup
            JunctionUtils.CreateJunction(junctionPath, installed.InstallationPath, true, null, 0, 0, false, null, false, null, 0);
            modPaths.Add(junctionPath);
        }

        return modPaths;
    }

    /// <summary>
    /// Get mod paths from existing junctions in !Workshop directory without creating new ones
    /// </summary>
    private async Task<List<string>> GetModPathsFromExistingJunctionsAsync(Server server, bool skipMissingMods = false, CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("Getting mod paths from existing junctions for server: {ServerName}", server.Name);

        var modPaths = new List<string>();

        // Check if junction base directory exists
        if (!Directory.Exists(_junctionBasePath))
        {
            _logger.LogWarning("!Workshop directory does not exist, no junctions available");
            return modPaths;
        }

        using var context = _contextFactory.CreateDbContext();

        // Get server mods from database (this gives us the list of mods we need)
        var serverMods = await context.ServerMods
            .Where(sm => sm.ServerId == server.Id)
            .ToListAsync(cancellationToken);

        foreach (var serverMod in serverMods)
        {
            // Check if mod is installed
            var installedMod = await context.InstalledMods
                .FirstOrDefaultAsync(im => im.WorkshopId == serverMod.WorkshopId, cancellationToken);

            if (installedMod?.InstallationPath == null)
            {
                if (skipMissingMods)
                {
                    _logger.LogWarning("Mod '{ModName}' (Workshop ID: {WorkshopId}) is not installed locally. Skipping as requested.",
                        serverMod.Name, serverMod.WorkshopId);
                    continue; // Skip this mod
                }
                else
                {
                    throw new ModNotInstalledException($"Mod '{serverMod.Name}' is not installed locally.");
                }
            }

            // Look for existing junction named after the server mod
            var junctionPath = GetServerModJunctionPath(serverMod.Name, serverMod.WorkshopId);
            
            // Fall back to the safe folder name of the installed mod
            if (!Directory.Exists(junctionPath) || !JunctionUtils.IsJunction(junctionPath))
            {
                var safe = MakeSafeFolderName(installedMod.SteamName ?? string.Empty, installedMod.WorkshopId);
                junctionPath = Path.Combine(_junctionBasePath, "@" + safe);
            }
            
            // If still not found, try to find by scanning all junctions for matching Workshop ID in path or target
            if (!Directory.Exists(junctionPath) || !JunctionUtils.IsJunction(junctionPath))
            {
                // This can return null. Directory.Exists(null) is false, so the mod then falls
                // through to the installation path below.
                junctionPath = await FindJunctionByWorkshopIdAsync(serverMod.WorkshopId, cancellationToken);
            }
            
            if (Directory.Exists(junctionPath) && JunctionUtils.IsJunction(junctionPath))
            {
                // Found existing junction, use it
                modPaths.Add(junctionPath);
                _logger.LogDebug("Found existing junction for mod '{ModName}': {JunctionPath}", serverMod.Name, junctionPath);
            }
            else
            {
                // Junction not found - fall back to the installation path directly
                _logger.LogWarning("Junction not found for mod '{ModName}' (Workshop ID: {WorkshopId}) in IncludeAllMods mode. Using installation path directly.", 
                    serverMod.Name, serverMod.WorkshopId);
                // In IncludeAllMods mode a missing junction never fails the launch. The mod's own
                // installation folder is passed to -mod= instead.
                modPaths.Add(installedMod.InstallationPath);
            }
        }

        _logger.LogInformation("Found {ModCount} mod paths from existing junctions for server: {ServerName}", modPaths.Count, server.Name);
        return modPaths;
    }

    /// <summary>
    /// Get mod paths from existing junctions for local launch, creating missing junctions on demand
    /// </summary>
    private async Task<List<string>> GetModPathsFromExistingJunctionsForLocalAsync(IReadOnlyList<long> orderedWorkshopIds, CancellationToken cancellationToken)
    {
        _logger.LogInformation("Getting mod paths from existing junctions for local launch");

        var modPaths = new List<string>();

        // Check if junction base directory exists
        if (!Directory.Exists(_junctionBasePath))
        {
            _logger.LogInformation("!Workshop directory does not exist, creating it");
            Directory.CreateDirectory(_junctionBasePath);
            try 
            { 
                File.SetAttributes(_junctionBasePath, FileAttributes.Hidden); 
            } 
            catch { }
        }

        using var context = _contextFactory.CreateDbContext();

        // Ids of zero or below are dropped and duplicates removed. LINQ Distinct keeps the first
        // occurrence, so -mod= follows the caller's order.
        foreach (var workshopId in orderedWorkshopIds.Where(id => id > 0).Distinct())
        {
            var installed = await context.InstalledMods
                .AsNoTracking()
                .FirstOrDefaultAsync(m => m.WorkshopId == workshopId, cancellationToken);

            // Unlike the server path, a missing or non-existent installation always throws here.
            // Local launches have no skip option.
            if (installed == null || string.IsNullOrWhiteSpace(installed.InstallationPath) || !Directory.Exists(installed.InstallationPath))
            {
                throw new ModNotInstalledException($"Workshop mod {workshopId} is not installed locally.");
            }

            var safeName = MakeSafeFolderName(installed.SteamName ?? string.Empty, workshopId);
            
            // Check for existing junction at the safe name
            var junctionPath = Path.Combine(_junctionBasePath, "@" + safeName);
            
            // If junction doesn't exist at expected path, try to find by Workshop ID in directory listing
            if (!Directory.Exists(junctionPath) || !JunctionUtils.IsJunction(junctionPath))
            {
                var foundJunction = await FindJunctionByWorkshopIdAsync(workshopId, cancellationToken);
                if (foundJunction != null)
                {
                    junctionPath = foundJunction;
                }
            }

            // If junction exists and is valid, use it
            if (!string.IsNullOrEmpty(junctionPath) && Directory.Exists(junctionPath) && JunctionUtils.IsJunction(junctionPath))
            {
                modPaths.Add(junctionPath);
                _logger.LogDebug("Found existing junction for mod {WorkshopId}: {JunctionPath}", workshopId, junctionPath);
            }
            else
            {
                // Junction doesn't exist - create it on-demand for local launch
                junctionPath = Path.Combine(_junctionBasePath, "@" + safeName);
                _logger.LogInformation("Junction not found for mod {WorkshopId}, creating: {JunctionPath}", workshopId, junctionPath);
                
                // Ensure !Workshop directory exists
                if (!Directory.Exists(_junctionBasePath))
                {
                    Directory.CreateDirectory(_junctionBasePath);
                    try { File.SetAttributes(_junctionBasePath, FileAttributes.Hidden); } catch { }
                }
                
                JunctionUtils.CreateJunction(junctionPath, installed.InstallationPath, true, null, 0, 0, false, null, false, null, 0);
                modPaths.Add(junctionPath);
                _logger.LogDebug("Created junction for mod {WorkshopId}: {JunctionPath}", workshopId, junctionPath);
            }
        }

        _logger.LogInformation("Found {ModCount} mod paths from existing junctions for local launch", modPaths.Count);
        return modPaths;
    }

    /// <summary>
    /// Find junction in !Workshop directory by Workshop ID (checks path and target)
    /// </summary>
    private async Task<string?> FindJunctionByWorkshopIdAsync(long workshopId, CancellationToken cancellationToken)
    {
        if (!Directory.Exists(_junctionBasePath))
        {
            return null;
        }

        try
        {
            // Get installed mod info to match against
            using var context = _contextFactory.CreateDbContext();
            var installedMod = await context.InstalledMods
                .AsNoTracking()
                .FirstOrDefaultAsync(m => m.WorkshopId == workshopId, cancellationToken);

            if (installedMod == null || string.IsNullOrWhiteSpace(installedMod.InstallationPath))
            {
                return null;
            }

            var targetPath = Path.GetFullPath(installedMod.InstallationPath);
            
            // Scan junction directory for junctions that point to this mod's installation path
            var allDirectories = Directory.GetDirectories(_junctionBasePath);
            foreach (var dir in allDirectories)
            {
                if (JunctionUtils.IsJunction(dir))
                {
                    // Check if Workshop ID is in the path name
                    var dirName = Path.GetFileName(dir);
                    // A junction whose folder name contains "-<id>" not followed by another digit
                    // matches before its target is checked. Example: id 1559212036 matches "@Mod-1559212036".
                    if (System.Text.RegularExpressions.Regex.IsMatch(dirName, $"-{workshopId}(?!\\d)"))
                    {
                        return dir;
                    }

                    // Check if junction target matches the mod's installation path
                    try
                    {
                        var target = JunctionUtils.GetJunctionTarget(dir);
                        if (!string.IsNullOrEmpty(target))
                        {
                            var normalizedTarget = Path.GetFullPath(target);
                            // Both sides go through GetFullPath and are compared ignoring case, so
                            // "C:\x\" and "c:\X" name the same target.
                            if (string.Equals(normalizedTarget, targetPath, StringComparison.OrdinalIgnoreCase))
                            {
                                _logger.LogDebug("Found junction by target path match: {JunctionPath} -> {TargetPath} (Workshop ID: {WorkshopId})", 
                                    dir, normalizedTarget, workshopId);
                                return dir;
                            }
                        }
                    }
                    catch
                    {
                        // Ignore errors when reading junction
                    }
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Error finding junction by Workshop ID {WorkshopId}", workshopId);
        }

        // Null is returned when nothing matches, when the mod row has no installation path, or
        // when the scan throws.
        return null;
    }

    /// <summary>
    /// Launches the DayZ process with the specified arguments
    /// </summary>
    private async Task LaunchDayZProcessAsync(string dayZPath, List<string> arguments, DayZVersionType versionType, CancellationToken cancellationToken)
    {
        var commandLine = new StringBuilder();
        foreach (var arg in arguments)
        {
            // Arguments that contain a space are wrapped in double quotes so a path in -mod=,
            // -profiles= or -name= stays one token. Every argument is followed by a single space,
            // including the last one.
            if (arg.Contains(' '))
            {
                commandLine.Append($"\"{arg}\"");
            }
            else
            {
                commandLine.Append(arg);
            }
            commandLine.Append(' ');
        }

        _logger.LogInformation("Launching DayZ process: {DayZPath} {Arguments}", dayZPath, string.Join(" ", arguments.Select(MaskPasswordArgument)));

        try
        {
            // Prepare Steam environment so the game is recognized as "in a Steam instance"
            // Determine official AppId for the selected version type
            var appId = versionType switch
            {
                DayZVersionType.Retail => 221100,
                DayZVersionType.Experimental => 1024020,
                _ => 0
            };

            // steam_appid.txt is looked for next to the executable. Any read failure leaves both
            // values null, and the file step below is then skipped.
            string? existingContent = null;
            string? steamAppIdPath = null;

            // Read existing steam_appid.txt if present
            try
            {
                var dayzDir = System.IO.Path.GetDirectoryName(dayZPath);
                if (!string.IsNullOrEmpty(dayzDir))
                {
                    steamAppIdPath = System.IO.Path.Combine(dayzDir, "steam_appid.txt");
                    if (System.IO.File.Exists(steamAppIdPath))
                    {
                        existingContent = System.IO.File.ReadAllText(steamAppIdPath).Trim();
                    }
                }
            }
            catch
            {
                // Non-fatal; continue without Steam AppId configuration
            }

            // Create steam_appid.txt if missing or update if mismatch
            bool needsWrite = false;
            // The file is rewritten only when its trimmed content differs from the AppId. A
            // trailing newline alone therefore never forces a write, and an unknown version type
            // (appId 0) never touches the file. Write failures are swallowed so the launch can go
            // on.
            try
            {
                if (appId > 0 && !string.IsNullOrEmpty(steamAppIdPath))
                {
                    var desired = appId.ToString();
                    if (!string.Equals(existingContent ?? string.Empty, desired, StringComparison.OrdinalIgnoreCase))
                    {
                        System.IO.File.WriteAllText(steamAppIdPath, desired);
                        needsWrite = true;
                        existingContent = desired;
                    }
                }
            }
            catch { }

            if (needsWrite)
            {
                _logger.LogDebug("Wrote steam_appid.txt to {Path} with AppId {AppId}", steamAppIdPath, appId);
            }

            // Configure process start
            var startInfo = new ProcessStartInfo
            {
                FileName = dayZPath,
                Arguments = commandLine.ToString(),
                UseShellExecute = false,
                CreateNoWindow = false,
                WorkingDirectory = Path.GetDirectoryName(dayZPath)
            };

            // Inject Steam AppId environment variables
            if (appId > 0)
            {
                // The same AppId goes into both environment variables, and only for the two known
                // version types. UseShellExecute = false is required for EnvironmentVariables to
                // apply to the child process.
                startInfo.EnvironmentVariables["SteamAppId"] = appId.ToString();
                startInfo.EnvironmentVariables["SteamGameId"] = appId.ToString();
            }

            // Start the process
            using var process = Process.Start(startInfo);

            if (process == null)
            {
                throw new DayZLaunchException("Failed to start DayZ process");
            }

            // Wait for process to start (but not exit)
            await Task.Delay(1000, cancellationToken);

            // Check if process is still running
            if (process.HasExited)
            {
                // Only a process that has exited within the first second counts as a failed start.
                // A later crash is not seen here, and disposing the Process object releases the
                // handle without stopping the game.
                throw new DayZLaunchException($"DayZ process exited immediately with code: {process.ExitCode}");
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to launch DayZ process");
            // Every failure in this block is wrapped in a new DayZLaunchException, including one
            // thrown just above. The caller therefore always sees this type, with the cause as
            // InnerException.
            throw new DayZLaunchException("Failed to launch DayZ: " + ex.Message, ex);
        }
    }

    /// <summary>
    /// Updates the server's last played timestamp
    /// </summary>
    private async Task UpdateLastPlayedAsync(Server server, CancellationToken cancellationToken)
    {
        try
        {
            using var context = _contextFactory.CreateDbContext();
            // FindAsync is called without the token, so only the save can be cancelled. A failure
            // is logged and never stops a launch that has already started.
            var serverToUpdate = await context.Servers.FindAsync(server.Id);
            if (serverToUpdate != null)
            {
                serverToUpdate.LastPlayed = DateTime.UtcNow;
                await context.SaveChangesAsync(cancellationToken);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to update Last Played timestamp for server: {ServerName}", server.Name);
        }
    }
}
