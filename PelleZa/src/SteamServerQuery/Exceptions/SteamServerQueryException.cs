/*
 * Defines a family of exceptions with one common base, so callers can catch every query failure
 * together or handle one kind alone. Each subclass builds its message from the server address plus
 * details and also exposes those values as read-only properties, set once in the constructor.
 * Connection failures keep the underlying exception as InnerException. Malformed-reply errors can
 * carry the raw reply bytes, which HexDump.Create can format for a log.
 */
using System;

namespace SteamServerQuery.Exceptions;

/// <summary>
/// Base exception for all SteamServerQuery library exceptions
/// </summary>
public class SteamServerQueryException : Exception
{
    public SteamServerQueryException(string message) : base(message) { }
    public SteamServerQueryException(string message, Exception innerException) : base(message, innerException) { }
}

/// <summary>
/// Thrown when a server query times out
/// </summary>
public class ServerQueryTimeoutException : SteamServerQueryException
{
    public string ServerAddress { get; }
    public int TimeoutMs { get; }

    /// <summary>
    /// For example, timeoutMs 5000 yields "Server query timed out after 5000ms for " followed by
    /// the address.
    /// </summary>
    public ServerQueryTimeoutException(string serverAddress, int timeoutMs)
        : base($"Server query timed out after {timeoutMs}ms for {serverAddress}")
    {
        ServerAddress = serverAddress;
        TimeoutMs = timeoutMs;
    }
}

/// <summary>
/// Thrown when a connection to a server fails
/// </summary>
public class ServerConnectionException : SteamServerQueryException
{
    public string ServerAddress { get; }

    public ServerConnectionException(string serverAddress, Exception innerException)
        : base($"Failed to connect to server {serverAddress}", innerException)
    {
        ServerAddress = serverAddress;
    }
}

/// <summary>
/// Thrown when a server response is invalid or malformed
/// </summary>
public class InvalidServerResponseException : SteamServerQueryException
{
    public string ServerAddress { get; }
    /// <summary>
    /// Null when the caller supplied no payload, since the constructor argument defaults to null.
    /// </summary>
    public byte[]? ResponseData { get; }

    /// <summary>
    /// The caller's message follows the address prefix in the final Message text.
    /// </summary>
    public InvalidServerResponseException(string serverAddress, string message, byte[]? responseData = null)
        : base($"Invalid server response from {serverAddress}: {message}")
    {
        ServerAddress = serverAddress;
        ResponseData = responseData;
    }
}
