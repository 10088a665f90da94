/*
 * Contract for installing and updating Workshop mods, singly or in batches. Single-item calls take
 * an item id, its Steam name and an installation path, and report ModUpdateProgress. Batch calls
 * take a list of update requests or mixed install/update operations, and report
 * BatchUpdateProgress. Each call accepts an optional progress sink and a cancellation token and
 * returns true on success. The enums say which action an operation takes and whether an item needs
 * updating.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using PelleZa.Data.DTOs;
using PelleZa.Models;

namespace PelleZa.Services.Contracts
{
    /// <summary>
    /// Type of operation to perform on a mod
    /// </summary>
    public enum ModOperationType
    {
        /// <summary>
        /// Install a mod that is not currently installed
        /// </summary>
        Install,

        /// <summary>
        /// Update a mod that is currently installed
        /// </summary>
        Update
    }

    /// <summary>
    /// State of a Workshop item's update status
    /// </summary>
    public enum WorkshopItemUpdateState
    {
        /// <summary>
        /// Update state could not be determined
        /// </summary>
        Unknown,

        /// <summary>
        /// Item needs an update
        /// </summary>
        NeedsUpdate,

        /// <summary>
        /// Item is already up to date - no action needed
        /// </summary>
        UpToDate
    }

    /// <summary>
    /// Ids here are signed long, while the Steam Workshop interop takes ulong, so a caller passing
    /// one on must convert it; negative values have no Workshop counterpart.
    /// </summary>
    public interface IModUpdateService
    {
        /// <summary>
        /// Update a specific mod via Steam Workshop
        /// </summary>
        Task<bool> UpdateModAsync(long workshopId, string steamName,
            string installationPath, 
            IProgress<ModUpdateProgress>? progress = null,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// Install a new mod via Steam Workshop
        /// </summary>
        Task<bool> InstallModAsync(long workshopId, string steamName,
            string installationPath,
            IProgress<ModUpdateProgress>? progress = null,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// Update multiple mods with batch processing
        /// </summary>
        Task<bool> UpdateMultipleModsAsync(List<ModUpdateRequest> requests,
            IProgress<BatchUpdateProgress>? progress = null,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// Process multiple mod operations (install and/or update) with batch processing
        /// </summary>
        Task<bool> ProcessMixedOperationsAsync(List<ModOperation> operations,
            IProgress<BatchUpdateProgress>? progress = null,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// Check if Steam is available (Chapter 4: actual Steam status)
        /// </summary>
        Task<bool> IsSteamApiAvailableAsync();

        /// <summary>
        /// Get workshop item information (Chapter 4: actual Workshop queries)
        /// </summary>
        Task<SteamModInfo?> GetModInfoAsync(long workshopId);
    }
}
