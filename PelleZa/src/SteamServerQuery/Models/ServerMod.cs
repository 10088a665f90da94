/*
 * An immutable record of one mod from the rules data: workshop ID, name and four-byte hash.
 * Read-only helpers format the hash as eight uppercase hex digits and build a workshop page link
 * from the ID.
 */
using System;
using System.Globalization;

namespace SteamServerQuery.Models;

public class ServerMod
{
    public ulong WorkshopId { get; }
    public string Name { get; }
    [Obsolete("Use ModHash instead of Hash.")]
    public uint Hash => ModHash;
    public uint ModHash { get; }
    public string DisplayHash => $"0x{ModHash:X8}";
    public string WorkshopUrl => $"https://steamcommunity.com/sharedfiles/filedetails/?id={WorkshopId.ToString(CultureInfo.InvariantCulture)}";
    
    public ServerMod(ulong workshopId, string name, uint modHash)
    {
        WorkshopId = workshopId;
        Name = name;
        ModHash = modHash;
    }
}
