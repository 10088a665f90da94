/*
 * Forwards messages from the SteamServerQuery logging interface to a Microsoft.Extensions.Logging
 * logger, so output from that library lands in the launcher's normal log pipeline at the matching
 * level.
 */
using System;
using Microsoft.Extensions.Logging;

namespace PelleZa.Services
{
    /// <summary>
    /// Adapter that bridges Microsoft.Extensions.Logging.ILogger to SteamServerQuery.Logging.ILogger
    /// </summary>
    internal class MicrosoftLoggerAdapter : SteamServerQuery.Logging.ILogger
    {
        private readonly Microsoft.Extensions.Logging.ILogger _logger;

        public MicrosoftLoggerAdapter(Microsoft.Extensions.Logging.ILogger logger)
        {
            _logger = logger;
        }

        public void LogDebug(string message)
        {
        }

        public void LogInfo(string message)
        {
            _logger.LogInformation(message);
        }

        public void LogWarning(string message)
        {
            _logger.LogWarning(message);
        }

        /// <summary>
        /// The exception overload is used only when an exception is supplied, so its stack trace is
        /// attached to the entry; otherwise only the message is logged. LogCritical below follows
        /// the same rule.
        /// </summary>
        public void LogError(string message, Exception ex = null)
        {
            if (ex != null)
            {
                _logger.LogError(ex, message);
            }
            else
            {
                _logger.LogError(message);
            }
        }

        public void LogCritical(string message, Exception ex = null)
        {
            if (ex != null)
            {
                _logger.LogCritical(ex, message);
            }
            else
            {
                _logger.LogCritical(message);
            }
        }
    }
}
