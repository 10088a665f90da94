/*
 * Collects JSON either typed by the user or loaded from a file, and closes with DialogResult true
 * only if the text parses. The text box binds two-way with per-keystroke updates, so every edit
 * passes through the JsonContent setter. That setter re-runs ValidateJson, which shows or clears
 * the red message. Only JSON syntax is checked, not the structure of a profile, and JsonContent
 * holds the accepted text once the dialog returns true.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Text.Json;
using System.Runtime.CompilerServices;
using System.Windows;
using Microsoft.Win32;
using PelleZa.Services;
using PelleZa.Services.Localization;

namespace PelleZa.Dialogs
{
    /// <summary>
    /// Base dialog for importing profile from JSON format
    /// </summary>
    public partial class BaseImportDialog : Window, INotifyPropertyChanged
    {
        private string _jsonContent = string.Empty;
        private readonly ILocalizationService? _localizationService;

        /// <summary>
        /// JSON content entered by user
        /// </summary>
        public string JsonContent
        {
            get => _jsonContent;
            set
            {
                _jsonContent = value;
                OnPropertyChanged(nameof(JsonContent));
                // Runs on every keystroke and on every file load, so the message always reflects
                // the current text; the boolean result is not needed here.
                ValidateJson();
            }
        }

        public BaseImportDialog()
        {
            InitializeComponent();
            DataContext = this;
            JsonTextBox.Focus();

            _localizationService = (Application.Current as App)?.ServiceProvider
                                ?.GetService(typeof(ILocalizationService)) as ILocalizationService;
        }

        /// <summary>
        /// Loads JSON content from file
        /// </summary>
        private void LoadFromFile_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var dialog = new OpenFileDialog
                {
                    Filter = Localize("FileDialog_WelvarenProfileAndJsonFilter", "Welvaren Profile (*.zmb)|*.zmb|JSON Files (*.json)|*.json|All Files (*.*)|*.*"),
                    DefaultExt = "zmb"
                };

                if (dialog.ShowDialog() == true)
                {
                    // Assigning through the property updates the text box and validates the loaded
                    // text at once. Read failures such as a missing or locked file end up in the
                    // catch.
                    JsonContent = File.ReadAllText(dialog.FileName);
                }
            }
            catch (Exception ex)
            {
                DialogHelper.ShowError(
                    string.Format(Localize("Message_BaseImport_LoadFailed_Format", "Failed to load file: {0}"), ex.Message),
                    "Common_Error");
            }
        }

        /// <summary>
        /// Validates and imports JSON content
        /// </summary>
        private void Import_Click(object sender, RoutedEventArgs e)
        {
            // Validates again because the setter never runs for the initial empty text; pressing
            // Import on an untouched dialog shows the required-content message instead of closing.
            if (ValidateJson())
            {
                DialogResult = true;
                Close();
            }
        }

        /// <summary>
        /// Closes the dialog without importing
        /// </summary>
        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// Validates JSON format
        /// </summary>
        private bool ValidateJson()
        {
            // Whitespace-only text counts as empty and gets the "enter or load" message rather
            // than a parser error.
            if (string.IsNullOrWhiteSpace(JsonContent))
            {
                ShowValidationError(Localize("Message_BaseImport_JsonRequired", "Please enter or load JSON content."));
                return false;
            }

            try
            {
                // Any well-formed JSON passes, for example "{}" or "42". The parsed document is
                // discarded, because only whether an exception occurs matters.
                JsonDocument.Parse(JsonContent);
                HideValidationError();
                return true;
            }
            catch (JsonException ex)
            {
                ShowValidationError(
                    string.Format(Localize("Message_BaseImport_InvalidJson_Format", "Invalid JSON format: {0}"), ex.Message));
                return false;
            }
        }

        /// <summary>
        /// Shows validation error message
        /// </summary>
        private void ShowValidationError(string message)
        {
            ValidationMessage.Text = message;
            ValidationMessage.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Hides validation error message
        /// </summary>
        private void HideValidationError()
        {
            ValidationMessage.Visibility = Visibility.Collapsed;
            ValidationMessage.Text = string.Empty;
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Falls back when the service is missing, returns blank text, or returns the key itself,
        /// the same rules as the export dialog's Localize.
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
