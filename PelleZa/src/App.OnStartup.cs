using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using PelleZa.Dialogs;
using PelleZa.Services;
using PelleZa.Services.Localization;
using PelleZa.Services.UI;
using PelleZa.Shared.Application.DependencyInjection;
using PelleZa.Shared.Application.Logging;

namespace PelleZa;

public partial class App : System.Windows.Application
{
    protected override async void OnStartup(StartupEventArgs e)
    {
        // When WPF passes no arguments, the raw process command line is used instead. Element 0 of
        // GetCommandLineArgs is the program itself, so it is skipped, and a command line with only
        // that element yields null. These arguments feed only the lifecycle check below, because
        // the later parsing reads e.Args again.
        string[]? startupArgs = e.Args;
        if (startupArgs == null || startupArgs.Length == 0)
        {
            try
            {
                var commandLineArgs = Environment.GetCommandLineArgs();
                startupArgs = commandLineArgs != null && commandLineArgs.Length > 1
                    ? commandLineArgs.Skip(1).ToArray()
                    : null;
            }
            catch
            {
                // best-effort
            }
        }

        // A true result means the lifecycle handler dealt with this launch, so the process exits
        // before any window, log or database is touched.
        if (SquirrelLifecycle.TryHandleSquirrelLifecycle(startupArgs))
        {
            Shutdown();
            return;
        }

        // Setting the gallery variable to exactly "1" overrides any value in the dev-view
        // variable, so it always opens the gallery.
        var devView = Environment.GetEnvironmentVariable("WELVAREN_DEV_VIEW");
        if (Environment.GetEnvironmentVariable("WELVAREN_DESIGN_GALLERY") == "1")
        {
            devView = "gallery";
        }

        // Any non-blank dev view enters preview mode. This skips the single-instance check, the
        // host, the database and every service. Each helper is wrapped in its own try block so
        // that a rendering or font failure cannot stop the preview from opening.
        if (!string.IsNullOrWhiteSpace(devView))
        {
            try
            {
                ApplySoftwareRenderingIfRequired();
            }
            catch
            {
                // best-effort
            }

            try
            {
                RegisterFallbackFont();
            }
            catch
            {
                // best-effort
            }

            // Only "shell", in any letter case, opens the shell preview. Every other value, for
            // example "Shell" versus "grid", falls through to the design gallery.
            System.Windows.Window previewWindow = devView.Equals("shell", StringComparison.OrdinalIgnoreCase)
                ? new ShellPreviewWindow()
                : new DesignGalleryWindow();
            MainWindow = previewWindow;
            previewWindow.Show();
            return;
        }

        // In the normal launch these helpers run unguarded, and they run before any window or
        // dialog below is created.
        ApplySoftwareRenderingIfRequired();
        EnsureWineHostHasFonts();
        RegisterFallbackFont();
        ReportElevationProblems();
        AppUserModelIdNative.SetAppUserModelId("Welvaren");
        // This per-user folder later holds the logs directory and is quoted in the fatal-error
        // message.
        AppDataPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "MineVo",
            "PelleZa");

        // Handlers are registered only when the executable's folder name contains both "PelleZa"
        // and "app-", in any case. A path such as ...\PelleZa\app-current matches, while a build
        // output folder without "app-" does not. Any failure here is ignored.
        try
        {
            var processPath = Environment.ProcessPath ?? System.Diagnostics.Process.GetCurrentProcess().MainModule?.FileName;
            if (!string.IsNullOrEmpty(processPath))
            {
                var processDir = Path.GetDirectoryName(processPath);
                if (!string.IsNullOrEmpty(processDir)
                    && processDir.Contains("PelleZa", StringComparison.OrdinalIgnoreCase)
                    && processDir.Contains("app-", StringComparison.OrdinalIgnoreCase))
                {
                    SquirrelLifecycle.RegisterHandlersForCurrentExe();
                }
            }
        }
        catch
        {
            // best-effort
        }

