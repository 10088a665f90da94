/*
 * Appends debug events as one JSON object per line, but only when an environment switch was set
 * when the class was first used. Write turns each call into an object that carries the shared
 * session id, the caller's fields and a UTC Unix-millisecond timestamp. Write drops the event when
 * logging is off or no path was resolved, and it swallows any serialization or file error.
 */
using System.IO;
using System.Text.Json;

namespace PelleZa.Shared.Debug;

/// <summary>
/// Debug NDJSON logger writing to an environment-provided path or a LocalAppData log file.
/// </summary>
internal static class AgentDebugLog
{
    /// <summary>
    /// Written into the sessionId field of every entry, so all lines from this logger share one
    /// session value.
    /// </summary>
    private const string SessionId = "debug-session";

    /// <summary>Off by default; set WELVAREN_ENABLE_AGENT_DEBUG=1 for NDJSON instrumentation.</summary>
    private static readonly bool Enabled = string.Equals(
        Environment.GetEnvironmentVariable("WELVAREN_ENABLE_AGENT_DEBUG"),
        "1",
        StringComparison.OrdinalIgnoreCase);

    /// <summary>Uses WELVAREN_AGENT_DEBUG_LOG_PATH when set, otherwise a file under LocalAppData.</summary>
    private static string? ResolveLogPath()
    {
        try
        {
            var envPath = Environment.GetEnvironmentVariable("WELVAREN_AGENT_DEBUG_LOG_PATH");
            if (!string.IsNullOrWhiteSpace(envPath))
                return envPath;
            // Any failure from here on, such as creating the folder, makes the method return null,
            // and Write then skips every event.
            var logDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MineVo", "PelleZa", "logs");
            Directory.CreateDirectory(logDir);
            return Path.Combine(logDir, "agent-debug.ndjson");
        }
        catch { return null; }
    }

    /// <summary>
    /// This static initializer runs once, after Enabled, so the logs folder is created even when
    /// the switch is off.
    /// </summary>
    private static readonly string? LogPath = ResolveLogPath();

    public static void Write(string runId, string hypothesisId, string location, string message, object? data = null)
    {
        if (!Enabled)
            return;
        if (string.IsNullOrWhiteSpace(LogPath))
            return;
        try
        {
            var payload = new
            {
                sessionId = SessionId,
                runId,
                hypothesisId,
                location,
                message,
                data,
                timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
            };
            // The bare "\n" ends each entry on one line on every platform; the serializer escapes
            // newlines inside string values.
            var line = JsonSerializer.Serialize(payload) + "\n";
            File.AppendAllText(LogPath, line);
        }
        catch { }
    }
}
