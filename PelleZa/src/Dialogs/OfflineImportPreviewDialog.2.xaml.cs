using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using Microsoft.EntityFrameworkCore;
using PelleZa.Data;
using PelleZa.Data.Entities;
using PelleZa.Services;
using PelleZa.Services.Contracts;

namespace PelleZa.Dialogs;

/// <summary>
/// Dialog for previewing profile import before importing.
/// </summary>
public partial class OfflineImportPreviewDialog : Window, INotifyPropertyChanged
{
    /// <summary>
    /// Null means mod names are never looked up and the list keeps showing Workshop IDs.
    /// </summary>
    private readonly IDbContextFactory<WelvarenDbContext>? _contextFactory;

    private string _profileName = string.Empty;
    private string _profileMode = string.Empty;
    private string _profileBranch = string.Empty;
    private string _modCount = "0";

    public string ProfileName
    {
        get => _profileName;
        set { _profileName = value; OnPropertyChanged(); }
    }

    public string ProfileMode
    {
        get => _profileMode;
        set { _profileMode = value; OnPropertyChanged(); }
    }

    public string ProfileBranch
    {
        get => _profileBranch;
        set { _profileBranch = value; OnPropertyChanged(); }
    }

    public string ModCount
    {
        get => _modCount;
        set { _modCount = value; OnPropertyChanged(); }
    }

    public ObservableCollection<string> Mods { get; } = new();
    public ObservableCollection<string> Children { get; } = new();

    /// <summary>
    /// Gets whether the user wants to update the existing profile or add as new.
    /// </summary>
    public ImportAction SelectedAction { get; private set; } = ImportAction.Cancel;

    /// <summary>
    /// Initializes the dialog with import data and optional duplicate information.
    /// </summary>
    /// <param name="importData">The import result containing the profile to import.</param>
    /// <param name="duplicateResult">Optional duplicate check result if profile already exists.</param>
    /// <param name="contextFactory">Optional database context factory for enriching mod names.</param>
    public OfflineImportPreviewDialog(
        ImportResult<LocalLaunchProfile> importData,
        DuplicateCheckResult<LocalLaunchProfile>? duplicateResult = null,
        IDbContextFactory<WelvarenDbContext>? contextFactory = null)
    {
        InitializeComponent();
        DataContext = this;
        _contextFactory = contextFactory;

        var profile = importData.Profile;
        ProfileName = profile.Name;
        // IsTemplate is tested first, so a template that also has a ParentTemplateId still shows
        // as "Template".
        ProfileMode = profile.IsTemplate ? "Template" : profile.ParentTemplateId.HasValue ? "Child" : "Fixed";
        ProfileBranch = profile.DayZVersionType.ToString();

        // Get additional data from import result
        var additionalData = importData.AdditionalData as OfflineImportAdditionalData;
        // Missing or foreign additional data yields an empty list, giving ModCount "0" and an
        // empty mod list.
        var mods = additionalData?.Mods.Select(m => (m.WorkshopId, m.IsBase)).ToList() ?? new List<(long WorkshopId, bool IsEnabled)>();
        
        ModCount = mods.Count.ToString();
        
        // Load mod names if context factory is available
        Loaded += async (s, e) => await LoadModNamesAsync(mods);
        
        // Initial display with just IDs while names load
        foreach (var mod in mods)
        {
            // IDs are shown at once; the Loaded handler replaces them with names once the database
            // answers.
            Mods.Add($"Workshop ID: {mod.WorkshopId}");
        }
        ModsListBox.ItemsSource = Mods;

        // Show children if this is a template
        if (additionalData?.Children is { Count: > 0 })
        {
            ChildrenHeader.Visibility = Visibility.Visible;
            ChildrenListBox.Visibility = Visibility.Visible;

            foreach (var child in additionalData.Children)
            {
                Children.Add($"{child.Name} ({child.Mods.Count} mods)");
            }
            ChildrenListBox.ItemsSource = Children;
        }

        // Show duplicate warning if needed
        if (duplicateResult is { IsDuplicate: true })
        {
            DuplicateWarningPanel.Visibility = Visibility.Visible;
            DuplicateMessage.Text = duplicateResult.Message ?? "A profile with this name already exists.";

            // An identical duplicate hides Import and shows no alternatives, leaving Cancel as the
            // only way out.
            if (duplicateResult.IsIdentical)
            {
                // Show identical warning - no need for buttons
                ImportButton.Visibility = Visibility.Collapsed;
            }
            else
            {
                // Show Update/Add as New buttons
                UpdateButton.Visibility = Visibility.Visible;
                AddAsNewButton.Visibility = Visibility.Visible;
                // Hiding Import also removes the IsDefault button, so Enter no longer confirms
                // anything.
                ImportButton.Visibility = Visibility.Collapsed;
            }
        }
    }

    private void Import_Click(object sender, RoutedEventArgs e)
    {
        SelectedAction = ImportAction.Import;
        DialogResult = true;
        Close();
    }

    private void Update_Click(object sender, RoutedEventArgs e)
    {
        SelectedAction = ImportAction.Update;
        DialogResult = true;
        Close();
    }

    private void AddAsNew_Click(object sender, RoutedEventArgs e)
    {
        SelectedAction = ImportAction.AddAsNew;
        DialogResult = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        // Closing with the window frame skips this handler, but SelectedAction already defaults to
        // Cancel.
        SelectedAction = ImportAction.Cancel;
        DialogResult = false;
        Close();
    }

    private async Task LoadModNamesAsync(List<(long WorkshopId, bool IsEnabled)> mods)
    {
        // Without a factory or with no mods the ID display from the constructor stays as it is.
        if (_contextFactory is null || mods.Count == 0)
            return;

        try
        {
            using var db = await _contextFactory.CreateDbContextAsync();
            var workshopIds = mods.Select(m => m.WorkshopId).ToList();
            // ToDictionaryAsync throws if two installed rows share a WorkshopId; the catch below
            // then keeps the ID display.
            var installedMods = await db.InstalledMods
                .AsNoTracking()
                .Where(im => workshopIds.Contains(im.WorkshopId))
                .ToDictionaryAsync(im => im.WorkshopId, im => im.SteamName ?? im.WorkshopId.ToString());

            // Update display with mod names
            Mods.Clear();
            // Rebuilt in import order; a mod not installed shows its bare number, e.g. "Workshop
            // ID: 123" becomes "123".
            foreach (var mod in mods)
            {
                var modName = installedMods.TryGetValue(mod.WorkshopId, out var name) ? name : mod.WorkshopId.ToString();
                Mods.Add(modName);
            }
        }
        catch
        {
            // If mod name loading fails, keep the IDs displayed
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
