/*
 * Describes one locally kept launch profile as a bindable entity. Scalar columns notify through
 * SetProperty, while the foreign-key navigation properties and the Mods collection are plain
 * auto-properties that raise nothing. Three optional integer keys link it to a parent profile of
 * the same type, a Server and a ServerGroup, and each is null when that link is absent. Its mod
 * entries point back here through their LocalLaunchProfileId.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Runtime.CompilerServices;
using PelleZa.Data.Enums;
using PelleZa.Services;

namespace PelleZa.Data.Entities;

/// <summary>
/// A client-side mod list / launch configuration that the user manages locally. Optionally bound
/// to a Server entry, optionally a template or derived from one (ParentTemplateId).
/// </summary>
public class LocalLaunchProfile : INotifyPropertyChanged
{
    private int _id;
    private string _name = string.Empty;
    private DayZVersionType _dayZVersionType;
    private bool _isTemplate;
    /// <summary>
    /// Self-reference: the ParentTemplate navigation resolves this key to another
    /// LocalLaunchProfile.
    /// </summary>
    private int? _parentTemplateId;
    private int? _serverId;
    private int? _serverGroupId;
    private FixModsBehavior? _fixModsBehaviorOverride;
    private bool _autoLaunchAfterFix;
    private string _extraArgs = string.Empty;
    /// <summary>
    /// Has no initializer, so it starts null, unlike ExtraArgs, which starts empty.
    /// </summary>
    private string _profilePathOverride;
    private DateTime _createdAt;
    private DateTime _updatedAt;

    [Key]
    public int Id { get => _id; set => SetProperty(ref _id, value); }

    /// <summary>
    /// The validation attributes require a name and cap it at 128 characters.
    /// </summary>
    [Required, MaxLength(128)]
    public string Name { get => _name; set => SetProperty(ref _name, value); }

    public PelleZa.Services.DayZVersionType DayZVersionType { get => _dayZVersionType; set => SetProperty(ref _dayZVersionType, value); }

    public bool IsTemplate { get => _isTemplate; set => SetProperty(ref _isTemplate, value); }
    public int? ParentTemplateId { get => _parentTemplateId; set => SetProperty(ref _parentTemplateId, value); }

    public int? ServerId { get => _serverId; set => SetProperty(ref _serverId, value); }
    public int? ServerGroupId { get => _serverGroupId; set => SetProperty(ref _serverGroupId, value); }

    /// <summary>Null when no override is set.</summary>
    public FixModsBehavior? FixModsBehaviorOverride { get => _fixModsBehaviorOverride; set => SetProperty(ref _fixModsBehaviorOverride, value); }

    public bool AutoLaunchAfterFix { get => _autoLaunchAfterFix; set => SetProperty(ref _autoLaunchAfterFix, value); }

    [MaxLength(2048)]
    public string ExtraArgs { get => _extraArgs; set => SetProperty(ref _extraArgs, value); }

    [MaxLength(512)]
    public string ProfilePathOverride { get => _profilePathOverride; set => SetProperty(ref _profilePathOverride, value); }

    public DateTime CreatedAt { get => _createdAt; set => SetProperty(ref _createdAt, value); }
    public DateTime UpdatedAt { get => _updatedAt; set => SetProperty(ref _updatedAt, value); }

    /// <summary>
    /// Each ForeignKey attribute ties a navigation to its nullable key, so these relationships are
    /// optional.
    /// </summary>
    [ForeignKey(nameof(ParentTemplateId))]
    public virtual LocalLaunchProfile ParentTemplate { get; set; }

    [ForeignKey(nameof(ServerId))]
    public virtual Server Server { get; set; }

    [ForeignKey(nameof(ServerGroupId))]
    public virtual ServerGroup ServerGroup { get; set; }

    /// <summary>
    /// Initialized to an empty list, so a new profile can take mods without a null check.
    /// </summary>
    public virtual ICollection<LocalLaunchProfileMod> Mods { get; set; } = new System.Collections.Generic.List<LocalLaunchProfileMod>();

    public event PropertyChangedEventHandler PropertyChanged;

    protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

    /// <summary>
    /// Works the same way as the other entities' helper: setting a property to its current value
    /// raises no event, and the returned bool reports whether a change happened.
    /// </summary>
    protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
    {
        if (System.Collections.Generic.EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }
}
