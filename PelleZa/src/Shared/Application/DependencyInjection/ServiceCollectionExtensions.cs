/*
 * Builds the launcher's whole dependency injection setup in one pass: AddPelleZa first
 * registers logging to a file, backup settings, task coordination and validators, then chains the
 * domain modules (scheduler, database, Steam, game, workshop and profiles) and finally the UI
 * module. Every module extends the same IServiceCollection and returns it, so the calls can be
 * chained. Several registrations use hand-written factories so that they can pass configuration
 * values, secrets or detected install paths into constructors, or resolve optional services that
 * may be null. Interface registrations such as IWorkshopService and IDialogService forward to an
 * existing concrete registration, so both names share one instance.
 */
using System;
using System.IO;
using System.Net.Http;
using FluentValidation;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using PelleZa.Configuration;
using PelleZa.Data;
using PelleZa.Data.Models;
using PelleZa.Mixers;
using PelleZa.Database;
using PelleZa.Overlay;
using PelleZa.Services;
using PelleZa.Services.Contracts;
using PelleZa.Services.Export;
using PelleZa.Services.Launcher;
using PelleZa.Services.UI;
using PelleZa.Services.Localization;
using PelleZa.Services.Steam;
using PelleZa.Shared.Application.Logging;
using PelleZa.Shared.Application.Security;
using PelleZa.Sources;
using PelleZa.ViewModels;

namespace PelleZa.Shared.Application.DependencyInjection;

