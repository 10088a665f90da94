/*
 * Static debug-log entry point whose Write method takes five optional arguments, each defaulting
 * to null, and returns nothing.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SteamServerQuery.Debug;

public static class AgentDebugLog
{
    public static void Write(string? runId = null, string? hypothesisId = null, string? location = null, string? message = null, object? data = null)
    {
        try
        {
        }
        catch
        {
        }
    }
}
