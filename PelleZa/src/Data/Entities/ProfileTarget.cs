/*
 * What a profile override applies to: everything in scope (the server's group, all servers, all
 * profiles) or only the one server or profile it was saved on. Stored as an integer, default 0.
 */
namespace PelleZa.Data.Entities;

public enum ProfileTarget
{
    All = 0,
    Specific = 1,
    AllServers = All,
    AllProfiles = All,
    MyGroup = All,
    ThisServer = Specific,
    ThisProfile = Specific,
}
