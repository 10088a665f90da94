using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using PelleZa.Database;

namespace PelleZa.Shared.Application.State
{
	/// <summary>
	/// Simplified application state tracking for the Pelleza
	/// Contains only essential properties used throughout the application
	/// </summary>
	public class AppState : INotifyPropertyChanged, IDisposable
	{
		private readonly ILogger<AppState> _logger;
		private bool _isInitialized;
		private bool _isLoading;
		private ServerDisplayDto? _selectedServer;
		private ConnectionStatus _connectionStatus;
		private ApplicationMode _mode;
		/// <summary>
		/// Serialises UpdateStateAsync callers only; the property setters themselves take no lock.
		/// </summary>
		private readonly System.Threading.SemaphoreSlim _stateLock = new(1, 1);
		private string _currentOperation = string.Empty;

		/// <summary>
		/// Initializes a new application state instance
		/// </summary>
		public AppState(ILogger<AppState> logger)
		{
			_logger = logger ?? throw new ArgumentNullException(nameof(logger));

			_logger.LogInformation("AppState initialized");
		}

		/// <summary>
		/// Gets whether the application has been initialized
		/// </summary>
		public bool IsInitialized
		{
			get => _isInitialized;
			// Setters are public and bypass the lock, so direct sets can interleave with locked
			// updates.
			set => SetProperty(ref _isInitialized, value);
		}

		/// <summary>
		/// Gets or sets whether the application is currently loading
		/// </summary>
		public bool IsLoading
		{
			get => _isLoading;
			set => SetProperty(ref _isLoading, value);
		}

		/// <summary>
		/// Gets the current operation being performed
		/// </summary>
		public string CurrentOperation
		{
			get => _currentOperation;
			set => SetProperty(ref _currentOperation, value);
		}

		/// <summary>
		/// Gets or sets the currently selected server
		/// </summary>
		public ServerDisplayDto? SelectedServer
		{
			get => _selectedServer;
			set => SetProperty(ref _selectedServer, value);
		}

		/// <summary>
		/// Gets or sets the connection status
		/// </summary>
		public ConnectionStatus ConnectionStatus
		{
			get => _connectionStatus;
			set => SetProperty(ref _connectionStatus, value);
		}

		/// <summary>
		/// Gets or sets the application mode
		/// </summary>
		public ApplicationMode Mode
		{
			get => _mode;
			set => SetProperty(ref _mode, value);
		}

		/// <summary>
		/// Updates the application state in a thread-safe manner
		/// </summary>
		/// <param name="updateAction">The action to perform the state update</param>
		public async Task UpdateStateAsync(Func<AppState, Task> updateAction)
		{
			// Not reentrant: an update action that calls UpdateStateAsync or a helper like
			// SetLoadingAsync on the same instance waits on itself forever.
			await _stateLock.WaitAsync();
			try
			{
				// PropertyChanged handlers fire inside the lock, so they must not call back into
				// the locked helpers.
				await updateAction(this);
			}
			finally
			{
				_ = _stateLock.Release();
			}
		}

		/// <summary>
		/// Updates the application state and returns a value in a thread-safe manner
		/// </summary>
		/// <typeparam name="T">The type of value to return</typeparam>
		/// <param name="updateFunc">The function to perform the state update and return a value</param>
		/// <returns>The value returned by the update function</returns>
		public async Task<T> UpdateStateAsync<T>(Func<AppState, Task<T>> updateFunc)
		{
			await _stateLock.WaitAsync();
			try
			{
				return await updateFunc(this);
			}
			finally
			{
				_ = _stateLock.Release();
			}
		}

		/// <summary>
		/// Sets the loading state with an operation description
		/// </summary>
		/// <param name="operation">Description of the operation being performed</param>
		public async Task SetLoadingAsync(string operation)
		{
			await UpdateStateAsync(state =>
			{
				state.IsLoading = true;
				state.CurrentOperation = operation;
				_logger.LogInformation("Application state: Loading - {Operation}", operation);
				return Task.CompletedTask;
			});
		}

		/// <summary>
		/// Sets the idle state (not loading)
		/// </summary>
		public async Task SetIdleAsync()
		{
			await UpdateStateAsync(state =>
			{
				state.IsLoading = false;
				state.CurrentOperation = string.Empty;
				_logger.LogInformation("Application state: Idle");
				return Task.CompletedTask;
			});
		}

		/// <summary>
		/// Updates the connection status
		/// </summary>
		/// <param name="status">The new connection status</param>
		/// <param name="details">Optional details about the connection status</param>
		public async Task UpdateConnectionStatusAsync(ConnectionStatus status, string? details = null)
		{
			await UpdateStateAsync(state =>
			{
				var previousStatus = state.ConnectionStatus;
				state.ConnectionStatus = status;

				_logger.LogInformation("Connection status changed from {PreviousStatus} to {NewStatus}{Details}",
					previousStatus, status, details != null ? $": {details}" : "");

				return Task.CompletedTask;
			});
		}

		/// <summary>
		/// Selects a server and updates state
		/// </summary>
		/// <param name="server">The server to select</param>
		public async Task SelectServerAsync(ServerDisplayDto? server)
		{
			await UpdateStateAsync(state =>
			{
				state.SelectedServer = server;

				if (server != null)
				{
					_logger.LogInformation("Selected server: {ServerName} (ID: {ServerId})", server.ServerName, server.Id);
				}
				else
				{
					_logger.LogInformation("Deselected server");
				}

				return Task.CompletedTask;
			});
		}

		#region INotifyPropertyChanged

		public event PropertyChangedEventHandler? PropertyChanged;

		protected virtual void OnPropertyChanged(string? propertyName)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}

		protected bool SetProperty<T>([AllowNull] ref T field, T value, [CallerMemberName] string? propertyName = null)
		{
			// Default equality: reference types without overrides, such as the selected server,
			// raise a change only for a different instance.
			if (EqualityComparer<T>.Default.Equals(field, value))
				return false;

			field = value;
			OnPropertyChanged(propertyName);
			return true;
		}

		#endregion

		#region IDisposable

		public void Dispose()
		{
			// The lock is disposed but not guarded; later UpdateStateAsync calls throw.
			_stateLock.Dispose();

			_logger.LogInformation("AppState disposed");
		}

		#endregion
	}
}
