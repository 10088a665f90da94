/*
 * Measures an operation as a series of named phases plus its total duration, then reports them as
 * one summary line. Start returns a timer with both stopwatches already running. Each Mark records
 * the time since the previous mark, or since Start, and restarts the phase clock. Complete stops
 * the total, then writes the summary both to the given logger and to a timings file under local
 * application data.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Microsoft.Extensions.Logging;

namespace PelleZa.Shared.Application.Logging;

/// <summary>
/// Cheap one-shot stopwatch for hot operations: mark per phase, then emit a single TIMING line at
/// Information via the supplied logger and append it to <c>timings.log</c>.
/// Never throws — timing must not affect the measured operation.
/// </summary>
public sealed class PhaseTimer
{
    private readonly string _name;
    private readonly Stopwatch _total = Stopwatch.StartNew();
    private readonly Stopwatch _phase = Stopwatch.StartNew();
    private readonly List<string> _marks = new();

    private PhaseTimer(string name) => _name = name;

    public static PhaseTimer Start(string name) => new(name);

    /// <summary>Shared timer for code that doesn't hold its own.</summary>
    public static PhaseTimer Ambient { get; set; }

    public void Mark(string label)
    {
        // Example: 1234 ms gives "label 1.23s"; dividing by 1000.0 keeps the fraction, and whole
        // milliseconds are all the precision kept.
        _marks.Add($"{label} {_phase.ElapsedMilliseconds / 1000.0:0.00}s");
        _phase.Restart();
    }

    public void Complete(ILogger logger)
    {
        _total.Stop();
        // Time spent after the last Mark is counted in the total but in no phase.
        var line = $"{_name}: {string.Join(", ", _marks)} | total {_total.ElapsedMilliseconds / 1000.0:0.00}s";
        // Each output has its own catch, so a failing logger still lets the file write happen, and
        // neither can throw into the caller.
        try { logger?.LogInformation("TIMING {TimingSummary}", line); } catch { }
        try
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "MineVo", "PelleZa", "logs");
            Directory.CreateDirectory(dir);
            File.AppendAllText(Path.Combine(dir, "timings.log"), $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {line}{Environment.NewLine}");
        }
        catch { }
    }
}
