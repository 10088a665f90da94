/*
 * Stores launch profiles and their mod lists for EF Core. A profile optionally points to another
 * profile row, to a server and to a server group, each through a nullable key paired with a
 * navigation declared by ForeignKey. It owns its mods through the Mods collection, and each mod
 * row points back by LocalLaunchProfileId. Scalar properties raise PropertyChanged through
 * SetProperty only on a real change. The navigation properties and Mods are plain auto-properties
 * and raise nothing, so views bound to them do not refresh when they are replaced.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using PelleZa.Data.Enums;
using PelleZa.Services;

namespace PelleZa.Data.Entities;

/// <summary>
/// Client-only: a local mod-launch profile, never synced to or from the Welvaren API.
/// Depending on <see cref="IsTemplate"/> this row acts as either a reusable template
/// or a specific profile, and optionally points at a Server List entry
/// (<see cref="ServerId"/>) or inherits from its <see cref="ParentTemplate"/>.
/// </summary>
public class LocalLaunchProfile : INotifyPropertyChanged
{
    private int _id;
    private string _name = string.Empty;
    private DayZVersionType _dayZVersionType;
    private bool _isTemplate;
    private int? _parentTemplateId;
    private int? _serverId;
    private int? _serverGroupId;
    private FixModsBehavior? _fixModsBehaviorOverride;
    private bool _autoLaunchAfterFix;
    private string _extraArgs = string.Empty;
    private string? _profilePathOverride;
    private bool _isFavourite;
    private DateTime? _lastLaunchedAt;
    private bool _isDiagnostics;
    private DateTime _createdAt;
    private DateTime _updatedAt;

    /// <summary>
    /// By EF Core convention an int key is generated on insert, so a new profile keeps Id 0 until
    /// it is saved.
    /// </summary>
    [Key]
    public int Id
    {
        get => _id;
        set => SetProperty(ref _id, value);
    }

    /// <summary>
    /// The required and 128-character rules live only in annotations, and the setter enforces
    /// neither. An over-long or empty name is caught only where those annotations are checked.
    /// </summary>
    [Required]
    [MaxLength(128)]
    public string Name
    {
        get => _name;
        set => SetProperty(ref _name, value);
    }

    public DayZVersionType DayZVersionType
    {
        get => _dayZVersionType;
        set => SetProperty(ref _dayZVersionType, value);
    }

    /// <summary>
    /// True: this row is a reusable template. False: this row is a specific
    /// profile, possibly pointed at a template.
    /// </summary>
    public bool IsTemplate
    {
        get => _isTemplate;
        set => SetProperty(ref _isTemplate, value);
    }

    /// <summary>
    /// FK to another <see cref="IsTemplate"/> row.
    /// </summary>
    public int? ParentTemplateId
    {
        // Self-referencing key into this same table, paired with ParentTemplate below, where null
        // means no parent. The setter does not check that the referenced row has IsTemplate set.
        get => _parentTemplateId;
        set => SetProperty(ref _parentTemplateId, value);
    }

    /// <summary>
    /// Optional pin to a Server List entry for connect target + mod list.
    /// </summary>
    public int? ServerId
    {
        get => _serverId;
        set => SetProperty(ref _serverId, value);
    }

    /// <summary>
    /// Optional pin to a <see cref="ServerGroup"/>.
    /// </summary>
    public int? ServerGroupId
    {
        get => _serverGroupId;
        set => SetProperty(ref _serverGroupId, value);
    }

    /// <summary>
    /// Per-profile override of the global fix-mods behaviour — null inherits the
    /// global setting.
    /// </summary>
    public FixModsBehavior? FixModsBehaviorOverride
    {
        get => _fixModsBehaviorOverride;
        set => SetProperty(ref _fixModsBehaviorOverride, value);
    }

    public bool AutoLaunchAfterFix
    {
        get => _autoLaunchAfterFix;
        set => SetProperty(ref _autoLaunchAfterFix, value);
    }

    /// <summary>
    /// Free-text launch parameters (e.g. <c>-nolauncher -dologs</c>).
    /// </summary>
    [MaxLength(2048)]
    public string ExtraArgs
    {
        get => _extraArgs;
        set => SetProperty(ref _extraArgs, value);
    }

    /// <summary>
    /// Per-profile replacement for the global client profile path. Null inherits
    /// the global setting.
    /// </summary>
    [MaxLength(512)]
    public string? ProfilePathOverride
    {
        get => _profilePathOverride;
        set => SetProperty(ref _profilePathOverride, value);
    }

    public bool IsFavourite
    {
        get => _isFavourite;
        set => SetProperty(ref _isFavourite, value);
    }

    public DateTime? LastLaunchedAt
    {
        get => _lastLaunchedAt;
        set => SetProperty(ref _lastLaunchedAt, value);
    }

    public bool IsDiagnostics
    {
        get => _isDiagnostics;
        set => SetProperty(ref _isDiagnostics, value);
    }

    public DateTime CreatedAt
    {
        get => _createdAt;
        set => SetProperty(ref _createdAt, value);
    }

    public DateTime UpdatedAt
    {
        get => _updatedAt;
        set => SetProperty(ref _updatedAt, value);
    }

    /// <summary>
    /// Starts as an empty collection, so a new profile can be enumerated or added to without a null
    /// check.
    /// </summary>
    public virtual ICollection<LocalLaunchProfileMod> Mods { get; set; } = [];

    /// <summary>
    /// Binds this navigation to ParentTemplateId, so EF Core does not invent a separate shadow key
    /// for the self-reference.
    /// </summary>
    [ForeignKey(nameof(ParentTemplateId))]
    public virtual LocalLaunchProfile? ParentTemplate { get; set; }

    [ForeignKey(nameof(ServerId))]
    public virtual Server? Server { get; set; }

    [ForeignKey(nameof(ServerGroupId))]
    public virtual ServerGroup? ServerGroup { get; set; }

    public event PropertyChangedEventHandler? PropertyChanged;

    protected virtual void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

    /// <summary>
    /// Only a real change is stored and announced. A return value of true tells the caller a
    /// notification went out.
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

/// <summary>
/// Client-only: one mod in a <see cref="LocalLaunchProfile"/>.
/// </summary>
public class LocalLaunchProfileMod : INotifyPropertyChanged
{
    private int _id;
    private int _localLaunchProfileId;
    private long _workshopId;
    /// <summary>
    /// Starts true, so a mod added without setting IsBase counts as a base mod.
    /// </summary>
    private bool _isBase = true;
    private int _sortOrder;
    private string? _localModPath;
    private string? _localModDisplayName;

    [Key]
    public int Id
    {
        get => _id;
        set => SetProperty(ref _id, value);
    }

    [Required]
    public int LocalLaunchProfileId
    {
        get => _localLaunchProfileId;
        set => SetProperty(ref _localLaunchProfileId, value);
    }

    [Required]
    public long WorkshopId
    {
        get => _workshopId;
        set => SetProperty(ref _workshopId, value);
    }

    public bool IsBase
    {
        get => _isBase;
        set => SetProperty(ref _isBase, value);
    }

    /// <summary>
    /// Defaults to 0, so rows added without an explicit order all tie until they are given values.
    /// </summary>
    public int SortOrder
    {
        get => _sortOrder;
        set => SetProperty(ref _sortOrder, value);
    }

    /// <summary>
    /// Optional per-profile snapshot of where this mod's content lives.
    /// </summary>
    public string? LocalModPath
    {
        get => _localModPath;
        set => SetProperty(ref _localModPath, value);
    }

    /// <summary>
    /// Display-only name; <see cref="WorkshopId"/> alone is the real key.
    /// </summary>
    public string? LocalModDisplayName
    {
        get => _localModDisplayName;
        set => SetProperty(ref _localModDisplayName, value);
    }

    /// <summary>
    /// Binds the back-reference to LocalLaunchProfileId, matching the parent's Mods collection to
    /// this column.
    /// </summary>
    [ForeignKey(nameof(LocalLaunchProfileId))]
    public virtual LocalLaunchProfile? LocalLaunchProfile { get; set; }

    public event PropertyChangedEventHandler? PropertyChanged;

    protected virtual void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

    /// <summary>
    /// Same change guard as on the profile: equal values are skipped silently, and a return of true
    /// means the value was stored and announced.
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
