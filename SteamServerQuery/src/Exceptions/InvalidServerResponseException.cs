namespace SteamServerQuery.Exceptions;

/// <summary>
/// Exception thrown when server response is malformed or unexpected
/// </summary>
public class InvalidServerResponseException : SteamServerQueryException
{
    /// <summary>
    /// Initializes a new instance of the <see cref="InvalidServerResponseException"/>
    /// </summary>
    public InvalidServerResponseException(string serverAddress, string message, byte[]? responseData = null)
        : base($"Invalid server response from {serverAddress}: {message}")
    {
        // ResponseData may be null. The rules parser attaches the raw packet, while the info
        // parser does not. The parsers pass "Unknown" as the address.
        ServerAddress = serverAddress;
        ResponseData = responseData;
    }

    /// <summary>
    /// The server address that sent the invalid response
    /// </summary>
    public string ServerAddress { get; }

    /// <summary>
    /// The raw response data that was invalid
    /// </summary>
    public byte[]? ResponseData { get; }
}
