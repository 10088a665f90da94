/*
 * Holds one server-browser row plus its live scoreboard values, and tells bound views about every
 * change so cells repaint one at a time. Every setter goes through SetProperty, which stores the
 * value and raises PropertyChanged only when it actually differs. Setters whose value feeds a
 * computed display property also raise that property's name, because computed members have no
 * field of their own and would otherwise stay stale on screen. Members marked NotMapped stay out
 * of the EF Core table and live only for the session. DiscoveredServerMod rows attach to a server
 * through DiscoveredServerId.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Runtime.CompilerServices;
using PelleZa.Services.Dlc;

namespace PelleZa.Data.Entities;

/// <summary>
/// Local DB row mirroring one <c>discovered_servers</c> row on the API server.
/// INotifyPropertyChanged so <see cref="PingMs"/> (and the other live
/// scoreboard columns) repaint in place when the query-port poller writes
/// new values — avoids a full-list reset (and scroll-to-top) on every tick.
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
    /// Starts as "PvE", so a new row shows the PvE badge before any type is assigned.
    /// </summary>
    private string _serverType = "PvE";
    private bool _hasAiEncounters;
    private bool _isRoleplay;
    private DateTime? _wipeDate;
    private bool _isInMyServers;
    private int? _queryPort;
    private int _requiredDlcFlags;
    private string _countryCode = string.Empty;
    private string _language = "English";
    private string _serverGroup = string.Empty;
    private string _clientGroup = string.Empty;
    private string _mapName = string.Empty;
    private int _playerCount;
    private int _maxPlayers;
    private int _queueCount;
    private int _pingMs;
    private bool _hasLiveData;
    private bool _isPossiblyDead;
    private bool _isVerified;
    /// <summary>
    /// Starts true, unlike the other flags, so a freshly created row counts as live until told
    /// otherwise.
    /// </summary>
    private bool _isLive = true;
    private DateTime _addedDate;
    private DateTime _updatedDate;
    private DateTime? _verifiedAt;
    private DateTime _lastSyncedAt;
    private string _addedBySteamId = string.Empty;
    private DateTime? _lastOnlineAt;
    private int _consecutiveOfflineDays;
    private DateTime? _rebootTimeUtc;
    private int? _rebootIntervalMinutes;
    private string _ownerSteamId = string.Empty;
    private bool _isCurrentUserEditor;
    /// <summary>
    /// Starts as an empty list, so the list display properties have a list to read before any
    /// assignment.
    /// </summary>
    private List<string> _listNames = new();
    private bool _autoName;
    private DateTime? _lastNameUpdateAttempt;
    private string _modsSearchText = string.Empty;
    private int _modCount;

    public int Id
    {
        get => _id;
        set => SetProperty(ref _id, value);
    }

    public string ServerIp
    {
        get => _serverIp;
        set => SetProperty(ref _serverIp, value);
    }

    public int ServerPort
    {
        get => _serverPort;
        set => SetProperty(ref _serverPort, value);
    }

    public string FriendlyName
    {
        get => _friendlyName;
        set => SetProperty(ref _friendlyName, value);
    }

    public string AboutText
    {
        get => _aboutText;
        set => SetProperty(ref _aboutText, value);
    }

    public string WebsiteUrl
    {
        get => _websiteUrl;
        set => SetProperty(ref _websiteUrl, value);
    }

    public string DiscordInvite
    {
        get => _discordInvite;
        set => SetProperty(ref _discordInvite, value);
    }

    public string ServerType
    {
        get => _serverType;
        set
        {
            // TypeBadge is computed from both ServerType and IsRoleplay. It is re-announced only
            // when the stored type really changed.
            if (SetProperty(ref _serverType, value))
            {
                OnPropertyChanged(nameof(TypeBadge));
            }
        }
    }

    public bool HasAiEncounters
    {
        get => _hasAiEncounters;
        set => SetProperty(ref _hasAiEncounters, value);
    }

    public bool IsRoleplay
    {
        get => _isRoleplay;
        set
        {
            // IsRoleplay also feeds TypeBadge, so both setters must raise it. Dropping either
            // notification leaves a stale badge in the grid.
            if (SetProperty(ref _isRoleplay, value))
            {
                OnPropertyChanged(nameof(TypeBadge));
            }
        }
    }

    // Public server-browser fields. Nullable because older API versions (and
    // servers never queried under the new scheme) send null; WipeDate is
    // always a UTC instant in transit.
    public DateTime? WipeDate
    {
        get => _wipeDate;
        set
        {
            // WipeDate drives both IsRecentlyWiped and WipeBadge, so both names are raised
            // together whenever the date changes.
            if (SetProperty(ref _wipeDate, value))
            {
                OnPropertyChanged(nameof(IsRecentlyWiped));
                OnPropertyChanged(nameof(WipeBadge));
            }
        }
    }

    public string TypeBadge
    {
        get
        {
            // Matching ignores case and surrounding spaces, and null is treated as empty. For
            // example, " PVP " maps to "PvP", and all four mixed-mode spellings collapse to
            // "PvEvP".
            var baseType = (ServerType ?? string.Empty).Trim().ToLowerInvariant() switch
            {
                "pve" => "PvE",
                "pvp" => "PvP",
                "pvevp" or "pve with pvp zones" or "pvp zones" or "weekend pvp" => "PvEvP",
                _ => string.Empty,
            };
            // Unrecognised types fall back. With IsRoleplay set the badge is just "RP" and the raw
            // type is dropped. Without it the raw ServerType is shown as stored, so "Hardcore"
            // stays "Hardcore" and an empty type gives an empty badge.
            if (string.IsNullOrEmpty(baseType))
            {
                return IsRoleplay ? "RP" : (ServerType ?? string.Empty);
            }

            // A recognised type plus roleplay gets a suffix: "pvp" with IsRoleplay true gives "PvP
            // RP".
            return IsRoleplay ? $"{baseType} RP" : baseType;
        }
    }

    public bool IsRecentlyWiped
    {
        get
        {
            if (WipeDate == null)
            {
                return false;
            }

            // ToUniversalTime leaves a value of Kind Utc unchanged but shifts a Local or
            // Unspecified value from the machine's zone, so the window test below runs entirely in
            // UTC.
            var wipeUtc = WipeDate.Value.ToUniversalTime();
            var now = DateTime.UtcNow;
            // A wipe in the future fails the first test. A wipe exactly 14 days old still counts,
            // while one a moment older does not. Nothing raises a notification when the window
            // lapses, so a shown badge only updates when WipeDate is set again.
            return wipeUtc <= now && now - wipeUtc <= TimeSpan.FromDays(14);
        }
    }

    public string WipeBadge => IsRecentlyWiped ? "WIPE" : string.Empty;

    /// <summary>
    /// Client-only: true when this row exists in at least one local user
    /// server list. Not mapped to any DB column.
    /// </summary>
    [NotMapped]
    public bool IsInMyServers
    {
        get => _isInMyServers;
        set => SetProperty(ref _isInMyServers, value);
    }

    public int? QueryPort
    {
        get => _queryPort;
        set => SetProperty(ref _queryPort, value);
    }

    public int RequiredDlcFlags
    {
        get => _requiredDlcFlags;
        set
        {
            // DlcBadge is recalculated from RequiredDlcFlags on every read, so this notification
            // is what makes it refresh on screen.
            if (SetProperty(ref _requiredDlcFlags, value))
            {
                OnPropertyChanged(nameof(DlcBadge));
            }
        }
    }

    /// <summary>
    /// Badge text for the DLCs in <see cref="RequiredDlcFlags"/>. Computed on the
    /// fly (no DB column).
    /// </summary>
    [NotMapped]
    public string DlcBadge => DayZDlcCatalogue.Badge(RequiredDlcFlags, DayZDlcCatalogue.LocaliseOrKey);

    public string CountryCode
    {
        get => _countryCode;
        set => SetProperty(ref _countryCode, value);
    }

    /// <summary>
    /// Client-only (not a Welvaren API / DB column): filled from live server
    /// queries.
    /// </summary>
    [NotMapped]
    public int PlayerCount
    {
        get => _playerCount;
        set
        {
            // PlayerCount and MaxPlayers are both rendered inside PlayerCountText, so each setter
            // re-raises it.
            if (SetProperty(ref _playerCount, value))
            {
                OnPropertyChanged(nameof(PlayerCountText));
            }
        }
    }

    [NotMapped]
    public int MaxPlayers
    {
        get => _maxPlayers;
        set
        {
            if (SetProperty(ref _maxPlayers, value))
            {
                OnPropertyChanged(nameof(PlayerCountText));
            }
        }
    }

    /// <summary>
    /// Number of players in the login queue, when the server reports one. Not
    /// mapped to any API/DB column. Drives the scoreboard "+N" badge.
    /// </summary>
    [NotMapped]
    public int QueueCount
    {
        get => _queueCount;
        set
        {
            // The queue size feeds three display members (the combined player text, the "+N" text
            // and the HasQueue flag), so all three are raised together.
            if (SetProperty(ref _queueCount, value))
            {
                OnPropertyChanged(nameof(PlayerCountText));
                OnPropertyChanged(nameof(QueueText));
                OnPropertyChanged(nameof(HasQueue));
            }
        }
    }

    /// <summary>
    /// Reads the field directly and ignores HasLiveData and IsPossiblyDead. QueueText does check
    /// both, so the two can disagree for a row flagged possibly dead.
    /// </summary>
    [NotMapped]
    public bool HasQueue => _queueCount > 0;

    [NotMapped]
    public int PingMs
    {
        get => _pingMs;
        set
        {
            if (SetProperty(ref _pingMs, value))
            {
                OnPropertyChanged(nameof(PingText));
            }
        }
    }

    /// <summary>
    /// Whether usable live server data has arrived this session. Not mapped to
    /// any Welvaren API/DB column. Without this flag "0/0" is ambiguous — it is
    /// either a genuinely empty server or one that was never queried.
    /// </summary>
    [NotMapped]
    public bool HasLiveData
    {
        get => _hasLiveData;
        set
        {
            // HasLiveData decides whether the three text columns show numbers or blanks, so all
            // three are re-raised when it flips.
            if (SetProperty(ref _hasLiveData, value))
            {
                OnPropertyChanged(nameof(PlayerCountText));
                OnPropertyChanged(nameof(QueueText));
                OnPropertyChanged(nameof(PingText));
            }
        }
    }

    /// <summary>
    /// Local-only flag that this server is believed to no longer exist. Not
    /// mapped to any API/DB column.
    /// </summary>
    [NotMapped]
    public bool IsPossiblyDead
    {
        get => _isPossiblyDead;
        set
        {
            // IsPossiblyDead overrides live data in every text column: PlayerCountText becomes "—"
            // and PingText becomes "Offline?" even when counts are stored. A live row with 42 of
            // 60 players instead shows "42/60".
            if (SetProperty(ref _isPossiblyDead, value))
            {
                OnPropertyChanged(nameof(PlayerCountText));
                OnPropertyChanged(nameof(QueueText));
                OnPropertyChanged(nameof(PingText));
            }
        }
    }

    /// <summary>
    /// Display string for the scoreboard "P" column. Empty until the row has
    /// live data this session.
    /// </summary>
    [NotMapped]
    public string PlayerCountText => IsPossiblyDead ? "—" : (HasLiveData ? $"{PlayerCount}/{MaxPlayers}" : string.Empty);

    /// <summary>
    /// Shows text only for a row that has live data, is not flagged possibly dead and has a
    /// positive queue. A queue of 5 gives "+5", and zero or a negative value gives empty.
    /// </summary>
    [NotMapped]
    public string QueueText => !IsPossiblyDead && HasLiveData && QueueCount > 0 ? $"+{QueueCount}" : string.Empty;

    /// <summary>
    /// Possibly-dead wins over stored data. A live row with PingMs 37 shows "37 ms", and a row
    /// never queried this session shows blank.
    /// </summary>
    [NotMapped]
    public string PingText => IsPossiblyDead ? "Offline?" : (HasLiveData ? $"{PingMs} ms" : string.Empty);

    public string? Language
    {
        get => _language;
        set => SetProperty(ref _language, value);
    }

    public string ServerGroup
    {
        get => _serverGroup;
        set => SetProperty(ref _serverGroup, value);
    }

    public string? ClientGroup
    {
        get => _clientGroup;
        set => SetProperty(ref _clientGroup, value);
    }

    public string MapName
    {
        get => _mapName;
        set => SetProperty(ref _mapName, value);
    }

    public bool IsVerified
    {
        get => _isVerified;
        set => SetProperty(ref _isVerified, value);
    }

    public bool IsLive
    {
        get => _isLive;
        set => SetProperty(ref _isLive, value);
    }

    public DateTime AddedDate
    {
        get => _addedDate;
        set => SetProperty(ref _addedDate, value);
    }

    public DateTime UpdatedDate
    {
        get => _updatedDate;
        set => SetProperty(ref _updatedDate, value);
    }

    public DateTime? VerifiedAt
    {
        get => _verifiedAt;
        set => SetProperty(ref _verifiedAt, value);
    }

    public DateTime LastSyncedAt
    {
        get => _lastSyncedAt;
        set => SetProperty(ref _lastSyncedAt, value);
    }

    public string? AddedBySteamId
    {
        get => _addedBySteamId;
        set => SetProperty(ref _addedBySteamId, value);
    }

    public DateTime? LastOnlineAt
    {
        get => _lastOnlineAt;
        set => SetProperty(ref _lastOnlineAt, value);
    }

    public int ConsecutiveOfflineDays
    {
        get => _consecutiveOfflineDays;
        set => SetProperty(ref _consecutiveOfflineDays, value);
    }

    public DateTime? RebootTimeUtc
    {
        get => _rebootTimeUtc;
        set => SetProperty(ref _rebootTimeUtc, value);
    }

    public int? RebootIntervalMinutes
    {
        get => _rebootIntervalMinutes;
        set => SetProperty(ref _rebootIntervalMinutes, value);
    }

    public string OwnerSteamId
    {
        get => _ownerSteamId;
        set => SetProperty(ref _ownerSteamId, value);
    }

    /// <summary>Client-only: not sent to or from the server.</summary>
    [NotMapped]
    public bool IsCurrentUserEditor
    {
        get => _isCurrentUserEditor;
        set => SetProperty(ref _isCurrentUserEditor, value);
    }

    /// <summary>
    /// Client-only: names of the user's local server lists this server belongs
    /// to. Not mapped to any DB column.
    /// </summary>
    [NotMapped]
    public List<string> ListNames
    {
        get => _listNames;
        set
        {
            // A null assignment is turned into an empty list, so nothing assigned here is null.
            // Lists compare by reference: assigning a new list with the same names still notifies,
            // but adding to the current list in place raises nothing. Callers must therefore
            // assign a new list for the grid to refresh.
            if (SetProperty(ref _listNames, value ?? []))
            {
                OnPropertyChanged(nameof(ListDisplayText));
                OnPropertyChanged(nameof(ListTooltipText));
            }
        }
    }

    /// <summary>Short form for the grid cell: the name itself or, for multiple, a count.</summary>
    [NotMapped]
    public string ListDisplayText => _listNames == null || _listNames.Count == 0
        ? string.Empty
        : (_listNames.Count == 1 ? _listNames[0] : $"{_listNames.Count} lists");

    /// <summary>
    /// One list gives its name, several give one name per line, and none gives "Not in any lists".
    /// For example, ["A","B"] becomes "A\nB" here, while the grid cell shows "2 lists".
    /// </summary>
    [NotMapped]
    public string ListTooltipText => _listNames == null || _listNames.Count == 0
        ? "Not in any lists"
        : (_listNames.Count == 1 ? _listNames[0] : string.Join("\n", _listNames));

    /// <summary>
    /// When true, the local name follows the server's reported hostname.
    /// Local-only; not mapped to any API/DB column.
    /// </summary>
    [NotMapped]
    public bool AutoName
    {
        get => _autoName;
        set => SetProperty(ref _autoName, value);
    }

    /// <summary>
    /// Local-only bookkeeping for <see cref="AutoName"/> — the last time a
    /// rename attempt ran for this server. Not mapped to any API/DB column.
    /// </summary>
    [NotMapped]
    public DateTime? LastNameUpdateAttempt
    {
        get => _lastNameUpdateAttempt;
        set => SetProperty(ref _lastNameUpdateAttempt, value);
    }

    /// <summary>
    /// Searchable text built from this server's mod names.
    /// </summary>
    public string ModsSearchText
    {
        get => _modsSearchText;
        set => SetProperty(ref _modsSearchText, value);
    }

    /// <summary>
    /// Number of <see cref="DiscoveredServerMod"/> rows reported for this server.
    /// </summary>
    public int ModCount
    {
        get => _modCount;
        set => SetProperty(ref _modCount, value);
    }

    /// <summary>
    /// A plain auto-property: it is not persisted, starts null rather than empty, and raises no
    /// PropertyChanged when replaced.
    /// </summary>
    [NotMapped]
    public List<DiscoveredServerMod>? PendingMods { get; set; }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Handlers run synchronously on whichever thread called the setter.
    /// </summary>
    protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

    /// <summary>
    /// Uses the default equality comparer, so strings and nullable values compare by content while
    /// lists compare by identity. CallerMemberName supplies the calling property's name. Returns
    /// true only when a new value was stored and announced, which is the cue setters use to raise
    /// their dependent names.
    /// </summary>
    protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }

        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }
}

/// <summary>
/// Local child rows for <see cref="DiscoveredServer"/>; mirrors
/// <c>discovered_server_mods</c> on the API server.
/// </summary>
public class DiscoveredServerMod
{
    [Key]
    public int Id { get; set; }

    /// <summary>
    /// Together with the ForeignKey attribute on the navigation below, this column ties each mod
    /// row to one server row.
    /// </summary>
    [Required]
    public int DiscoveredServerId { get; set; }

    [Required]
    public long WorkshopId { get; set; }

    [Required]
    [MaxLength(255)]
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// Stored exactly as given, and nothing in this class checks for gaps or duplicates.
    /// </summary>
    public int LoadOrder { get; set; }

    [ForeignKey(nameof(DiscoveredServerId))]
    public virtual DiscoveredServer? DiscoveredServer { get; set; }
}
