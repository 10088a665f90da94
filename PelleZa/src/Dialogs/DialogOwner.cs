/*
 * Picks the window a modal dialog should belong to: the active window if one is shown, else the
 * app's main window once it has been shown, else any visible window. Returns null when none can
 * own a dialog (start-up, shutdown, or no WPF application), so callers show it without an owner.
 */
using System.Linq;
using System.Windows;

namespace PelleZa.Dialogs
{
    public static class DialogOwner
    {
        public static Window? Resolve()
        {
            var app = Application.Current;
            if (app == null)
                return null;

            var windows = app.Windows.OfType<Window>().Where(w => w.IsLoaded && w.IsVisible).ToList();
            var main = app.MainWindow;
            return windows.FirstOrDefault(w => w.IsActive)
                ?? (main != null && windows.Contains(main) ? main : null)
                ?? windows.FirstOrDefault();
        }
    }
}
