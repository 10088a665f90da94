/*
 * Queries Workshop metadata as SteamData for one id or many. Because sources are IDisposable, each
 * one should be disposed after use.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using PelleZa.DataContracts;

namespace PelleZa.Sources;

/// <summary>
/// A queryable source of Steam Workshop metadata.
/// </summary>
public interface ISteamSource : IDisposable
{
    Task<SteamData> QueryModDetailsAsync(IEnumerable<long> workshopIds, CancellationToken cancellationToken = default);
    Task<SteamData> QueryModDetailsAsync(long workshopId, CancellationToken cancellationToken = default);
}
