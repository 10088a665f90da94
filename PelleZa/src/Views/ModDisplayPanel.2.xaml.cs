using System.Windows;
using System.Windows.Controls;
using PelleZa.Data.DTOs;
using PelleZa.ViewModels;
using System.Diagnostics;
using System.Windows.Input;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using PelleZa.Controls;

namespace PelleZa.Views;

/// <summary>
/// Interaction logic for ModDisplayPanel.xaml
/// </summary>
public partial class ModDisplayPanel : UserControl
{
    /// <summary>
    /// Created once in the constructor and reused for every right-click, so its ModActionRequested
    /// subscription is attached only once.
    /// </summary>
    private ModContextMenu? _contextMenu;
    private readonly Microsoft.Extensions.Logging.ILogger<ModDisplayPanel>? _logger;
    
    public ModDisplayPanel()
    {
        InitializeComponent();
        InitializeContextMenu();
        
        // Try to get logger from service provider
        try
        {
            // The cast assumes the running Application is App; any failure here leaves _logger
            // null, and every log call below uses ?. for that reason.
            var serviceProvider = ((App)System.Windows.Application.Current).ServiceProvider;
            _logger = serviceProvider?.GetService<Microsoft.Extensions.Logging.ILogger<ModDisplayPanel>>();
        }
        catch { /* Logger not available, continue without logging */ }
        
        // Ensure the DataContext is set if not already set via Dependency Injection
        Loaded += OnLoaded;
    }

