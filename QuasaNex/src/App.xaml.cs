using System.Windows;

namespace QuasaNex;

/// <summary>Entry point for Welvaren Update Utility. Opens the update window on startup.</summary>
public partial class App : Application
{
}
