/*
 * A server of the discovery website's export (/api/v2/discovery/export and its full and update
 * variants; ServerDiscoveryExport in ServerDiscoveryModels.cs): its details and mods. Times are
 * Unix milliseconds.
 */
using System.Collections.Generic;

namespace PelleZa.Services;

public class ServerExportItem
{
    /// <summary>
    /// Unlike the matching ServerApiItem fields, these properties have no JSON name attributes, so
    /// how they bind depends on the serializer's naming options.
    /// </summary>
    public int Id { get; set; }
    public string ServerIp { get; set; } = string.Empty;
    public int ServerPort { get; set; }
    /// <summary>
    /// Nullable, unlike ServerPort, so a missing query port stays null instead of reading as 0.
    /// </summary>
    public int? QueryPort { get; set; }
    public string FriendlyName { get; set; } = string.Empty;
    public string? MapName { get; set; }
    public string? AboutText { get; set; }
    public string? WebsiteUrl { get; set; }
    public string? DiscordInvite { get; set; }
    public string? ServerType { get; set; }
    public bool HasAiEncounters { get; set; }
    public bool IsRoleplay { get; set; }
    public long? WipeDate { get; set; }
    public int DlcFlags { get; set; }
    /// <summary>
    /// CountryCode and AddedBySteamId default to empty strings, while ServerApiItem declares them
    /// nullable. The default applies only when the field is absent.
    /// </summary>
    public string CountryCode { get; set; } = string.Empty;
    public string? Language { get; set; }
    public string? ServerGroup { get; set; }
    public bool IsVerified { get; set; }
    public bool IsLive { get; set; }
    public long AddedDate { get; set; }
    public long UpdatedDate { get; set; }
    public long? VerifiedAt { get; set; }
    public string AddedBySteamId { get; set; } = string.Empty;
    public long? LastOnlineAt { get; set; }
    public int ConsecutiveOfflineDays { get; set; }
    public long? RebootTimeUtc { get; set; }
    public int? RebootIntervalMinutes { get; set; }
    /// <summary>
    /// Nullable with no initializer, so an absent mods field leaves null rather than an empty list.
    /// Check it before iterating.
    /// </summary>
    public List<ModExportItem>? Mods { get; set; }
}
