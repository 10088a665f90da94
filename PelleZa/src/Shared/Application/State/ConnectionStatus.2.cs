/*
 * Connection states with explicit values 0 to 3, from Disconnected to Error.
 */
namespace PelleZa.Shared.Application.State
{
    public enum ConnectionStatus
    {
        Disconnected = 0,
        Connecting = 1,
        Connected = 2,
        Error = 3,
    }
}
