/*
 * Forwards messages from SteamServerQuery's logging interface to a Microsoft.Extensions.Logging
 * logger, mapping each level to the matching call and passing exceptions on when given.
 */
namespace PelleZa.Services;

using Microsoft.Extensions.Logging;

/// <summary>
/// Adapter to bridge M.E.L ILogger to SteamServerQuery custom ILogger interface
/// </summary>
internal class MicrosoftLoggerAdapter : SteamServerQuery.Logging.ILogger
{
    private readonly ILogger _logger;

    public MicrosoftLoggerAdapter(ILogger logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Debug messages are discarded.
    /// </summary>
    public void LogDebug(string message)
    {
    }

    public void LogInfo(string message)
    {
        // The message is passed as a format template, so braces in it are read as placeholders.
        _logger.LogInformation(message);
    }

    public void LogWarning(string message)
    {
        _logger.LogWarning(message);
    }

    public void LogError(string message, Exception? ex = null)
    {
        if (ex != null)
            _logger.LogError(ex, message);
        else
            _logger.LogError(message);
    }

    public void LogCritical(string message, Exception? ex = null)
    {
        if (ex != null)
            _logger.LogCritical(ex, message);
        else
            _logger.LogCritical(message);
    }
}
