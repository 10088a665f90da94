/*
 * Holds a single minimum log level for the whole process, defaulting to Information; every file
 * logger reads it on each call, so a change applies at once.
 */
using Microsoft.Extensions.Logging;

namespace PelleZa.Shared.Application.Logging;

/// <summary>
/// Global, process-wide minimum logging level, checked by <see cref="SimpleFileLogger"/> before writing a line.
/// </summary>
public static class LoggingLevelSwitch
{
    private static volatile LogLevel _currentLevel = LogLevel.Information;

    public static LogLevel CurrentLevel
    {
        get => _currentLevel;
        set => _currentLevel = value;
    }
}
