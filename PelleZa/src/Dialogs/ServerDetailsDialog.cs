/*
 * A WPF window that shows one server's address, ports, DayZ version type and required mods, either
 * as a plain details view or as a preview before import. The first constructor takes raw address
 * data and, in import mode, starts a live query through the data mixer that fills in name, ping,
 * latency, status and mods. The second constructor takes a database display record and lists its
 * stored mods without querying. Mod ids that lack names go through LoadModNamesAsync, which asks
 * the Steam Workshop service for titles and falls back to a generic label. The window is its own
 * DataContext, SetProperty drives binding updates, and the buttons report the choice through
 * DialogResult.
 */
using Microsoft.Extensions.Logging;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;
using PelleZa.DataContracts;
using PelleZa.Mixers;
using PelleZa.Models;
using PelleZa.Services;

namespace PelleZa.Dialogs;

/// <summary>
/// One row of the Mods list, pairing a display name with its Steam Workshop item id.
/// </summary>
public class ServerModDisplayItem
{
    public string Name { get; set; } = string.Empty;
    public long WorkshopId { get; set; }
}

public partial class ServerDetailsDialog : Window, INotifyPropertyChanged
{
    /// <summary>
    /// Optional services, and any of them may be null: without _dataMixer no query runs, and
    /// without _steamApiService unnamed mods get the "Workshop Item {id}" label.
    /// </summary>
    private readonly ILogger<ServerDetailsDialog>? _logger;
    private readonly IDataMixer? _dataMixer;
    private readonly SteamWorkshopApiService? _steamApiService;
    private readonly ServerModIntegrationService? _modIntegrationService;

    private string _dialogTitle = "Server Details";
    private string _serverName = string.Empty;
    private string _ipAddress = string.Empty;
    private int _gamePort;
    private int _queryPort;
    private DayZVersionType _dayZVersionType;
    private bool _isImportMode;
    private bool _showQueryResults;
    private string _pingText = "N/A";
    private string _queryLatencyText = "N/A";
    private string _queryStatusText = "Not queried";
    private Brush _queryStatusColor = Brushes.Gray;
    private bool _showModsStatus;
    private string _modsStatusText = string.Empty;
    /// <summary>
    /// Set on entry to QueryServerAsync and cleared in its finally block, so a second call during a
    /// running query is ignored.
    /// </summary>
    private bool _isQuerying;

    /// <summary>
    /// Both loaders clear this list before filling it, while LoadModNamesAsync only appends to it.
    /// </summary>
    public ObservableCollection<ServerModDisplayItem> Mods { get; } = new ObservableCollection<ServerModDisplayItem>();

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
    /// This has no setter and so never raises a change by itself, which is why both constructors
    /// call OnPropertyChanged for it after setting _dayZVersionType.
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
        DataContext = this;

        _logger = logger;
        _dataMixer = dataMixer;
        _steamApiService = steamApiService;
        _modIntegrationService = modIntegrationService;

        IpAddress = ipAddress;
        GamePort = gamePort;
        QueryPort = queryPort;
        _dayZVersionType = dayZVersionType;
        IsImportMode = isImportMode;
        // With no name given, the IP address serves as the display name until a successful query
        // supplies the real one.
        ServerName = serverName ?? ipAddress;
        DialogTitle = isImportMode ? "Import Server" : "Server Details";

        OnPropertyChanged(nameof(DayZVersionType));

