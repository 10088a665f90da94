using System;
using System.ComponentModel;
using System.Windows;
using PelleZa.Services.Localization;
using PelleZa.Services.UI;
using System.Linq;

namespace PelleZa.Dialogs;

public partial class StyledMessageDialog : Window, INotifyPropertyChanged
{
    private string _title = string.Empty;
    private string _message = string.Empty;
    private string _iconText = "ℹ️";
    private string _iconColor = "#0078D4";
    private bool _showOkButton = true;
    private bool _showYesButton = false;
    private bool _showNoButton = false;
    private bool _showCancelButton = false;
    /// <summary>
    /// Closing the window without a button, such as with the title-bar close button, leaves this at
    /// its starting value: Cancel when a Cancel button is shown, otherwise OK.
    /// </summary>
    private MessageBoxResult _result = MessageBoxResult.OK;
    private ILocalizationService? _localizationService;

    public StyledMessageDialog()
    {
        InitializeComponent();

        // Try to get LocalizationService from App's ServiceProvider
        var app = System.Windows.Application.Current as App;
        // This is null when there is no App or no registered service. The button texts then use
        // their English literals.
        _localizationService = app?.ServiceProvider?.GetService(typeof(ILocalizationService)) as ILocalizationService;

        // Every XAML binding resolves against this dialog's own properties.
        DataContext = this;

        // Load translated button text
        LoadTranslatedButtonText();
    }

    /// <summary>
    /// The button texts are computed properties, so raising PropertyChanged is the only way to
    /// refresh their bindings. It must run after DataContext is set.
    /// </summary>
    private void LoadTranslatedButtonText()
    {
        // Notify that the button properties have changed
        OnPropertyChanged(nameof(YesButtonText));
        OnPropertyChanged(nameof(NoButtonText));
        OnPropertyChanged(nameof(OkButtonText));
        OnPropertyChanged(nameof(CancelButtonText));
    }

    /// <summary>
    /// This hides Window.Title. The caption binds to it through DataContext, so it must be set
    /// through a StyledMessageDialog reference for the caption to update.
    /// </summary>
    public new string Title
    {
        get => _title;
        set
        {
            _title = value;
            OnPropertyChanged(nameof(Title));
        }
    }

    public string Message
    {
        get => _message;
        set
        {
            _message = value;
            OnPropertyChanged(nameof(Message));
        }
    }

    public string IconText
    {
        get => _iconText;
        set
        {
            _iconText = value;
            OnPropertyChanged(nameof(IconText));
        }
    }

    public string IconColor
    {
        get => _iconColor;
        set
        {
            _iconColor = value;
            OnPropertyChanged(nameof(IconColor));
        }
    }

    public bool ShowOkButton
    {
        get => _showOkButton;
        set
        {
            _showOkButton = value;
            OnPropertyChanged(nameof(ShowOkButton));
        }
    }

    public bool ShowYesButton
    {
        get => _showYesButton;
        set
        {
            _showYesButton = value;
            OnPropertyChanged(nameof(ShowYesButton));
        }
    }

    public bool ShowNoButton
    {
        get => _showNoButton;
        set
        {
            _showNoButton = value;
            OnPropertyChanged(nameof(ShowNoButton));
        }
    }

    public bool ShowCancelButton
    {
        get => _showCancelButton;
        set
        {
            _showCancelButton = value;
            OnPropertyChanged(nameof(ShowCancelButton));
        }
    }

    /// <summary>
    /// The literal is also used when GetString returns null.
    /// </summary>
    public string YesButtonText => _localizationService?.GetString("Common_Button_Yes") ?? "Yes";
    public string NoButtonText => _localizationService?.GetString("Common_Button_No") ?? "No";
    public string OkButtonText => _localizationService?.GetString("Common_Button_OK") ?? "OK";
    public string CancelButtonText => _localizationService?.GetString("Common_Button_Cancel") ?? "Cancel";

    public new MessageBoxResult Result => _result;

