/*
 * Code-behind for the offline launch panel. It reorders a profile's mods when one list item is
 * dragged onto another, adds or removes mods on double-click, points the profile list's context
 * menu at the right-clicked profile, and opens the overlay designer for the selected profile. A
 * drag starts from the list's selected item and highlights the item under the pointer as it moves.
 * On drop, the dragged and target view models go to LocalLaunchViewModel.MoveProfileMod. The other
 * actions run through that view model's commands and properties.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using PelleZa.Dialogs;
using PelleZa.ViewModels;

namespace PelleZa.Controls
{
    public partial class LocalLaunchControl : UserControl
    {
        /// <summary>
        /// Holds the pointer position at the last left-button press, relative to the window root
        /// through GetPosition(null). It decides when a move becomes a drag.
        /// </summary>
        private Point _dragStart;

        public LocalLaunchControl()
        {
            InitializeComponent();
        }

        private void ProfileMods_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            _dragStart = e.GetPosition(null);
        }

        private void ProfileMods_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton != MouseButtonState.Pressed) return;
            // A drag starts only once the pointer has moved at least the system minimum drag
            // distance on either axis. With a 4-pixel minimum, a move of (3, 2) is ignored and a
            // move of (5, 0) starts the drag.
            var delta = e.GetPosition(null) - _dragStart;
            if (Math.Abs(delta.X) < SystemParameters.MinimumHorizontalDragDistance &&
                Math.Abs(delta.Y) < SystemParameters.MinimumVerticalDragDistance)
                return;

            if (sender is not ListBox lb) return;
            // The dragged item is the selected one, which need not be the item under the pointer.
            var selected = lb.SelectedItem as LocalLaunchModItemViewModel;
            if (selected == null) return;

            // DoDragDrop runs until the drag ends, so DragOver and Drop fire while this call is
            // still on the stack.
            DragDrop.DoDragDrop(lb, selected, DragDropEffects.Move);
        }

        private void ProfileMods_DragOver(object sender, DragEventArgs e)
        {
            if (sender is not ListBox lb) return;
            if (!e.Data.GetDataPresent(typeof(LocalLaunchModItemViewModel)))
            {
                e.Effects = DragDropEffects.None;
                return;
            }

            e.Effects = DragDropEffects.Move;
            e.Handled = true;

            // All highlights are cleared before the hovered item is marked, so at most one item is
            // highlighted at a time. Items without a generated container are skipped.
            foreach (var item in lb.Items)
            {
                if (lb.ItemContainerGenerator.ContainerFromItem(item) is ListBoxItem lbi)
                    lbi.Background = Brushes.Transparent;
            }

            var point = e.GetPosition(lb);
            var hit = VisualTreeHelper.HitTest(lb, point);
            if (hit?.VisualHit == null) return;

            var targetItem = FindAncestor<ListBoxItem>(hit.VisualHit);
            if (targetItem != null)
            {
                // A semi-transparent blue, alpha 100 of 255, marks the drop target.
                targetItem.Background = new SolidColorBrush(Color.FromArgb(100, 0, 120, 212));
            }
        }

        private void ProfileMods_Drop(object sender, DragEventArgs e)
        {
            if (sender is not ListBox lb) return;
            if (DataContext is not LocalLaunchViewModel vm) return;

            // Clear highlight
            foreach (var item in lb.Items)
            {
                if (lb.ItemContainerGenerator.ContainerFromItem(item) is ListBoxItem lbi)
                    lbi.Background = Brushes.Transparent;
            }

            // A drop carrying any other data type is ignored.
            if (e.Data.GetData(typeof(LocalLaunchModItemViewModel)) is not LocalLaunchModItemViewModel dragged)
                return;

            var point = e.GetPosition(lb);
            var hit = VisualTreeHelper.HitTest(lb, point);
            if (hit?.VisualHit == null) return;

            var targetItem = FindAncestor<ListBoxItem>(hit.VisualHit);
            // A drop on empty space below the items finds no ListBoxItem, so nothing moves.
            if (targetItem == null) return;

            var target = targetItem.Content as LocalLaunchModItemViewModel;
            vm.MoveProfileMod(dragged, target);
        }

        private void InstalledModsListBox_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (sender is not ListBox lb) return;
            if (DataContext is not LocalLaunchViewModel vm) return;
            if (lb.SelectedItem == null) return;

            // The command runs with no parameter, and only after checking that the list has a
            // selection.
            vm.AddSelectedInstalledModCommand.Execute(null);
        }

        private void ProfileModsListBox_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (sender is not ListBox lb) return;
            if (DataContext is not LocalLaunchViewModel vm) return;
            if (lb.SelectedItem is not LocalLaunchModItemViewModel item) return;
            // A mod marked IsFromParent is not removed by a double-click.
            if (item.IsFromParent) return;
            
            vm.RemoveSelectedProfileModCommand.Execute(null);
        }

        /// <summary>
        /// Walks up the visual tree from current and returns the first element of type T, which may
        /// be current itself. It returns null on reaching the root.
        /// </summary>
        private static T? FindAncestor<T>(DependencyObject current) where T : DependencyObject
        {
            while (current != null)
            {
                if (current is T match) return match;
                current = System.Windows.Media.VisualTreeHelper.GetParent(current);
            }

            return null;
        }

        private void ProfileListBox_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            if (sender is not ListBox lb) return;
            if (DataContext is not LocalLaunchViewModel vm) return;

            // Bind context menu to parent VM
            if (lb.ContextMenu != null)
                lb.ContextMenu.DataContext = vm;

            // Update selection to what was right-clicked
            var pos = Mouse.GetPosition(lb);
            var hit = System.Windows.Media.VisualTreeHelper.HitTest(lb, pos);
            if (hit?.VisualHit == null) return;

            var listItem = FindAncestor<ListBoxItem>(hit.VisualHit);
            // Only a profile row changes the selection; a right-click elsewhere keeps the current
            // selection.
            if (listItem?.Content is LocalLaunchProfileListItem profileItem)
            {
                vm.SelectedProfile = profileItem;
                vm.SelectedProfileForContextMenu = profileItem;
            }
        }

        private void OpenOverlayDesigner_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is not LocalLaunchViewModel vm) return;
            var profileId = vm.SelectedProfile?.Id ?? 0;
            // With no selected profile the id falls back to 0, and no window opens.
            if (profileId <= 0) return;

            var window = new OverlayDesignerWindow
            {
                Owner = Window.GetWindow(this),
                ScopeKind = OverlayDesignerWindow.OverlayScopeKind.Offline,
                ScopeId = profileId
            };
            // The designer opens modally, is owned by this control's window and is scoped to the
            // offline profile.
            window.ShowDialog();
        }
    }
}
