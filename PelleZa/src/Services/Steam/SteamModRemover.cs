/*
 * Removes a workshop mod from the signed-in Steam account and reports an outcome that the caller
 * acts on. RemoveAsync reads the item state through ISteamWorkshopItems and branches on it. A mod
 * that is installed but not subscribed goes to IModOwnershipOracle to be judged. A subscribed mod
 * is unsubscribed, and WaitForUnsubscribeAsync then reads the same state until the unsubscribe is
 * confirmed. ModRemovalResult turns each outcome into two separate permissions, so deleting files
 * is allowed only after a confirmed unsubscribe or an orphan verdict.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace PelleZa.Services.Steam;

public readonly record struct ModItemState(bool Subscribed, bool Installed)
{
    /// <summary>
    /// Both flags are false, so this is equal to default(ModItemState).
    /// </summary>
    public static readonly ModItemState Nothing = new(false, false);
}

/// <summary>
/// NothingToDo lets the caller forget the mod without deleting anything. Failed,
/// OwnedByAnotherAccount and OwnerUnknown allow neither action. Error is set only on the Failed
/// paths below, and Accounts only on the two ownership outcomes.
/// </summary>
public sealed record ModRemovalResult(
    ModRemovalOutcome Outcome,
    string? Error = null,
    IReadOnlyList<string>? Accounts = null)
{
    /// <summary>Steam no longer holds this mod for us; dropping it from our list is correct.</summary>
    public bool CanForget => Outcome is ModRemovalOutcome.Unsubscribed or ModRemovalOutcome.Orphaned or ModRemovalOutcome.NothingToDo;

    /// <summary>Safe to delete the workshop files. Not true while Steam still thinks the mod is ours.</summary>
    public bool CanDeleteFiles => Outcome is ModRemovalOutcome.Unsubscribed or ModRemovalOutcome.Orphaned;
}

/// <summary>
/// Removes a DayZ mod through Steam by unsubscribing it from the signed-in account.
///
/// "Installed" only means Steam believes the mod is installed; the subscription is the state
/// the client acts on, and that's the only state this will change.
///
/// After the unsubscribe request is sent, this polls the item state until Steam reports it as
/// no longer subscribed, instead of trusting that the request was sent.
/// </summary>
public sealed class SteamModRemover
{
    private readonly ISteamWorkshopItems _items;
    private readonly IModOwnershipOracle _ownership;
    private readonly ILogger<SteamModRemover> _logger;
    /// <summary>
    /// With the defaults of 10 s total and 250 ms between checks, the wait makes roughly forty
    /// state reads before it gives up.
    /// </summary>
    private readonly TimeSpan _confirmTimeout;
    private readonly TimeSpan _pollInterval;

    public SteamModRemover(
        ISteamWorkshopItems items,
        IModOwnershipOracle ownership,
        ILogger<SteamModRemover> logger,
        TimeSpan? confirmTimeout = null,
        TimeSpan? pollInterval = null)
    {
        _items = items ?? throw new ArgumentNullException(nameof(items));
        _ownership = ownership ?? throw new ArgumentNullException(nameof(ownership));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _confirmTimeout = confirmTimeout ?? TimeSpan.FromSeconds(10);
        _pollInterval = pollInterval ?? TimeSpan.FromMilliseconds(250);
    }

    public async Task<ModRemovalResult> RemoveAsync(ulong workshopId, CancellationToken cancellationToken = default)
    {
        // This first read alone picks the branch. Null means the adapter could not get a state at
        // all, which is different from a state with both flags false.
        var before = await _items.GetStateAsync(workshopId, cancellationToken).ConfigureAwait(false);

        // Without this we can't tell "Steam confirmed it's gone" from "Steam was never there".
        if (before is null)
        {
            _logger.LogError("Cannot determine Steam state for mod {WorkshopId} - refusing to remove it.", workshopId);
            return new ModRemovalResult(
                ModRemovalOutcome.Failed,
                "Welvaren couldn't reach Steam to check this mod. Make sure Steam is running and signed in, then try again.");
        }

        var state = before.Value;

        // When the mod is not subscribed here, there is nothing to unsubscribe, so the rest of
        // this branch only decides whether the caller may forget the mod or delete its files.
        if (!state.Subscribed)
        {
            if (!state.Installed)
            {
                _logger.LogInformation("Mod {WorkshopId} is neither subscribed nor installed; nothing to do.", workshopId);
                return new ModRemovalResult(ModRemovalOutcome.NothingToDo);
            }

            // Installed but not subscribed here: check whether another account owns it before
            // treating the files as leftovers.
            var ownership = await _ownership.LookUpAsync(workshopId, cancellationToken).ConfigureAwait(false);

            // Another account's subscription is checked first and wins. For example, if account A
            // is subscribed and account B was never seen, the result is OwnedByAnotherAccount
            // listing only A.
            if (ownership.OtherAccountsSubscribed.Count > 0)
            {
                _logger.LogWarning(
                    "Mod {WorkshopId} is subscribed on another Steam account ({Accounts}); it cannot be removed from here.",
                    workshopId, string.Join(", ", ownership.OtherAccountsSubscribed));
                return new ModRemovalResult(
                    ModRemovalOutcome.OwnedByAnotherAccount,
                    Accounts: ownership.OtherAccountsSubscribed);
            }

            // The code reaches this point only when no known account subscribes. An account whose
            // subscriptions were never recorded could still own the files, so deletion stays
            // blocked.
            if (ownership.AccountsNeverSeen.Count > 0)
            {
                _logger.LogWarning(
                    "Mod {WorkshopId} is installed and unsubscribed here, but Welvaren has never seen what {Accounts} owns.",
                    workshopId, string.Join(", ", ownership.AccountsNeverSeen));
                return new ModRemovalResult(
                    ModRemovalOutcome.OwnerUnknown,
                    Accounts: ownership.AccountsNeverSeen);
            }

            _logger.LogInformation(
                "Mod {WorkshopId} is installed but no Steam account is subscribed to it - removing the leftover files.",
                workshopId);
            // Orphaned is the only outcome on this branch that allows deleting files.
            return new ModRemovalResult(ModRemovalOutcome.Orphaned);
        }

        // From here on the mod is subscribed on this account.
        _logger.LogInformation("Unsubscribing mod {WorkshopId} from the signed-in Steam account...", workshopId);

        // A rejected request returns before any polling, so no wait is spent on it.
        if (!await _items.UnsubscribeAsync(workshopId, cancellationToken).ConfigureAwait(false))
        {
            _logger.LogError("Steam refused the unsubscribe request for {WorkshopId}.", workshopId);
            return new ModRemovalResult(ModRemovalOutcome.Failed, "Steam refused the unsubscribe request.");
        }

        // An accepted request is not taken as proof. If no confirmation arrives before the
        // timeout, the result is Failed, so CanDeleteFiles is false and the files stay.
        if (!await WaitForUnsubscribeAsync(workshopId, cancellationToken).ConfigureAwait(false))
        {
            _logger.LogError(
                "Steam did not confirm the unsubscribe for {WorkshopId} within {Timeout}s. Leaving the mod in place rather than reporting a success we cannot back up.",
                workshopId, _confirmTimeout.TotalSeconds);
            return new ModRemovalResult(
                ModRemovalOutcome.Failed,
                "Steam did not confirm the unsubscribe. The mod has been left in place.");
        }

        _logger.LogInformation("Steam confirmed mod {WorkshopId} is no longer subscribed.", workshopId);
        return new ModRemovalResult(ModRemovalOutcome.Unsubscribed);
    }

    /// <summary>
    /// Each pass pumps callbacks, then reads the state, then checks the deadline, then sleeps.
    /// Because of this order there is always at least one read, even with a zero timeout, and a
    /// state that lands just at the deadline still counts. Cancellation surfaces as an exception
    /// from the awaited calls, not as a false result.
    /// </summary>
    private async Task<bool> WaitForUnsubscribeAsync(ulong workshopId, CancellationToken cancellationToken)
    {
        // The deadline uses the wall clock, so time spent in the pump and the read counts toward
        // the timeout.
        var deadline = DateTime.UtcNow + _confirmTimeout;

        while (true)
        {
            await _items.PumpCallbacksAsync(cancellationToken).ConfigureAwait(false);

            var state = await _items.GetStateAsync(workshopId, cancellationToken).ConfigureAwait(false);
            // A null state fails this pattern, so losing contact with Steam during the wait is
            // never read as a confirmation. The loop just keeps polling.
            if (state is { Subscribed: false })
            {
                return true;
            }

            if (DateTime.UtcNow >= deadline)
            {
                return false;
            }

            await Task.Delay(_pollInterval, cancellationToken).ConfigureAwait(false);
        }
    }
}
