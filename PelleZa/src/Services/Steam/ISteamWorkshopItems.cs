using System.Threading;
using System.Threading.Tasks;
namespace PelleZa.Services.Steam;

/// <summary>
/// Workshop-item operations for one Steam client interface, and thereby for one
/// account.
/// </summary>
public interface ISteamWorkshopItems
{
    /// <summary>
    /// The item state of a workshop item. Null = Steam did not answer.
    /// </summary>
    Task<ModItemState?> GetStateAsync(ulong workshopId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Unsubscribe from one item, waiting for the
    /// RemoteStorageUnsubscribePublishedFileResult callback. True only for EResult OK.
    /// </summary>
    Task<bool> UnsubscribeAsync(ulong workshopId, CancellationToken cancellationToken = default);

    /// <summary>
    /// SteamAPI_RunCallbacks. The caller owns the cadence.
    /// </summary>
    Task PumpCallbacksAsync(CancellationToken cancellationToken = default);
}
