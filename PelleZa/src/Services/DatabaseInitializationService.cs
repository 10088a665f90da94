using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System;
using System.Threading;
using System.Threading.Tasks;
using PelleZa.Data;
using PelleZa.Data.Entities;

namespace PelleZa.Services
{
    /// <summary>
    /// Service responsible for database initialization and default data setup
    /// </summary>
    public class DatabaseInitializationService : IDatabaseInitializationService, IDisposable
    {
        /// <summary>
        /// Each initialization attempt creates its own context from this factory and disposes it
        /// when the attempt ends, so no context or connection is kept between calls.
        /// </summary>
        private readonly IDbContextFactory<WelvarenDbContext> _contextFactory;
        /// <summary>
        /// Called after the hand-written patches in EnsureSchemaAsync and on the same underlying
        /// connection. Its result reports, among other things, whether it added the FastHash
        /// column.
        /// </summary>
        private readonly SchemaUpgrader _schemaUpgrader;

        private readonly ILogger<DatabaseInitializationService> _logger;
        /// <summary>
        /// Has one slot, so only one caller at a time runs the body of InitializeAsync. Other
        /// callers wait in WaitAsync until the finally block releases the slot.
        /// </summary>
        private readonly SemaphoreSlim _initializationSemaphore = new(1, 1);
        /// <summary>
        /// Marked volatile so the unlocked read at the top of InitializeAsync sees a true written
        /// by another thread. It is set only after the schema, upgrade and seeding steps have all
        /// returned. An attempt that throws leaves it false, so the next call runs the whole
        /// sequence again.
        /// </summary>
        private volatile bool _isInitialized = false;
        /// <summary>
        /// Set when EnsureSchemaAsync adds FastHash to InstalledMods, and OR-ed with the upgrader's
        /// report. Nothing in this class sets it back to false, so once it is true it stays true
        /// for the life of the instance.
        /// </summary>
        private volatile bool _fastHashMigrationApplied = false;

