/*
 * Appends each event as one JSON line with a constant session id and a UTC Unix-millisecond
 * timestamp to a fixed file path. No folder is created, so if it is absent the append throws and
 * the event is silently dropped.
 */
using System.IO;
using System.Text.Json;

namespace PelleZa.Shared.Debug;

internal static class RuntimeEvidenceLog
{
    private const string LogPath = @"c:\Welvaren\.cursor\debug.log";

    public static void Write(string runId, string hypothesisId, string location, string message, object? data = null)
    {
        try
        {
            var payload = new
            {
                sessionId = "debug-session",
                runId,
                hypothesisId,
                location,
                message,
                data,
                timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
            };
            var line = JsonSerializer.Serialize(payload) + Environment.NewLine;
            File.AppendAllText(LogPath, line);
        }
        catch
        {
            // Never block gameplay/logging due to debug logger failures.
        }
    }
}
