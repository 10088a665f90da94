/*
 * Represents one mod entry of a launch profile as a bindable entity. It is linked to its parent
 * through LocalLaunchProfileId and the matching navigation property, and its scalar setters notify
 * only on real changes.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Runtime.CompilerServices;

namespace PelleZa.Data.Entities;

/// <summary>
/// One mod entry inside a LocalLaunchProfile.
/// </summary>
public class LocalLaunchProfileMod : INotifyPropertyChanged
{
    private int _id;
    private int _localLaunchProfileId;
    /// <summary>
    /// Held as a 64-bit integer rather than an int.
    /// </summary>
    private long _workshopId;
    private int _sortOrder;
    /// <summary>
    /// New entries default to IsBase being true until it is set otherwise.
    /// </summary>
    private bool _isBase = true;

    [Key]
    public int Id { get => _id; set => SetProperty(ref _id, value); }

    [Required]
    public int LocalLaunchProfileId { get => _localLaunchProfileId; set => SetProperty(ref _localLaunchProfileId, value); }

    [Required]
    public long WorkshopId { get => _workshopId; set => SetProperty(ref _workshopId, value); }

    public int SortOrder { get => _sortOrder; set => SetProperty(ref _sortOrder, value); }

    public bool IsBase { get => _isBase; set => SetProperty(ref _isBase, value); }

    /// <summary>
    /// Navigation back to the owning profile. It is a plain auto-property, so assigning it raises
    /// no PropertyChanged, unlike the key above it.
    /// </summary>
    [ForeignKey(nameof(LocalLaunchProfileId))]
    public virtual LocalLaunchProfile LocalLaunchProfile { get; set; }

    public event PropertyChangedEventHandler PropertyChanged;

    protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

    protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
    {
        if (System.Collections.Generic.EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }
}
