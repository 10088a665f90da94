/*
 * Asks whether to replace a server's stored address with a newly seen one. The choice is reported
 * through UserChoseUpdate and SuppressFutureChanges. The caller sets ServerName, OldAddress and
 * NewAddress before showing the dialog, and setting ServerName also refreshes the computed
 * MessageText. Both buttons end with DialogResult true, so the update decision lives only in
 * UserChoseUpdate. Text comes from the app's localization service when there is one, otherwise
 * from built-in English fallbacks.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using PelleZa.Services.Localization;

namespace PelleZa.Dialogs
{
    /// <summary>
    /// Dialog shown when a server's address has changed,
    /// allowing the user to update the stored address to the new value.
    /// </summary>
    public partial class ServerAddressChangedDialog : Window, INotifyPropertyChanged
    {
        private string _serverName = string.Empty;
        private string _oldAddress = string.Empty;
        private string _newAddress = string.Empty;
        private bool _suppressFutureChanges;

        public string ServerName
        {
            get => _serverName;
            // MessageText is derived from the name and has no setter, so its change must be raised
            // here for the bound text to refresh.
            set { if (SetProperty(ref _serverName, value)) OnPropertyChanged(nameof(MessageText)); }
        }

        public string OldAddress
        {
            get => _oldAddress;
            set => SetProperty(ref _oldAddress, value);
        }

        public string NewAddress
        {
            get => _newAddress;
            set => SetProperty(ref _newAddress, value);
        }

        public bool SuppressFutureChanges
        {
            get => _suppressFutureChanges;
            set => SetProperty(ref _suppressFutureChanges, value);
        }

        /// <summary>True when the user chose to update the stored address.</summary>
        public bool UserChoseUpdate { get; private set; }

        /// <summary>
        /// With no localization service and a name of Alpha, this yields: The server "Alpha" has
        /// changed its address.
        /// </summary>
        public string MessageText =>
            string.Format(Localize("Dialog_ServerAddressChanged_Message", "The server \"{0}\" has changed its address."), _serverName);

        public ServerAddressChangedDialog()
        {
            InitializeComponent();
            DataContext = this;
            // Owner is set before the dialog is shown, so CenterOwner places it over the main
            // window.
            Owner = Application.Current.MainWindow;
        }

        private void UpdateButton_Click(object sender, RoutedEventArgs e)
        {
            UserChoseUpdate = true;
            DialogResult = true;
            Close();
        }

        private void IgnoreButton_Click(object sender, RoutedEventArgs e)
        {
            UserChoseUpdate = false;
            // Ignore also reports true. Escape triggers this button through IsCancel, so
            // dismissing by keyboard counts as Ignore.
            DialogResult = true;
            Close();
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
        {
            if (Equals(field, value))
            {
                return false;
            }

            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }

        private string Localize(string key, string fallback = "")
        {
            // The service is looked up on every call. A missing App, a missing provider or a
            // missing registration all lead to the fallback.
            var svc = (Application.Current as App)?.ServiceProvider
                ?.GetService(typeof(ILocalizationService)) as ILocalizationService;
            if (svc is null)
            {
                return fallback;
            }

            var value = svc.GetString(key);
            // A blank result, or one equal to the key itself, is treated as untranslated and
            // replaced by the fallback.
            return !string.IsNullOrWhiteSpace(value) && value != key ? value : fallback;
        }
    }
}
