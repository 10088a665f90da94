/*
 * Shows one server's address, ports, version, required DLC, optional about text and mod list,
 * either for a stored server or for one about to be imported. The import constructor starts
 * QueryServerAsync, which fetches live data through the data mixer, fills in ping, latency and
 * status, then hands the mod ids to LoadModNamesAsync. The stored-server constructor instead fills
 * everything from the DTO through LoadModsFromServer and never queries. Mod names come from the
 * workshop service when available and otherwise fall back to "Workshop Item {id}". Import ends the
 * dialog with DialogResult true and Close with false.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using PelleZa.Database;
using PelleZa.Mixers;
using PelleZa.Services;
using PelleZa.Services.Dlc;
using PelleZa.Services.Localization;

namespace PelleZa.Dialogs
{
    public partial class ServerDetailsDialog : Window, INotifyPropertyChanged
    {
        private readonly ILogger<ServerDetailsDialog>? _logger;
        /// <summary>
        /// Only the import constructor receives a data mixer. Without one, QueryServerAsync returns
        /// at once and the status stays at "Not queried".
        /// </summary>
        private readonly IDataMixer? _dataMixer;
        private readonly SteamWorkshopApiService? _steamApiService;
        private readonly ServerModIntegrationService? _modIntegrationService;
        private readonly ILocalizationService? _localizationService;

        private string _dialogTitle = string.Empty;
        private string _serverName = string.Empty;
        private string _ipAddress = string.Empty;
        private int _gamePort;
        private int _queryPort;
        private DayZVersionType _dayZVersionType;
        private bool _isImportMode;
        private bool _showQueryResults;
        private string _pingText = string.Empty;
        private string _queryLatencyText = string.Empty;
        private string _queryStatusText = string.Empty;
        /// <summary>
        /// Stays gray until a query runs, then turns orange while querying, green on success and
        /// red on failure.
        /// </summary>
        private Brush _queryStatusColor = Brushes.Gray;
        private bool _showModsStatus;
        private string _modsStatusText = string.Empty;
        private string? _aboutText;
        private string _requiredDlcText = string.Empty;
        /// <summary>
        /// Guards against overlapping queries. It is set before the first await and cleared in
        /// finally.
        /// </summary>
        private bool _isQuerying;

        /// <summary>
        /// The loaders fill this on the UI thread, and because it is an ObservableCollection the
        /// bound list updates as each item is appended.
        /// </summary>
        public ObservableCollection<ServerModDisplayItem> Mods { get; } = new();

        public string RequiredDlcText
        {
            get => _requiredDlcText;
            set => SetProperty(ref _requiredDlcText, value);
        }

        public string DialogTitle
        {
            get => _dialogTitle;
            set => SetProperty(ref _dialogTitle, value);
        }

        public string ServerName
        {
            get => _serverName;
            set => SetProperty(ref _serverName, value);
        }

        public string IpAddress
        {
            get => _ipAddress;
            set => SetProperty(ref _ipAddress, value);
        }

        public int GamePort
        {
            get => _gamePort;
            set => SetProperty(ref _gamePort, value);
        }

        public int QueryPort
        {
            get => _queryPort;
            set => SetProperty(ref _queryPort, value);
        }

        /// <summary>
        /// Read-only text of the version enum. Because there is no setter, the constructors raise
        /// its change by hand after setting the field.
        /// </summary>
        public string DayZVersionType => _dayZVersionType.ToString();

        public bool IsImportMode
        {
            get => _isImportMode;
            set => SetProperty(ref _isImportMode, value);
        }

        public bool ShowQueryResults
        {
            get => _showQueryResults;
            set => SetProperty(ref _showQueryResults, value);
        }

        public string PingText
        {
            get => _pingText;
            set => SetProperty(ref _pingText, value);
        }

        public string QueryLatencyText
        {
            get => _queryLatencyText;
            set => SetProperty(ref _queryLatencyText, value);
        }

        public string QueryStatusText
        {
            get => _queryStatusText;
            set => SetProperty(ref _queryStatusText, value);
        }

        public Brush QueryStatusColor
        {
            get => _queryStatusColor;
            set => SetProperty(ref _queryStatusColor, value);
        }

        public bool ShowModsStatus
        {
            get => _showModsStatus;
            set => SetProperty(ref _showModsStatus, value);
        }

        public string ModsStatusText
        {
            get => _modsStatusText;
            set => SetProperty(ref _modsStatusText, value);
        }

        public string? AboutText
        {
            get => _aboutText;
            set
            {
                if (_aboutText != value)
                {
                    _aboutText = value;
                    OnPropertyChanged();
                    // HasAboutText is derived from this value and controls the About button's
                    // visibility, so both notifications are needed.
                    OnPropertyChanged(nameof(HasAboutText));
                }
            }
        }

        public bool HasAboutText => !string.IsNullOrWhiteSpace(_aboutText);

        /// <summary>
        /// Constructor for import mode
        /// </summary>
        public ServerDetailsDialog(
            string ipAddress,
            int gamePort,
            int queryPort,
            DayZVersionType dayZVersionType,
            bool isImportMode = false,
            string? serverName = null,
            ILogger<ServerDetailsDialog>? logger = null,
            IDataMixer? dataMixer = null,
            SteamWorkshopApiService? steamApiService = null,
            ServerModIntegrationService? modIntegrationService = null)
        {
            InitializeComponent();
            // DataContext is set before any property is assigned, so each later SetProperty
            // reaches bindings that already exist.
            DataContext = this;

            _logger = logger;
            _dataMixer = dataMixer;
            _steamApiService = steamApiService;
            _modIntegrationService = modIntegrationService;
            _localizationService = (Application.Current as App)?.ServiceProvider
                ?.GetService(typeof(ILocalizationService)) as ILocalizationService;
            // Placeholders are filled in first, so the view never shows empty fields while a query
            // runs.
            PingText = Localize("ServerDetails_Value_NotApplicable", "N/A");
            QueryLatencyText = Localize("ServerDetails_Value_NotApplicable", "N/A");
            QueryStatusText = Localize("ServerDetails_QueryStatus_NotQueried", "Not queried");
            RequiredDlcText = Localize("ServerDetails_Value_NotApplicable", "N/A");

            IpAddress = ipAddress;
            GamePort = gamePort;
            QueryPort = queryPort;
            _dayZVersionType = dayZVersionType;
            IsImportMode = isImportMode;
            // Without a given name, the address stands in as the title until a successful query
            // supplies the server's own name.
            ServerName = serverName ?? ipAddress;
            DialogTitle = isImportMode
                ? Localize("Dialog_ServerDetails_Title_Import", "Import Server")
                : Localize("Dialog_ServerDetails_Title_Details", "Server Details");
            OnPropertyChanged(nameof(DayZVersionType));

            if (isImportMode)
            {
                // Query results are visible only in import mode. There the query starts without
                // being awaited, so construction finishes first; the query then continues on the
                // UI thread and updates bindings as results arrive. Its own try/catch keeps
                // exceptions inside it.
                ShowQueryResults = true;
                // Auto-query for import mode
                _ = QueryServerAsync();
            }
            else
            {
                ShowQueryResults = false;
            }
        }

        /// <summary>
        /// Constructor for an existing server
        /// </summary>
        public ServerDetailsDialog(
            ServerDisplayDto server,
            ILogger<ServerDetailsDialog>? logger = null,
            SteamWorkshopApiService? steamApiService = null,
            ServerModIntegrationService? modIntegrationService = null)
        {
            InitializeComponent();
            DataContext = this;

            _logger = logger;
            _steamApiService = steamApiService;
            _modIntegrationService = modIntegrationService;
            _localizationService = (Application.Current as App)?.ServiceProvider
                ?.GetService(typeof(ILocalizationService)) as ILocalizationService;
            PingText = Localize("ServerDetails_Value_NotApplicable", "N/A");
            QueryLatencyText = Localize("ServerDetails_Value_NotApplicable", "N/A");
            QueryStatusText = Localize("ServerDetails_QueryStatus_NotQueried", "Not queried");

            ServerName = server.Name;
            IpAddress = server.IpAddress;
            GamePort = server.GamePort;
            QueryPort = server.QueryPort;
            _dayZVersionType = server.DayZVersionType;
            IsImportMode = false;
            ShowQueryResults = false;
            // The about text and DLC flags come from the stored record. The import path never sets
            // about text, so the About button stays hidden there.
            AboutText = server.AboutText;
            RequiredDlcText = FormatRequiredDlc(server.RequiredDlcFlags);
            DialogTitle = Localize("Dialog_ServerDetails_Title_Details", "Server Details");

            // Load mods from server
            LoadModsFromServer(server);

            OnPropertyChanged(nameof(DayZVersionType));
        }

        private async Task QueryServerAsync()
        {
            // Returns silently when no data mixer was supplied or a query is already running.
            if (_dataMixer == null || _isQuerying)
                return;

            _isQuerying = true;
            QueryStatusText = Localize("ServerDetails_QueryStatus_Querying", "Querying server...");
            QueryStatusColor = Brushes.Orange;
            PingText = Localize("ServerDetails_Value_NotApplicable", "N/A");
            QueryLatencyText = Localize("ServerDetails_Value_NotApplicable", "N/A");

            try
            {
                // Latency is the wall-clock time around the whole mixer call. For example, 123.6
                // ms elapsed shows as "124 ms" through the F0 format.
                var startTime = DateTime.UtcNow;
                var serverData = await _dataMixer.GetServerDataAsync(IpAddress, QueryPort);
                var responseTime = (DateTime.UtcNow - startTime).TotalMilliseconds;

                // A response counts as a success only when it is non-null and carries no error
                // text.
                if (serverData != null && string.IsNullOrEmpty(serverData.Error))
                {
                    if (!string.IsNullOrEmpty(serverData.ServerName))
                    {
                        ServerName = serverData.ServerName;
                    }

                    // A ping of zero or less is shown as N/A rather than "0 ms".
                    if (serverData.Ping > 0)
                        PingText = $"{serverData.Ping} ms";
                    else
                        PingText = Localize("ServerDetails_Value_NotApplicable", "N/A");

                    QueryLatencyText = $"{responseTime:F0} ms";
                    QueryStatusText = Localize("ServerDetails_QueryStatus_Success", "Query successful");
                    QueryStatusColor = Brushes.Green;

                    // Extract required DLCs from query
                    if (serverData.ModListAvailable)
                    {
                        // DLC text is replaced only when the response reports its mod list as
                        // available; otherwise the N/A placeholder stays.
                        RequiredDlcText = FormatRequiredDlc(serverData.RequiredDlcFlags);
                    }

                    // Load mods from query
                    await LoadModsFromQueryAsync(serverData);
                }
                else
                {
                    // A null response shows the localized "Query Failed" text, while a response
                    // with an error shows that error text as it is.
                    QueryStatusText = serverData?.Error ?? Localize("Title_QueryFailed", "Query Failed");
                    QueryStatusColor = Brushes.Red;
                    QueryLatencyText = $"{responseTime:F0} ms";

                    // Only import mode explains that importing can still go ahead, since the
                    // Import button is shown only in that mode.
                    if (IsImportMode)
                    {
                        ModsStatusText = Localize("ServerDetails_ModsStatus_QueryFailedImport", "Server query failed. You can still import, but server details will be limited.");
                        ShowModsStatus = true;
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception leaves latency at N/A, because the timing line was never reached,
                // and shows the exception message in red.
                _logger?.LogError(ex, "Error querying server {IpAddress}:{QueryPort}", IpAddress, QueryPort);
                QueryStatusText = string.Format(Localize("ModDisplay_Status_Error_Format", "Query error: {0}"), ex.Message);
                QueryStatusColor = Brushes.Red;
            }
            finally
            {
                _isQuerying = false;
            }
        }

        private void LoadModsFromServer(ServerDisplayDto server)
        {
            // Stored mods are split into groups. Mods with a positive id and a name are added at
            // once. Mods with a positive id but no name are fetched by LoadModNamesAsync and
            // appended after them. Ids of zero or less are dropped. For example, given (10,"A"),
            // (20,"") and (0,"B"), A is listed first, 20 is looked up and the last mod is skipped.
            Mods.Clear();
            ShowModsStatus = false;

            if (server.Mods == null || server.Mods.Count == 0)
            {
                ModsStatusText = Localize("ServerDetails_ModsStatus_None", "No mods required");
                ShowModsStatus = true;
                return;
            }

            // Create mod items from server
            var modItemsWithNames = server.Mods
                .Where(m => m.WorkshopId > 0 && !string.IsNullOrWhiteSpace(m.Name))
                .ToList();

            foreach (var mod in modItemsWithNames)
            {
                Mods.Add(new ServerModDisplayItem
                {
                    Name = mod.Name,
                    WorkshopId = (long)mod.WorkshopId
                });
            }

            // Load mod names for mods without names
            var missingModIds = server.Mods
                .Where(m => m.WorkshopId > 0 && string.IsNullOrWhiteSpace(m.Name))
                .Select(m => (long)m.WorkshopId)
                .ToList();

            if (missingModIds.Count > 0)
            {
                // Not awaited; its status line shows the number of names being loaded until they
                // arrive.
                _ = LoadModNamesAsync(missingModIds);
            }
            else if (Mods.Count == 0)
            {
                // Reached when every mod had a non-positive id, so nothing was listed.
                ModsStatusText = Localize("ServerDetails_ModsStatus_None", "No mods required");
                ShowModsStatus = true;
            }
        }

        private async Task LoadModsFromQueryAsync(DataContracts.ServerData serverData)
        {
            Mods.Clear();
            ShowModsStatus = false;

            if (serverData.Mods == null || serverData.Mods.Count == 0)
            {
                ModsStatusText = Localize("ServerDetails_ModsStatus_None", "No mods required");
                ShowModsStatus = true;
                return;
            }

            // Every reported mod id is passed on with no name to keep, so all names come from the
            // lookup.
            var workshopIds = serverData.Mods.Select(m => (long)m.WorkshopId).ToList();
            await LoadModNamesAsync(workshopIds);
        }

        private async Task LoadModNamesAsync(List<long> workshopIds)
        {
            // Entries are appended rather than cleared, so names already listed by
            // LoadModsFromServer stay ahead of the fetched ones.
            ShowModsStatus = true;
            ModsStatusText = string.Format(Localize("ServerDetails_ModsStatus_Loading_Format", "Loading {0} mod name(s)..."), workshopIds.Count);

            try
            {
                var modNames = new Dictionary<long, string>();

                // Try to get mod names from Steam API
                if (_steamApiService != null && workshopIds.Count > 0)
                {
                    try
                    {
                        // A failure here is only logged. The loop below still lists every id under
                        // its fallback name.
                        var modDetails = await _steamApiService.GetModDetailsAsync(workshopIds);
                        foreach (var kvp in modDetails)
                        {
                            // Results with an empty title are skipped, so those ids also get the
                            // fallback name.
                            if (!string.IsNullOrEmpty(kvp.Value.Title))
                            {
                                modNames[kvp.Key] = kvp.Value.Title;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger?.LogWarning(ex, "Failed to load mod names from Steam API");
                    }
                }

                // Add all mods with their names (or fallback)
                foreach (var workshopId in workshopIds)
                {
                    // An id that is missing from the results, such as 20, becomes "Workshop Item
                    // 20" with the default format.
                    var modName = modNames.TryGetValue(workshopId, out var name) && !string.IsNullOrEmpty(name)
                        ? name
                        : string.Format(Localize("ServerDetails_ModFallback_Format", "Workshop Item {0}"), workshopId);

                    Mods.Add(new ServerModDisplayItem
                    {
                        Name = modName,
                        WorkshopId = workshopId
                    });
                }

                // The status line is hidden once every id has an entry.
                ShowModsStatus = false;
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Error loading mod names");
                ModsStatusText = Localize("ServerDetails_ModsStatus_Error", "Error loading mod names");
                // On an unexpected error, the status line stays visible with the error text and
                // the query status turns orange.
                QueryStatusColor = Brushes.Orange;
            }
        }

        private void ViewAbout_Click(object sender, RoutedEventArgs e)
        {
            // A null AboutText is passed as empty, and the info dialog opens modally with this
            // window as its owner.
            var aboutDialog = new ServerInfoDialog
            {
                Owner = this,
                ServerName = ServerName,
                AboutText = AboutText ?? string.Empty
            };
            aboutDialog.ShowDialog();
        }

        private void Import_Click(object sender, RoutedEventArgs e)
        {
            // True is the only result that signals import; Close and Escape give false.
            DialogResult = true;
            Close();
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
        {
            // An unchanged value raises no notification and returns false. Equals(object, object)
            // compares strings, numbers and enums by value, and other types by their own Equals.
            if (Equals(field, value))
                return false;

            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }

        private string FormatRequiredDlc(int flags)
        {
            // Zero means no DLC and gets a localized "None" instead of an empty join.
            if (flags == 0)
            {
                return Localize("ServerDetails_Dlc_None", "None");
            }

            // The callback localizes each DLC key and uses the key itself when no translation
            // exists. The resulting names are joined with ", ".
            var displayNames = DayZDlcCatalogue.DisplayNames(flags, key => Localize(key, key));
            return string.Join(", ", displayNames);
        }

        private string Localize(string key, string fallback = "")
        {
            if (_localizationService == null)
            {
                return fallback;
            }

            var value = _localizationService.GetString(key);
            // A blank value, or one that only repeats the key, falls back to the given text.
            return !string.IsNullOrWhiteSpace(value) && value != key ? value : fallback;
        }
    }

    /// <summary>
    /// Display item for mods in ServerDetailsDialog
    /// </summary>
    public class ServerModDisplayItem
    {
        /// <summary>
        /// Plain values bound by the list template. Nothing here raises change notifications, so
        /// changing a property after the item is added does not refresh the list.
        /// </summary>
        public string Name { get; set; } = string.Empty;
        public long WorkshopId { get; set; }
    }
}
