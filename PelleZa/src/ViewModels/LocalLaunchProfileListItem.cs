/*
 * Holds one launch profile row for a bindable list. Stored fields are set through SetProperty,
 * which raises PropertyChanged and also raises DisplayName whenever Name, IsChild or ParentName
 * change. Setters whose value feeds a computed text (ModeLabel, ModeKey, SubLine,
 * LastLaunchedHint) raise those names only when the stored value really changed. Computed
 * properties are rebuilt from the current fields on each read, so SubLine combines ModCount with
 * the relative-time text from LastLaunchedAt. Children lets a profile carry nested rows of the
 * same type.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace PelleZa.ViewModels;

/// <summary>
/// Sola taraftaki local launch profil listesi için view model.
/// </summary>
public class LocalLaunchProfileListItem : INotifyPropertyChanged
{
    private int _id;
    private string _name = string.Empty;
    private bool _isTemplate;
    private bool _isChild;
    private string _parentName;
    /// <summary>
    /// Starts as an empty collection so bindings see a list before any children are assigned;
    /// replacing the whole collection raises Children.
    /// </summary>
    private ObservableCollection<LocalLaunchProfileListItem> _children = new();
    private bool _isFavourite;
    private int _modCount;
    private DateTime? _lastLaunchedAt;

    public int Id
    {
        get => _id;
        set => SetProperty(ref _id, value);
    }

    public string Name
    {
        get => _name;
        set => SetProperty(ref _name, value); // Setter'da DisplayName de güncellenecek (SetProperty'nin içinde)
    }

    public bool IsTemplate
    {
        get => _isTemplate;
        set
        {
            // ModeLabel and ModeKey depend on this flag, so they are raised only when SetProperty
            // reports an actual change.
            if (SetProperty(ref _isTemplate, value))
            {
                OnPropertyChanged(nameof(ModeLabel));
                OnPropertyChanged(nameof(ModeKey));
            }
        }
    }

    public bool IsChild
    {
        get => _isChild;
        set
        {
            if (SetProperty(ref _isChild, value))
            {
                OnPropertyChanged(nameof(ModeLabel));
                OnPropertyChanged(nameof(ModeKey));
            }
        }
    }

    /// <summary>
    /// Plain auto-property: changing it raises no notification, so bindings see only the value
    /// present when they read it.
    /// </summary>
    public string GroupName { get; set; } = string.Empty;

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

    /// <summary>
    /// Favori işareti.
    /// </summary>
    public bool IsFavourite
    {
        get => _isFavourite;
        set => SetProperty(ref _isFavourite, value);
    }

    /// <summary>
    /// Profildeki mod sayısı.
    /// </summary>
    public int ModCount
    {
        get => _modCount;
        set
        {
            if (SetProperty(ref _modCount, value))
            {
                OnPropertyChanged(nameof(SubLine));
            }
        }
    }

    /// <summary>
    /// Son başlatma anı (UTC).
    /// </summary>
    public DateTime? LastLaunchedAt
    {
        get => _lastLaunchedAt;
        set
        {
            // Both the hint and SubLine read this value, so both are raised; setting it to null
            // makes the hint empty.
            if (SetProperty(ref _lastLaunchedAt, value))
            {
                OnPropertyChanged(nameof(LastLaunchedHint));
                OnPropertyChanged(nameof(SubLine));
            }
        }
    }

    /// <summary>Rozet (chip) etiketi: Fixed | Template | Child.</summary>
    public string ModeLabel => IsChild
        ? "Child"
        : IsTemplate ? "Template" : "Fixed";

    /// <summary>
    /// Returns the same text as ModeLabel and is raised alongside it.
    /// </summary>
    public string ModeKey => ModeLabel;

    /// <summary>
    /// Son başlatıştan bu yana geçen süre (bağıl metin); hiç başlatılmamışsa boş.
    /// </summary>
    public string LastLaunchedHint
    {
        get
        {
            if (!LastLaunchedAt.HasValue) return string.Empty;
            // Elapsed time is measured against DateTime.UtcNow, so the stored value is read as
            // UTC; a future timestamp gives a negative span and falls into "just now".
            var elapsed = DateTime.UtcNow - LastLaunchedAt.Value;
            if (elapsed.TotalMinutes < 2) return "just now";
            if (elapsed.TotalHours < 1) return $"{(int)elapsed.TotalMinutes}m ago";
            if (elapsed.TotalHours < 24) return $"{(int)elapsed.TotalHours}h ago";
            // Whole days are truncated: 47 hours gives 1 and "yesterday", 10 days gives 10 / 7 = 1
            // and "1w ago", 45 days gives 45 / 30 = 1 and "1mo ago".
            var days = (int)elapsed.TotalDays;
            if (days == 1) return "yesterday";
            if (days < 7) return $"{days}d ago";
            if (days < 30) return $"{days / 7}w ago";
            if (days < 365) return $"{days / 30}mo ago";
            return $"{days / 365}y ago";
        }
    }

    /// <summary>
    /// Tile ikinci satırı: "{N} mods · {son başlatış}"; hiç başlatılmamışsa
    /// yalnız sayı kalır.
    /// </summary>
    public string SubLine
    {
        get
        {
            var modsLabel = $"{ModCount} mods";
            var hint = LastLaunchedHint;
            // Example: ModCount 12 and a launch 3 hours ago give "12 mods · 3h ago"; a profile
            // never launched gives just "12 mods".
            return string.IsNullOrEmpty(hint) ? modsLabel : $"{modsLabel} · {hint}";
        }
    }

    /// <summary>
    /// "İsim" veya child satırlarında indent ("  └─ İsim").
    /// </summary>
    public string DisplayName
    {
        get
        {
            // The indent is used only when the row is a child and also has a parent name;
            // otherwise the bare Name is shown.
            if (IsChild && !string.IsNullOrEmpty(ParentName))
            {
                return "  └─ " + Name;
            }
            return Name;
        }
    }

    /// <summary>
    /// INotifyPropertyChanged implementation for data binding text changes.
    /// </summary>
    public event PropertyChangedEventHandler? PropertyChanged;

    protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        // Equal values return false without raising anything, which lets callers skip their
        // dependent notifications.
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(propertyName);
        
        // Auto-notify DisplayName if Name, IsChild, or ParentName changes
        if (propertyName == nameof(Name) || propertyName == nameof(IsChild) || propertyName == nameof(ParentName))
        {
            OnPropertyChanged(nameof(DisplayName));
        }
        
        return true;
    }
}
