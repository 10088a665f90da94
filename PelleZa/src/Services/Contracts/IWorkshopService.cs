using System;
using System.Threading;
using System.Threading.Tasks;
using PelleZa.Data.DTOs;

namespace PelleZa.Services.Contracts
{
    /// <summary>
    /// Real Steam Workshop integration via SteamAPI
    /// Chapter 4: Actual Steam Workshop downloads and mod management
    /// </summary>
    public interface IWorkshopService
    {
        /// <summary>
        /// Indicates if Steam API was successfully initialized
        /// </summary>
        bool IsInitialized { get; }

        /// <summary>
        /// Download a single Workshop item via Steam
        /// </summary>
        Task<WorkshopDownloadResult> DownloadWorkshopItemAsync(ulong workshopId,
            string itemName,
            IProgress<WorkshopDownloadProgress>? progress = null,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// Download multiple Workshop items with batch processing
        /// </summary>
        Task<BatchDownloadProgress> DownloadMultipleWorkshopItemsAsync(ulong[] workshopIds,
            string[] itemNames,
            IProgress<BatchDownloadProgress>? progress = null,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// Get information about a Workshop item
        /// </summary>
        Task<SteamModInfo?> GetWorkshopItemInfoAsync(ulong workshopId);

        /// <summary>
        /// Check if a Workshop item is installed locally
        /// </summary>
        Task<bool> IsWorkshopItemInstalledAsync(ulong workshopId);

        /// <summary>
        /// Subscribe to a Workshop item (starts download)
        /// </summary>
        Task<bool> SubscribeToWorkshopItemAsync(ulong workshopId);

        /// <summary>
        /// Unsubscribe from a Workshop item (removes from auto-update)
        /// </summary>
        Task<bool> UnsubscribeFromWorkshopItemAsync(ulong workshopId);

        /// <summary>
        /// Unsubscribe from a Workshop item with callback confirmation
        /// Waits for Steam's RemoteStorageUnsubscribePublishedFileResult callback
        /// </summary>
        /// <returns>Result indicating success or failure with error details</returns>
        Task<UnsubscriptionResult> UnsubscribeFromWorkshopItemWithCallbackAsync(ulong workshopId);

        /// <summary>
        /// Check if user is subscribed to a Workshop item
        /// </summary>
        Task<bool> IsWorkshopItemSubscribedAsync(ulong workshopId);

        /// <summary>
        /// Determines the update state of a Workshop item
        /// </summary>
        Task<WorkshopItemUpdateState> GetWorkshopItemUpdateStateAsync(ulong workshopId);

        /// <summary>
        /// Checks if Workshop item is currently busy with another operation
        /// </summary>
        Task<bool> IsWorkshopItemBusyAsync(ulong workshopId);
    }
}
