/*
 * A global hook through which the parsers send debug text to whatever writer Initialize installs.
 * Calling Initialize again replaces the writer for every caller.
 */
using System;

namespace SteamServerQuery.Logging;

/// <summary>
/// Provides a minimal static writer hook so parsers can emit debug lines
/// without depending on an app logger.
/// Until a writer is set, writes are no-ops.
/// </summary>
public static class DebugLog
{
    private static Action<string>? _writer;

    public static void Initialize(Action<string> writer)
    {
        _writer = writer ?? throw new ArgumentNullException(nameof(writer));
    }

    public static void WriteLine(string message)
    {
        if (_writer != null)
        {
            try { _writer(message); }
            catch { /* swallow; never let logging break parsing */ }
        }
    }

    /// <summary>
    /// The format is applied before the writer check, so a malformed format string throws
    /// FormatException even when no writer is set.
    /// </summary>
    public static void WriteLine(string format, params object[] args)
    {
        WriteLine(string.Format(format, args));
    }
}
