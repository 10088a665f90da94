using System.Data;
using System.Data.Common;
using Microsoft.Extensions.Logging;

namespace PelleZa.Data;

/// <summary>
/// Brings <see cref="WelvarenDbContext"/>'s data store up to the current schema using plain
/// <c>CREATE TABLE/INDEX IF NOT EXISTS</c> and <c>ALTER TABLE ADD COLUMN</c> statements, rather than
/// relying on migration bookkeeping or <c>EnsureCreated()</c>.
///
/// Progress is tracked in <c>PRAGMA user_version</c>; the version stamp is only written once every step
/// has succeeded.  The steps are additive and guarded by existence checks, so most of them can safely run
/// again on a later startup.
/// </summary>
public sealed class SchemaUpgrader
{
    /// <summary>
    /// The newest schema version this build knows about.  Written to <c>PRAGMA user_version</c> once a
    /// database has been brought fully up to it.
    /// </summary>
    public const int CurrentVersion = 15;

    /// <summary>
    /// Optional. Every log call goes through the null-conditional operator, so a null logger
    /// silences all messages without changing which steps run or what is returned.
    /// </summary>
    private readonly ILogger<SchemaUpgrader>? _logger;

    /// <summary>
    /// The logger parameter defaults to null, so the upgrader can be constructed with no arguments
    /// at all.
    /// </summary>
    public SchemaUpgrader(ILogger<SchemaUpgrader>? logger = null)
    {
        _logger = logger;
    }

