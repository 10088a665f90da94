/*
 * Loads the control's XAML content; the second constructor chains to the first, then makes the
 * given view model its data context.
 */
using System.Windows.Controls;
using PelleZa.ViewModels;

namespace PelleZa.Controls;

public partial class PreferencesControl : UserControl
{
    public PreferencesControl()
    {
        this.InitializeComponent();
    }

    public PreferencesControl(PreferencesViewModel viewModel)
        : this()
    {
        this.DataContext = viewModel;
    }
}
