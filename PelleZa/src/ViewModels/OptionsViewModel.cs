/*
 * Holds the launcher's option flags for binding, loading them from SettingsService when
 * constructed and writing each one back whenever its property value changes. Loading runs in the
 * background through the same property setters the view uses. So change notifications fire, and
 * any loaded value that differs from its field default is saved again. A legacy Launcher.NoPause
 * key is split into an enabled flag and a mode on first load. A command restores every option to
 * its default.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using PelleZa.Services;
using PelleZa.Commands;

namespace PelleZa.ViewModels;

public class OptionsViewModel : INotifyPropertyChanged
{
    private readonly ILogger<OptionsViewModel> _logger;
    private readonly SettingsService _settingsService;

    /// <summary>
    /// These initial values match the defaults passed to GetOrCreateSettingAsync and set by
    /// ResetToDefaults; bindings see them until loading finishes.
    /// </summary>
    private bool _noSplash = true;

    private bool _noPauseEnabled = true;

    private int _noPauseMode = 1;

    private bool _noBenchmark = true;

    private bool _scriptDebug = false;

    private bool _forceWindowMode = false;

    /// <summary>
    /// Each entry's Value is the integer stored in NoPauseMode, so a selector bound to this list
    /// picks 0 or 1 and shows the display name.
    /// </summary>
    public List<NoPauseModeOption> NoPauseModeOptions { get; } = new List<NoPauseModeOption>
    {
        new NoPauseModeOption { Value = 0, DisplayName = "Graphics" },
        new NoPauseModeOption { Value = 1, DisplayName = "Graphics and Sound" }
    };

    public OptionsViewModel(ILogger<OptionsViewModel> logger, SettingsService settingsService)
    {
        _logger = logger;
        _settingsService = settingsService;

        ResetToDefaultsCommand = new RelayCommand(ResetToDefaults, null);

        // Not awaited: the constructor returns before any setting is read, and loaded values
        // arrive later through the property setters.
        LoadSettingsAsync();
    }

    private async void LoadSettingsAsync()
    {
        // One try block covers every read, so a stored value that fails to parse, such as "yes"
        // for NoSplash, stops all later settings from loading and they keep their field defaults;
        // the error is only logged.
        try
        {
            var noSplashStr = await _settingsService.GetOrCreateSettingAsync("Launcher.NoSplash", "True", "Skip DayZ splash screen");
            NoSplash = bool.Parse(noSplashStr);

            var noPause = await _settingsService.GetSettingAsync("Launcher.NoPause", "");
            // Launcher.NoPause is emptied once migrated, so this branch runs only once. It
            // overwrites any saved mode with 1.
            if (!string.IsNullOrEmpty(noPause))
            {
                bool oldValue = bool.Parse(noPause);
                NoPauseEnabled = oldValue;
                NoPauseMode = 1;

                await _settingsService.SetSettingAsync("Launcher.NoPauseEnabled", oldValue.ToString(), "Enable No Pause option");
                await _settingsService.SetSettingAsync("Launcher.NoPauseMode", "1", "No Pause mode: 0=Graphics only, 1=Graphics and Sound");
                await _settingsService.SetSettingAsync("Launcher.NoPause", "", "");
                _logger.LogInformation("Migrated Launcher.NoPause to Launcher.NoPauseEnabled and Launcher.NoPauseMode");
            }
            else
            {
                var noPauseEnabledStr = await _settingsService.GetOrCreateSettingAsync("Launcher.NoPauseEnabled", "True", "Enable No Pause option");
                NoPauseEnabled = bool.Parse(noPauseEnabledStr);

                var noPauseModeStr = await _settingsService.GetOrCreateSettingAsync("Launcher.NoPauseMode", "1", "No Pause mode: 0=Graphics only, 1=Graphics and Sound");
                // int.Parse rejects only non-numeric text, so a stored number other than 0 or 1 is
                // taken as the mode unchanged.
                NoPauseMode = int.Parse(noPauseModeStr);
            }

            var noBenchmarkStr = await _settingsService.GetOrCreateSettingAsync("Launcher.NoBenchmark", "True", "Skip DayZ benchmark");
            NoBenchmark = bool.Parse(noBenchmarkStr);

            var scriptDebugStr = await _settingsService.GetOrCreateSettingAsync("Launcher.ScriptDebug", "False", "Enable DayZ script debugging");
            ScriptDebug = bool.Parse(scriptDebugStr);

            var forceWindowStr = await _settingsService.GetOrCreateSettingAsync("Launcher.ForceWindowMode", "False", "Force DayZ to run in windowed mode");
            ForceWindowMode = bool.Parse(forceWindowStr);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error loading launcher options");
        }
    }

    public bool NoSplash
    {
        get => _noSplash;
        set
        {
            if (SetProperty(ref _noSplash, value))
            {
                SaveSettingAsync("Launcher.NoSplash", value.ToString());
            }
        }
    }

    public bool NoPauseEnabled
    {
        get => _noPauseEnabled;
        set
        {
            if (SetProperty(ref _noPauseEnabled, value))
            {
                SaveSettingAsync("Launcher.NoPauseEnabled", value.ToString());
                // NoPauseModeEnabled has no field of its own, so its change has to be raised here
                // for views bound to it.
                OnPropertyChanged(nameof(NoPauseModeEnabled));
            }
        }
    }

    public bool NoPauseModeEnabled => NoPauseEnabled;

    public int NoPauseMode
    {
        get => _noPauseMode;
        set
        {
            if (SetProperty(ref _noPauseMode, value))
            {
                SaveSettingAsync("Launcher.NoPauseMode", value.ToString());
            }
        }
    }

    public bool NoBenchmark
    {
        get => _noBenchmark;
        set
        {
            if (SetProperty(ref _noBenchmark, value))
            {
                SaveSettingAsync("Launcher.NoBenchmark", value.ToString());
            }
        }
    }

    public bool ScriptDebug
    {
        get => _scriptDebug;
        set
        {
            if (SetProperty(ref _scriptDebug, value))
            {
                SaveSettingAsync("Launcher.ScriptDebug", value.ToString());
            }
        }
    }

    public bool ForceWindowMode
    {
        get => _forceWindowMode;
        set
        {
            if (SetProperty(ref _forceWindowMode, value))
            {
                SaveSettingAsync("Launcher.ForceWindowMode", value.ToString());
            }
        }
    }

    /// <summary>
    /// async void: setters call this without waiting, so saves are fire-and-forget and a failure
    /// shows up only in the log, tagged with the key. The description argument is passed as empty.
    /// </summary>
    private async void SaveSettingAsync(string key, string value)
    {
        try
        {
            await _settingsService.SetSettingAsync(key, value, "");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error saving setting {Key}", key);
        }
    }

    /// <summary>
    /// Goes through the setters, so only options whose current value differs from the default raise
    /// a notification and are saved. For example, if only ScriptDebug is true, just that one is
    /// written.
    /// </summary>
    private void ResetToDefaults()
    {
        NoSplash = true;
        NoPauseEnabled = true;
        NoPauseMode = 1;
        NoBenchmark = true;
        ScriptDebug = false;
        ForceWindowMode = false;
    }

    public ICommand ResetToDefaultsCommand { get; }

    public event PropertyChangedEventHandler PropertyChanged;

    protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// Returns false and does nothing when the new value equals the current one, e.g. setting
    /// NoSplash to true while it is already true. The setters rely on this to skip saving.
    /// </summary>
    protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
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
