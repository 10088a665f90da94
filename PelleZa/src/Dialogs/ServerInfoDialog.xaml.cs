/*
 * Shows a server's details in a window that is its own data context. Callers set the string and
 * flag properties, and each setter raises PropertyChanged through SetProperty. Setting AboutText
 * to a new value re-renders the about box from markdown into a FlowDocument. The verified flag is
 * passed to the converter only at render time, so it must be set before AboutText for that render
 * to use it. Links open through the shell, and failure text is localized through a service
 * resolved from the application's service provider, with English fallbacks.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using PelleZa.Converters;
using PelleZa.Services;
using PelleZa.ViewModels;
using PelleZa.Services.Localization;

namespace PelleZa.Dialogs
{
    /// <summary>
    /// Interaction logic for ServerInfoDialog.xaml
    /// </summary>
    public partial class ServerInfoDialog : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Backing fields start as empty strings. Only the setters for type, language, about text,
        /// website and invite turn an assigned null back into empty; the other setters store null
        /// as given.
        /// </summary>
        private string _serverName = string.Empty;
        private string _serverAddress = string.Empty;
        private string _serverType = string.Empty;
        private string _language = string.Empty;
        private string _hasAiEncounters = string.Empty;
        private string _isVerified = string.Empty;
        private string _serverGroup = string.Empty;
        private string _aboutText = string.Empty;
        private string _adminDetails = string.Empty;
        private bool _showAdminDetails;
        private bool _isServerVerified;
        private string _websiteUrl = string.Empty;
        private string _discordInvite = string.Empty;
        /// <summary>
        /// Null when there is no application, no service provider or no registered localization
        /// service; Localize then returns its fallbacks.
        /// </summary>
        private readonly ILocalizationService? _localizationService;

        public string ServerName
        {
            get => _serverName;
            set => SetProperty(ref _serverName, value);
        }

        public string ServerAddress
        {
            get => _serverAddress;
            set => SetProperty(ref _serverAddress, value);
        }

        public string ServerType
        {
            get => _serverType;
            set => SetProperty(ref _serverType, value ?? string.Empty);
        }

        public string ServerLanguage
        {
            get => _language;
            set => SetProperty(ref _language, value ?? string.Empty);
        }

        public string HasAiEncounters
        {
            get => _hasAiEncounters;
            set => SetProperty(ref _hasAiEncounters, value);
        }

        public string IsVerified
        {
            get => _isVerified;
            set => SetProperty(ref _isVerified, value);
        }

        public string ServerGroup
        {
            get => _serverGroup;
            set => SetProperty(ref _serverGroup, value);
        }

        public string AboutText
        {
            get => _aboutText;
            set 
            { 
                // SetProperty returns false for an unchanged value, so assigning the same text
                // again neither notifies nor re-renders.
                if (SetProperty(ref _aboutText, value ?? string.Empty))
                {
                    UpdateAboutDocument();
                }
            }
        }

        /// <summary>
        /// Renders _aboutText through the markdown converter, passing _isServerVerified as the
        /// converter parameter and the invariant culture, then replaces the rich text box's
        /// document with the result.
        /// </summary>
        private void UpdateAboutDocument()
        {
            // The named box is null until InitializeComponent has run, and rendering is skipped in
            // that case.
            if (AboutRichTextBox != null)
            {
                try
                {
                    var converter = new MarkdownToFlowDocumentConverter();
                    var doc = converter.Convert(_aboutText, typeof(System.Windows.Documents.FlowDocument), _isServerVerified, System.Globalization.CultureInfo.InvariantCulture) as System.Windows.Documents.FlowDocument;

                    // A result that is not a FlowDocument leaves the previous document in place.
                    if (doc != null)
                    {
                        // Bind PageWidth to ActualWidth to support resizing
                        var binding = new System.Windows.Data.Binding("ActualWidth") { Source = AboutRichTextBox };
                        doc.SetBinding(System.Windows.Documents.FlowDocument.PageWidthProperty, binding);

                        AboutRichTextBox.Document = doc;
                    }
                }
                catch (Exception)
                {
                    // Fallback to plain text
                    var p = new System.Windows.Documents.Paragraph(new System.Windows.Documents.Run(_aboutText ?? string.Empty));
                    // Any converter exception lands here, and the raw text, markdown symbols
                    // included, is shown as one unformatted paragraph.
                    AboutRichTextBox.Document = new System.Windows.Documents.FlowDocument(p);
                }
            }
        }

        public string AdminDetails
        {
            get => _adminDetails;
            set => SetProperty(ref _adminDetails, value);
        }

        /// <summary>
        /// Controls whether the admin details section is shown on the Server Info tab.
        /// </summary>
        public bool ShowAdminDetails
        {
            get => _showAdminDetails;
            set => SetProperty(ref _showAdminDetails, value);
        }

        /// <summary>
        /// Controls whether the server is verified by WelvarenServerList, affecting markdown sanitization.
        /// </summary>
        public bool IsServerVerified
        {
            get => _isServerVerified;
            set => SetProperty(ref _isServerVerified, value);
        }

        public string WebsiteUrl
        {
            get => _websiteUrl;
            set => SetProperty(ref _websiteUrl, value ?? string.Empty);
        }


        public string DiscordInvite
        {
            get => _discordInvite;
            set => SetProperty(ref _discordInvite, value ?? string.Empty);
        }

        public ServerInfoDialog()
        {
            InitializeComponent();
            // The window's bindings resolve against its own properties.
            DataContext = this;
            // Set owner to main window for truly modal behavior
            Owner = Application.Current.MainWindow;
            // A null application or provider leaves the field null, and GetService returns null
            // for an unregistered type.
            _localizationService = ((App)Application.Current)?.ServiceProvider?
                .GetService(typeof(ILocalizationService)) as ILocalizationService;

            if (!string.IsNullOrEmpty(_aboutText))
            {
                UpdateAboutDocument();
            }
        }


        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);

        }

        /// <summary>
        /// DragMove throws unless the left button is down, which is why the check guards it; it
        /// lets the custom title bar move the window.
        /// </summary>
        private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }

        private void MinimizeButton_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult is valid only when the window was opened with ShowDialog,
            // otherwise WPF throws InvalidOperationException. This button always reports true.
            DialogResult = true;
            Close();
        }

        private void Hyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            // Only web links are passed to the shell; any other scheme is ignored.
            if (e.Uri == null || !e.Uri.IsAbsoluteUri ||
                (e.Uri.Scheme != Uri.UriSchemeHttp && e.Uri.Scheme != Uri.UriSchemeHttps))
            {
                e.Handled = true;
                return;
            }

            try
            {
                // UseShellExecute is required on .NET for a URL to open in the default browser;
                // without it Process.Start treats the URI as a file to execute.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = e.Uri.AbsoluteUri,
                    UseShellExecute = true
                });
                // Handled is set only on success; on failure the error box is shown and the event
                // keeps routing.
                e.Handled = true;
            }
            catch (Exception ex)
            {
                DialogHelper.ShowMessage(
                    string.Format(Localize("Message_Common_OpenLinkFailed_Format", "Failed to open link: {0}"), ex.Message),
                    "Common_Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        public new event PropertyChangedEventHandler? PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Uses object.Equals, so value types are boxed and strings compare by content. It returns
        /// whether the field changed, so a setter can run follow-up work only then.
        /// </summary>
        protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
        {
            if (Equals(field, value)) return false;
            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }

        /// <summary>
        /// A result that is blank or equal to its key counts as missing, so the English fallback is
        /// returned instead; with no fallback given, the result is an empty string.
        /// </summary>
        private string Localize(string key, string fallback = "")
        {
            if (_localizationService == null)
            {
                return fallback;
            }

            var value = _localizationService.GetString(key);
            if (string.IsNullOrWhiteSpace(value) || value == key)
            {
                return fallback;
            }

            return value;
        }
    }
}
