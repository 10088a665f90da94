/*
 * Process-wide signal that the installed-mod records changed (a download finished, a mod was
 * uninstalled), so the Mods tab reloads from the database.
 */
using System;

namespace PelleZa.Services;

public class ModChangeNotifier
{
    public event EventHandler? ModsChanged;

    public void Notify() => ModsChanged?.Invoke(this, EventArgs.Empty);
}
