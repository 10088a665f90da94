/*
 * Wraps a server mod record for display, passing through its identifiers read-only and holding a
 * settable availability status. Setting Status raises a change notification and, only when the
 * value really changes, maps it to a message and a color name. Those two strings notify in turn
 * whenever their text differs.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using PelleZa.Models;
using PelleZa.Services;

namespace PelleZa.ViewModels;

public class ServerModViewModel : INotifyPropertyChanged
{
    private readonly ServerMod _mod;
    private ModAvailabilityStatus _status;
    private string _statusMessage = string.Empty;
    /// <summary>
    /// These start values stay in place until Status is first set to something other than the
    /// enum's default, since the default is already stored in _status.
    /// </summary>
    private string _statusColor = "Gray";

    public ServerModViewModel(ServerMod mod)
    {
        _mod = mod ?? throw new ArgumentNullException(nameof(mod));
    }

    public ulong WorkshopId => _mod.WorkshopId;
    public string Name => _mod.Name;
    public uint ModHash => _mod.ModHash;

    /// <summary>
    /// Formats as eight uppercase hex digits, zero-padded; a hash of 255 gives "0x000000FF".
    /// </summary>
    public string HashDisplay => $"0x{ModHash:X8}";

    public ModAvailabilityStatus Status
    {
        get => _status;
        set
        {
            // Reassigning the current status returns false here, so the message and color are left
            // untouched.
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

    private void UpdateStatusDisplay()
    {
        switch (_status)
        {
            case ModAvailabilityStatus.Available:
                StatusMessage = "Up to Date";
                StatusColor = "Green";
                break;
            case ModAvailabilityStatus.NeedsUpdate:
                StatusMessage = "Outdated";
                StatusColor = "Orange";
                break;
            case ModAvailabilityStatus.NeedsDownload:
                StatusMessage = "Missing";
                StatusColor = "Red";
                break;
            case ModAvailabilityStatus.NotAvailable:
                StatusMessage = "Not Available";
                StatusColor = "Red";
                break;
            case ModAvailabilityStatus.AvailableFromBackup:
                StatusMessage = "Available from Backup";
                StatusColor = "Yellow";
                break;
            // Catches any enum value not listed above, such as an integer cast to the enum.
            default:
                StatusMessage = "Unknown";
                StatusColor = "Gray";
                break;
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// CallerMemberName supplies the calling property's name, so StatusColor's setter raises
    /// "StatusColor".
    /// </summary>
    private bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        // The static Equals also handles null on either side.
        if (Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }
}
