/*
 * Shows a prepared JSON string read-only and lets the user copy it to the clipboard or write it to
 * a file. The caller sets JsonContent, and optionally DefaultFileName and LastExportDirectory,
 * before showing the window. The XAML binds to JsonContent because the window is its own
 * DataContext. A successful copy runs a two-second storyboard that fades the copy button to green
 * and back to gray. The _isAnimating flag keeps the mouse-leave handler from cutting that sequence
 * short. Copy and save failures become localized error dialogs instead of escaping the handlers.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using PelleZa.Services;
using PelleZa.Services.Localization;
using PelleZa.Shared.Platform;

namespace PelleZa.Dialogs
{
    /// <summary>
    /// Base dialog for exporting profile in JSON format
    /// </summary>
    public partial class BaseExportDialog : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Storyboard currently driving the copy button's background. It is replaced by every copy
        /// or mouse-leave animation and stopped when the window closes.
        /// </summary>
        private Storyboard? _copyAnimation;
        /// <summary>
        /// Set from the start of the copy animation until its Completed event, so a mouse leaving
        /// the button meanwhile does not start a competing fade to gray.
        /// </summary>
        private bool _isAnimating = false;
        /// <summary>
        /// Null when the application or its service provider supplies no localization service;
        /// Localize then returns the built-in English fallbacks.
        /// </summary>
        private readonly ILocalizationService? _localizationService;
        private string _jsonContent = string.Empty;
        private string _defaultFileName = string.Empty;
        private string _lastExportDirectory = string.Empty;
        /// <summary>
        /// Resting color of the copy button, matching the Background set in the XAML; AnimateToGray
        /// compares against it to skip animating a button that is already at rest.
        /// </summary>
        private Color _originalGrayColor = (Color)ColorConverter.ConvertFromString("#FF6C757D");

        /// <summary>
        /// JSON content to display in dialog
        /// </summary>
        public string JsonContent
        {
            get => _jsonContent;
            set
            {
                _jsonContent = value;
                // Notifies the one-way binding so the text box shows content assigned after the
                // window is built.
                OnPropertyChanged(nameof(JsonContent));
            }
        }

        /// <summary>
        /// Default filename for export
        /// </summary>
        public string DefaultFileName
        {
            get => _defaultFileName;
            set => _defaultFileName = value;
        }

        /// <summary>
        /// Last used directory for export
        /// </summary>
        public string LastExportDirectory
        {
            get => _lastExportDirectory;
            set => _lastExportDirectory = value;
        }

        public BaseExportDialog()
        {
            InitializeComponent();
            DataContext = this;
            
            // Add event handlers for window closing
            Closing += BaseExportDialog_Closing;
            
            // Add mouse event handlers for hover animations
            CopyToClipboardButton.MouseLeave += CopyToClipboardButton_MouseLeave;
            CopyToClipboardButton.MouseEnter += CopyToClipboardButton_MouseEnter;

            // Resolved before the default file name is computed, because Localize reads this field
            // and would return only the fallback while it is still null.
            _localizationService = (Application.Current as App)?.ServiceProvider
                                ?.GetService(typeof(ILocalizationService)) as ILocalizationService;

            // Default file name for profile exports.
            _defaultFileName = Localize("DefaultFileName_Profile", "profile");
        }
        
        /// <summary>
        /// Handles window closing to clean up animations
        /// </summary>
        private void BaseExportDialog_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
        {
            // Stop any running animations
            _copyAnimation?.Stop();
            _copyAnimation = null;
        }

        /// <summary>
        /// Copies JSON content to clipboard
        /// </summary>
        private void CopyToClipboard_Click(object? sender, RoutedEventArgs e)
        {
            try
            {
                // Clipboard.SetText can throw when another process holds the clipboard open; the
                // catch turns that into an error dialog, and the button then does not animate.
                Clipboard.SetText(JsonContent);
                AnimateCopyButton();
            }
            catch (Exception ex)
            {
                DialogHelper.ShowError(
                    string.Format(Localize("Message_BaseExport_CopyFailed_Format", "Failed to copy to clipboard: {0}"), ex.Message),
                    "Common_Error");
            }
        }

        private void CopyToClipboardButton_MouseLeave(object? sender, System.Windows.Input.MouseEventArgs e)
        {
            // Only reverts the color when no copy animation is running, since the copy sequence's
            // last keyframe already returns the button to gray.
            if (!_isAnimating)
            {
                AnimateToGray();
            }
        }
        
        private void CopyToClipboardButton_MouseEnter(object? sender, System.Windows.Input.MouseEventArgs e)
        {
            // No animation needed for mouse enter - button already has gray background
        }

        /// <summary>
        /// Animates copy button to green and back to gray
        /// </summary>
        private void AnimateCopyButton()
        {
            // Stop any existing animation
            _copyAnimation?.Stop();
            
            _isAnimating = true;
            
            var button = CopyToClipboardButton;
            var greenColor = (Color)ColorConverter.ConvertFromString("#FF28A745");
            
            // Get current background color
            var currentBackground = button.Background as SolidColorBrush;
            // Defaults to the resting gray and is replaced by the brush's current color when the
            // background is a SolidColorBrush, so the fade starts from whatever the button shows.
            var fromColor = _originalGrayColor;
            
            if (currentBackground != null)
            {
                fromColor = currentBackground.Color;
            }
            else
            {
                // If no background set, set it to gray first
                button.Background = new SolidColorBrush(_originalGrayColor);
            }
            
            // Create new animation
            _copyAnimation = new Storyboard();
            
            // Keyframe 1: Current color to green
            var greenAnimation = new ColorAnimation
            {
                From = fromColor,
                To = greenColor,
                Duration = new Duration(TimeSpan.FromSeconds(0.5))
            };
            
            // All three animations target the Color of the button's background brush, and that
            // property path only resolves while Background is a SolidColorBrush.
            Storyboard.SetTarget(greenAnimation, button);
            Storyboard.SetTargetProperty(greenAnimation, new PropertyPath("(Button.Background).(SolidColorBrush.Color)"));
            _copyAnimation.Children.Add(greenAnimation);
            
            // Keyframe 2: Keep green for 1 second (no movement)
            var holdAnimation = new ColorAnimation
            {
                From = greenColor,
                To = greenColor,
                BeginTime = TimeSpan.FromSeconds(0.5),
                Duration = new Duration(TimeSpan.FromSeconds(1))
            };
            
            Storyboard.SetTarget(holdAnimation, button);
            Storyboard.SetTargetProperty(holdAnimation, new PropertyPath("(Button.Background).(SolidColorBrush.Color)"));
            _copyAnimation.Children.Add(holdAnimation);
            
            // Keyframe 3: Back to original gray color
            var resetAnimation = new ColorAnimation
            {
                From = greenColor,
                To = _originalGrayColor,
                BeginTime = TimeSpan.FromSeconds(1.5),
                Duration = new Duration(TimeSpan.FromSeconds(0.5))
            };
            
            Storyboard.SetTarget(resetAnimation, button);
            Storyboard.SetTargetProperty(resetAnimation, new PropertyPath("(Button.Background).(SolidColorBrush.Color)"));
            // With BeginTime offsets of 0.5 s and 1.5 s the three children play back to back: 0.5
            // s fade to green, 1 s hold, then 0.5 s fade back to gray, for 2 s in all.
            _copyAnimation.Children.Add(resetAnimation);
            
            // Ensure Background is a SolidColorBrush before animation
            if (!(button.Background is SolidColorBrush))
            {
                button.Background = new SolidColorBrush(fromColor);
            }
            
            _copyAnimation.Completed += (s, e) => 
            {
                _isAnimating = false;
            };
            _copyAnimation.Begin();
        }
        
        /// <summary>
        /// Animates button directly to gray (for mouse leave)
        /// </summary>
        private void AnimateToGray()
        {
            // Stop any existing animation
            _copyAnimation?.Stop();
            
            // Reached only from mouse-leave when no copy animation is running; it takes the button
            // from its shown color back to gray over 0.5 s.
            var button = CopyToClipboardButton;
            
            // Get current background color
            var currentBackground = button.Background as SolidColorBrush;
            var fromColor = _originalGrayColor;
            
            if (currentBackground != null)
            {
                fromColor = currentBackground.Color;
            }
            
            // Only animate if current color is not already gray
            if (fromColor == _originalGrayColor)
            {
                // Leaves the button untouched when it already shows the resting gray, the usual
                // case on mouse leave.
                return;
            }
            
            // Create simple animation to gray
            _copyAnimation = new Storyboard();
            
            var grayAnimation = new ColorAnimation
            {
                From = fromColor,
                To = _originalGrayColor,
                Duration = new Duration(TimeSpan.FromSeconds(0.5))
            };
            
            Storyboard.SetTarget(grayAnimation, button);
            Storyboard.SetTargetProperty(grayAnimation, new PropertyPath("(Button.Background).(SolidColorBrush.Color)"));
            _copyAnimation.Children.Add(grayAnimation);
            
            // Ensure Background is a SolidColorBrush before animation
            if (!(button.Background is SolidColorBrush))
            {
                button.Background = new SolidColorBrush(fromColor);
            }
            
            _copyAnimation.Begin();
        }

        /// <summary>
        /// Exports content to file
        /// </summary>
        private async void ExportToFile_Click(object sender, RoutedEventArgs e)
        {
            // Because this handler is async void and nothing awaits it, this try/catch is the only
            // place where errors from the save dialog or the write are handled.
            try
            {
                // Opens in the last directory written to if it still exists, otherwise in the
                // Downloads folder. FileName pre-fills DefaultFileName, and DefaultExt supplies
                // the extension when the user types none.
                var dialog = new SaveFileDialog
                {
                    Filter = Localize("FileDialog_WelvarenProfileFilter", "Welvaren Profile (*.zmb)|*.zmb|All Files (*.*)|*.*"),
                    DefaultExt = "zmb",
                    FileName = DefaultFileName,
                    InitialDirectory = !string.IsNullOrEmpty(LastExportDirectory) && Directory.Exists(LastExportDirectory)
                        ? LastExportDirectory
                        : KnownFolders.Downloads
                };

                if (dialog.ShowDialog() == true)
                {
                    await File.WriteAllTextAsync(dialog.FileName, JsonContent);
                    
                    // Remember the directory for future exports
                    var directory = Path.GetDirectoryName(dialog.FileName);
                    // LastExportDirectory changes only after the write has succeeded, so a failed
                    // save leaves unchanged the folder where the next dialog opens.
                    if (!string.IsNullOrEmpty(directory))
                    {
                        LastExportDirectory = directory;
                    }
                }
            }
            catch (Exception ex)
            {
                DialogHelper.ShowError(
                    string.Format(Localize("Message_BaseExport_SaveFailed_Format", "Failed to export file: {0}"), ex.Message),
                    "Common_Error");
            }
        }

        /// <summary>
        /// Closes the dialog
        /// </summary>
        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Returns the localized text for key, or fallback when there is no service, the lookup
        /// gives blank text, or the lookup returns the key itself. For example, if
        /// "Message_BaseExport_CopyFailed_Format" comes back unchanged, the English format string
        /// is used.
        /// </summary>
        private string Localize(string key, string fallback = "")
        {
            if (_localizationService == null)
                return fallback;

            var value = _localizationService.GetString(key);
            return !string.IsNullOrWhiteSpace(value) && value != key
                ? value
                : fallback;
        }
    }
}
