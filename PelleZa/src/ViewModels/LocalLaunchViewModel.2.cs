/*
 * Three view-model types for the Local Launch screen: a profile list entry with a derived,
 * indented display name, a mod entry whose label is derived from three flags, and a plain
 * installed-mod record. The first two implement INotifyPropertyChanged through their own
 * SetProperty helper. That helper ignores assignments equal to the current value and raises a
 * change event only on a real change. Derived properties have no backing field, so they are
 * re-announced by hand whenever one of their inputs changes.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using Microsoft.Extensions.Logging;
using PelleZa.Commands;
using PelleZa.Data.Entities;
using PelleZa.Services;

namespace PelleZa.ViewModels;

/// <summary>
/// View model for profile list items in Local Launch dropdown
/// </summary>
public class LocalLaunchProfileListItem : INotifyPropertyChanged
{
    private int _id;
    private string _name = string.Empty;
    private bool _isTemplate;
    private bool _isChild;
    private string? _parentName;
    /// <summary>
    /// Starts as an empty collection, so a new item never exposes a null Children list unless a
    /// caller assigns one.
    /// </summary>
    private ObservableCollection<LocalLaunchProfileListItem> _children = new();

    public int Id
    {
        get => _id;
        set => SetProperty(ref _id, value);
    }

    public string Name
    {
        get => _name;
        set => SetProperty(ref _name, value);
    }

    public bool IsTemplate
    {
        get => _isTemplate;
        set => SetProperty(ref _isTemplate, value);
    }

    public bool IsChild
    {
        get => _isChild;
        set => SetProperty(ref _isChild, value);
    }

    public string? ParentName
    {
        get => _parentName;
        set => SetProperty(ref _parentName, value);
    }

    public ObservableCollection<LocalLaunchProfileListItem> Children
    {
        get => _children;
        set => SetProperty(ref _children, value);
    }

    // Computed property for display - templates show normally, children may be indented
    public string DisplayName
    {
        get
        {
            // Both conditions are required for the indented form. Name "Alpha" with IsChild true
            // and ParentName "Base" gives "  └─ Alpha". The same item with ParentName null or
            // empty gives plain "Alpha".
            if (IsChild && !string.IsNullOrEmpty(ParentName))
            {
                // Show child profiles with indentation using Unicode box drawing characters
                return $"  └─ {Name}";
            }
            return Name;
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        // Uses the default comparer. For Children that means reference equality, so assigning a
        // new collection raises a change even if its contents are identical.
        if (EqualityComparer<T>.Default.Equals(field, value))
            return false;
        field = value;
        // The property's own notification is raised before the DisplayName notification below, so
        // listeners see the source change first.
        OnPropertyChanged(propertyName);
        
        // Notify DisplayName changed if relevant properties changed
        if (propertyName is nameof(Name) || propertyName is nameof(IsChild) || propertyName is nameof(ParentName))
            OnPropertyChanged(nameof(DisplayName));
        
        return true;
    }
}

/// <summary>
/// View model for mod items in Local Launch mod lists
/// </summary>
public class LocalLaunchModItemViewModel : INotifyPropertyChanged
{
    private long _workshopId;
    private string _displayName = string.Empty;
    /// <summary>
    /// Defaults to true, so a child-profile mod that never sets IsBase or IsFromParent is labelled
    /// "[Base]".
    /// </summary>
    private bool _isBase = true;
    private bool _isFromParent;
    private bool _isChildProfile;

    public long WorkshopId
    {
        get => _workshopId;
        set => SetProperty(ref _workshopId, value);
    }

    public string DisplayName
    {
        get => _displayName;
        set => SetProperty(ref _displayName, value);
    }

    public bool IsBase
    {
        get => _isBase;
        set
        {
            // BaseExtraLabel is re-announced only when the flag actually changed. Each of the
            // three flag setters follows this pattern because the label depends on all of them.
            if (SetProperty(ref _isBase, value))
            {
                OnPropertyChanged(nameof(BaseExtraLabel));
            }
        }
    }

    public bool IsFromParent
    {
        get => _isFromParent;
        set
        {
            if (SetProperty(ref _isFromParent, value))
            {
                OnPropertyChanged(nameof(BaseExtraLabel));
            }
        }
    }

    public bool IsChildProfile
    {
        get => _isChildProfile;
        set
        {
            if (SetProperty(ref _isChildProfile, value))
            {
                OnPropertyChanged(nameof(BaseExtraLabel));
            }
        }
    }

    public string BaseExtraLabel
    {
        get
        {
            // The flags are checked in priority order: IsChildProfile gates everything, then
            // IsFromParent overrides IsBase. For example, IsChildProfile true, IsFromParent false
            // and IsBase false give "[Extra]"; setting IsFromParent to true changes it to
            // "[Template]" whatever IsBase is.
            if (!IsChildProfile)
                return string.Empty; // Not shown for base profiles
            
            if (IsFromParent)
                return "[Template]"; // Child profile inheriting from parent
            
            // Child profile's own mod: distinguish Extra vs Base
            return IsBase ? "[Base]" : "[Extra]";
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Public here, unlike the protected version in the profile item, so outside code can raise
    /// notifications on this item directly.
    /// </summary>
    public void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
            return false;
        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }
}

/// <summary>
/// Plain data holder with auto-properties and no change notification, so changing its values after
/// display raises no events.
/// </summary>
public class InstalledModListItem
{
    public long WorkshopId { get; set; }
    public string DisplayName { get; set; } = string.Empty;
}
