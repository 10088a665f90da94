/*
 * Immutable records for export progress reports and the finished archive's details.
 */
namespace PelleZa.Services.Export;

public sealed record ExportProgress(string Stage, int Percent);

public sealed record ExportResult(string ZipPath, long SizeBytes, ExportManifest Manifest);
