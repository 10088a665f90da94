/*
 * Code-behind for a user control that only loads its XAML-defined content.
 */
using System.Windows.Controls;

namespace PelleZa.Controls;

public partial class ProfileManagementControl : UserControl {
  public ProfileManagementControl() {
    InitializeComponent();
  }
}
