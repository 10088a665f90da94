/*
 * Hosts a read-only, multi-select grid of mods, mirrors the grid's selection into the view model,
 * and opens a details dialog or the mod's install folder on request. A right-click on a row opens
 * ModContextMenu, whose actions run the view model's commands, and a header click sorts through
 * the view model's SetSortCommand. When the panel loads it binds a view model if none is set, then
 * looks up the current Steam user's account id, because that id scopes every settings read and
 * write. Next it restores the saved column layout and wires up sort tracking. Column and sort
 * changes start short DispatcherTimers, and their Tick handlers write JSON under
 * "Mods.ColumnsLayout" and "Mods.Sort" through SettingsService.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using PelleZa.Controls;
using PelleZa.Data.DTOs;
using PelleZa.Services;
using PelleZa.Services.Localization;
using PelleZa.ViewModels;
using System.Windows.Data;

namespace PelleZa.Views;

public partial class ModDisplayPanel : UserControl
{
    private readonly ILogger<ModDisplayPanel>? _logger;
    private readonly ILocalizationService _localizationService;
    /// <summary>
    /// When this is null, column layout and sort state are neither restored nor saved.
    /// </summary>
    private SettingsService? _settingsService;
    /// <summary>
    /// Stays null when no account can be resolved, and null is then passed as the account to every
    /// settings call.
    /// </summary>
    private int? _steamAccountId;
    /// <summary>
    /// Set before the saved layout is applied, so even a failed restore is not retried on a later
    /// Loaded event.
    /// </summary>
    private bool _columnLayoutInitialized;
    private DispatcherTimer? _columnLayoutSaveDebounce;
    private EventHandler? _columnValueChangedHandler;
    private MouseButtonEventHandler? _hideContextMenuHandler;
    private bool _sortInitialized;
    private DispatcherTimer? _sortSaveDebounce;
    /// <summary>
    /// Created once in the constructor and reused for every right-click, so its ModActionRequested
    /// subscription is attached only once.
    /// </summary>
    private ModContextMenu? _contextMenu;

    /// <summary>
    /// Holds one sort description; a list of these is serialized as the "Mods.Sort" value.
    /// </summary>
    private sealed class SortState
    {
        public string Property { get; set; } = string.Empty;
        public ListSortDirection Direction { get; set; }
    }

    /// <summary>
    /// Holds one column's saved state, matched back to a column by its header text, so changing a
    /// header's text drops that column's saved layout.
    /// </summary>
    private sealed class DataGridColumnLayoutItem
    {
        public string Header { get; set; } = string.Empty;
        public int DisplayIndex { get; set; }
        public bool IsVisible { get; set; }
        public DataGridLengthUnitType WidthType { get; set; }
        public double WidthValue { get; set; }
    }

    public ModDisplayPanel()
    {
        InitializeComponent();
        InitializeContextMenu();
        
        try
        {
            // If resolution fails or the provider is null, the fields keep their defaults;
            // Localize then returns fallback text and persistence is turned off.
            var serviceProvider = ((App)Application.Current).ServiceProvider;
            _logger = serviceProvider?.GetService<ILogger<ModDisplayPanel>>();
            _localizationService = serviceProvider?.GetService<ILocalizationService>()!;
            _settingsService = serviceProvider?.GetService<SettingsService>();
        }
        catch
        {
            // If we can't resolve services, DI is not properly configured
            // This will be caught and reported in OnLoaded
        }
        
        // OnLoaded will attempt to resolve ViewModel from DI
        this.Loaded += OnLoaded;
        this.Unloaded += (_, _) => SetColumnListeners(false);
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        try
        {
            // If DataContext wasn't set from DI, resolve it manually
            if (this.DataContext == null)
            {
                var serviceProvider = ((App)Application.Current).ServiceProvider
                    ?? throw new InvalidOperationException("ServiceProvider is not initialized yet.");
                var viewModel = serviceProvider.GetRequiredService<ModDisplayViewModel>();
                this.DataContext = viewModel;
            }

            // Attach selection handler to keep the view model's selected mods in sync
            if (ModsDataGrid != null)
            {
                ModsDataGrid.SelectionChanged -= OnDataGridSelectionChanged;
                ModsDataGrid.SelectionChanged += OnDataGridSelectionChanged;
            }

            // Registered with handledEventsToo, so a left click anywhere in the panel hides the
            // context menu even when the grid has already handled it.
            _hideContextMenuHandler ??= (_, _) => _contextMenu?.Hide();
            RemoveHandler(MouseLeftButtonDownEvent, _hideContextMenuHandler);
            AddHandler(MouseLeftButtonDownEvent, _hideContextMenuHandler, true);

            // The account id must be known before the layout and sort steps, which read and write
            // settings under it.
            await ResolveSteamAccountIdAsync();
            await InitializeColumnLayoutAsync();
            await InitializeSortAsync();
        }
        catch (Exception ex)
        {
            DialogHelper.ShowError(
                string.Format(Localize("Message_ModDisplay_LoadError_Format", "A critical error occurred while loading the Mod Management panel. This is likely due to a missing service registration in the application setup.\n\nError: {0}"), ex.Message),
                Localize("Title_CriticalError", "Critical Error"));
        }
    }

    private async Task ResolveSteamAccountIdAsync()
    {
        try
        {
            var serviceProvider = ((App)Application.Current).ServiceProvider;
            if (serviceProvider == null)
                return;

            var steamAccountService = serviceProvider.GetService<SteamAccountService>();
            var steamworksService = serviceProvider.GetService<CustomSteamworksService>();

            if (steamAccountService == null || steamworksService == null)
                return;

            if (!steamworksService.IsInitialized)
            {
                // Steamworks is initialized on demand; a failed start leaves the account id unset.
                var initialized = await steamworksService.InitializeAsync();
                if (!initialized)
                    return;
            }

            var steamId64 = steamworksService.GetCurrentUserSteamID64();
            // A non-positive SteamID64 is treated as no signed-in user.
            if (steamId64 <= 0)
                return;

            var steamAccount = await steamAccountService.GetSteamAccountBySteamIdAsync(steamId64);
            if (steamAccount != null)
            {
                _steamAccountId = steamAccount.Id;
            }
        }
        catch
        {
            _steamAccountId = null;
        }
    }

    /// <summary>
    /// Applies any saved layout once, then attaches change listeners that funnel into one debounced
    /// save.
    /// </summary>
    private async Task InitializeColumnLayoutAsync()
    {
        if (_columnLayoutInitialized)
        {
            SetColumnListeners(true);
            return;
        }
        if (_settingsService == null)
            return;
        _columnLayoutInitialized = true;

        try
        {
            // A pending reset is consumed here: the flag is cleared and the saved layout is
            // skipped, so the grid keeps its default columns while the listeners below are still
            // attached.
            var resetPending = await _settingsService.IsUiLayoutResetPendingAsync(_steamAccountId);
            if (resetPending)
            {
                await _settingsService.SetUiLayoutResetPendingAsync(false, _steamAccountId);
            }

            var json = await _settingsService.GetSettingAsync("Mods.ColumnsLayout", "[]", _steamAccountId);
            // A "null" JSON value yields an empty list, which ApplyColumnLayout ignores; malformed
            // JSON throws and is swallowed below.
            var layout = JsonSerializer.Deserialize<List<DataGridColumnLayoutItem>>(json) ?? new();
            if (!resetPending)
                ApplyColumnLayout(ModsDataGrid, layout);
        }
        catch
        {
            // Ignore layout issues.
        }

        // The Tick handler stops the timer before saving, so each Start leads to at most one save
        // until the next change starts it again.
        _columnLayoutSaveDebounce ??= new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
        _columnLayoutSaveDebounce.Tick += async (_, _) =>
        {
            _columnLayoutSaveDebounce!.Stop();
            await SaveColumnLayoutAsync().ConfigureAwait(false);
        };

        ModsDataGrid.ColumnReordered += (_, _) => _columnLayoutSaveDebounce.Start();
        ModsDataGrid.Loaded += (_, _) => _columnLayoutSaveDebounce.Start();

        // Only the columns present at this point (or at a later load) get width, visibility and
        // order listeners.
        _columnValueChangedHandler ??= (_, _) => _columnLayoutSaveDebounce!.Start();
        foreach (var column in ModsDataGrid.Columns)
        {
            DependencyPropertyDescriptor
                .FromProperty(DataGridColumn.WidthProperty, typeof(DataGridColumn))
                .AddValueChanged(column, _columnValueChangedHandler);

            DependencyPropertyDescriptor
                .FromProperty(DataGridColumn.VisibilityProperty, typeof(DataGridColumn))
                .AddValueChanged(column, _columnValueChangedHandler);

            DependencyPropertyDescriptor
                .FromProperty(DataGridColumn.DisplayIndexProperty, typeof(DataGridColumn))
                .AddValueChanged(column, _columnValueChangedHandler);
        }
    }

    private void SetColumnListeners(bool attach)
    {
        if (_columnValueChangedHandler == null)
            return;

        foreach (var column in ModsDataGrid.Columns)
        {
            foreach (var property in new[] { DataGridColumn.WidthProperty, DataGridColumn.VisibilityProperty, DataGridColumn.DisplayIndexProperty })
            {
                var descriptor = DependencyPropertyDescriptor.FromProperty(property, typeof(DataGridColumn));
                descriptor.RemoveValueChanged(column, _columnValueChangedHandler);
                if (attach)
                    descriptor.AddValueChanged(column, _columnValueChangedHandler);
            }
        }
    }

    /// <summary>
    /// Skipped while a layout reset is pending, so a reset is not overwritten before the next load
    /// consumes it.
    /// </summary>
    private async Task SaveColumnLayoutAsync()
    {
        if (_settingsService == null)
            return;

        try
        {
            var resetPending = await _settingsService.IsUiLayoutResetPendingAsync(_steamAccountId);
            if (resetPending)
                return;

            var items = CaptureColumnLayout(ModsDataGrid);
            var json = JsonSerializer.Serialize(items);
            await _settingsService.SetSettingAsync("Mods.ColumnsLayout", json, "JSON-serialized DataGrid column layout for Mods tab", _steamAccountId);
        }
        catch
        {
            // Ignore.
        }
    }

    /// <summary>
    /// Saving is wired up before the first apply, and the apply is repeated when the grid loads,
    /// once its columns exist.
    /// </summary>
    private async Task InitializeSortAsync()
    {
        if (_sortInitialized)
            return;
        if (_settingsService == null)
            return;
        _sortInitialized = true;

        _sortSaveDebounce ??= new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(350) };
        _sortSaveDebounce.Tick += async (_, _) =>
        {
            _sortSaveDebounce!.Stop();
            await SaveSortAsync().ConfigureAwait(false);
        };

        ModsDataGrid.Sorting += (_, _) => _sortSaveDebounce.Start();

        // Apply immediately when available (after columns exist).
        ModsDataGrid.Loaded += async (_, _) => await ApplySavedSortAsync().ConfigureAwait(false);

        await ApplySavedSortAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// The view model re-applies its own sort to FilteredMods on every reload, so a header click
    /// goes through SetSortCommand (name, status, size or date; clicking the active column flips the
    /// direction) instead of the grid's own sort, and the header arrow follows the view model.
    /// </summary>
    private void ModsDataGrid_Sorting(object sender, DataGridSortingEventArgs e)
    {
        if (DataContext is not ModDisplayViewModel vm)
            return;

        e.Handled = true;
        vm.SetSortCommand.Execute(GetColumnSortMember(e.Column) switch
        {
            nameof(ModDisplayDto.StatusSortRank) => "status",
            nameof(ModDisplayDto.FileSizeBytes) => "size",
            nameof(ModDisplayDto.LastUpdatedDate) => "date",
            _ => "name",
        });
        foreach (var column in ModsDataGrid.Columns)
            column.SortDirection = null;
        e.Column.SortDirection = vm.SortAscending ? ListSortDirection.Ascending : ListSortDirection.Descending;
    }

    private async Task ApplySavedSortAsync()
    {
        await Task.CompletedTask;
        return;
    }

    private async Task SaveSortAsync()
    {
        if (_settingsService == null)
            return;
        if (!_sortInitialized)
            return;

        try
        {
            var resetPending = await _settingsService.IsUiLayoutResetPendingAsync(_steamAccountId);
            if (resetPending)
                return;

            // Sort state is read from the default collection view of ItemsSource, not from the
            // columns.
            var view = CollectionViewSource.GetDefaultView(ModsDataGrid.ItemsSource);
            if (view == null)
                return;

            // Descriptions with blank property names are dropped, so only named sorts are stored.
            var items = view.SortDescriptions
                .Where(s => !string.IsNullOrWhiteSpace(s.PropertyName))
                .Select(s => new SortState { Property = s.PropertyName, Direction = s.Direction })
                .ToList();

            var json = JsonSerializer.Serialize(items);
            await _settingsService.SetSettingAsync("Mods.Sort", json, "JSON-serialized sort state for Mods tab", _steamAccountId);
        }
        catch
        {
            // Ignore.
        }
    }

    /// <summary>
    /// Uses the column's SortMemberPath when set; otherwise, for a text column bound through a
    /// Binding, the binding path; otherwise null.
    /// </summary>
    private static string? GetColumnSortMember(DataGridColumn column)
    {
        if (!string.IsNullOrWhiteSpace(column.SortMemberPath))
            return column.SortMemberPath;

        if (column is DataGridTextColumn textColumn &&
            textColumn.Binding is Binding binding &&
            binding.Path != null)
        {
            return binding.Path.Path;
        }

        return null;
    }

    /// <summary>
    /// Width is stored as unit type plus value; for example, a 2* column becomes Star with value 2.
    /// </summary>
    private static List<DataGridColumnLayoutItem> CaptureColumnLayout(DataGrid grid)
    {
        return grid.Columns.Select(c => new DataGridColumnLayoutItem
        {
            Header = c.Header?.ToString() ?? string.Empty,
            DisplayIndex = c.DisplayIndex,
            IsVisible = c.Visibility == Visibility.Visible,
            WidthType = c.Width.UnitType,
            WidthValue = c.Width.Value
        }).ToList();
    }

    /// <summary>
    /// An empty list changes nothing; columns without a saved entry keep their current settings.
    /// </summary>
    private static void ApplyColumnLayout(DataGrid grid, List<DataGridColumnLayoutItem> items)
    {
        if (items.Count == 0)
            return;

        // Blank headers are left out, and with duplicate headers the first saved entry wins.
        var byHeader = items
            .Where(i => !string.IsNullOrWhiteSpace(i.Header))
            .GroupBy(i => i.Header)
            .ToDictionary(g => g.Key, g => g.First());

        foreach (var column in grid.Columns)
        {
            var header = column.Header?.ToString() ?? string.Empty;
            if (!byHeader.TryGetValue(header, out var saved))
                continue;

            column.Visibility = saved.IsVisible ? Visibility.Visible : Visibility.Collapsed;
            // Saved sizes have lower bounds: a Star value of 0 becomes 0.1 and a pixel width of 5
            // becomes 20, while 150 stays 150; any unit type other than the four named is restored
            // as pixels.
            column.Width = saved.WidthType switch
            {
                DataGridLengthUnitType.Auto => DataGridLength.Auto,
                DataGridLengthUnitType.SizeToCells => DataGridLength.SizeToCells,
                DataGridLengthUnitType.SizeToHeader => DataGridLength.SizeToHeader,
                DataGridLengthUnitType.Star => new DataGridLength(Math.Max(0.1, saved.WidthValue), DataGridLengthUnitType.Star),
                _ => new DataGridLength(Math.Max(20, saved.WidthValue), DataGridLengthUnitType.Pixel),
            };
        }

        // Display indexes are set in a second pass and clamped to the valid range: with 5 columns,
        // a saved 7 becomes 4 and a saved -1 becomes 0.
        var maxIndex = Math.Max(0, grid.Columns.Count - 1);
        foreach (var kvp in byHeader)
        {
            var column = grid.Columns.FirstOrDefault(c => (c.Header?.ToString() ?? string.Empty) == kvp.Key);
            if (column != null)
            {
                column.DisplayIndex = Math.Max(0, Math.Min(maxIndex, kvp.Value.DisplayIndex));
            }
        }
    }

    /// <summary>
    /// Rebuilds vm.SelectedMods from the grid's full selection each time, not from the added and
    /// removed items in the event args.
    /// </summary>
    private void OnDataGridSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        try
        {
            if (DataContext is ModDisplayViewModel vm && sender is DataGrid dataGrid)
            {
                // ToList runs before Clear, so if an item is not a ModDisplayDto the cast throws
                // first and the view model's list stays unchanged.
                var selectedDtos = dataGrid.SelectedItems.Cast<ModDisplayDto>().ToList();
                vm.SelectedMods.Clear();
                foreach (var item in selectedDtos)
                {
                    vm.SelectedMods.Add(item);
                }
            }
        }
        catch (Exception)
        {
            // Safe swallow for WPF coercion
        }
    }

    /// <summary>
    /// On a plain click, an unselected row under the pointer becomes the only selected item before
    /// the grid handles the click; with Ctrl or Shift held, the grid's extended selection behaves
    /// as usual.
    /// </summary>
    private void ModsDataGrid_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (Keyboard.Modifiers != ModifierKeys.None)
            return;

        var row = FindAncestorRow(e.OriginalSource as DependencyObject);
        if (row != null && !row.IsSelected)
        {
            ModsDataGrid.SelectedItem = row.Item;
        }
    }

    /// <summary>
    /// Returns null when the click did not land inside a row, such as on a column header or empty
    /// space.
    /// </summary>
    private static DataGridRow? FindAncestorRow(DependencyObject? dep)
    {
        while (dep != null && !(dep is DataGridRow))
        {
            // Content elements such as a Run inside a TextBlock are not Visuals, so the walk falls
            // back to the logical parent for them.
            var parent = (dep is System.Windows.Media.Visual || dep is System.Windows.Media.Media3D.Visual3D) 
                ? System.Windows.Media.VisualTreeHelper.GetParent(dep) 
                : null;
            dep = parent ?? LogicalTreeHelper.GetParent(dep);
        }
        return dep as DataGridRow;
    }

    /// <summary>
    /// Opens the details for the grid's current selected item; with several rows selected, only
    /// that one item is shown.
    /// </summary>
    private void ModsDataGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (ModsDataGrid.SelectedItem is ModDisplayDto selectedMod)
        {
            var dialog = new global::PelleZa.Dialogs.ModDetailsDialog(selectedMod);
            dialog.ShowDialog();
        }
    }
    
    /// <summary>
    /// Handled in the Preview phase, before the grid's own right-click processing, so the hit row
    /// and the current multi-selection are read before anything changes. Right-clicks on headers or
    /// empty space pass through unchanged.
    /// </summary>
    private void ModsDataGrid_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        try
        {
            if (FindAncestorRow(e.OriginalSource as DependencyObject)?.Item is not ModDisplayDto mod)
                return;

            // Falls back to the container when the DataContext has not been set yet, for example
            // when a right-click arrives before Loaded.
            var viewModel = DataContext as ModDisplayViewModel
                ?? ((App)Application.Current).ServiceProvider?.GetRequiredService<ModDisplayViewModel>();
            if (viewModel == null)
                return;

            // Right-clicking outside a multi-selection collapses it to that one mod (SelectionChanged
            // resyncs SelectedMods before the menu shows); right-clicking inside it opens the bulk
            // menu; anything else opens the single-mod menu.
            bool hasMultipleSelection = ModsDataGrid.SelectedItems.Count > 1;
            bool isRightClickedModSelected = ModsDataGrid.SelectedItems.Contains(mod);
            if (hasMultipleSelection && !isRightClickedModSelected)
            {
                ModsDataGrid.SelectedItems.Clear();
                ModsDataGrid.SelectedItem = mod;
            }

            _contextMenu?.Show(mod, viewModel, e.GetPosition(this), hasMultipleSelection && isRightClickedModSelected);
            e.Handled = true;
        }
        catch (Exception)
        {
            // Silently handle context menu errors to avoid breaking the UI
        }
    }

    private void InitializeContextMenu()
    {
        _contextMenu = new ModContextMenu();
        _contextMenu.ModActionRequested += OnModActionRequested;
    }

    /// <summary>
    /// The menu is hidden before the action runs, so a dialog opened by a command does not appear
    /// with the menu still on screen. The bulk actions take no parameter and act on the view
    /// model's SelectedMods.
    /// </summary>
    private void OnModActionRequested(object? sender, ModActionEventArgs e)
    {
        _contextMenu?.Hide();

        try
        {
            var viewModel = e.ViewModel;
            switch (e.Action)
            {
                case ModAction.OpenInSteamWorkshop:
                    viewModel.OpenInSteamWorkshopCommand.Execute(e.Mod);
                    break;
                case ModAction.OpenFolder:
                    OpenModFolder(e.Mod);
                    break;
                case ModAction.Uninstall:
                    viewModel.UninstallModCommand.Execute(e.Mod);
                    break;
                case ModAction.Update:
                    viewModel.UpdateModCommand.Execute(e.Mod);
                    break;
                case ModAction.RefreshStatus:
                    viewModel.RefreshModStatusCommand.Execute(e.Mod);
                    break;
                // Both enum values route to the fast batch uninstall of the selection.
                case ModAction.BulkUninstall:
                case ModAction.BatchUninstall:
                    viewModel.BatchUninstallCommand.Execute(null);
                    break;
                case ModAction.BulkValidate:
                    viewModel.BulkValidateCommand.Execute(null);
                    break;
                case ModAction.BulkReinstall:
                    viewModel.BulkReinstallCommand.Execute(null);
                    break;
                case ModAction.ShowServerUsage:
                    viewModel.ShowServerUsageCommand.Execute(e.Mod);
                    break;
            }
        }
        catch (Exception ex)
        {
            DialogHelper.ShowError(
                $"A critical error occurred while executing the action.\n\nError: {ex.Message}",
                Localize("Title_CriticalError", "Critical Error"));
        }
    }

    private void OpenFolder_Click(object sender, RoutedEventArgs e)
    {
        // Resolve the mod from the triggering button's DataContext,
        // falling back to the view model's selected mod.
        OpenModFolder((sender as FrameworkElement)?.DataContext as ModDisplayDto
            ?? (DataContext as ModDisplayViewModel)?.SelectedMod);
    }

    private void OpenModFolder(ModDisplayDto? mod)
    {
        try
        {
            // Both null and an empty path, as well as a folder that no longer exists, lead to the
            // warning branch.
            if (mod != null && !string.IsNullOrEmpty(mod.InstallationPath) && Directory.Exists(mod.InstallationPath))
            {
                _logger?.LogInformation("[MOD_PANEL] Opening folder for mod: {ModName}, Path: {Path}", mod.DisplayName, mod.InstallationPath);
                
                // Shell execution opens a directory path in the system's default file browser.
                Process.Start(new ProcessStartInfo
                {
                    FileName = mod.InstallationPath,
                    UseShellExecute = true
                });
            }
            else
            {
                _logger?.LogWarning("[MOD_PANEL] Cannot open folder - mod path is invalid or missing: {Path}", mod?.InstallationPath);
                DialogHelper.ShowWarning(Localize("Message_ModDisplay_ModFolderMissing", "The mod folder could not be found."), Localize("Common_Error", "Error"));
            }
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "[MOD_PANEL] Error opening folder for mod: {ModName}", mod?.DisplayName);
            DialogHelper.ShowError(
                string.Format(Localize("Message_ModDisplay_OpenFolderFailed_Format", "Failed to open folder:\n{0}"), ex.Message),
                Localize("Common_Error", "Error"));
        }
    }

    /// <summary>
    /// A missing service, a blank result, or a result equal to the key itself all give the
    /// fallback; for example, if "Common_Error" comes back unchanged, "Error" is shown.
    /// </summary>
    private string Localize(string key, string fallback = "")
    {
        if (_localizationService == null)
            return fallback;

        var value = _localizationService.GetString(key);
        return !string.IsNullOrWhiteSpace(value) && value != key ? value : fallback;
    }
}
