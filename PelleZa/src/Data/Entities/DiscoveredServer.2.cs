/*
 * Holds one cached game server record as a bindable object. Each stored field sits behind a
 * property whose setter goes through SetProperty, which raises PropertyChanged only when the value
 * actually changes. ListNames is excluded from mapping and feeds two read-only text properties,
 * ListDisplayText and ListTooltipText. Because those two have no setters of their own, the
 * ListNames setter raises their notifications as well. Assigning a new list to ListNames, rather
 * than editing the current one in place, is what refreshes bound views.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations.Schema;
using System.Runtime.CompilerServices;

namespace PelleZa.Data.Entities;

/// <summary>
/// Cached entry for a discovered game server.
/// </summary>
public class DiscoveredServer : INotifyPropertyChanged
{
    private int _id;
    private string _serverIp = string.Empty;
    private int _serverPort;
    private string _friendlyName = string.Empty;
    private string _aboutText = string.Empty;
    private string _websiteUrl = string.Empty;
    private string _discordInvite = string.Empty;
    /// <summary>
    /// New instances start as PvP, English and live (see _isLive below), while most other strings
    /// start empty. _addedBySteamId has no initializer and so starts null.
    /// </summary>
    private string _serverType = "PvP";
    private bool _hasAiEncounters;
    private string _language = "English";
    private string _serverGroup = string.Empty;
    private string _clientGroup = string.Empty;
    private string _mapName = string.Empty;
    private bool _isVerified;
    private bool _isLive = true;
    private DateTime _addedDate;
    private DateTime _updatedDate;
    private DateTime? _verifiedAt;
    private DateTime _lastSyncedAt;
    private string _addedBySteamId;
    private DateTime? _lastOnlineAt;
    private int _consecutiveOfflineDays;
    private DateTime? _rebootTimeUtc;
    private int? _rebootIntervalMinutes;
    /// <summary>
    /// Starts as an empty list, and the ListNames setter swaps an assigned null for a new empty
    /// list, so in normal use the derived text properties always have a list to count.
    /// </summary>
    private List<string> _listNames = new List<string>();

    public int Id { get => _id; set => SetProperty(ref _id, value); }
    public string ServerIp { get => _serverIp; set => SetProperty(ref _serverIp, value); }
    public int ServerPort { get => _serverPort; set => SetProperty(ref _serverPort, value); }
    public string FriendlyName { get => _friendlyName; set => SetProperty(ref _friendlyName, value); }
    public string AboutText { get => _aboutText; set => SetProperty(ref _aboutText, value); }
    public string WebsiteUrl { get => _websiteUrl; set => SetProperty(ref _websiteUrl, value); }
    public string DiscordInvite { get => _discordInvite; set => SetProperty(ref _discordInvite, value); }
    public string ServerType { get => _serverType; set => SetProperty(ref _serverType, value); }
    public bool HasAiEncounters { get => _hasAiEncounters; set => SetProperty(ref _hasAiEncounters, value); }
    public string Language { get => _language; set => SetProperty(ref _language, value); }
    public string ServerGroup { get => _serverGroup; set => SetProperty(ref _serverGroup, value); }
    public string ClientGroup { get => _clientGroup; set => SetProperty(ref _clientGroup, value); }
    public string MapName { get => _mapName; set => SetProperty(ref _mapName, value); }
    public bool IsVerified { get => _isVerified; set => SetProperty(ref _isVerified, value); }
    public bool IsLive { get => _isLive; set => SetProperty(ref _isLive, value); }
    public DateTime AddedDate { get => _addedDate; set => SetProperty(ref _addedDate, value); }
    public DateTime UpdatedDate { get => _updatedDate; set => SetProperty(ref _updatedDate, value); }
    public DateTime? VerifiedAt { get => _verifiedAt; set => SetProperty(ref _verifiedAt, value); }
    public DateTime LastSyncedAt { get => _lastSyncedAt; set => SetProperty(ref _lastSyncedAt, value); }
    public string AddedBySteamId { get => _addedBySteamId; set => SetProperty(ref _addedBySteamId, value); }
    public DateTime? LastOnlineAt { get => _lastOnlineAt; set => SetProperty(ref _lastOnlineAt, value); }
    public int ConsecutiveOfflineDays { get => _consecutiveOfflineDays; set => SetProperty(ref _consecutiveOfflineDays, value); }
    public DateTime? RebootTimeUtc { get => _rebootTimeUtc; set => SetProperty(ref _rebootTimeUtc, value); }
    public int? RebootIntervalMinutes { get => _rebootIntervalMinutes; set => SetProperty(ref _rebootIntervalMinutes, value); }

    [NotMapped]
    public List<string> ListNames 
    { 
        get => _listNames; 
        set 
        {
            // Null is replaced with a fresh empty list before the comparison. That list is a new
            // reference, so assigning null always counts as a change and raises all three
            // notifications. Adding to or removing from the current list keeps the same reference,
            // so no notification fires until a different list is assigned.
            if (SetProperty(ref _listNames, value ?? new List<string>()))
            {
                // Notify dependent properties when collection changes
                OnPropertyChanged(nameof(ListDisplayText));
                OnPropertyChanged(nameof(ListTooltipText));
            }
        }
    }

    [NotMapped]
    public string ListDisplayText
    {
        // Picks a short label from the list count. No entries gives an empty string, one entry
        // shows its name, and more than one shows the count; for example, three names give "3
        // lists".
        get
        {
            if (_listNames == null || _listNames.Count == 0)
                return string.Empty;
            else if (_listNames.Count == 1)
                return _listNames[0];
            else
                return $"{_listNames.Count} lists";
        }
    }

    [NotMapped]
    public string ListTooltipText
    {
        // Uses the same count cases as ListDisplayText but gives fuller text. Zero gives a fixed
        // message, one gives the name, and several are joined one per line; for example, names A
        // and B give A, a newline, then B.
        get
        {
            if (_listNames == null || _listNames.Count == 0)
                return "Not in any lists";
            else if (_listNames.Count == 1)
                return _listNames[0];
            else
                return string.Join("\n", _listNames);
        }
    }

    public event PropertyChangedEventHandler PropertyChanged;

    /// <summary>
    /// Raises PropertyChanged with the calling member's name unless a name is passed. The ListNames
    /// setter passes the derived property names explicitly.
    /// </summary>
    protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

    /// <summary>
    /// Compares using the type's default equality, which is value equality for ints, bools, strings
    /// and DateTimes and reference equality for the list. It stores and notifies only on a
    /// difference, and returns whether it did so. For example, setting ServerPort to 2302 twice
    /// raises a single event.
    /// </summary>
    protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
    {
        if (System.Collections.Generic.EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }
}
