/*
 * Collects a free-text report about one named server and binds the window to its own properties.
 * Submit closes the dialog only once Details holds non-whitespace text, and Cancel closes it with
 * DialogResult false. Callers read SelectedCategory and Details after ShowDialog returns true.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using PelleZa.Services;

namespace PelleZa.Dialogs
{
    public partial class ReportServerDialog : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Category starts as "about_content", so a caller that never changes it still gets a
        /// value.
        /// </summary>
        private string _selectedCategory = "about_content";
        private string _details = string.Empty;

        public string ServerName { get; }

        public string SelectedCategory
        {
            get => _selectedCategory;
            set
            {
                if (_selectedCategory != value)
                {
                    _selectedCategory = value;
                    OnPropertyChanged();
                }
            }
        }

        public string Details
        {
            get => _details;
            set
            {
                if (_details != value)
                {
                    _details = value;
                    OnPropertyChanged();
                }
            }
        }

        public ReportServerDialog(string serverName)
        {
            // A null name becomes empty, so the bound header shows nothing.
            ServerName = serverName ?? string.Empty;
            InitializeComponent();
            DataContext = this;
        }

        private void Submit_Click(object sender, RoutedEventArgs e)
        {
            // The text box updates Details on every keystroke, so this check sees exactly what is
            // typed. Whitespace-only input counts as empty: the dialog stays open and focus
            // returns to the box.
            if (string.IsNullOrWhiteSpace(Details))
            {
                DialogHelper.ShowWarning("Message_ReportServer_DetailsRequired", "Title_ReportServer");
                DetailsTextBox.Focus();
                return;
            }

            DialogResult = true;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        private void OnPropertyChanged([CallerMemberName] string? name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
