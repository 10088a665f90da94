using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.ObjectModel;
using PelleZa.DataContracts;
using PelleZa.Models;

namespace PelleZa.Sinks;

/// <summary>
/// Interface for UI sink output destinations
/// Handles all UI data binding and display operations
/// </summary>
public interface IUISink : IDisposable
{
    /// <summary>
    /// Collection of servers displayed in the UI
    /// </summary>
    ObservableCollection<ServerDisplayItem> Servers { get; }

    /// <summary>
    /// Collection of mods displayed in the UI
    /// </summary>
    ObservableCollection<ModDisplayItem> Mods { get; }

    /// <summary>
    /// Updates the UI with server data
    /// </summary>
    /// <param name="serverData">The server data to display</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Task representing the async operation</returns>
    Task UpdateServerDataAsync(ServerData serverData, CancellationToken cancellationToken = default);

    /// <summary>
    /// Updates the UI with multiple servers' data
    /// </summary>
    /// <param name="serversData">Dictionary of servers data keyed by endpoint</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Task representing the async operation</returns>
    Task UpdateMultipleServersDataAsync(Dictionary<ServerEndpoint, ServerData> serversData,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Refreshes the UI display
    /// </summary>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Task representing the async operation</returns>
    Task RefreshUIAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets UI statistics
    /// </summary>
    /// <returns>UI statistics</returns>
    UIStatistics GetUIStatistics();

    /// <summary>
    /// Event raised when server data is updated
    /// </summary>
    event EventHandler<ServerDataUpdatedEventArgs>? ServerDataUpdated;

    /// <summary>
    /// Event raised when mod data is updated
    /// </summary>
    event EventHandler<ModDataUpdatedEventArgs>? ModDataUpdated;

    /// <summary>
    /// Event raised when UI statistics are updated
    /// </summary>
    event EventHandler<UIStatisticsUpdatedEventArgs>? UIStatisticsUpdated;
}
