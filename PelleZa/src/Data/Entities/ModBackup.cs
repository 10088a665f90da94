/*
 * Holds one backup record as a bindable object: identifiers, the backup and original paths, a
 * creation time, an active flag, a size and a flag named MoveOperation. Every property setter goes
 * through SetProperty, which raises PropertyChanged only on a real change of value.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace PelleZa.Data.Entities;

public class ModBackup : INotifyPropertyChanged
{
	private int _id;
	private long _workshopId;
	private uint _modHash;
	/// <summary>
	/// Both path fields start as empty strings, so they are non-null until something assigns null.
	/// </summary>
	private string _backupPath = string.Empty;
	private string _originalPath = string.Empty;
	private DateTime _createdAt;
	private bool _isActive;
	private long _backupSize;
	private bool _moveOperation;

	public int Id
	{
		get => _id;
		set => SetProperty(ref _id, value);
	}
	
	public long WorkshopId
	{
		get => _workshopId;
		set => SetProperty(ref _workshopId, value);
	}
	
	public uint ModHash
	{
		get => _modHash;
		set => SetProperty(ref _modHash, value);
	}
	
	public string BackupPath
	{
		get => _backupPath;
		set => SetProperty(ref _backupPath, value);
	}
	
	public string OriginalPath
	{
		get => _originalPath;
		set => SetProperty(ref _originalPath, value);
	}
	
	public DateTime CreatedAt
	{
		get => _createdAt;
		set => SetProperty(ref _createdAt, value);
	}
	
	public bool IsActive
	{
		get => _isActive;
		set => SetProperty(ref _isActive, value);
	}
	
	public long BackupSize
	{
		get => _backupSize;
		set => SetProperty(ref _backupSize, value);
	}
	
	public bool MoveOperation
	{
		get => _moveOperation;
		set => SetProperty(ref _moveOperation, value);
	}

	public event PropertyChangedEventHandler? PropertyChanged;

	/// <summary>
	/// Unlike the other entities, this overload has no [CallerMemberName], so every direct caller
	/// must pass the property name.
	/// </summary>
	protected virtual void OnPropertyChanged(string propertyName)
	{
		PropertyChanged?.Invoke(this, new(propertyName));
	}

	/// <summary>
	/// The "" default applies only if the compiler cannot supply a name; from a property setter it
	/// substitutes that property's name.
	/// </summary>
	protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string propertyName = "")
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
