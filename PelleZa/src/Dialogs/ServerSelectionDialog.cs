/*
 * A modal WPF window that lists discovered game servers in a grid, queries each server's mods in
 * the background, and returns the chosen server through DialogResult and SelectedServerInfo. The
 * caller passes a list to LoadServers. It wraps each entry in a DiscoveredServerViewModel, starts
 * an unawaited mod query for each one, and selects the first row. Grid selection, the Select
 * button and double-click all go through the SelectedServer property, whose setter can start
 * another query for the chosen row. The window is its own binding source and raises its own change
 * notifications.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using PelleZa.DataContracts;
using PelleZa.ViewModels;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Collections.ObjectModel;
using System.Linq;
using Microsoft.Extensions.Logging;
using PelleZa.Mixers;
using PelleZa.Services;

namespace PelleZa.Dialogs
{
    public partial class ServerSelectionDialog : Window, INotifyPropertyChanged
    {
        private readonly ILogger<ServerSelectionDialog> _logger;
        private readonly IDataMixer _dataMixer;
        private readonly IModAvailabilityService _modAvailabilityService;
        private readonly IServiceProvider _serviceProvider;
        private ObservableCollection<DiscoveredServerViewModel> _servers = new ObservableCollection<DiscoveredServerViewModel>();
        /// <summary>
        /// Stays null until LoadServers picks the first row or the grid reports a selection.
        /// HasSelection and SelectedServerInfo are both read from it.
        /// </summary>
        private DiscoveredServerViewModel _selectedServer;
        private bool _isLoading;
        private string _statusMessage = string.Empty;
        private bool _hasNoServers;

        /// <summary>
        /// Throws ArgumentNullException if logger, dataMixer or serviceProvider is null. The mod
        /// availability service is optional and may stay null.
        /// </summary>
        public ServerSelectionDialog(ILogger<ServerSelectionDialog> logger, IDataMixer dataMixer, IServiceProvider serviceProvider, IModAvailabilityService? modAvailabilityService = null)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _dataMixer = dataMixer ?? throw new ArgumentNullException(nameof(dataMixer));
            _serviceProvider = serviceProvider ?? throw new ArgumentNullException(nameof(serviceProvider));
            _modAvailabilityService = modAvailabilityService;
            InitializeComponent();
            // With the window as its own data context, its bindings resolve against Servers,
            // IsLoading, StatusMessage and the other properties declared here.
            DataContext = this;
        }

        public ObservableCollection<DiscoveredServerViewModel> Servers
        {
            get => _servers;
            set => SetProperty(ref _servers, value);
        }

        public DiscoveredServerViewModel SelectedServer
        {
            get => _selectedServer;
            set
            {
                // Notifications fire only on a real change. HasSelection is computed, so it needs
                // its own notification. A query starts only when none is already running for that
                // row, so reselecting a row mid-query does not start a second one.
                if (SetProperty(ref _selectedServer, value))
                {
                    OnPropertyChanged(nameof(HasSelection));
                    if (value != null && !value.IsLoadingModStatus)
                    {
                        _ = LoadModStatusAsync(value);
                    }
                }
            }
        }

        public bool IsLoading
        {
            get => _isLoading;
            set => SetProperty(ref _isLoading, value);
        }

        public string StatusMessage
        {
            get => _statusMessage;
            set => SetProperty(ref _statusMessage, value);
        }

        public bool HasNoServers
        {
            get => _hasNoServers;
            set => SetProperty(ref _hasNoServers, value);
        }

        public bool HasSelection => SelectedServer != null;

        public DiscoveredServerInfo? SelectedServerInfo => SelectedServer?.ServerInfo;

        /// <summary>
        /// servers must not be null, because Count is read at once. For a list of three, three
        /// queries start and the first row is selected; its IsLoadingModStatus is already true, so
        /// no fourth query starts. An empty list clears the grid, sets HasNoServers and leaves
        /// SelectedServer unchanged.
        /// </summary>
        public void LoadServers(List<DiscoveredServerInfo> servers)
        {
            Servers.Clear();
            HasNoServers = servers.Count == 0;
            
            foreach (var server in servers)
            {
                var viewModel = new DiscoveredServerViewModel(server);
                Servers.Add(viewModel);
                _ = LoadModStatusAsync(viewModel);
            }

            if (Servers.Count > 0)
            {
                // Assigning through the property fires the change notifications; no second query
                // starts while the first server's query is still running.
                SelectedServer = Servers.First();
            }
        }

        /// <summary>
        /// Runs once per server at load and again whenever that server becomes selected while no
        /// query for it is running. Calls are fire-and-forget, so exceptions must be
        /// caught here; the catch below turns them into a status message.
        /// </summary>
        private async Task LoadModStatusAsync(DiscoveredServerViewModel viewModel)
        {
            // Set before the first await, so the flag is already true when control returns to
            // LoadServers.
            viewModel.IsLoadingModStatus = true;
            
            try
            {
                _logger.LogInformation("Loading mod status for {ServerName} ({Version}) at {Ip}:{QueryPort} (GamePort: {GamePort}, AppId: {AppId})", 
                    viewModel.ServerName, viewModel.VersionName, viewModel.IpAddress, viewModel.QueryPort, viewModel.GamePort, viewModel.ServerInfo.AppId);

                _logger.LogDebug("Attempting A2S query for Experimental server - IP: {Ip}, QueryPort: {QueryPort}, GamePort: {GamePort}", 
                    viewModel.IpAddress, viewModel.QueryPort, viewModel.GamePort);
                var serverData = await _dataMixer.GetServerDataAsync(viewModel.IpAddress, viewModel.QueryPort);
                
                // Log the result
                _logger.LogDebug("A2S query completed for {ServerName} - Error: {Error}, ErrorType: {ErrorType}, ModCount: {ModCount}", 
                    viewModel.ServerName, serverData?.Error ?? "None", serverData?.ErrorType ?? "None", serverData?.Mods?.Count ?? 0);

                // Outcomes are checked in order: no data, then a reported error, then mods or no
                // mods. Each early return still runs the finally block.
                if (serverData == null)
                {
                    _logger.LogWarning("Server data is null for {ServerName}", viewModel.ServerName);
                    viewModel.ModStatusMessage = "Unable to query server";
                    return;
                }

                if (!string.IsNullOrEmpty(serverData.Error))
                {
                    _logger.LogWarning("Server query error for {ServerName}: {Error}", viewModel.ServerName, serverData.Error);
                    viewModel.ModStatusMessage = $"Query error: {serverData.Error}";
                    return;
                }

                if (serverData.Mods != null && serverData.Mods.Count > 0)
                {
                    _logger.LogInformation("Found {Count} mods for {ServerName} ({Version})", serverData.Mods.Count, viewModel.ServerName, viewModel.VersionName);
                    viewModel.UpdateMods(serverData.Mods);
                    
                    // Initialize with default status
                    foreach (var mod in viewModel.Mods)
                    {
                        // Every mod row starts as Available, and nothing in this method changes it
                        // afterwards.
                        mod.Status = ModAvailabilityStatus.Available;
                    }
                    
                    // The count comes from the query result; four mods, for example, gives "4
                    // mod(s) installed".
                    viewModel.ModStatusMessage = $"{serverData.Mods.Count} mod(s) installed";
                }
                else
                {
                    _logger.LogDebug("No mods found for {ServerName} ({Version})", viewModel.ServerName, viewModel.VersionName);
                    viewModel.ModStatusMessage = "No mods installed on this server";
                }
            }
            catch (Exception ex)
            {
                // Any exception from the query or from the view model updates ends up here. Its
                // message is shown on the row instead of escaping the unawaited task.
                _logger.LogError(ex, "Error loading mod status for server {ServerName} ({Version}) at {Ip}:{Port}", 
                    viewModel.ServerName, viewModel.VersionName, viewModel.IpAddress, viewModel.QueryPort);
                viewModel.ModStatusMessage = $"Error loading mod information: {ex.Message}";
            }
            finally
            {
                // Cleared on every path, so a later selection of this row can query again.
                viewModel.IsLoadingModStatus = false;
            }
        }

        /// <summary>
        /// Reads the grid's selection directly in case SelectedServer has not caught up. With no
        /// selection at all, it shows a message and keeps the dialog open.
        /// </summary>
        private void Select_Click(object sender, RoutedEventArgs e)
        {
            // Get the selected server from the DataGrid
            if (ServersDataGrid.SelectedItem is DiscoveredServerViewModel selectedViewModel)
            {
                SelectedServer = selectedViewModel;
            }
            
            if (SelectedServer != null)
            {
                // DialogResult can only be set on a window opened with ShowDialog. Setting it ends
                // the modal loop, and the caller receives true.
                DialogResult = true;
                Close();
            }
            else
            {
                StyledMessageDialog.Show("Please select a server from the list.", "No Selection", 
                    MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws unless the left mouse button is down, hence the check.
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }

        private void MinimizeButton_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void ServersDataGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A cleared selection, or an item of another type, leaves SelectedServer at its
            // previous value.
            if (sender is DataGrid dataGrid)
            {
                if (dataGrid.SelectedItem is DiscoveredServerViewModel selectedViewModel)
                {
                    SelectedServer = selectedViewModel;
                }
            }
        }

        /// <summary>
        /// SelectedServer may still hold an earlier row if the click landed outside any row.
        /// </summary>
        private void ServersDataGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Double-click closes the dialog with the current selection
            if (SelectedServer != null)
            {
                DialogResult = true;
                Close();
            }
        }

        private void ShowModsButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button button && button.Tag is DiscoveredServerViewModel serverViewModel)
            {
                // Each row's button carries its view model in Tag. The flyout is modal and owned
                // by this window, so this dialog waits until the flyout closes.
                var flyout = new ServerModsFlyout(serverViewModel)
                {
                    Owner = this
                };
                flyout.ShowDialog();
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Compares with object.Equals and returns whether the value changed, so callers such as
        /// SelectedServer raise dependent notifications only on a real change.
        /// </summary>
        private bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
        {
            if (Equals(field, value))
                return false;

            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }
    }
}