        // Closing the main window ends the process. This mode is switched to explicit shutdown
        // during first-time setup and restored once the main window exists.
        ShutdownMode = ShutdownMode.OnMainWindowClose;

        string? fileToOpen = null;
        string? urlToHandle = null;
        var registerFileAssociation = false;
        var unregisterFileAssociation = false;

        if (e.Args is { Length: > 0 })
        {
            foreach (var arg in e.Args)
            {
                if (string.IsNullOrWhiteSpace(arg))
                {
                    continue;
                }

                if (arg.Equals("--register-file-association", StringComparison.OrdinalIgnoreCase)
                    || arg.Equals("/register-file-association", StringComparison.OrdinalIgnoreCase))
                {
                    registerFileAssociation = true;
                }
                else if (arg.Equals("--unregister-file-association", StringComparison.OrdinalIgnoreCase)
                    || arg.Equals("/unregister-file-association", StringComparison.OrdinalIgnoreCase))
                {
                    unregisterFileAssociation = true;
                }
                else if (arg.Equals("--unregister-protocol-handler", StringComparison.OrdinalIgnoreCase)
                    || arg.Equals("/unregister-protocol-handler", StringComparison.OrdinalIgnoreCase))
                {
                    _pendingProtocolHandlerUnregister = true;
                }
                else if (arg.StartsWith("zmb://", StringComparison.OrdinalIgnoreCase))
                {
                    urlToHandle = arg;
                }
                else if (File.Exists(arg) && Path.GetExtension(arg).Equals(".zmb", StringComparison.OrdinalIgnoreCase))
                {
                    fileToOpen = arg;
                }
                else
                {
                    // This is a retry for quoted paths. It trims the argument and removes one pair
                    // of surrounding double quotes, for example "  "C:\a.zmb" " becomes C:\a.zmb.
                    // The length check stops a lone quote character from being treated as an empty
                    // quoted string.
                    var candidate = arg.Trim();
                    if (candidate.Length >= 2
                        && candidate.StartsWith("\"", StringComparison.Ordinal)
                        && candidate.EndsWith("\"", StringComparison.Ordinal))
                    {
                        candidate = candidate.Substring(1, candidate.Length - 2).Trim();
                    }

                    if (File.Exists(candidate) && Path.GetExtension(candidate).Equals(".zmb", StringComparison.OrdinalIgnoreCase))
                    {
                        fileToOpen = candidate;
                    }
                }
            }
        }

        // If no link came through e.Args, the first real argument of the raw command line is
        // checked as well. Only that single position is considered.
        if (urlToHandle == null)
        {
            var commandLineArgs = Environment.GetCommandLineArgs();
            if (commandLineArgs.Length > 1)
            {
                var firstArg = commandLineArgs[1];
                if (!string.IsNullOrWhiteSpace(firstArg) && firstArg.StartsWith("zmb://", StringComparison.OrdinalIgnoreCase))
                {
                    urlToHandle = firstArg;
                }
            }
        }

        // The flags are copied into fields because they are acted on only after the main window
        // has been shown, near the end of startup.
        if (registerFileAssociation || unregisterFileAssociation)
        {
            if (registerFileAssociation)
            {
                _pendingFileAssociationRegister = true;
            }

            if (unregisterFileAssociation)
            {
                _pendingFileAssociationUnregister = true;
            }
        }

        // A false result means another copy holds the single-instance claim. Forwarding is tried
        // in a fixed order: the file first, then the link, then a plain activation that must also
        // be acknowledged. Whichever step succeeds first ends this process. If all of them fail, a
        // warning is shown and the process still exits, so a second full copy never starts.
        if (!CheckSingleInstance())
        {
            if (fileToOpen != null && TryPassFileToRunningInstance(fileToOpen))
            {
                Shutdown();
                return;
            }

            if (urlToHandle != null && TryPassUrlToRunningInstance(urlToHandle))
            {
                Shutdown();
                return;
            }

            if (TryActivateRunningInstance() && WaitForActivationAck())
            {
                Shutdown();
                return;
            }

            DialogHelper.ShowWarning(
                "Message_AlreadyRunning_NotShown",
                "Title_AlreadyRunning_NotShown",
                MessageBoxButton.OK);
            Shutdown();
            return;
        }

