/*
 * Mod backup options, bound from the "BackupSettings" configuration section: whether backups
 * are made, where they go, how many are kept per mod and for how many days.
 */
using System;
using System.IO;

namespace PelleZa.Data.Models;

public class BackupSettings
{
    public bool EnableBackups { get; set; } = true;
    public string BackupDirectory { get; set; } = string.Empty;
    public int BackupRetentionDays { get; set; } = 30;
    public int MaxBackupsPerMod { get; set; } = 3;

    /// <summary>
    /// %LOCALAPPDATA%\MineVo\PelleZa\Backups.
    /// </summary>
    public static string GetDefaultBackupDirectory() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MineVo", "PelleZa", "Backups");
}
