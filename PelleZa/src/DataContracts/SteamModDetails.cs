/*
 * Workshop item details from the Steam Web API's GetPublishedFileDetails, one property per field
 * SteamSource reads (times as UTC, DateTime.MinValue when absent), and the SteamData envelope
 * of one query. The Steam* members are the names the mod list reads them under.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace PelleZa.DataContracts;

public class SteamData
{
    public DateTime Timestamp { get; set; }
    public TimeSpan QueryDuration { get; set; }
    public Dictionary<long, SteamModDetails> ModDetails { get; set; } = new();
}

public class SteamModDetails
{
    public long WorkshopId { get; set; }
    public string Title { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string Creator { get; set; } = string.Empty;
    public long CreatorId { get; set; }
    public DateTime TimeCreated { get; set; }
    public DateTime TimeUpdated { get; set; }
    public long FileSize { get; set; }
    public string PreviewUrl { get; set; } = string.Empty;
    public string[] Tags { get; set; } = [];
    public int Visibility { get; set; }
    public bool Banned { get; set; }
    public string BanReason { get; set; } = string.Empty;
    public int Subscriptions { get; set; }
    public int Favorited { get; set; }
    public int LifetimeSubscriptions { get; set; }
    public int LifetimeFavorited { get; set; }
    public int Views { get; set; }
    public int NumComments { get; set; }
    public int VoteScore { get; set; }
    public int VoteUp { get; set; }
    public int VoteDown { get; set; }
    public int NumChildren { get; set; }
    public int NumReports { get; set; }
    public int Language { get; set; }
    public bool MaybeInappropriateSex { get; set; }
    public bool MaybeInappropriateViolence { get; set; }
    public int Revision { get; set; }
    public int RevisionChangeNumber { get; set; }
    public bool UseCdn { get; set; }
    public string Url { get; set; } = string.Empty;
    public string HContentFile { get; set; } = string.Empty;
    public string HContentPreview { get; set; } = string.Empty;
    public long HContentFileId { get; set; }
    public long HContentPreviewId { get; set; }
    public int HContentFileType { get; set; }
    public int HContentPreviewType { get; set; }
    public long HContentFileSize { get; set; }
    public long HContentPreviewSize { get; set; }
    public string HContentFileUrl { get; set; } = string.Empty;
    public string HContentPreviewUrl { get; set; } = string.Empty;

    /// <summary>
    /// Null when Steam gave no title.
    /// </summary>
    public string? SteamName => string.IsNullOrEmpty(Title) ? null : Title;
    public string? SteamAuthor => string.IsNullOrEmpty(Creator) ? null : Creator;
    public string? SteamDescription => Description;
    /// <summary>
    /// Steam has no version field; the item's change number, which goes up with every update,
    /// stands for it.
    /// </summary>
    public string? SteamVersion => RevisionChangeNumber > 0 ? RevisionChangeNumber.ToString(CultureInfo.InvariantCulture) : null;
    /// <summary>
    /// Null when Steam gave no update time.
    /// </summary>
    public DateTime? SteamLastUpdated => TimeUpdated == DateTime.MinValue ? null : TimeUpdated;
}
