/*
 * A mod a game server requires, as its A2S rules list it (or the discovery website stores it):
 * workshop id, name and the server's four-byte hash of the mod.
 */
namespace PelleZa.Models;

public class ServerMod
{
    public ulong WorkshopId { get; set; }
    public string Name { get; set; } = string.Empty;
    public uint ModHash { get; set; }
}
