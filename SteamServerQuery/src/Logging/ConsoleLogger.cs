/*
 * Writes log lines to standard output, each prefixed with a level tag and the category given at
 * construction; the error and critical levels also print the full exception text on a second line
 * when one is passed.
 */
namespace SteamServerQuery.Logging;

/// <summary>
/// Simple console logger implementation for debugging and development
/// </summary>
public class ConsoleLogger : ILogger
{
    private readonly string _category;

    /// <summary>
    /// The category is fixed for the instance's lifetime and appears in every line it writes.
    /// </summary>
    public ConsoleLogger(string category)
    {
        _category = category;
    }

    public void LogDebug(string message)
    {
        Console.WriteLine($"[DEBUG] [{_category}] {message}");
    }

    public void LogInfo(string message)
    {
        Console.WriteLine($"[INFO] [{_category}] {message}");
    }

    public void LogWarning(string message)
    {
        Console.WriteLine($"[WARN] [{_category}] {message}");
    }

    public void LogError(string message, Exception? exception = null)
    {
        Console.WriteLine($"[ERROR] [{_category}] {message}");
        // A null exception writes only the message line.
        if (exception is not null)
            Console.WriteLine($"Exception: {exception}");
    }

    public void LogCritical(string message, Exception? exception = null)
    {
        Console.WriteLine($"[CRITICAL] [{_category}] {message}");
        if (exception is not null)
            Console.WriteLine($"Exception: {exception}");
    }
}
