/*
 * Merges a second SQLite database, attached as "src", into the live database ("main") over a
 * single connection, and can also preview the effect by counting rows. Each table in Specs goes
 * through the same steps in a fixed order: insert rows whose natural key is new, refresh rows
 * whose key already exists, record staged id to local id in a map table, then translate
 * self-references. Foreign keys are rewritten by looking them up in map tables that earlier tables
 * filled, so parents must be merged before their children. Other helpers rebase stored file paths
 * by their prefix, make sure one account stays active, and list foreign key violations.
 */
using Microsoft.Data.Sqlite;

using Microsoft.Extensions.Logging;

namespace PelleZa.Services.Export;

/// <summary>
/// Merges a staged backup database into the live one. Rows that do not exist in the target are
/// added; rows that already exist are refreshed from the backup. Rows that exist only in the
/// target are kept, which is what makes this a merge rather than a replace.
///
/// Surrogate ids are per-database: the backup's id <c>3</c> and this machine's id <c>3</c> are
/// unrelated rows. That is handled by joining rows on their natural keys and translating every
/// foreign key (and the staged database's own self-references) through an id map built during
/// the same transaction.
///
/// Two things are deliberately never transferred - which Steam account is active, and the
/// settings keys this machine keeps to itself (see <see cref="MachineLocalKeys"/>).
/// </summary>
public sealed class DatabaseMerger
{
    /// <summary>
    /// Tables in parent-before-child order. Every parent that may be referenced must appear
    /// earlier, because rows are processed in a single pass.
    /// </summary>
    private static readonly MergeSpec[] Specs =
    [
        // Parents. Accounts are unique on their natural key, so an existing SteamId row keeps its
        // own identity and its local active flag.
        new("SteamAccounts",
            Key: ["SteamId"],
            SurrogateId: "Id",
            MapName: MapSteamAccounts,
            InsertOverrides: new Dictionary<string, string> { ["IsActive"] = "0" },
            NoUpdate: ["IsActive"]),

        new("ServerGroups",
            Key: ["GroupName"],
            SurrogateId: "Id",
            MapName: MapServerGroups),

        new("PlayerNames",
            Key: ["Name"],
            SurrogateId: "Id",
            MapName: MapPlayerNames),

        // No surrogate key, so there is nothing to map.
        new("DiscoveredServers",
            Key: ["Id"]),

        new("Servers",
            Key: ["IpAddress", "GamePort"],
            SurrogateId: "Id",
            MapName: MapServers,
            Fk: new Dictionary<string, string> { ["GroupId"] = MapServerGroups }),

        // Children attach to rows the pass above guarantees exist.
        new("ServerMods",
            Key: ["ServerId", "WorkshopId"],
            SurrogateId: "Id",
            Fk: new Dictionary<string, string> { ["ServerId"] = MapServers }),

        new("ServerRules",
            Key: ["ServerId", "Key"],
            SurrogateId: "Id",
            Fk: new Dictionary<string, string> { ["ServerId"] = MapServers }),

        new("ServerModHashExceptions",
            Key: ["ServerId", "WorkshopId", "ServerReportedHash"],
            SurrogateId: "Id",
            Fk: new Dictionary<string, string> { ["ServerId"] = MapServers }),

        new("SteamAccountProfiles",
            Key: ["SteamAccountId"],
            SurrogateId: "Id",
            Fk: new Dictionary<string, string>
            {
                ["SteamAccountId"] = MapSteamAccounts,
            }),

        new("ServerProfileOverrides",
            Key: ["SteamAccountId", "ServerId"],
            SurrogateId: "Id",
            Fk: new Dictionary<string, string>
            {
                ["SteamAccountId"] = MapSteamAccounts,
                ["ServerId"] = MapServers,
                ["PlayerNameId"] = MapPlayerNames,
                ["ServerGroupId"] = MapServerGroups,
            }),

        new("ServerGroupProfileOverrides",
            Key: ["SteamAccountId", "ServerGroupId"],
            SurrogateId: "Id",
            Fk: new Dictionary<string, string>
            {
                ["SteamAccountId"] = MapSteamAccounts,
                ["ServerGroupId"] = MapServerGroups,
            }),

        new(
            "LocalLaunchProfiles",
            Key: ["Name"],
            SurrogateId: "Id",
            MapName: MapLaunchProfiles,
            Fk: new Dictionary<string, string>
            {
                ["ServerId"] = MapServers,
                ["ServerGroupId"] = MapServerGroups,
            },
            SelfFk: "ParentTemplateId"),

        new("LocalLaunchProfileMods",
            Key: ["LocalLaunchProfileId", "WorkshopId", "LocalModPath"],
            SurrogateId: "Id",
            Fk: new Dictionary<string, string> { ["LocalLaunchProfileId"] = MapLaunchProfiles }),

        // Settings rows can be account-scoped, so the account link must be translated too, and
        // the machine-local keys are filtered out entirely.
        new("Settings",
            Key: ["Key", "SteamAccountId"],
            SurrogateId: "Id",
            Fk: new Dictionary<string, string> { ["SteamAccountId"] = MapSteamAccounts },
            SrcFilter: $"NOT {MachineLocalKeys.SqlPredicate("s.\"Key\"")}"),

