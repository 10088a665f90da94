/*
 * Code-behind that only loads the control's XAML-defined content when constructed.
 */
using System.Windows.Controls;

namespace PelleZa.Controls;

public partial class OptionsControl : UserControl
{
    public OptionsControl()
    {
        this.InitializeComponent();
    }
}
