/*
 * Describes one mod row in a launch profile and derives its kind badge and child-profile tag from
 * four inputs: LocalModPath, IsChildProfile, IsFromParent and IsBase. Each of those setters calls
 * NotifyKind after a real change, so KindKey, KindLabel and BaseExtraLabel are re-read together.
 * Display texts go through Localize, which looks up the localization service from the running App
 * and keeps a fixed fallback when no translation is found.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace PelleZa.ViewModels;

public class LocalLaunchModItemViewModel : INotifyPropertyChanged
{
    private long _workshopId;
    private string _displayName = string.Empty;
    /// <summary>
    /// A new row counts as base until told otherwise; this default only changes labels on child
    /// profiles.
    /// </summary>
    private bool _isBase = true; // Default to base
    private bool _isFromParent;
    private bool _isChildProfile;
    private string? _localModPath;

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
            if (SetProperty(ref _isBase, value))
            {
                NotifyKind();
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
                NotifyKind();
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
                NotifyKind();
            }
        }
    }

    /// <summary>
    /// Raises every text derived from the kind flags; it is called from each flag setter and from
    /// LocalModPath.
    /// </summary>
    private void NotifyKind()
    {
        OnPropertyChanged(nameof(BaseExtraLabel));
        OnPropertyChanged(nameof(KindKey));
        OnPropertyChanged(nameof(KindLabel));
    }

    /// <summary>
    /// Küçük kimlik rozeti anahtarı: local / template / extra / base.
    /// </summary>
    public string KindKey => IsLocalMod
        ? "local"
        : IsChildProfile
            ? IsFromParent
                ? "template"
                : IsBase
                    ? "base"
                    : "extra"
            : "base";

    /// <summary>
    /// Rozetin görünen metni — dil kaynağından (LocalLaunch_ModKind_*), yoksa sabit fallback.
    /// </summary>
    public string KindLabel => KindKey switch
    {
        "template" => Localize("LocalLaunch_ModKind_Template", "Template"),
        "extra" => Localize("LocalLaunch_ModKind_Extra", "Extra"),
        "local" => Localize("LocalLaunch_ModKind_Local", "Local"),
        _ => Localize("LocalLaunch_ModKind_Base", "Base")
    };

    public string? LocalModPath
    {
        get => _localModPath;
        set
        {
            if (SetProperty(ref _localModPath, value))
            {
                // IsLocalMod is computed from this path, so it is raised here in addition to the
                // kind texts.
                OnPropertyChanged(nameof(IsLocalMod));
                NotifyKind();
            }
        }
    }

    /// <summary>
    /// A non-empty LocalModPath marks a local mod, which takes precedence in KindKey: it yields
    /// "local" whatever the other flags are. A non-local mod outside a child profile always yields
    /// "base", even when IsBase is false.
    /// </summary>
    public bool IsLocalMod => !string.IsNullOrEmpty(LocalModPath);

    /// <summary>
    /// Child profilde satırda gösterilecek ek etiket.
    /// Non-local modlar için: Template (IsFromParent=true), Extra (IsFromParent=false && IsBase=false), Base (IsFromParent=false && IsBase=true).
    /// Local modlar için: boş.
    /// </summary>
    public string BaseExtraLabel
    {
        get
        {
            if (IsLocalMod)
                return string.Empty;
            
            // Example: in a child profile, a mod with IsFromParent false and IsBase false gets
            // "[Extra]"; IsFromParent true wins over IsBase and gives "[Template]".
            if (IsChildProfile)
            {
                if (IsFromParent)
                    return Localize("LocalLaunch_ModLabel_Template", "[Template]");
                if (IsBase)
                    return Localize("LocalLaunch_ModLabel_Base", "[Base]");
                return Localize("LocalLaunch_ModLabel_Extra", "[Extra]");
            }
            
            // Child profil dışında etiket yok
            return string.Empty;
        }
    }

    private static string Localize(string key, string fallback = "")
    {
        // Any missing link (no current Application, not an App, no ServiceProvider, no registered
        // service) ends in null, and the fallback is returned.
        var service = (System.Windows.Application.Current as App)?.ServiceProvider?
            .GetService(typeof(PelleZa.Services.Localization.ILocalizationService))
            as PelleZa.Services.Localization.ILocalizationService;
        if (service == null) return fallback;
        var loc = service.GetString(key);
        // A blank result, or one equal to the key itself, is treated as an untranslated entry, so
        // the fallback is used.
        return string.IsNullOrWhiteSpace(loc) || loc == key ? fallback : loc;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Public here, so other code can raise a property name on this row directly.
    /// </summary>
    public void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        // Skips assignment and notification when the value is unchanged, so the setters above call
        // NotifyKind only on real changes.
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }
}
