namespace PelleZa.Shared.Application.Errors;

/// <summary>
/// Error that occurs during server operations (launch, query, configuration).
/// </summary>
public record ServerError : Error
{
    /// <summary>
    /// Initializes a new instance of the <see cref="ServerError"/> class.
    /// </summary>
    /// <param name="operation">The operation that failed.</param>
    /// <param name="message">The error message.</param>
    /// <param name="serverId">The server ID.</param>
    /// <param name="serverName">The server name.</param>
    /// <param name="severity">The severity level.</param>
    public ServerError(
        ServerOperation operation,
        string message,
        int? serverId = null,
        string? serverName = null,
        ErrorSeverity severity = ErrorSeverity.Medium)
        : base("SERVER_ERROR", message, severity)
    {
        // Server ID and name are both optional, so an error can be raised before the server is
        // known.
        Operation = operation;
        ServerId = serverId;
        ServerName = serverName;

        Context["Operation"] = operation.ToString();
        // Context entries are added only when a value is present, so readers must treat ServerId
        // and ServerName as possibly absent.
        if (serverId.HasValue)
        {
            Context["ServerId"] = serverId.Value;
        }
        // An empty name is still recorded; only null is skipped.
        if (serverName != null)
        {
            Context["ServerName"] = serverName;
        }
    }

    /// <summary>
    /// Gets the server ID.
    /// </summary>
    public int? ServerId { get; }

    /// <summary>
    /// Gets the server name.
    /// </summary>
    public string? ServerName { get; }

    /// <summary>
    /// Gets the operation that failed.
    /// </summary>
    public ServerOperation Operation { get; }

    /// <summary>
    /// Creates a launch failed error.
    /// </summary>
    /// <param name="serverId">The server ID.</param>
    /// <param name="serverName">The server name.</param>
    /// <param name="reason">The failure reason.</param>
    /// <returns>A new <see cref="ServerError"/> instance.</returns>
    public static ServerError LaunchFailed(int serverId, string serverName, string reason)
    {
        // Launch failures are the only server errors raised at High severity.
        return new ServerError(
            ServerOperation.Launch,
            $"Failed to launch server: {reason}",
            serverId,
            serverName,
            ErrorSeverity.High);
    }

    /// <summary>
    /// Creates a query failed error.
    /// </summary>
    /// <param name="serverId">The server ID.</param>
    /// <param name="serverName">The server name.</param>
    /// <param name="reason">The failure reason.</param>
    /// <returns>A new <see cref="ServerError"/> instance.</returns>
    public static ServerError QueryFailed(int serverId, string serverName, string reason)
    {
        return new ServerError(
            ServerOperation.Query,
            $"Failed to query server: {reason}",
            serverId,
            serverName,
            ErrorSeverity.Medium);
    }

    /// <summary>
    /// Creates a server not found error.
    /// </summary>
    /// <param name="serverId">The server ID.</param>
    /// <returns>A new <see cref="ServerError"/> instance.</returns>
    public static ServerError NotFound(int serverId)
    {
        // Reported as a Query operation with Low severity and no server name, since no server was
        // found to take a name from.
        return new ServerError(
            ServerOperation.Query,
            $"Server with ID {serverId} not found",
            serverId,
            severity: ErrorSeverity.Low);
    }
}
