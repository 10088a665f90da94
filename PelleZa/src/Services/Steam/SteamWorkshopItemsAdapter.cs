/*
 * Adapts CustomSteamworksService to ISteamWorkshopItems. State reads are logged and passed through
 * with null kept as unknown. Unsubscribe is forwarded as is, and callback pumping runs
 * synchronously behind an already completed task.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace PelleZa.Services.Steam;

/// <summary>
/// Gives <see cref="SteamModRemover"/> an interface without pulling the whole singleton into it.
/// </summary>
public sealed class SteamWorkshopItemsAdapter : ISteamWorkshopItems
{
    private readonly CustomSteamworksService _steam;
    private readonly ILogger<SteamWorkshopItemsAdapter> _logger;

    public SteamWorkshopItemsAdapter(CustomSteamworksService steam, ILogger<SteamWorkshopItemsAdapter> logger)
    {
        _steam = steam ?? throw new ArgumentNullException(nameof(steam));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Null is returned as null, not mapped to ModItemState.Nothing. That lets the remover tell an
    /// unreachable Steam apart from a mod that is simply not subscribed.
    /// </summary>
    public async Task<ModItemState?> GetStateAsync(ulong workshopId, CancellationToken cancellationToken = default)
    {
        var state = await _steam.GetModItemStateAsync(workshopId).ConfigureAwait(false);

        if (state is null)
        {
            _logger.LogWarning("Steam item state for {WorkshopId} is unknown (Steam unavailable).", workshopId);
            return null;
        }

        _logger.LogInformation(
            "Steam item state for {WorkshopId}: Subscribed={Subscribed} Installed={Installed}",
            workshopId, state.Value.Subscribed, state.Value.Installed);

        return state;
    }

    public Task<bool> UnsubscribeAsync(ulong workshopId, CancellationToken cancellationToken = default)
        => _steam.IssueUnsubscribeAsync(workshopId);

    /// <summary>
    /// PumpCallbacks runs on the calling thread before this returns, so the returned task is always
    /// already complete.
    /// </summary>
    public Task PumpCallbacksAsync(CancellationToken cancellationToken = default)
    {
        _steam.PumpCallbacks();
        return Task.CompletedTask;
    }
}
