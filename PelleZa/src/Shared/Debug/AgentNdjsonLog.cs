/*
 * Appends each debug event as a single-line JSON object to a fixed file path, using the session id
 * the caller supplies. Any failure, from creating the folder to the append, is swallowed, so
 * callers never see an exception.
 */
using System.IO;
using System.Text.Json;

namespace PelleZa.Shared.Debug;

/// <summary>
/// Writes one NDJSON line per event for a debug session.
/// </summary>
internal static class AgentNdjsonLog
{
    private const string LogPath = @"C:\Welvaren\.cursor\debug.log";

    public static void Write(string sessionId, string runId, string hypothesisId, string location, string message, object? data = null)
    {
        try
        {
            var dir = Path.GetDirectoryName(LogPath);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                Directory.CreateDirectory(dir);
            var payload = new
            {
                sessionId,
                runId,
                hypothesisId,
                location,
                message,
                data,
                timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
            };
            // Environment.NewLine ends each line with "\r\n" on Windows.
            var line = JsonSerializer.Serialize(payload) + Environment.NewLine;
            File.AppendAllText(LogPath, line);
        }
        catch
        {
            // Ignore logging failures.
        }
    }
}
