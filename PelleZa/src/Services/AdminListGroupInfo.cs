/*
 * Server lists and groups as the discovery website lists them all to an admin, who can blacklist
 * a list or group by name and hand a group to another owner.
 */
namespace PelleZa.Services;

public class AdminListInfo
{
    public string ListName { get; set; } = string.Empty;
}

public class AdminGroupInfo
{
    public int Id { get; set; }
    public string GroupName { get; set; } = string.Empty;
    public string CreatedBySteamId { get; set; } = string.Empty;
}
