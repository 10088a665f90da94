/*
 * Sets the process's explicit AppUserModelID (shell32), so the taskbar groups the launcher's
 * windows under the same id as its shortcut and notifications.
 */
using System.Runtime.InteropServices;

namespace PelleZa.Services;

public static class AppUserModelIdNative
{
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SetCurrentProcessExplicitAppUserModelID(string appId);

    /// <summary>True when the id was set; failures (no shell32) are ignored.</summary>
    public static bool SetAppUserModelId(string appId)
    {
        try
        {
            return SetCurrentProcessExplicitAppUserModelID(appId) == 0;
        }
        catch
        {
            return false;
        }
    }
}
