/*
 * Finds downloaded workshop folders that no scanned account subscribes to, and reports which
 * accounts block a trustworthy cleanup. Analyse splits the known accounts into seen and
 * never-seen, unions the subscription ids of the seen ones, and keeps every folder whose id is
 * absent from that union, largest first. OrphanReport carries the result and derives the total
 * size and whether cleanup may proceed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Extensions.Logging;
namespace PelleZa.Services.Steam;

public sealed record OrphanedMod(ulong WorkshopId, string Path, long SizeBytes, string Name);

public sealed record OrphanReport(
    IReadOnlyList<OrphanedMod> Orphans,
    IReadOnlyList<KnownSteamAccount> AccountsNeverSeen,
    IReadOnlyList<KnownSteamAccount> AccountsSeen)
{
    public long TotalBytes => Orphans.Sum(o => o.SizeBytes);

    /// <summary>
    /// True when every known account has a scan: no folder is referenced by a
    /// subscription we have not read, so the orphan list cannot be a lie.
    /// </summary>
    public bool CanCleanSafely => AccountsNeverSeen.Count == 0;
}

public static class WorkshopOrphanAnalyzer
{
    /// <summary>
    /// Refuses to classify an account whose subscriptions were never read.
    /// A folder nobody scanned may be subscribed to by that account, and
    /// deleting it would remove a mod someone still asked for.
    /// </summary>
    public static OrphanReport Analyse(
        IReadOnlyList<OrphanedMod> foldersOnDisk,
        IReadOnlyList<KnownSteamAccount> knownAccounts,
        IReadOnlyDictionary<int, IReadOnlySet<ulong>> subscriptionsByAccount)
    {
        ArgumentNullException.ThrowIfNull(foldersOnDisk);
        ArgumentNullException.ThrowIfNull(knownAccounts);
        ArgumentNullException.ThrowIfNull(subscriptionsByAccount);

        // An account is never seen if it lacks a SubscriptionsSeenAt timestamp or has no
        // dictionary entry; either gap means its subscriptions were not read.
        var accountsNeverSeen = knownAccounts
            .Where(a => a.SubscriptionsSeenAt is null
                        || !subscriptionsByAccount.ContainsKey(a.Id))
            .ToList();

        // The remaining accounts are the seen ones, whose subscriptions feed the union below.
        var accountsSeen = knownAccounts.Except(accountsNeverSeen).ToList();

        var spokenFor = new HashSet<ulong>();
        foreach (var account in accountsSeen)
            if (subscriptionsByAccount.TryGetValue(account.Id, out var subs))
                spokenFor.UnionWith(subs);

        // Example: folders 10 (5 MB), 20 (2 MB) and 30 (9 MB) with spokenFor {20} yield 30, then
        // 10.
        var orphans = foldersOnDisk
            .Where(f => !spokenFor.Contains(f.WorkshopId))
            .OrderByDescending(f => f.SizeBytes)
            .ToList();

        return new OrphanReport(orphans, accountsNeverSeen, accountsSeen);
    }
}
