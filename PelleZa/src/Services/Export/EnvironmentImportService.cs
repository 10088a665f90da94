/*
 * Turns an exported zip bundle into changes on this machine in two calls that must run in order.
 * PrepareAsync extracts into a fresh temp directory, checks the manifest, file hashes, version
 * limits and SQLite integrity, upgrades the staged database and asks DatabaseMerger for a preview,
 * returning an ImportPlan that owns the staging path. ApplyAsync takes that plan, copies the live
 * database to a timestamped backup, merges the staged rows in, and copies themes, translations,
 * profiles and channels.json over the live folders. Both stages report coarse percentages through
 * the optional progress sink, and a failure during preparation deletes the staging directory
 * before rethrowing.
 */
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using PelleZa.Data;

namespace PelleZa.Services.Export;

/// <summary>
/// Imports an environment bundle onto this machine. This is the riskiest
/// operation the client performs (it rewrites the user's database), so it is
/// deliberately split into a non-destructive <see cref="PrepareAsync">preview
/// stage</see> and an <see cref="ApplyAsync">explicit apply stage</see>
/// that snapshots the live database first.
/// </summary>
/// <remarks>
/// Pipeline (preparation happens against a staged copy, never the live files):
/// <list type="number">
/// <item>Extract the bundle to a staging directory.</item>
/// <item>Validate its checksums and format version.</item>
/// <item>Upgrade the staged database through <see cref="SchemaUpgrader"/>, so old
/// exports become importable and the merge can rely on the current column set.</item>
/// <item>Report what would change (per-table counts).</item>
/// <item>On apply: snapshot the live database, merge, then copy the file payloads.</item>
/// </list>
/// </remarks>
public sealed class EnvironmentImportService
{
    /// <summary>
    /// Locates the live database and payload folders; the staged database is always addressed by a
    /// path under the staging directory instead.
    /// </summary>
    private readonly WelvarenPaths _paths;
    private readonly SchemaUpgrader _schemaUpgrader;
    private readonly DatabaseMerger _merger;
    private readonly ILogger<EnvironmentImportService> _logger;

