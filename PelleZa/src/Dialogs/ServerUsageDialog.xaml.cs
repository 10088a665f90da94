/*
 * Shows a modal list of mods, each with a usage status and the names of the servers that use it.
 * ModUsageItem holds one mod's entry and raises change notifications for it. The dialog makes
 * itself the binding source, so its XAML reads ModUsageItems directly. The static Show builds an
 * owned dialog around a caller's collection and blocks until the dialog closes.
 */
using System.Windows;
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace PelleZa.Dialogs
{
    public class ModUsageItem : INotifyPropertyChanged
    {
        private string _modName = string.Empty;

        public string ModName
        {
            get => _modName;
            set { _modName = value; OnPropertyChanged(nameof(ModName)); }
        }

        private string _usageStatus = string.Empty;
        public string UsageStatus
        {
            get => _usageStatus;
            set { _usageStatus = value; OnPropertyChanged(nameof(UsageStatus)); }
        }

        /// <summary>
        /// Starts as an empty collection so the template's inner ItemsControl always has a source.
        /// Adding or removing servers raises the collection's own change events, while replacing
        /// the whole collection goes through the setter's notification.
        /// </summary>
        private ObservableCollection<string> _servers = new ObservableCollection<string>();
        public ObservableCollection<string> Servers
        {
            get => _servers;
            set { _servers = value; OnPropertyChanged(nameof(Servers)); }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    public partial class ServerUsageDialog : Window, INotifyPropertyChanged
    {
        private ObservableCollection<ModUsageItem> _modUsageItems = new ObservableCollection<ModUsageItem>();
        public ServerUsageDialog()
        {
            InitializeComponent();
            // The window is its own binding source, so the XAML's ModUsageItems binding reads the
            // property below.
            DataContext = this;
        }

        public ObservableCollection<ModUsageItem> ModUsageItems
        {
            get => _modUsageItems;
            set { _modUsageItems = value; OnPropertyChanged(nameof(ModUsageItems)); }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            // This is the only button, and it is both default and cancel in the XAML, so Enter and
            // Escape also end up here.
            DialogResult = true;
            Close();
        }

        /// <summary>
        /// The caller's collection is assigned by reference, so items the caller adds while the
        /// dialog is open still appear. ShowDialog blocks, and its result is discarded.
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
}
