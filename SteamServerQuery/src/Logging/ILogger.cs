namespace SteamServerQuery.Logging;

/// <summary>
/// Logger interface for the Steam Server Query library
/// </summary>
public interface ILogger
{
    /// <summary>
    /// Log a debug message
    /// </summary>
    void LogDebug(string message);
    
    /// <summary>
    /// Log an information message
    /// </summary>
    void LogInfo(string message);
    
    /// <summary>
    /// Log a warning message
    /// </summary>
    void LogWarning(string message);
    
    /// <summary>
    /// Log an error message with optional exception
    /// </summary>
    void LogError(string message, Exception? exception = null);
    
    /// <summary>
    /// Log a critical error message with optional exception
    /// </summary>
    void LogCritical(string message, Exception? exception = null);
}
