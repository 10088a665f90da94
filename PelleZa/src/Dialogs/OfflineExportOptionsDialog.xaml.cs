/*
 * Collects export choices for a launch profile. The constructor picks one of three modes from the
 * profile: a template with children shows a checklist of them, a child profile shows two radio
 * buttons, and anything else shows only a title. Export and Cancel set DialogResult, which WPF
 * accepts only when the window was opened with ShowDialog. After that the caller reads
 * GetSelectedChildren, GetIncludeTemplate and GetConvertToFixed. Titles come from the localization
 * service, with English fallbacks.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using PelleZa.Data.Entities;
using PelleZa.Services.Localization;

namespace PelleZa.Dialogs
{
    /// <summary>
    /// Dialog for selecting export options when exporting a template profile or child profile
    /// </summary>
    public partial class OfflineExportOptionsDialog : Window, INotifyPropertyChanged
    {
        private bool _isTemplate;
        private bool _isChild;
        private readonly ILocalizationService? _localizationService;

        public event PropertyChangedEventHandler? PropertyChanged;

        public ObservableCollection<ChildSelectionItem> Children { get; } = new();

        public OfflineExportOptionsDialog(LocalLaunchProfile profile, List<LocalLaunchProfile>? children = null)
        {
            InitializeComponent();
            DataContext = this;
            
            // May be null; Localize then returns the fallback text.
            _localizationService = (Application.Current as App)?.ServiceProvider?.GetService(typeof(ILocalizationService)) as ILocalizationService;

            _isTemplate = profile.IsTemplate;
            // Child mode is tested after template mode. A profile with IsTemplate true, a parent
            // id and no children therefore ends up in child mode.
            _isChild = profile.ParentTemplateId != null;

            // A template with a null or empty child list falls through to the child or
            // plain-profile branch.
            if (_isTemplate && children != null && children.Any())
            {
                TemplateOptionsPanel.Visibility = Visibility.Visible;
                Title = string.Format(Localize("Dialog_ExportOptions_TitleTemplate_Format", "Export Template: {0}"), profile.Name);

                foreach (var child in children)
                {
                    // Every child starts unchecked, so exporting without touching the list gives
                    // an empty selection.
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
                Title = string.Format(Localize("Dialog_ExportOptions_TitleChild_Format", "Export Child: {0}"), profile.Name);
            }
            else
            {
                Title = string.Format(Localize("Dialog_ExportOptions_TitleProfile_Format", "Export Profile: {0}"), profile.Name);
            }
        }

        private void SelectAllChildren_Click(object sender, RoutedEventArgs e)
        {
            foreach (var child in Children)
            {
                // Each assignment raises PropertyChanged on the item, so the two-way bound
                // CheckBoxes refresh.
                child.IsSelected = true;
            }
        }

        private void DeselectAllChildren_Click(object sender, RoutedEventArgs e)
        {
            foreach (var child in Children)
            {
                child.IsSelected = false;
            }
        }

        private void Export_Click(object sender, RoutedEventArgs e)
        {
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
            // Ids come back in list order. Outside template mode Children is never filled, so the
            // result is empty.
            return Children.Where(c => c.IsSelected).Select(c => c.Id).ToList();
        }

        /// <summary>
        /// The radio buttons are read whatever the mode. Because of the XAML default, a template or
        /// plain profile still reports true here.
        /// </summary>
        public bool GetIncludeTemplate() => IncludeTemplateRadio.IsChecked ?? false;
        public bool GetConvertToFixed() => ConvertToFixedRadio.IsChecked ?? false;

        protected virtual void OnPropertyChanged(string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private string Localize(string key, string fallback = "")
        {
            if (_localizationService == null) return fallback;
            var result = _localizationService.GetString(key);
            // A result equal to the key counts as a missing translation. For example, if GetString
            // returns the key unchanged, the English fallback is used.
            return string.IsNullOrWhiteSpace(result) || result == key ? fallback : result;
        }
    }

    public class ChildSelectionItem : INotifyPropertyChanged
    {
        private bool _isSelected;

        public int Id { get; set; }
        public string Name { get; set; } = string.Empty;

        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                // PropertyChanged is raised on every set, even when the value is unchanged.
                _isSelected = value;
                OnPropertyChanged(nameof(IsSelected));
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        protected virtual void OnPropertyChanged(string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
