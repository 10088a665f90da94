using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Windows.Threading;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using PelleZa.Configuration;
using PelleZa.DataContracts;
using PelleZa.Mixers;
using PelleZa.Models;
using PelleZa.Services;

namespace PelleZa.Sinks
{
	/// <summary>
	/// UI Sink implementation that handles data transfer to the UI
	/// </summary>
	public class UISink : IUISink, IDisposable
	{
		private readonly ILogger<UISink> _logger;
		private readonly UISinkConfiguration _config;
		private readonly IDataMixer _dataMixer;
		private readonly SettingsService _settingsService;
		private readonly TimerService _timerService;
		private readonly SemaphoreSlim _updateSemaphore;
		private System.Threading.Timer? _refreshTimer;
		private readonly Stopwatch _performanceStopwatch;
		private readonly Dispatcher _dispatcher;

		// Observable collections for UI binding
		private readonly ObservableCollection<ServerDisplayItem> _servers;
		private readonly ObservableCollection<ModDisplayItem> _mods;

		// Statistics
		private int _totalUpdates;
		private int _failedUpdates;
		private DateTime _lastUpdate;
		private bool _disposed;

		/// <summary>
		/// Initializes a new UISink instance
		/// </summary>
		public UISink(
			ILogger<UISink> logger,
			IOptions<UISinkConfiguration> config,
			IDataMixer dataMixer,
			SettingsService settingsService,
			TimerService timerService)
		{
			_logger = logger;
			_config = config.Value;
			_dataMixer = dataMixer;
			_settingsService = settingsService;
			_timerService = timerService;
			// Single-slot gate: at most one update pass touches the collections and statistics at
			// a time, and GetUIStatistics reads its count as the updating flag.
			_updateSemaphore = new SemaphoreSlim(1, 1);
			_performanceStopwatch = new Stopwatch();
			// Captured on the constructing thread; collection changes are marshalled here, so the
			// sink has to be built on the UI thread for bindings to stay valid.
			_dispatcher = Dispatcher.CurrentDispatcher;

			// Initialize observable collections
			_servers = new ObservableCollection<ServerDisplayItem>();
			_mods = new ObservableCollection<ModDisplayItem>();

			// Subscribe to collection changes
			_servers.CollectionChanged += OnServersCollectionChanged;
			_mods.CollectionChanged += OnModsCollectionChanged;

			// Initialize refresh timer with settings
			_ = Task.Run(async () => await InitializeRefreshTimerAsync());

			_logger.LogInformation("UI Sink initialized with {MaxServers} max servers, {MaxMods} max mods",
				_config.MaxServers, _config.MaxMods);
		}

		/// <summary>
		/// Gets the observable collection of servers for UI binding
		/// </summary>
		public ObservableCollection<ServerDisplayItem> Servers => _servers;

		/// <summary>
		/// Gets the observable collection of mods for UI binding
		/// </summary>
		public ObservableCollection<ModDisplayItem> Mods => _mods;

		/// <summary>
		/// Initializes the refresh timer with values from the settings service
		/// </summary>
		private async Task InitializeRefreshTimerAsync()
		{
			try
			{
				// Check both possible refresh interval settings
				var serverRefreshIntervalStr = await _settingsService.GetSettingAsync("UpdateTimers.ServerRefreshIntervalSeconds");
				// An empty or missing new key falls back to the older key, which defaults to 30.
				if (string.IsNullOrEmpty(serverRefreshIntervalStr))
				{
					// Fallback to old setting for backward compatibility
					serverRefreshIntervalStr = await _settingsService.GetSettingAsync("RefreshIntervalSeconds", "30");
				}

				// bool.Parse throws on anything but true/false; the catch below then starts a
				// timer at the configured interval, even though auto refresh may have been meant
				// to be off.
				var autoRefreshEnabled = bool.Parse(await _settingsService.GetSettingAsync("AutoRefreshEnabled", "true"));

				if (autoRefreshEnabled)
				{
					// Values below 30 or unparsable text are clamped to 30 seconds rather than
					// rejected.
					if (int.TryParse(serverRefreshIntervalStr, out var serverRefreshIntervalSeconds) && serverRefreshIntervalSeconds >= 30)
					{
						var refreshInterval = TimeSpan.FromSeconds(serverRefreshIntervalSeconds);
						// Due time equals period, so the first refresh happens one interval after
						// start, not immediately.
						_refreshTimer = new System.Threading.Timer(OnRefreshTimer, null, refreshInterval, refreshInterval);

						_logger.LogInformation("Refresh timer initialized with {Interval} interval",
							refreshInterval);
					}
					else
					{
						// Use minimum safe interval of 30 seconds
						var minimumInterval = TimeSpan.FromSeconds(30);
						_refreshTimer = new System.Threading.Timer(OnRefreshTimer, null, minimumInterval, minimumInterval);

						_logger.LogInformation("Refresh timer initialized with minimum 30 second interval");
					}
				}
				else
				{
					_logger.LogInformation("Auto refresh is disabled");
				}
			}
			catch (Exception ex)
			{
				_logger.LogError(ex, "Error initializing refresh timer, using default interval");

				// Fallback to default interval
				_refreshTimer = new System.Threading.Timer(OnRefreshTimer, null, _config.RefreshInterval, _config.RefreshInterval);
			}
		}

