/*
 * Defines the exception raised for an unusable bundle, and the plan that holds a validated bundle
 * until the merge is confirmed. The plan keeps the staging directory, manifest and per-table merge
 * preview together. Disposing the plan deletes that directory, so it must stay undisposed while
 * DatabasePath is still being read.
 */
using System.IO;

namespace PelleZa.Services.Export;

/// <summary>
/// Thrown when a <c>.welvaren</c> bundle cannot be imported, with the reason
/// suitable for showing directly to the user.
/// </summary>
public sealed class ImportValidationException : Exception
{
    public ImportValidationException(string message, Exception? inner = null) : base(message, inner) { }
}

/// <summary>
/// A validated, schema-normalised bundle waiting for the user to confirm the
/// merge. Disposing it removes the staging area.
/// </summary>
public sealed class ImportPlan : IDisposable
{
    internal ImportPlan(string stagingDirectory, ExportManifest manifest, IReadOnlyList<TableMergeStat> preview, bool schemaWasUpgraded)
    {
        StagingDirectory = stagingDirectory;
        Manifest = manifest;
        Preview = preview;
        SchemaWasUpgraded = schemaWasUpgraded;
    }

    internal string StagingDirectory { get; }
    public ExportManifest Manifest { get; }
    public IReadOnlyList<TableMergeStat> Preview { get; }
    public bool SchemaWasUpgraded { get; }

    /// <summary>
    /// The staged database uses the same file name that the export writes at the archive root.
    /// </summary>
    internal string DatabasePath => Path.Combine(StagingDirectory, "welvaren.db");

    public void Dispose()
    {
        // Any failure is swallowed, so Dispose never throws even if files are still locked.
        try
        {
            if (Directory.Exists(StagingDirectory))
                Directory.Delete(StagingDirectory, recursive: true);
        }
        catch
        {
            // Best-effort cleanup of a temp directory.
        }
    }
}
