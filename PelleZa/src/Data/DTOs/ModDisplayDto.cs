/*
 * One row of the mods list: what the server asks for (name, required hash), what Steam says
 * (name, author, size, last update), what is on disk (path, hash, size, write time), and the
 * row's state flags and status. Every setter raises PropertyChanged when the value changes, and
 * also the computed members that read it (display name, size, date and status rank, the keys
 * the list sorts on).
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace PelleZa.Data.DTOs;

public class ModDisplayDto : INotifyPropertyChanged
{
    public long WorkshopId { get; set => SetProperty(ref field, value, nameof(DisplayName)); }
    public string ModName { get; set => SetProperty(ref field, value, nameof(DisplayName)); } = string.Empty;
    public string? SteamName { get; set => SetProperty(ref field, value, nameof(DisplayName)); }
    public string? SteamAuthor { get; set => SetProperty(ref field, value); }
    public string? SteamDescription { get; set => SetProperty(ref field, value); }
    public string? SteamVersion { get; set => SetProperty(ref field, value); }
    public long SteamFileSize { get; set => SetProperty(ref field, value, nameof(FileSizeBytes)); }
    public DateTime? SteamLastUpdated { get; set => SetProperty(ref field, value, nameof(LastUpdatedDate)); }
    public string InstallationPath { get; set => SetProperty(ref field, value); } = string.Empty;
    public uint ModHash { get; set => SetProperty(ref field, value); }
    public uint RequiredModHash { get; set => SetProperty(ref field, value); }
    public long LocalFileSize { get; set => SetProperty(ref field, value, nameof(FileSizeBytes)); }
    public DateTime? DirectoryLastWriteTime { get; set => SetProperty(ref field, value, nameof(LastUpdatedDate)); }
    public bool IsInstalled { get; set => SetProperty(ref field, value); }
    public bool HasUpdate { get; set => SetProperty(ref field, value); }
    public bool IsDownloading { get; set => SetProperty(ref field, value); }
    public bool IsRequired { get; set => SetProperty(ref field, value); }
    public bool IsMismatched { get; set => SetProperty(ref field, value); }
    public bool IsMissing { get; set => SetProperty(ref field, value); }
    public bool IsOutdated { get; set => SetProperty(ref field, value); }
    public bool IsUpToDate { get; set => SetProperty(ref field, value); }
    public bool IsQueued { get; set => SetProperty(ref field, value); }
    public bool IsUnused { get; set => SetProperty(ref field, value); }
    public bool IsOfflineUsed { get; set => SetProperty(ref field, value); }
    public ModUninstallStatus? UninstallStatus { get; set => SetProperty(ref field, value); }
    public ModSyncStatus SyncStatus { get; set => SetProperty(ref field, value, nameof(StatusSortRank)); }
    public string StatusMessage { get; set => SetProperty(ref field, value); } = string.Empty;
    public string? ErrorMessage { get; set => SetProperty(ref field, value); }
    public DateTime LastChecked { get; set => SetProperty(ref field, value); }
    public int ServerUsageCount { get; set => SetProperty(ref field, value); }
    public string UsingServerNames { get; set => SetProperty(ref field, value); } = string.Empty;

    /// <summary>
    /// The Steam name, else the name the server gives, else the workshop id.
    /// </summary>
    public string DisplayName => !string.IsNullOrEmpty(SteamName) ? SteamName
        : !string.IsNullOrEmpty(ModName) ? ModName
        : WorkshopId.ToString();

    /// <summary>
    /// Size on disk, or Steam's size while the local size is unknown.
    /// </summary>
    public long FileSizeBytes => LocalFileSize > 0 ? LocalFileSize : SteamFileSize;

    /// <summary>
    /// Steam's last update, or the folder's write time while that is unknown.
    /// </summary>
    public DateTime? LastUpdatedDate => SteamLastUpdated ?? DirectoryLastWriteTime;

    /// <summary>
    /// Sort key for the status column: rows that need action first (out of date, missing,
    /// failed), then rows being worked on, then up to date, unused and unknown.
    /// </summary>
    public int StatusSortRank => SyncStatus switch
    {
        ModSyncStatus.Outdated => 0,
        ModSyncStatus.Missing => 1,
        ModSyncStatus.Error => 2,
        ModSyncStatus.UpToDate => 4,
        ModSyncStatus.Unused => 5,
        ModSyncStatus.Unknown => 6,
        _ => 3,
    };

    /// <summary>
    /// Sets StatusMessage to the text of the current SyncStatus (the error text for Error).
    /// </summary>
    public void UpdateStatusMessage()
    {
        StatusMessage = SyncStatus switch
        {
            ModSyncStatus.UpToDate => "Up to date",
            ModSyncStatus.Outdated => "Update available",
            ModSyncStatus.Missing => "Not installed",
            ModSyncStatus.Unused => "Not used by any server",
            ModSyncStatus.Scanning => "Scanning...",
            ModSyncStatus.Validating => "Validating...",
            ModSyncStatus.Queued => "Queued",
            ModSyncStatus.Downloading => "Downloading...",
            ModSyncStatus.Installing => "Installing...",
            ModSyncStatus.Unsubscribing => "Unsubscribing...",
            ModSyncStatus.CleaningUp => "Cleaning up...",
            ModSyncStatus.BatchUninstallQueued => "Queued for uninstall",
            ModSyncStatus.Error => string.IsNullOrEmpty(ErrorMessage) ? "Error" : ErrorMessage,
            _ => "Unknown",
        };
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

    private void SetProperty<T>(ref T storage, T value, string? also = null, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(storage, value)) return;
        storage = value;
        OnPropertyChanged(propertyName);
        if (also != null) OnPropertyChanged(also);
    }
}
