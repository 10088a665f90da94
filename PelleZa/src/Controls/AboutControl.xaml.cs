/*
 * The About tab over AboutViewModel (set by the main window). Showing the tab starts the view
 * model's update refresh and release-notes load, hiding it stops the refresh timer.
 */
using System.Windows;
using System.Windows.Controls;
using PelleZa.ViewModels;

namespace PelleZa.Controls;

public partial class AboutControl : UserControl
{
    public AboutControl()
    {
        InitializeComponent();
        IsVisibleChanged += (_, e) => (DataContext as AboutViewModel)?.SetActive(e.NewValue is true);
    }
}