        // The global exception handlers are attached only after this process is known to be the
        // sole running copy.
        DispatcherUnhandledException += OnDispatcherUnhandledException;
        AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
        TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;

        // Setting the timer as Ambient lets code outside this method mark phases on the same
        // timer. It is cleared again once the window is shown.
        var startupTimer = PhaseTimer.Start("Startup");
        PhaseTimer.Ambient = startupTimer;

        try
        {
            base.OnStartup(e);

            try
            {
                // en-GB becomes the default culture for every new thread and for the current
                // thread. If that culture cannot be created, the fallback sets only the defaults
                // for new threads to the invariant culture.
                var culture = new CultureInfo("en-GB");
                CultureInfo.DefaultThreadCurrentCulture = culture;
                CultureInfo.DefaultThreadCurrentUICulture = culture;
                Thread.CurrentThread.CurrentCulture = culture;
                Thread.CurrentThread.CurrentUICulture = culture;
            }
            catch
            {
                CultureInfo.DefaultThreadCurrentCulture = CultureInfo.InvariantCulture;
                CultureInfo.DefaultThreadCurrentUICulture = CultureInfo.InvariantCulture;
            }

            // CreateDirectory does nothing when the folder already exists. The folder is made
            // before the host is built.
            Directory.CreateDirectory(Path.Combine(AppDataPath, "logs"));
            CleanupOldInstallerFiles();

            // appsettings.json is read from the current working directory, is optional and reloads
            // when it changes. Environment variables are added afterwards, so a variable with the
            // same key overrides the JSON value.
            _host = Host.CreateDefaultBuilder()
                .ConfigureAppConfiguration(builder =>
                {
                    builder.SetBasePath(Directory.GetCurrentDirectory())
                        .AddJsonFile("appsettings.json", optional: true, reloadOnChange: true)
                        .AddEnvironmentVariables();
                })
                .ConfigureServices((ctx, services) =>
                {
                    services.AddSingleton<IConfiguration>(ctx.Configuration);
                    services.AddPelleZa(ctx.Configuration);
                })
                .Build();

            // The concrete ServiceProvider type is required. Any other provider type stops startup
            // through the fatal path below. The static copy lets code without an App instance
            // resolve services.
            _serviceProvider = _host.Services as ServiceProvider
                ?? throw new InvalidOperationException("Application service provider was not initialized.");
            StaticServiceProvider = _serviceProvider;

            var logger = _serviceProvider.GetRequiredService<ILogger<App>>();
            logger.LogInformation("======================================================");
            logger.LogInformation("Application Starting Up...");
            logger.LogInformation("App Data Path: {Path}", AppDataPath);

            // The configured value is used only for this log line. When it is blank or missing,
            // the logged path falls back to a file in the per-user application data folder.
            var configuredConnectionString = _serviceProvider.GetRequiredService<IConfiguration>()
                .GetSection("Database")
                .GetValue<string>("connectionString");
            var databasePath = string.IsNullOrWhiteSpace(configuredConnectionString)
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MineVo", "PelleZa", "welvaren.db")
                : configuredConnectionString;
            logger.LogInformation("Database path: {Db}", databasePath);
            startupTimer.Mark("di");

            // Starting the host also starts any hosted services registered in the container, and
            // this happens before the database is initialised.
            await _host.StartAsync();
            startupTimer.Mark("host");

            var dbLogger = _serviceProvider.GetRequiredService<ILogger<App>>();
            // A failed database initialisation shows an error dialog, but startup carries on. The
            // fast-hash branch runs only when initialisation succeeded and that migration was
            // applied in this run. Its notice is queued on the UI dispatcher, and the population
            // runs in the background without being awaited.
            if (!await InitializeDatabaseAsync(dbLogger))
            {
                DialogHelper.ShowMessage(
                    "Message_DatabaseInitializationFailed",
                    "Title_DatabaseError",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            else if (_serviceProvider.GetRequiredService<IDatabaseInitializationService>().FastHashMigrationApplied)
            {
                dbLogger.LogInformation("FastHash migration was applied. Populating fast hash for existing mods...");
                Current.Dispatcher.BeginInvoke(new Action(() => ShowFastHashPopulationNotice()));
                Task.Run(() => PopulateFastHashForExistingModsAsync(dbLogger));
            }

            startupTimer.Mark("db");

            // From here on, optional services are resolved with GetService, so a service that is
            // not registered simply skips its step instead of failing startup.
            var profileMigrationService = _serviceProvider.GetService<ProfileMigrationService>();
            if (profileMigrationService != null)
            {
                await profileMigrationService.MigrateProfilesToAppDataIfNeededAsync();
            }

            startupTimer.Mark("profiles");

            var localizationService = _serviceProvider.GetService<ILocalizationService>();
            var localeService = _serviceProvider.GetService<ILocaleService>();
            var settingsService = _serviceProvider.GetService<SettingsService>();

            if (settingsService != null)
            {
                // A saved log level is applied only when "LogLevel.UserSet" is "true" in any case.
                // For example, UserSet "TRUE" with level "debug" gives Debug, because the parse
                // ignores case. UserSet "false" with "Trace", or any value that does not parse,
                // gives Information.
                var logLevelUserSetValue = await settingsService.GetSettingAsync("LogLevel.UserSet", "false");
                var logLevelUserSet = string.Equals(logLevelUserSetValue, "true", StringComparison.OrdinalIgnoreCase);
                var savedLogLevel = await settingsService.GetSettingAsync("Logging.LogLevel", "Information");
                if (logLevelUserSet && Enum.TryParse<Microsoft.Extensions.Logging.LogLevel>(savedLogLevel, true, out var userLogLevel))
                {
                    LoggingLevelSwitch.CurrentLevel = userLogLevel;
                }
                else
                {
                    LoggingLevelSwitch.CurrentLevel = Microsoft.Extensions.Logging.LogLevel.Information;
                }
            }

            // The resource manager is initialised only after the localization service itself has
            // finished initialising. A culture change sets both the formatting and UI cultures on
            // the UI thread, using a synchronous Invoke, and then refreshes the localized
            // resources.
            if (localizationService != null)
            {
                await localizationService.InitializeAsync();
                LocalizationResourceManager.Initialize(localizationService);
                localizationService.CultureChanged += (_, args) =>
                {
                    Current.Dispatcher.Invoke(() =>
                    {
                        CultureInfo.CurrentCulture = args.Culture;
                        CultureInfo.CurrentUICulture = args.Culture;
                        Thread.CurrentThread.CurrentCulture = args.Culture;
                        Thread.CurrentThread.CurrentUICulture = args.Culture;
                        LocalizationResourceManager.Instance.Refresh();
                    });
                };
            }

            startupTimer.Mark("localization");

            if (localeService != null)
            {
                await localeService.InitializeAsync();
                // A locale change sets only the formatting culture and leaves the UI culture to
                // the language setting above.
                localeService.LocaleChanged += (_, args) =>
                {
                    Current.Dispatcher.Invoke(() =>
                    {
                        CultureInfo.CurrentCulture = args.Locale;
                        Thread.CurrentThread.CurrentCulture = args.Locale;
                    });
                };
            }

            var firstTimeSetupCompleted = false;
            if (settingsService != null)
            {
                // The flag counts as completed only when the stored value is "true", in any case.
                // A missing setting defaults to "false", which shows the setup dialog.
                firstTimeSetupCompleted = (await settingsService.GetSettingAsync("FirstTimeSetupCompleted", "false"))
                    .Equals("true", StringComparison.OrdinalIgnoreCase);
            }

            if (!firstTimeSetupCompleted)
            {
                try
                {
                    // No main window exists yet, so explicit shutdown keeps the application alive
                    // when the setup dialog closes.
                    ShutdownMode = ShutdownMode.OnExplicitShutdown;
                    var setupDialog = new FirstTimeSetupDialog();
                    var setupResult = setupDialog.ShowDialog();
                    // A false or null dialog result, meaning cancelled or closed, sets en-GB for
                    // both language and locale and marks setup as completed so it is not shown
                    // again. A true result changes nothing here.
                    if (!setupResult.GetValueOrDefault())
                    {
                        if (localizationService != null)
                        {
                            await localizationService.SetCultureAsync("en-GB");
                        }

                        if (localeService != null)
                        {
                            await localeService.SetLocaleAsync("en-GB", false);
                        }

                        if (settingsService != null)
                        {
                            await settingsService.SetSettingAsync("FirstTimeSetupCompleted", "true", "First-time setup has been completed");
                        }
                    }
                }
                catch (Exception ex)
                {
                    logger.LogError(ex, "Error showing first-time setup dialog");

                    if (localizationService != null)
                    {
                        await localizationService.SetCultureAsync("en-GB");
                    }

                    if (localeService != null)
                    {
                        await localeService.SetLocaleAsync("en-GB", false);
                    }

                    if (settingsService != null)
                    {
                        await settingsService.SetSettingAsync("FirstTimeSetupCompleted", "true", "First-time setup has been completed");
                    }
                }
            }
            else
            {
                if (settingsService != null && localizationService != null)
                {
                    var useSystemLanguage = await settingsService.GetSettingAsync("Localization.UseSystemLanguage", "false");
                    if (useSystemLanguage.Equals("true", StringComparison.OrdinalIgnoreCase))
                    {
                        // With "use system language" on, the installed UI culture name is used,
                        // for example "de-DE". If that name is blank, as it is for the invariant
                        // culture, the stored language code is used instead, defaulting to
                        // "en-GB".
                        var languageCode = CultureInfo.InstalledUICulture.Name;
                        if (string.IsNullOrWhiteSpace(languageCode))
                        {
                            languageCode = await settingsService.GetSettingAsync("Localization.LanguageCode", "en-GB");
                        }

                        await localizationService.SetCultureAsync(languageCode);
                    }
                    else
                    {
                        var languageCode = await settingsService.GetSettingAsync("Localization.LanguageCode", "en-GB");
                        await localizationService.SetCultureAsync(languageCode);
                    }
                }

                if (settingsService != null && localeService != null)
                {
                    // With "use system locale" on, the locale is auto-detected. Otherwise the
                    // stored code is applied, defaulting to "en-GB".
                    var useSystemLocale = await settingsService.GetSettingAsync("Locale.UseSystemLocale", "false");
                    if (useSystemLocale.Equals("true", StringComparison.OrdinalIgnoreCase))
                    {
                        await localeService.SetAutoDetectLocaleAsync(true);
                    }
                    else
                    {
                        var localeCode = await settingsService.GetSettingAsync("Locale.LocaleCode", "en-GB");
                        await localeService.SetLocaleAsync(localeCode, false);
                    }
                }
            }

            startupTimer.Mark("locale+culture");

            var themeService = _serviceProvider.GetService<IThemeService>();
            if (themeService != null)
            {
                await themeService.InitializeAsync();
            }

            startupTimer.Mark("theme");

            // SubsystemDisabled can switch off each optional subsystem by name, and a disabled
            // subsystem is never resolved. GetOrCreateSettingAsync stores "true" when the setting
            // is missing, and the stored text is then parsed as a boolean.
            var discordRichPresence = SubsystemDisabled("discord")
                ? null
                : _serviceProvider.GetService<DiscordRichPresenceService>();
            if (discordRichPresence != null)
            {
                await discordRichPresence.InitializeAsync();

                if (settingsService != null)
                {
                    var enableDiscordPresence = bool.Parse(
                        await settingsService.GetOrCreateSettingAsync("EnableDiscordPresence", "true", "Enable Discord Rich Presence"));
                    if (enableDiscordPresence)
                    {
                        await discordRichPresence.UpdatePresenceAsync("", "", 0, 0, false, enableDiscordPresence, true, true);
                    }
                }

                // Once presence is initialised, both timers run regardless of the enable setting:
                // one ticks every second and the other refreshes every 30 seconds. Both are
                // dispatcher timers, so their handlers run on the UI thread.
                _discordTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
                _discordTimer.Tick += (_, _) => OnDiscordTimerTick(discordRichPresence);
                _discordTimer.Start();

                var presenceRefreshTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
                presenceRefreshTimer.Tick += (_, _) => OnDiscordPresenceRefreshTick(discordRichPresence);
                presenceRefreshTimer.Start();
            }

            startupTimer.Mark("discord");

            var presenceMonitor = SubsystemDisabled("presence")
                ? null
                : _serviceProvider.GetService<DayZProcessPresenceMonitorService>();
            presenceMonitor?.Start();

            // Performance metrics are logged every five minutes. This timer does not depend on any
            // subsystem switch.
            _perfMonitorTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(5) };
            _perfMonitorTimer.Tick += (_, _) => LogPerformanceMetrics();
            _perfMonitorTimer.Start();

            var updateCheckerService = SubsystemDisabled("updates")
                ? null
                : _serviceProvider.GetService<UpdateCheckerService>();
            if (updateCheckerService != null)
            {
                // The update timer is created here but started only below, together with an
                // immediate background check, so updates are checked at launch and then every five
                // minutes.
                _updateCheckerTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(5) };
                _updateCheckerTimer.Tick += (_, _) => OnUpdateCheckerTimerTick(updateCheckerService);
            }

            // Resolving this service forces it to be constructed during startup. The result is
            // used only for a log line.
            if (_serviceProvider.GetService<DiscoverServerNameUpdateService>() != null)
            {
                logger.LogInformation("DiscoverServerNameUpdateService initialized");
            }

            if (updateCheckerService != null && _updateCheckerTimer != null)
            {
                _updateCheckerTimer.Start();
                Task.Run(() => CheckForUpdatesAtStartupAsync(updateCheckerService, logger));
            }

            var modSynchronizationService = SubsystemDisabled("mods")
                ? null
                : _serviceProvider.GetService<ModSynchronizationService>();
            // Mod update checks need both the sync service and the settings service. If either is
            // missing, the timer is not set up.
            if (modSynchronizationService != null && settingsService != null)
            {
                await InitializeModUpdateCheckTimerAsync(modSynchronizationService, settingsService);
            }

            // The background startup tasks are not awaited, and the rest of startup does not wait
            // for them.
            Task.Run(() => RunBackgroundStartupTasksAsync(logger));

            try
            {
                var windowPlacement = _serviceProvider.GetService<WindowPlacementService>();
                if (windowPlacement != null)
                {
                    // A class handler fires for the Loaded event of every window in the process,
                    // including ones created later, so each window gets placement tracking. If the
                    // registration fails, this is only logged at debug level.
                    EventManager.RegisterClassHandler(
                        typeof(System.Windows.Window),
                        FrameworkElement.LoadedEvent,
                        new RoutedEventHandler((senderObj, _) =>
                        {
                            if (senderObj is System.Windows.Window loadedWindow)
                            {
                                windowPlacement.Attach(loadedWindow);
                            }
                        }));
                }
            }
            catch (Exception ex)
            {
                logger.LogDebug(ex, "Failed to register global window placement handler");
            }

            logger.LogInformation("Creating main window...");
            MainWindow? mainWindow = null;
            startupTimer.Mark("timers");
            PhaseTimer.Ambient = startupTimer;

            try
            {
                // A failure to build the main window is logged and then rethrown into the outer
                // catch, which shows the fatal dialog and shuts down.
                mainWindow = _serviceProvider.GetRequiredService<MainWindow>();
                logger.LogInformation("Main window created successfully");
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Failed to create main window: {Message}", ex.Message);
                throw;
            }

            Current.MainWindow = mainWindow;
            logger.LogInformation("Main window set as Application.Current.MainWindow");

            // Main-window close mode is restored now that the main window is set. The window is
            // then forced visible, restored from minimised and shown in the taskbar, whatever
            // state it was constructed in.
            ShutdownMode = ShutdownMode.OnMainWindowClose;
            mainWindow.Visibility = Visibility.Visible;
            if (mainWindow.WindowState == WindowState.Minimized)
            {
                mainWindow.WindowState = WindowState.Normal;
            }

            mainWindow.ShowInTaskbar = true;
            logger.LogInformation("Main window properties set");

            // Under Wine the window is shown first, and activation is queued at Loaded priority
            // through a separate helper. Everywhere else it is shown and activated directly.
            if (IsRunningUnderWine())
            {
                logger.LogInformation("Detected Wine environment - applying compatibility workarounds");
                logger.LogInformation("Effective render mode: {Mode}", RenderOptions.ProcessRenderMode);
                mainWindow.Show();
                mainWindow.Dispatcher.BeginInvoke(
                    new Action(() => ActivateHostedMainWindow(mainWindow)),
                    DispatcherPriority.Loaded);
            }
            else
            {
                mainWindow.Show();
                mainWindow.Activate();
            }

            // The watchdog starts after the window is shown. The ambient timer is cleared before
            // the phase summary is logged, so later code cannot add marks to the finished startup
            // timer.
            StartUiResponsivenessWatchdog(mainWindow, logger);
            startupTimer.Mark("show");
            PhaseTimer.Ambient = null;
            startupTimer.Complete(logger);
            logger.LogInformation("Application Startup Complete.");

            // Overlay reattachment and the IPC file watcher are set up only after the main window
            // has been shown.
            TryReattachOverlayAsync();
            SetupIpcFileWatcher();

            // The pending flags are handled here so that their result dialogs appear after the
            // main window. When both register and unregister were given, only unregister runs.
            // Both file-association flags are reset afterwards.
            if (_pendingFileAssociationRegister || _pendingFileAssociationUnregister || _pendingProtocolHandlerUnregister)
            {
                logger.LogInformation("=== Handling file association command ===");
                logger.LogInformation(
                    "Register={Register}, Unregister={Unregister}",
                    _pendingFileAssociationRegister,
                    _pendingFileAssociationUnregister);

                var fileAssociationService = _serviceProvider.GetService<FileAssociationService>();
                if (fileAssociationService == null)
                {
                    logger.LogError("FileAssociationService not available in DI container");
                    DialogHelper.ShowMessage(
                        "Message_FileAssociationServiceUnavailable",
                        "Title_FileAssociation",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                }
                else
                {
                    logger.LogInformation("FileAssociationService retrieved successfully");
                    if (_pendingFileAssociationUnregister)
                    {
                        logger.LogInformation("Calling Unregister()...");
                        var unregistered = fileAssociationService.Unregister();
                        logger.LogInformation("Unregister() returned: {Success}", unregistered);
                        if (unregistered)
                        {
                            DialogHelper.ShowMessage(
                                "Message_FileAssociationUnregisteredSuccessfully",
                                "Title_FileAssociation",
                                MessageBoxButton.OK,
                                MessageBoxImage.Information);
                        }
                        else
                        {
                            DialogHelper.ShowMessage(
                                "Message_FileAssociationUnregisterFailed",
                                "Title_FileAssociation",
                                MessageBoxButton.OK,
                                MessageBoxImage.Warning);
                        }
                    }
                    else if (_pendingFileAssociationRegister)
                    {
                        logger.LogInformation("Calling Register()...");
                        var registered = fileAssociationService.Register();
                        logger.LogInformation("Register() returned: {Success}", registered);
                        if (registered)
                        {
                            DialogHelper.ShowMessage(
                                "Message_FileAssociationRegisteredSuccessfully",
                                "Title_FileAssociation",
                                MessageBoxButton.OK,
                                MessageBoxImage.Information);
                        }
                        else
                        {
                            DialogHelper.ShowMessage(
                                "Message_FileAssociationRegisterFailed",
                                "Title_FileAssociation",
                                MessageBoxButton.OK,
                                MessageBoxImage.Warning);
                        }
                    }
                }

                if (_pendingProtocolHandlerUnregister)
                {
                    var protocolHandler = _serviceProvider.GetService<UrlProtocolHandlerService>();
                    logger.LogInformation("Unregister zmb:// link handler returned: {Success}", protocolHandler?.Unregister() ?? false);
                    _pendingProtocolHandlerUnregister = false;
                }

                _pendingFileAssociationRegister = false;
                _pendingFileAssociationUnregister = false;
                logger.LogInformation("=== File association command handling complete ===");
            }

            // This lookup runs separately from the argument loop. It checks only the first element
            // of e.Args and then position 1 of the raw command line, and the helper decides
            // whether that argument names a .zmb file.
            string? filePath = null;
            if (e.Args is { Length: > 0 })
            {
                filePath = GetZmbFilePathFromArgument(e.Args[0]);
            }

            if (filePath == null)
            {
                var commandLineArgs = Environment.GetCommandLineArgs();
                if (commandLineArgs.Length > 1)
                {
                    filePath = GetZmbFilePathFromArgument(commandLineArgs[1]);
                }
            }

            // The file and the link are both queued at Loaded priority, so they are handled once
            // the main window has finished loading. The tasks that are returned are not awaited.
            if (filePath != null)
            {
                Current.Dispatcher.InvokeAsync(() => HandleZmbFileAsync(filePath), DispatcherPriority.Loaded);
            }

            if (urlToHandle != null)
            {
                Current.Dispatcher.InvokeAsync(() => HandleZmbUrlAsync(urlToHandle), DispatcherPriority.Loaded);
            }
        }
        catch (Exception ex)
        {
            // The service provider may still be null if the failure came before the host was
            // built, so the logger and the localization lookups are both null-conditional.
            var fatalLogger = _serviceProvider?.GetService<ILogger<App>>();
            fatalLogger?.LogCritical(
                ex,
                "FATAL: Critical error during startup: {Message}\n{StackTrace}",
                ex.Message,
                ex.StackTrace);

            try
            {
                var logPath = Path.Combine(AppDataPath, "logs", "welvaren.log");
                var localization = _serviceProvider?.GetService<ILocalizationService>();
                // The localized message is formatted with the exception text as {0} and the log
                // path as {1}. Without the localization service, a fixed English message with the
                // same two values is shown instead. If the dialog itself fails, that is only
                // logged, and the application shuts down either way.
                var message = localization != null
                    ? string.Format(localization.GetString("Message_FatalStartupError"), ex.Message, logPath)
                    : "A critical error occurred during startup:\n\n" + ex.Message + "\n\nCheck the log file for details at: " + logPath;
                DialogHelper.ShowMessage(
                    message,
                    "Title_FatalStartupError",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            catch (Exception dialogEx)
            {
                fatalLogger?.LogError(dialogEx, "Failed to show error dialog");
            }

            Shutdown();
        }
    }
}