    /// <summary>
    /// Applies every pending upgrade step to the database behind <paramref name="connection"/>.
    ///
    /// <paramref name="strict"/> controls error handling.  <c>false</c> logs a failed step and carries on
    /// so one bad step cannot block the rest, and in that case <c>PRAGMA user_version</c> is left untouched
    /// so the next startup retries the whole thing.  <c>true</c> rethrows instead as a
    /// <see cref="SchemaUpgradeException"/>.
    /// </summary>
    public async Task<SchemaUpgradeResult> UpgradeAsync(
        DbConnection connection,
        bool strict,
        CancellationToken cancellationToken = default)
    {
        // Null is rejected before anything else, so a missing connection surfaces as
        // ArgumentNullException even in non-strict mode rather than being recorded as a failed
        // step.
        ArgumentNullException.ThrowIfNull(connection);

        // An already open connection is reused as is. A connection opened here is not closed
        // before returning, so in both cases the caller owns its lifetime.
        if (connection.State != ConnectionState.Open)
        {
            await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
        }

        // A fresh SQLite database reports user_version 0, so it falls through to the full step
        // list. For example, a new install starts from 0, runs every step and, if none fails, is
        // stamped 15.
        int fromVersion = await GetUserVersionAsync(connection, cancellationToken).ConfigureAwait(false);

        // An exact match means an earlier run finished with no failed steps, so nothing is checked
        // at all. A database stamped 15 is never inspected for missing tables or columns.
        if (fromVersion == CurrentVersion)
        {
            return new SchemaUpgradeResult { FromVersion = fromVersion, ToVersion = fromVersion, Skipped = true };
        }

        if (fromVersion > CurrentVersion)
        {
            // An older build opened a database a newer build already upgraded.  Silently re-running our
            // (older, possibly incompatible) step list against it is worse than doing nothing at all.
            string message = $"Database schema version {fromVersion} is newer than this build supports ({CurrentVersion}).";
            // In strict mode the caller gets the exception before any statement has run, so the
            // database is left untouched in both modes.
            if (strict)
            {
                throw new SchemaUpgradeException(message);
            }

            // The stored version is reported as both From and To and the result is marked Skipped,
            // the same shape as the up-to-date case. A caller telling the two apart must compare
            // FromVersion with CurrentVersion.
            _logger?.LogWarning("{Message} Continuing without upgrading.", message);
            return new SchemaUpgradeResult { FromVersion = fromVersion, ToVersion = fromVersion, Skipped = true };
        }

        _logger?.LogInformation(
            "Upgrading database schema from version {From} to {To}...", fromVersion, CurrentVersion);

        // Holds the names of steps that threw in non-strict mode, in step order. It decides
        // whether the version stamp is written and is returned to the caller as FailedSteps.
        var failed = new List<string>();
        // Captured by the InstalledMods step's lambda and set only when that step actually adds
        // the FastHash column, so the caller learns that existing rows have no fast hash yet.
        bool fastHashAdded = false;
        // Set only when the LoadOrder step adds the column, so the reversal below runs once.
        bool loadOrderAdded = false;

        // Every additive step below is independently wrapped, so a busy/locked statement in one does not
        // prevent the rest from being attempted on the same startup.  Non-strict mode deliberately does
        // NOT write user_version when anything failed, so the whole thing gets retried next launch.

        // ---- DiscoveredServerMods table (server -> workshop IDs) ------------------------------
        await StepAsync("create DiscoveredServerMods table", strict, failed, async () =>
        {
            // This table is created before DiscoveredServers, which its foreign key references.
            // SQLite does not look up the parent table when a foreign key is declared, only when
            // rows are checked, so this order does not fail.
            await ExecAsync(
                connection,
                """
                CREATE TABLE IF NOT EXISTS DiscoveredServerMods (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    DiscoveredServerId INTEGER NOT NULL,
                    WorkshopId INTEGER NOT NULL,
                    Name TEXT NOT NULL DEFAULT '',
                    LoadOrder INTEGER NOT NULL DEFAULT 0,
                    FOREIGN KEY(DiscoveredServerId) REFERENCES DiscoveredServers(Id) ON DELETE CASCADE
                  );
                """,
                cancellationToken).ConfigureAwait(false);

            // The composite index leads with DiscoveredServerId and then LoadOrder, so it can
            // serve filtering by server together with ordering by load order. IF NOT EXISTS turns
            // both index statements into no-ops on later runs.
            await ExecAsync(connection, "CREATE INDEX IF NOT EXISTS IX_DiscoveredServerMods_Server_LoadOrder ON DiscoveredServerMods(DiscoveredServerId, LoadOrder);", cancellationToken).ConfigureAwait(false);
            await ExecAsync(connection, "CREATE INDEX IF NOT EXISTS IX_DiscoveredServerMods_WorkshopId ON DiscoveredServerMods(WorkshopId);", cancellationToken).ConfigureAwait(false);
        }).ConfigureAwait(false);

        // ---- LocalLaunch tables ---------------------------------------------------------------
        await StepAsync("create LocalLaunch tables", strict, failed, async () =>
        {
            // Both LocalLaunch tables share one step. A failure creating the parent table
            // therefore also skips the mods table and its index on this run, and the step appears
            // once in the failed list.
            await ExecAsync(
                connection,
                """
                CREATE TABLE IF NOT EXISTS LocalLaunchProfiles (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    Name TEXT NOT NULL,
                    DayZVersionType INTEGER NOT NULL DEFAULT 0,
                    IsTemplate INTEGER NOT NULL DEFAULT 0,
                    ExtraArgs TEXT NOT NULL DEFAULT '',
                    ProfilePathOverride TEXT NULL,
                    CreatedAt TEXT NOT NULL,
                    UpdatedAt TEXT NOT NULL
                  );
                """,
                cancellationToken).ConfigureAwait(false);

            // IsBase defaults to 1, so rows inserted without it count as base. The unique
            // (profile, workshop) index is built in a later step, after the local mod columns are
            // added.
            await ExecAsync(
                connection,
                """
                CREATE TABLE IF NOT EXISTS LocalLaunchProfileMods (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    LocalLaunchProfileId INTEGER NOT NULL,
                    WorkshopId INTEGER NOT NULL,
                    SortOrder INTEGER NOT NULL DEFAULT 0,
                    IsBase INTEGER NOT NULL DEFAULT 1,
                    FOREIGN KEY(LocalLaunchProfileId) REFERENCES LocalLaunchProfiles(Id) ON DELETE CASCADE
                  );
                """,
                cancellationToken).ConfigureAwait(false);

            await ExecAsync(
                connection,
                "CREATE INDEX IF NOT EXISTS IX_LocalLaunchProfileMods_Profile_SortOrder ON LocalLaunchProfileMods(LocalLaunchProfileId, SortOrder);",
                cancellationToken).ConfigureAwait(false);
        }).ConfigureAwait(false);

        // ---- Servers browser cache ------------------------------------------------------------
        await StepAsync("create DiscoveredServers table", strict, failed, async () =>
        {
            // UNIQUE(ServerIp, ServerPort) makes SQLite reject a second row for the same address
            // and port, and it gives that pair an automatic index.
            await ExecAsync(
                connection,
                """
                CREATE TABLE IF NOT EXISTS DiscoveredServers (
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
                  );
                """,
                cancellationToken).ConfigureAwait(false);

            // Builds one single-column index per listed name, for example
            // IX_DiscoveredServers_Language on DiscoveredServers(Language). Columns added later,
            // such as ClientGroup and MapName, get their indexes in their own step.
            foreach (string column in new[] { "IsVerified", "ServerType", "Language", "ServerGroup", "LastSyncedAt", "UpdatedDate", "FriendlyName" })
            {
                await ExecAsync(
                    connection,
                    $"CREATE INDEX IF NOT EXISTS IX_DiscoveredServers_{column} ON DiscoveredServers({column});",
                    cancellationToken).ConfigureAwait(false);
            }
        }).ConfigureAwait(false);

        await StepAsync("create ServerModHashExceptions table", strict, failed, async () =>
        {
            // Each row pairs a server, a workshop ID and two hash values with first-detected and
            // last-verified timestamps. IsActive defaults to 1, so new rows count as active.
            await ExecAsync(
                connection,
                """
                CREATE TABLE IF NOT EXISTS ServerModHashExceptions (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    ServerId INTEGER NOT NULL,
                    WorkshopId INTEGER NOT NULL,
                    ServerReportedHash INTEGER NOT NULL,
                    ActualModHash INTEGER NOT NULL,
                    FirstDetected TEXT NOT NULL,
                    LastVerified TEXT NOT NULL,
                    IsActive INTEGER NOT NULL DEFAULT 1,
                    FOREIGN KEY(ServerId) REFERENCES Servers(Id) ON DELETE CASCADE
                  );
                """,
                cancellationToken).ConfigureAwait(false);

            // Indexes are built on the (ServerId, WorkshopId, …) combinations and on WorkshopId
            // and IsActive alone. IF NOT EXISTS makes each one a no-op once it is present.
            await ExecAsync(connection, "CREATE INDEX IF NOT EXISTS IX_ServerModHashExceptions_Server_Workshop_ReportedHash ON ServerModHashExceptions(ServerId, WorkshopId, ServerReportedHash);", cancellationToken).ConfigureAwait(false);
            await ExecAsync(connection, "CREATE INDEX IF NOT EXISTS IX_ServerModHashExceptions_Server_Workshop_Active ON ServerModHashExceptions(ServerId, WorkshopId, IsActive);", cancellationToken).ConfigureAwait(false);
            await ExecAsync(connection, "CREATE INDEX IF NOT EXISTS IX_ServerModHashExceptions_WorkshopId ON ServerModHashExceptions(WorkshopId);", cancellationToken).ConfigureAwait(false);
            await ExecAsync(connection, "CREATE INDEX IF NOT EXISTS IX_ServerModHashExceptions_IsActive ON ServerModHashExceptions(IsActive);", cancellationToken).ConfigureAwait(false);

            // Only one ACTIVE exception may exist per (server, mod, hash).
            await ExecAsync(
                connection,
                "CREATE UNIQUE INDEX IF NOT EXISTS UX_ServerModHashExceptions_Server_Workshop_ReportedHash_Active ON ServerModHashExceptions(ServerId, WorkshopId, ServerReportedHash, IsActive) WHERE IsActive = 1;",
                cancellationToken).ConfigureAwait(false);
        }).ConfigureAwait(false);

        // ---- SteamAccountSubscriptions table + SteamAccounts.SubscriptionsSeenAt --------------
        await StepAsync("create SteamAccountSubscriptions", strict, failed, async () =>
        {
            // This step also adds SteamAccounts.SubscriptionsSeenAt. That add returns false
            // without error when SteamAccounts does not exist, so the table and indexes here are
            // still created.
            await ExecAsync(
                connection,
                """
                CREATE TABLE IF NOT EXISTS SteamAccountSubscriptions (
                    Id             INTEGER PRIMARY KEY AUTOINCREMENT,
                    SteamAccountId INTEGER NOT NULL,
                    WorkshopId     INTEGER NOT NULL,
                    FOREIGN KEY(SteamAccountId) REFERENCES SteamAccounts(Id) ON DELETE CASCADE
                  );
                """,
                cancellationToken).ConfigureAwait(false);

            // The unique pair stops the same workshop ID being stored twice for one account.
            // Deleting an account removes its rows through the cascade when SQLite foreign key
            // enforcement is on.
            await ExecAsync(
                connection,
                "CREATE UNIQUE INDEX IF NOT EXISTS UX_SteamAccountSubscriptions_Account_Workshop ON SteamAccountSubscriptions(SteamAccountId, WorkshopId);",
                cancellationToken).ConfigureAwait(false);

            await ExecAsync(connection, "CREATE INDEX IF NOT EXISTS IX_SteamAccountSubscriptions_WorkshopId ON SteamAccountSubscriptions(WorkshopId);", cancellationToken).ConfigureAwait(false);

            await AddColumnAsync(connection, "SteamAccounts", "SubscriptionsSeenAt", "TEXT NULL", cancellationToken).ConfigureAwait(false);
        }).ConfigureAwait(false);

        // ---- Translations tables ---------------------------------------------------
        await StepAsync("create Translations tables", strict, failed, async () =>
        {
            // UNIQUE(Culture, Key) lets a key appear once for each culture, so the same key can
            // carry a different Value in every culture.
            await ExecAsync(
                connection,
                """
                CREATE TABLE IF NOT EXISTS Translations (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    Culture TEXT NOT NULL,
                    Key TEXT NOT NULL,
                    Value TEXT NOT NULL,
                    Context TEXT,
                    Notes TEXT,
                    CreatedAt TEXT NOT NULL,
                    UpdatedAt TEXT NOT NULL,
                    UNIQUE(Culture, Key)
                  );
                """,
                cancellationToken).ConfigureAwait(false);

            await ExecAsync(connection, "CREATE INDEX IF NOT EXISTS IX_Translations_Culture ON Translations(Culture);", cancellationToken).ConfigureAwait(false);
            await ExecAsync(connection, "CREATE INDEX IF NOT EXISTS IX_Translations_Key ON Translations(Key);", cancellationToken).ConfigureAwait(false);

            // Contributor rows belong to a single translation row and are deleted with it through
            // ON DELETE CASCADE when foreign keys are enforced.
            await ExecAsync(
                connection,
                """
                CREATE TABLE IF NOT EXISTS TranslationContributors (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    TranslationId INTEGER NOT NULL,
                    Name TEXT NOT NULL,
                    Email TEXT,
                    Contribution TEXT,
                    ContributedAt TEXT NOT NULL,
                    FOREIGN KEY(TranslationId) REFERENCES Translations(Id) ON DELETE CASCADE
                  );
                """,
                cancellationToken).ConfigureAwait(false);

            await ExecAsync(connection, "CREATE INDEX IF NOT EXISTS IX_TranslationContributors_TranslationId ON TranslationContributors(TranslationId);", cancellationToken).ConfigureAwait(false);
        }).ConfigureAwait(false);

        // ---- AppMeta table (key/value bookkeeping such as the last full sync time) -------------
        await StepAsync("create AppMeta table", strict, failed, async () =>
        {
            await ExecAsync(connection, "CREATE TABLE IF NOT EXISTS AppMeta (Key TEXT NOT NULL PRIMARY KEY, Value TEXT NOT NULL);", cancellationToken).ConfigureAwait(false);
        }).ConfigureAwait(false);

        // =========================================================================================
        // Column additions (ALTER TABLE ADD COLUMN).  Each no-ops cleanly if the table is missing or
        // the column is already present.
        // =========================================================================================

        // ---- Servers ------------------------------------------------------------------------------
        await StepAsync("Servers.DayZVersionType", strict, failed, async () =>
        {
            // When the column is newly added, infer the version type from the server's name.
            if (!await AddColumnAsync(connection, "Servers", "DayZVersionType", "INTEGER NOT NULL DEFAULT 0", cancellationToken).ConfigureAwait(false))
            {
                // The backfill runs only on the run that adds the column. On every later run the
                // column exists, AddColumnAsync returns false, and values already in place are
                // left alone.
                return;
            }

            await ExecAsync(
                connection,
                "UPDATE Servers SET DayZVersionType = 1 WHERE DayZVersionType = 0 AND Name LIKE '%Experimental%';",
                cancellationToken).ConfigureAwait(false);

            // Only rows still at 0 are touched, so a name containing both words keeps the 1 set by
            // the first update. For example, 'Internal Experimental Test' ends at 1 and 'Internal
            // Test' ends at 2. SQLite's LIKE ignores ASCII case, so 'experimental' matches too.
            await ExecAsync(
                connection,
                "UPDATE Servers SET DayZVersionType = 2 WHERE DayZVersionType = 0 AND Name LIKE '%Internal%';",
                cancellationToken).ConfigureAwait(false);
        }).ConfigureAwait(false);

        await StepAsync("Servers columns", strict, failed, async () =>
        {
            // Each column is added on its own. If one ALTER throws partway through, the columns
            // before it stay added, and on a retry their existence checks return false, so only
            // the rest are attempted.
            await AddColumnAsync(connection, "Servers", "QueryLatencyMs", "INTEGER NOT NULL DEFAULT 0", cancellationToken).ConfigureAwait(false);
            // Nullable columns such as LastRebootAt need no default, because existing rows simply
            // read NULL.
            await AddColumnAsync(connection, "Servers", "LastRebootAt", "TEXT NULL", cancellationToken).ConfigureAwait(false);
            await AddColumnAsync(connection, "Servers", "RebootIntervalMinutes", "INTEGER NULL", cancellationToken).ConfigureAwait(false);
            await AddColumnAsync(connection, "Servers", "RebootBaseTimeLocal", "TEXT NULL", cancellationToken).ConfigureAwait(false);
            await AddColumnAsync(connection, "Servers", "ShowRebootAsCountdown", "INTEGER NOT NULL DEFAULT 0", cancellationToken).ConfigureAwait(false);
            // These text columns are NOT NULL with DEFAULT ''. SQLite requires a non-null default
            // when a NOT NULL column is added to an existing table, so that every existing row
            // gets a value.
            await AddColumnAsync(connection, "Servers", "WebsiteUrl", "TEXT NOT NULL DEFAULT ''", cancellationToken).ConfigureAwait(false);
            await AddColumnAsync(connection, "Servers", "DiscordInvite", "TEXT NOT NULL DEFAULT ''", cancellationToken).ConfigureAwait(false);
            await AddColumnAsync(connection, "Servers", "AboutText", "TEXT NOT NULL DEFAULT ''", cancellationToken).ConfigureAwait(false);
            await AddColumnAsync(connection, "Servers", "Description", "TEXT NOT NULL DEFAULT ''", cancellationToken).ConfigureAwait(false);
            await AddColumnAsync(connection, "Servers", "UseDiscoverName", "INTEGER NOT NULL DEFAULT 0", cancellationToken).ConfigureAwait(false);
            await AddColumnAsync(connection, "Servers", "FixModsBehaviorOverride", "INTEGER NULL", cancellationToken).ConfigureAwait(false);
            await AddColumnAsync(connection, "Servers", "AutoLaunchAfterFix", "INTEGER NOT NULL DEFAULT 0", cancellationToken).ConfigureAwait(false);

            // The index statement is keyed on the add, so it runs once, right after the column
            // comes into existence.
            if (await AddColumnAsync(connection, "Servers", "DiscoveredServerId", "INTEGER NULL", cancellationToken).ConfigureAwait(false))
            {
                await ExecAsync(connection, "CREATE INDEX IF NOT EXISTS IX_Servers_DiscoveredServerId ON Servers(DiscoveredServerId);", cancellationToken).ConfigureAwait(false);
            }

            await AddColumnAsync(connection, "Servers", "TrackDiscoveryAddress", "INTEGER NOT NULL DEFAULT 0", cancellationToken).ConfigureAwait(false);
        }).ConfigureAwait(false);

        await StepAsync("Server type/wipe/offline columns", strict, failed, async () =>
        {
            await AddColumnAsync(connection, "Servers", "ServerType", "TEXT NOT NULL DEFAULT ''", cancellationToken).ConfigureAwait(false);
            await AddColumnAsync(connection, "Servers", "IsRoleplay", "INTEGER NOT NULL DEFAULT 0", cancellationToken).ConfigureAwait(false);
            await AddColumnAsync(connection, "Servers", "WipeDate", "TEXT NULL", cancellationToken).ConfigureAwait(false);
            await AddColumnAsync(connection, "Servers", "LastReachableAt", "TEXT NULL", cancellationToken).ConfigureAwait(false);
            await AddColumnAsync(connection, "Servers", "NeedDlc", "INTEGER NOT NULL DEFAULT 0", cancellationToken).ConfigureAwait(false);
            await AddColumnAsync(connection, "Servers", "RequiredDlcFlags", "INTEGER NOT NULL DEFAULT 0", cancellationToken).ConfigureAwait(false);

            // The same flags are added to DiscoveredServers in the same step. Each add is skipped
            // quietly when its table is missing.
            await AddColumnAsync(connection, "DiscoveredServers", "IsRoleplay", "INTEGER NOT NULL DEFAULT 0", cancellationToken).ConfigureAwait(false);
            await AddColumnAsync(connection, "DiscoveredServers", "WipeDate", "TEXT NULL", cancellationToken).ConfigureAwait(false);
            await AddColumnAsync(connection, "DiscoveredServers", "QueryPort", "INTEGER NULL", cancellationToken).ConfigureAwait(false);
            await AddColumnAsync(connection, "DiscoveredServers", "RequiredDlcFlags", "INTEGER NOT NULL DEFAULT 0", cancellationToken).ConfigureAwait(false);

            // Rows that got the column from the add above already hold '', so this only changes
            // rows where an already existing ServerType column holds NULL.
            await ExecAsync(connection, "UPDATE Servers SET ServerType = '' WHERE ServerType IS NULL;", cancellationToken).ConfigureAwait(false);
        }).ConfigureAwait(false);

        // ---- ServerMods.LoadOrder -----------------------------------------------------------------
        await StepAsync("ServerMods.LoadOrder", strict, failed, async () =>
        {
            // Seeding LoadOrder from Id gives existing mods an order that follows their Ids. For
            // example, Ids 4, 9 and 12 become LoadOrder 4, 9 and 12. Without this step every row
            // would tie at the default 0.
            if (await AddColumnAsync(connection, "ServerMods", "LoadOrder", "INTEGER NOT NULL DEFAULT 0", cancellationToken).ConfigureAwait(false))
            {
                await ExecAsync(connection, "UPDATE ServerMods SET LoadOrder = Id;", cancellationToken).ConfigureAwait(false);
                loadOrderAdded = true;
            }
        }).ConfigureAwait(false);

        // An A2S response lists mods in reverse of the order they need to load in, so the stored
        // LoadOrder values are flipped.
        await StepAsync("ServerMods.LoadOrder: correct A2S reversal", strict, failed, async () =>
        {
            // Guarded so this runs only on the run that added and seeded the column.
            if (loadOrderAdded && await ColumnExistsAsync(connection, "ServerMods", "LoadOrder", cancellationToken).ConfigureAwait(false))
            {
                // Negation reverses the sort order without renumbering. Continuing the example, 4,
                // 9 and 12 become -4, -9 and -12, so ascending LoadOrder now lists Id 12 first.
                // Rows at 0 stay at 0.
                await ExecAsync(connection, "UPDATE ServerMods SET LoadOrder = -LoadOrder;", cancellationToken).ConfigureAwait(false);
            }
        }).ConfigureAwait(false);

        // ---- ServerGroups -------------------------------------------------------------------------
        await StepAsync("ServerGroups columns", strict, failed, async () =>
        {
            // The same override pair used on Servers and LocalLaunchProfiles is added to
            // ServerGroups with identical definitions.
            await AddColumnAsync(connection, "ServerGroups", "FixModsBehaviorOverride", "INTEGER NULL", cancellationToken).ConfigureAwait(false);
            await AddColumnAsync(connection, "ServerGroups", "AutoLaunchAfterFix", "INTEGER NOT NULL DEFAULT 0", cancellationToken).ConfigureAwait(false);
        }).ConfigureAwait(false);

        // ---- Settings -----------------------------------------------------------------------------
        await StepAsync("Settings.SteamAccountId", strict, failed, async () =>
        {
            // This step must run before the next one, whose partial indexes name SteamAccountId
            // and would fail on a table without it. Existing rows read NULL, which those indexes
            // treat as global settings.
            await AddColumnAsync(connection, "Settings", "SteamAccountId", "INTEGER NULL", cancellationToken).ConfigureAwait(false);
        }).ConfigureAwait(false);

        await StepAsync("Settings unique indexes", strict, failed, async () =>
        {
            // Autoindexes have no stored SQL and cannot be dropped, so only explicitly declared
            // UNIQUE indexes on Key that do not include SteamAccountId are dropped here.
            var legacyNames = new List<string>();

            // Index definitions are read first and the drops happen afterwards, so the reader is
            // disposed before any DROP INDEX runs on the same connection.
            using (DbCommand cmd = connection.CreateCommand())
            {
                // sqlite_master holds a NULL sql for automatic indexes created by UNIQUE or
                // PRIMARY KEY constraints. This filter therefore limits candidates to indexes made
                // with CREATE INDEX.
                cmd.CommandText = "SELECT name, sql FROM sqlite_master WHERE type='index' AND tbl_name='Settings' AND sql IS NOT NULL;";
                using DbDataReader reader = await cmd.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
                while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                {
                    string name = reader.GetString(0);
                    string ddl = reader.GetString(1).ToUpperInvariant();
                    // Matching is done on the upper-cased DDL text. For example, 'CREATE UNIQUE
                    // INDEX IX_Settings_Key ON Settings(Key)' qualifies and is dropped.
                    // UX_Settings_Key_Global survives later runs because its WHERE clause mentions
                    // SteamAccountId.
                    if (ddl.Contains("UNIQUE") && ddl.Contains("KEY") && !ddl.Contains("STEAMACCOUNTID"))
                    {
                        legacyNames.Add(name);
                    }
                }
            }

            // SQLite treats index names case-insensitively, so Distinct uses the same comparison.
            // IF EXISTS also tolerates a name that is already gone.
            foreach (string name in legacyNames.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                // The name is wrapped in double quotes with any embedded quotes doubled, which is
                // the SQL rule for quoted identifiers. A name with spaces or quotes therefore
                // still forms a single identifier.
                await ExecAsync(connection, "DROP INDEX IF EXISTS \"" + name.Replace("\"", "\"\"") + "\";", cancellationToken).ConfigureAwait(false);
            }

            // Together the two partial indexes split uniqueness. A Key may appear once among rows
            // with no SteamAccountId and once per SteamAccountId among the rest, so a global row
            // and an account row can share a Key.
            await ExecAsync(
                connection,
                "CREATE UNIQUE INDEX IF NOT EXISTS UX_Settings_Key_Global ON Settings(Key) WHERE SteamAccountId IS NULL;",
                cancellationToken).ConfigureAwait(false);

            await ExecAsync(
                connection,
                "CREATE UNIQUE INDEX IF NOT EXISTS UX_Settings_SteamAccountId_Key ON Settings(SteamAccountId, Key) WHERE SteamAccountId IS NOT NULL;",
                cancellationToken).ConfigureAwait(false);
        }).ConfigureAwait(false);

        // ---- InstalledMods ------------------------------------------------------------------------
        await StepAsync("InstalledMods columns", strict, failed, async () =>
        {
            await AddColumnAsync(connection, "InstalledMods", "SteamVersionIdUtc", "TEXT NULL", cancellationToken).ConfigureAwait(false);

            // The flag is raised only on the run that adds the column. Later runs find the column
            // present and get false, so the caller hears about the missing hashes once.
            if (await AddColumnAsync(connection, "InstalledMods", "FastHash", "TEXT NULL", cancellationToken).ConfigureAwait(false))
            {
                _logger?.LogInformation("FastHash column added. Existing mods need a fast hash calculated.");
                fastHashAdded = true;
            }

            // The && chain adds the column first and then requires both source columns before
            // backfilling. If either source column is absent, every row keeps NULL, and the
            // condition never holds again because the add returns false from then on.
            if (await AddColumnAsync(connection, "InstalledMods", "InstalledVersionUtc", "TEXT NULL", cancellationToken).ConfigureAwait(false)
                && await ColumnExistsAsync(connection, "InstalledMods", "DirectoryLastWriteTime", cancellationToken).ConfigureAwait(false)
                && await ColumnExistsAsync(connection, "InstalledMods", "SteamLastUpdated", cancellationToken).ConfigureAwait(false))
            {
                // Backfill mods whose folder was written after the last Steam update, so the new column
                // starts populated for those rows.
                await ExecAsync(
                    connection,
                    "UPDATE InstalledMods SET InstalledVersionUtc = SteamVersionIdUtc WHERE InstalledVersionUtc IS NULL AND SteamVersionIdUtc IS NOT NULL AND SteamLastUpdated IS NOT NULL AND DirectoryLastWriteTime IS NOT NULL AND DirectoryLastWriteTime >= SteamLastUpdated;",
                    cancellationToken).ConfigureAwait(false);

                _logger?.LogInformation("InstalledVersionUtc column added and backfilled for mods that look current.");
            }
        }).ConfigureAwait(false);

        // ---- LocalLaunchProfileMods ---------------------------------------------------------------
        await StepAsync("LocalLaunchProfileMods columns", strict, failed, async () =>
        {
            // The nullable path and display-name columns are added before the unique index is
            // rebuilt.
            await AddColumnAsync(connection, "LocalLaunchProfileMods", "LocalModPath", "TEXT NULL", cancellationToken).ConfigureAwait(false);
            await AddColumnAsync(connection, "LocalLaunchProfileMods", "LocalModDisplayName", "TEXT NULL", cancellationToken).ConfigureAwait(false);

            // Always recreated so the unique index carries the WorkshopId > 0 filter.
            await ExecAsync(connection, "DROP INDEX IF EXISTS UX_LocalLaunchProfileMods_Profile_Workshop;", cancellationToken).ConfigureAwait(false);

            // The WorkshopId > 0 filter keeps rows with WorkshopId 0 or below out of the index, so
            // several such rows can share a profile while each positive workshop ID appears once
            // per profile. If stored rows already repeat a positive pair, creating the index
            // throws and the step is recorded as failed.
            await ExecAsync(
                connection,
                "CREATE UNIQUE INDEX IF NOT EXISTS UX_LocalLaunchProfileMods_Profile_Workshop ON LocalLaunchProfileMods(LocalLaunchProfileId, WorkshopId) WHERE WorkshopId > 0;",
                cancellationToken).ConfigureAwait(false);
        }).ConfigureAwait(false);

        // ---- LocalLaunchProfiles ------------------------------------------------------------------
        await StepAsync("LocalLaunchProfiles columns", strict, failed, async () =>
        {
            // Each nullable link column gets its index only on the run that adds the column, the
            // same add-then-index pattern used for Servers.DiscoveredServerId.
            if (await AddColumnAsync(connection, "LocalLaunchProfiles", "ParentTemplateId", "INTEGER NULL", cancellationToken).ConfigureAwait(false))
            {
                await ExecAsync(connection, "CREATE INDEX IF NOT EXISTS IX_LocalLaunchProfiles_ParentTemplateId ON LocalLaunchProfiles(ParentTemplateId);", cancellationToken).ConfigureAwait(false);
            }

            if (await AddColumnAsync(connection, "LocalLaunchProfiles", "ServerId", "INTEGER NULL", cancellationToken).ConfigureAwait(false))
            {
                await ExecAsync(connection, "CREATE INDEX IF NOT EXISTS IX_LocalLaunchProfiles_ServerId ON LocalLaunchProfiles(ServerId);", cancellationToken).ConfigureAwait(false);
            }

            if (await AddColumnAsync(connection, "LocalLaunchProfiles", "ServerGroupId", "INTEGER NULL", cancellationToken).ConfigureAwait(false))
            {
                await ExecAsync(connection, "CREATE INDEX IF NOT EXISTS IX_LocalLaunchProfiles_ServerGroupId ON LocalLaunchProfiles(ServerGroupId);", cancellationToken).ConfigureAwait(false);
            }

            await AddColumnAsync(connection, "LocalLaunchProfiles", "FixModsBehaviorOverride", "INTEGER NULL", cancellationToken).ConfigureAwait(false);
            await AddColumnAsync(connection, "LocalLaunchProfiles", "AutoLaunchAfterFix", "INTEGER NOT NULL DEFAULT 0", cancellationToken).ConfigureAwait(false);
            await AddColumnAsync(connection, "LocalLaunchProfiles", "IsFavourite", "INTEGER NOT NULL DEFAULT 0", cancellationToken).ConfigureAwait(false);
            await AddColumnAsync(connection, "LocalLaunchProfiles", "LastLaunchedAt", "TEXT NULL", cancellationToken).ConfigureAwait(false);
            await AddColumnAsync(connection, "LocalLaunchProfiles", "IsDiagnostics", "INTEGER NOT NULL DEFAULT 0", cancellationToken).ConfigureAwait(false);
        }).ConfigureAwait(false);

        // ---- DiscoveredServers --------------------------------------------------------------------
        await StepAsync("DiscoveredServers columns", strict, failed, async () =>
        {
            // The Steam ID columns are nullable TEXT, so existing rows start at NULL.
            await AddColumnAsync(connection, "DiscoveredServers", "AddedBySteamId", "TEXT NULL", cancellationToken).ConfigureAwait(false);
            await AddColumnAsync(connection, "DiscoveredServers", "OwnerSteamId", "TEXT NULL", cancellationToken).ConfigureAwait(false);
            await AddColumnAsync(connection, "DiscoveredServers", "LastOnlineAt", "TEXT NULL", cancellationToken).ConfigureAwait(false);
            await AddColumnAsync(connection, "DiscoveredServers", "ConsecutiveOfflineDays", "INTEGER NOT NULL DEFAULT 0", cancellationToken).ConfigureAwait(false);
            // IsLive defaults to 1, so every existing discovered server counts as live until
            // something writes a different value.
            await AddColumnAsync(connection, "DiscoveredServers", "IsLive", "INTEGER NOT NULL DEFAULT 1", cancellationToken).ConfigureAwait(false);
            await AddColumnAsync(connection, "DiscoveredServers", "RebootIntervalMinutes", "INTEGER NULL", cancellationToken).ConfigureAwait(false);
            await AddColumnAsync(connection, "DiscoveredServers", "RebootTimeUtc", "TEXT NULL", cancellationToken).ConfigureAwait(false);
            await AddColumnAsync(connection, "DiscoveredServers", "ModsSearchText", "TEXT NOT NULL DEFAULT ''", cancellationToken).ConfigureAwait(false);
            await AddColumnAsync(connection, "DiscoveredServers", "ModCount", "INTEGER NOT NULL DEFAULT 0", cancellationToken).ConfigureAwait(false);
            await AddColumnAsync(connection, "DiscoveredServers", "CountryCode", "TEXT NULL", cancellationToken).ConfigureAwait(false);

            // ClientGroup starts as '' on every existing row. The backfill below then copies
            // ServerGroup wherever it has text: a row with ServerGroup 'EU' gets ClientGroup 'EU',
            // while one with NULL or '' keeps ''.
            if (await AddColumnAsync(connection, "DiscoveredServers", "ClientGroup", "TEXT NOT NULL DEFAULT ''", cancellationToken).ConfigureAwait(false))
            {
                await ExecAsync(connection, "CREATE INDEX IF NOT EXISTS IX_DiscoveredServers_ClientGroup ON DiscoveredServers(ClientGroup);", cancellationToken).ConfigureAwait(false);

                await ExecAsync(
                    connection,
                    "UPDATE DiscoveredServers SET ClientGroup = ServerGroup WHERE (ClientGroup IS NULL OR ClientGroup = '') AND ServerGroup IS NOT NULL AND ServerGroup != '';",
                    cancellationToken).ConfigureAwait(false);
            }

            // MapName follows the same pattern: it starts as '' everywhere and gets its index
            // once, on the run that adds it.
            if (await AddColumnAsync(connection, "DiscoveredServers", "MapName", "TEXT NOT NULL DEFAULT ''", cancellationToken).ConfigureAwait(false))
            {
                await ExecAsync(connection, "CREATE INDEX IF NOT EXISTS IX_DiscoveredServers_MapName ON DiscoveredServers(MapName);", cancellationToken).ConfigureAwait(false);
            }
        }).ConfigureAwait(false);

        // ---- One-time, cheap, idempotent cleanup (not a schema change) ----------------------------
        await StepAsync("purge dead seeded settings", strict, failed, async () =>
        {
            // Checked up front because a DELETE against a missing table throws, which would put
            // this step in the failed list and hold back the version stamp.
            if (!await TableExistsAsync(connection, "Settings", cancellationToken).ConfigureAwait(false))
            {
                return;
            }

            // Settings keys that are no longer used; remove their leftover rows.
            await ExecAsync(
                connection,
                """
                DELETE FROM Settings WHERE Key IN (
                    'StartMinimized','MinimizeToTray','ShowNotifications','LogLevel','DataDirectory',
                    'EnableModBackups','ModBackupRetentionHours','EnableJunctionManagement',
                    'EnableSteamIntegration','EnableAutoModDownload','EnableDetailedLogging',
                    'UseLightMode','WindowWidth','WindowHeight','WindowMaximized',
                    'ServerListWidth','DetailsPanelWidth'
                  );
                """,
                cancellationToken).ConfigureAwait(false);
        }).ConfigureAwait(false);

        // =========================================================================================

        if (failed.Count == 0)
        {
            // The stamp is written only after every step, so a failure or crash earlier leaves the
            // old version and the next startup repeats the step list. The existence checks make
            // most statements no-ops on that repeat.
            await SetUserVersionAsync(connection, CurrentVersion, cancellationToken).ConfigureAwait(false);
            _logger?.LogInformation("Database schema upgraded to version {Version}.", CurrentVersion);
        }
        else
        {
            // The failed names are joined into a single log entry, while the stamp stays at
            // fromVersion.
            _logger?.LogError(
                "Database schema upgrade finished with {Count} failed step(s): {Steps}. Version stamp not written.",
                failed.Count,
                string.Join(", ", failed));
        }

        // ToVersion reports where the stamp actually stands: 15 on full success, otherwise the
        // unchanged starting version. For example, starting from 12 with one failure gives From
        // 12, To 12 and one name in FailedSteps.
        return new SchemaUpgradeResult
        {
            FromVersion = fromVersion,
            ToVersion = failed.Count == 0 ? CurrentVersion : fromVersion,
            Skipped = false,
            FastHashColumnAdded = fastHashAdded,
            FailedSteps = failed,
        };
    }

