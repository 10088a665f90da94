/*
 * Lets the user choose how to export a launch profile, then exposes the choices to the caller once
 * the window closes. The constructor picks one of three layouts from the profile: a template that
 * has children gets a checklist of those children, a profile with a parent template gets the child
 * panel, and anything else only gets a title. After ShowDialog returns true, the caller reads the
 * getter methods, which read the live child items and radio buttons.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using PelleZa.Data.Entities;

namespace PelleZa.Dialogs;

/// <summary>
/// View model for a filter option.
/// </summary>
public class FilterOptionViewModel
{
    public string Key { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
}

/// <summary>
/// Dialog for configuring offline export options.
/// </summary>
public partial class OfflineExportOptionsDialog : Window, INotifyPropertyChanged
{
    private string _title = "Export Options";
    private bool _isTemplate;
    private bool _isChild;

    public string Title
    {
        get => _title;
        set { _title = value; OnPropertyChanged(); }
    }

    public ObservableCollection<ChildSelectionItem> Children { get; } = new();

    public OfflineExportOptionsDialog(
        LocalLaunchProfile profile,
        List<LocalLaunchProfile>? children = null)
    {
        InitializeComponent();
        DataContext = this;

        _isTemplate = profile.IsTemplate;
        // A template with a null or empty children list does not take the template branch below.
        // If it also has no parent, it gets the plain "Export Profile" title.
        _isChild = profile.ParentTemplateId.HasValue;

        // Setup UI based on profile type
        if (_isTemplate && children?.Any() == true)
        {
            TemplateOptionsPanel.Visibility = Visibility.Visible;
            Title = $"Export Template: {profile.Name}";

            // Load children
            foreach (var child in children)
            {
                // Every child starts unchecked, so exporting without ticking anything yields an
                // empty selection.
                Children.Add(new ChildSelectionItem
                {
                    Id = child.Id,
                    Name = child.Name,
                    IsSelected = false
                });
            }
            ChildrenListBox.ItemsSource = Children;
        }
        else if (_isChild)
        {
            ChildOptionsPanel.Visibility = Visibility.Visible;
            Title = $"Export Child: {profile.Name}";
        }
        else
        {
            Title = $"Export Profile: {profile.Name}";
        }
    }

    private void SelectAllChildren_Click(object sender, RoutedEventArgs e)
    {
        // Each item raises PropertyChanged when set, so the bound checkboxes update without
        // rebinding the list.
        foreach (var child in Children)
            child.IsSelected = true;
    }

    private void DeselectAllChildren_Click(object sender, RoutedEventArgs e)
    {
        foreach (var child in Children)
            child.IsSelected = false;
    }

    private void Export_Click(object sender, RoutedEventArgs e)
    {
        // For a modal window, this value becomes the return value of ShowDialog.
        DialogResult = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    public List<int> GetSelectedChildren()
    {
        // Returns the ids in list order. The list is empty when nothing is ticked or when the
        // template layout was not used.
        return Children.Where(c => c.IsSelected).Select(c => c.Id).ToList();
    }

    public bool GetIncludeTemplate()
    {
        // IsChecked is a nullable bool, so an unset or indeterminate state counts as false.
        return IncludeTemplateRadio.IsChecked == true;
    }

    public bool GetConvertToFixed()
    {
        return ConvertToFixedRadio.IsChecked == true;
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}

public class ChildSelectionItem : INotifyPropertyChanged
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    private bool _isSelected;
    public bool IsSelected
    {
        get => _isSelected;
        // Raising the event here lets select-all and deselect-all show up in the UI.
        set { _isSelected = value; OnPropertyChanged(); }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
