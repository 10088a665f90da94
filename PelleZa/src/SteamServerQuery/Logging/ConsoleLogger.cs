/*
 * Writes log lines to standard output, each prefixed with a level tag and the category given at
 * construction, such as "[WARN] [Rules] text". Error and critical calls print the exception on a
 * second line only when one is passed. There is no level filtering, so debug lines always print.
 */
using System;

namespace SteamServerQuery.Logging;

/// <summary>
/// Provides functionality to log messages to the Console.
/// </summary>
public class ConsoleLogger : ILogger
{
    private readonly string _category;

    public ConsoleLogger(string category)
    {
        _category = category;
    }

    public void LogDebug(string message)
    {
        Console.WriteLine("[DEBUG] [" + _category + "] " + message);
    }

    public void LogInfo(string message)
    {
        Console.WriteLine("[INFO] [" + _category + "] " + message);
    }

    public void LogWarning(string message)
    {
        Console.WriteLine("[WARN] [" + _category + "] " + message);
    }

    public void LogError(string message, Exception? exception = null)
    {
        Console.WriteLine("[ERROR] [" + _category + "] " + message);
        if (exception != null)
        {
            Console.WriteLine($"Exception: {exception}");
        }
    }

    public void LogCritical(string message, Exception? exception = null)
    {
        Console.WriteLine("[CRITICAL] [" + _category + "] " + message);
        if (exception != null)
        {
            Console.WriteLine($"Exception: {exception}");
        }
    }
}