		/// <summary>
		/// Event raised when server data is updated
		/// </summary>
		public event EventHandler<ServerDataUpdatedEventArgs>? ServerDataUpdated;

		/// <summary>
		/// Event raised when mod data is updated
		/// </summary>
		public event EventHandler<ModDataUpdatedEventArgs>? ModDataUpdated;

		/// <summary>
		/// Event raised when UI statistics are updated
		/// </summary>
		public event EventHandler<UIStatisticsUpdatedEventArgs>? UIStatisticsUpdated;

		/// <summary>
		/// Updates the UI with server data
		/// </summary>
		public async Task UpdateServerDataAsync(ServerData serverData, CancellationToken cancellationToken = default)
		{
			// Cancellation only applies while waiting; once the gate is held the update runs to
			// completion.
			await _updateSemaphore.WaitAsync(cancellationToken);
			try
			{
				_performanceStopwatch.Restart();

				// Find existing server or create new one
				var existingServer = _servers.FirstOrDefault(s =>
					s.Endpoint.IpAddress == serverData.Endpoint.IpAddress &&
					s.Endpoint.QueryPort == serverData.Endpoint.QueryPort);

				if (existingServer != null)
				{
					// Update existing server
					await UpdateExistingServerAsync(existingServer, serverData, cancellationToken);
				}
				else
				{
					// Add new server
					await AddNewServerAsync(serverData, cancellationToken);
				}

				// Update statistics
				_totalUpdates++;
				_lastUpdate = DateTime.UtcNow;
				_performanceStopwatch.Stop();

				// Raise events
				ServerDataUpdated?.Invoke(this, new ServerDataUpdatedEventArgs(serverData));
				// Handlers run while the gate is still held, so a handler that calls back into an
				// update method will deadlock.
				UIStatisticsUpdated?.Invoke(this, new UIStatisticsUpdatedEventArgs(GetUIStatistics()));
			}
			catch (Exception ex)
			{
				_failedUpdates++;
				_logger.LogError(ex, "Failed to update UI with server data for {Endpoint}", serverData.Endpoint);
				// Rethrown after counting so callers still see the failure; the finally releases
				// the gate either way.
				throw;
			}
			finally
			{
				_updateSemaphore.Release();
			}
		}

		/// <summary>
		/// Updates the UI with multiple servers' data efficiently
		/// </summary>
		public async Task UpdateMultipleServersDataAsync(Dictionary<ServerEndpoint, ServerData> serversData, CancellationToken cancellationToken = default)
		{
			await _updateSemaphore.WaitAsync(cancellationToken);
			try
			{
				_performanceStopwatch.Restart();

				var updatedServers = new List<ServerData>();
				var addedServers = new List<ServerData>();

				// Process each server
				foreach (var kvp in serversData)
				{
					var serverData = kvp.Value;
					// This lookup is a linear scan per entry, so a batch costs servers times
					// entries.
					var existingServer = _servers.FirstOrDefault(s =>
						s.Endpoint.IpAddress == serverData.Endpoint.IpAddress &&
						s.Endpoint.QueryPort == serverData.Endpoint.QueryPort);

					if (existingServer != null)
					{
						await UpdateExistingServerAsync(existingServer, serverData, cancellationToken);
						updatedServers.Add(serverData);
					}
					else
					{
						await AddNewServerAsync(serverData, cancellationToken);
						addedServers.Add(serverData);
					}
				}

				// Update statistics
				_totalUpdates += serversData.Count;
				_lastUpdate = DateTime.UtcNow;
				_performanceStopwatch.Stop();

				// Raise events
				foreach (var serverData in updatedServers.Concat(addedServers))
				{
					ServerDataUpdated?.Invoke(this, new ServerDataUpdatedEventArgs(serverData));
				}

				UIStatisticsUpdated?.Invoke(this, new UIStatisticsUpdatedEventArgs(GetUIStatistics()));
			}
			catch (Exception ex)
			{
				_failedUpdates += serversData.Count;
				_logger.LogError(ex, "Failed to update UI with multiple servers' data");
				throw;
			}
			finally
			{
				_updateSemaphore.Release();
			}
		}

		/// <summary>
		/// Refreshes the UI with current data
		/// </summary>
		public async Task RefreshUIAsync(CancellationToken cancellationToken = default)
		{
			// Endpoints are copied under the gate and the gate is released before the network
			// fetch, so updates can proceed during the fetch and the batch update reacquires it.
			List<ServerEndpoint> currentEndpoints;
			await _updateSemaphore.WaitAsync(cancellationToken);
			try
			{
				// Get all current server endpoints
				currentEndpoints = _servers.Select(s => s.Endpoint).ToList();
			}
			finally
			{
				_updateSemaphore.Release();
			}

			try
			{
				if (currentEndpoints.Count > 0)
				{
					// Fetch fresh data from data mixer
					var freshDataDict = await _dataMixer.GetMultipleServersDataAsync(currentEndpoints, cancellationToken);

					// Update UI with fresh data
					await UpdateMultipleServersDataAsync(freshDataDict, cancellationToken);
				}
			}
			catch (Exception ex)
			{
				_logger.LogError(ex, "Failed to refresh UI");
				throw;
			}
		}