    /// <summary>
    /// All four dependencies are required, so a null one fails here at construction rather than
    /// partway through an import.
    /// </summary>
    public EnvironmentImportService(
        WelvarenPaths paths,
        SchemaUpgrader schemaUpgrader,
        DatabaseMerger merger,
        ILogger<EnvironmentImportService> logger)
    {
        _paths = paths ?? throw new ArgumentNullException(nameof(paths));
        _schemaUpgrader = schemaUpgrader ?? throw new ArgumentNullException(nameof(schemaUpgrader));
        _merger = merger ?? throw new ArgumentNullException(nameof(merger));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Extracts and validates <paramref name="zipPath"/> and reports what applying
    /// it would do.
    /// </summary>
    /// <exception cref="ImportValidationException">
    /// The bundle is not an environment export, is corrupt, or was produced by an
    /// incompatible (newer) version of the client.
    /// </exception>
    public async Task<ImportPlan> PrepareAsync(
        string zipPath,
        IProgress<ImportProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // Null or blank paths throw ArgumentException, while a missing file becomes
        // ImportValidationException, the same type as every other bundle rejection below.
        ArgumentException.ThrowIfNullOrWhiteSpace(zipPath);
        if (!File.Exists(zipPath))
        {
            throw new ImportValidationException($"File not found: {zipPath}");
        }

        // A per-import directory keeps concurrent/abandoned imports from colliding.
        var staging = Path.Combine(
            Path.GetTempPath(),
            $"welvaren-import-{Guid.NewGuid():N}");
        // Created before the try block, so if creation itself fails there is nothing to clean up.
        Directory.CreateDirectory(staging);

        try
        {
            progress?.Report(new ImportProgress("Extracting", 10));
            // The staging directory is new and empty, so extraction never collides with existing
            // files.
            ZipFile.ExtractToDirectory(zipPath, staging);

            progress?.Report(new ImportProgress("Validating", 30));
            // The expected hashes come from the manifest, so it must be parsed before
            // VerifyChecksumsAsync; a manifest listing no files passes that step without hashing
            // anything.
            var manifest = await ReadManifestAsync(staging, cancellationToken).ConfigureAwait(false);
            await VerifyChecksumsAsync(staging, manifest, cancellationToken).ConfigureAwait(false);
            CheckCompatibility(manifest);

            // The database is required even if the manifest's hash list does not mention it.
            var stagedDb = Path.Combine(staging, "welvaren.db");
            if (!File.Exists(stagedDb))
            {
                throw new ImportValidationException("Bundle does not contain a database.");
            }

            // Runs before migration so the upgrader never touches a damaged file.
            await VerifyIntegrityAsync(stagedDb, cancellationToken).ConfigureAwait(false);

            progress?.Report(new ImportProgress("Migrating", 50));
            // True only when the upgrader actually changed the schema; the flag travels in the
            // plan.
            var upgraded = await MigrateStagedAsync(stagedDb, cancellationToken).ConfigureAwait(false);

            progress?.Report(new ImportProgress("Comparing", 80));
            // Compares the live database with the upgraded staged copy to produce the per-table
            // counts carried in the plan.
            var stats = await _merger
                .PreviewAsync(_paths.DatabasePath, stagedDb, cancellationToken)
                .ConfigureAwait(false);

            progress?.Report(new ImportProgress("Ready", 100));
            // On success the staging directory is kept, because ApplyAsync reads the database and
            // payloads from it.
            return new ImportPlan(staging, manifest, stats, upgraded);
        }
        catch
        {
            // Runs for every exception, cancellation included; the bare throw afterwards rethrows
            // the original exception with its stack trace.
            try
            {
                Directory.Delete(staging, recursive: true);
            }
            catch
            {
                // Best effort: a leftover temp directory is harmless.
            }

            throw;
        }
    }

    /// <summary>
    /// Applies a plan produced by <see cref="PrepareAsync"/>: snapshots the live
    /// database, merges the staged one in, and copies the file payloads across.
    /// </summary>
    public async Task<ImportResult> ApplyAsync(
        ImportPlan plan,
        IProgress<ImportProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(plan);

        progress?.Report(new ImportProgress("Backing up", 10));
        // The snapshot is taken before MergeAsync writes anything, so the pre-import state exists
        // on disk even if the merge or the file copy fails later.
        var backup = await BackupLiveDatabaseAsync(cancellationToken).ConfigureAwait(false);

        progress?.Report(new ImportProgress("Merging", 30));
        // Passes both the source's data root from the manifest and this machine's root, which is
        // what SourceAppDataRoot describes as the basis for re-rooting machine-coupled values.
        var stats = await _merger.MergeAsync(
            _paths.DatabasePath,
            plan.DatabasePath,
            plan.Manifest.SourceAppDataRoot,
            _paths.Root,
            cancellationToken).ConfigureAwait(false);

        progress?.Report(new ImportProgress("Copying files", 70));
        // Files are copied only after the database merge has finished; an exception here leaves
        // the merged database and the backup in place.
        var copied = CopyPayloads(plan, cancellationToken);

        progress?.Report(new ImportProgress("Done", 100));
        _logger.LogInformation(
            "Imported environment from {Machine} (backup at {Backup}, {Files} files copied).",
            plan.Manifest.SourceMachine, backup, copied);

        return new ImportResult(stats, backup, copied);
    }

    // ------------------------------------------------------------------
    // Validation
    // ------------------------------------------------------------------
    private static async Task<ExportManifest> ReadManifestAsync(string staging, CancellationToken cancellationToken)
    {
        // A missing manifest is the signal that the zip is not an export at all.
        var path = Path.Combine(staging, "manifest.json");
        if (!File.Exists(path))
        {
            throw new ImportValidationException("Not a Welvaren export: manifest.json is missing.");
        }

        try
        {
            var json = await File.ReadAllTextAsync(path, cancellationToken).ConfigureAwait(false);
            // A JSON literal null deserializes to null and is reported as an empty manifest;
            // unknown properties are ignored and absent ones keep their defaults, so a missing
            // formatVersion reads as 0.
            return JsonSerializer.Deserialize<ExportManifest>(json)
                   ?? throw new ImportValidationException("Export manifest is empty.");
        }
        catch (JsonException ex)
        {
            // Only JSON syntax errors are translated; I/O errors propagate unchanged, though
            // PrepareAsync still cleans up.
            throw new ImportValidationException("Export manifest is not valid JSON.", ex);
        }
    }

    private static async Task VerifyChecksumsAsync(string staging, ExportManifest manifest, CancellationToken cancellationToken)
    {
        // Each key is a path inside the bundle, resolved against the staging directory.
        foreach (var (name, expected) in manifest.Sha256)
        {
            var path = Path.Combine(staging, name);
            if (!File.Exists(path))
            {
                throw new ImportValidationException($"Bundle is incomplete: {name} is missing.");
            }

            await using var stream = File.OpenRead(path);
            // Convert.ToHexString produces uppercase hex, so a lowercase hash in the manifest
            // still matches because the comparison ignores case.
            var actual = Convert.ToHexString(await SHA256.HashDataAsync(stream, cancellationToken).ConfigureAwait(false));
            // The first missing or mismatching entry stops validation; later entries are not
            // checked.
            if (!string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase))
            {
                throw new ImportValidationException($"Bundle is corrupt: {name} does not match its checksum.");
            }
        }
    }

    private static void CheckCompatibility(ExportManifest manifest)
    {
        // Only bundle formats newer than 1 are rejected; older values pass.
        if (manifest.FormatVersion > 1)
        {
            throw new ImportValidationException(
                $"This export was made by a newer version of Welvaren (bundle format v{manifest.FormatVersion}, " +
                $"this build understands v{1}). Update Welvaren and try again.");
        }

        // 15 is the highest schema this build accepts: a bundle at 16 is refused, while one at 12
        // passes and is upgraded by MigrateStagedAsync.
        if (manifest.SchemaVersion > 15)
        {
            throw new ImportValidationException(
                $"This export was made by a newer version of Welvaren (database schema v{manifest.SchemaVersion}, " +
                $"this build supports v{15}). Update Welvaren and try again.");
        }
    }