        /// <summary>
        /// Each dependency is checked here, and a null throws ArgumentNullException at construction
        /// rather than failing later inside InitializeAsync.
        /// </summary>
        public DatabaseInitializationService(
             IDbContextFactory<WelvarenDbContext> contextFactory,
            SchemaUpgrader schemaUpgrader,
            ILogger<DatabaseInitializationService> logger)
        {
            _contextFactory = contextFactory ?? throw new ArgumentNullException(nameof(contextFactory));
            _schemaUpgrader = schemaUpgrader ?? throw new ArgumentNullException(nameof(schemaUpgrader));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <summary>
        /// Indicates whether the database has been initialized
        /// </summary>
        public bool IsInitialized => _isInitialized;

        /// <summary>
        /// Indicates whether the FastHash column was just added (migration applied)
        /// </summary>
        public bool FastHashMigrationApplied => _fastHashMigrationApplied;

        /// <summary>
        /// Ensures database is initialized with proper schema and default data
        /// </summary>
        public async Task<bool> InitializeAsync(CancellationToken cancellationToken = default)
        {
            // Fast path without the lock. After one successful run, every later call returns true
            // without waiting or touching the database.
            if (_isInitialized)
                return true;

            // WaitAsync sits before the try. A cancellation while waiting therefore throws
            // OperationCanceledException to the caller instead of returning false. It also means
            // the finally block never releases a slot that was never taken.
            await _initializationSemaphore.WaitAsync(cancellationToken);
            try
            {
                // Double-check pattern
                if (_isInitialized)
                    return true;

                _logger.LogInformation("Starting database initialization...");
                // Ensure the database exists with proper schema using Entity Framework
                using var context = await _contextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
                // When the connection check fails, EnsureCreatedAsync builds the database from the
                // EF model. In both branches the patch, upgrade and seeding steps below still run
                // against the resulting file.
                if (!await context.Database.CanConnectAsync(cancellationToken).ConfigureAwait(false))
                {
                    _logger.LogInformation("Database does not exist, creating...");
                    await context.Database.EnsureCreatedAsync(cancellationToken).ConfigureAwait(false);
                }
                else
                {
                    _logger.LogInformation("Database exists and is accessible.");
                }

                // The order matters. Patches run first, then the upgrader, then seeding. The
                // seeding queries go through EF entities whose mapped columns, such as
                // Settings.SteamAccountId, are added by these patches on older files, so those
                // columns must exist before seeding runs.
                await EnsureSchemaAsync(context, cancellationToken).ConfigureAwait(false);

                // Brings the live file up to the upgrader's current schema and stamps
                // PRAGMA user_version, so an export of it carries its real schema version.
                var upgrade = await _schemaUpgrader.UpgradeAsync(context.Database.GetDbConnection(), false, cancellationToken).ConfigureAwait(false);
                // The compound OR keeps a true already set by EnsureSchemaAsync. For example, if
                // the patch added the column, the upgrader then finds it present and reports
                // false, and the flag still reads true.
                _fastHashMigrationApplied |= upgrade.FastHashColumnAdded;

                // Ensure critical rows exist
                await EnsureDefaultDataAsync(context, cancellationToken).ConfigureAwait(false);

                // This line is reached whenever no exception escaped. EnsureDefaultDataAsync
                // catches and logs its own errors, so a failed seeding step still ends with the
                // flag set and true returned.
                _isInitialized = true;
                _logger.LogInformation("Database initialization completed successfully.");
                return true;
            }
            catch (Exception ex)
            {
                // Several kinds of failure end up here: a connection or creation error, a failure
                // in the unguarded first patch of EnsureSchemaAsync, an upgrader error, or a
                // cancellation after the slot was taken. Each is logged as critical and turned
                // into false rather than rethrown. _isInitialized stays false, so a later call
                // retries the full sequence.
                _logger.LogCritical(ex, "Database initialization failed: {Message}", ex.Message);
                return false;
            }
            finally
            {
                // Runs on every path after WaitAsync succeeded, including the early true return
                // from the double check, so the single slot is always given back.
                _initializationSemaphore.Release();
            }
        }
        /// <summary>
        /// Ensures critical default data exists in the database
        /// </summary>
        private async Task EnsureDefaultDataAsync(WelvarenDbContext context, CancellationToken cancellationToken)
        {
            // All seeding shares one try. An exception is logged and the method returns normally.
            // Each SaveChangesAsync that finished before the failure stays committed, and later
            // ones never run. For example, a failure while saving settings leaves groups 1 and 2
            // in place and adds none of the default servers.
            try
            {
                // Default server group
                if (await context.ServerGroups.FirstOrDefaultAsync(g => g.Id == 1, cancellationToken).ConfigureAwait(false) is null)
                {
                    // Groups are found by their fixed Id, not by name. A row with Id 1 under
                    // another name counts as present and is left unchanged.
                    _logger.LogInformation("Creating default server group...");
                    var now = DateTime.UtcNow;
                    context.ServerGroups.Add(new ServerGroup { Id = 1, GroupName = "Default", CreatedAt = now, UpdatedAt = now });
                    // Each group is saved as soon as it is added, so group 1 is committed even if
                    // creating group 2 fails.
                    await context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
                    _logger.LogInformation("Default server group created successfully.");
                }

                // Second server group
                if (await context.ServerGroups.FirstOrDefaultAsync(g => g.Id == 2, cancellationToken).ConfigureAwait(false) is null)
                {
                    _logger.LogInformation("Creating Pine Ridge server group...");
                    var now = DateTime.UtcNow;
                    // The default servers seeded below use GroupId 2, so this row is created
                    // before them.
                    context.ServerGroups.Add(new ServerGroup { Id = 2, GroupName = "Pine Ridge", CreatedAt = now, UpdatedAt = now });
                    await context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
                    _logger.LogInformation("Pine Ridge server group created successfully.");
                }

                // Default settings
                var defaultSettings = new[]
                {
                    ("PlayerName", "Welvaren", "Default player name for DayZ"),
                    ("UseEnhancedProfiles", "true", "Whether to use enhanced profile system"),
                    ("AutoRefreshEnabled", "true", "Enable automatic server refresh"),
                    ("RefreshIntervalSeconds", "30", "Server refresh interval in seconds"),
                    ("WorkshopDirectoryBehavior", "RebuildPerServer", "!Workshop directory behavior: IncludeAllMods or RebuildPerServer"),
                    ("WindowsIntegration.RegisterZmbFile", "true", "Register .zmb file association"),
                    ("WindowsIntegration.RegisterZmbProtocol", "true", "Register zmb:// protocol handler")
                };

                // One timestamp is shared by all settings created in this run, so they get
                // identical CreatedAt and UpdatedAt values.
                var settingsNow = DateTime.UtcNow;
                foreach (var (key, value, description) in defaultSettings)
                {
                    // Only global rows, where SteamAccountId is null, are matched; per-account
                    // rows with the same key do not count. Existing values are never overwritten,
                    // only missing keys are added. For example, a stored RefreshIntervalSeconds of
                    // "60" stays "60".
                    var setting = await context.Settings.FirstOrDefaultAsync(s => s.Key == key && s.SteamAccountId == null, cancellationToken).ConfigureAwait(false);
                    if (setting == null)
                    {
                        setting = new Settings
                        {
                            SteamAccountId = null,
                            Key = key,
                            Value = value,
                            Description = description,
                            CreatedAt = settingsNow,
                            UpdatedAt = settingsNow
                        };
                        // Added to the change tracker only. All new settings are inserted together
                        // by the single save below.
                        context.Settings.Add(setting);
                    }
                }

                // If every key already existed, the tracker holds no changes from the settings
                // loop and this save writes nothing for them.
                await context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);

 

                // Default servers, mapped to GroupId = 2
                var defaultServers = new[]
                {
                    (IpAddress: "203.0.113.10", GamePort: 2302, QueryPort: 27016),
                    (IpAddress: "203.0.113.10", GamePort: 2402, QueryPort: 27017),
                    (IpAddress: "203.0.113.10", GamePort: 2502, QueryPort: 27018)
                };

                // One timestamp fills CreatedAt, UpdatedAt and LastQueriedAt for every server
                // created in this pass.
                var now2 = DateTime.UtcNow;
                foreach (var serverData in defaultServers)
                {
                    // A server is identified by IpAddress and GamePort only. A stored row with the
                    // same address and game port but a different QueryPort counts as present and
                    // is not changed.
                    var existing = await context.Servers.FirstOrDefaultAsync(s =>
                        s.IpAddress == serverData.IpAddress &&
                        s.GamePort == serverData.GamePort, cancellationToken).ConfigureAwait(false);

                    if (existing is null)
                    {
                        _logger.LogInformation("Creating server {IpAddress}:{GamePort}...",
                            serverData.IpAddress, serverData.GamePort);

                        // New rows start offline with every flag false, and Name set to the
                        // address. AllowNameOverride lets a later refresh replace that placeholder
                        // name.
                        var newServer = new Server
                        {
                            Name = serverData.IpAddress, // Display placeholder; will be refreshed by query
                            IpAddress = serverData.IpAddress,
                            GamePort = serverData.GamePort,
                            QueryPort = serverData.QueryPort,
                            GroupId = 2, // Second server group id
                            AllowNameOverride = true, // Allow refreshed name to overwrite placeholder

                            // Basic metadata defaults (will be updated after refresh)
                            Game = "DayZ",
                            Environment = "l",
                            External = false,
                            HasBattleEye = false,
                            IsFavorite = false,
                            IsOnline = false,
                            IsPassworded = false,
                            Modded = false,
                            NeedDlc = false,
                            PrivateHive = false,
                            ThirdPerson = false,
                            VacSecured = false,
                            Visibility = 0,
                            Whitelist = false,

                            CreatedAt = now2,
                            UpdatedAt = now2,
                            LastQueriedAt = now2
                        };

 

                        // Nothing is written until the loop ends, so the missing servers among the
                        // three are inserted together by the next save.
                        context.Servers.Add(newServer);
                    }
                }

                await context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);

                _logger.LogInformation("Default data ensured successfully.");
            }
            catch (Exception ex)
            {
                // Logged as an error and swallowed, so InitializeAsync still completes and reports
                // success after a seeding failure.
                _logger.LogError(ex, "Error ensuring default data: {Message}", ex.Message);
            }
        }

        /// <summary>
        /// Brings older database files up to the columns, indexes and tables the app expects, one
        /// step at a time. Each step reads the live schema and changes it only when something is
        /// missing. Most steps have their own try, so one failing step does not stop the others.
        /// The first step, for DayZVersionType, has none, so a failure there ends the whole
        /// initialization attempt.
        /// </summary>
        private async Task EnsureSchemaAsync(WelvarenDbContext context, CancellationToken cancellationToken)
        {
            var conn = context.Database.GetDbConnection();
            // The connection is opened here if needed because the commands from CreateCommand need
            // an open connection. The EF raw SQL calls below then run on this same connection.
            if (conn.State != System.Data.ConnectionState.Open)
            {
                await conn.OpenAsync(cancellationToken).ConfigureAwait(false);
            }

            // Check if Servers has DayZVersionType
            bool hasDayZVersionType = false;
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = "PRAGMA table_info(Servers);";
                using var reader = await cmd.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
                while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                {
                    var name = reader.GetString(1);
                    // Compared without regard to case, since SQLite column names are not
                    // case-sensitive.
                    if (string.Equals(name, "DayZVersionType", System.StringComparison.OrdinalIgnoreCase))
                    {
                        hasDayZVersionType = true;
                        break;
                    }
                }
            }

            // There is no try around this step. If Servers is missing, the scan finds no column
            // and the ALTER throws. That exception travels up to InitializeAsync, which then
            // returns false.
            if (!hasDayZVersionType)
            {
                // Add the column with default 0 (Stable) if missing
                await context.Database.ExecuteSqlRawAsync("ALTER TABLE Servers ADD COLUMN DayZVersionType INTEGER NOT NULL DEFAULT 0;", cancellationToken).ConfigureAwait(false);
                // Optional heuristic: set Experimental/Internal by name hints
                await context.Database.ExecuteSqlRawAsync("UPDATE Servers SET DayZVersionType = 1 WHERE DayZVersionType = 0 AND Name LIKE '%Experimental%';", cancellationToken).ConfigureAwait(false);
                // This runs after the Experimental update and touches only rows still at 0, so a
                // name containing both words keeps 1. SQLite LIKE ignores ASCII case, so a name
                // such as "Main experimental" becomes 1, "Internal test" becomes 2, and "Main"
                // stays 0.
                await context.Database.ExecuteSqlRawAsync("UPDATE Servers SET DayZVersionType = 2 WHERE DayZVersionType = 0 AND Name LIKE '%Internal%';", cancellationToken).ConfigureAwait(false);
            }