    /// <summary>
    /// Loaded can fire more than once if the control is removed and re-added, so each run removes
    /// any earlier SelectionChanged and mouse handler before adding them again.
    /// </summary>
    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        try
        {
            // Only set DataContext if it's not already set (e.g., via DI or binding)
            if (DataContext == null)
            {
                // Get the ViewModel from the service provider instead of creating a new instance
                var serviceProvider = ((App)System.Windows.Application.Current).ServiceProvider 
                    ?? throw new System.InvalidOperationException("ServiceProvider is not initialized yet.");
                // Resolving from the container rather than constructing keeps this panel on
                // whatever instance the container hands out, so its state matches other consumers
                // of the same registration.
                var viewModel = serviceProvider.GetRequiredService<ModDisplayViewModel>();
                DataContext = viewModel;
            }
            
            // Ensure the DataGrid is properly connected to the ViewModel
            if (ModsDataGrid != null)
            {
                // Connect the DataGrid selection changes to the ViewModel
                ModsDataGrid.SelectionChanged -= OnDataGridSelectionChanged;
                ModsDataGrid.SelectionChanged += OnDataGridSelectionChanged;
            }
            
            // Add global mouse click handler to hide context menu
            RemoveHandler(MouseLeftButtonDownEvent, new MouseButtonEventHandler(OnGlobalMouseLeftButtonDown));
            AddHandler(MouseLeftButtonDownEvent, new MouseButtonEventHandler(OnGlobalMouseLeftButtonDown), true);
        }
        catch (System.Exception ex)
        {
            // Failures here are shown to the user rather than thrown, so the panel stays up even
            // without a DataContext.
            PelleZa.Services.DialogHelper.ShowError($"A critical error occurred while loading the Mod Management panel. This is likely due to a missing service registration in the application setup.\n\nError: {ex.Message}", "Critical Error", MessageBoxButton.OK);
        }
    }
    
    /// <summary>
    /// Registered with handledEventsToo set to true, so this runs even when a child such as the
    /// DataGrid has already marked the click handled.
    /// </summary>
    private void OnGlobalMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Hide context menu when any mouse left click occurs
        _logger?.LogInformation("[MOD_PANEL] Global mouse left button down - hiding context menu");
        _contextMenu?.Hide();
    }
    
    /// <summary>
    /// The view model's SelectedMods is rebuilt from scratch on every change, so it always mirrors
    /// the grid's full multi-selection rather than the single SelectedItem. The bulk commands run
    /// with a null parameter and depend on this list.
    /// </summary>
    private void OnDataGridSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        try
        {
            if (DataContext is ModDisplayViewModel viewModel)
            {
                // CRITICAL: Sync the DataGrid's multi-selection with the ViewModel
                var dataGrid = sender as DataGrid;
                if (dataGrid != null)
                {
                    // Get all selected items from the DataGrid
                    var selectedMods = dataGrid.SelectedItems.Cast<ModDisplayDto>().ToList();
                    
                    // Update the ViewModel's SelectedMods collection
                    viewModel.SelectedMods.Clear();
                    foreach (var mod in selectedMods)
                    {
                        viewModel.SelectedMods.Add(mod);
                    }
                }
            }
        }
        catch (System.Exception)
        {
            // Silently handle selection sync errors to avoid breaking the UI
        }
    }

    /// <summary>
    /// Handled in the Preview phase, before the grid's own right-click processing, so the hit row
    /// and the current multi-selection are read before anything changes.
    /// </summary>
    private void ModsDataGrid_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        try
        {
            _logger?.LogDebug("Right-click detected on DataGrid");
            
            // Get the DataGridRow under the cursor
            var row = GetRowFromPoint(ModsDataGrid, e.GetPosition(ModsDataGrid));
            _logger?.LogDebug("Row found: {RowFound}, Item: {ItemType}", row != null, row?.Item?.GetType().Name);
            
            // If we found a row and it's a ModDisplayDto
            if (row?.Item is ModDisplayDto mod)
            {
                // Get the ViewModel
                var viewModel = this.DataContext as ModDisplayViewModel;
                // Falls back to the container when the DataContext has not been set yet, for
                // example when a right-click arrives before Loaded.
                if (viewModel == null)
                {
                    try
                    {
                        var serviceProvider = ((App)System.Windows.Application.Current).ServiceProvider
                            ?? throw new System.InvalidOperationException("ServiceProvider is not initialized yet.");
                        viewModel = serviceProvider.GetRequiredService<ModDisplayViewModel>();
                    }
                    catch (System.Exception)
                    {
                        return; // Cannot proceed without ViewModel
                    }
                }
                
                if (viewModel != null)
                {
                    // Position is taken relative to this panel, not the grid, so the menu is
                    // placed in panel coordinates.
                    var position = e.GetPosition(this);
                    
                    // Check if multiple items are selected
                    bool hasMultipleSelection = ModsDataGrid.SelectedItems.Count > 1;
                    bool isRightClickedModSelected = ModsDataGrid.SelectedItems.Contains(mod);
                    
                    // Three cases: right-clicking outside a multi-selection collapses it to that
                    // one mod; right-clicking inside it opens the bulk menu; anything else opens
                    // the single-mod menu. The last argument to Show is the bulk flag.
                    if (hasMultipleSelection && !isRightClickedModSelected)
                    {
                        // User right-clicked on an unselected mod while multiple items are selected
                        // Clear selection and select only the right-clicked mod
                        ModsDataGrid.SelectedItems.Clear();
                        // Setting SelectedItem raises SelectionChanged, which resyncs SelectedMods
                        // to this one mod before the menu is shown.
                        ModsDataGrid.SelectedItem = mod;
                        
                        // Show context menu for single mod
                        _contextMenu?.Show(mod, viewModel, position, false);
                    }
                    else if (hasMultipleSelection && isRightClickedModSelected)
                    {
                        // User right-clicked on a selected mod while multiple items are selected
                        // Show bulk context menu for all selected mods
                        _contextMenu?.Show(mod, viewModel, position, true);
                    }
                    else
                    {
                        // Single selection or no multiple selection - show regular context menu
                        _logger?.LogDebug("Showing individual context menu for mod: {ModName}", mod.DisplayName);
                        _contextMenu?.Show(mod, viewModel, position, false);
                    }
                    
                    // Marking the event handled only when a mod row was hit; right-clicks on
                    // headers or empty space pass through unchanged.
                    e.Handled = true;
                }
            }
        }
        catch (System.Exception)
        {
            // Silently handle context menu errors to avoid breaking the UI
        }
    }
    
    /// <summary>
    /// Returns null when the point hits nothing or hits a visual outside any row, such as a column
    /// header.
    /// </summary>
    private DataGridRow? GetRowFromPoint(DataGrid dataGrid, System.Windows.Point point)
    {
        var hitTestResult = System.Windows.Media.VisualTreeHelper.HitTest(dataGrid, point);
        if (hitTestResult?.VisualHit == null)
            return null;
            
        return FindAncestor<DataGridRow>(hitTestResult.VisualHit);
    }
    
    /// <summary>
    /// Walks up the visual tree starting with the hit element itself, so a hit directly on a
    /// DataGridRow returns that row.
    /// </summary>
    private static T? FindAncestor<T>(System.Windows.DependencyObject current) where T : System.Windows.DependencyObject
    {
        do
        {
            if (current is T)
                return (T)current;
            current = System.Windows.Media.VisualTreeHelper.GetParent(current);
        }
        while (current != null);
        return null;
    }
    
    
    private void InitializeContextMenu()
    {
        _contextMenu = new ModContextMenu();
        _contextMenu.ModActionRequested += OnModActionRequested;
    }
    
    /// <summary>
    /// The menu is hidden before the action runs, so a dialog opened by a command does not appear
    /// with the menu still on screen.
    /// </summary>
    private void OnModActionRequested(object? sender, ModActionEventArgs e)
    {
        // Hide context menu after action
        _contextMenu?.Hide();
        
        try
        {
            var viewModel = e.ViewModel;
            if (viewModel is not null)
            {
                switch (e.Action)
                {
                    case ModAction.OpenInSteamWorkshop:
                        _logger?.LogInformation("[MOD_PANEL] Executing OpenInSteamWorkshopCommand for mod: {ModName}", e.Mod?.DisplayName);
                        _logger?.LogInformation("[MOD_PANEL] Command is null: {IsNull}", viewModel.OpenInSteamWorkshopCommand == null);
                        viewModel.OpenInSteamWorkshopCommand?.Execute(e.Mod);
                        _logger?.LogInformation("[MOD_PANEL] Command execution completed");
                        break;
                        
                    // The path is checked for existence first because shell-executing a path that
                    // does not exist fails with an error rather than opening Explorer.
                    case ModAction.OpenFolder:
                        // Open mod installation folder in Windows Explorer
                        if (e.Mod != null && !string.IsNullOrEmpty(e.Mod.InstallationPath) && System.IO.Directory.Exists(e.Mod.InstallationPath))
                        {
                            try
                            {
                                _logger?.LogInformation("[MOD_PANEL] Opening folder for mod: {ModName}, Path: {Path}", e.Mod.DisplayName, e.Mod.InstallationPath);
                                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                                {
                                    FileName = e.Mod.InstallationPath,
                                    UseShellExecute = true
                                });
                            }
                            catch (System.Exception ex)
                            {
                                _logger?.LogError(ex, "[MOD_PANEL] Error opening folder for mod: {ModName}", e.Mod.DisplayName);
                                PelleZa.Services.DialogHelper.ShowError($"Failed to open folder:\n{ex.Message}", "Error", MessageBoxButton.OK);
                            }
                        }
                        else
                        {
                            _logger?.LogWarning("[MOD_PANEL] Cannot open folder - mod path is invalid or missing: {Path}", e.Mod?.InstallationPath);
                            PelleZa.Services.DialogHelper.ShowWarning("Mod folder path is not available or does not exist.", "Error", MessageBoxButton.OK);
                        }
                        break;
                        
                    case ModAction.Uninstall:
                        viewModel.UninstallModCommand?.Execute(e.Mod);
                        break;
                        
                    case ModAction.Update:
                        viewModel.UpdateModCommand?.Execute(e.Mod);
                        break;
                        
                    case ModAction.RefreshStatus:
                        if (e.Mod != null)
                        {
                            viewModel.RefreshModStatusCommand?.Execute(e.Mod);
                        }
                        break;
                        
                    // Both enum values route to the same batch command. It takes no parameter and
                    // acts on the view model's selection instead of e.Mod.
                    case ModAction.BulkUninstall:
                    case ModAction.BatchUninstall:
                        _logger?.LogInformation("[MOD_PANEL] Executing BatchUninstallCommand (Fast Batch Uninstall)");
                        _logger?.LogInformation("[MOD_PANEL] Command is null: {IsNull}", viewModel.BatchUninstallCommand == null);
                        viewModel.BatchUninstallCommand?.Execute(null);
                        _logger?.LogInformation("[MOD_PANEL] BatchUninstallCommand execution completed");
                        break;
                        
                    case ModAction.BulkValidate:
                        viewModel.BulkValidateCommand?.Execute(null);
                        break;
                        
                    case ModAction.BulkReinstall:
                        viewModel.BulkReinstallCommand?.Execute(null);
                        break;
                        
                    case ModAction.ShowServerUsage:
                        viewModel.ShowServerUsageCommand?.Execute(e.Mod);
                        break;
                }
            }
        }
        catch (System.Exception ex)
        {
            PelleZa.Services.DialogHelper.ShowError($"A critical error occurred while executing the action.\n\nError: {ex.Message}", "Critical Error", MessageBoxButton.OK);
        }
    }
}