    /// <summary>
    /// Runs <c>integrity_check</c> on the staged database so a corrupt or
    /// truncated file is rejected before anything is imported.
    /// </summary>
    private static async Task VerifyIntegrityAsync(string databasePath, CancellationToken cancellationToken)
    {
        // Pooling=False makes disposal close the file handle, so the staged file can be deleted or
        // reopened right after.
        await using var conn = new SqliteConnection($"Data Source={databasePath};Pooling=False");
        await conn.OpenAsync(cancellationToken).ConfigureAwait(false);

        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "PRAGMA integrity_check;";

        // integrity_check returns a single row "ok" when the file is sound; otherwise
        // ExecuteScalar yields only the first problem row, which becomes the error text, and a
        // null result gives an empty one.
        var result = (await cmd.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false))?.ToString();
        if (!string.Equals(result, "ok", StringComparison.OrdinalIgnoreCase))
        {
            throw new ImportValidationException($"The database in this bundle is corrupt: {result}");
        }
    }

    // ------------------------------------------------------------------
    // Migration
    // ------------------------------------------------------------------
    /// <summary>
    /// Upgrades the staged database in place. Returns whether it actually changed.
    /// </summary>
    private async Task<bool> MigrateStagedAsync(string databasePath, CancellationToken cancellationToken)
    {
        await using var conn = new SqliteConnection($"Data Source={databasePath};Pooling=False");
        await conn.OpenAsync(cancellationToken).ConfigureAwait(false);

        try
        {
            // Staged copies only - the live database is never opened here.
            var result = await _schemaUpgrader.UpgradeAsync(conn, true, cancellationToken).ConfigureAwait(false);
            // Skipped is true when no upgrade was run, so the return value is its inverse.
            if (!result.Skipped)
            {
                _logger.LogInformation(
                    "Migrated imported database from schema v{From} to v{To}.",
                    result.FromVersion, result.ToVersion);
            }

            return !result.Skipped;
        }
        catch (SchemaUpgradeException ex)
        {
            // Upgrade failures become ImportValidationException so they are reported like any
            // other rejected bundle and trigger staging cleanup; other exception types propagate
            // unchanged.
            throw new ImportValidationException(
                "This export could not be migrated to the current version. Nothing has been imported.", ex);
        }
    }

    // ------------------------------------------------------------------
    // Apply
    // ------------------------------------------------------------------
    private async Task<string> BackupLiveDatabaseAsync(CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(_paths.BackupsDirectory);
        // The name carries local date and time to the second in the form
        // pre-import-yyyyMMdd-HHmmss.db.
        var backup = Path.Combine(_paths.BackupsDirectory, $"pre-import-{DateTime.Now:yyyyMMdd-HHmmss}.db");

        await using var conn = new SqliteConnection($"Data Source={_paths.DatabasePath};Pooling=False");
        await conn.OpenAsync(cancellationToken).ConfigureAwait(false);

        await using var cmd = conn.CreateCommand();
        // VACUUM INTO has SQLite write a consistent copy of the open database, with the target
        // path bound as a parameter rather than spliced into the SQL.
        cmd.CommandText = "VACUUM INTO $target;";
        cmd.Parameters.AddWithValue("$target", backup);
        await cmd.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);

        _logger.LogInformation("Backed up database to {Path} before import.", backup);
        return backup;
    }

    /// <summary>
    /// Existing destination files are overwritten, while files present only on this machine are
    /// left in place; absent source folders or a missing channels.json contribute 0 to the count.
    /// </summary>
    private int CopyPayloads(ImportPlan plan, CancellationToken cancellationToken)
    {
        var files = 0;

        files += CopyTree(Path.Combine(plan.StagingDirectory, "themes"), _paths.ThemesDirectory, cancellationToken);
        files += CopyTree(Path.Combine(plan.StagingDirectory, "translations"), _paths.TranslationsDirectory, cancellationToken);
        files += CopyTree(Path.Combine(plan.StagingDirectory, "profiles"), _paths.ProfilesDirectory, cancellationToken);

        var channels = Path.Combine(plan.StagingDirectory, "channels.json");
        if (File.Exists(channels))
        {
            File.Copy(channels, _paths.ChannelsFile, overwrite: true);
            files++;
        }

        return files;
    }

    /// <summary>
    /// Walks every file under source recursively, returning 0 when the source folder does not
    /// exist.
    /// </summary>
    private static int CopyTree(string source, string destination, CancellationToken cancellationToken)
    {
        if (!Directory.Exists(source))
        {
            return 0;
        }

        var count = 0;
        foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Keeps the relative layout: themes/dark/app.xaml in staging lands at
            // ThemesDirectory/dark/app.xaml, with intermediate folders created first. Cancellation
            // is checked per file, so files copied before it remain.
            var target = Path.Combine(destination, Path.GetRelativePath(source, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target, overwrite: true);
            count++;
        }

        return count;
    }
}
