/*
 * Builds a portable archive by staging everything in a fresh temp directory. The live database is
 * snapshotted with VACUUM INTO, then the copy has its cache tables and machine-local settings
 * deleted and is compacted. Channel settings, themes, translations and filtered profiles are
 * copied beside it. A manifest is written last, carrying the schema version, row counts, source
 * details and SHA-256 hashes of the database and channels file. The directory is then zipped, and
 * the temp directory is removed whether or not a step failed. The snapshot must be sanitised
 * before the manifest is finished, because the schema version and counts are read from the cleaned
 * copy.
 */
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;

namespace PelleZa.Services.Export;

/// <summary>
/// Produces a portable <c>.welvaren</c> archive: a consistent database snapshot
/// plus the settings, servers, groups and profiles without machine-local state.
/// Steam credentials are exported so the bundle works immediately, but
/// <see cref="ExportManifest.ContainsCredentials"/> advises users to keep the
/// file private.
/// </summary>
public sealed class EnvironmentExportService
{
    /// <summary>
    /// Written into every manifest so an importer can tell which archive layout it is reading.
    /// </summary>
    public const int FormatVersion = 1;

    private readonly WelvarenPaths _paths;
    private readonly ILogger<EnvironmentExportService> _logger;

    // Cached data that is always rebuilt locally — exporting it would push
    // stale installation paths onto the importing machine.
    private static readonly string[] LocalCacheTables = ["InstalledMods", "ModBackups"];

