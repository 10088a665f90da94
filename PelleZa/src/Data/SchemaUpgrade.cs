/*
 * Defines the result object and the exception that the schema upgrade routine uses to report its
 * outcome. The result's properties are init-only, so it cannot change after creation. FailedSteps
 * defaults to an empty array, so callers can enumerate it without a null check. A version mismatch
 * is not reported through the result but raised as SchemaUpgradeException.
 */
using System.Collections.Generic;

namespace PelleZa.Data;

/// <summary>
/// Structured outcome of <see cref="SchemaUpgrader.UpgradeAsync"/>. Startup uses this
/// to distinguish plain schema count drift from user-visible partial upgrade failures.
/// </summary>
public sealed class SchemaUpgradeResult
{
    /// <summary>Schema version observed before any upgrade steps ran.</summary>
    public int FromVersion { get; init; }

    /// <summary>Schema version recorded after the run.</summary>
    public int ToVersion { get; init; }

    /// <summary>True when no pending steps were executed.</summary>
    public bool Skipped { get; init; }

    /// <summary>Human-readable labels for pending steps that failed.</summary>
    public IReadOnlyList<string> FailedSteps { get; init; } = System.Array.Empty<string>();

    /// <summary>True when the ModTracker.FastHash real column
    /// landed in this run. Startup uses this to decide whether to surface a one-time
    /// toast advising the user to Force Refresh their mods so the new column gets
    /// populated.</summary>
    public bool FastHashColumnAdded { get; init; }
}

/// <summary>
/// Thrown by <see cref="SchemaUpgrader.UpgradeAsync"/> when the schema version
/// recorded in the database doesn't match what this build expects to find at that point in
/// the migration chain. Caller is responsible for surfacing this to the user.
/// </summary>
public sealed class SchemaUpgradeException : System.Exception
{
    /// <summary>
    /// Passes the message and an optional underlying exception to the base; inner defaults to null
    /// so a mismatch can be thrown without a cause.
    /// </summary>
    public SchemaUpgradeException(string message, System.Exception? inner = null)
        : base(message, inner) { }
}
