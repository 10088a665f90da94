/*
 * A modal window that lists each mod with its usage status and the servers it appears on. The
 * static Show method builds the dialog, sets its owner and items, then blocks in ShowDialog until
 * CloseButton_Click sets DialogResult to true. The window is its own binding source, and
 * ModUsageItem raises change notifications so that new values for an item's name, status or server
 * list reach the display.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;

namespace PelleZa.Dialogs;

public partial class ServerUsageDialog : Window, INotifyPropertyChanged
{
    private ObservableCollection<ModUsageItem> _modUsageItems = new();

    public ServerUsageDialog()
    {
        InitializeComponent();
        DataContext = this;
    }

    public ObservableCollection<ModUsageItem> ModUsageItems
    {
        get => _modUsageItems;
        set
        {
            // Notifies on every assignment, even when the same collection is passed in again.
            _modUsageItems = value;
            OnPropertyChanged(nameof(ModUsageItems));
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    protected virtual void OnPropertyChanged(string propertyName)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
        Close();
    }

    /// <summary>
    /// Owner is set before ShowDialog, so the dialog stays above the given window while it blocks.
    /// </summary>
    public static void Show(Window owner, ObservableCollection<ModUsageItem> modUsageItems)
    {
        var dialog = new ServerUsageDialog
        {
            Owner = owner,
            ModUsageItems = modUsageItems
        };
        dialog.ShowDialog();
    }
}

public class ModUsageItem : INotifyPropertyChanged
{
    private string _modName = string.Empty;
    private string _usageStatus = string.Empty;
    private ObservableCollection<string> _servers = new();

    public string ModName
    {
        get => _modName;
        set
        {
            // Raises a notification on each set, including when the value is unchanged.
            _modName = value;
            OnPropertyChanged(nameof(ModName));
        }
    }

    public string UsageStatus
    {
        get => _usageStatus;
        set
        {
            _usageStatus = value;
            OnPropertyChanged(nameof(UsageStatus));
        }
    }

    /// <summary>
    /// Replacing the list raises a notification here; adding or removing entries is reported by the
    /// collection itself.
    /// </summary>
    public ObservableCollection<string> Servers
    {
        get => _servers;
        set
        {
            _servers = value;
            OnPropertyChanged(nameof(Servers));
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    protected virtual void OnPropertyChanged(string propertyName)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
