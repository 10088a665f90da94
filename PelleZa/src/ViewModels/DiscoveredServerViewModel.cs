/*
 * Wraps one discovered game server for the server browser, exposing its fields together with
 * display strings for player count, mod count and track name. The view model keeps a single
 * DiscoveredServerInfo object: refreshes copy new values into it, and UpdateMods replaces both the
 * observable Mods collection and the info's mod list. Expansion and mod-status loading flags are
 * plain bindable state that other code sets. Text is localized through the application's service
 * provider, with English fallbacks.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using PelleZa.DataContracts;
using PelleZa.Models;
using PelleZa.Services;

namespace PelleZa.ViewModels;

/// <summary>
/// ViewModel for displaying a discovered server in the browser
/// </summary>
public class DiscoveredServerViewModel : INotifyPropertyChanged
{
    private readonly DiscoveredServerInfo _serverInfo;
    private bool _isExpanded;
    private bool _isLoadingModStatus;
    /// <summary>
    /// Starts as null until some caller assigns a status message.
    /// </summary>
    private string _modStatusMessage = null!;

    public DiscoveredServerViewModel(DiscoveredServerInfo serverInfo)
    {
        _serverInfo = serverInfo ?? throw new ArgumentNullException(nameof(serverInfo));
        // Starts empty even when the server info already lists mods; it is filled only by
        // UpdateMods, while ModCount reads the info's own list, so the two can differ until then.
        Mods = new ObservableCollection<ServerModViewModel>();
    }

    #region Properties

    public string ServerName => _serverInfo.ServerName;
    public string IpAddress => _serverInfo.IpAddress;
    public int GamePort => _serverInfo.GamePort;
    public int QueryPort => _serverInfo.QueryPort;
    public DayZVersionType Version => _serverInfo.Version;
    public string VersionName
    {
        get
        {
            // Retail reuses the About screen's track key; any value outside the three named
            // versions shows "Unknown".
            return Version switch
            {
                DayZVersionType.Retail => Localize("About_Track_Retail", "Retail"),
                DayZVersionType.Experimental => Localize("DayZVersion_Experimental", "Experimental"),
                DayZVersionType.Internal => Localize("DayZVersion_Internal", "Internal"),
                _ => Localize("Common_Unknown", "Unknown")
            };
        }
    }
    public string Description => _serverInfo.Description;
    public int Players => _serverInfo.Players;
    public int MaxPlayers => _serverInfo.MaxPlayers;
    /// <summary>
    /// For example, 12 players on a 60-slot server shows "12/60".
    /// </summary>
    public string PlayersDisplay => $"{Players}/{MaxPlayers}";
    public int ModCount => _serverInfo.Mods.Count;
    public string ModCountDisplay
    {
        get
        {
            // With the fallbacks, 0 gives "No mods", 1 gives "1 mod" and 3 gives "3 mods".
            if (ModCount == 0)
                return Localize("ModDisplay_NoMods", "No mods");
            if (ModCount == 1)
                return string.Format(Localize("ModDisplay_ModCount_Singular_Format", "{0} mod"), ModCount);
            return string.Format(Localize("ModDisplay_ModCount_Plural_Format", "{0} mods"), ModCount);
        }
    }
    public bool HasMods => ModCount > 0;

    public bool IsExpanded
    {
        get => _isExpanded;
        set => SetProperty(ref _isExpanded, value);
    }

    public bool IsLoadingModStatus
    {
        get => _isLoadingModStatus;
        set => SetProperty(ref _isLoadingModStatus, value);
    }

    public string ModStatusMessage
    {
        get => _modStatusMessage;
        set => SetProperty(ref _modStatusMessage, value);
    }

    public ObservableCollection<ServerModViewModel> Mods { get; }

    public DiscoveredServerInfo ServerInfo => _serverInfo;

    #endregion

    #region Methods

    /// <summary>
    /// Copies values into the existing info object instead of replacing it, so anything else
    /// holding that object sees the new values. The mod list is left alone, and the mod-count
    /// properties are not notified here.
    /// </summary>
    public void UpdateFrom(DiscoveredServerInfo serverInfo)
    {
        // A null refresh is ignored and the current values are kept.
        if (serverInfo == null)
            return;

        // Update underlying data
        _serverInfo.ServerName = serverInfo.ServerName;
        _serverInfo.IpAddress = serverInfo.IpAddress;
        _serverInfo.GamePort = serverInfo.GamePort;
        _serverInfo.QueryPort = serverInfo.QueryPort;
        _serverInfo.Version = serverInfo.Version;
        _serverInfo.Description = serverInfo.Description;
        _serverInfo.Players = serverInfo.Players;
        _serverInfo.MaxPlayers = serverInfo.MaxPlayers;
        _serverInfo.SteamId = serverInfo.SteamId;
        _serverInfo.AppId = serverInfo.AppId;
        _serverInfo.Map = serverInfo.Map;
        _serverInfo.IsPasswordProtected = serverInfo.IsPasswordProtected;
        _serverInfo.IsSecure = serverInfo.IsSecure;
        _serverInfo.IsDedicated = serverInfo.IsDedicated;

        // Notify UI to update
        OnPropertyChanged(nameof(ServerName));
        OnPropertyChanged(nameof(IpAddress));
        OnPropertyChanged(nameof(GamePort));
        OnPropertyChanged(nameof(QueryPort));
        OnPropertyChanged(nameof(Version));
        OnPropertyChanged(nameof(VersionName));
        OnPropertyChanged(nameof(Description));
        OnPropertyChanged(nameof(Players));
        OnPropertyChanged(nameof(MaxPlayers));
        OnPropertyChanged(nameof(PlayersDisplay));
    }

    public void UpdateMods(IEnumerable<ServerMod> mods)
    {
        Mods.Clear();
        // The input is materialised once, so it is enumerated a single time; a null argument
        // throws before any change is made.
        var modsList = mods.ToList();
        foreach (var mod in modsList)
        {
            Mods.Add(new ServerModViewModel(mod));
        }
        // The stored list is replaced after Mods has been rebuilt, and the three notifications
        // that follow make ModCount and its derived values refresh together.
        _serverInfo.Mods = modsList;
        OnPropertyChanged(nameof(ModCount));
        OnPropertyChanged(nameof(ModCountDisplay));
        OnPropertyChanged(nameof(HasMods));
    }

    #endregion

    #region INotifyPropertyChanged

    public event PropertyChangedEventHandler? PropertyChanged;

    protected virtual void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    private bool SetProperty<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
    {
        // Uses object.Equals, so value-type fields are boxed for the comparison and the behaviour
        // matches the usual equality for bool and string.
        if (Equals(field, value))
            return false;

        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    private static string Localize(string key, string fallback = "")
    {
        // Looks up the service on every call, so the text follows whichever localization service
        // is registered at that moment.
        var sp = (System.Windows.Application.Current as App)?.ServiceProvider;
        if (sp == null) return fallback;
        if (sp.GetService(typeof(PelleZa.Services.Localization.ILocalizationService)) is not PelleZa.Services.Localization.ILocalizationService loc)
            return fallback;

        var resolved = loc.GetString(key);
        return !string.IsNullOrWhiteSpace(resolved) && resolved != key ? resolved : fallback;
    }

    #endregion
}
