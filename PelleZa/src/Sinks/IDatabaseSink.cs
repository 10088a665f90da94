using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using PelleZa.DataContracts;
using PelleZa.Models;

namespace PelleZa.Sinks;

/// <summary>
/// Interface for database sink output destinations
/// Handles database operations for server data storage and retrieval
/// </summary>
public interface IDatabaseSink : IDisposable
{
    /// <summary>
    /// Persists server data to the database
    /// </summary>
    /// <param name="serverData">The server data to persist</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Task representing the async operation</returns>
    Task<bool> PersistServerDataAsync(ServerData serverData, CancellationToken cancellationToken = default);

    /// <summary>
    /// Persists multiple servers' data to the database
    /// </summary>
    /// <param name="serversData">Dictionary of servers data keyed by endpoint</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Task representing the async operation</returns>
    Task<int> PersistMultipleServersDataAsync(Dictionary<(string, int), ServerData> serversData,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Queries server data from the database
    /// </summary>
    /// <param name="filter">Optional filter for the query</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>List of server data matching the filter</returns>
    Task<List<ServerData>> QueryServersAsync(ServerQueryFilter? filter = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Queries a specific server by endpoint
    /// </summary>
    /// <param name="endpoint">Server endpoint</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Server data or null if not found</returns>
    Task<ServerData?> QueryServerAsync((string, int) endpoint, CancellationToken cancellationToken = default);

    /// <summary>
    /// Queries mods for a specific server
    /// </summary>
    /// <param name="endpoint">Server endpoint</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>List of mods for the server</returns>
    Task<List<ServerMod>> QueryModsForServerAsync((string, int) endpoint, CancellationToken cancellationToken = default);

    /// <summary>
    /// Updates existing server data in the database
    /// </summary>
    /// <param name="serverData">The updated server data</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>True if update was successful</returns>
    Task<bool> UpdateServerDataAsync(ServerData serverData, CancellationToken cancellationToken = default);

    /// <summary>
    /// Deletes server data from the database
    /// </summary>
    /// <param name="endpoint">Server endpoint to delete</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>True if deletion was successful</returns>
    Task<bool> DeleteServerDataAsync((string, int) endpoint, CancellationToken cancellationToken = default);

    /// <summary>
    /// Cleans up old data from the database
    /// </summary>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Number of records cleaned up</returns>
    Task<int> CleanupOldDataAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets database statistics
    /// </summary>
    /// <returns>Database statistics</returns>
    Task<DatabaseStatistics> GetDatabaseStatisticsAsync();

    /// <summary>
    /// Event raised when server data is persisted
    /// </summary>
    event EventHandler<ServerDataPersistedEventArgs>? ServerDataPersisted;

    /// <summary>
    /// Event raised when server data is queried
    /// </summary>
    event EventHandler<ServerDataQueriedEventArgs>? ServerDataQueried;

    /// <summary>
    /// Event raised when database statistics are updated
    /// </summary>
    event EventHandler<DatabaseStatisticsUpdatedEventArgs>? DatabaseStatisticsUpdated;
}