/// <summary>
/// Extension methods for configuring services in the application's dependency injection container.
/// </summary>
public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Adds all PelleZa services to the service collection.
    /// </summary>
    /// <param name="services">The service collection</param>
    /// <param name="configuration">The application configuration</param>
    /// <returns>The service collection for chaining</returns>
    public static IServiceCollection AddPelleZa(
        this IServiceCollection services,
        IConfiguration configuration)
    {
        // Core services are registered before the module chain. Because a single-service lookup
        // returns the last registration of a type, the order of these calls also decides which
        // registration wins when a type is added twice.
        AddCoreServices(services);
        // Domain modules first: AddUiModule (last) registers ViewModels/Views that depend on these contracts.
        services
            .AddLoggingModule(configuration)
            .AddSchedulerModule()
            .AddDatabaseModule(configuration)
            .AddSteamModule(configuration)
            .AddDayZModule(configuration)
            .AddWorkshopModule()
            .AddProfilesModule()
            .AddUiModule();
        return services;
    }

    /// <summary>
    /// Adds core services to the service collection.
    /// </summary>
    private static void AddCoreServices(this IServiceCollection services)
    {
        // Configure simple file logging
        services.AddLogging(builder =>
        {
            // Every category logs from Trace upward except EF Core. The filter matches by category
            // prefix, so "Microsoft.EntityFrameworkCore.Database.Command" messages below Warning
            // are dropped.
            builder.SetMinimumLevel(LogLevel.Trace);
            builder.AddFilter("Microsoft.EntityFrameworkCore", LogLevel.Warning);

            // Add simple file logger
            var logDirectory = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "MineVo",
                "PelleZa",
                "logs"
            );
            // AddLogging runs this callback while services are being registered, so the log folder
            // is created at startup, before any logger exists. If the folder already exists, the
            // call does nothing.
            Directory.CreateDirectory(logDirectory);
            var logFilePath = Path.Combine(logDirectory, "welvaren.log");
            // One provider instance is created here and shared by every logger, and all of them
            // write to the same welvaren.log file.
            builder.AddProvider(new SimpleFileLoggerProvider(logFilePath));
        });

        // Add options/configuration
        services.AddOptions();

        // Register BackupSettings singleton
        services.AddSingleton<BackupSettings>(sp =>
        {
            // This factory runs once, on the first resolution of the singleton. Later edits to
            // configuration are not seen by the instance it returns.
            var config = sp.GetRequiredService<IConfiguration>();
            var backupSection = config.GetSection("BackupSettings");

            BackupSettings settings;

            // Check if configuration exists
            if (backupSection.Exists())
            {
                // Binding can yield null even when the section exists, so the fallback keeps a
                // non-null settings object with default values.
                settings = backupSection.Get<BackupSettings>() ?? new BackupSettings();
            }
            else
            {
                // No configuration section exists, use defaults
                settings = new BackupSettings();
            }

            // A missing or whitespace-only directory, whether from configuration or from defaults,
            // is replaced with the default backup directory before the folder is created.
            if (string.IsNullOrWhiteSpace(settings.BackupDirectory))
            {
                settings.BackupDirectory = BackupSettings.GetDefaultBackupDirectory();
            }

            try
            {
                // Any failure is swallowed and the settings are still returned with the chosen
                // path, so a missing folder only shows up when an export tries to use it.
                Directory.CreateDirectory(settings.BackupDirectory);
            }
            catch
            {
                // Ignore directory creation failures here; export path creation will handle later.
            }

            return settings;
        });

        // Add background task coordinator (before services that need it)
        services.AddSingleton<PelleZa.Services.IBackgroundTaskCoordinator, PelleZa.Services.BackgroundTaskCoordinator>();

        // Add concurrency limiter (after BackgroundTaskCoordinator)
        services.AddSingleton<PelleZa.Services.IConcurrencyLimiter, PelleZa.Services.ConcurrencyLimiter>();

        // Register FluentValidation validators
        services.AddValidatorsFromAssembly(typeof(ServiceCollectionExtensions).Assembly);
    }

    /// <summary>
    /// Adds services for the DayZ Database.
    /// </summary>
    private static void AddDatabaseServices(this IServiceCollection services, IConfiguration configuration)
    {
        // Read database settings from configuration
        var databaseSection = configuration.GetSection("Database");

        // SQLite connection interceptor for PRAGMA settings
        services.AddSingleton<SqlitePragmaInterceptor>();

        // Configure pooled DbContext factory with SQLite and database settings
        services.AddPooledDbContextFactory<WelvarenDbContext>((serviceProvider, options) =>
        {
            // This lambda builds the options shared by a pool that keeps up to 1024 context
            // instances for reuse. The path below is the fallback database file under the per-user
            // local application data folder.
            var mineVoBasePath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "MineVo",
                "PelleZa",
                "welvaren.db"
            );

            // A configured "connectionString" takes priority. Its %VAR% tokens are expanded, so
            // "Data Source=%LOCALAPPDATA%\z\z.db" becomes an absolute path before it is used.
            var connectionString = Environment.ExpandEnvironmentVariables(
                databaseSection.GetValue<string>("connectionString")
                    ?? $"Data Source={mineVoBasePath}");

            // Ensure DB folder exists (strip "Data Source=" prefix if present)
            try
            {
                // Example: "Data Source=C:\Data\z.db" gives the path "C:\Data\z.db", and the
                // folder "C:\Data" is created. A bare "z.db" has no directory part, so nothing is
                // created.
                var prefix = "Data Source=";
                var path = connectionString.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
                    ? connectionString.Substring(prefix.Length)
                    : connectionString;
                var dir = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            }
            catch { }

            // With split queries, a query that includes collections runs as several SQL statements
            // instead of one joined statement that repeats parent rows.
            options.UseSqlite(connectionString, sqliteOptions =>
            {
                sqliteOptions.UseQuerySplittingBehavior(QuerySplittingBehavior.SplitQuery);
            });

            // Add SQLite connection interceptor for PRAGMA settings
            options.AddInterceptors(serviceProvider.GetRequiredService<SqlitePragmaInterceptor>());

            // Suppress warnings for migrations
            options.ConfigureWarnings(warnings =>
            {
                // EF Core otherwise reports a model that differs from the latest migration as an
                // error when migrating. Ignoring it lets migration proceed.
                warnings.Ignore(RelationalEventId.PendingModelChangesWarning);
                // Dropping this event stops every executed SQL command from being written to the
                // log.
                warnings.Ignore(RelationalEventId.CommandExecuted);
            });

            // Apply detailed logging settings based on configuration
            if (databaseSection.GetValue<bool>("enableDetailedErrors"))
            {
                // A missing key reads as false, so detailed errors are off unless configuration
                // turns them on.
                options.EnableDetailedErrors();
            }

            if (databaseSection.GetValue<bool>("enableSensitiveDataLogging"))
            {
                // When this is on, parameter values and entity data appear in log output and in
                // exception messages.
                options.EnableSensitiveDataLogging();
            }

        }, poolSize: 1024);

        // Schema upgrader
        services.AddSingleton<PelleZa.Data.SchemaUpgrader>();

        // Steam workshop adapter (bridge pattern for steamworks.net)
        services.AddSingleton<PelleZa.Services.Steam.ISteamWorkshopItems,
                              PelleZa.Services.Steam.SteamWorkshopItemsAdapter>();

        // Centralized priority-queue mod-removal service + ownership oracle
        services.AddScoped<PelleZa.Services.Steam.IModOwnershipOracle,
                           PelleZa.Services.Steam.ModOwnershipOracle>();
        // The remover and the cleanup service are scoped, so each scope gets its own instances.
        // The workshop manifest is a singleton shared across all scopes.
        services.AddScoped<PelleZa.Services.Steam.SteamModRemover>();
        services.AddSingleton<PelleZa.Services.Steam.SteamWorkshopManifest>();
        services.AddScoped<PelleZa.Services.Steam.WorkshopCleanupService>();

        // Environment export/import services
        services.AddSingleton<PelleZa.Services.Export.WelvarenPaths>();
        // The export, merge and import services are singletons, so one instance of each lives for
        // the whole process.
        services.AddSingleton<PelleZa.Services.Export.EnvironmentExportService>();
        services.AddSingleton<PelleZa.Services.Export.DatabaseMerger>();
        services.AddSingleton<PelleZa.Services.Export.EnvironmentImportService>();

        // Register database services. One instance for the app, so the state App sets at start-up
        // is what MainViewModelNew reads.
        services.AddSingleton<IDatabaseInitializationService, DatabaseInitializationService>();
        // One transaction manager is created per scope, so services resolved in the same scope
        // share it.
        services.AddScoped<ITransactionManager, TransactionManager>();
        services.AddScoped<IDatabaseMonitoringService, DatabaseMonitoringService>();
    }

    /// <summary>
    /// Adds services for Steam integration.
    /// </summary>
    private static void AddSteamIntegration(this IServiceCollection services, IConfiguration configuration)
    {
        // Register HttpClient for Steam API calls
        services.AddHttpClient("steam-api", client =>
        {
            // With a 30-second timeout, a request that has not finished in time is cancelled with
            // an exception. The buffer cap is 64 × 1024 × 1024 = 67,108,864 bytes.
            client.Timeout = TimeSpan.FromSeconds(30);
            // Bound the response body. Steam Workshop queries and DayZ-server browser
            // JSON are a few MiB at most; a 64 MiB ceiling stops a malicious or
            // misbehaving endpoint from ballooning memory via HttpClient.GetStringAsync.
            client.MaxResponseContentBufferSize = 64L * 1024 * 1024;
            // The server list is asked of Steam's Web API unless SteamWebApi:BaseUrl names another host.
            if (!string.IsNullOrWhiteSpace(configuration["SteamWebApi:BaseUrl"])) client.BaseAddress = new Uri(configuration["SteamWebApi:BaseUrl"]!);
        });

        // Register HttpClient for Steam Workshop API (BaseAddress only; the Steam Web API key
        // is handed to SteamWorkshopApiService below)
        services.AddHttpClient("steam-workshop", client =>
        {
            // Relative request URIs sent through this named client resolve against the Steam Web
            // API root.
            client.BaseAddress = new Uri("https://api.steampowered.com/");
            client.Timeout = TimeSpan.FromSeconds(30);
            client.MaxResponseContentBufferSize = 64L * 1024 * 1024;
        });

        // Register HttpClient for discovery requests
        services.AddHttpClient("discovery", client =>
        {
            // The discovery client has the same timeout and size cap as the other clients, and it
            // also sends a User-Agent built once, when the client is configured.
            client.Timeout = TimeSpan.FromSeconds(30);
            client.MaxResponseContentBufferSize = 64L * 1024 * 1024;
            // Identify the client on every outbound request. Version comes from the
            // assembly; OS/arch from the runtime.
            client.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", BuildClientUserAgent());
        });

        // Secure secret provider, install id provider and log submission
        services.AddSingleton<SecureSecretProvider>();
        // The install id provider and the log submission service are process-wide singletons.
        services.AddSingleton<ClientInstallIdProvider>();
        services.AddSingleton<LogSubmissionService>();

        // Register SteamWorkshopApiService with typed HttpClient
        services.AddScoped<SteamWorkshopApiService>(sp =>
        {
            // A client from the named "steam-workshop" registration carries the base address and
            // limits set above.
            var httpClient = sp.GetRequiredService<IHttpClientFactory>().CreateClient("steam-workshop");
            var logger = sp.GetRequiredService<ILogger<SteamWorkshopApiService>>();

            var secretProvider = sp.GetRequiredService<SecureSecretProvider>();
            // The key is read each time a scoped instance is built. If the provider has no key, an
            // empty string is passed to the service instead of null.
            var steamWebApiKey = secretProvider.GetSteamWebApiKey() ?? string.Empty;

            return new SteamWorkshopApiService(httpClient, logger, steamWebApiKey);
        });

        // Register SteamDetectionService
        services.AddScoped<SteamDetectionService>();

        // Register SteamWorkshopDownloader for Steam Workshop integration
        services.AddScoped<ISteamWorkshopDownloader, SteamWorkshopDownloader>();

        // Register Steam helper client and Steamworks service
        services.AddSingleton<PelleZa.Services.Steam.SteamHelperClient>();
        // IWorkshopService is resolved through the concrete registration on the next line, so both
        // names return this same singleton instance.
        services.AddSingleton<CustomSteamworksService>();
        services.AddSingleton<IWorkshopService>(sp => sp.GetRequiredService<CustomSteamworksService>());

        // Register DLC ownership service. Wraps CustomSteamworksService.GetDlcStatusAsync.
        services.AddSingleton<PelleZa.Services.Dlc.IDlcOwnershipService>(sp =>
            new PelleZa.Services.Dlc.DlcOwnershipService(
                sp.GetRequiredService<CustomSteamworksService>().GetDlcStatusAsync,
                sp.GetRequiredService<ILogger<PelleZa.Services.Dlc.DlcOwnershipService>>()));

        // Register SteamStatusService
        services.AddScoped<SteamStatusService>();

        // Register SteamDisconnectionService
        services.AddSingleton<SteamDisconnectionService>();

        // Register SteamAccountService for access token management
        services.AddScoped<SteamAccountService>();
    }

    /// <summary>
    /// Builds the product token, the version, the OS label and the architecture into one User-Agent
    /// string. Any failure falls back to a fixed value, so building the string never throws.
    /// </summary>
    private static string BuildClientUserAgent()
    {
        string version;
        try
        {
            // A missing assembly version or a failed lookup both give "0.0.0".
            version = typeof(ServiceCollectionExtensions).Assembly.GetName().Version?.ToString() ?? "0.0.0";
        }
        catch
        {
            version = "0.0.0";
        }

        // The enum name is lowercased, so X64 becomes "x64" and Arm64 becomes "arm64".
        var arch = System.Runtime.InteropServices.RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant();

        // Defensive: if Wine detection throws, fall back to "Windows".
        bool isWine = false;
        // Any exception from WineHost.IsWine leaves isWine false, and the OS label becomes
        // "Windows".
        try { isWine = WineHost.IsWine; } catch { }
        var os = isWine ? "Wine" : "Windows";

        return $"PelleZa/{version} ({os}; {arch})";
    }

    /// <summary>
    /// Logging module.
    /// </summary>
    public static IServiceCollection AddLoggingModule(this IServiceCollection services, IConfiguration configuration)
    {
        // Logging is already configured in AddCoreServices()
        // This method is kept for consistency with the module pattern
        return services;
    }

    /// <summary>
    /// The timer service is a shared singleton. The scheduler is registered as a hosted service, so
    /// a running host starts and stops it.
    /// </summary>
    public static IServiceCollection AddSchedulerModule(this IServiceCollection services)
    {
        services.AddSingleton<PelleZa.Services.TimerService>();
        services.AddHostedService<SchedulerHostedService>();
        return services;
    }

    public static IServiceCollection AddDatabaseModule(this IServiceCollection services, IConfiguration configuration)
    {
        // The database runner is a singleton added after the pooled factory, and it sits alongside
        // the scoped database services.
        AddDatabaseServices(services, configuration);
        services.AddSingleton<IDatabaseContextRunner, DatabaseContextRunner>();
        return services;
    }

    public static IServiceCollection AddSteamModule(this IServiceCollection services, IConfiguration configuration)
    {
        // This wrapper adds nothing beyond the Steam registrations, and the configuration it
        // receives is passed straight through.
        AddSteamIntegration(services, configuration);
        return services;
    }

    public static IServiceCollection AddDayZModule(this IServiceCollection services, IConfiguration configuration)
    {
        // DayZ Protocol Service
        services.AddScoped<DayZQueryService>();

        // Graphics display service
        services.AddSingleton<DayZVideoConfigService>();
        // Display mode data is shared process-wide, while resolution handling gets a fresh
        // instance per scope.
        services.AddSingleton<DisplayModeService>();
        services.AddScoped<GameResolutionService>();

        // DayZ version service - automatically detects Steam and DayZ paths
        services.AddScoped<DayZVersionService>(sp =>
        {
            // Path detection runs each time a new scope builds this service, not once per process.
            var logger = sp.GetRequiredService<ILogger<DayZVersionService>>();
            var steamService = sp.GetRequiredService<SteamDetectionService>();

            // Auto-detect Steam installation path
            var steamInstallationPath = steamService.DetectSteamPath() ?? "";

            // Auto-detect DayZ installation path
            var dayZExePath = steamService.DetectDayZPath(steamInstallationPath);

            // Extract DayZ installation directory from exe path
            string dayZInstallationPath;
            if (!string.IsNullOrWhiteSpace(dayZExePath))
            {
                // Example: an exe path "C:\Games\Game\game.exe" becomes the install folder
                // "C:\Games\Game". If detection fails, the service gets an empty string.
                dayZInstallationPath = Path.GetDirectoryName(dayZExePath) ?? "";
            }
            else
            {
                // Fallback to empty string if DayZ not detected
                dayZInstallationPath = "";
            }

            // Get optional SteamService (not required for existing functionality)
            var steamWorkshopService = sp.GetService<CustomSteamworksService>();

            // GetService returns null instead of throwing when the Steamworks service cannot be
            // resolved, and the constructor receives that value as given.
            return new DayZVersionService(logger, steamInstallationPath, dayZInstallationPath, steamWorkshopService);
        });

        // DayZ update detection service
        services.AddScoped<DayZUpdateDetectionService>();

        // Data mixer configuration
        services.AddOptions<DataMixerConfiguration>();

        // The section is bound only when it exists. Otherwise the options keep the defaults set up
        // by AddOptions.
        var dataMixerSection = configuration.GetSection("DataMixer");
        if (dataMixerSection != null && dataMixerSection.Exists())
        {
            services.Configure<DataMixerConfiguration>(dataMixerSection);
        }

        // Source and mixer services
        services.AddSingleton<Sources.ISteamSource, PelleZa.Sources.SteamSource>();
        // The data mixer and the Steam source are singletons, so every consumer shares one mixer
        // and one source.
        services.AddSingleton<IDataMixer, DataMixer>();

        // Server change notifier - global hub for server-related events
        services.AddSingleton<ServerChangeNotifier>();

        // Server management service - CRUD operations for server entities, favorites, tracking, history, and custom values
        services.AddScoped<ServerManagementService>();

        // Ping service
        services.AddSingleton<PingService>();

        // Launcher services
        services.AddScoped<ModJunctionManager>();
        // The game process service is a singleton so that all scopes share one view of the
        // launched process.
        services.AddSingleton<DayZProcessService>();
        services.AddSingleton<PelleZa.Overlay.OverlayTemplateRenderer>();
        services.AddSingleton<PelleZa.Overlay.OverlaySettingsService>();
        // The overlay renderer, the settings service and the controller are all singletons, so
        // they share state for the life of the process.
        services.AddSingleton<PelleZa.Overlay.OverlayController>();
        // The launcher is scoped, so each scope builds its own launcher against that scope's
        // scoped services.
        services.AddScoped<PelleZa.Services.Launcher.ILauncherService, PelleZa.Services.Launcher.LauncherService>();
        services.AddScoped<ModFixBehaviorService>();
        services.AddScoped<ValidationService>();
        services.AddScoped<SecurityService>();
        services.AddScoped<ServerGroupService>();
        services.AddScoped<WebsiteServerDiscoveryService>();
        // The presence monitor is a singleton, so one monitor watches the game process for all
        // scopes.
        services.AddSingleton<DayZProcessPresenceMonitorService>();

        // The discovery service is built by hand with four dependencies. The
        // IDatabaseContextRunner held in loggerFactory is passed as its second argument.
        services.AddScoped<ServerDiscoveryService>(sp =>
        {
            var logger = sp.GetRequiredService<ILogger<ServerDiscoveryService>>();
            var loggerFactory = sp.GetRequiredService<IDatabaseContextRunner>();
            var httpClientFactory = sp.GetRequiredService<IHttpClientFactory>();
            var secretProvider = sp.GetRequiredService<SecureSecretProvider>();
            return new ServerDiscoveryService(logger, loggerFactory, httpClientFactory, secretProvider);
        });

        return services;
    }

    /// <summary>
    /// Adds services for workshop mods.
    /// </summary>
    public static IServiceCollection AddWorkshopModule(this IServiceCollection services)
    {
        // The mod change notifier is a singleton, so notifications reach subscribers in every
        // scope. The other mod services below are scoped.
        services.AddSingleton<ModChangeNotifier>();
        services.AddScoped<IModAvailabilityService, ModAvailabilityService>();
        services.AddScoped<ServerModHashExceptionService>();
        services.AddScoped<SteamWorkshopDownloader>();
        // Resolving IModUpdateService inside a scope returns that scope's ModUpdateService
        // instance.
        services.AddScoped<PelleZa.Services.Contracts.IModUpdateService, ModUpdateService>();
        services.AddScoped<ModScannerService>();
        services.AddScoped<WorkshopJunctionManager>();
        services.AddScoped<ModSynchronizationService>();
        services.AddScoped<ModUninstallQueueService>();
        services.AddScoped<ModFixQueueService>();
        services.AddScoped<ModBackupManager>();
        services.AddScoped<BulkSteamOperationsService>();
        services.AddScoped<BatchUninstallService>();
        // Server and mod integration is scoped, like the other workshop services it works with.
        services.AddScoped<ServerModIntegrationService>();

        return services;
    }

    /// <summary>
    /// Adds services for server/profile overrides, profile resolution, import/export.
    /// </summary>
    public static IServiceCollection AddProfilesModule(this IServiceCollection services)
    {
        // All profile services are scoped, so services resolved within one scope share the same
        // instances.
        services.AddScoped<ServerProfileOverrideService>();
        services.AddScoped<ProfileResolutionService>();
        services.AddScoped<SettingsService>();
        services.AddScoped<LocalLaunchProfileService>();
        services.AddScoped<MaintenanceService>();
        services.AddScoped<DayZCacheCleanupService>();
        services.AddScoped<ProfileMigrationService>();
        services.AddScoped<ProfileImportExportService>();
        services.AddScoped<OfflineProfileExporter>();
        services.AddScoped<OfflineProfileImporter>();
        services.AddScoped<ServerImportExportService>();
        services.AddScoped<ServerExporter>();
        // The exporter and importer classes are registered separately from
        // ServerImportExportService, so each can be resolved on its own.
        services.AddScoped<ServerImporter>();

        return services;
    }

    /// <summary>
    /// Adds services for the WPF user interface (ViewModels and Window registrations).
    /// </summary>
    public static IServiceCollection AddUiModule(this IServiceCollection services)
    {
        // WPF UI services. Construct the localization service with the optional database
        // runner so persisted translations are picked up.
        services.AddSingleton<ILocalizationService>(sp =>
        {
            // The database runner is resolved with GetService, so the localization service
            // receives null instead of failing when no runner is registered.
            var logger = sp.GetRequiredService<ILogger<LocalizationService>>();
            var configuration = sp.GetRequiredService<IConfiguration>();
            var databaseRunner = sp.GetService<IDatabaseContextRunner>();
            // The fourth constructor argument is always null in this registration.
            return new LocalizationService(logger, configuration, databaseRunner, null);
        });
        // The locale, translation, theme and completeness services are all process-wide
        // singletons.
        services.AddSingleton<ILocaleService, LocaleService>();
        services.AddSingleton<ITranslationService, TranslationService>();
        services.AddSingleton<ITranslationValidationService, TranslationValidationService>();
        services.AddSingleton<ITranslationImportExportService, TranslationImportExportService>();
        services.AddSingleton<ILanguageInfoService, LanguageInfoService>();
        services.AddSingleton<ITranslationAvailabilityService, TranslationAvailabilityService>();
        services.AddSingleton<IThemeService, ThemeService>();
        services.AddSingleton<IThemeImportExportService, ThemeImportExportService>();
        services.AddSingleton<IThemeCompletenessService, ThemeCompletenessService>();
        services.AddSingleton<ITranslationCompletenessService, TranslationCompletenessService>();
        // Scoped dialog service built with the optional localization service.
        services.AddScoped<WpfDialogService>(sp =>
            new WpfDialogService(sp.GetService<ILocalizationService>()));

        // Thread-safe wrapper used by ViewModels (scoped).
        services.AddScoped<ThreadSafeDialogService>(sp =>
            new ThreadSafeDialogService(
                sp.GetRequiredService<WpfDialogService>(),
                sp.GetRequiredService<ILogger<ThreadSafeDialogService>>()));
        // Within one scope, IDialogService returns the same ThreadSafeDialogService that wraps
        // that scope's WpfDialogService.
        services.AddScoped<IDialogService>(sp => sp.GetRequiredService<ThreadSafeDialogService>());

        // Window placement memory — singleton so it is shared across the process.
        services.AddSingleton<PelleZa.Services.UI.WindowPlacementService>();

        // The rich presence, channel config, update checker and OS-integration services are
        // singletons, so one instance of each lives for the whole process.
        services.AddSingleton<DiscordRichPresenceService>();

        // Channel configuration (singleton configuration service)
        services.AddSingleton<ChannelConfigService>();

        // Update checker service
        services.AddSingleton<UpdateCheckerService>();

        // File type association service
        services.AddSingleton<FileAssociationService>();

        // URL protocol handler service
        services.AddSingleton<UrlProtocolHandlerService>();

        // DiscoverServerName update service
        services.AddSingleton<DiscoverServerNameUpdateService>();

        // ViewModels
        // NOTE: MainViewModelNew is Transient, not Singleton.
        services.AddTransient<MainViewModelNew>();
        // The status bar is a singleton, so every window and scope shows the same instance. The
        // other view models are per scope.
        services.AddSingleton<StatusBarViewModel>();
        services.AddScoped<ModDisplayViewModel>();
        services.AddScoped<SettingsViewModel>();
        services.AddScoped<PreferencesViewModel>();
        services.AddScoped<ProfileManagementViewModel>();
        services.AddScoped<LocalLaunchViewModel>();
        services.AddScoped<MaintenanceViewModel>();
        // The discovery view model is built by hand so that the Steamworks service and the
        // provider can be passed as optional values.
        services.AddScoped<DiscoverViewModel>(sp =>
        {
            var logger = sp.GetRequiredService<ILogger<DiscoverViewModel>>();
            var serverDiscovery = sp.GetRequiredService<WebsiteServerDiscoveryService>();
            var serverManagement = sp.GetRequiredService<ServerManagementService>();
            var dialogService = sp.GetRequiredService<IDialogService>();
            // Resolve optional services to avoid hard DI dependency
            var steamworks = sp.GetService<CustomSteamworksService>();
            // Inside a scope, resolving IServiceProvider returns that scope's own provider, so
            // later lookups through it see the same scoped instances.
            var serviceProvider = sp.GetService<IServiceProvider>();
            return new DiscoverViewModel(logger, serverDiscovery, serverManagement, dialogService, steamworks, serviceProvider);
        });
        // The settings service is required, while the update checker and localization are optional
        // and may arrive as null.
        services.AddScoped<AboutViewModel>(sp =>
        {
            var settingsService = sp.GetRequiredService<SettingsService>();
            var logger = sp.GetRequiredService<ILogger<AboutViewModel>>();
            var updateChecker = sp.GetService<UpdateCheckerService>();
            var localizationService = sp.GetService<ILocalizationService>();
            return new AboutViewModel(settingsService, logger, updateChecker, localizationService);
        });

        // Help content + view model.
        services.AddSingleton<PelleZa.Services.Help.IHelpContentService,
                              PelleZa.Services.Help.HelpContentService>();
        // The help view model is scoped, while the help content service it draws on is a
        // process-wide singleton.
        services.AddScoped<HelpViewModel>();

        // Windows
        services.AddTransient<MainWindow>();

        // MainWindow, like MainViewModelNew, is transient, so every resolution creates a new
        // instance.
        return services;
    }
}
