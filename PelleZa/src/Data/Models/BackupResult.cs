/*
 * The outcome of a mod backup. A skipped backup (backups turned off) is not a success; its
 * message says why. For a success the message is the backup folder.
 */
namespace PelleZa.Data.Models;

public class BackupResult
{
    public bool Success { get; private init; }
    public string? Message { get; private init; }
    public string? BackupPath => Success ? Message : null;

    public static BackupResult CreateSuccess(string backupPath) => new() { Success = true, Message = backupPath };

    public static BackupResult CreateFailure(string message) => new() { Success = false, Message = message };

    public static BackupResult CreateSkipped(string reason) => new() { Success = false, Message = reason };
}
