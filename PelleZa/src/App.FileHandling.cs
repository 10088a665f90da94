using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using PelleZa.Controls;
using PelleZa.Dialogs;
using PelleZa.Mixers;
using PelleZa.Services;
using PelleZa.Services.Contracts;
using PelleZa.Services.Localization;
using PelleZa.Services.UI;
using PelleZa.ViewModels;
using MessageBox = PelleZa.Dialogs.StyledMessageDialog;

namespace PelleZa;

/// <summary>
/// Interaction logic for App.xaml - File handling methods
/// </summary>
public partial class App : Application
{
    /// <summary>
    /// Only `App` can assign this; other code can only read it.
    /// </summary>
    public static string AppDataPath { get; private set; } = string.Empty;

    /// <summary>Subsystem names opted out via the WELVAREN_DISABLE env var (comma-separated, case-insensitive).
    /// Resolved once at startup.</summary>
    private static readonly HashSet<string> _disabledSubsystems = new(
        (Environment.GetEnvironmentVariable("WELVAREN_DISABLE") ?? string.Empty)
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries),
        StringComparer.OrdinalIgnoreCase);

    private static bool _updateDialogOpen = false;
    private static bool _updateCancelled = false;

    /// <summary>
    /// Exit handler that ignores its sender and arguments and only records performance metrics.
    /// </summary>
    private void OnAppExit(object sender, EventArgs e)
    {
        LogPerformanceMetrics();
    }

    /// <summary>
    /// Handle .zmb file import
    /// </summary>
    private async Task HandleZmbFileAsync(string filePath)
    {
        // Any exception below ends in the catch at the bottom: a missing file, an I/O error, a
        // JSON error or a service error. There it is logged and shown, so the caller's task never
        // faults.
        try
        {
            // The full file path is logged at information level.
            _serviceProvider?.GetService<ILogger<App>>()?.LogInformation("Handling .zmb file: {FilePath}", filePath);

            // Defence against resource-exhaustion: a `.zmb` is an export profile / theme /
            // translation bundle and never legitimately approaches a few MB. Without this guard a
            // file could balloon memory before parsing even begins.
            var fileInfo = new FileInfo(filePath);
            // The limit is 5 * 1024 * 1024 = 5,242,880 bytes. The test is strictly greater than,
            // so a file of exactly that size passes. If the file does not exist, reading `Length`
            // throws and the catch block reports it.
            if (fileInfo.Length > 5 * 1024 * 1024)
            {
                DialogHelper.ShowMessage(
                    Data.LocalizationKeys.Message_ZmbFileTooLarge,
                    Data.LocalizationKeys.Common_Error,
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                return;
            }

            // The text is parsed here to read `fileType`. The theme and translation branches pass
            // the path on to their services, while the channel and server branches reuse this
            // string.
            var json = await File.ReadAllTextAsync(filePath);

            // MaxDepth bounds recursion while parsing untrusted JSON -- otherwise a deeply nested
            // document (`[[[[...`) could blow the stack or burn memory before the shallow
            // property checks below ever run.
            using var doc = JsonDocument.Parse(json, new JsonDocumentOptions { MaxDepth = MaxJsonDepth });
            // The root may be any JSON kind. `TryGetProperty` throws on a non-object root such as
            // an array, and that error surfaces through the catch block.
            var root = doc.RootElement;

            // Check if this is a theme export file
            if (root.TryGetProperty("fileType", out var fileTypeElement))
            {
                // A JSON null gives null and falls to the server branch. A non-string value such
                // as a number makes `GetString` throw. Trimming lets values with padding, such as
                // " Theme ", still match.
                var fileType = fileTypeElement.GetString()?.Trim();

                // The comparisons are ordinal and ignore case, so "THEME", "theme" and "Theme" all
                // select this branch.
                if (string.Equals(fileType, "Theme", StringComparison.OrdinalIgnoreCase))
                {
                    // Handle theme import
                    var themeImportExport = _serviceProvider?.GetService<IThemeImportExportService>();
                    if (themeImportExport == null)
                    {
                        DialogHelper.ShowMessage(
                            Data.LocalizationKeys.Message_ThemeImportServiceUnavailable,
                            Data.LocalizationKeys.Common_Error,
                            MessageBoxButton.OK,
                            MessageBoxImage.Error);
                        return;
                    }

                    // Load theme from file
                    var theme = await themeImportExport.LoadThemeAsync(filePath);

                    // A null theme means the service could not read the file, so nothing is
                    // exported or applied.
                    if (theme == null)
                    {
                        DialogHelper.ShowMessage(
                            Data.LocalizationKeys.Message_FailedToLoadThemeFromFile,
                            Data.LocalizationKeys.Common_Error,
                            MessageBoxButton.OK,
                            MessageBoxImage.Error);
                        return;
                    }

                    // Apply the theme
                    var themeService = _serviceProvider?.GetService<IThemeService>();
                    if (themeService != null)
                    {
                        // Check if theme already exists and ask if user wants to overwrite
                        if (await themeImportExport.ThemeExistsAsync(theme.Name))
                        {
                            var localization = _serviceProvider?.GetService<ILocalizationService>();
                            // With no localization service, the English fallback text is used. Any
                            // answer other than Yes returns before anything is written, so an
                            // existing theme stays as it was.
                            if (DialogHelper.ShowMessage(
                                    localization != null
                                        ? string.Format(localization.GetString(Data.LocalizationKeys.Message_ThemeExists), theme.Name)
                                        : $"Theme '{theme.Name}' already exists. Do you want to overwrite it?",
                                    Data.LocalizationKeys.Title_ThemeExists,
                                    MessageBoxButton.YesNo,
                                    MessageBoxImage.Question) != MessageBoxResult.Yes)
                            {
                                return; // User cancelled
                            }
                        }

                        // Export theme to custom themes folder first
                        await themeImportExport.ExportThemeAsync(theme, overwriteExisting: true);

                        // Apply the theme
                        await themeService.ApplyCustomThemeAsync(theme);

                        // This resolves the localization service again because the earlier
                        // variable exists only inside the overwrite check.
                        var localizationAfter = _serviceProvider?.GetService<ILocalizationService>();
                        DialogHelper.ShowMessage(
                            localizationAfter != null
                                ? string.Format(localizationAfter.GetString(Data.LocalizationKeys.Message_ThemeImportedSuccessfully), theme.DisplayName)
                                : $"Theme '{theme.DisplayName}' imported and applied successfully.",
                            Data.LocalizationKeys.Title_ImportSuccessful,
                            MessageBoxButton.OK,
                            MessageBoxImage.Information);
                    }
                }
                else if (string.Equals(fileType, "Translation", StringComparison.OrdinalIgnoreCase))
                {
                    // Handle translation import
                    var translationImportExport = _serviceProvider?.GetService<ITranslationImportExportService>();
                    if (translationImportExport == null)
                    {
                        DialogHelper.ShowMessage(
                            Data.LocalizationKeys.Message_TranslationImportServiceUnavailable,
                            Data.LocalizationKeys.Common_Error,
                            MessageBoxButton.OK,
                            MessageBoxImage.Error);
                        return;
                    }

                    // Ask user if they want to overwrite existing translation
                    var overwriteResult = DialogHelper.ShowMessage(
                        Data.LocalizationKeys.Message_ImportTranslationOverwrite,
                        Data.LocalizationKeys.Title_ImportTranslation,
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Question);

                    bool overwrite = overwriteResult == MessageBoxResult.Yes;

                    var result = await translationImportExport.ImportTranslationFromZmbAsync(filePath, overwrite);

                    var localization = _serviceProvider?.GetService<ILocalizationService>();
                    if (result.Success)
                    {
                        // The format arguments are positional: {0} culture, {1} new, {2} updated,
                        // {3} skipped. The localized string must use the same order.
                        var message = localization != null
                            ? string.Format(localization.GetString(Data.LocalizationKeys.Message_TranslationImportedSuccessfully),
                                result.Culture, result.ImportedCount, result.UpdatedCount, result.SkippedCount)
                            : $"Translation imported successfully.\n\nLanguage: {result.Culture}\nNew: {result.ImportedCount}\nUpdated: {result.UpdatedCount}\nSkipped: {result.SkippedCount}";

                        DialogHelper.ShowMessage(
                            message,
                            Data.LocalizationKeys.Title_ImportSuccessful,
                            MessageBoxButton.OK,
                            MessageBoxImage.Information);
                    }
                    else
                    {
                        // Translate the size-limit rejection ("File too large") into its
                        // localized message; every other service error stays verbatim.
                        var errorMessage = result.ErrorMessage ?? string.Empty;
                        // The match ignores case. If no localization service is available, the
                        // English service text is kept.
                        if (string.Equals(errorMessage, "File too large", StringComparison.OrdinalIgnoreCase))
                            errorMessage = localization?.GetString(Data.LocalizationKeys.Message_ZmbFileTooLarge)
                                           ?? errorMessage;
                        DialogHelper.ShowMessage(
                            localization != null
                                ? string.Format(localization.GetString(Data.LocalizationKeys.Message_TranslationImportFailed), errorMessage)
                                : $"Failed to import translation: {errorMessage}",
                            Data.LocalizationKeys.Title_ImportFailed,
                            MessageBoxButton.OK,
                            MessageBoxImage.Error);
                    }
                }
                else if (string.Equals(fileType, "Channel", StringComparison.OrdinalIgnoreCase))
                {
                    // Handle channel config import (.zmb with fileType: "Channel").
                    // Validate the token before storing so a crafted file can't smuggle a
                    // malformed or otherwise invalid token into the config.
                    if (!root.TryGetProperty("token", out var channelTokenElement))
                    {
                        DialogHelper.ShowMessage(
                            Data.LocalizationKeys.Message_ChannelFileMissingToken,
                            Data.LocalizationKeys.Title_InvalidChannelFile,
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning);
                        return;
                    }

                    // A token that is not a JSON string throws here and is reported through the
                    // catch block. Trimming stops surrounding whitespace from failing validation.
                    var channelTokenValue = channelTokenElement.GetString()?.Trim();
                    if (string.IsNullOrEmpty(channelTokenValue))
                    {
                        DialogHelper.ShowMessage(
                            Data.LocalizationKeys.Message_ChannelFileEmptyToken,
                            Data.LocalizationKeys.Title_InvalidChannelFile,
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning);
                        return;
                    }

                    // Validation is static and runs before the service is resolved, so a bad token
                    // is rejected even when the service is missing. The `out` detail is discarded,
                    // and the player sees one generic message.
                    if (!ChannelConfigService.IsValidToken(channelTokenValue, out _))
                    {
                        DialogHelper.ShowMessage(
                            Data.LocalizationKeys.Message_ChannelFileInvalidToken,
                            Data.LocalizationKeys.Title_InvalidChannelFile,
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning);
                        return;
                    }

                    var channelConfigService = _serviceProvider?.GetService<ChannelConfigService>();
                    if (channelConfigService == null)
                    {
                        DialogHelper.ShowMessage(
                            Data.LocalizationKeys.Message_ChannelConfigServiceUnavailable,
                            Data.LocalizationKeys.Common_Error,
                            MessageBoxButton.OK,
                            MessageBoxImage.Error);
                        return;
                    }

                    // The trimmed token is what gets stored.
                    channelConfigService.AddChannelToken(channelTokenValue);
                    DialogHelper.ShowMessage(
                        Data.LocalizationKeys.Message_ChannelAddedRelease,
                        Data.LocalizationKeys.Title_ChannelAdded,
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                }
                else
                {
                    // Handle server export file: prefer a channel token when the file carries one.
                    if (root.TryGetProperty("token", out var tokenElement))
                    {
                        // An empty or whitespace-only token does not stop the import. It skips the
                        // channel path and continues to the profile import below.
                        var tokenValue = tokenElement.GetString()?.Trim();
                        if (!string.IsNullOrEmpty(tokenValue))
                        {
                            // A present but invalid token ends the import. The file is not retried
                            // as a server profile.
                            if (!ChannelConfigService.IsValidToken(tokenValue, out _))
                            {
                                DialogHelper.ShowMessage(
                                    Data.LocalizationKeys.Message_ChannelFileInvalidToken,
                                    Data.LocalizationKeys.Title_InvalidChannelFile,
                                    MessageBoxButton.OK,
                                    MessageBoxImage.Warning);
                                return;
                            }

                            var channelConfigService = _serviceProvider?.GetService<ChannelConfigService>();
                            // If the channel service cannot be resolved, there is no error message
                            // here. The file instead falls through to the profile import.
                            if (channelConfigService != null)
                            {
                                channelConfigService.AddChannelToken(tokenValue);
                                DialogHelper.ShowMessage(
                                    Data.LocalizationKeys.Message_ChannelAddedRelease,
                                    Data.LocalizationKeys.Title_ChannelAdded,
                                    MessageBoxButton.OK,
                                    MessageBoxImage.Information);
                                return;
                            }
                        }
                    }

                    // The same import path is reached from the fallback branch below, so both must
                    // stay in step.
                    var importService = _serviceProvider?.GetService<ProfileImportExportService>();
                    if (importService == null)
                    {
                        DialogHelper.ShowMessage(
                            Data.LocalizationKeys.Message_ImportServiceUnavailable,
                            Data.LocalizationKeys.Common_Error,
                            MessageBoxButton.OK,
                            MessageBoxImage.Error);
                        return;
                    }

                    // The raw JSON string is handed over and parsed again by the service. The
                    // `doc` parsed above is used only for routing.
                    var (type, version, data) = importService.ParseExportFile(json);
                    // The deconstructed type, version and data go unchanged to the handler that
                    // performs the actual profile import.
                    await HandleImportAsync(type, data, version);
                }
            }
            else
            {
                // Fallback: try to handle as server export file
                var importService = _serviceProvider?.GetService<ProfileImportExportService>();
                // This branch handles files whose root has no `fileType` property at all.
                if (importService == null)
                {
                    DialogHelper.ShowMessage(
                        Data.LocalizationKeys.Message_ImportServiceUnavailable,
                        Data.LocalizationKeys.Common_Error,
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                    return;
                }

                var (type, version, data) = importService.ParseExportFile(json);
                await HandleImportAsync(type, data, version);
            }
        }
        catch (Exception ex)
        {
            _serviceProvider?.GetService<ILogger<App>>()?.LogError(ex, "Error handling .zmb file");
            // The `is { } locServ` pattern binds only a non-null service. The exception message is
            // shown to the player either way.
            DialogHelper.ShowMessage(
                _serviceProvider?.GetService<ILocalizationService>() is { } locServ
                    ? string.Format(locServ.GetString(Data.LocalizationKeys.Message_FailedToImportFile), ex.Message)
                    : $"Failed to import file: {ex.Message}",
                Data.LocalizationKeys.Message_ImportError,
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Handle zmb:// URL - adds a DayZ server by IP:port after the player confirms its details.
    /// </summary>
    private async Task HandleZmbUrlAsync(string url)
    {
        try
        {
            // Only the event is logged, not the URL, since the URL can carry the encoded password.
            _serviceProvider?.GetService<ILogger<App>>()?.LogInformation("Handling zmb:// URL");

            // Parse and validate the URL BEFORE doing anything that can touch the network.
            var parsed = Services.Zmb.ZmbUrlParser.Parse(url);
            if (!parsed.Success)
            {
                _serviceProvider?.GetService<ILogger<App>>()
                    ?.LogWarning("Refused a zmb:// link: {Reason}", parsed.Reason);

                // `MalformedQuery` and `UnknownAction` share one message, and every other reason
                // gets the generic format message.
                var failureKey = parsed.Reason switch
                {
                    Services.Zmb.ZmbUrlParser.Failure.TooLong => Data.LocalizationKeys.Message_ZmbUrlTooLong,
                    Services.Zmb.ZmbUrlParser.Failure.InvalidPort => Data.LocalizationKeys.Message_InvalidGamePortInZmbUrl,
                    Services.Zmb.ZmbUrlParser.Failure.MalformedQuery => Data.LocalizationKeys.Message_InvalidZmbUrlFormatExpected,
                    Services.Zmb.ZmbUrlParser.Failure.UnknownAction => Data.LocalizationKeys.Message_InvalidZmbUrlFormatExpected,
                    _ => Data.LocalizationKeys.Message_InvalidZmbUrlFormat,
                };

                DialogHelper.ShowMessage(
                    failureKey,
                    Data.LocalizationKeys.Common_Error,
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                return;
            }

            var ip = parsed.Host;
            var gamePort = parsed.GamePort;
            var queryPort = parsed.QueryPort;
            var encodedPassword = parsed.EncodedPassword;
            // The version name is parsed case-insensitively. A null or unrecognized name falls
            // back to `Retail` instead of failing.
            var versionType = Enum.TryParse<DayZVersionType>(parsed.VersionType, true, out var parsedVersionType)
                ? parsedVersionType
                : DayZVersionType.Retail;

            var serverExportService = _serviceProvider?.GetService<ServerImportExportService>();
            // The password stays null when the link has none or the export service cannot be
            // resolved.
            var password = !string.IsNullOrEmpty(encodedPassword) && serverExportService != null
                ? serverExportService.DecodePassword(encodedPassword)
                : null;

            // Defence in depth against resource/logging abuse of the password (the main vector is a
            // zmb:// link reaching the app): bound it here before it's ever included in an export blob.
            if (password != null && password.Length > MaxPasswordLength)
            {
                DialogHelper.ShowMessage(
                    Data.LocalizationKeys.Message_InvalidZmbUrlFormat,
                    Data.LocalizationKeys.Common_Error,
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                return;
            }

            // The importer is required for every later step, so its absence ends the method before
            // any JSON is built.
            var serverImporter = _serviceProvider?.GetService<ServerImporter>();
            if (serverImporter == null)
            {
                DialogHelper.ShowMessage(
                    Data.LocalizationKeys.Message_ServerImporterUnavailable,
                    Data.LocalizationKeys.Common_Error,
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                return;
            }

            // Reuse the export/import pipeline: build the export blob and let the importer parse it,
            // so validation and duplicate detection go through ServerImporter.
            var zmbData = serverExportService?.CreateServerExportJson(new ServerExportRecord
            {
                IpAddress = ip,
                GamePort = gamePort,
                QueryPort = queryPort,
                Password = password,
                DayZVersionType = versionType
            }) ?? string.Empty;

            // If the export service was missing, `zmbData` is empty. `Parse` then throws, and the
            // catch block reports it.
            using var zmbDoc = JsonDocument.Parse(zmbData);
            // The blob is parsed as format version "1.0", the same version the importer reads from
            // ordinary exports.
            var importResult = await serverImporter.ParseImportDataAsync(zmbDoc.RootElement, "1.0");

            // The additional data parsed from the blob goes to the duplicate check, which needs
            // address details that the profile alone does not carry.
            var importContext = new ImportContext
            {
                AdditionalData = importResult.AdditionalData
            };
            var duplicateCheck = await serverImporter.CheckForDuplicatesAsync(importResult.Profile, importContext);
            // Both conditions must hold. A duplicate always ends the method here, whether or not
            // the player launches it, so no second copy is imported.
            if (duplicateCheck.IsDuplicate && duplicateCheck.ExistingProfile != null)
            {
                var existingServer = duplicateCheck.ExistingProfile;
                var duplicateDialog = new ServerDuplicateDialog
                {
                    Owner = Application.Current.MainWindow
                };

                // `ShowDialog` returns `bool?`, and `== true` treats both false and null as a
                // refusal.
                if (duplicateDialog.ShowDialog() == true && duplicateDialog.ShouldLaunch)
                {
                    if (Application.Current.MainWindow is MainWindow mainWindow)
                    {
                        // `FindName` with an `as` cast yields null when the control is absent or
                        // of another type. The null-conditional access below then skips the launch
                        // without an error.
                        var serverListControl = mainWindow.FindName("ServerListControl") as ServerListControl;
                        if (serverListControl?.DataContext is MainViewModelNew viewModel)
                        {
                            // Entries are matched by the stored profile `Id`, not by address.
                            var serverDisplay = viewModel.Servers.FirstOrDefault(s => s.Id == existingServer.Id);
                            if (serverDisplay != null)
                            {
                                await Application.Current.Dispatcher.InvokeAsync(
                                    async () => await viewModel.LaunchServerAsync(serverDisplay),
                                    System.Windows.Threading.DispatcherPriority.Normal);
                            }
                            else
                            {
                                // If the in-memory list does not contain the server yet, the list
                                // is reloaded from storage and searched once more before
                                // launching. If it is still absent, nothing is launched.
                                await Application.Current.Dispatcher.InvokeAsync(async () =>
                                {
                                    await viewModel.LoadServersAsync();
                                    var server = viewModel.Servers.FirstOrDefault(s => s.Id == existingServer.Id);
                                    if (server != null)
                                    {
                                        await viewModel.LaunchServerAsync(server);
                                    }
                                }, System.Windows.Threading.DispatcherPriority.Normal);
                            }
                        }
                    }
                }
                return;
            }

            // The type pattern both checks and casts, so later fields come from the importer's
            // parsed data rather than the raw URL values.
            if (importResult.AdditionalData is not ServerImportAdditionalData additionalData)
            {
                DialogHelper.ShowMessage(
                    Data.LocalizationKeys.Message_InvalidServerImportData,
                    Data.LocalizationKeys.Common_Error,
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                return;
            }

            var mixer = _serviceProvider?.GetService<IDataMixer>();
            var steamApiService = _serviceProvider?.GetService<SteamWorkshopApiService>();
            var modIntegrationService = _serviceProvider?.GetService<ServerModIntegrationService>();
            var logger = _serviceProvider?.GetService<ILogger<ServerDetailsDialog>>();

            // Show the details dialog, then import the server when the player confirms.
            var dialog = new ServerDetailsDialog(
                additionalData.IpAddress,
                additionalData.GamePort,
                additionalData.QueryPort,
                additionalData.DayZVersionType,
                true,
                null,
                logger,
                mixer,
                steamApiService,
                modIntegrationService)
            {
                Owner = Application.Current.MainWindow
            };

            // The server is saved only after the player confirms. Closing or cancelling the dialog
            // leaves storage untouched.
            if (dialog.ShowDialog() == true)
            {
                // Duplicates were already handled above, so the importer is told not to update an
                // existing entry.
                var importOptions = new ImportOptions
                {
                    UpdateIfExists = false
                };
                await serverImporter.ImportAsync(importResult, importOptions);

                // All three checks must succeed to refresh the list. Otherwise the saved server
                // appears the next time the list loads.
                if (Application.Current.MainWindow is MainWindow mainWindow
                    && mainWindow.FindName("ServerListControl") is ServerListControl serverListControl
                    && serverListControl.DataContext is MainViewModelNew viewModel)
                {
                    // The reload is marshalled to the UI dispatcher because it updates the view
                    // model's `Servers` collection.
                    await Application.Current.Dispatcher.InvokeAsync(async () =>
                        await viewModel.LoadServersAsync(),
                        System.Windows.Threading.DispatcherPriority.Normal);
                }
            }
        }
        catch (Exception ex)
        {
            // Failures anywhere in parsing, importing or the dialogs end here, with the exception
            // message passed to the localized format string.
            _serviceProvider?.GetService<ILogger<App>>()
                ?.LogError(ex, "Failed to handle zmb:// URL");

            DialogHelper.ShowMessage(
                _serviceProvider?.GetService<ILocalizationService>() is { } locServ
                    ? string.Format(locServ.GetString(Data.LocalizationKeys.Message_ServerImportFromUrlFailed_Format), ex.Message)
                    : $"Failed to import server from URL: {ex.Message}",
                Data.LocalizationKeys.Title_ImportError,
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }
}