    /// <summary>
    /// Both dependencies are required, so a null one fails at construction rather than partway
    /// through an export.
    /// </summary>
    public EnvironmentExportService(WelvarenPaths paths, ILogger<EnvironmentExportService> logger)
    {
        _paths = paths ?? throw new ArgumentNullException(nameof(paths));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Progress rises through 5, 20, 30, 45, 70, 80 and 100. Cancellation is observed during the
    /// database commands, directory copies and hashing, but not once compression has started.
    /// </summary>
    public async Task<ExportResult> ExportAsync(
        string destinationZipPath,
        IProgress<ExportProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // Checked before any temp directory exists, so a bad argument leaves nothing behind.
        ArgumentException.ThrowIfNullOrWhiteSpace(destinationZipPath);

        if (!File.Exists(_paths.DatabasePath))
            throw new FileNotFoundException("Welvaren database not found.", _paths.DatabasePath);

        // A new GUID per call keeps concurrent exports from sharing a staging directory; the N
        // format gives 32 hex digits without hyphens.
        var workDir = Path.Combine(Path.GetTempPath(), $"welvaren-export-{Guid.NewGuid():N}");
        Directory.CreateDirectory(workDir);

        try
        {
            progress?.Report(new("Copying database", 5));
            var stagedDb = Path.Combine(workDir, "welvaren.db");
            // The snapshot goes into staging, so sanitising below never touches the live database.
            await CopyDatabaseAsync(stagedDb, cancellationToken).ConfigureAwait(false);

            progress?.Report(new("Removing machine-specific data", 20));
            // The manifest starts here with only the schema version and row counts of the cleaned
            // copy; the remaining fields are filled in below.
            var manifest = await SanitiseAsync(stagedDb, cancellationToken).ConfigureAwait(false);

            progress?.Report(new("Collecting settings and themes", 30));
            // A missing channels file is skipped silently, which is why its hash is only recorded
            // when the staged copy exists.
            CopyIfExists(_paths.ChannelsFile, Path.Combine(workDir, "channels.json"));
            CopyDirectory(_paths.ThemesDirectory, Path.Combine(workDir, "themes"),
                _ => true, cancellationToken);
            CopyDirectory(_paths.TranslationsDirectory, Path.Combine(workDir, "translations"),
                _ => true, cancellationToken);

            progress?.Report(new("Collecting DayZ profiles", 45));
            // Unlike themes and translations, profile files pass through
            // ProfileFileFilter.ShouldExport, which receives each path relative to the profiles
            // directory.
            CopyDirectory(_paths.ProfilesDirectory, Path.Combine(workDir, "profiles"),
                ProfileFileFilter.ShouldExport, cancellationToken);

            progress?.Report(new("Writing manifest", 70));
            manifest.FormatVersion = FormatVersion;
            manifest.AppVersion = GetAppVersion();
            manifest.CreatedUtc = DateTime.UtcNow;
            manifest.SourceMachine = Environment.MachineName;
            manifest.SourceAppDataRoot = _paths.Root;
            // Set unconditionally because sanitising leaves account rows in the database.
            manifest.ContainsCredentials = true;

            // Hashes are taken from the staged, sanitised files, so they match what goes into the
            // archive; themes, translations and profiles get no hash.
            manifest.Sha256["welvaren.db"] =
                await ComputeSha256Async(stagedDb, cancellationToken).ConfigureAwait(false);
            var stagedChannels = Path.Combine(workDir, "channels.json");
            if (File.Exists(stagedChannels))
                manifest.Sha256["channels.json"] =
                    await ComputeSha256Async(stagedChannels, cancellationToken).ConfigureAwait(false);

            await File.WriteAllTextAsync(
                    Path.Combine(workDir, "manifest.json"),
                    JsonSerializer.Serialize(manifest, new JsonSerializerOptions { WriteIndented = true }),
                    cancellationToken)
                .ConfigureAwait(false);

            progress?.Report(new("Compressing", 80));
            // ZipFile.CreateFromDirectory throws if the target file exists, so an older archive at
            // the same path is deleted first.
            if (File.Exists(destinationZipPath))
                File.Delete(destinationZipPath);

            // GetDirectoryName returns an empty string for a bare file name, meaning the current
            // directory, so there is nothing to create.
            var destDir = Path.GetDirectoryName(destinationZipPath);
            if (!string.IsNullOrEmpty(destDir))
                Directory.CreateDirectory(destDir);

            // With includeBaseDirectory false, welvaren.db, manifest.json and the folders sit at
            // the archive root, matching the plain file names used as hash keys.
            ZipFile.CreateFromDirectory(workDir, destinationZipPath, CompressionLevel.Fastest, includeBaseDirectory: false);

            progress?.Report(new("Done", 100));

            var size = new FileInfo(destinationZipPath).Length;
            _logger.LogInformation(
                "Exported environment to {Path} ({Size:N0} bytes, schema v{Schema}).",
                destinationZipPath, size, manifest.SchemaVersion);
            return new ExportResult(destinationZipPath, size, manifest);
        }
        finally
        {
            // Runs on success, failure and cancellation; a failed delete is only logged, so
            // cleanup never replaces the original exception.
            TryDeleteDirectory(workDir);
        }
    }

    /// <summary>
    /// Takes a transactionally consistent snapshot of the (possibly WAL-backed)
    /// database without blocking the running app.
    /// </summary>
    private async Task CopyDatabaseAsync(string destination, CancellationToken cancellationToken)
    {
        // With pooling off, disposing the connection releases the file instead of keeping it open
        // in a pool.
        await using var source = new SqliteConnection($"Data Source={_paths.DatabasePath};Pooling=False");
        await source.OpenAsync(cancellationToken).ConfigureAwait(false);

        await using var cmd = source.CreateCommand();
        // VACUUM INTO writes a complete, compacted copy from one read transaction, including pages
        // still in the WAL. SQLite rejects a non-empty existing target, and the fresh staging
        // directory ensures there is none.
        cmd.CommandText = "VACUUM INTO $target;";
        // The path is bound as a parameter, so quotes or spaces in the temp path need no escaping.
        cmd.Parameters.AddWithValue("$target", destination);
        await cmd.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Removes machine-local state from the staged snapshot and compacts it.
    /// </summary>
    private async Task<ExportManifest> SanitiseAsync(string databasePath, CancellationToken cancellationToken)
    {
        await using var conn = new SqliteConnection($"Data Source={databasePath};Pooling=False");
        await conn.OpenAsync(cancellationToken).ConfigureAwait(false);

        // With foreign keys off, deleting cache or settings rows neither fails on nor cascades
        // through references from other tables.
        await ExecAsync(conn, "PRAGMA foreign_keys=OFF;", cancellationToken).ConfigureAwait(false);

        // Each listed table must exist; a SqliteException here aborts the whole export, unlike in
        // CountRowsAsync.
        foreach (var table in LocalCacheTables)
            await ExecAsync(conn, $"DELETE FROM {table};", cancellationToken).ConfigureAwait(false);

        // MachineLocalKeys.SqlPredicate builds the WHERE condition over the Key column that
        // selects which settings to drop.
        await ExecAsync(conn,
                $"DELETE FROM Settings WHERE {MachineLocalKeys.SqlPredicate("Key")};",
                cancellationToken)
            .ConfigureAwait(false);

        // Counts are taken after the deletes, so they describe the exported contents; user_version
        // reads 0 if it was never set.
        var manifest = new ExportManifest
        {
            SchemaVersion = await ScalarIntAsync(conn, "PRAGMA user_version;", cancellationToken).ConfigureAwait(false),
            Contents = await CountRowsAsync(conn, cancellationToken).ConfigureAwait(false),
        };

        // Rebuilding the file reclaims the pages freed by the deletes, shrinking the file before
        // it is hashed and zipped and leaving no deleted rows behind in free pages.
        await ExecAsync(conn, "VACUUM;", cancellationToken).ConfigureAwait(false);
        return manifest;
    }

    /// <summary>
    /// Only tables that exist appear in the result; a missing one is left out of the dictionary
    /// rather than recorded as zero.
    /// </summary>
    private static async Task<Dictionary<string, int>> CountRowsAsync(
        SqliteConnection conn, CancellationToken cancellationToken)
    {
        string[] tables =
        [
            "Servers", "ServerGroups", "Settings", "SteamAccounts",
            "LocalLaunchProfiles", "DiscoveredServers", "Translations", "PlayerNames"
        ];

        var counts = new Dictionary<string, int>();
        foreach (var table in tables)
        {
            try
            {
                // Any SqliteException for a table, not only one for a missing table, drops that
                // table from the result.
                counts[table] = await ScalarIntAsync(conn, $"SELECT COUNT(*) FROM {table};", cancellationToken).ConfigureAwait(false);
            }
            catch (SqliteException)
            {
                // Table may not exist on older schemas — not an error.
            }
        }
        return counts;
    }

    /// <summary>
    /// Mirrors the source tree under destination with the same relative paths, and copies nothing
    /// if source is missing. Files rejected by shouldCopy are skipped, and folders that hold only
    /// rejected files are never created.
    /// </summary>
    private static void CopyDirectory(string source, string destination, Func<string, bool> shouldCopy, CancellationToken cancellationToken)
    {
        if (!Directory.Exists(source)) return;

        foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
        {
            cancellationToken.ThrowIfCancellationRequested();
            var relative = Path.GetRelativePath(source, file);
            if (!shouldCopy(relative)) continue;

            var target = Path.Combine(destination, relative);
            // Nested folders are created on demand; the target always has a parent because it lies
            // under destination.
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target, overwrite: true);
        }
    }

    private static void CopyIfExists(string source, string destination)
    {
        if (File.Exists(source))
            File.Copy(source, destination, overwrite: true);
    }

    /// <summary>
    /// Returns 64 lowercase hex characters: the 32-byte digest rendered by ToHexString, then
    /// lowered.
    /// </summary>
    private static async Task<string> ComputeSha256Async(string path, CancellationToken cancellationToken)
    {
        await using var stream = File.OpenRead(path);
        var hash = await SHA256.HashDataAsync(stream, cancellationToken).ConfigureAwait(false);
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    /// <summary>
    /// Falls back to "unknown" when the assembly carries no version.
    /// </summary>
    private static string GetAppVersion() =>
        Assembly.GetAssembly(typeof(EnvironmentExportService))?.GetName().Version?.ToString() ?? "unknown";

    private static async Task ExecAsync(SqliteConnection conn, string sql, CancellationToken cancellationToken)
    {
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        await cmd.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    private static async Task<int> ScalarIntAsync(SqliteConnection conn, string sql, CancellationToken cancellationToken)
    {
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        var result = await cmd.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
        // A NULL or empty result maps to 0. SQLite returns integers as long, and Convert.ToInt32
        // narrows them, throwing for values outside int range.
        return result is null or DBNull ? 0 : Convert.ToInt32(result);
    }

    private void TryDeleteDirectory(string path)
    {
        try
        {
            if (Directory.Exists(path)) Directory.Delete(path, recursive: true);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to clean up export temp directory {Path}", path);
        }
    }
}