        if (isImportMode)
        {
            ShowQueryResults = true;
            // The constructor cannot await, so the query runs unobserved; QueryServerAsync catches
            // exceptions from the query and mod loading itself.
            _ = QueryServerAsync();
        }
        else
        {
            ShowQueryResults = false;
        }
    }

    public ServerDetailsDialog(
        Database.ServerDisplayDto server,
        ILogger<ServerDetailsDialog>? logger = null,
        SteamWorkshopApiService? steamApiService = null,
        ServerModIntegrationService? modIntegrationService = null)
    {
        InitializeComponent();
        DataContext = this;

        // No data mixer is taken here, so a dialog built from a stored record can never run a live
        // query.
        _logger = logger;
        _steamApiService = steamApiService;
        _modIntegrationService = modIntegrationService;

        ServerName = server.Name;
        IpAddress = server.IpAddress;
        GamePort = server.GamePort;
        QueryPort = server.QueryPort;
        _dayZVersionType = server.DayZVersionType;
        IsImportMode = false;
        ShowQueryResults = false;
        DialogTitle = "Server Details";

        LoadModsFromServer(server);

        OnPropertyChanged(nameof(DayZVersionType));
    }

    private async Task QueryServerAsync()
    {
        // Returns silently when there is no mixer or a query is already running.
        if (_dataMixer == null || _isQuerying)
            return;

        _isQuerying = true;
        QueryStatusText = "Querying server...";
        QueryStatusColor = Brushes.Orange;
        PingText = "N/A";
        QueryLatencyText = "N/A";

        try
        {
            // Latency is the wall-clock round trip of GetServerDataAsync: a start at .000 and an
            // end at .342 seconds yields 342.0, shown as "342 ms" by F0.
            var startTime = DateTime.UtcNow;
            var serverData = await _dataMixer.GetServerDataAsync(IpAddress, QueryPort);
            var queryEndTime = DateTime.UtcNow;
            var queryLatency = (queryEndTime - startTime).TotalMilliseconds;

            // Success requires a non-null result and an empty Error; a result that carries an
            // Error string goes to the failure branch.
            if (serverData != null && string.IsNullOrEmpty(serverData.Error))
            {
                if (!string.IsNullOrEmpty(serverData.ServerName))
                {
                    ServerName = serverData.ServerName;
                }

                // A ping of zero or less counts as no measurement.
                if (serverData.Ping > 0)
                {
                    PingText = $"{serverData.Ping} ms";
                }
                else
                {
                    PingText = "N/A";
                }

                QueryLatencyText = $"{queryLatency:F0} ms";
                QueryStatusText = "Query successful";
                QueryStatusColor = Brushes.Green;

                // Awaited, so _isQuerying stays true until the mod names have loaded.
                await LoadModsFromQueryAsync(serverData);
            }
            else
            {
                // Shows the server's own error text when there is one, or "Query failed" for a
                // null result; latency is still reported.
                QueryStatusText = serverData?.Error ?? "Query failed";
                QueryStatusColor = Brushes.Red;
                QueryLatencyText = $"{queryLatency:F0} ms";

                if (IsImportMode)
                {
                    ModsStatusText = "Server query failed. You can still import, but server details will be limited.";
                    ShowModsStatus = true;
                }
            }
        }
        catch (Exception ex)
        {
            // On an exception PingText and QueryLatencyText keep the "N/A" values set at the
            // start.
            _logger?.LogError(ex, "Error querying server {IpAddress}:{QueryPort}", IpAddress, QueryPort);
            QueryStatusText = $"Error: {ex.Message}";
            QueryStatusColor = Brushes.Red;
        }
        finally
        {
            _isQuerying = false;
        }
    }

    private void LoadModsFromServer(Database.ServerDisplayDto server)
    {
        Mods.Clear();
        ShowModsStatus = false;

        if (server.Mods == null || server.Mods.Count == 0)
        {
            ModsStatusText = "No mods required";
            ShowModsStatus = true;
            return;
        }

        // Only entries with a positive id are kept. For mods [A id 5, unnamed id 7, "B" id 0], A
        // is listed at once, 7 goes to name lookup, and B is dropped.
        var modsWithNames = server.Mods.Where(m => m.WorkshopId > 0 && !string.IsNullOrWhiteSpace(m.Name)).ToList();
        foreach (var mod in modsWithNames)
        {
            Mods.Add(new ServerModDisplayItem
            {
                Name = mod.Name!,
                WorkshopId = (long)mod.WorkshopId
            });
        }

        var modsWithoutNames = server.Mods.Where(m => m.WorkshopId > 0 && string.IsNullOrWhiteSpace(m.Name)).Select(m => (long)m.WorkshopId).ToList();
        if (modsWithoutNames.Count > 0)
        {
            // LoadModNamesAsync keeps the named rows added above and appends rows for the unnamed
            // ids.
            _ = LoadModNamesAsync(modsWithoutNames);
        }
        else if (Mods.Count == 0)
        {
            // Reached when every entry had a non-positive id, so nothing was listed.
            ModsStatusText = "No mods required";
            ShowModsStatus = true;
        }
    }

    private async Task LoadModsFromQueryAsync(ServerData serverData)
    {
        Mods.Clear();
        ShowModsStatus = false;

        if (serverData.Mods == null || serverData.Mods.Count == 0)
        {
            ModsStatusText = "No mods required";
            ShowModsStatus = true;
            return;
        }

        // Every reported id is passed on unfiltered, and the awaited lookup builds all rows.
        var workshopIds = serverData.Mods.Select(m => (long)m.WorkshopId).ToList();
        await LoadModNamesAsync(workshopIds);
    }

    /// <summary>
    /// Appends one row per input id, in input order, so a repeated id gives a repeated row. The
    /// loading text stays visible until the rows are added.
    /// </summary>
    private async Task LoadModNamesAsync(List<long> workshopIds)
    {
        ShowModsStatus = true;
        ModsStatusText = $"Loading {workshopIds.Count} mod name(s)...";

        try
        {
            var modNames = new Dictionary<long, string>();

            // A Steam failure is logged and swallowed, so the rows still appear with fallback
            // names.
            if (_steamApiService != null && workshopIds.Count > 0)
            {
                try
                {
                    var steamModDetails = await _steamApiService.GetModDetailsAsync(workshopIds);
                    foreach (var kvp in steamModDetails)
                    {
                        // Empty titles are skipped so that those ids get the fallback label.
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

            foreach (var workshopId in workshopIds)
            {
                var name = modNames.TryGetValue(workshopId, out var modName) && !string.IsNullOrEmpty(modName)
                    ? modName
                    : $"Workshop Item {workshopId}";

                Mods.Add(new ServerModDisplayItem
                {
                    Name = name,
                    WorkshopId = workshopId
                });
            }

            ShowModsStatus = false;
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Error loading mod names");
            ModsStatusText = "Error loading mod names";
            // This outer failure recolors the query status indicator, while the message goes to
            // the mods status text.
            QueryStatusColor = Brushes.Orange;
        }
    }

    private void Import_Click(object sender, RoutedEventArgs e)
    {
        // Setting DialogResult requires the window to have been opened with ShowDialog; true tells
        // the caller to import.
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

    /// <summary>
    /// Returns false and raises nothing when the default comparer finds the value unchanged;
    /// otherwise it stores the value, notifies, and returns true.
    /// </summary>
    protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
            return false;

        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }
}
