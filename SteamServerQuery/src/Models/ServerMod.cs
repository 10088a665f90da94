namespace SteamServerQuery.Models;

/// <summary>
/// Represents a server DayZ mod
/// </summary>
public class ServerMod
{
    /// <summary>
    /// Initializes a new instance of the ServerMod class.
    /// </summary>
    /// <param name="workshopId">The Steam Workshop file ID for the mod.</param>
    /// <param name="name">The display name of the mod.</param>
    /// <param name="modHash">The hash code reported by the server for the mod.</param>
    public ServerMod(ulong workshopId, string name, uint modHash)
    {
        // All three values are fixed here because the properties are get-only.
        WorkshopId = workshopId;
        Name = name;
        // DisplayHash pads to eight hex digits, so a hash of 0xAB shows as "0x000000AB".
        ModHash = modHash;
    }
    
    /// <summary>
    /// Steam Workshop ID
    /// </summary>
    public ulong WorkshopId { get; }
    
    /// <summary>
    /// Mod Name
    /// </summary>
    public string Name { get; }
    
    /// <summary>
    /// Mod hash
    /// </summary>
    [Obsolete("Use ModHash instead of Hash.")]
    public uint Hash => ModHash;
    
    /// <summary>
    /// Mod hash
    /// </summary>
    public uint ModHash { get; }
    
    /// <summary>
    /// Mod hash, displayed as hex with 0x prefix
    /// </summary>
    public string DisplayHash => $"0x{ModHash:X8}";
    
    /// <summary>
    /// Workshop URL
    /// </summary>
    public string WorkshopUrl => $"https://steamcommunity.com/sharedfiles/filedetails/?id={WorkshopId}";
}
