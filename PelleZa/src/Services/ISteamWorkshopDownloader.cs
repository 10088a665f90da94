/*
 * Declares downloading or updating workshop items by numeric id and reading their download status
 * back, singly or for all active downloads.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using PelleZa.Data.DTOs;

namespace PelleZa.Services;


public interface ISteamWorkshopDownloader
{
    /// <summary>
    /// Only the id and item name are required; install path, cancellation and progress reporting
    /// are optional.
    /// </summary>
    Task<WorkshopDownloadResult> DownloadOrUpdateAsync(
        ulong workshopId,
        string itemName,
        string? installPath = null,
        CancellationToken cancellationToken = default,
        IProgress<DownloadStatus>? progress = null);

     DownloadStatus GetDownloadStatus(ulong workshopId);

     IReadOnlyDictionary<ulong, DownloadStatus> GetAllActiveDownloads();
}