    /// <summary>
    /// Positions the dialog on the correct monitor and centers it within the available working area.
    /// Uses the owner's monitor if available, otherwise uses the dialog itself to determine the monitor.
    /// </summary>
    private static void PositionDialogOnScreen(StyledMessageDialog dialog)
    {
        // If positioning fails, the XAML's CenterOwner placement applies.
        try
        {
            // Start with the primary working area
            var workArea = SystemParameters.WorkArea;
            
            // Any failure in this block keeps the primary monitor's work area.
            try
            {
                // Try to get WindowPlacementService for multi-monitor support
                var app = System.Windows.Application.Current as App;
                var windowPlacementService = app?.ServiceProvider?.GetService(typeof(PelleZa.Services.UI.WindowPlacementService)) as PelleZa.Services.UI.WindowPlacementService;
                if (windowPlacementService != null)
                {
                    // Use owner window to determine monitor, or dialog itself if no owner
                    var referenceWindow = dialog.Owner ?? dialog;
                    workArea = windowPlacementService.GetWorkingArea(referenceWindow);
                }
            }
            catch
            {
                // Fall back to SystemParameters.WorkArea if service is unavailable
            }
            
            // Center the window
            double left, top;
            
            if (dialog.Owner != null && dialog.Owner.WindowState != WindowState.Maximized)
            {
                // Center relative to owner window
                left = dialog.Owner.Left + (dialog.Owner.Width - dialog.ActualWidth) / 2;
                top = dialog.Owner.Top + (dialog.Owner.Height - dialog.ActualHeight) / 2;
            }
            else
            {
                // No owner, or a maximized owner that fills the working area: center on working area
                left = workArea.Left + (workArea.Width - dialog.ActualWidth) / 2;
                top = workArea.Top + (workArea.Height - dialog.ActualHeight) / 2;
            }
            
            // Ensure dialog stays within working area bounds
            left = Math.Max(workArea.Left + 10, Math.Min(left, workArea.Right - dialog.ActualWidth - 10));
            top = Math.Max(workArea.Top + 10, Math.Min(top, workArea.Bottom - dialog.ActualHeight - 10));
            
            dialog.Left = left;
            dialog.Top = top;
            
            // Bring dialog into view
            dialog.BringIntoView();
        }
        catch (Exception ex)
        {
            // If positioning fails, dialog will use default WindowStartupLocation
            System.Diagnostics.Debug.WriteLine($"Failed to position dialog on screen: {ex.Message}");
        }
    }

    public static new MessageBoxResult Show(string message, string title, MessageBoxButton buttons = MessageBoxButton.OK, MessageBoxImage icon = MessageBoxImage.Information)
    {
        var dialog = new StyledMessageDialog
        {
            Title = title,
            Message = message
        };

        // Set owner to main window or find active window
        try
        {
            // Setting an owner that has not been shown yet throws, so the catch falls back to the
            // active window and then to any visible window. A null MainWindow does not throw and
            // leaves the dialog without an owner.
            dialog.Owner = System.Windows.Application.Current.MainWindow;
        }
        catch
        {
            // If MainWindow is not set, try to find the current active window
            dialog.Owner = System.Windows.Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive)
                          ?? System.Windows.Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w != dialog && w.IsVisible);
        }

        // Set topmost to ensure dialog appears on top
        dialog.Topmost = true;
        
        // Explicitly set WindowState to Normal to ensure dialog shows
        dialog.WindowState = WindowState.Normal;
        
        // Set window position based on owner or screen center
        dialog.Loaded += (s, e) => PositionDialogOnScreen(dialog);

        // Configure buttons based on MessageBoxButton parameter
        switch (buttons)
        {
            // Any other value keeps the field defaults, which show only OK.
            case MessageBoxButton.OK:
                dialog.ShowOkButton = true;
                dialog.ShowYesButton = false;
                dialog.ShowNoButton = false;
                dialog.ShowCancelButton = false;
                break;
            case MessageBoxButton.OKCancel:
                dialog.ShowOkButton = true;
                dialog.ShowYesButton = false;
                dialog.ShowNoButton = false;
                dialog.ShowCancelButton = true;
                dialog._result = MessageBoxResult.Cancel;
                break;
            case MessageBoxButton.YesNo:
                dialog.ShowOkButton = false;
                dialog.ShowYesButton = true;
                dialog.ShowNoButton = true;
                dialog.ShowCancelButton = false;
                break;
            case MessageBoxButton.YesNoCancel:
                dialog.ShowOkButton = false;
                dialog.ShowYesButton = true;
                dialog.ShowNoButton = true;
                dialog.ShowCancelButton = true;
                dialog._result = MessageBoxResult.Cancel;
                break;
        }

        // Set icon based on MessageBoxImage parameter
        switch (icon)
        {
            // Hand, Stop, Exclamation and Asterisk share values with Error, Warning and
            // Information, so they fall into those cases.
            case MessageBoxImage.Error:
                dialog.IconText = "❌";
                dialog.IconColor = "#D83B01";
                break;
            case MessageBoxImage.Warning:
                dialog.IconText = "⚠️";
                dialog.IconColor = "#FF8C00";
                break;
            case MessageBoxImage.Question:
                dialog.IconText = "❓";
                dialog.IconColor = "#0078D4";
                break;
            case MessageBoxImage.Information:
                dialog.IconText = "ℹ️";
                dialog.IconColor = "#0078D4";
                break;
            case MessageBoxImage.None:
                dialog.IconText = "";
                dialog.IconColor = "#0078D4";
                break;
        }

        // Show the dialog and return result
        dialog.ShowDialog();
        return dialog.Result;
    }

    private void OkButton_Click(object sender, RoutedEventArgs e)
    {
        _result = MessageBoxResult.OK;
        // The choice is carried by Result, not DialogResult: OK and Yes both give true, while No
        // and Cancel both give false.
        DialogResult = true;
        Close();
    }

    private void YesButton_Click(object sender, RoutedEventArgs e)
    {
        _result = MessageBoxResult.Yes;
        DialogResult = true;
        Close();
    }

    private void NoButton_Click(object sender, RoutedEventArgs e)
    {
        _result = MessageBoxResult.No;
        DialogResult = false;
        Close();
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        _result = MessageBoxResult.Cancel;
        DialogResult = false;
        Close();
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    protected virtual void OnPropertyChanged(string propertyName)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
