/*
 * Edits copies of the caller's column items, so Cancel leaves the caller's objects untouched.
 * Checkbox changes write into the copies through the two-way IsChecked binding. Apply closes with
 * DialogResult true, after which ResultItems returns the edited copies in their original order.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using PelleZa.Database;
using System.Linq;

namespace PelleZa.Dialogs
{
    /// <summary>
    /// Modal dialog for toggling a grid's column visibility.
    /// The caller builds the items from the grid's columns, shows this, waits for OK, and
    /// applies <see cref="ResultItems"/> back — so the chooser stays data-agnostic and reusable.
    /// </summary>
    public partial class ColumnChooserDialog : Window
    {
        /// <summary>Editable working copy the bindings work against.</summary>
        public ObservableCollection<ColumnChoiceItem> Items { get; } = new();

        public ColumnChooserDialog(IEnumerable<ColumnChoiceItem> items)
        {
            InitializeComponent();
            foreach (var it in items)
                Items.Add(new ColumnChoiceItem(it.Header!, it.IsVisible));
            DataContext = this;
        }

        /// <summary>
        /// Builds a new list on each read that holds the same item objects as Items.
        /// </summary>
        public IReadOnlyList<ColumnChoiceItem> ResultItems => Items.ToList();

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void Apply_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }
    }

    /// <summary>One row in the column chooser: the column's header (stable, used as identity + match key) and whether it's shown.</summary>
    public sealed class ColumnChoiceItem
    {
        public ColumnChoiceItem(string header, bool isVisible)
        {
            Header = header;
            IsVisible = isVisible;
        }

        /// <summary>The column header text — also its identity when applying the result back to the columns.</summary>
        public string Header { get; }

        /// <summary>Whether the column is shown.</summary>
        public bool IsVisible { get; set; }
    }
}
