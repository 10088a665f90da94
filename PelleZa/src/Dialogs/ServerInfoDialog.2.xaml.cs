/*
 * A window that shows a server's descriptive details, such as name, address, type, language,
 * flags, group, about text, admin details and links, with itself as the binding source. Callers
 * fill the public properties. Setting AboutText rebuilds the RichTextBox document through the
 * Markdown converter, passing the verified flag as its parameter, and falls back to plain text if
 * conversion throws. Links open in the default handler only for http and https. Title bar handlers
 * provide dragging, minimizing and closing.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Globalization;
using System.Diagnostics;
using System.ComponentModel;
using PelleZa.Converters;

namespace PelleZa.Dialogs;

public partial class ServerInfoDialog : Window, INotifyPropertyChanged
{
    private string _serverName = string.Empty;
    private string _serverAddress = string.Empty;
    private string _serverType = string.Empty;
    private string _language = string.Empty;
    /// <summary>
    /// Yes/No flags are held as display text and default to "No".
    /// </summary>
    private string _hasAiEncounters = "No";
    private string _isVerified = "No";
    private string _serverGroup = string.Empty;
    private string _aboutText = string.Empty;
    private string _adminDetails = string.Empty;
    private bool _showAdminDetails;
    /// <summary>
    /// Read only when the about document is built, so a change to IsServerVerified after AboutText
    /// is set does not re-render it; set it first.
    /// </summary>
    private bool _isServerVerified;
    private string _websiteUrl = string.Empty;
    private string _discordInvite = string.Empty;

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
        // Null is stored as an empty string, which keeps the bound text non-null.
        set => SetProperty(ref _serverType, value ?? string.Empty);
    }

    public string Language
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
            // The document is rebuilt only when the text actually changes, because SetProperty
            // returns false for an identical value.
            if (SetProperty(ref _aboutText, value ?? string.Empty))
            {
                UpdateAboutDocument();
            }
        }
    }

    private void UpdateAboutDocument()
    {
        // The control is null until InitializeComponent has run, and in that case nothing is
        // rendered.
        if (AboutRichTextBox != null)
        {
            try
            {
                var converter = new MarkdownToFlowDocumentConverter();
                // If the converter returns anything other than a FlowDocument, the previous
                // document stays in place.
                if (converter.Convert(_aboutText, typeof(System.Windows.Documents.FlowDocument), _isServerVerified, System.Globalization.CultureInfo.InvariantCulture) is System.Windows.Documents.FlowDocument document)
                {
                    AboutRichTextBox.Document = document;
                }
            }
            catch (Exception)
            {
                // The fallback shows the raw text, Markdown included, as a single unformatted
                // paragraph.
                var paragraph = new System.Windows.Documents.Paragraph(new System.Windows.Documents.Run(_aboutText ?? string.Empty));
                AboutRichTextBox.Document = new System.Windows.Documents.FlowDocument(paragraph);
            }
        }
    }

    public string AdminDetails
    {
        get => _adminDetails;
        set => SetProperty(ref _adminDetails, value);
    }

    public bool ShowAdminDetails
    {
        get => _showAdminDetails;
        set => SetProperty(ref _showAdminDetails, value);
    }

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
        DataContext = this;
        // Making the main window the owner keeps this dialog above it and minimizes it along with
        // it.
        Owner = Application.Current.MainWindow;

        if (!string.IsNullOrEmpty(_aboutText))
        {
            UpdateAboutDocument();
        }
    }

    protected override void OnClosed(EventArgs e)
    {
        base.OnClosed(e);
    }

    private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // DragMove only works while the left button is held, so other buttons are ignored here.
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
        DialogResult = true;
        Close();
    }

    private void Hyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
    {
        try
        {
            // Links with any other scheme, such as mailto or file, are marked handled and do
            // nothing.
            if (e.Uri.Scheme != Uri.UriSchemeHttp && e.Uri.Scheme != Uri.UriSchemeHttps)
            {
                e.Handled = true;
                return;
            }

            // UseShellExecute makes the operating system open the URL with its default handler
            // instead of treating it as an executable path.
            Process.Start(new ProcessStartInfo
            {
                FileName = e.Uri.AbsoluteUri,
                UseShellExecute = true
            });
            e.Handled = true;
        }
        catch (Exception ex)
        {
            // On failure the user gets a message box, and the event stays unhandled.
            MessageBox.Show($"Failed to open link: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    protected virtual void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// The bool result lets a setter, such as AboutText's, run extra work only on a real change.
    /// </summary>
    protected bool SetProperty<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
            return false;

        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }
}
