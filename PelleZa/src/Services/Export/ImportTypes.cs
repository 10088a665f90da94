/*
 * Immutable records for import progress and the merge outcome with backup location.
 */
namespace PelleZa.Services.Export;

public sealed record ImportProgress(string Stage, int Percent);

public sealed record ImportResult(
    IReadOnlyList<TableMergeStat> Merged,
    string BackupPath,
    int FilesCopied);
