/*
 * Wraps one server mod for display, exposing its workshop id, name and hash, plus a formatted hash
 * and workshop link. Other code assigns Status, and each change of Status sets a localized status
 * message and a colour name. Text comes from the application's localization service, with English
 * fallbacks when it is absent or the key is missing.
 */
using System.ComponentModel;
using PelleZa.Models;
using PelleZa.Services;
using WpfApplication = System.Windows.Application;

namespace PelleZa.ViewModels;

/// <summary>
/// ViewModel for displaying a mod from a game server
/// </summary>
public class ServerModViewModel : INotifyPropertyChanged
{
    private readonly ServerMod _mod;
    private ModAvailabilityStatus _status;
    private string _statusMessage = string.Empty;
    /// <summary>
    /// Gray and an empty message stay in place until Status is first set to a value that differs
    /// from the enum's default.
    /// </summary>
    private string _statusColor = "Gray";

    public ServerModViewModel(ServerMod mod)
    {
        _mod = mod ?? throw new ArgumentNullException(nameof(mod));
    }

    #region Properties

    public ulong WorkshopId => _mod.WorkshopId;
    public string? Name => _mod.Name;
    public uint ModHash => _mod.ModHash;
    /// <summary>
    /// Always eight uppercase hex digits, so a hash of 255 displays as "0x000000FF".
    /// </summary>
    public string HashDisplay => $"0x{ModHash:X8}";
    public string WorkshopUrl => $"https://steamcommunity.com/sharedfiles/filedetails/?id={WorkshopId}";

    public ModAvailabilityStatus Status
    {
        get => _status;
        set
        {
            // Setting Status to its current value, including the initial default, does not refresh
            // the message or colour.
            if (SetProperty(ref _status, value))
            {
                UpdateStatusDisplay();
            }
        }
    }

    public string StatusMessage
    {
        get => _statusMessage;
        private set => SetProperty(ref _statusMessage, value);
    }

    public string StatusColor
    {
        get => _statusColor;
        private set => SetProperty(ref _statusColor, value);
    }

    #endregion

    #region Methods

    private void UpdateStatusDisplay()
    {
        // NeedsDownload and NotAvailable share red, and any status not listed here shows "Unknown"
        // in gray.
        switch (_status)
        {
            case ModAvailabilityStatus.Available:
                StatusMessage = Localize("ModDisplay_Filter_UpToDate", "Up to date");
                StatusColor = "Green";
                break;
            case ModAvailabilityStatus.NeedsUpdate:
                StatusMessage = Localize("ModDisplay_Filter_OutOfDate", "Out of date");
                StatusColor = "Orange";
                break;
            case ModAvailabilityStatus.NeedsDownload:
                StatusMessage = Localize("ModDisplay_Status_Missing", "Missing");
                StatusColor = "Red";
                break;
            case ModAvailabilityStatus.NotAvailable:
                StatusMessage = Localize("ModDisplay_Status_NotAvailable", "Not available");
                StatusColor = "Red";
                break;
            case ModAvailabilityStatus.AvailableFromBackup:
                StatusMessage = Localize("ModDisplay_Status_AvailableFromBackup", "Available from backup");
                StatusColor = "Yellow";
                break;
            default:
                StatusMessage = Localize("Common_Unknown", "Unknown");
                StatusColor = "Gray";
                break;
        }
    }

    private static string Localize(string key, string fallback = "")
    {
        // The service is resolved on each call; with no application service provider or no
        // registered service, the fallback text is used.
        var sp = (WpfApplication.Current as App)?.ServiceProvider;
        if (sp == null) return fallback;
        if (sp.GetService(typeof(PelleZa.Services.Localization.ILocalizationService)) is not PelleZa.Services.Localization.ILocalizationService loc)
            return fallback;

        var resolved = loc.GetString(key);
        return !string.IsNullOrWhiteSpace(resolved) && resolved != key ? resolved : fallback;
    }

    #endregion

    #region INotifyPropertyChanged

    public event PropertyChangedEventHandler? PropertyChanged;

    protected virtual void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    private bool SetProperty<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
    {
        if (Equals(field, value))
            return false;

        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    #endregion
}
