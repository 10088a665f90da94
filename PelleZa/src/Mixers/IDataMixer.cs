/*
 * The cache and refresh layer between the screens and the A2S queries: callers ask it for a
 * server's data by address and query port, and every result it fetches from a server is also
 * announced through ServerDataUpdated.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using PelleZa.DataContracts;

namespace PelleZa.Mixers;

public interface IDataMixer
{
    /// <summary>
    /// Raised after each query of a server, successful or not (a failed one carries Error).
    /// </summary>
    event EventHandler<ServerDataRefreshEventArgs>? ServerDataUpdated;

    /// <summary>
    /// The cached data while it is fresh, otherwise a new query.
    /// </summary>
    Task<ServerData?> GetServerDataAsync(string ipAddress, int queryPort, CancellationToken cancellationToken = default);

    /// <summary>
    /// Always queries the server and replaces the cached data.
    /// </summary>
    Task<ServerData?> ForceRefreshAsync(string ipAddress, int queryPort, CancellationToken cancellationToken = default);

    /// <summary>
    /// GetServerDataAsync for many endpoints at once; the endpoints not cached are queried at the same time.
    /// </summary>
    Task<Dictionary<ServerEndpoint, ServerData>> GetMultipleServersDataAsync(IEnumerable<ServerEndpoint> endpoints, CancellationToken cancellationToken = default);

    /// <summary>
    /// Drops the cached data that is no longer fresh.
    /// </summary>
    void CleanupExpiredCache();
}

public class ServerDataRefreshEventArgs : EventArgs
{
    public ServerDataRefreshEventArgs(ServerEndpoint endpoint, ServerData serverData)
    {
        Endpoint = endpoint;
        ServerData = serverData;
    }

    public ServerEndpoint Endpoint { get; }

    public ServerData ServerData { get; }
}
