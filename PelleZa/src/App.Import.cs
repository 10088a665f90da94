/*
 * Takes a parsed export payload and, depending on its type string, runs one of two import paths:
 * offline launch profiles or servers. Both paths resolve an importer from _serviceProvider, parse
 * the JSON, run a duplicate check, and confirm with the user through modal dialogs before saving.
 * After saving, each path reloads the matching on-screen list by finding a named control in
 * MainWindow and queueing a reload on the UI dispatcher. An unavailable importer stops the import
 * with an error message, while missing optional services are passed on as null. Any other type
 * string ends in an unsupported-type message.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using PelleZa.Controls;
using PelleZa.Data;
using PelleZa.Dialogs;
using PelleZa.Mixers;
using PelleZa.Services;
using PelleZa.Services.Contracts;
using PelleZa.Services.Localization;
using PelleZa.ViewModels;

namespace PelleZa;

public partial class App
{
    /// <summary>
    /// Imports exported data of the given type ("Offline" profiles or "Server" entries).
    /// </summary>
    private async Task HandleImportAsync(string type, JsonElement data, string version)
    {
        // The match is exact and case-sensitive, so "offline" falls through to the
        // unsupported-type message at the end.
        if (type == "Offline")
        {
            var importer = _serviceProvider?.GetService<OfflineProfileImporter>();
            // This also covers a null _serviceProvider, since the ?. lookup then yields null.
            if (importer == null)
            {
                DialogHelper.ShowMessage("Message_OfflineProfileImporterUnavailable", "Common_Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // These awaits sit outside any try block, so a parse or duplicate-check exception
            // leaves the method and reaches the caller.
            var importResult = await importer.ParseImportDataAsync(data, version);
            // AdditionalData from the parse is carried into the context so the duplicate check can
            // use it.
            var context = new ImportContext { AdditionalData = importResult.AdditionalData };
            var duplicateCheck = await importer.CheckForDuplicatesAsync(importResult.Profile, context);
            // The factory may be null here, and it is handed to the preview dialog as is.
            var dbContextFactory = _serviceProvider?.GetService<IDbContextFactory<WelvarenDbContext>>();

            var previewDialog = new OfflineImportPreviewDialog(importResult, duplicateCheck, dbContextFactory)
            {
                Owner = Current.MainWindow
            };
            // ShowDialog returns bool?, so both cancel (false) and a plain close (null) end the
            // import with nothing saved.
            if (previewDialog.ShowDialog() != true)
                return;

            // Each case sets both flags explicitly. If SelectedAction matches no case, nothing is
            // imported, but the list refresh below still runs.
            var options = new ImportOptions();
            switch (previewDialog.SelectedAction)
            {
                case ImportAction.Import:
                    options.UpdateIfExists = false;
                    options.AddAsNew = false;
                    await importer.ImportAsync(importResult, options);
                    break;

                case ImportAction.Update:
                    options.UpdateIfExists = true;
                    options.AddAsNew = false;
                    await importer.ImportAsync(importResult, options);
                    break;

                case ImportAction.AddAsNew:
                    options.UpdateIfExists = false;
                    options.AddAsNew = true;

                    // Unlike the other lookups, a null provider throws here. A missing service
                    // only leaves existingProfiles null, which skips the renaming loops and keeps
                    // the original name.
                    var profileService = (_serviceProvider ?? throw new InvalidOperationException("Application service provider was not initialized."))
                        .GetService<LocalLaunchProfileService>();
                    var existingProfiles = profileService != null ? await profileService.GetAllAsync() : null;

                    // Names clash only with profiles under the same parent template, or with
                    // profiles that have no parent template. Example: "Night" and "Night (1)"
                    // already exist under the same template. "Night" is taken, so it becomes
                    // "Night (1)" and suffix becomes 2. That is also taken, so it becomes "Night
                    // (2)", which is free. The suffix is always added to baseName, never to the
                    // previous attempt.
                    var baseName = importResult.Profile.Name;
                    var newName = baseName;
                    var suffix = 1;
                    var parentTemplateId = importResult.Profile.ParentTemplateId;

                    if (parentTemplateId.HasValue)
                    {
                        while (existingProfiles != null
                               && existingProfiles.Any(p => p.Name == newName && p.ParentTemplateId == parentTemplateId))
                        {
                            newName = $"{baseName} ({suffix})";
                            suffix++;
                        }
                    }
                    else
                    {
                        while (existingProfiles != null
                               && existingProfiles.Any(p => p.Name == newName && !p.ParentTemplateId.HasValue))
                        {
                            newName = $"{baseName} ({suffix})";
                            suffix++;
                        }
                    }

                    // The parsed profile is renamed in place, so ImportAsync saves it under the
                    // free name.
                    importResult.Profile.Name = newName;
                    await importer.ImportAsync(importResult, options);
                    break;
            }

            try
            {
                // If the main window is not a MainWindow, no refresh happens at all.
                if (Current.MainWindow is MainWindow mainWindow)
                {
                    // The XAML-named control's DataContext is used first. If it is not a
                    // LocalLaunchViewModel, the one resolved from the service provider is reloaded
                    // instead.
                    if ((mainWindow.FindName("LocalLaunchControl") as LocalLaunchControl)?.DataContext is LocalLaunchViewModel viewModel)
                    {
                        // This queues LoadProfilesAsync on the UI thread at Normal priority. The
                        // DispatcherOperation's result is the Task returned by LoadProfilesAsync,
                        // which is awaited too.
                        await await Current.Dispatcher.InvokeAsync<Task>(
                            async () => await viewModel.LoadProfilesAsync(),
                            DispatcherPriority.Normal);
                    }
                    else
                    {
                        var viewModelFromService = _serviceProvider?.GetService<LocalLaunchViewModel>();
                        if (viewModelFromService != null)
                        {
                            await await Current.Dispatcher.InvokeAsync<Task>(
                                async () => await viewModelFromService.LoadProfilesAsync(),
                                DispatcherPriority.Normal);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The import has already been saved at this point, so a refresh failure is only
                // logged as a warning and no dialog is shown.
                _serviceProvider?.GetService<ILogger<App>>()?.LogWarning(ex, "Failed to refresh profiles list after import");
            }

            return;
        }

        if (type == "Server")
        {
            // As on the offline path, a null provider or an unregistered importer ends here with
            // an error message.
            var serverImporter = _serviceProvider?.GetService<ServerImporter>();
            if (serverImporter == null)
            {
                DialogHelper.ShowMessage("Message_ServerImporterUnavailable", "Common_Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            var serverImportResult = await serverImporter.ParseImportDataAsync(data, version);
            var serverContext = new ImportContext { AdditionalData = serverImportResult.AdditionalData };
            var serverDuplicateCheck = await serverImporter.CheckForDuplicatesAsync(serverImportResult.Profile, serverContext);

            // When a duplicate with a known record is found, nothing is imported. The dialog only
            // decides whether to launch the existing server.
            if (serverDuplicateCheck.IsDuplicate && serverDuplicateCheck.ExistingProfile != null)
            {
                var existingServer = serverDuplicateCheck.ExistingProfile;
                var duplicateDialog = new ServerDuplicateDialog { Owner = Current.MainWindow };

                // The conditions short-circuit, so the window and control lookups only happen
                // after the user confirms and chooses to launch.
                if (duplicateDialog.ShowDialog() == true
                    && duplicateDialog.ShouldLaunch
                    && Current.MainWindow is MainWindow mainWindow
                    && (mainWindow.FindName("ServerListControl") as ServerListControl)?.DataContext is MainViewModelNew serverViewModel)
                {
                    // The existing server is matched by Id against the currently loaded list. If
                    // it is not there, the servers are reloaded instead of launched.
                    var serverDisplay = serverViewModel.Servers.FirstOrDefault(s => s.Id == existingServer.Id);
                    if (serverDisplay != null)
                    {
                        await Current.Dispatcher.InvokeAsync<Task>(
                            async () => await serverViewModel.LaunchServerAsync(serverDisplay),
                            DispatcherPriority.Normal);
                    }
                    else
                    {
                        await Current.Dispatcher.InvokeAsync<Task>(
                            async () => await serverViewModel.LoadServersAsync(),
                            DispatcherPriority.Normal);
                    }
                }

                return;
            }

            // The type pattern also rejects a null AdditionalData, so both cases show the
            // invalid-data message.
            if (serverImportResult.AdditionalData is not ServerImportAdditionalData additionalData)
            {
                DialogHelper.ShowMessage("Message_InvalidServerImportData", "Common_Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // Any of these services may be null, and each is passed to the details dialog
            // unchanged.
            var dataMixer = _serviceProvider?.GetService<IDataMixer>();
            var workshopApiService = _serviceProvider?.GetService<SteamWorkshopApiService>();
            var modIntegrationService = _serviceProvider?.GetService<ServerModIntegrationService>();
            var dialogLogger = _serviceProvider?.GetService<ILogger<ServerDetailsDialog>>();

            var detailsDialog = new ServerDetailsDialog(
                additionalData.IpAddress,
                additionalData.GamePort,
                additionalData.QueryPort,
                additionalData.DayZVersionType,
                true,
                null,
                dialogLogger,
                dataMixer,
                workshopApiService,
                modIntegrationService)
            {
                Owner = Current.MainWindow
            };
            // Cancelling or closing the details dialog ends the import with nothing saved.
            if (detailsDialog.ShowDialog() != true)
                return;

            // Duplicates were already handled above, so the server is always added rather than
            // updated.
            var serverOptions = new ImportOptions { UpdateIfExists = false };

            // The import and the list reload share this try block, so a failure in either leads to
            // the error dialog. The success message appears only after both have run.
            try
            {
                await serverImporter.ImportAsync(serverImportResult, serverOptions);

                if (Current.MainWindow is MainWindow window
                    && (window.FindName("ServerListControl") as ServerListControl)?.DataContext is MainViewModelNew viewModel)
                {
                    await await Current.Dispatcher.InvokeAsync<Task>(
                        async () => await viewModel.LoadServersAsync(),
                        DispatcherPriority.Normal);
                }

                DialogHelper.ShowMessage("Message_ServerImported", "Message_ImportComplete", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                _serviceProvider?.GetService<ILogger<App>>()?.LogError(ex, "Failed to import server");

                // Without a localization service, an English fallback message is shown. The
                // localized template receives ex.Message as its {0} argument.
                var localization = _serviceProvider?.GetService<ILocalizationService>();
                DialogHelper.ShowError(
                    localization != null
                        ? string.Format(localization.GetString("Message_FailedToImportServer"), ex.Message)
                        : "Failed to import server: " + ex.Message,
                    "Message_ImportError",
                    MessageBoxButton.OK);
            }

            return;
        }

        // Reached for any type other than the two exact strings, including null, which formats as
        // an empty name.
        var localizationService = _serviceProvider?.GetService<ILocalizationService>();
        DialogHelper.ShowMessage(
            localizationService != null
                ? string.Format(localizationService.GetString("Message_UnsupportedExportType"), type)
                : "Unsupported export type: " + type,
            "Message_ImportError",
            MessageBoxButton.OK,
            MessageBoxImage.Error);
    }
}