            // Check if Settings has SteamAccountId
            bool hasSteamAccountId;
            // SteamAccountId is added before the index step below, because the partial indexes
            // there refer to it in their WHERE clauses.
            try
            {
                hasSteamAccountId = false;
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "PRAGMA table_info(Settings);";
                    using var reader = await cmd.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
                    while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                    {
                        var name = reader.GetString(1);
                        if (string.Equals(name, "SteamAccountId", System.StringComparison.OrdinalIgnoreCase))
                        {
                            hasSteamAccountId = true;
                            break;
                        }
                    }
                }

                if (!hasSteamAccountId)
                {
                    // Existing rows get NULL, which marks them as global settings. That matches
                    // the null lookup used when seeding defaults.
                    await context.Database.ExecuteSqlRawAsync("ALTER TABLE Settings ADD COLUMN SteamAccountId INTEGER NULL;", cancellationToken).ConfigureAwait(false);
                }
            }
            catch { /* ignore schema patch failures */ }

            // Update Settings schema: replace UNIQUE(Key) with partial unique indexes
            try
            {
                // Collects the names of old unique indexes on Settings that cover Key without
                // SteamAccountId, so they can be dropped before the scoped indexes are created.
                var legacyIndexNames = new System.Collections.Generic.List<string>();
                using (var cmdIdx = conn.CreateCommand())
                {
                    // Only indexes with SQL text are listed. The automatic indexes SQLite makes
                    // for UNIQUE constraints written inside CREATE TABLE have NULL sql, so they
                    // are not returned here and not dropped.
                    cmdIdx.CommandText = "SELECT name, sql FROM sqlite_master WHERE type='index' AND tbl_name='Settings' AND sql IS NOT NULL;";
                    using var rdr = await cmdIdx.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
                    while (await rdr.ReadAsync(cancellationToken).ConfigureAwait(false))
                    {
                        var idxName = rdr.GetString(0);
                        var sql = rdr.GetString(1);
                        if (string.IsNullOrWhiteSpace(sql))
                            continue;

                        // The SQL is upper-cased for plain substring tests. For example, "CREATE
                        // UNIQUE INDEX IX_Settings_Key ON Settings(Key)" contains UNIQUE and KEY
                        // but not STEAMACCOUNTID, so it is listed. UX_Settings_Key_Global mentions
                        // SteamAccountId in its WHERE clause, so it survives later runs.
                        var upper = sql.ToUpperInvariant();
                        // Any UNIQUE index that references the Key column alone is considered legacy if it doesn't include SteamAccountId
                        if (upper.Contains("UNIQUE") && upper.Contains("KEY") && !upper.Contains("STEAMACCOUNTID"))
                        {
                            legacyIndexNames.Add(idxName);
                        }
                    }
                }

                // Names are de-duplicated without regard to case. Because the drop uses IF EXISTS,
                // a name that is already gone causes no error.
                foreach (var idx in System.Linq.Enumerable.Distinct(legacyIndexNames, System.StringComparer.OrdinalIgnoreCase))
                {
                    using var cmd = conn.CreateCommand();
                    // The name is written as a quoted identifier, with each embedded double quote
                    // doubled, so names containing spaces or quotes still form a valid statement.
                    cmd.CommandText = $"DROP INDEX IF EXISTS \"{idx.Replace("\"", "\"\"")}\";";
                    await cmd.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
                }

                // Partial unique index for NULL scope (global)
                using (var cmd = conn.CreateCommand())
                {
                    // Two partial indexes are used because SQLite treats NULLs as distinct in
                    // unique indexes. One index on (SteamAccountId, Key) would let two global rows
                    // share a key. This index allows one global row per key.
                    cmd.CommandText = "CREATE UNIQUE INDEX IF NOT EXISTS UX_Settings_Key_Global ON Settings(Key) WHERE SteamAccountId IS NULL;";
                    await cmd.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
                }
                // Partial unique index for non-NULL scope (per account)
                using (var cmd = conn.CreateCommand())
                {
                    // For example, account 7 and account 8 may each hold their own "PlayerName"
                    // next to the global one, but neither may hold two. If stored data already
                    // breaks either rule, the create fails and the empty catch leaves that index
                    // absent.
                    cmd.CommandText = "CREATE UNIQUE INDEX IF NOT EXISTS UX_Settings_SteamAccountId_Key ON Settings(SteamAccountId, Key) WHERE SteamAccountId IS NOT NULL;";
                    await cmd.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
                }
            }
            catch { /* ignore index patch errors */ }

            // Check if InstalledMods has SteamVersionIdUtc
            try
            {
                // The hasSteamAccountId flag is reused in this step to mean that InstalledMods
                // already has SteamVersionIdUtc.
                hasSteamAccountId = false;
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "PRAGMA table_info(InstalledMods);";
                    using var reader = await cmd.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
                    while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                    {
                        var name = reader.GetString(1);
                        if (string.Equals(name, "SteamVersionIdUtc", System.StringComparison.OrdinalIgnoreCase))
                        {
                            hasSteamAccountId = true;
                            break;
                        }
                    }
                }

                if (!hasSteamAccountId)
                {
                    // Added as nullable text, so existing InstalledMods rows read NULL until
                    // something writes a value.
                    await context.Database.ExecuteSqlRawAsync("ALTER TABLE InstalledMods ADD COLUMN SteamVersionIdUtc TEXT NULL;", cancellationToken).ConfigureAwait(false);
                }
            }
            catch { /* ignore schema patch failures */ }

            // Ensure LocalLaunchProfile tables exist (fallback if not created by migrations)
            try
            {
                // This runs without a prior check and does nothing when the table exists. The
                // table is created without ParentTemplateId, ServerId, ServerGroupId,
                // FixModsBehaviorOverride or AutoLaunchAfterFix. The steps after this one add
                // those columns, so they must stay after it.
                await context.Database.ExecuteSqlRawAsync(@"CREATE TABLE IF NOT EXISTS LocalLaunchProfiles (
                            Id INTEGER PRIMARY KEY AUTOINCREMENT,
                            Name TEXT NOT NULL,
                            DayZVersionType INTEGER NOT NULL DEFAULT 0,
                            IsTemplate INTEGER NOT NULL DEFAULT 0,
                            ExtraArgs TEXT NOT NULL DEFAULT '',
                            ProfilePathOverride TEXT NULL,
                            CreatedAt TEXT NOT NULL,
                            UpdatedAt TEXT NOT NULL
                          );", cancellationToken).ConfigureAwait(false);

                // References LocalLaunchProfiles, which the statement just above creates first.
                // The cascade removes a profile's mod rows when the profile is deleted.
                await context.Database.ExecuteSqlRawAsync(@"CREATE TABLE IF NOT EXISTS LocalLaunchProfileMods (
                            Id INTEGER PRIMARY KEY AUTOINCREMENT,
                            LocalLaunchProfileId INTEGER NOT NULL,
                            WorkshopId INTEGER NOT NULL,
                            SortOrder INTEGER NOT NULL DEFAULT 0,
                            IsBase INTEGER NOT NULL DEFAULT 1,
                            FOREIGN KEY(LocalLaunchProfileId) REFERENCES LocalLaunchProfiles(Id) ON DELETE CASCADE
                          );", cancellationToken).ConfigureAwait(false);

                // One row per profile and workshop item. Adding the same mod twice to a profile
                // violates this index; local mods (WorkshopId 0 or below) are left out of it.
                await context.Database.ExecuteSqlRawAsync(@"CREATE UNIQUE INDEX IF NOT EXISTS UX_LocalLaunchProfileMods_Profile_Workshop
                          ON LocalLaunchProfileMods(LocalLaunchProfileId, WorkshopId) WHERE WorkshopId > 0;", cancellationToken).ConfigureAwait(false);
                // Not unique. It serves reading one profile's mods in SortOrder, and it also
                // covers local mods, which the unique index above leaves out.
                await context.Database.ExecuteSqlRawAsync(@"CREATE INDEX IF NOT EXISTS IX_LocalLaunchProfileMods_Profile_SortOrder
                          ON LocalLaunchProfileMods(LocalLaunchProfileId, SortOrder);", cancellationToken).ConfigureAwait(false);
            }
            catch { /* ignore local launch profiles schema patch failures */ }

            // Add ParentTemplateId column to LocalLaunchProfiles (template inheritance)
            try
            {
                // Each of the LocalLaunchProfiles column steps below runs its own full column
                // scan. A failure in one step only skips that column.
                bool hasParentTemplateId = false;
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "PRAGMA table_info(LocalLaunchProfiles);";
                    using var reader = await cmd.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
                    while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                    {
                        var name = reader.GetString(1);
                        if (string.Equals(name, "ParentTemplateId", System.StringComparison.OrdinalIgnoreCase))
                        {
                            hasParentTemplateId = true;
                            break;
                        }
                    }
                }
                if (!hasParentTemplateId)
                {
                    // The column is nullable and added without a default, so existing profiles get
                    // NULL. Its index is created only in the same branch, so the index is made
                    // only when the column itself is added.
                    await context.Database.ExecuteSqlRawAsync("ALTER TABLE LocalLaunchProfiles ADD COLUMN ParentTemplateId INTEGER NULL;", cancellationToken).ConfigureAwait(false);
                    await context.Database.ExecuteSqlRawAsync("CREATE INDEX IF NOT EXISTS IX_LocalLaunchProfiles_ParentTemplateId ON LocalLaunchProfiles(ParentTemplateId);", cancellationToken).ConfigureAwait(false);
                }
            }
            catch { /* ignore schema patch failures */ }

            // Add ServerId column to LocalLaunchProfiles (auto-assignment to servers)
            try
            {
                bool hasServerId = false;
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "PRAGMA table_info(LocalLaunchProfiles);";
                    using var reader = await cmd.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
                    while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                    {
                        var name = reader.GetString(1);
                        if (string.Equals(name, "ServerId", System.StringComparison.OrdinalIgnoreCase))
                        {
                            hasServerId = true;
                            break;
                        }
                    }
                }
                if (!hasServerId)
                {
                    // Nullable with no default, so existing profiles start with no server. The
                    // index is made only together with the column.
                    await context.Database.ExecuteSqlRawAsync("ALTER TABLE LocalLaunchProfiles ADD COLUMN ServerId INTEGER NULL;", cancellationToken).ConfigureAwait(false);
                    await context.Database.ExecuteSqlRawAsync("CREATE INDEX IF NOT EXISTS IX_LocalLaunchProfiles_ServerId ON LocalLaunchProfiles(ServerId);", cancellationToken).ConfigureAwait(false);
                }
            }
            catch { /* ignore schema patch failures */ }

            // Add ServerGroupId column to LocalLaunchProfiles (group-level mod assignment)
            try
            {
                bool hasServerGroupId = false;
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "PRAGMA table_info(LocalLaunchProfiles);";
                    using var reader = await cmd.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
                    while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                    {
                        var name = reader.GetString(1);
                        if (string.Equals(name, "ServerGroupId", System.StringComparison.OrdinalIgnoreCase))
                        {
                            hasServerGroupId = true;
                            break;
                        }
                    }
                }
                if (!hasServerGroupId)
                {
                    // Same pattern as ServerId: a nullable column, then its index, both only when
                    // the column was missing.
                    await context.Database.ExecuteSqlRawAsync("ALTER TABLE LocalLaunchProfiles ADD COLUMN ServerGroupId INTEGER NULL;", cancellationToken).ConfigureAwait(false);
                    await context.Database.ExecuteSqlRawAsync("CREATE INDEX IF NOT EXISTS IX_LocalLaunchProfiles_ServerGroupId ON LocalLaunchProfiles(ServerGroupId);", cancellationToken).ConfigureAwait(false);
                }
            }
            catch { /* ignore schema patch failures */ }

            // Add FixModsBehaviorOverride column to LocalLaunchProfiles
            try
            {
                bool hasOverride = false;
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "PRAGMA table_info(LocalLaunchProfiles);";
                    using var reader = await cmd.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
                    while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                    {
                        var name = reader.GetString(1);
                        if (string.Equals(name, "FixModsBehaviorOverride", System.StringComparison.OrdinalIgnoreCase))
                        {
                            hasOverride = true;
                            break;
                        }
                    }
                }
                if (!hasOverride)
                {
                    // Nullable, so NULL on existing profiles can stand apart from any stored
                    // value.
                    await context.Database.ExecuteSqlRawAsync("ALTER TABLE LocalLaunchProfiles ADD COLUMN FixModsBehaviorOverride INTEGER NULL;", cancellationToken).ConfigureAwait(false);
                }
            }
            catch { /* ignore schema patch failures */ }

            // Add AutoLaunchAfterFix column to LocalLaunchProfiles
            try
            {
                bool hasAutoLaunch = false;
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "PRAGMA table_info(LocalLaunchProfiles);";
                    using var reader = await cmd.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
                    while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                    {
                        var name = reader.GetString(1);
                        if (string.Equals(name, "AutoLaunchAfterFix", System.StringComparison.OrdinalIgnoreCase))
                        {
                            hasAutoLaunch = true;
                            break;
                        }
                    }
                }
                if (!hasAutoLaunch)
                {
                    // Declared NOT NULL DEFAULT 0, which SQLite needs to add a non-null column to
                    // a table that may hold rows. Existing profiles get 0.
                    await context.Database.ExecuteSqlRawAsync("ALTER TABLE LocalLaunchProfiles ADD COLUMN AutoLaunchAfterFix INTEGER NOT NULL DEFAULT 0;", cancellationToken).ConfigureAwait(false);
                }
            }
            catch { /* ignore schema patch failures */ }

            // Check if Servers has QueryLatencyMs
            try
            {
                // hasSteamAccountId is reused here to mean that Servers already has
                // QueryLatencyMs.
                hasSteamAccountId = false;
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "PRAGMA table_info(Servers);";
                    using var reader = await cmd.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
                    while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                    {
                        var name = reader.GetString(1);
                        if (string.Equals(name, "QueryLatencyMs", System.StringComparison.OrdinalIgnoreCase))
                        {
                            hasSteamAccountId = true;
                            break;
                        }
                    }
                }
                if (!hasSteamAccountId)
                {
                    // Existing servers get 0 through the NOT NULL default.
                    await context.Database.ExecuteSqlRawAsync("ALTER TABLE Servers ADD COLUMN QueryLatencyMs INTEGER NOT NULL DEFAULT 0;", cancellationToken).ConfigureAwait(false);
                }
            }
            catch { /* ignore schema patch failures */ }

            // Check if Servers has LastRebootAt
            try
            {
                // Reused again, here for LastRebootAt.
                hasSteamAccountId = false;
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "PRAGMA table_info(Servers);";
                    using var reader = await cmd.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
                    while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                    {
                        var name = reader.GetString(1);
                        if (string.Equals(name, "LastRebootAt", System.StringComparison.OrdinalIgnoreCase))
                        {
                            hasSteamAccountId = true;
                            break;
                        }
                    }
                }
                if (!hasSteamAccountId)
                {
                    await context.Database.ExecuteSqlRawAsync("ALTER TABLE Servers ADD COLUMN LastRebootAt TEXT NULL;", cancellationToken).ConfigureAwait(false);
                }
            }
            catch { /* ignore schema patch failures */ }

            // Check if Servers has RebootIntervalMinutes
            try
            {
                // Reused again, here for RebootIntervalMinutes.
                hasSteamAccountId = false;
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "PRAGMA table_info(Servers);";
                    using var reader = await cmd.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
                    while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                    {
                        var name = reader.GetString(1);
                        if (string.Equals(name, "RebootIntervalMinutes", System.StringComparison.OrdinalIgnoreCase))
                        {
                            hasSteamAccountId = true;
                            break;
                        }
                    }
                }
                if (!hasSteamAccountId)
                {
                    await context.Database.ExecuteSqlRawAsync("ALTER TABLE Servers ADD COLUMN RebootIntervalMinutes INTEGER NULL;", cancellationToken).ConfigureAwait(false);
                }
            }
            catch { /* ignore schema patch failures */ }

            // Check if Servers has RebootBaseTimeLocal, ShowRebootAsCountdown, WebsiteUrl, DiscordInvite, AboutText
            bool hasShowRebootAsCountdown;
            bool hasWebsiteUrl;
            bool hasDiscordInvite;
            bool hasAboutText;
            try
            {
                // Reused again, here for RebootBaseTimeLocal. The four flags declared above are
                // set in the second scan of this same step.
                hasSteamAccountId = false;
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "PRAGMA table_info(Servers);";
                    using var reader = await cmd.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
                    while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                    {
                        var name = reader.GetString(1);
                        if (string.Equals(name, "RebootBaseTimeLocal", System.StringComparison.OrdinalIgnoreCase))
                        {
                            hasSteamAccountId = true;
                            break;
                        }
                    }
                }
                if (!hasSteamAccountId)
                {
                    await context.Database.ExecuteSqlRawAsync("ALTER TABLE Servers ADD COLUMN RebootBaseTimeLocal TEXT NULL;", cancellationToken).ConfigureAwait(false);
                }

                // The second scan does not stop at the first match, because it sets four flags in
                // one pass. It runs after the possible RebootBaseTimeLocal ALTER, so it sees the
                // current column list.
                hasShowRebootAsCountdown = false;
                hasWebsiteUrl = false;
                hasDiscordInvite = false;
                hasAboutText = false;
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "PRAGMA table_info(Servers);";
                    using var reader = await cmd.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
                    while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                    {
                        var name = reader.GetString(1);
                        if (string.Equals(name, "ShowRebootAsCountdown", System.StringComparison.OrdinalIgnoreCase))
                            hasShowRebootAsCountdown = true;
                        else if (string.Equals(name, "WebsiteUrl", System.StringComparison.OrdinalIgnoreCase))
                            hasWebsiteUrl = true;
                        else if (string.Equals(name, "DiscordInvite", System.StringComparison.OrdinalIgnoreCase))
                            hasDiscordInvite = true;
                        else if (string.Equals(name, "AboutText", System.StringComparison.OrdinalIgnoreCase))
                            hasAboutText = true;
                    }
                }
                // The four columns are added one after another inside a single try. If one ALTER
                // fails, the remaining ones in this step are skipped until initialization runs
                // again.
                if (!hasShowRebootAsCountdown)
                    await context.Database.ExecuteSqlRawAsync("ALTER TABLE Servers ADD COLUMN ShowRebootAsCountdown INTEGER NOT NULL DEFAULT 0;", cancellationToken).ConfigureAwait(false);
                if (!hasWebsiteUrl)
                    await context.Database.ExecuteSqlRawAsync("ALTER TABLE Servers ADD COLUMN WebsiteUrl TEXT NOT NULL DEFAULT '';", cancellationToken).ConfigureAwait(false);
                if (!hasDiscordInvite)
                    await context.Database.ExecuteSqlRawAsync("ALTER TABLE Servers ADD COLUMN DiscordInvite TEXT NOT NULL DEFAULT '';", cancellationToken).ConfigureAwait(false);
                if (!hasAboutText)
                    await context.Database.ExecuteSqlRawAsync("ALTER TABLE Servers ADD COLUMN AboutText TEXT NOT NULL DEFAULT '';", cancellationToken).ConfigureAwait(false);
            }
            catch { /* ignore schema patch failures */ }

            // Add FastHash column to InstalledMods table
            try
            {
                // hasAboutText is reused here to mean that InstalledMods already has FastHash.
                hasAboutText = false; // reusing variable
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "PRAGMA table_info(InstalledMods);";
                    using var reader = await cmd.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
                    while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                    {
                        var name = reader.GetString(1);
                        if (string.Equals(name, "FastHash", System.StringComparison.OrdinalIgnoreCase))
                        {
                            hasAboutText = true;
                            break;
                        }
                    }
                }

                if (!hasAboutText)
                {
                    _logger.LogInformation("Adding FastHash column to InstalledMods table (database migration)...");
                    await context.Database.ExecuteSqlRawAsync("ALTER TABLE InstalledMods ADD COLUMN FastHash TEXT NULL;", cancellationToken).ConfigureAwait(false);
                    _logger.LogInformation("FastHash column added successfully. Existing mods will need FastHash calculation.");
                    // Recorded in the shared flag. A failure in this step is logged as an error
                    // rather than silently ignored.
                    _fastHashMigrationApplied = true;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to add FastHash column to InstalledMods table");
            }

            // Add admin fields to DiscoveredServers table
            bool hasRebootTimeUtc;
            try
            {
                // In this step the reused flags mean: hasAboutText for AddedBySteamId,
                // hasDiscordInvite for LastOnlineAt, hasWebsiteUrl for ConsecutiveOfflineDays,
                // hasShowRebootAsCountdown for IsLive, and hasSteamAccountId for ClientGroup.
                hasAboutText = false; // reusing variable
                hasDiscordInvite = false;
                hasWebsiteUrl = false;
                hasShowRebootAsCountdown = false;
                hasSteamAccountId = false;
                bool hasMapName = false;
                bool hasRebootIntervalMinutes = false;
                hasRebootTimeUtc = false;

                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "PRAGMA table_info(DiscoveredServers);";
                    using var reader = await cmd.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
                    while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                    {
                        var name = reader.GetString(1);
                        if (string.Equals(name, "AddedBySteamId", System.StringComparison.OrdinalIgnoreCase))
                        {
                            hasAboutText = true;
                        }
                        else if (string.Equals(name, "LastOnlineAt", System.StringComparison.OrdinalIgnoreCase))
                        {
                            hasDiscordInvite = true;
                        }
                        else if (string.Equals(name, "ConsecutiveOfflineDays", System.StringComparison.OrdinalIgnoreCase))
                        {
                            hasWebsiteUrl = true;
                        }
                        else if (string.Equals(name, "IsLive", System.StringComparison.OrdinalIgnoreCase))
                        {
                            hasShowRebootAsCountdown = true;
                        }
                        else if (string.Equals(name, "ClientGroup", System.StringComparison.OrdinalIgnoreCase))
                        {
                            hasSteamAccountId = true;
                        }
                        else if (string.Equals(name, "MapName", System.StringComparison.OrdinalIgnoreCase))
                        {
                            hasMapName = true;
                        }
                        else if (string.Equals(name, "RebootIntervalMinutes", System.StringComparison.OrdinalIgnoreCase))
                        {
                            hasRebootIntervalMinutes = true;
                        }
                        else if (string.Equals(name, "RebootTimeUtc", System.StringComparison.OrdinalIgnoreCase))
                        {
                            hasRebootTimeUtc = true;
                        }
                    }
                }

                // All eight additions share one try. The first ALTER that throws skips every later
                // addition in this step, and the error is logged.
                if (!hasAboutText)
                {
                    _logger.LogInformation("Adding AddedBySteamId column to DiscoveredServers table (database migration)...");
                    await context.Database.ExecuteSqlRawAsync("ALTER TABLE DiscoveredServers ADD COLUMN AddedBySteamId TEXT NULL;", cancellationToken).ConfigureAwait(false);
                }
                if (!hasDiscordInvite)
                {
                    _logger.LogInformation("Adding LastOnlineAt column to DiscoveredServers table (database migration)...");
                    await context.Database.ExecuteSqlRawAsync("ALTER TABLE DiscoveredServers ADD COLUMN LastOnlineAt TEXT NULL;", cancellationToken).ConfigureAwait(false);
                }
                if (!hasWebsiteUrl)
                {
                    _logger.LogInformation("Adding ConsecutiveOfflineDays column to DiscoveredServers table (database migration)...");
                    await context.Database.ExecuteSqlRawAsync("ALTER TABLE DiscoveredServers ADD COLUMN ConsecutiveOfflineDays INTEGER NOT NULL DEFAULT 0;", cancellationToken).ConfigureAwait(false);
                }
                if (!hasShowRebootAsCountdown)
                {
                    _logger.LogInformation("Adding IsLive column to DiscoveredServers table (database migration)...");
                    // The default of 1 marks every existing row as live when the column is added.
                    await context.Database.ExecuteSqlRawAsync("ALTER TABLE DiscoveredServers ADD COLUMN IsLive INTEGER NOT NULL DEFAULT 1;", cancellationToken).ConfigureAwait(false);
                    _logger.LogInformation("IsLive column added successfully. Existing servers default to live (1).");
                }
                if (!hasSteamAccountId)
                {
                    _logger.LogInformation("Adding ClientGroup column to DiscoveredServers table (database migration)...");
                    await context.Database.ExecuteSqlRawAsync("ALTER TABLE DiscoveredServers ADD COLUMN ClientGroup TEXT NOT NULL DEFAULT '';", cancellationToken).ConfigureAwait(false);
                    // The index is created only in the same branch that adds the column.
                    await context.Database.ExecuteSqlRawAsync("CREATE INDEX IF NOT EXISTS IX_DiscoveredServers_ClientGroup ON DiscoveredServers(ClientGroup);", cancellationToken).ConfigureAwait(false);
                    // Copy existing ServerGroup data to ClientGroup
                    try
                    {
                        // The copy has its own try, so a failure, for example when ServerGroup is
                        // missing, does not skip the MapName and reboot columns after it. For
                        // example, a row with ServerGroup "EU" and an empty ClientGroup ends with
                        // ClientGroup "EU".
                        await context.Database.ExecuteSqlRawAsync("UPDATE DiscoveredServers SET ClientGroup = ServerGroup WHERE (ClientGroup IS NULL OR ClientGroup = '') AND ServerGroup IS NOT NULL AND ServerGroup != '';", cancellationToken).ConfigureAwait(false);
                    }
                    catch { /* copy is best-effort */ }
                }
                if (!hasMapName)
                {
                    _logger.LogInformation("Adding MapName column to DiscoveredServers table (database migration)...");
                    // Existing rows get an empty string rather than NULL, through the NOT NULL
                    // default.
                    await context.Database.ExecuteSqlRawAsync("ALTER TABLE DiscoveredServers ADD COLUMN MapName TEXT NOT NULL DEFAULT '';", cancellationToken).ConfigureAwait(false);
                    await context.Database.ExecuteSqlRawAsync("CREATE INDEX IF NOT EXISTS IX_DiscoveredServers_MapName ON DiscoveredServers(MapName);", cancellationToken).ConfigureAwait(false);
                }
                if (!hasRebootIntervalMinutes)
                {
                    _logger.LogInformation("Adding RebootIntervalMinutes column to DiscoveredServers table (database migration)...");
                    await context.Database.ExecuteSqlRawAsync("ALTER TABLE DiscoveredServers ADD COLUMN RebootIntervalMinutes INTEGER NULL;", cancellationToken).ConfigureAwait(false);
                }
                if (!hasRebootTimeUtc)
                {
                    _logger.LogInformation("Adding RebootTimeUtc column to DiscoveredServers table (database migration)...");
                    await context.Database.ExecuteSqlRawAsync("ALTER TABLE DiscoveredServers ADD COLUMN RebootTimeUtc TEXT NULL;", cancellationToken).ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to add admin fields to DiscoveredServers table");
            }

            // Create ServerModHashExceptions table if it doesn't exist
            try
            {
                // The table's presence is read from sqlite_master. ReadAsync returns true when a
                // row with that name exists.
                bool hasModHashTable = false;
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "SELECT name FROM sqlite_master WHERE type='table' AND name='ServerModHashExceptions';";
                    using var reader = await cmd.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
                    hasModHashTable = await reader.ReadAsync(cancellationToken).ConfigureAwait(false);
                }

                if (!hasModHashTable)
                {
                    _logger.LogInformation("Creating ServerModHashExceptions table (database migration)...");
                    // All indexes for this table are created only in this branch. A table that
                    // exists but lacks one of these indexes does not get it here.
                    await context.Database.ExecuteSqlRawAsync(@"CREATE TABLE IF NOT EXISTS ServerModHashExceptions (
                                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                                ServerId INTEGER NOT NULL,
                                WorkshopId INTEGER NOT NULL,
                                ServerReportedHash INTEGER NOT NULL,
                                ActualModHash INTEGER NOT NULL,
                                FirstDetected TEXT NOT NULL,
                                LastVerified TEXT NOT NULL,
                                IsActive INTEGER NOT NULL DEFAULT 1,
                                FOREIGN KEY(ServerId) REFERENCES Servers(Id) ON DELETE CASCADE
                              );", cancellationToken).ConfigureAwait(false);

                    await context.Database.ExecuteSqlRawAsync(@"CREATE INDEX IF NOT EXISTS IX_ServerModHashExceptions_Server_Workshop_ReportedHash
                              ON ServerModHashExceptions(ServerId, WorkshopId, ServerReportedHash);", cancellationToken).ConfigureAwait(false);

                    await context.Database.ExecuteSqlRawAsync(@"CREATE INDEX IF NOT EXISTS IX_ServerModHashExceptions_Server_Workshop_Active
                              ON ServerModHashExceptions(ServerId, WorkshopId, IsActive);", cancellationToken).ConfigureAwait(false);
                    
                    await context.Database.ExecuteSqlRawAsync(@"CREATE INDEX IF NOT EXISTS IX_ServerModHashExceptions_WorkshopId
                              ON ServerModHashExceptions(WorkshopId);", cancellationToken).ConfigureAwait(false);
                    
                    // Besides this index, the partial unique index next allows at most one active
                    // row per server, workshop item and reported hash. For example, two rows for
                    // server 3, item 5 and hash 9 can exist together only if one of them has
                    // IsActive 0.
                    await context.Database.ExecuteSqlRawAsync(@"CREATE INDEX IF NOT EXISTS IX_ServerModHashExceptions_IsActive
                              ON ServerModHashExceptions(IsActive);", cancellationToken).ConfigureAwait(false);

                    // Partial unique index to support UPSERT semantics on active entries
                    await context.Database.ExecuteSqlRawAsync(@"CREATE UNIQUE INDEX IF NOT EXISTS UX_ServerModHashExceptions_Server_Workshop_ReportedHash_Active
                              ON ServerModHashExceptions(ServerId, WorkshopId, ServerReportedHash, IsActive)
                              WHERE IsActive = 1;", cancellationToken).ConfigureAwait(false);
                    
                    _logger.LogInformation("ServerModHashExceptions table created successfully.");
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to create ServerModHashExceptions table");
            }

            // Add FixModsBehaviorOverride column to Servers table (per-server DZSA tier)
            try
            {
                // hasRebootTimeUtc is reused here to mean that Servers already has
                // FixModsBehaviorOverride. Servers and ServerGroups each get the same two columns
                // that LocalLaunchProfiles receives above.
                hasRebootTimeUtc = false; // reusing variable
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "PRAGMA table_info(Servers);";
                    using var reader = await cmd.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
                    while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                    {
                        var name = reader.GetString(1);
                        if (string.Equals(name, "FixModsBehaviorOverride", System.StringComparison.OrdinalIgnoreCase))
                        {
                            hasRebootTimeUtc = true;
                            break;
                        }
                    }
                }

                if (!hasRebootTimeUtc)
                {
                    _logger.LogInformation("Adding FixModsBehaviorOverride column to Servers table (database migration)...");
                    // Nullable, so existing servers carry NULL in this column.
                    await context.Database.ExecuteSqlRawAsync("ALTER TABLE Servers ADD COLUMN FixModsBehaviorOverride INTEGER NULL;", cancellationToken).ConfigureAwait(false);
                    _logger.LogInformation("FixModsBehaviorOverride column added successfully.");
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to add FixModsBehaviorOverride column to Servers table");
            }

            // Add AutoLaunchAfterFix column to Servers table
            try
            {
                // Reused again, here for AutoLaunchAfterFix on Servers.
                hasRebootTimeUtc = false;
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "PRAGMA table_info(Servers);";
                    using var reader = await cmd.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
                    while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                    {
                        var name = reader.GetString(1);
                        if (string.Equals(name, "AutoLaunchAfterFix", System.StringComparison.OrdinalIgnoreCase))
                        {
                            hasRebootTimeUtc = true;
                            break;
                        }
                    }
                }
                if (!hasRebootTimeUtc)
                {
                    _logger.LogInformation("Adding AutoLaunchAfterFix column to Servers table (database migration)...");
                    // Existing servers get 0 through the NOT NULL default.
                    await context.Database.ExecuteSqlRawAsync("ALTER TABLE Servers ADD COLUMN AutoLaunchAfterFix INTEGER NOT NULL DEFAULT 0;", cancellationToken).ConfigureAwait(false);
                    _logger.LogInformation("AutoLaunchAfterFix column added successfully.");
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to add AutoLaunchAfterFix column to Servers table");
            }

            // Add FixModsBehaviorOverride column to ServerGroups table (group-level DZSA tier)
            try
            {
                // Reused again, here for FixModsBehaviorOverride on ServerGroups.
                hasRebootTimeUtc = false; // reusing variable
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "PRAGMA table_info(ServerGroups);";
                    using var reader = await cmd.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
                    while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                    {
                        var name = reader.GetString(1);
                        if (string.Equals(name, "FixModsBehaviorOverride", System.StringComparison.OrdinalIgnoreCase))
                        {
                            hasRebootTimeUtc = true;
                            break;
                        }
                    }
                }

                if (!hasRebootTimeUtc)
                {
                    _logger.LogInformation("Adding FixModsBehaviorOverride column to ServerGroups table (database migration)...");
                    await context.Database.ExecuteSqlRawAsync("ALTER TABLE ServerGroups ADD COLUMN FixModsBehaviorOverride INTEGER NULL;", cancellationToken).ConfigureAwait(false);
                    _logger.LogInformation("FixModsBehaviorOverride column added to ServerGroups successfully.");
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to add FixModsBehaviorOverride column to ServerGroups table");
            }

            // Add AutoLaunchAfterFix column to ServerGroups table
            try
            {
                // Reused again, here for AutoLaunchAfterFix on ServerGroups.
                hasRebootTimeUtc = false;
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "PRAGMA table_info(ServerGroups);";
                    using var reader = await cmd.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
                    while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                    {
                        var name = reader.GetString(1);
                        if (string.Equals(name, "AutoLaunchAfterFix", System.StringComparison.OrdinalIgnoreCase))
                        {
                            hasRebootTimeUtc = true;
                            break;
                        }
                    }
                }
                if (!hasRebootTimeUtc)
                {
                    _logger.LogInformation("Adding AutoLaunchAfterFix column to ServerGroups table (database migration)...");
                    await context.Database.ExecuteSqlRawAsync("ALTER TABLE ServerGroups ADD COLUMN AutoLaunchAfterFix INTEGER NOT NULL DEFAULT 0;", cancellationToken).ConfigureAwait(false);
                    _logger.LogInformation("AutoLaunchAfterFix column added to ServerGroups successfully.");
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to add AutoLaunchAfterFix column to ServerGroups table");
            }

            // Create DiscoveredServers table if it doesn't exist (evolve-only migration for older DBs)
            try
            {
                // The table is created only when sqlite_master has no row for it. Its indexes are
                // also created only in that branch.
                bool hasDiscoveredServers = false;
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "SELECT name FROM sqlite_master WHERE type='table' AND name='DiscoveredServers';";
                    using var reader = await cmd.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
                    hasDiscoveredServers = await reader.ReadAsync(cancellationToken).ConfigureAwait(false);
                }

                if (!hasDiscoveredServers)
                {
                    _logger.LogInformation("Creating DiscoveredServers table (database migration)...");
                    // The table is created without the columns AddedBySteamId, LastOnlineAt,
                    // ConsecutiveOfflineDays, IsLive, ClientGroup, MapName, RebootIntervalMinutes
                    // and RebootTimeUtc. UNIQUE(ServerIp, ServerPort) allows one row per address
                    // and port.
                    await context.Database.ExecuteSqlRawAsync(@"CREATE TABLE IF NOT EXISTS DiscoveredServers (
                                Id INTEGER PRIMARY KEY,
                                ServerIp TEXT NOT NULL,
                                ServerPort INTEGER NOT NULL,
                                FriendlyName TEXT NOT NULL,
                                AboutText TEXT,
                                WebsiteUrl TEXT,
                                DiscordInvite TEXT,
                                ServerType TEXT NOT NULL,
                                HasAiEncounters INTEGER NOT NULL DEFAULT 0,
                                Language TEXT NOT NULL,
                                ServerGroup TEXT,
                                IsVerified INTEGER NOT NULL DEFAULT 0,
                                AddedDate TEXT NOT NULL,
                                UpdatedDate TEXT NOT NULL,
                                VerifiedAt TEXT,
                                LastSyncedAt TEXT NOT NULL,
                                UNIQUE(ServerIp, ServerPort)
                              );", cancellationToken).ConfigureAwait(false);

                    // These seven lookup indexes are created only together with the table.
                    await context.Database.ExecuteSqlRawAsync("CREATE INDEX IF NOT EXISTS IX_DiscoveredServers_IsVerified ON DiscoveredServers(IsVerified);", cancellationToken).ConfigureAwait(false);
                    await context.Database.ExecuteSqlRawAsync("CREATE INDEX IF NOT EXISTS IX_DiscoveredServers_ServerType ON DiscoveredServers(ServerType);", cancellationToken).ConfigureAwait(false);
                    await context.Database.ExecuteSqlRawAsync("CREATE INDEX IF NOT EXISTS IX_DiscoveredServers_Language ON DiscoveredServers(Language);", cancellationToken).ConfigureAwait(false);
                    await context.Database.ExecuteSqlRawAsync("CREATE INDEX IF NOT EXISTS IX_DiscoveredServers_ServerGroup ON DiscoveredServers(ServerGroup);", cancellationToken).ConfigureAwait(false);
                    await context.Database.ExecuteSqlRawAsync("CREATE INDEX IF NOT EXISTS IX_DiscoveredServers_LastSyncedAt ON DiscoveredServers(LastSyncedAt);", cancellationToken).ConfigureAwait(false);
                    await context.Database.ExecuteSqlRawAsync("CREATE INDEX IF NOT EXISTS IX_DiscoveredServers_UpdatedDate ON DiscoveredServers(UpdatedDate);", cancellationToken).ConfigureAwait(false);
                    await context.Database.ExecuteSqlRawAsync("CREATE INDEX IF NOT EXISTS IX_DiscoveredServers_FriendlyName ON DiscoveredServers(FriendlyName);", cancellationToken).ConfigureAwait(false);

                    _logger.LogInformation("DiscoveredServers table created successfully.");
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to create DiscoveredServers table");
            }

            // Create Translations and TranslationContributors tables if they don't exist (evolve-only migration)
            try
            {
                bool hasTranslations = false;
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "SELECT name FROM sqlite_master WHERE type='table' AND name='Translations';";
                    using var reader = await cmd.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
                    hasTranslations = await reader.ReadAsync(cancellationToken).ConfigureAwait(false);
                }

                // Only Translations is checked. When it exists, this whole branch, including
                // TranslationContributors, is skipped.
                if (!hasTranslations)
                {
                    _logger.LogInformation("Creating Translations and TranslationContributors tables (database migration)...");
                    
                    // Create Translations table
                    await context.Database.ExecuteSqlRawAsync(@"CREATE TABLE IF NOT EXISTS Translations (
                                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                                Culture TEXT NOT NULL,
                                Key TEXT NOT NULL,
                                Value TEXT NOT NULL,
                                Context TEXT,
                                Notes TEXT,
                                CreatedAt TEXT NOT NULL,
                                UpdatedAt TEXT NOT NULL,
                                UNIQUE(Culture, Key)
                              );", cancellationToken).ConfigureAwait(false);
                    // UNIQUE(Culture, Key) allows one value per key in each culture. These two
                    // plain indexes serve lookups on either column alone.
                    await context.Database.ExecuteSqlRawAsync("CREATE INDEX IF NOT EXISTS IX_Translations_Culture ON Translations(Culture);", cancellationToken).ConfigureAwait(false);
                    await context.Database.ExecuteSqlRawAsync("CREATE INDEX IF NOT EXISTS IX_Translations_Key ON Translations(Key);", cancellationToken).ConfigureAwait(false);

                    // Create TranslationContributors table
                    await context.Database.ExecuteSqlRawAsync(@"CREATE TABLE IF NOT EXISTS TranslationContributors (
                                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                                TranslationId INTEGER NOT NULL,
                                Name TEXT NOT NULL,
                                Email TEXT,
                                Contribution TEXT,
                                ContributedAt TEXT NOT NULL,
                                FOREIGN KEY(TranslationId) REFERENCES Translations(Id) ON DELETE CASCADE
                              );", cancellationToken).ConfigureAwait(false);
                    // Each contributor row points at one translation through TranslationId, and
                    // the cascade removes contributor rows along with their translation.
                    await context.Database.ExecuteSqlRawAsync("CREATE INDEX IF NOT EXISTS IX_TranslationContributors_TranslationId ON TranslationContributors(TranslationId);", cancellationToken).ConfigureAwait(false);

                    _logger.LogInformation("Translations and TranslationContributors tables created successfully.");
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to create Translations/TranslationContributors tables");
            }
        }

        public void Dispose()
        {
            // Releases the semaphore. After this, a call to InitializeAsync that has not already
            // succeeded reaches WaitAsync on a disposed SemaphoreSlim, which throws
            // ObjectDisposedException.
            _initializationSemaphore?.Dispose();
        }
    }
}
