namespace SteamServerQuery.Exceptions;

/// <summary>
/// Exception thrown when unable to establish connection with a server
/// </summary>
public class ServerConnectionException : SteamServerQueryException
{
    /// <summary>
    /// Initializes a new instance of the <see cref="ServerConnectionException"/>
    /// </summary>
    public ServerConnectionException(string serverAddress, Exception innerException)
        : base($"Failed to connect to server {serverAddress}", innerException)
    {
        // The cause stays available as InnerException through the base constructor. The address is
        // stored separately so callers need not parse the message.
        ServerAddress = serverAddress;
    }

    /// <summary>
    /// The server address that could not be connected to
    /// </summary>
    public string ServerAddress { get; }
}
