/*
 * Replaces the standard message box with a WPF dialog whose button captions come from the app's
 * localization service. Show builds the dialog, tries to attach an owner, and picks visible
 * buttons and icon glyph and color from the standard MessageBoxButton and MessageBoxImage values.
 * On Loaded, after layout has fixed its size, the dialog moves itself inside the screen's working
 * area. The button handlers record a MessageBoxResult, and Show returns it after ShowDialog
 * returns.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Interop;

namespace PelleZa.Dialogs
{
    public partial class StyledMessageDialog : Window, INotifyPropertyChanged
    {
        private string _message = string.Empty;
        private string _iconText = "\u2139\uFE0F";
        private string _iconColor = "#0078D4";
        private bool _showOkButton = true;
        private bool _showYesButton;
        private bool _showNoButton;
        private bool _showCancelButton;
        private MessageBoxResult _result;
        /// <summary>
        /// Stays null when the app or its service provider is unavailable; Localize then falls back
        /// to the built-in English captions.
        /// </summary>
        private PelleZa.Services.Localization.ILocalizationService? _localizationService;

        public StyledMessageDialog()
        {
            InitializeComponent();
            
            // Get localization service from app's service provider
            if (Application.Current is App app)
            {
                _localizationService = app.ServiceProvider?.GetService(typeof(PelleZa.Services.Localization.ILocalizationService)) as PelleZa.Services.Localization.ILocalizationService;
            }
            
            DataContext = this;
            // The caption properties are computed getters with no backing fields, so raising their
            // change events makes the bindings read Localize again.
            LoadTranslatedButtonText();
        }

        private void LoadTranslatedButtonText()
        {
            OnPropertyChanged(nameof(YesButtonText));
            OnPropertyChanged(nameof(NoButtonText));
            OnPropertyChanged(nameof(OkButtonText));
            OnPropertyChanged(nameof(CancelButtonText));
        }
        
        public string Message
        {
            get => _message;
            set { _message = value; OnPropertyChanged(nameof(Message)); }
        }

        public string IconText
        {
            get => _iconText;
            set { _iconText = value; OnPropertyChanged(nameof(IconText)); }
        }

        public string IconColor
        {
            get => _iconColor;
            set { _iconColor = value; OnPropertyChanged(nameof(IconColor)); }
        }

        public bool ShowOkButton
        {
            get => _showOkButton;
            set { _showOkButton = value; OnPropertyChanged(nameof(ShowOkButton)); }
        }

        public bool ShowYesButton
        {
            get => _showYesButton;
            set { _showYesButton = value; OnPropertyChanged(nameof(ShowYesButton)); }
        }

        public bool ShowNoButton
        {
            get => _showNoButton;
            set { _showNoButton = value; OnPropertyChanged(nameof(ShowNoButton)); }
        }

        public bool ShowCancelButton
        {
            get => _showCancelButton;
            set { _showCancelButton = value; OnPropertyChanged(nameof(ShowCancelButton)); }
        }

        /// <summary>
        /// Each read calls Localize, so a caption reflects the service's current answer rather than
        /// a cached one.
        /// </summary>
        public string YesButtonText
        {
            get => Localize("Common_Button_Yes", "Yes");
        }

        public string NoButtonText
        {
            get => Localize("Common_Button_No", "No");
        }

        public string OkButtonText
        {
            get => Localize("Common_Button_OK", "OK");
        }

        public string CancelButtonText
        {
            get => Localize("Common_Button_Cancel", "Cancel");
        }

        /// <summary>
        /// Remains MessageBoxResult.None when the window closes without a button click, for example
        /// from the title bar close box.
        /// </summary>
        public MessageBoxResult Result => _result;

        /// <summary>
        /// Must run after layout, because it uses ActualWidth and ActualHeight; Show attaches it to
        /// Loaded for that reason. It centers the dialog on its owner when there is one, otherwise
        /// on the working area, and then clamps the result into that area.
        /// </summary>
        private static void PositionDialogOnScreen(StyledMessageDialog dialog)
        {
            try
            {
                // Get the working area (excludes taskbar and other system UI)
                var workArea = SystemParameters.WorkArea;
                
                // Attempt to use WindowPlacementService to find a good working area for the dialog's owner or the dialog itself.
                try
                {
                    var app = Application.Current as App;
                    var placementService = app?.ServiceProvider?.GetService(typeof(PelleZa.Services.UI.WindowPlacementService)) as PelleZa.Services.UI.WindowPlacementService;
                    if (placementService != null)
                    {
                        // Without an owner, the dialog itself is the reference for choosing the
                        // working area.
                        Window referenceWindow = dialog.Owner ?? (Window)dialog;
                        workArea = placementService.GetWorkingArea(referenceWindow);
                    }
                }
                catch
                {
                    // ignore and use fallback workArea
                }
                
                double left;
                double top;
                
                // If dialog has an owner, center it on the owner window
                if (dialog.Owner != null && dialog.Owner.WindowState != WindowState.Maximized)
                {
                    // Example: an owner at Left 1800 with Width 800 and a dialog 400 wide gives
                    // left = 1800 + (800 - 400) / 2 = 2000.
                    left = dialog.Owner.Left + (dialog.Owner.Width - dialog.ActualWidth) / 2;
                    top = dialog.Owner.Top + (dialog.Owner.Height - dialog.ActualHeight) / 2;
                }
                else
                {
                    // No owner, or a maximized owner that fills the work area, center on work area
                    left = workArea.Left + (workArea.Width - dialog.ActualWidth) / 2;
                    top = workArea.Top + (workArea.Height - dialog.ActualHeight) / 2;
                }
                
                // Ensure the dialog stays within work area bounds (10px margin from edges)
                left = Math.Max(workArea.Left + 10, Math.Min(left, workArea.Right - dialog.ActualWidth - 10));
                // Continuing the example on a work area from 0 to 1920, left becomes min(2000,
                // 1920 - 400 - 10) = 1510. Vertically, an owner at Top 900 with Height 600 and a
                // dialog 200 tall on a 1040-high area gives 1100, which clamps to 830. If the
                // dialog is larger than the area minus the margins, Max wins and pins it 10 from
                // the top or left edge.
                top = Math.Max(workArea.Top + 10, Math.Min(top, workArea.Bottom - dialog.ActualHeight - 10));
                
                dialog.Left = left;
                dialog.Top = top;

                // Bring the window into view after repositioning
                dialog.BringIntoView();
            }
            catch (Exception)
            {
                // If anything goes wrong during positioning, let the dialog show in its default position.
                // This prevents an exception from bubbling up during ShowDialog().
            }
        }

        /// <summary>
        /// Any button value the first switch does not list keeps the constructor defaults, which
        /// show only OK.
        /// </summary>
        public static MessageBoxResult Show(string message, string title, MessageBoxButton buttons = MessageBoxButton.OK, MessageBoxImage icon = MessageBoxImage.Information)
        {
            var dialog = new StyledMessageDialog
            {
                Title = title,
                Message = message
            };

            // Set Owner BEFORE ShowDialog to ensure positioning works correctly
            try
            {
                // If resolving or assigning the owner throws InvalidOperationException, the dialog
                // stays ownerless and positioning centers it on the working area instead.
                dialog.Owner = DialogOwner.Resolve();
            }
            catch (InvalidOperationException)
            {
                // No usable owner — show without owner
            }
            
            // Ensure window is in Normal state (not Maximized)
            dialog.WindowState = WindowState.Normal;
            
            // Position dialog when it's loaded (after WPF layout)
            dialog.Loaded += (s, e) =>
            {
                // Loaded fires after SizeToContent has measured the message, so the actual size
                // used for centering is known.
                PositionDialogOnScreen(dialog);
            };

            // Set button visibility based on buttons parameter
            switch (buttons)
            {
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
                    break;
            }

            // Set icon based on icon parameter
            switch (icon)
            {
                // MessageBoxImage aliases such as Exclamation, Hand, Stop and Asterisk share
                // values with these cases, so they take the same branches.
                case MessageBoxImage.Warning:
                    dialog.IconText = "⚠";
                    dialog.IconColor = "#FF8C00";
                    break;
                case MessageBoxImage.Error:
                    dialog.IconText = "✖";
                    dialog.IconColor = "#D83B01";
                    break;
                case MessageBoxImage.Question:
                    dialog.IconText = "？";
                    dialog.IconColor = "#0078D4";
                    break;
                case MessageBoxImage.Information:
                    dialog.IconText = "ℹ";
                    dialog.IconColor = "#0078D4";
                    break;
                case MessageBoxImage.None:
                    // An empty glyph leaves the icon text block showing nothing.
                    dialog.IconText = "";
                    dialog.IconColor = "#0078D4";
                    break;
            }

            dialog.ShowDialog();
            // ShowDialog has returned by now, so Result holds whatever the clicked handler stored.
            return dialog.Result;
        }

        /// <summary>
        /// Returns the service's string unless it is blank or equals the key itself; both cases
        /// count as missing. Example: if GetString("Common_Button_Yes") returns
        /// "Common_Button_Yes", the caption is "Yes". When the fallback is blank, the key is
        /// returned instead.
        /// </summary>
        private string Localize(string key, string fallback = "")
        {
            if (_localizationService == null)
            {
                return string.IsNullOrWhiteSpace(fallback) ? key : fallback;
            }

            var localized = _localizationService.GetString(key);
            if (string.IsNullOrWhiteSpace(localized) || localized == key)
            {
                return string.IsNullOrWhiteSpace(fallback) ? key : fallback;
            }

            return localized;
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            // _result carries the specific button, while DialogResult only separates OK and Yes
            // (true) from No and Cancel (false).
            _result = MessageBoxResult.OK;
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
}
