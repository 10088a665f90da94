/*
 * Represents one locally tracked workshop mod with its Steam metadata, version stamps, cached
 * hashes, sizes and download flags. Every setter routes through SetProperty, so a bound view
 * updates when any single value changes, and assigning an equal value raises nothing.
 * FormatVersionId is the only logic here. It relabels the given time as UTC without shifting its
 * clock fields, then prints it with the invariant culture. The stamp is therefore fixed-width and
 * sorts as text in time order, and a local time passed in is stamped as though it were already
 * UTC.
 */
using System.ComponentModel;
using System.Globalization;

namespace PelleZa.Data.Entities;

/// <summary>
/// Client-only: a local mod-library entry, never synced to or from the Welvaren API.
/// One row per Steam Workshop item — holds Steam metadata, cached hashes and
/// download state.
/// </summary>
public class InstalledMod : INotifyPropertyChanged
{
    private long _workshopId;
    private string _steamName;
    private string _steamAuthor;
    private string _steamDescription;
    private string _steamVersion;
    private long _steamFileSize;
    private int _dayZVersion;
    private DateTime? _steamLastUpdated;
    /// <summary>
    /// Both version stamps are nullable strings, so null stands for an unknown stamp, and
    /// SetProperty compares them by content.
    /// </summary>
    private string? _steamVersionIdUtc;
    private string? _installedVersionUtc;
    private string _installationPath;
    private uint _modHash;
    private string? _fastHash;
    private long _localFileSize;
    /// <summary>
    /// Nullable, so a row can exist before any directory timestamp is recorded.
    /// </summary>
    private DateTime? _directoryLastWriteTime;
    private bool _isManagedByUs;
    private bool _hasUpdate;
    private bool _isDownloading;
    private DateTime? _installDate;
    private DateTime _lastRefreshed;

    public long WorkshopId
    {
        get => _workshopId;
        set => SetProperty(ref _workshopId, value);
    }

    /// <summary>Steam display name.</summary>
    public string SteamName
    {
        get => _steamName;
        set => SetProperty(ref _steamName, value);
    }

    public string SteamAuthor
    {
        get => _steamAuthor;
        set => SetProperty(ref _steamAuthor, value);
    }

    public string SteamDescription
    {
        get => _steamDescription;
        set => SetProperty(ref _steamDescription, value);
    }

    public string SteamVersion
    {
        get => _steamVersion;
        set => SetProperty(ref _steamVersion, value);
    }

    public long SteamFileSize
    {
        get => _steamFileSize;
        set => SetProperty(ref _steamFileSize, value);
    }

    public int DayZVersion
    {
        get => _dayZVersion;
        set => SetProperty(ref _dayZVersion, value);
    }

    public DateTime? SteamLastUpdated
    {
        get => _steamLastUpdated;
        set => SetProperty(ref _steamLastUpdated, value);
    }

    public string? SteamVersionIdUtc
    {
        get => _steamVersionIdUtc;
        set => SetProperty(ref _steamVersionIdUtc, value);
    }

    public string? InstalledVersionUtc
    {
        get => _installedVersionUtc;
        set => SetProperty(ref _installedVersionUtc, value);
    }

    /// <summary>
    /// Short <c>yyyy-MM-dd-HH-mm-ss</c> rendering of a Steam workshop update
    /// instant, treated as UTC.
    /// </summary>
    public static string FormatVersionId(DateTime steamTimeUpdated) =>
        DateTime.SpecifyKind(steamTimeUpdated, DateTimeKind.Utc).ToString("yyyy-MM-dd-HH-mm-ss", CultureInfo.InvariantCulture);

    public string InstallationPath
    {
        get => _installationPath;
        set => SetProperty(ref _installationPath, value);
    }

    public uint ModHash
    {
        get => _modHash;
        set => SetProperty(ref _modHash, value);
    }

    public string? FastHash
    {
        get => _fastHash;
        set => SetProperty(ref _fastHash, value);
    }

    public long LocalFileSize
    {
        get => _localFileSize;
        set => SetProperty(ref _localFileSize, value);
    }

    public DateTime? DirectoryLastWriteTime
    {
        get => _directoryLastWriteTime;
        set => SetProperty(ref _directoryLastWriteTime, value);
    }

    public bool IsManagedByUs
    {
        get => _isManagedByUs;
        set => SetProperty(ref _isManagedByUs, value);
    }

    public bool HasUpdate
    {
        get => _hasUpdate;
        set => SetProperty(ref _hasUpdate, value);
    }

    public bool IsDownloading
    {
        get => _isDownloading;
        set => SetProperty(ref _isDownloading, value);
    }

    public DateTime? InstallDate
    {
        get => _installDate;
        set => SetProperty(ref _installDate, value);
    }

    public DateTime LastRefreshed
    {
        get => _lastRefreshed;
        set => SetProperty(ref _lastRefreshed, value);
    }

    /// <summary>
    /// Every property, including the download and update flags, announces itself through this
    /// event, so handlers fire on whatever thread performs the assignment.
    /// </summary>
    public event PropertyChangedEventHandler? PropertyChanged;

    protected virtual void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

    /// <summary>
    /// Equal values are dropped without an event. CallerMemberName fills in the property name, so
    /// setters pass only the field and the value. Returns true when the value was stored and
    /// announced.
    /// </summary>
    protected bool SetProperty<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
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
