/*
 * Raises ServersChanged each time Notify is called, so code that adds, edits or deletes servers
 * can tell every subscriber to reload its server list.
 */
using System;

namespace PelleZa.Services;

/// <summary>
/// Service for notifying when servers are added, updated, or deleted.
/// </summary>
public sealed class ServerChangeNotifier
{
    /// <summary>
    /// Notifies the UI that server data has changed and should be refreshed.
    /// </summary>
    public void Notify()
    {
        ServersChanged?.Invoke(this, EventArgs.Empty);
    }
    
    /// <summary>
    /// Event triggered when servers list has changed.
    /// </summary>
    public event EventHandler? ServersChanged;
}
