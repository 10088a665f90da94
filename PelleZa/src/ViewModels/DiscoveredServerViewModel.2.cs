using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Collections.ObjectModel;
using System.Linq;
using PelleZa.DataContracts;
using PelleZa.Models;
using PelleZa.Services;

namespace PelleZa.ViewModels;

/// <summary>
/// ViewModel for a discovered server that can expand to show mods
/// </summary>
public class DiscoveredServerViewModel : INotifyPropertyChanged
{
    private readonly DiscoveredServerInfo _serverInfo;
    private bool _isExpanded = false;
    private bool _isLoadingModStatus = false;
    private string? _modStatusMessage;

    /// <summary>
    /// Constructor
    /// </summary>
    public DiscoveredServerViewModel(DiscoveredServerInfo serverInfo)
    {
        _serverInfo = serverInfo ?? throw new ArgumentNullException(nameof(serverInfo));
        Mods = new ObservableCollection<ServerModViewModel>();
    }

    /// <summary>
    /// Server name
    /// </summary>
    public string ServerName => _serverInfo.ServerName;

    /// <summary>
    /// Server IP address
    /// </summary>
    public string IpAddress => _serverInfo.IpAddress;

    /// <summary>
    /// Server game port
    /// </summary>
    public int GamePort => _serverInfo.GamePort;

    /// <summary>
    /// Server query port
    /// </summary>
    public int QueryPort => _serverInfo.QueryPort;

    /// <summary>
    /// Version type (Retail, Experimental, Internal)
    /// </summary>
    public DayZVersionType Version => _serverInfo.Version;

    /// <summary>
    /// Version name for display
    /// </summary>
    public string VersionName => Version switch
    {
        DayZVersionType.Retail => "Retail",
        DayZVersionType.Experimental => "Experimental",
        DayZVersionType.Internal => "Internal",
        _ => "Unknown"
    };

    /// <summary>
    /// Server description
    /// </summary>
    public string Description => _serverInfo.Description;

    /// <summary>
    /// Current players
    /// </summary>
    public int Players => _serverInfo.Players;

    /// <summary>
    /// Maximum players
    /// </summary>
    public int MaxPlayers => _serverInfo.MaxPlayers;

    /// <summary>
    /// Players display string (e.g. "10/60")
    /// </summary>
    public string PlayersDisplay => $"{Players}/{MaxPlayers}";

    /// <summary>
    /// Number of mods
    /// </summary>
    public int ModCount => _serverInfo.Mods.Count;

    /// <summary>
    /// Mod count display string
    /// </summary>
    public string ModCountDisplay => ModCount > 0 ? $"{ModCount} mod(s)" : "No mods";

    /// <summary>
    /// Whether the server has mods
    /// </summary>
    public bool HasMods => ModCount > 0;

    /// <summary>
    /// Whether the expander is expanded
    /// </summary>
    public bool IsExpanded
    {
        get => _isExpanded;
        set => SetProperty(ref _isExpanded, value);
    }

    /// <summary>
    /// Whether mod status is loading
    /// </summary>
    public bool IsLoadingModStatus
    {
        get => _isLoadingModStatus;
        set => SetProperty(ref _isLoadingModStatus, value);
    }

    /// <summary>
    /// Mod status message
    /// </summary>
    public string? ModStatusMessage
    {
        get => _modStatusMessage;
        set => SetProperty(ref _modStatusMessage, value);
    }

    /// <summary>
    /// List of mods with their installation status
    /// </summary>
    public ObservableCollection<ServerModViewModel> Mods { get; }

    /// <summary>
    /// Direct access to the underlying server info
    /// </summary>
    public DiscoveredServerInfo ServerInfo => _serverInfo;

    /// <summary>
    /// Replaces the mods with the given list
    /// </summary>
    public void UpdateMods(IEnumerable<ServerMod> mods)
    {
        Mods.Clear();
        // Materialized once so the same list both fills the collection and becomes the stored
        // Mods, and a lazy sequence is not enumerated twice.
        var modsList = mods.ToList();
        foreach (var mod in modsList)
        {
            Mods.Add(new ServerModViewModel(mod));
        }
        
        // CRITICAL: Update the ServerInfo.Mods so ModCount property works correctly
        // ModCount reads from _serverInfo.Mods.Count, so we must update it here
        _serverInfo.Mods = modsList;
        
        // These are computed properties with no setter, so change notifications must be raised by
        // hand after the list is replaced.
        OnPropertyChanged(nameof(ModCount));
        OnPropertyChanged(nameof(ModCountDisplay));
        OnPropertyChanged(nameof(HasMods));
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    private bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (Equals(field, value))
            return false;

        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }
}
