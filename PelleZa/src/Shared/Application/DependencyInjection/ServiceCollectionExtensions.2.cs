/*
 * Registers the application's logging, settings, messaging, database, Steam, DayZ, workshop,
 * profile and UI services in a Microsoft dependency injection container. AddPelleZa runs
 * AddCoreServices first and then chains the public module methods, each of which returns the same
 * collection so the calls can be linked. Several types are registered in more than one step, and a
 * single resolve returns the last registration added, so the order of the chain decides which
 * registration wins. The AddLogging callback and the MediatR license lookup run during
 * registration, while the factory lambdas run later, when a service is first resolved for its
 * lifetime.
 */
using System.Net.Http;
using FluentValidation;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using PelleZa.Configuration;
using PelleZa.Data;
using PelleZa.Data.Models;
using PelleZa.Database;
using PelleZa.Events;
using PelleZa.Mixers;
using PelleZa.Services;
using PelleZa.Services.Contracts;
using PelleZa.Services.Launcher;
using PelleZa.Shared.Application.Logging;
using PelleZa.Shared.Application.Security;
using PelleZa.Shared.Application.State;
using PelleZa.Sources;

namespace PelleZa.Shared.Application.DependencyInjection;

/// <summary>
/// Extension methods for registering PelleZa services in the dependency injection container.
/// </summary>
public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Registers all PelleZa services with the specified configuration.
    /// </summary>
    /// <param name="services">The service collection.</param>
    /// <param name="configuration">The configuration.</param>
    /// <returns>The service collection for method chaining.</returns>
    public static IServiceCollection AddPelleZa(
        this IServiceCollection services,
        IConfiguration configuration)
    {
        // Core services go first so that the module registrations below, which repeat
        // BackgroundTaskCoordinator, ConcurrencyLimiter and BackupSettings, are added after them
        // and become the ones a single resolve returns.
        services.AddCoreServices();
        services
            .AddLoggingModule(configuration)
            .AddEventsModule()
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
    /// Registers the shared services used across modules: logging with a file sink, backup
    /// settings, shared state, task coordination, MediatR handlers and FluentValidation validators.
    /// </summary>
    private static void AddCoreServices(
        this IServiceCollection services)
    {
        // Logging
        services.AddLogging(builder =>
        {
            // AddLogging invokes this callback immediately, so the providers are configured and
            // the log folder is created before AddPelleZa returns.
            builder.AddConsole();
            builder.AddDebug();
            // Debug is the global floor. The filters below match category prefixes, so every
            // Microsoft.EntityFrameworkCore.* category rises to Warning while the three named
            // PelleZa categories stay at Debug.
            builder.SetMinimumLevel(LogLevel.Debug);

            // Suppress noisy EF Core logs
            builder.AddFilter("Microsoft.EntityFrameworkCore", LogLevel.Warning);
            // Verbose logging for offline profile import and local launch diagnostics
            builder.AddFilter("PelleZa.Services.OfflineProfileImporter", LogLevel.Debug);
            builder.AddFilter("PelleZa.Services.LocalLaunchProfileService", LogLevel.Debug);
            builder.AddFilter("PelleZa.ViewModels.LocalLaunchViewModel", LogLevel.Debug);

            // Add file logging to %LOCALAPPDATA%/MineVo/PelleZa/logs
            var appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            var logPath = Path.Combine(appData, "MineVo", "PelleZa", "logs");
            // CreateDirectory does nothing when the folder already exists, and it has no try block
            // here, so a folder that cannot be created makes the exception escape from AddPelleZa.
            Directory.CreateDirectory(logPath);
            // The file name is fixed, so each run gets the same path, and SimpleFileLoggerProvider
            // receives only this path.
            var logFile = Path.Combine(logPath, "welvaren.log");

            // Always enable file logging for crash diagnosis
            builder.AddProvider(new SimpleFileLoggerProvider(logFile));
        });

        // Options pattern
        services.AddOptions();

        // Backup settings from config
        services.AddSingleton<BackupSettings>(sp =>
        {
            // This factory runs lazily, on first resolve. AddWorkshopModule later adds an
            // identical registration, and a plain resolve of BackupSettings uses that later one,
            // so this factory runs only when all BackupSettings registrations are enumerated.
            var configuration = sp.GetRequiredService<IConfiguration>();
            var section = configuration.GetSection("BackupSettings");
            // A missing section and a section that binds to null both produce a
            // default-constructed instance, so the factory never returns null.
            var settings = section.Exists() ? section.Get<BackupSettings>() ?? new BackupSettings() : new BackupSettings();

            // Set default backup directory if not specified
            if (string.IsNullOrWhiteSpace(settings.BackupDirectory))
            {
                settings.BackupDirectory = BackupSettings.GetDefaultBackupDirectory();
            }

            // Ensure directory exists
            try
            {
                // A failure to create the folder is swallowed, so the returned settings may name a
                // directory that does not exist.
                Directory.CreateDirectory(settings.BackupDirectory);
            }
            catch { }

            return settings;
        });

        // Shared state
        services.AddSingleton<AppState>();

        // Background task coordination
        services.AddSingleton<IBackgroundTaskCoordinator, BackgroundTaskCoordinator>();

        // Concurrency limiter for parallel fix operations
        services.AddSingleton<IConcurrencyLimiter, ConcurrencyLimiter>();

        // MediatR
        services.AddMediatR(cfg =>
        {
            // Handlers are scanned only from the assembly that contains this class, so MediatR
            // types in other assemblies are not registered by this call.
            cfg.RegisterServicesFromAssembly(typeof(ServiceCollectionExtensions).Assembly);
        });

        // Apply MediatR license key if present
        try
        {
            // The key file is looked up beside the running binaries, not in the current working
            // directory.
            var licensePath = Path.Combine(AppContext.BaseDirectory, "MediatR.txt");
            if (File.Exists(licensePath))
            {
                var key = File.ReadAllText(licensePath).Trim();
                if (!string.IsNullOrEmpty(key))
                {
                    // LicenseKey is static, so the key applies to the whole process from
                    // registration time onward. A missing, blank or unreadable file leaves it
                    // unset without raising an error.
                    MediatR.Mediator.LicenseKey = key;
                }
            }
        }
        catch { /* Best-effort */ }

        // FluentValidation
        services.AddValidatorsFromAssembly(typeof(ServiceCollectionExtensions).Assembly);
    }

    /// <summary>
    /// Registers a pooled WelvarenDbContext factory over SQLite and the scoped database services;
    /// it is reached through AddDatabaseModule.
    /// </summary>
    private static void AddDatabaseServices(
        this IServiceCollection services,
        IConfiguration configuration)
    {
        // GetSection never returns null. When the section is missing, the reads below give null
        // for the connection string and false for both flags.
        var databaseSection = configuration.GetSection("Database");

        // The options callback runs when the pool first builds its options, not here, so the
        // configuration reads and the folder check happen at first use. poolSize is the maximum
        // number of context instances the pool keeps for reuse.
        services.AddPooledDbContextFactory<WelvarenDbContext>(options =>
        {
            // Use LocalAppData for database to ensure write permissions
            var localDataPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "MineVo", "PelleZa", "welvaren.db");

            // Fallback or override from config if needed, but default should be safe
            var connectionString = Environment.ExpandEnvironmentVariables(
                    databaseSection.GetValue<string>("connectionString")
                    ?? $"Data Source={localDataPath}");

            // Ensure directory exists
            try
            {
                // The prefix is stripped only when it leads the string, ignoring case. For
                // example, "Data Source=C:\d\welvaren.db" gives the path "C:\d\welvaren.db" and
                // the directory "C:\d". A bare file name has no directory part, so nothing is
                // created.
                var source = "Data Source=";
                var path = connectionString.StartsWith(source, StringComparison.OrdinalIgnoreCase)
                    ? connectionString.Substring(source.Length)
                    : connectionString;
                // The configured value has already passed through ExpandEnvironmentVariables, so
                // %VAR% tokens are expanded before the folder is taken from it.
                var dir = Path.GetDirectoryName(path);
                // Creating the folder is best-effort: any exception is dropped, and the connection
                // string is used unchanged.
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            }
            catch { } // minimal side effects

            // UseSqlite receives the full connection string with its prefix intact; the stripped
            // path is used only for the folder check above.
            options.UseSqlite(
                connectionString,
                sqliteOptions =>
            {
                // Enable split queries to prevent cartesian product explosion when loading aggregates
                // with multiple collection navigations.
                sqliteOptions.UseQuerySplittingBehavior(QuerySplittingBehavior.SplitQuery);
            });

            options.ConfigureWarnings(warnings =>
            {
                // With this warning ignored, a mismatch between the model and the migrations is
                // neither logged nor raised through the warnings configuration. Ignoring
                // CommandExecuted stops each executed SQL command from being logged.
                warnings.Ignore(RelationalEventId.PendingModelChangesWarning);
                warnings.Ignore(RelationalEventId.CommandExecuted);
            });

            // Both diagnostics stay off unless the Database section sets them to true explicitly.
            if (databaseSection.GetValue<bool>("enableDetailedErrors"))
            {
                options.EnableDetailedErrors(true);
            }

            if (databaseSection.GetValue<bool>("enableSensitiveDataLogging"))
            {
                // Sensitive data logging includes parameter values in EF Core log messages and
                // exception text.
                options.EnableSensitiveDataLogging(true);
            }
        }, poolSize: 1024);

        // Database services
        services.AddScoped<IDatabaseInitializationService, DatabaseInitializationService>();
        // Scoped lifetime gives each DI scope its own instance of these database services.
        services.AddScoped<ITransactionManager, TransactionManager>();
        services.AddScoped<IDatabaseMonitoringService, DatabaseMonitoringService>();
    }

    /// <summary>
    /// Registers Steam HTTP clients, the secret and install-ID providers, and the Steam detection,
    /// workshop, status and account services.
    /// </summary>
    private static void AddSteamIntegration(
        this IServiceCollection services,
        IConfiguration configuration)
    {
        // HTTP clients
        services.AddHttpClient("steam-api", client =>
        {
            // The steam-api client has no base address, so callers must pass absolute URIs. Both
            // named clients abort a request after 30 seconds.
            client.Timeout = TimeSpan.FromSeconds(30);
        });

        services.AddHttpClient("steam-workshop", client =>
        {
            // The trailing slash makes relative request paths append after the host instead of
            // replacing the last path segment.
            client.BaseAddress = new Uri("https://api.steampowered.com/");
            client.Timeout = TimeSpan.FromSeconds(30);
        });

        // Secret provider
        services.AddSingleton<SecureSecretProvider>();

        // Client install ID provider
        services.AddSingleton<ClientInstallIdProvider>();

        // Steam Workshop API service (scoped because it needs an IHttpClientFactory-created client resolved later)
        services.AddScoped<SteamWorkshopApiService>(sp =>
        {
            // Each new scope builds a fresh service from a factory-created client and reads the
            // API key when the service is resolved, not at registration.
            var httpClient = sp.GetRequiredService<IHttpClientFactory>().CreateClient("steam-workshop");
            var logger = sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<SteamWorkshopApiService>>();
            // API key might not be available yet at registration time; resolve it here in the factory when needed.
            var secretProvider = sp.GetRequiredService<SecureSecretProvider>();
            // A null key becomes an empty string, so SteamWorkshopApiService is always constructed
            // with a non-null key.
            var apiKey = secretProvider.GetSteamWebApiKey() ?? string.Empty;
            return new SteamWorkshopApiService(httpClient, logger, apiKey);
        });

        // Steam detection and workshop access
        services.AddScoped<SteamDetectionService>();
        services.AddScoped<ISteamWorkshopDownloader, SteamWorkshopDownloader>();

        // Custom Steamworks (singleton, also exposed as IWorkshopService)
        services.AddSingleton<CustomSteamworksService>();
        // Forwarding through the factory makes IWorkshopService and CustomSteamworksService
        // resolve to one shared singleton instead of two separate objects.
        services.AddSingleton<IWorkshopService>(sp =>
            sp.GetRequiredService<CustomSteamworksService>());

        // Steam status service
        services.AddScoped<SteamStatusService>();

        // Steam disconnection service
        services.AddSingleton<SteamDisconnectionService>();

        // Steam account management
        services.AddScoped<SteamAccountService>();
    }

    public static IServiceCollection AddLoggingModule(
        this IServiceCollection services,
        IConfiguration configuration)
    {
        // This adds providers through another builder without clearing anything, so the minimum
        // level, filters and file provider set in AddCoreServices remain in effect.
        services.AddLogging(builder =>
        {
            builder.AddConsole();
            builder.AddDebug();
        });

        return services;
    }

    public static IServiceCollection AddEventsModule(
        this IServiceCollection services)
    {
        // Publishers and subscribers resolved from this container share one event bus and one
        // coordinator.
        services.AddSingleton<IEventBus, EventBus>();
        services.AddSingleton<EventCoordinatorService>();
        return services;
    }

    public static IServiceCollection AddSchedulerModule(
        this IServiceCollection services)
    {
        // These repeat the registrations in AddCoreServices with the same implementations. Because
        // they are added later, they are the ones a single resolve returns.
        services.AddSingleton<IBackgroundTaskCoordinator, BackgroundTaskCoordinator>();
        services.AddSingleton<IConcurrencyLimiter, ConcurrencyLimiter>();
        services.AddSingleton<TimerService>();
        // The scheduler is started and stopped by a host that runs IHostedService instances, not
        // by resolving it directly.
        services.AddHostedService<SchedulerHostedService>();
        return services;
    }

    public static IServiceCollection AddDatabaseModule(
        this IServiceCollection services,
        IConfiguration configuration)
    {
        services.AddDatabaseServices(configuration);
        services.AddSingleton<IDatabaseContextRunner, DatabaseContextRunner>();
        return services;
    }

    public static IServiceCollection AddSteamModule(
        this IServiceCollection services,
        IConfiguration configuration)
    {
        services.AddSteamIntegration(configuration);
        return services;
    }

    public static IServiceCollection AddDayZModule(
        this IServiceCollection services,
        IConfiguration configuration)
    {
        // DayZ Query
        services.AddScoped<DayZQueryService>();
        services.AddScoped<DayZService>();

        // DayZ Version/Update services
        services.AddScoped<DayZVersionService>(sp =>
        {
            var logger = sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<DayZVersionService>>();
            var detectionService = sp.GetRequiredService<SteamDetectionService>();
            // A failed Steam detection becomes an empty string, and that empty string is still
            // passed to DetectDayZPath.
            var steamPath = detectionService.DetectSteamPath() ?? string.Empty;
            var dayzPath = detectionService.DetectDayZPath(steamPath);
            // Only the folder of the detected path is kept; for example, D:\Games\DayZ\Game.exe
            // gives D:\Games\DayZ. A blank detection, or a path with no parent such as a root,
            // gives an empty string.
            var dayzDirectory = !string.IsNullOrWhiteSpace(dayzPath)
                ? Path.GetDirectoryName(dayzPath) ?? string.Empty
                : string.Empty;
            // GetService allows null, so the version service is still constructed when
            // CustomSteamworksService cannot be resolved. Detection reruns in every scope that
            // resolves DayZVersionService.
            var steamService = sp.GetService<CustomSteamworksService>();
            return new DayZVersionService(logger, steamPath, dayzDirectory, steamService);
        });
        services.AddScoped<DayZUpdateDetectionService>();

        // Data Mixer
        services.AddOptions<DataMixerConfiguration>();
        // The AddOptions call above already makes IOptions<DataMixerConfiguration> resolvable with
        // default values; this section is bound on top only when it exists in configuration.
        var dataMixerSection = configuration.GetSection("DataMixer");
        if (dataMixerSection != null && dataMixerSection.Exists())
        {
            services.Configure<DataMixerConfiguration>(dataMixerSection);
        }

        services.AddSingleton<ISteamSource, SteamSource>();
        services.AddSingleton<IDataMixer, DataMixer>();

        // Server management
        services.AddScoped<ServerManagementService>();
        // PingService is a singleton while the surrounding server services are scoped, so one
        // instance serves every scope.
        services.AddSingleton<PingService>();

        // Launch
        services.AddScoped<ILauncherService, LauncherService>();

        // Mod fixing behavior
        services.AddScoped<ModFixBehaviorService>();

        // Validation
        services.AddScoped<ValidationService>();

        // Security
        services.AddScoped<SecurityService>();

        // Server groups
        services.AddScoped<ServerGroupService>();

        // Website server discovery
        services.AddScoped<WebsiteServerDiscoveryService>();
        // Each dependency is fetched with GetRequiredService, so a missing registration throws
        // when ServerDiscoveryService is first resolved in a scope.
        services.AddScoped<ServerDiscoveryService>(sp =>
        {
            var logger = sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<ServerDiscoveryService>>();
            var contextRunner = sp.GetRequiredService<IDatabaseContextRunner>();
            var httpClientFactory = sp.GetRequiredService<IHttpClientFactory>();
            var secretProvider = sp.GetRequiredService<SecureSecretProvider>();
            return new ServerDiscoveryService(logger, contextRunner, httpClientFactory, secretProvider);
        });

        return services;
    }

    public static IServiceCollection AddWorkshopModule(
        this IServiceCollection services)
    {
        // Mod change notifier singleton
        services.AddSingleton<ModChangeNotifier>();
        // This factory matches the one in AddCoreServices. Because this registration is added
        // later, it is the one returned when BackupSettings is resolved on its own.
        services.AddSingleton<BackupSettings>(sp =>
        {
            var configuration = sp.GetRequiredService<IConfiguration>();
            var section = configuration.GetSection("BackupSettings");
            var settings = section.Exists() ? section.Get<BackupSettings>() ?? new BackupSettings() : new BackupSettings();

            // Set default backup directory if not specified
            if (string.IsNullOrWhiteSpace(settings.BackupDirectory))
            {
                settings.BackupDirectory = BackupSettings.GetDefaultBackupDirectory();
            }

            // Ensure directory exists
            try
            {
                Directory.CreateDirectory(settings.BackupDirectory);
            }
            catch { }

            return settings;
        });

        // Mod availability + authoritative file resolution
        services.AddScoped<IModAvailabilityService, ModAvailabilityService>();
        services.AddScoped<ServerModHashExceptionService>();

        // Register SteamWorkshopDownloader service
        services.AddScoped<SteamWorkshopDownloader>();

        // Mod update service
        services.AddScoped<IModUpdateService, ModUpdateService>();

        // Mod fix service
        services.AddScoped<ModFixService>();

        // Mod scanner service
        services.AddScoped<ModScannerService>();

        // Workshop junction manager
        services.AddScoped<WorkshopJunctionManager>();

        // Mod synchronization service
        services.AddScoped<ModSynchronizationService>();

        // Mod uninstall queue
        services.AddScoped<ModUninstallQueueService>();

        // Mod fix queue
        services.AddScoped<ModFixQueueService>();

        // Mod backup manager
        services.AddScoped<ModBackupManager>();

        // Bulk Steam operations
        services.AddScoped<BulkSteamOperationsService>();

        // Batch uninstall service
        services.AddScoped<BatchUninstallService>();

        // Mod fix behavior configuration service
        services.AddScoped<ModFixBehaviorService>();

        // Server mod integration service
        services.AddScoped<ServerModIntegrationService>();

        return services;
    }

    public static IServiceCollection AddProfilesModule(
        this IServiceCollection services)
    {
        // Profile services
        services.AddScoped<SteamAccountService>();
        services.AddScoped<ServerProfileOverrideService>();
        services.AddScoped<ProfileResolutionService>();
        services.AddScoped<SettingsService>();
        services.AddScoped<LocalLaunchProfileService>();
        services.AddScoped<MaintenanceService>();
        services.AddScoped<DayZCacheCleanupService>();

        // Import/Export service
        services.AddScoped<ProfileImportExportService>();
        services.AddScoped<OfflineProfileExporter>();
        services.AddScoped<OfflineProfileImporter>();
        services.AddScoped<ServerImportExportService>();
        services.AddScoped<ServerExporter>();
        services.AddScoped<ServerImporter>();

        return services;
    }

    public static IServiceCollection AddUiModule(
        this IServiceCollection services)
    {
        // Localization and themes
        services.AddSingleton<Services.Localization.ILocalizationService>(sp =>
        {
            // The context runner is fetched with GetService, so the localization service is still
            // built, with null, when no runner is registered.
            var logger = sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<Services.Localization.LocalizationService>>();
            var configuration = sp.GetRequiredService<IConfiguration>();
            var contextRunner = sp.GetService<IDatabaseContextRunner>();
            return new Services.Localization.LocalizationService(logger, configuration, contextRunner);
        });
        services.AddSingleton<Services.Localization.ILocaleService, Services.Localization.LocaleService>();
        services.AddSingleton<Services.Localization.ITranslationService, Services.Localization.TranslationService>();
        services.AddSingleton<Services.Localization.ITranslationValidationService, Services.Localization.TranslationValidationService>();
        services.AddSingleton<Services.Localization.ITranslationImportExportService, Services.Localization.TranslationImportExportService>();
        services.AddSingleton<Services.Localization.ILanguageInfoService, Services.Localization.LanguageInfoService>();
        // Theme services
        services.AddSingleton<Services.UI.IThemeService, Services.UI.ThemeService>();
        services.AddSingleton<Services.UI.IThemeImportExportService, Services.UI.ThemeImportExportService>();
        services.AddSingleton<Services.UI.IThemeCompletenessService, Services.UI.ThemeCompletenessService>();
        services.AddSingleton<Services.Localization.ITranslationCompletenessService, Services.Localization.TranslationCompletenessService>();

        // Dialogs and shell services
        services.AddScoped<WpfDialogService>(sp =>
            new WpfDialogService(
                sp.GetService<Services.Localization.ILocalizationService>()));
        // Both services are scoped, so within one scope the wrapper and the WpfDialogService it
        // wraps are the same objects on every resolve.
        services.AddScoped<ThreadSafeDialogService>(sp =>
            new ThreadSafeDialogService(
                sp.GetRequiredService<WpfDialogService>(),
                sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<ThreadSafeDialogService>>()));
        // Code that asks for IDialogService receives the scope's ThreadSafeDialogService wrapper
        // rather than WpfDialogService itself.
        services.AddScoped<IDialogService>(sp =>
            sp.GetRequiredService<ThreadSafeDialogService>());

        // Window placement
        services.AddSingleton<Services.UI.WindowPlacementService>();

        // Discord Rich Presence
        services.AddSingleton<Services.DiscordRichPresenceService>();

        // Update checker service
        services.AddSingleton<Services.UpdateCheckerService>();

        // File association and protocol services
        services.AddSingleton<Services.FileAssociationService>();
        services.AddSingleton<Services.UrlProtocolHandlerService>();

        // ViewModels
        services.AddTransient<ViewModels.MainViewModelNew>();

        // From here the view models are scoped, so resolves within one scope return the same
        // instance, unlike the transient MainViewModelNew, which is created anew on each resolve.
        services.AddScoped<ViewModels.ModDisplayViewModel>();

        services.AddScoped<ViewModels.SettingsViewModel>();
        services.AddScoped<ViewModels.PreferencesViewModel>();
        services.AddScoped<ViewModels.ProfileManagementViewModel>();
        services.AddScoped<ViewModels.LocalLaunchViewModel>();
        services.AddScoped<ViewModels.MaintenanceViewModel>();
        services.AddScoped<ViewModels.OptionsViewModel>();
        services.AddScoped<ViewModels.DiscoverViewModel>(sp =>
        {
            var logger = sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<ViewModels.DiscoverViewModel>>();
            var realDiscovery = sp.GetRequiredService<WebsiteServerDiscoveryService>();
            var serverManagement = sp.GetRequiredService<ServerManagementService>();
            var dialogs = sp.GetRequiredService<IDialogService>();
            var steamService = sp.GetService<CustomSteamworksService>();
            // In Microsoft's container, IServiceProvider resolves to the provider of the current
            // scope, so the view model can create further services from that same scope.
            var serviceProvider = sp.GetService<IServiceProvider>();
            return new ViewModels.DiscoverViewModel(
                logger, realDiscovery, serverManagement, dialogs, steamService, serviceProvider);
        });
        services.AddScoped<ViewModels.AboutViewModel>(sp =>
        {
            var settingsService = sp.GetRequiredService<SettingsService>();
            var logger = sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<ViewModels.AboutViewModel>>();
            // The update checker is optional to AboutViewModel, which receives null if none is
            // registered; AddUiModule registers it as a singleton above.
            var updateChecker = sp.GetService<Services.UpdateCheckerService>();
            return new ViewModels.AboutViewModel(settingsService, logger, updateChecker);
        });

        // Views
        services.AddTransient<MainWindow>();

        return services;
    }
}
