namespace SteamServerQuery.Exceptions;

/// <summary>
/// Exception thrown when a server query times out
/// </summary>
public class ServerQueryTimeoutException : SteamServerQueryException
{
    /// <summary>
    /// Initializes a new instance of the <see cref="ServerQueryTimeoutException"/>
    /// </summary>
    public ServerQueryTimeoutException(string serverAddress, int timeoutMs)
        : base($"Server query timed out after {timeoutMs}ms for {serverAddress}")
    {
        // The message is built from the same arguments. For example, 5000 gives "timed out after
        // 5000ms for" followed by the address.
        ServerAddress = serverAddress;
        TimeoutMs = timeoutMs;
    }

    /// <summary>
    /// The server address that timed out
    /// </summary>
    public string ServerAddress { get; }

    /// <summary>
    /// The timeout value in milliseconds
    /// </summary>
    public int TimeoutMs { get; }
}
