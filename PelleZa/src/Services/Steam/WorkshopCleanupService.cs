/*
 * Keeps a per-account copy of Steam workshop subscriptions and uses it to find and remove workshop
 * folders that no account subscribes to. AnalyseAsync drives the flow: it stores the signed-in
 * account's current list, loads every stored account and list, scans the content directories
 * inferred from installed-mod paths, and adds Steam's own manifest as an extra pseudo-account
 * before handing everything to WorkshopOrphanAnalyzer. DeleteOrphansAsync takes that report and
 * proceeds only when it says every account's list is on file. It deletes each folder and then its
 * InstalledMods rows. Apart from the injected services, all state lives in the database, so each
 * call reads fresh from the database, Steam and disk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using PelleZa.Database;
using PelleZa.Data;
using PelleZa.Data.Entities;
using Microsoft.EntityFrameworkCore;

namespace PelleZa.Services.Steam;

/// <summary>
/// Finds the workshop folders for <em>every</em> Steam account that has ever
/// signed in on this machine, reads the subscription list Welvaren remembers for
/// each one, and deletes folders belonging to nobody.
/// </summary>
/// <remarks>
/// ## Think of it like a shared shopping list
/// <para>
/// Imagine a family pinning shopping lists on the fridge. One child's list is
/// "mods I want" — but anything <em>another</em> child wants is not theirs, so
/// they cannot throw it out. Workshop folders are exactly this: each Steam
/// account has its own list, and only when <em>every</em> list has crossed an
/// item off can that item go.
/// </para>
/// <para>
/// Steam itself only knows one signed-in account at a time. When the user swaps
/// accounts, Steam no longer reports the previous account's list. That is why we
/// keep our own copy, because without it we could not spare a mod merely because
/// the account we happen to be signed into today does not subscribe to it.
/// </para>
/// </remarks>
public sealed class WorkshopCleanupService
{
    /// <summary>
    /// Used as a textual suffix test in EnumerateWorkshopFoldersAsync. A parent directory counts as
    /// a content directory only when its path ends with this id's decimal digits under an ordinal
    /// comparison.
    /// </summary>
    private const int DayZAppId = 221100;

    /// <summary>
    /// Account id for mods the Steam client itself installed, as opposed to any
    /// signed-in account's <c>SteamAccounts</c> rows.
    /// </summary>
    /// <remarks>
    /// A genuine account id is never negative, so this value cannot collide with one.
    /// It is named so the number carries its meaning at every use.
    /// </remarks>
    private const int SteamManifestPseudoAccountId = -1;

    /// <summary>
    /// These four dependencies are set once in the constructor and never reassigned, and the class
    /// keeps no other fields.
    /// </summary>
    private readonly IDatabaseContextRunner _database;
    private readonly CustomSteamworksService _steam;
    private readonly SteamWorkshopManifest _manifest;
    private readonly ILogger<WorkshopCleanupService> _logger;

    /// <summary>
    /// Initialises the cleanup service.
    /// </summary>
    /// <param name="database">
    /// Database runner used to record subscriptions and to remove orphaned mod
    /// rows once their folders are gone.
    /// </param>
    /// <param name="steam">
    /// Steamworks bridge, used to read which account is signed in and what that
    /// account subscribes to.
    /// </param>
    /// <param name="manifest">
    /// Reader for Steam's own <c>appworkshop_221100.acf</c> inside each
    /// <c>workshop/content/221100</c> parent.
    /// </param>
    /// <param name="logger">Logger for analysis and cleanup activity.</param>
    public WorkshopCleanupService(
        IDatabaseContextRunner database,
        CustomSteamworksService steam,
        SteamWorkshopManifest manifest,
        ILogger<WorkshopCleanupService> logger)
    {
        // Null guards make a missing dependency fail when the service is constructed rather than
        // partway through an analysis or deletion.
        _database = database ?? throw new ArgumentNullException(nameof(database));
        _steam = steam ?? throw new ArgumentNullException(nameof(steam));
        _manifest = manifest ?? throw new ArgumentNullException(nameof(manifest));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>Unions the ids Steam's own manifest lists across every <c>content\221100</c> in use.</summary>
    /// <param name="folders">Folders already enumerated; only their parents' manifests are read.</param>
    /// <returns>Every id Steam reports as subscribed.</returns>
    private HashSet<ulong> ReadManifestSubscriptions(IReadOnlyList<OrphanedMod> folders)
    {
        // A library on a second drive has its own content\ root and therefore its own manifest, and a
        // mod subscribed by someone on that library is on disk just the same. Reading only the primary
        // one would leave those folders looking unknown and risk deleting something Steam still wants.
        var roots = folders
            .Select(f => Path.GetDirectoryName(f.Path))
            .Where(d => !string.IsNullOrEmpty(d))
            .Distinct(StringComparer.OrdinalIgnoreCase);

        // This is the union across every manifest read. For example, if one content directory's
        // manifest lists {1, 2} and another lists {2, 3}, the result is {1, 2, 3}. A directory
        // whose manifest reader returns null adds nothing.
        var ids = new HashSet<ulong>();
        // The roots are the parents of already-enumerated folders, so a content directory with no
        // numeric subfolders is never visited. The query is lazy and first runs here.
        foreach (string root in roots!)
        {
            WorkshopManifest? manifest = _manifest.ReadForContentDirectory(root!);
            if (manifest is not null)
                ids.UnionWith(manifest.Subscribed);
        }

        _logger.LogInformation(
            "Steam's own manifest still lists {Count} subscribed workshop items; these will not be touched.",
            ids.Count);

        // An empty set tells AnalyseAsync to leave the pseudo-account out of the subscription map
        // altogether.
        return ids;
    }

    /// <summary>
    /// Records which workshop items the account currently signed into Steam is
    /// subscribed to.
    /// </summary>
    /// <param name="cancellationToken">Token that aborts the database queries and updates.</param>
    /// <returns>
    /// <see langword="false"/> when Steam reports no one signed in or the
    /// subscriptions could not be read; otherwise <see langword="true"/>. An
    /// account Welvaren does not know is logged and skipped.
    /// </returns>
    /// <remarks>
    /// <para>
    /// ## The picture to hold in your head
    /// </para>
    /// <para>
    /// This is the moment the shopping list gets <em>copied</em>. Until now it
    /// existed only on Steam's side, where logging in as someone else simply
    /// erases it. Copying it down into our own database is what lets us tell, a
    /// week later, that somebody else was still using a mod.
    /// </para>
    /// </remarks>
    public async Task<bool> SnapshotSignedInAccountAsync(CancellationToken cancellationToken = default)
    {
        // GetCurrentUserSteamID64 is called only when the bridge is initialized. An uninitialized
        // bridge and a zero id are treated alike, as nobody being signed in.
        ulong steamId = _steam.IsInitialized ? _steam.GetCurrentUserSteamID64() : 0;
        if (steamId == 0)
        {
            _logger.LogInformation("No Steam account signed in; cannot record subscriptions.");
            return false;
        }

        var subscribed = await _steam.GetSubscribedWorkshopIdsAsync().ConfigureAwait(false);
        // Only null counts as unreadable. An empty collection is a valid answer meaning the
        // account subscribes to nothing. It goes on to replace the stored list with an empty one
        // and mark the account as seen.
        if (subscribed == null)
        {
            _logger.LogWarning("Could not read subscriptions for {SteamId}; leaving the last snapshot alone.", steamId);
            return false;
        }

        // Lookup, wipe, inserts and timestamp update all run inside this single ExecuteAsync
        // callback.
        await _database.ExecuteAsync(async db =>
        {
            SteamAccount? account = await db.SteamAccounts
                .FirstOrDefaultAsync(a => a.SteamId == steamId, cancellationToken)
                .ConfigureAwait(false);

            // Nothing is written for an account missing from SteamAccounts. The method still
            // returns true here, because this return only leaves the callback.
            if (account is null)
            {
                _logger.LogWarning(
                    "Steam account {SteamId} is signed in but unknown to Welvaren.",
                    steamId);
                return;
            }

            // Deleting first makes the stored list a full replacement, so items the account has
            // since unsubscribed from drop out. Inserts alone would only ever add to the list.
            await db.Database.ExecuteSqlRawAsync(
                "DELETE FROM SteamAccountSubscriptions WHERE SteamAccountId = {0};",
                new object[] { account.Id }, cancellationToken).ConfigureAwait(false);

            foreach (ulong id in subscribed)
            {
                // Ids are cast to long to fit SQLite's signed 64-bit integers, and
                // LoadRememberedSubscriptionsAsync casts them back to ulong, so the bits survive
                // the round trip. INSERT OR IGNORE skips any row that would break a table
                // constraint rather than failing the loop.
                await db.Database.ExecuteSqlRawAsync(
                    "INSERT OR IGNORE INTO SteamAccountSubscriptions (SteamAccountId, WorkshopId) VALUES ({0}, {1});",
                    new object[] { account.Id, (long)id }, cancellationToken).ConfigureAwait(false);
            }

            // The timestamp is stored as round-trip "O" text, which
            // LoadRememberedSubscriptionsAsync parses back with RoundtripKind. Setting it even
            // when the list is empty is what marks the account as seen.
            await db.Database.ExecuteSqlRawAsync(
                "UPDATE SteamAccounts SET SubscriptionsSeenAt = {0} WHERE Id = {1};",
                new object[] { DateTime.UtcNow.ToString("O"), account.Id }, cancellationToken).ConfigureAwait(false);

            _logger.LogInformation(
                "Recorded {Count} subscriptions for Steam account {Name} ({SteamId}).",
                subscribed.Count, account.DisplayName, steamId);
        }).ConfigureAwait(false);

        return true;
    }

    /// <summary>
    /// Re-reads what the signed-in account is subscribed to, then works out
    /// which workshop folders belong to nobody.
    /// </summary>
    /// <param name="cancellationToken">Token that cancels the analysis.</param>
    /// <returns>A <see cref="OrphanReport"/> of folders eligible for pruning.</returns>
    /// <remarks>
    /// <para>
    /// ## The picture to hold in your head
    /// </para>
    /// <para>
    /// This is where the orphan hunt starts: it refreshes the signed-in account's list,
    /// reads the lists Welvaren has by now, and works out whose lists still mention a given folder.
    /// </para>
    /// </remarks>
    public async Task<OrphanReport> AnalyseAsync(CancellationToken cancellationToken = default)
    {
        // The boolean result is ignored. If the snapshot fails or nobody is signed in, the lists
        // stored earlier are used unchanged.
        await SnapshotSignedInAccountAsync(cancellationToken).ConfigureAwait(false);
        // Loading happens after the snapshot so the list just written is part of the analysis.
        var (accounts, subsByAccount) = await LoadRememberedSubscriptionsAsync(cancellationToken).ConfigureAwait(false);
        var folders = await EnumerateWorkshopFoldersAsync(cancellationToken).ConfigureAwait(false);

        // Steam's own manifest stands as an account of its own, so anything it still lists
        // is never treated as an orphan.
        var steamKnows = ReadManifestSubscriptions(folders);
        // The pseudo-account is added only when some manifest listed at least one id.
        if (steamKnows.Count > 0)
        {
            // The map is copied rather than mutated, and the indexer sets key -1, which no real
            // account id uses.
            subsByAccount = new Dictionary<int, IReadOnlySet<ulong>>(subsByAccount)
            {
                [SteamManifestPseudoAccountId] = steamKnows,
            };
        }

        // The analyzer receives the folders, every stored account and the combined subscription
        // map, including the manifest's entry when present.
        var report = WorkshopOrphanAnalyzer.Analyse(folders, accounts, subsByAccount);

        _logger.LogInformation(
            "Workshop cleanup: {Folders} folders, {Orphans} orphaned ({Bytes:N0} bytes). Safe to clean: {Safe}. Unseen accounts: {Unseen}",
            folders.Count, report.Orphans.Count, report.TotalBytes, report.CanCleanSafely,
            string.Join(", ", report.AccountsNeverSeen.Select(a => a.DisplayName)));

        return report;
    }

    /// <summary>Deletes the report's orphans from disk and forgets them in the database.</summary>
    /// <param name="report">Result of <see cref="AnalyseAsync"/>.</param>
    /// <param name="progress">Reports the item being removed, for UI progress.</param>
    /// <param name="cancellationToken">Token that stops between folders.</param>
    /// <returns>How many orphaned folders were deleted.</returns>
    /// <exception cref="InvalidOperationException">
    /// <see cref="OrphanReport.CanCleanSafely"/> is <see langword="false"/>;
    /// Welvaren could not see what some account was subscribed to, and deleting
    /// might destroy a mod that account still uses.
    /// </exception>
    /// <remarks>
    /// A single folder failing does not abort the rest.
    /// </remarks>
    public async Task<int> DeleteOrphansAsync(
        OrphanReport report,
        IProgress<string>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(report);
        // The guard trusts the report exactly as it was built. Nothing is re-queried here, so the
        // decision rests on the state at analysis time.
        if (!report.CanCleanSafely)
            throw new InvalidOperationException(
                "Refusing to delete: Welvaren has not yet seen what these Steam accounts are subscribed to: "
                + string.Join(", ", report.AccountsNeverSeen.Select(a => a.DisplayName)));

        int deleted = 0;
        // Cancellation is checked before each folder. A cancel throws, leaving earlier folders
        // deleted and skipping the rest, and no count is returned.
        foreach (var orphan in report.Orphans)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The label falls back to the numeric workshop id when the database has no name for
            // the folder.
            progress?.Report(orphan.Name ?? orphan.WorkshopId.ToString());

            try
            {
                // A folder already gone from disk still has its database rows removed and is
                // counted as deleted.
                if (Directory.Exists(orphan.Path))
                    Directory.Delete(orphan.Path, recursive: true);

                // Rows are removed only after the folder delete succeeds. If the delete throws,
                // the InstalledMods rows for that id remain.
                await _database.ExecuteAsync(async db =>
                {
                    await db.Database.ExecuteSqlRawAsync(
                        "DELETE FROM InstalledMods WHERE WorkshopId = {0};",
                        new object[] { (long)orphan.WorkshopId }, cancellationToken).ConfigureAwait(false);
                }).ConfigureAwait(false);

                // The count rises only when both the disk and database steps finished without an
                // exception.
                deleted++;
            }
            catch (Exception ex)
            {
                // A recursive delete that fails midway can leave a partly emptied folder. It is
                // logged and the loop moves on to the next orphan.
                _logger.LogError(ex, "Failed to delete orphaned workshop folder {Path}", orphan.Path);
            }
        }

        _logger.LogInformation("Deleted {Count} orphaned workshop folders.", deleted);
        return deleted;
    }

    /// <summary>
    /// Reads the cached Steam accounts and, for each one, the subscription lists
    /// Welvaren has remembered.
    /// </summary>
    /// <param name="cancellationToken">Token that cancels the reads.</param>
    /// <returns>
    /// The cached accounts and a map from account id to the workshop ids (as
    /// unsigned 64-bit values) that account is subscribed to.
    /// </returns>
    /// <remarks>
    /// <para>
    /// ## The picture to hold in your head
    /// </para>
    /// <para>
    /// These are the shopping lists, read back, in order to know what to keep.
    /// An account in the first list but missing from the second is the 'never
    /// seen' case this class exists to catch: its folders are spared rather
    /// than thrown out, because Welvaren cannot yet vouch for its list.
    /// </para>
    /// </remarks>
    private async Task<(List<KnownSteamAccount> Accounts, Dictionary<int, IReadOnlySet<ulong>> Subs)>
        LoadRememberedSubscriptionsAsync(CancellationToken cancellationToken)
        => await _database.ExecuteAsync<(List<KnownSteamAccount> Accounts, Dictionary<int, IReadOnlySet<ulong>> Subs)>(async db =>
    {
        var accounts = new List<KnownSteamAccount>();
        var subs = new Dictionary<int, IReadOnlySet<ulong>>();

        // The EF context's underlying connection is used for raw reads. It is opened only if it is
        // not already open, and it is not closed here.
        var conn = db.Database.GetDbConnection();
        if (conn.State != System.Data.ConnectionState.Open)
            await conn.OpenAsync(cancellationToken).ConfigureAwait(false);

        await using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = "SELECT Id, SteamId, DisplayName, SubscriptionsSeenAt FROM SteamAccounts;";
            await using var reader = await cmd.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                // A NULL SubscriptionsSeenAt becomes null, meaning the account's list has never
                // been recorded. RoundtripKind keeps the UTC kind from the "O" text before
                // ToUniversalTime.
                DateTime? seenAt = reader.IsDBNull(3)
                    ? null
                    : DateTime.Parse(reader.GetString(3), System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.RoundtripKind).ToUniversalTime();
                accounts.Add(new KnownSteamAccount(
                    Id: reader.GetInt32(0),
                    SteamId: (ulong)reader.GetInt64(1),
                    DisplayName: reader.GetString(2),
                    SubscriptionsSeenAt: seenAt));
            }
        }

        await using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = "SELECT SteamAccountId, WorkshopId FROM SteamAccountSubscriptions;";
            await using var reader = await cmd.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            // Sets are built in a mutable scratch map and then exposed through the read-only set
            // interface in the result.
            var scratch = new Dictionary<int, HashSet<ulong>>();
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                int account = reader.GetInt32(0);
                if (!scratch.TryGetValue(account, out var set))
                    scratch[account] = set = new HashSet<ulong>();
                set.Add((ulong)reader.GetInt64(1));
            }
            foreach (var (account, set) in scratch)
                subs[account] = set;
        }

        // An account whose list was seen but holds no subscriptions must still appear in the map,
        // otherwise the analyzer reports it as "unknown" and spares its folders forever.
        foreach (var account in accounts.Where(a => a.SubscriptionsSeenAt is not null))
        {
            // For example, account 7 has a timestamp but no rows, so it gets an empty set. Account
            // 9 has a null timestamp and no rows, so it stays absent from the map.
            if (!subs.ContainsKey(account.Id))
                subs[account.Id] = new HashSet<ulong>();
        }

        return (accounts, subs);
    }).ConfigureAwait(false);

    /// <summary>
    /// Enumerates every numeric workshop folder across the
    /// <c>workshop/content/221100</c> directories that hold installed mods.
    /// </summary>
    /// <param name="cancellationToken">Token that aborts the scan between folders.</param>
    /// <returns>
    /// One <see cref="OrphanedMod"/> per folder with its workshop id, size and
    /// the local database's name for it, where known.
    /// </returns>
    /// <remarks>
    /// <para>
    /// ## The picture to hold in your head
    /// </para>
    /// <para>
    /// This walks every shelf on every level of the warehouse and parks each
    /// box next to its barcode. The barcodes are just numbers — nothing has
    /// been decided yet. That decision is what <see cref="WorkshopOrphanAnalyzer"/>
    /// does with these parcels afterwards.
    /// </para>
    /// </remarks>
    private async Task<List<OrphanedMod>> EnumerateWorkshopFoldersAsync(CancellationToken cancellationToken)
    {
        // Only rows with a non-empty InstallationPath are read. The same list supplies both the
        // name lookup and the set of content directories.
        var mods =
            await _database.ExecuteAsync(async db =>
                await db.InstalledMods.Where(m => m.InstallationPath != null && m.InstallationPath != "")
                    .Select(m => new { m.WorkshopId, m.InstallationPath, m.SteamName })
                    .ToListAsync(cancellationToken).ConfigureAwait(false))
            .ConfigureAwait(false);
        // The lookup is keyed by workshop id so that each scanned folder can be paired with its
        // stored name.
        Dictionary<ulong, string?> names = mods.ToDictionary(k => (ulong)k.WorkshopId, k => k.SteamName);

        // Content directories are the parents of recorded install paths. For example,
        // "...\content\221100\123" yields "...\content\221100". A library with no recorded mod is
        // therefore never scanned, and directories missing from disk are dropped.
        List<string> contentDirs = mods
            .Select(k => Path.GetDirectoryName(k.InstallationPath))
            .Where(d => !string.IsNullOrWhiteSpace(d) && d!.EndsWith(DayZAppId.ToString(), StringComparison.Ordinal) && Directory.Exists(d))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList()!;

        var folders = new List<OrphanedMod>();
        foreach (string contentDir in contentDirs)
        {
            foreach (string dir in Directory.EnumerateDirectories(contentDir))
            {
                cancellationToken.ThrowIfCancellationRequested();

                string name = Path.GetFileName(dir);
                // Folders whose names do not parse as unsigned integers are skipped and never
                // become candidates.
                if (!ulong.TryParse(name, out ulong workshopId))
                    continue;

                // If sizing fails, the size stays 0 and the folder is still listed, so an
                // unreadable folder is not hidden from the analysis.
                long size = 0;
                try
                {
                    // The size sums every file length under the folder, enumerated with the
                    // options FastModHashCalculator.RecurseSkipSymlinks supplies.
                    size = new DirectoryInfo(dir).EnumerateFiles("*", FastModHashCalculator.RecurseSkipSymlinks).Sum(f => f.Length);
                }
                catch (Exception ex)
                {
                    _logger.LogDebug(ex, "Could not size {Dir}", dir);
                }

                // The name is null when the database has no row for this id. That is the case for
                // folders present on disk but never recorded as installed.
                folders.Add(new OrphanedMod(workshopId, dir, size, names.GetValueOrDefault(workshopId)));
            }
        }

        return folders;
    }
}

/// <summary>
/// One Steam account Welvaren knows about from its <c>SteamAccounts</c> table, together with
/// whether its subscription list is actually on file.
/// </summary>
/// <param name="Id">Welvaren's integer id for the account.</param>
/// <param name="SteamId">The account's 64-bit Steam id.</param>
/// <param name="DisplayName">Persona name shown in the UI.</param>
/// <param name="SubscriptionsSeenAt">
/// UTC time the subscription list was last read, or <see langword="null"/>
/// when Welvaren has never seen what this account is subscribed to.
/// </param>
public sealed record KnownSteamAccount(int Id, ulong SteamId, string DisplayName, DateTime? SubscriptionsSeenAt);
