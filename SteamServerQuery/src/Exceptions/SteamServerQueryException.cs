namespace SteamServerQuery.Exceptions;

/// <summary>
/// Base exception class for Steam Server Query library
/// </summary>
public class SteamServerQueryException : Exception
{
    /// <summary>
    /// Initializes a new instance of the <see cref="SteamServerQueryException"/>
    /// </summary>
    public SteamServerQueryException(string message) : base(message) { }

    /// <summary>
    /// Initializes a new instance of the <see cref="SteamServerQueryException"/>
    /// </summary>
    public SteamServerQueryException(string message, Exception innerException) : base(message, innerException) { }
}
