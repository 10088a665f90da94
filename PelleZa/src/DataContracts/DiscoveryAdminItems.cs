/*
 * Rows the discovery website returns to admins and server owners: blacklist entries and the
 * editors of a server (the admin's lists and groups are AdminListInfo and AdminGroupInfo).
 */
using System;

namespace PelleZa.DataContracts;

public class BlacklistItem
{
    public int Id { get; set; }
    public string EntityType { get; set; } = string.Empty;
    public string EntityValue { get; set; } = string.Empty;
    public string? Reason { get; set; }
    public string? BlacklistedBySteamId { get; set; }
    public string? BlacklistedByName { get; set; }
    public DateTime? BlacklistedAt { get; set; }
}

public class EditorItem
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string SteamId { get; set; } = string.Empty;
}
