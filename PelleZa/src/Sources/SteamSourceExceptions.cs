/*
 * Failures of the Steam Web API source: an error answer or unreadable body (SteamApiException), the
 * network (SteamNetworkException), and anything else, wrapped (SteamUnexpectedException).
 */
using System;

namespace PelleZa.Sources;

public class SteamApiException : Exception
{
    public SteamApiException(string message) : base(message) { }
    public SteamApiException(string message, Exception innerException) : base(message, innerException) { }
}

public class SteamNetworkException : Exception
{
    public SteamNetworkException(string message, Exception innerException) : base(message, innerException) { }
}

public class SteamUnexpectedException : Exception
{
    public SteamUnexpectedException(string message, Exception innerException) : base(message, innerException) { }
}