		/// <summary>
		/// Updates an existing server in the UI
		/// </summary>
		private async Task UpdateExistingServerAsync(ServerDisplayItem existingServer, ServerData serverData, CancellationToken cancellationToken)
		{
			// Update the existing server display item
			existingServer.UpdateFromServerData(serverData);

			// Update mods if available
			if (serverData.Mods.Count > 0)
			{
				// ToDictionary throws on a duplicate WorkshopId, which fails the whole server
				// update.
				var modData = serverData.Mods.ToDictionary(m => (long)m.WorkshopId, m => m);
				await UpdateModsForServerAsync(existingServer, modData, cancellationToken);
			}
		}

		/// <summary>
		/// Adds a new server to the UI
		/// </summary>
		private async Task AddNewServerAsync(ServerData serverData, CancellationToken cancellationToken)
		{
			// Check if we've reached the maximum number of servers
			if (_servers.Count >= _config.MaxServers)
			{
				// Remove the oldest server
				var oldestServer = _servers.OrderBy(s => s.LastUpdated).First();
				// Dispatcher.Invoke blocks the caller until the UI thread runs this; if the UI
				// thread is waiting on the update gate this deadlocks.
				_ = _dispatcher.Invoke(() => _servers.Remove(oldestServer));
				_dispatcher.Invoke(() =>
				{
					foreach (var mod in _mods.Where(m =>
						m.ServerEndpoint.IpAddress == oldestServer.Endpoint.IpAddress &&
						m.ServerEndpoint.QueryPort == oldestServer.Endpoint.QueryPort).ToList())
					{
						_ = _mods.Remove(mod);
					}
				});
			}

			// Create new server display item
			var newServer = new ServerDisplayItem(serverData);
			_dispatcher.Invoke(() => _servers.Add(newServer));

			// Add mods if available
			if (serverData.Mods.Count > 0)
			{
				var modData = serverData.Mods.ToDictionary(m => (long)m.WorkshopId, m => m);
				await UpdateModsForServerAsync(newServer, modData, cancellationToken);
			}
		}

		/// <summary>
		/// Updates mods for a specific server
		/// </summary>
		private async Task UpdateModsForServerAsync(ServerDisplayItem server, Dictionary<long, ServerMod> modData, CancellationToken cancellationToken)
		{
			try
			{
				// Remove existing mods for this server
				var existingMods = _mods.Where(m =>
					m.ServerEndpoint.IpAddress == server.Endpoint.IpAddress &&
					m.ServerEndpoint.QueryPort == server.Endpoint.QueryPort).ToList();

				_dispatcher.Invoke(() =>
				{
					foreach (var mod in existingMods)
					{
						_ = _mods.Remove(mod);
					}

				});

				// Add updated mods
				_dispatcher.Invoke(() =>
				{
					foreach (var kvp in modData)
					{
						var mod = kvp.Value;
						var modDisplayItem = new ModDisplayItem(server.Endpoint, mod);
						_mods.Add(modDisplayItem);
					}

				});
			}
			catch (Exception ex)
			{
				// Mod failures are logged and swallowed, so the server update still counts as
				// successful.
				_logger.LogError(ex, "Failed to update mods for server {Endpoint}", server.Endpoint);
			}
			await Task.CompletedTask;
		}

		/// <summary>
		/// Handles servers collection changes
		/// </summary>
		private void OnServersCollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
		{
		}

		/// <summary>
		/// Handles mods collection changes
		/// </summary>
		private void OnModsCollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
		{
		}

		/// <summary>
		/// Handles refresh timer events
		/// </summary>
		private async void OnRefreshTimer(object? state)
		{
			try
			{
				await RefreshUIAsync();
			}
			catch (Exception ex)
			{
				_logger.LogError(ex, "Error during scheduled UI refresh");
			}
		}

		/// <summary>
		/// Gets current UI statistics
		/// </summary>
		public UIStatistics GetUIStatistics()
		{
			return new UIStatistics
			{
				TotalServers = _servers.Count,
				TotalMods = _mods.Count,
				TotalUpdates = _totalUpdates,
				FailedUpdates = _failedUpdates,
				LastUpdate = _lastUpdate,
				UpdateSuccessRate = (_totalUpdates + _failedUpdates) > 0 ? (_totalUpdates / (double)(_totalUpdates + _failedUpdates)) * 100 : 100,
				AverageUpdateTime = _performanceStopwatch.ElapsedMilliseconds,
				IsUpdating = _updateSemaphore.CurrentCount == 0
			};
		}

		/// <summary>
		/// Disposes the UI sink resources
		/// </summary>
		public void Dispose()
		{
			if (!_disposed)
			{
				_refreshTimer?.Dispose();
				// Callers still awaiting the gate after this will throw ObjectDisposedException.
				_updateSemaphore?.Dispose();
				_performanceStopwatch?.Stop();

				_disposed = true;
			}
		}
	}
}
