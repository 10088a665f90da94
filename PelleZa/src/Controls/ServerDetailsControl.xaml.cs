/*
 * Renders the selected server's about text as a flow document, and handles clicks on mods and
 * links. On load the control renders once and then subscribes to its data context's
 * PropertyChanged, so a change to SelectedServer or to any path under it renders the text again.
 * On unload it drops that subscription. The about text is read by late binding and converted from
 * markdown with MarkdownToFlowDocumentConverter. Mod handlers take the ServerMod from the clicked
 * element's data context and then open its workshop page or copy its id.
 */
using System;
using System.Windows.Controls;
using System.Windows.Input;
using PelleZa.Converters;
using PelleZa.Models;
using PelleZa.Services;

namespace PelleZa.Controls;

public partial class ServerDetailsControl : UserControl
{
    public ServerDetailsControl()
    {
        InitializeComponent();

        Loaded += ServerDetailsControl_Loaded;
        Unloaded += ServerDetailsControl_Unloaded;
    }

    /// <summary>
    /// Keeps the exact instance subscribed so the handler can be removed later even if DataContext
    /// has changed since; null when nothing is subscribed.
    /// </summary>
    private System.ComponentModel.INotifyPropertyChanged _subscribedViewModel;

    private void ServerDetailsControl_Unloaded(object sender, System.Windows.RoutedEventArgs e)
    {
        if (_subscribedViewModel != null)
        {
            _subscribedViewModel.PropertyChanged -= ViewModel_PropertyChanged;
            _subscribedViewModel = null;
        }
    }

    private void ViewModel_PropertyChanged(object s, System.ComponentModel.PropertyChangedEventArgs args)
    {
        if (args.PropertyName == "SelectedServer" || args.PropertyName?.StartsWith("SelectedServer.") == true)
        {
            UpdateAboutText();
        }
    }

    private void ServerDetailsControl_Loaded(object sender, System.Windows.RoutedEventArgs e)
    {
        UpdateAboutText();
        // Dropping any earlier subscription first means repeated Loaded events never leave two
        // handlers attached.
        if (_subscribedViewModel != null)
        {
            _subscribedViewModel.PropertyChanged -= ViewModel_PropertyChanged;
            _subscribedViewModel = null;
        }
        // DataContext is read only here, so a later DataContext change is not followed until the
        // next Loaded.
        if (DataContext is System.ComponentModel.INotifyPropertyChanged vm)
        {
            vm.PropertyChanged += ViewModel_PropertyChanged;
            _subscribedViewModel = vm;
        }
    }

    private void UpdateAboutText()
    {
        // Without a data context there is nothing to read, and the current document is left
        // unchanged.
        if (AboutRichTextBox == null || DataContext == null)
            return;

        try
        {
            // Get SelectedServer from DataContext dynamically
            dynamic viewModel = DataContext;
            // A DataContext without a SelectedServer member throws a binder exception, which the
            // catch below turns into an empty document.
            dynamic selectedServer = viewModel.SelectedServer;
            
            // With no selection the previous server's document stays shown.
            if (selectedServer == null)
                return;

            // Get AboutText property
            var aboutTextProp = selectedServer.GetType().GetProperty("AboutText");
            // A missing AboutText property or a non-string value becomes an empty string, so the
            // box is cleared instead of failing.
            var aboutText = (aboutTextProp?.GetValue(selectedServer) as string) ?? string.Empty;
                
            if (string.IsNullOrWhiteSpace(aboutText))
            {
                AboutRichTextBox.Document = new System.Windows.Documents.FlowDocument();
            }
            else
            {
                var converter = new MarkdownToFlowDocumentConverter();
                var document = converter.Convert(aboutText, typeof(System.Windows.Documents.FlowDocument), false, System.Globalization.CultureInfo.InvariantCulture) as System.Windows.Documents.FlowDocument;
                // If the converter returns something other than a FlowDocument, the previous
                // document is kept.
                if (document != null)
                {
                    AboutRichTextBox.Document = document;
                }
            }
        }
        catch
        {
            AboutRichTextBox.Document = new System.Windows.Documents.FlowDocument();
        }
    }

    private void SteamIcon_Click(object sender, MouseButtonEventArgs e)
    {
        if ((sender as System.Windows.FrameworkElement)?.DataContext is ServerMod mod)
        {
            OpenSteamWorkshopPage(mod.WorkshopId);
        }
    }

    private void OpenSteamWorkshop_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if ((sender as System.Windows.FrameworkElement)?.DataContext is ServerMod mod)
        {
            OpenSteamWorkshopPage(mod.WorkshopId);
        }
    }

    private void CopyModId_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if ((sender as System.Windows.FrameworkElement)?.DataContext is ServerMod mod)
        {
            System.Windows.Clipboard.SetText(mod.WorkshopId.ToString());
        }
    }

    private static void OpenSteamWorkshopPage(ulong workshopId)
    {
        try
        {
            var url = $"https://steamcommunity.com/sharedfiles/filedetails/?id={workshopId}";
            // UseShellExecute lets the shell open the URL in the default browser instead of
            // treating it as an executable.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = url,
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            DialogHelper.ShowError($"Failed to open Steam Workshop page: {ex.Message}", "Error", System.Windows.MessageBoxButton.OK);
        }
    }

    private void Hyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
    {
        // Only absolute http or https links are launched; any other link is marked handled so
        // nothing navigates.
        if (e.Uri == null || !e.Uri.IsAbsoluteUri ||
            (e.Uri.Scheme != Uri.UriSchemeHttp && e.Uri.Scheme != Uri.UriSchemeHttps))
        {
            e.Handled = true;
            return;
        }

        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = e.Uri.AbsoluteUri,
                UseShellExecute = true
            });
            e.Handled = true;
        }
        catch (Exception ex)
        {
            // Handled stays false on failure, leaving the event to other handlers.
            DialogHelper.ShowError($"Failed to open link: {ex.Message}", "Error", System.Windows.MessageBoxButton.OK);
        }
    }
}
