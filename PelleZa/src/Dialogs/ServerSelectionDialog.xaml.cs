/*
 * Lets the user choose one discovered server from a grid, and reports the choice through
 * DialogResult and SelectedServer or SelectedServerInfo. A caller feeds server lists into
 * LoadServers, which merges them into the bound collection by IP and game port, so existing rows
 * keep their view model instances and selection. Each newly added row and each change of selection
 * starts an unawaited query through the data mixer on the server's query port. That query fills
 * the row's mod list and status message. A row's mods can be opened in a ServerModsFlyout, and all
 * user-facing text is localized with English fallbacks.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Extensions.Logging;
using PelleZa.DataContracts;
using PelleZa.Mixers;
using PelleZa.Models;
using PelleZa.Services;
using PelleZa.Services.Localization;
using PelleZa.Dialogs;
using PelleZa.ViewModels;

namespace PelleZa.Dialogs
{
    /// <summary>
    /// Dialog for selecting a discovered V2 server from the list
    /// </summary>
    public partial class ServerSelectionDialog : Window, INotifyPropertyChanged
    {
        private readonly ILogger<ServerSelectionDialog> _logger;
        private readonly IDataMixer _dataMixer;
        private readonly IModAvailabilityService _modAvailabilityService;
        private readonly IServiceProvider _serviceProvider;
        private readonly ILocalizationService _localizationService;
        private ObservableCollection<DiscoveredServerViewModel> _servers = new();
        private DiscoveredServerViewModel? _selectedServer;
        private bool _isLoading;
        private string _statusMessage = string.Empty;
        private bool _hasNoServers;

        /// <summary>
        /// Logger, data mixer and service provider are required and throw ArgumentNullException
        /// when null. The localization service may be null, in which case Localize returns
        /// fallbacks or keys.
        /// </summary>
        public ServerSelectionDialog(
            ILogger<ServerSelectionDialog> logger,
            IDataMixer dataMixer,
            IServiceProvider serviceProvider,
            IModAvailabilityService? modAvailabilityService = null,
            ILocalizationService localizationService = null)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _dataMixer = dataMixer ?? throw new ArgumentNullException(nameof(dataMixer));
            _serviceProvider = serviceProvider ?? throw new ArgumentNullException(nameof(serviceProvider));
            _modAvailabilityService = modAvailabilityService;
            _localizationService = localizationService;
            InitializeComponent();
            DataContext = this;
        }

        public ObservableCollection<DiscoveredServerViewModel> Servers
        {
            get => _servers;
            set => SetProperty(ref _servers, value);
        }

        public DiscoveredServerViewModel? SelectedServer
        {
            get => _selectedServer;
            set
            {
                // HasSelection is computed, so its change is announced by hand. Choosing a
                // different non-null row starts a fresh mod query without awaiting it, unless one
                // is still running for that row, while reassigning the same row does nothing
                // because SetProperty reports no change.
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

        /// <summary>
        /// Gets the selected server info, or null if none selected
        /// </summary>
        public DiscoveredServerInfo? SelectedServerInfo => SelectedServer?.ServerInfo;

        /// <summary>
        /// Merges the incoming list into Servers in place instead of replacing the collection;
        /// servers must not be null. Example: rows A and B with B selected, and incoming A and C. A
        /// is updated in place, C is added and queried, and B is removed. The lookup for B then
        /// finds nothing and clears the selection, and the first row A is selected, which starts a
        /// query for A.
        /// </summary>
        public void LoadServers(System.Collections.Generic.List<DiscoveredServerInfo> servers)
        {
            HasNoServers = servers.Count == 0;

            // The selection is remembered by key because the selected row may be removed below.
            var selectedKey = this.SelectedServer != null ? GetServerKey(this.SelectedServer.ServerInfo) : null;

            var serverKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Built once from the current rows, whose keys must be distinct for ToDictionary; rows
            // added during the loop are not in it.
            var existingByKey = this.Servers.ToDictionary(s => GetServerKey(s.ServerInfo), StringComparer.OrdinalIgnoreCase);

            foreach (var server in servers)
            {
                var key = GetServerKey(server);
                if (existingByKey.TryGetValue(key, out var existing))
                {
                    // Updating in place keeps the instance, so a selected row stays selected and
                    // no new query is started for it here.
                    existing.UpdateFrom(server);
                }
                else
                {
                    var viewModel = new DiscoveredServerViewModel(server);
                    this.Servers.Add(viewModel);
                    _ = LoadModStatusAsync(viewModel);
                }

                serverKeys.Add(key);
            }

            // Iterates backwards so RemoveAt does not shift rows not yet visited.
            for (var i = this.Servers.Count - 1; i >= 0; i--)
            {
                var key = GetServerKey(this.Servers[i].ServerInfo);
                if (!serverKeys.Contains(key))
                {
                    this.Servers.RemoveAt(i);
                }
            }

            if (!string.IsNullOrWhiteSpace(selectedKey))
            {
                this.SelectedServer = this.Servers.FirstOrDefault(s => GetServerKey(s.ServerInfo).Equals(selectedKey, StringComparison.OrdinalIgnoreCase));
            }

            // Falls back to the first row when nothing was selected or the selected server is
            // gone; with no rows the selection stays null.
            if (this.SelectedServer == null && this.Servers.Count > 0)
            {
                this.SelectedServer = this.Servers[0];
            }
        }

        /// <summary>
        /// Identity is IP plus game port, not query port, and every lookup using it ignores case.
        /// </summary>
        private static string GetServerKey(DiscoveredServerInfo server)
        {
            return $"{server.IpAddress}:{server.GamePort}";
        }

        /// <summary>
        /// Queries the server directly for mods using A2S SERVERDATA_QUERY
        /// This gets true mod information including version requirements
        /// </summary>
        private async Task LoadModStatusAsync(DiscoveredServerViewModel viewModel)
        {
            // The loading flag is always cleared in finally, whatever the outcome. When started
            // from the dispatcher thread, the code after the await resumes there, so the row's
            // properties are updated on the UI thread.
            viewModel.IsLoadingModStatus = true;
            try
            {
                _logger.LogInformation("Loading mod status for {ServerName} ({Version}) at {Ip}:{QueryPort} (GamePort: {GamePort}, AppId: {AppId})",
                    viewModel.ServerName, viewModel.VersionName, viewModel.IpAddress, viewModel.QueryPort, viewModel.GamePort, viewModel.ServerInfo.AppId);

                _logger.LogDebug("Attempting A2S query for Experimental server - IP: {Ip}, QueryPort: {QueryPort}, GamePort: {GamePort}",
                    viewModel.IpAddress, viewModel.QueryPort, viewModel.GamePort);

                // The outcomes are checked in order: null data, an error string, a non-empty mod
                // list, then nothing to report.
                var serverData = await _dataMixer.GetServerDataAsync(viewModel.IpAddress, viewModel.QueryPort);

                _logger.LogDebug("A2S query completed for {ServerName} - Error: {Error}, ErrorType: {ErrorType}, ModCount: {ModCount}",
                    viewModel.ServerName, serverData?.Error ?? "None", serverData?.ErrorType ?? "None", serverData?.Mods?.Count ?? 0);

                if (serverData == null)
                {
                    _logger.LogWarning("Server data is null for {ServerName}", viewModel.ServerName);
                    viewModel.ModStatusMessage = Localize("Message_ServerMods_QueryFailed", "Server query failed.");
                    return;
                }

                if (!string.IsNullOrEmpty(serverData.Error))
                {
                    _logger.LogWarning("Server query error for {ServerName}: {Error}", viewModel.ServerName, serverData.Error);
                    viewModel.ModStatusMessage = string.Format(Localize("Message_ServerMods_QueryErrorFormat", "Server query error: {0}"), serverData.Error);
                    return;
                }

                if (serverData.Mods != null && serverData.Mods.Count > 0)
                {
                    _logger.LogInformation("Found {Count} mods for {ServerName} ({Version})",
                        serverData.Mods.Count, viewModel.ServerName, viewModel.VersionName);
                    viewModel.UpdateMods(serverData.Mods);

                    // Mark all mods as installed/available since they're coming from the server
                    foreach (var mod in viewModel.Mods)
                    {
                        mod.Status = ModAvailabilityStatus.Available;
                    }

                    // The count shown comes from the server data, not from the row's collection
                    // after UpdateMods.
                    viewModel.ModStatusMessage = string.Format(Localize("Message_ServerMods_ModCountFormat", "{0} mods found."), serverData.Mods.Count);
                    return;
                }

                _logger.LogDebug("No mods found for {ServerName} ({Version})", viewModel.ServerName, viewModel.VersionName);
                // Reached when the mod list is null or empty.
                viewModel.ModStatusMessage = Localize("Dialog_ServerMods_Empty", "No mods required.");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error loading mod status for server {ServerName} ({Version}) at {Ip}:{Port}",
                    viewModel.ServerName, viewModel.VersionName, viewModel.IpAddress, viewModel.QueryPort);
                // Exceptions raised inside the try end here and are shown on the row with their
                // message, so the discarded tasks from the setter and LoadServers are not left
                // faulted by them.
                viewModel.ModStatusMessage = string.Format(Localize("Message_ServerMods_LoadErrorFormat", "Error loading mods: {0}"), ex.Message);
            }
            finally
            {
                viewModel.IsLoadingModStatus = false;
            }
        }

        /// <summary>
        /// The grid's current item takes precedence over the bound selection. Accepting requires a
        /// selection; otherwise an information box asks for one and the dialog stays open.
        /// </summary>
        private void Select_Click(object sender, RoutedEventArgs e)
        {
            // If no selection via SelectedItem binding, try from DataGrid
            if (ServersDataGrid.SelectedItem is DiscoveredServerViewModel selected)
            {
                this.SelectedServer = selected;
            }

            if (SelectedServer != null)
            {
                DialogResult = true;
                Close();
            }
            else
            {
                var noSelection = Localize("Dialog_ServerSelection_NoSelection_Message", "Please select a server.");
                var title = Localize("Dialog_ServerSelection_NoSelection_Title", "No Server Selected");
                StyledMessageDialog.Show(noSelection, title, MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // Cancel and the title-bar close button both report false, so the caller can tell a
            // declined choice from an accepted one.
            DialogResult = false;
            Close();
        }

        private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
        {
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

        /// <summary>
        /// Only non-null grid selections are copied across, so clearing the grid's selection keeps
        /// the last chosen server.
        /// </summary>
        private void ServersDataGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (sender is DataGrid dataGrid)
            {
                var gridSelectedItem = dataGrid.SelectedItem as DiscoveredServerViewModel;

                if (gridSelectedItem != null)
                {
                    this.SelectedServer = gridSelectedItem;
                }
            }
        }

        /// <summary>
        /// Accepts whatever is selected; the handler does not check which part of the grid was
        /// double-clicked.
        /// </summary>
        private void ServersDataGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (SelectedServer != null)
            {
                DialogResult = true;
                Close();
            }
        }

        private void ShowModsButton_Click(object sender, RoutedEventArgs e)
        {
            // Each row's button carries its server view model in Tag. The flyout shares that row's
            // mod collection and blocks this dialog until it is closed.
            if (sender is Button btn && btn.Tag is DiscoveredServerViewModel serverVm)
            {
                var flyout = new ServerModsFlyout(serverVm);
                flyout.Owner = this;
                flyout.ShowDialog();
            }
        }

        /// <summary>
        /// Unlike the info dialog's version, a blank fallback makes the key itself the result; for
        /// example, Localize of Message_X with no service and no fallback returns Message_X. A
        /// translation equal to its key is treated as missing.
        /// </summary>
        private string Localize(string key, string fallback = "")
        {
            if (_localizationService == null)
            {
                return string.IsNullOrWhiteSpace(fallback) ? key : fallback;
            }

            var value = _localizationService.GetString(key);
            if (string.IsNullOrWhiteSpace(value) || value == key)
            {
                return string.IsNullOrWhiteSpace(fallback) ? key : fallback;
            }

            return value;
        }

        public new event PropertyChangedEventHandler? PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Raises PropertyChanged only on a real change. The bool result is what lets
        /// SelectedServer start a query only when the row actually changes.
        /// </summary>
        private bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
        {
            if (Equals(field, value)) return false;
            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }
    }
}
