/*
 * Shows an imported launch profile in a modal window and records which import action the user
 * picks. The constructor fills the bound summary properties and the Mods and Children lists at
 * once. It uses localized text with English fallbacks and shows or hides buttons from the
 * duplicate check. Once the window has loaded, LoadModNamesAsync looks up installed mods and
 * rebuilds Mods with resolved names. The caller reads SelectedAction after ShowDialog returns, and
 * it stays Cancel if the window is closed without a button.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Windows;
using Microsoft.EntityFrameworkCore;
using PelleZa.Data;
using PelleZa.Data.Entities;
using PelleZa.Services;
using PelleZa.Services.Contracts;
using PelleZa.Services.Localization;

namespace PelleZa.Dialogs;

/// <summary>
/// Dialog for previewing profile data before import with duplicate handling options
/// </summary>
public partial class OfflineImportPreviewDialog : Window, INotifyPropertyChanged
{
    private readonly IDbContextFactory<WelvarenDbContext>? _contextFactory;
    private readonly ILocalizationService? _localizationService;
    
    /// <summary>
    /// Each setter raises PropertyChanged on every assignment, even when the value is unchanged, so
    /// the summary TextBlocks bound to these properties refresh.
    /// </summary>
    public string ProfileName { get => _profileName; set { _profileName = value; OnPropertyChanged(nameof(ProfileName)); } }
    public string ProfileMode { get => _profileMode; set { _profileMode = value; OnPropertyChanged(nameof(ProfileMode)); } }
    public string ProfileBranch { get => _profileBranch; set { _profileBranch = value; OnPropertyChanged(nameof(ProfileBranch)); } }
    public string ModCount { get => _modCount; set { _modCount = value; OnPropertyChanged(nameof(ModCount)); } }
    
    private string _profileName = string.Empty;
    private string _profileMode = string.Empty;
    private string _profileBranch = string.Empty;
    private string _modCount = "0";

    public ObservableCollection<string> Mods { get; } = new();
    public ObservableCollection<string> Children { get; } = new();
    public ImportAction SelectedAction { get; private set; } = ImportAction.Cancel;

    public OfflineImportPreviewDialog(
        ImportResult<LocalLaunchProfile> importData, 
        DuplicateCheckResult<LocalLaunchProfile>? duplicateResult = null,
        IDbContextFactory<WelvarenDbContext>? contextFactory = null)
    {
        InitializeComponent();
        // The summary bindings in the XAML resolve against this instance; the two lists get their
        // ItemsSource set directly instead.
        DataContext = this;
        _contextFactory = contextFactory;
        // The service is optional; if the app or its provider is missing, Localize returns the
        // English fallback for every key.
        _localizationService = (Application.Current as App)?.ServiceProvider?.GetService(typeof(ILocalizationService)) as ILocalizationService;

        var profile = importData.Profile;
        ProfileName = profile.Name;
        // IsTemplate takes precedence over ParentTemplateId: a non-template with a parent shows
        // Child, and one without a parent shows Fixed.
        ProfileMode = profile.IsTemplate ? Localize("ProfileMode_Template", "Template") : (profile.ParentTemplateId.HasValue ? Localize("ProfileMode_Child", "Child") : Localize("ProfileMode_Fixed", "Fixed"));
        // Branch values not listed in the switch show their raw enum name.
        ProfileBranch = profile.DayZVersionType switch
        {
            DayZVersionType.Retail => Localize("About_Track_Retail", "Retail"),
            DayZVersionType.Experimental => Localize("DayZVersion_Experimental", "Experimental"),
            DayZVersionType.Internal => Localize("DayZVersion_Internal", "Internal"),
            _ => profile.DayZVersionType.ToString()
        };

        var additionalData = importData.AdditionalData as OfflineImportAdditionalData;
        var mods = additionalData?.Mods ?? [];
        ModCount = mods.Count.ToString();

        // Loaded fires after the constructor finishes, so the placeholder entries added below are
        // visible until the lookup replaces them.
        Loaded += async (s, e) => await LoadModNamesAsync(mods);

        foreach (var mod in mods)
        {
            // A mod with a path is local and is labelled with its name, or the file name of its
            // path when the name is null; otherwise it shows its workshop ID until the lookup
            // runs.
            if (!string.IsNullOrEmpty(mod.LocalModPath))
                Mods.Add($"[Local] {mod.LocalModDisplayName ?? Path.GetFileName(mod.LocalModPath)}");
            else
                Mods.Add(string.Format(Localize("Message_OfflineImport_ModWorkshopId_Format", "Workshop ID: {0}"), mod.WorkshopId));
        }
        ModsListBox.ItemsSource = Mods;

        // The child section stays collapsed when there are no children.
        if (additionalData?.Children != null && additionalData.Children.Any())
        {
            ChildrenHeader.Visibility = Visibility.Visible;
            ChildrenListBox.Visibility = Visibility.Visible;
            foreach (var child in additionalData.Children)
                Children.Add(string.Format(Localize("Message_OfflineImport_ChildMods_Format", "{0} ({1} mods)"), child.Name, child.Mods.Count));
            ChildrenListBox.ItemsSource = Children;
        }

        if (duplicateResult?.IsDuplicate == true)
        {
            DuplicateWarningPanel.Visibility = Visibility.Visible;
            DuplicateMessage.Text = duplicateResult.Message ?? Localize("Message_OfflineImport_DuplicateProfile", "A profile with this name already exists.");
            // For an identical duplicate, only Cancel remains. Otherwise Update and Add as new
            // take the place of Import.
            if (duplicateResult.IsIdentical)
            {
                ImportButton.Visibility = Visibility.Collapsed;
            }
            else
            {
                UpdateButton.Visibility = Visibility.Visible;
                AddAsNewButton.Visibility = Visibility.Visible;
                ImportButton.Visibility = Visibility.Collapsed;
            }
        }
    }

    private void Import_Click(object sender, RoutedEventArgs e) { SelectedAction = ImportAction.Import; DialogResult = true; Close(); }
    private void Update_Click(object sender, RoutedEventArgs e) { SelectedAction = ImportAction.Update; DialogResult = true; Close(); }
    private void AddAsNew_Click(object sender, RoutedEventArgs e) { SelectedAction = ImportAction.AddAsNew; DialogResult = true; Close(); }
    /// <summary>
    /// DialogResult false makes ShowDialog return false, while the other handlers make it return
    /// true.
    /// </summary>
    private void Cancel_Click(object sender, RoutedEventArgs e) { SelectedAction = ImportAction.Cancel; DialogResult = false; Close(); }

    private async Task LoadModNamesAsync(List<(long WorkshopId, bool IsBase, string? LocalModPath, string? LocalModDisplayName)> mods)
    {
        // Without a factory or with no mods, the placeholder list from the constructor stays as it
        // is.
        if (_contextFactory == null || mods.Count == 0) return;

        // Any failure in the query or the rebuild is caught, and the dialog keeps whatever Mods
        // holds at that point.
        try
        {
            // Only positive workshop IDs are queried; other entries fall back to their ID text
            // during the rebuild.
            var workshopIds = mods.Where(m => m.WorkshopId > 0).Select(m => m.WorkshopId).ToList();
            using var db = await _contextFactory.CreateDbContextAsync();
            
            var installedMods = await db.InstalledMods
                .AsNoTracking()
                .Where(im => workshopIds.Contains(im.WorkshopId))
                .ToDictionaryAsync(im => im.WorkshopId, im => im.SteamName ?? im.WorkshopId.ToString());

            // The list is rebuilt in the original order, so entries keep their positions from the
            // constructor.
            Mods.Clear();
            foreach (var mod in mods)
            {
                if (!string.IsNullOrEmpty(mod.LocalModPath))
                    Mods.Add($"[Local] {mod.LocalModDisplayName ?? Path.GetFileName(mod.LocalModPath)}");
                else
                {
                    // For example, ID 123 installed with SteamName "Trader" shows "Trader", while
                    // a missing ID 123 shows "123" with no "Workshop ID" prefix.
                    string displayName = installedMods.TryGetValue(mod.WorkshopId, out var modName) ? modName : mod.WorkshopId.ToString();
                    Mods.Add(displayName);
                }
            }
        }
        catch { }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    
    protected virtual void OnPropertyChanged(string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    private string Localize(string key, string fallback = "")
    {
        if (_localizationService == null) return fallback;
        var value = _localizationService.GetString(key);
        // A blank result, or one equal to the key itself, is treated as untranslated and yields
        // the fallback.
        return !string.IsNullOrWhiteSpace(value) && value != key ? value : fallback;
    }
}
