/*
 * Holds the Steam workshop metadata and local install state of one mod as a bindable object. Every
 * public property reads its backing field and writes through SetProperty, so a PropertyChanged
 * event is raised only when an assignment actually changes the stored value. Nothing else in the
 * class acts on these values; it is a plain state holder that listeners observe.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace PelleZa.Data.Entities;

public class InstalledMod : INotifyPropertyChanged
{
	private long _workshopId;
	/// <summary>
	/// String fields have no initializer, so they stay null until assigned even though they are
	/// declared non-nullable.
	/// </summary>
	private string _steamName;
	private string _steamAuthor;
	private string _steamDescription;
	private string _steamVersion;
	private long _steamFileSize;
	private int _dayZVersion;
	private DateTime? _steamLastUpdated = null;
	private string _steamVersionIdUtc;
	private string _installationPath;
	private uint _modHash;
	private string _fastHash;
	private long _localFileSize;
	private DateTime? _directoryLastWriteTime;
	private bool _isManagedByUs;
	private bool _hasUpdate;
	private bool _isDownloading = false;
	private DateTime? _installDate;
	private DateTime _lastRefreshed;

	public long WorkshopId
	{
		get => _workshopId;
		set => SetProperty(ref _workshopId, value);
	}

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

	public string SteamVersionIdUtc
	{
		get => _steamVersionIdUtc;
		set => SetProperty(ref _steamVersionIdUtc, value);
	}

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

	public string FastHash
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

	public event PropertyChangedEventHandler? PropertyChanged;

	/// <summary>
	/// Callers may omit the name, and [CallerMemberName] then fills in the calling member's name;
	/// SetProperty passes its own name through explicitly.
	/// </summary>
	protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
	{
		// With no subscribers the null-conditional call does nothing, so setting properties on an
		// unobserved instance is harmless.
		PropertyChanged?.Invoke(this, new(propertyName));
	}

	/// <summary>
	/// EqualityComparer&lt;T&gt;.Default compares by value for strings and nullable dates, so null
	/// equals null and equal text equals equal text. For example, setting HasUpdate to true when it
	/// is already true returns false and raises nothing.
	/// </summary>
	protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
	{
		if (EqualityComparer<T>.Default.Equals(field, value))
		{
			return false;
		}

		// The field is stored before the event fires so handlers that read the getter see the new
		// value.
		field = value;
		OnPropertyChanged(propertyName);
		return true;
	}
}