    /// <summary>
    /// Isolates a single upgrade step from the rest.  In non-strict mode a thrown exception is logged
    /// and recorded rather than aborting the whole upgrade; in strict mode it is rethrown wrapped in a
    /// <see cref="SchemaUpgradeException"/>.
    /// </summary>
    private async Task StepAsync(string name, bool strict, List<string> failed, Func<Task> action)
    {
        try
        {
            await action().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Strict mode wraps and rethrows on the first failure, which ends UpgradeAsync at
            // once. Later steps never run and the version is not written, but statements that
            // already succeeded stay applied, since nothing here rolls them back.
            if (strict)
            {
                throw new SchemaUpgradeException($"Schema upgrade step '{name}' failed.", ex);
            }

            _logger?.LogError(ex, "Schema upgrade step '{Step}' failed; continuing.", name);
            // Only the step name is recorded in the list; the exception details go to the log
            // alone.
            failed.Add(name);
        }
    }

    // ---------------------------------------------------------------------------------------------

    private static async Task ExecAsync(DbConnection connection, string sql, CancellationToken cancellationToken)
    {
        // await using disposes the command even when execution throws, and each statement gets a
        // fresh command with no parameters.
        await using DbCommand cmd = connection.CreateCommand();
        cmd.CommandText = sql;
        await cmd.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Parameterised against <c>sqlite_master</c> (not PRAGMA text interpolation) so the
    /// table name needs no quoting games.</summary>
    private static async Task<bool> TableExistsAsync(DbConnection connection, string table, CancellationToken cancellationToken)
    {
        await using DbCommand cmd = connection.CreateCommand();
        // $name is SQLite's named-parameter prefix. Matching on type='table' means a view or index
        // with the same name does not count.
        cmd.CommandText = "SELECT 1 FROM sqlite_master WHERE type='table' AND name=$name;";

        DbParameter param = cmd.CreateParameter();
        param.ParameterName = "$name";
        param.Value = table;
        cmd.Parameters.Add(param);

        object? result = await cmd.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
        // ExecuteScalarAsync yields null when the query returns no row, which is the not-found
        // case.
        return result is not null;
    }

    /// <summary>
    /// Case-insensitive column existence check against the names returned by <c>PRAGMA table_info</c>.
    /// </summary>
    private static async Task<bool> ColumnExistsAsync(
        DbConnection connection,
        string table,
        string column,
        CancellationToken cancellationToken)
    {
        await using DbCommand cmd = connection.CreateCommand();
        cmd.CommandText = "PRAGMA table_info(" + table + ");";

        using DbDataReader reader = await cmd.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            // table_info columns: cid, name, type, notnull, dflt_value, pk
            if (string.Equals(reader.GetString(1), column, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Adds a column if its table exists and the column is not already there.  Returns <c>true</c> only
    /// when a column was actually added (so callers can key a one-time backfill off it).  A table that
    /// does not exist yet returns <c>false</c> without error, so callers never have to pre-check.
    /// </summary>
    private async Task<bool> AddColumnAsync(
        DbConnection connection,
        string table,
        string column,
        string definition,
        CancellationToken cancellationToken)
    {
        // Tables are checked before columns. For example, adding Servers.WipeDate returns true on
        // the first run, false on every run after that, and false on any run where Servers is
        // absent.
        if (!await TableExistsAsync(connection, table, cancellationToken).ConfigureAwait(false))
        {
            return false;
        }

        if (await ColumnExistsAsync(connection, table, column, cancellationToken).ConfigureAwait(false))
        {
            return false;
        }

        _logger?.LogInformation("Adding column {Table}.{Column}...", table, column);
        // Table, column and definition are placed into the statement exactly as given, so callers
        // pass the full SQLite type and constraint text, such as "INTEGER NOT NULL DEFAULT 0". The
        // log line comes first, so a failed add still shows which column was attempted.
        await ExecAsync(connection, $"ALTER TABLE {table} ADD COLUMN {column} {definition};", cancellationToken).ConfigureAwait(false);
        return true;
    }

    private static async Task<int> GetUserVersionAsync(DbConnection connection, CancellationToken cancellationToken)
    {
        await using DbCommand cmd = connection.CreateCommand();
        cmd.CommandText = "PRAGMA user_version;";

        object? result = await cmd.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
        return result is null ? 0 : Convert.ToInt32(result);
    }

    /// <summary>
    /// Writes the version stamp.  Deliberately a string-interpolated <c>PRAGMA</c> rather than a bound
    /// parameter: SQLite does not accept parameters in <c>PRAGMA</c> argument position.
    /// </summary>
    private static async Task SetUserVersionAsync(DbConnection connection, int version, CancellationToken cancellationToken)
    {
        // version is an int, so the interpolated text is always a plain integer literal.
        await ExecAsync(connection, $"PRAGMA user_version = {version};", cancellationToken).ConfigureAwait(false);
    }
}
