/*
 * Loads the control's XAML-defined content in its constructor; adds no behaviour.
 */
using System.Windows.Controls;

namespace PelleZa.Controls;

public partial class VirtualizedDataGrid : UserControl
{
    public VirtualizedDataGrid()
    {
        InitializeComponent();
    }
}
