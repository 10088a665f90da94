/*
 * Disconnected is member 0, so it is the default value of an unset field.
 */
namespace PelleZa.Shared.Application.State;

/// <summary>
/// Connection status enumeration for state management
/// </summary>
public enum ConnectionStatus
{
    Disconnected,
    Connecting,
    Connected,
    Error
}