        new("Translations",
            Key: ["Culture", "Key"],
            SurrogateId: "Id",
            MapName: MapTranslations),

        new("TranslationContributors",
            Key: ["TranslationId", "Name"],
            SurrogateId: "Id",
            Fk: new Dictionary<string, string> { ["TranslationId"] = MapTranslations }),
    ];

    // (table, column) pairs that hold a machine-bound file path. Rebased rather than cleared:
    // the value is still useful once re-pointed at this machine's root.
    private static readonly (string Table, string Column)[] PathColumns =
    [
        ("SteamAccountProfiles", "DefaultProfilePath"),
        ("ServerProfileOverrides", "ProfilePathOverride"),
        ("ServerGroupProfileOverrides", "ProfilePathOverride"),
        ("LocalLaunchProfiles", "ProfilePathOverride"),
    ];

    // Map tables live in the target database only, for the duration of one merge.
    private const string MapSteamAccounts = "map_steamaccounts";
    /// <summary>
    /// Each map table holds (old, new) pairs: a staged surrogate id and the local id of the row
    /// with the same natural key.
    /// </summary>
    private const string MapServerGroups = "map_servergroups";
    private const string MapPlayerNames = "map_playernames";
    private const string MapServers = "map_servers";
    private const string MapLaunchProfiles = "map_launchprofiles";
    private const string MapTranslations = "map_translations";

    private readonly ILogger<DatabaseMerger> _logger;

    public DatabaseMerger(ILogger<DatabaseMerger> logger)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Counts what a merge would change, without changing anything. New rows are the ones the
    /// natural key does not already claim; the rest are refreshed in place.
    /// </summary>
    public async Task<IReadOnlyList<TableMergeStat>> PreviewAsync(
        string targetDatabasePath,
        string stagedDatabasePath,
        CancellationToken cancellationToken = default)
    {
        // The connection is disposed when the preview ends, so nothing in the attached database
        // outlives this call.
        await using var conn = await OpenAsync(targetDatabasePath, stagedDatabasePath, cancellationToken)
            .ConfigureAwait(false);

        // The merge itself runs and is rolled back, so a child's foreign keys are compared through
        // the ids its parents get, and the counts are the ones MergeAsync then reports.
        await BeginMergeAsync(conn, cancellationToken).ConfigureAwait(false);
        try
        {
            return await MergeTablesAsync(conn, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            await ExecAsync(conn, "ROLLBACK;", CancellationToken.None).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Merges the staged database into the target in one transaction: every table in
    /// <see cref="Specs"/> order, then machine-bound paths re-rooted from
    /// <paramref name="sourceRoot"/> to <paramref name="targetRoot"/> and one account kept active.
    /// A failure, or a foreign key left dangling, rolls the whole merge back.
    /// </summary>
    /// <exception cref="MergeException">The merge failed; the target is unchanged.</exception>
    public async Task<IReadOnlyList<TableMergeStat>> MergeAsync(
        string targetDatabasePath,
        string stagedDatabasePath,
        string sourceRoot,
        string targetRoot,
        CancellationToken cancellationToken = default)
    {
        await using var conn = await OpenAsync(targetDatabasePath, stagedDatabasePath, cancellationToken)
            .ConfigureAwait(false);

        await BeginMergeAsync(conn, cancellationToken).ConfigureAwait(false);
        try
        {
            var stats = await MergeTablesAsync(conn, cancellationToken).ConfigureAwait(false);
            await RebasePathsAsync(conn, sourceRoot, targetRoot, cancellationToken).ConfigureAwait(false);
            await EnsureOneActiveSteamAccountAsync(conn, cancellationToken).ConfigureAwait(false);

            var violations = await ForeignKeyViolationsAsync(conn, cancellationToken).ConfigureAwait(false);
            if (violations.Count > 0)
            {
                throw new MergeException(
                    "The imported data has references that could not be resolved (" + string.Join(", ", violations) +
                    "). Nothing has been imported.");
            }

            await ExecAsync(conn, "COMMIT;", cancellationToken).ConfigureAwait(false);
            _logger.LogInformation("Merged {Tables} tables from {Staged}.", stats.Count, stagedDatabasePath);
            return stats;
        }
        catch (Exception ex)
        {
            await ExecAsync(conn, "ROLLBACK;", CancellationToken.None).ConfigureAwait(false);
            if (ex is SqliteException)
            {
                throw new MergeException("The imported data could not be merged. Nothing has been imported.", ex);
            }

            throw;
        }
    }

    /// <summary>
    /// Opens the merge transaction with one empty map table per <see cref="MergeSpec.MapName"/>.
    /// Foreign keys are checked once at the end (see <see cref="ForeignKeyViolationsAsync"/>).
    /// </summary>
    private static async Task BeginMergeAsync(SqliteConnection conn, CancellationToken cancellationToken)
    {
        await ExecAsync(conn, "PRAGMA foreign_keys=OFF;", cancellationToken).ConfigureAwait(false);
        await ExecAsync(conn, "BEGIN;", cancellationToken).ConfigureAwait(false);
        foreach (var map in Specs.Select(s => s.MapName).OfType<string>())
        {
            await ExecAsync(conn, $"CREATE TEMP TABLE {map} (old INTEGER PRIMARY KEY, new INTEGER);", cancellationToken)
                .ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Counts each table's incoming, new and existing rows, then merges it, in parent-before-child
    /// order.
    /// </summary>
    private async Task<List<TableMergeStat>> MergeTablesAsync(SqliteConnection conn, CancellationToken cancellationToken)
    {
        var stats = new List<TableMergeStat>();
        foreach (var spec in Specs)
        {
            // A table missing from either side has no shared columns and is left out of the stats
            // rather than reported as zero.
            var shared = await SharedColumnsAsync(conn, spec.Table, cancellationToken).ConfigureAwait(false);
            if (shared.Count == 0)
            {
                continue;
            }

            // The filter references alias "s", so every query below must alias the staged table as
            // "s" for it to bind. For Settings it drops the machine-local keys from the counts as
            // well.
            var filter = spec.SrcFilter == null ? "" : " AND " + spec.SrcFilter;

            var incoming = await ScalarAsync(conn,
                $"SELECT COUNT(*) FROM src.\"{spec.Table}\" s WHERE 1=1{filter};",
                cancellationToken).ConfigureAwait(false);

            // Key parts are compared as MergeTableAsync compares them, foreign keys translated
            // through the maps of the tables merged before. IS rather than = makes NULL key parts
            // match each other, so a Settings row with a NULL SteamAccountId counts as existing
            // when the target has the same key with NULL.
            var existing = await ScalarAsync(conn,
                $"SELECT COUNT(*) FROM src.\"{spec.Table}\" s\n" +
                $"WHERE EXISTS (\n   SELECT 1 FROM main.\"{spec.Table}\" m\n" +
                $"   WHERE {string.Join(" AND ", spec.Key.Select(k => $"m.\"{k}\" IS {SrcExpr(spec, k)}"))}\n){filter};",
                cancellationToken).ConfigureAwait(false);

            // New rows are the difference between the two counts; for example, 10 incoming rows of
            // which 7 match on key are reported as 3 new and 7 refreshed.
            stats.Add(new TableMergeStat(spec.Table, incoming, incoming - existing, existing));

            await MergeTableAsync(conn, spec, cancellationToken).ConfigureAwait(false);
        }

        return stats;
    }

    /// <summary>
    /// Runs the four steps for one table. It relies on the map tables of every table named in
    /// spec.Fk having been filled earlier on this same connection.
    /// </summary>
    private async Task MergeTableAsync(SqliteConnection conn, MergeSpec spec, CancellationToken cancellationToken)
    {
        // Only ever merge columns that exist on both sides, so adding or renaming a column in a
        // later version cannot make an otherwise-compatible backup un-importable.
        var shared = await SharedColumnsAsync(conn, spec.Table, cancellationToken).ConfigureAwait(false);
        // An empty set means the table is missing from one side, so there is nothing to insert,
        // refresh or map.
        if (shared.Count == 0)
        {
            _logger.LogWarning("Skipping {Table}: not present in both databases.", spec.Table);
            return;
        }

        // The surrogate key is always regenerated locally - reusing the backup's number would
        // clobber an unrelated row that happens to share it on this machine.
        var insertColumns = shared.Where(c => c != spec.SurrogateId && c != spec.SelfFk).ToList();

        // Appended after an existing condition, so it always starts with AND. It must be applied
        // to every step so that filtered rows are neither inserted, refreshed nor mapped.
        var filter = spec.SrcFilter == null ? "" : " AND " + spec.SrcFilter;
        // Key parts that are foreign keys are compared after translation through their map, so the
        // local row is found by local ids. For example, a staged ServerMods row with ServerId 3 is
        // compared with the local ServerId that map_servers gives for 3. IS keeps NULL key parts
        // equal to each other.
        var keyMatch = string.Join(" AND ",
            spec.Key.Select(k => $"m.\"{k}\" IS {SrcExpr(spec, k)}"));

        // 1) Insert rows the natural key does not already claim.
        await ExecAsync(conn,
            $"INSERT INTO main.\"{spec.Table}\" ({string.Join(", ", insertColumns.Select(c => $"\"{c}\""))})\n" +
            $"SELECT {string.Join(", ", insertColumns.Select(c => InsertExpr(spec, c)))}\n" +
            $"FROM src.\"{spec.Table}\" s\n" +
            $"WHERE NOT EXISTS (\n" +
            $"   SELECT 1 FROM main.\"{spec.Table}\" m WHERE {keyMatch}\n" +
            $")" +
            $"{filter};",
            cancellationToken).ConfigureAwait(false);

        // 2) Refresh rows that already existed. The key columns are excluded from the SET list
        //    (updating them would orphan the map and dependent rows), and so are any columns the
        //    spec marks as preserve-local.
        var updateColumns = insertColumns
            .Where(c => !spec.Key.Contains(c))
            .Where(c => spec.NoUpdate is null || !spec.NoUpdate.Contains(c))
            .ToList();

        // A table whose shared columns are all key, surrogate or preserve-local columns has
        // nothing to refresh, and an UPDATE with an empty SET list would be invalid SQL.
        if (updateColumns.Count > 0)
        {
            // UPDATE ... FROM joins each local row to the staged row with the same natural key and
            // copies the translated values across.
            await ExecAsync(conn,
                $"UPDATE main.\"{spec.Table}\" AS m\n" +
                $"SET {string.Join(", ", updateColumns.Select(c => $"\"{c}\" = {SrcExpr(spec, c)}"))}\n" +
                $"FROM src.\"{spec.Table}\" s\n" +
                $"WHERE {keyMatch}" +
                $"{filter};",
                cancellationToken).ConfigureAwait(false);
        }

        // 3) Record staged id -> local id. Every row the backup knows by name resolves here,
        //    whether it was just inserted or was already present.
        if (spec.MapName != null && spec.SurrogateId != null)
        {
            // This runs after the insert, so the join also finds rows that were just added, and
            // every staged row that passes the filter gets a mapping. OR REPLACE overwrites an
            // earlier pair for the same old id instead of failing.
            await ExecAsync(conn,
                $"INSERT OR REPLACE INTO {spec.MapName} (old, new)\n" +
                $"SELECT s.\"{spec.SurrogateId}\", m.\"{spec.SurrogateId}\"\n" +
                $"FROM src.\"{spec.Table}\" s\n" +
                $"JOIN main.\"{spec.Table}\" m ON {keyMatch}\n" +
                $"WHERE 1=1{filter};",
                cancellationToken).ConfigureAwait(false);
        }

        // 4) Self-references (parent-child) are translated now that every row has a local id.
        if (spec.SelfFk != null && spec.MapName != null && spec.SurrogateId != null)
        {
            // Rows were inserted without the self-reference column, so it is filled here. For
            // example, staged profile 5 with ParentTemplateId 2, where the map has 5 to 12 and 2
            // to 9, sets ParentTemplateId 9 on local row 12. Staged rows with no parent leave the
            // local value unchanged.
            await ExecAsync(conn,
                $"UPDATE main.\"{spec.Table}\" AS m\n" +
                $"SET \"{spec.SelfFk}\" = (SELECT new FROM {spec.MapName} WHERE old = s.\"{spec.SelfFk}\")\n" +
                $"FROM src.\"{spec.Table}\" s\n" +
                $"WHERE m.\"{spec.SurrogateId}\" = (SELECT new FROM {spec.MapName} WHERE old = s.\"{spec.SurrogateId}\")\n" +
                $"  AND s.\"{spec.SelfFk}\" IS NOT NULL" +
                $"{filter};",
                cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>Maps a staged value for one column to the value to use locally.</summary>
    private static string SrcExpr(MergeSpec spec, string column) =>
        spec.Fk != null && spec.Fk.TryGetValue(column, out var map)
            ? $"(SELECT new FROM {map} WHERE old = s.\"{column}\")"
            : $"s.\"{column}\"";

    /// <summary>
    /// Value used when the row is new. Differs from <see cref="SrcExpr"/> only for columns the
    /// spec gives an insert override (e.g. SteamAccounts.IsActive), so an imported account never
    /// arrives active.
    /// </summary>
    private static string InsertExpr(MergeSpec spec, string column) =>
        spec.InsertOverrides != null && spec.InsertOverrides.TryGetValue(column, out var fixedExpr)
            ? fixedExpr
            : SrcExpr(spec, column);

    /// <summary>
    /// Re-points machine-bound paths at this machine's roots. Only values that start with the
    /// source root are touched, so nothing is rewritten unnecessarily.
    /// </summary>
    private async Task RebasePathsAsync(
        SqliteConnection conn, string sourceRoot, string targetRoot, CancellationToken cancellationToken)
    {
        // An empty root or one equal to the target, ignoring case, would make the prefix swap
        // either match everything or change nothing, so the method returns early.
        if (string.IsNullOrWhiteSpace(sourceRoot) || string.Equals(sourceRoot, targetRoot, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        foreach (var (table, column) in PathColumns)
        {
            // The shared-column check doubles as an existence check, so a path column missing on
            // either side is skipped.
            var shared = await SharedColumnsAsync(conn, table, cancellationToken).ConfigureAwait(false);
            if (!shared.Contains(column))
            {
                continue;
            }

            // A prefix swap (no REPLACE()), so only the leading root changes and a repeat merge
            // leaves the rewritten values alone.
            var cmd = conn.CreateCommand();
            try
            {
                // Example: with source root "D:\Games" (8 characters) and target root "C:\Play",
                // the value "D:\Games\p\a" keeps substr from character 9, "\p\a", and becomes
                // "C:\Play\p\a". A second run finds no values starting with "D:\Games" and changes
                // nothing.
                cmd.CommandText =
                    $"UPDATE main.\"{table}\"\n" +
                    $"SET \"{column}\" = $target || substr(\"{column}\", length($source) + 1)\n" +
                    $"WHERE \"{column}\" IS NOT NULL\n" +
                    $"  AND \"{column}\" LIKE $sourcePrefix ESCAPE '^';";
                // The roots are bound as parameters rather than spliced into the SQL, so quotes or
                // other special characters in a path cannot change the statement.
                AddParameter(cmd, "$target", targetRoot);
                AddParameter(cmd, "$source", sourceRoot);
                AddParameter(cmd, "$sourcePrefix",
                    sourceRoot.Replace("^", "^^").Replace("%", "^%").Replace("_", "^_") + "%");

                await cmd.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                await cmd.DisposeAsync().ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Makes sure some account is active. If the merged data left none active, promotes the
    /// account that was active in the backup, falling back to the first account shared with it.
    /// </summary>
    private static async Task EnsureOneActiveSteamAccountAsync(SqliteConnection conn, CancellationToken cancellationToken)
    {
        // Any account still active locally wins, because refreshes never copy IsActive and inserts
        // force it to 0.
        var activeCount = await ScalarAsync(conn,
            "SELECT COUNT(*) FROM main.SteamAccounts WHERE IsActive = 1;",
            cancellationToken).ConfigureAwait(false);

        if (activeCount > 0)
        {
            return;
        }

        // Only accounts present in both databases are candidates. Sorting by the staged IsActive
        // descending puts the account that was active in the backup first; ties fall to the lowest
        // local Id. If no account is shared, the subquery yields NULL and no row is updated.
        await ExecAsync(conn,
            "UPDATE main.SteamAccounts SET IsActive = 1\n" +
            "WHERE Id = (\n" +
            "    SELECT m.Id FROM main.SteamAccounts m\n" +
            "    JOIN src.SteamAccounts s ON s.SteamId = m.SteamId\n" +
            "    ORDER BY s.IsActive DESC, m.Id\n" +
            "    LIMIT 1\n" +
            ");",
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Human readable violations; empty when the merged database is consistent.</summary>
    private static async Task<List<string>> ForeignKeyViolationsAsync(
        SqliteConnection conn, CancellationToken cancellationToken)
    {
        var cmd = conn.CreateCommand();
        try
        {
            cmd.CommandText = "PRAGMA main.foreign_key_check;";

            var violations = new List<string>();
            var reader = await cmd.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                {
                    violations.Add($"{reader.GetString(0)} -> {reader.GetString(2)}");
                }

                // Many orphaned rows of one table produce the same text, such as "ServerMods ->
                // Servers", so duplicates are collapsed to one line per child and parent pair.
                return violations.Distinct().ToList();
            }
            finally
            {
                await reader.DisposeAsync().ConfigureAwait(false);
            }
        }
        finally
        {
            await cmd.DisposeAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// The returned connection belongs to the caller, who must dispose it. Both the merge and the
    /// preview rely on the staged database being reachable under the schema name "src".
    /// </summary>
    private static async Task<SqliteConnection> OpenAsync(
        string targetDatabasePath, string stagedDatabasePath, CancellationToken cancellationToken)
    {
        // Pooling=False: the map tables are temporary per connection, and a pooled connection could
        // be handed back to a later caller with a stale copy still attached.
        var conn = new SqliteConnection($"Data Source={targetDatabasePath};Pooling=False");
        await conn.OpenAsync(cancellationToken).ConfigureAwait(false);

        var cmd = conn.CreateCommand();
        try
        {
            cmd.CommandText = "ATTACH DATABASE $staged AS src;";
            // ATTACH accepts its file name as a bound value, so the staged path is passed as a
            // parameter rather than built into the SQL.
            cmd.Parameters.AddWithValue("$staged", stagedDatabasePath);
            await cmd.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            return conn;
        }
        catch
        {
            await conn.DisposeAsync().ConfigureAwait(false);
            throw;
        }
        finally
        {
            await cmd.DisposeAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Returns the target's set after it has been narrowed in place to the columns the staged table
    /// also has. Matching is ordinal, so names differing only in case are not treated as shared.
    /// </summary>
    private static async Task<HashSet<string>> SharedColumnsAsync(
        SqliteConnection conn, string table, CancellationToken cancellationToken)
    {
        var target = await ColumnsAsync(conn, "main", table, cancellationToken).ConfigureAwait(false);
        var staged = await ColumnsAsync(conn, "src", table, cancellationToken).ConfigureAwait(false);
        target.IntersectWith(staged);
        return target;
    }

    /// <summary>
    /// Column 1 of table_info is the column name. A table that does not exist yields no rows and so
    /// an empty set, which is how callers detect a missing table.
    /// </summary>
    private static async Task<HashSet<string>> ColumnsAsync(
        SqliteConnection conn, string schema, string table, CancellationToken cancellationToken)
    {
        var cmd = conn.CreateCommand();
        try
        {
            // PRAGMA table_info takes an identifier, not a parameter, so the schema- and
            // table-qualified form is unavoidable. Both values are internal constants.
            cmd.CommandText = $"PRAGMA {schema}.table_info(\"{table}\");";

            var columns = new HashSet<string>(StringComparer.Ordinal);
            var reader = await cmd.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                {
                    columns.Add(reader.GetString(1));
                }

                return columns;
            }
            finally
            {
                await reader.DisposeAsync().ConfigureAwait(false);
            }
        }
        finally
        {
            await cmd.DisposeAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Named parameters created this way are what let RebasePathsAsync reuse one value, such as
    /// $source, in several places in its SQL.
    /// </summary>
    private static void AddParameter(SqliteCommand cmd, string name, object value)
    {
        var param = cmd.CreateParameter();
        param.ParameterName = name;
        param.Value = value;
        cmd.Parameters.Add(param);
    }

    private static async Task ExecAsync(SqliteConnection conn, string sql, CancellationToken cancellationToken)
    {
        var cmd = conn.CreateCommand();
        try
        {
            cmd.CommandText = sql;
            await cmd.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            await cmd.DisposeAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// COUNT(*) comes back as a 64-bit integer and is narrowed with Convert.ToInt32. A null or
    /// DBNull result, such as from a query with no row, is read as 0.
    /// </summary>
    private static async Task<int> ScalarAsync(SqliteConnection conn, string sql, CancellationToken cancellationToken)
    {
        var cmd = conn.CreateCommand();
        try
        {
            cmd.CommandText = sql;
            var result = await cmd.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
            return result is null or DBNull ? 0 : Convert.ToInt32(result);
        }
        finally
        {
            await cmd.DisposeAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// One table to merge, and how to do it.
    /// </summary>
    private sealed record MergeSpec(
        string Table,
        string[] Key,
        string? SurrogateId = null,
        string? MapName = null,
        // Staged column -> name of the map table holding its staged->local id.
        IReadOnlyDictionary<string, string>? Fk = null,
        // Staged column that points back at the same table.
        string? SelfFk = null,
        // Extra WHERE applied to the staged table.
        string? SrcFilter = null,
        // SQL expression used instead of the staged value when a row is inserted.
        IReadOnlyDictionary<string, string>? InsertOverrides = null,
        // Columns never overwritten when an existing row is refreshed.
        string[]? NoUpdate = null);
}
