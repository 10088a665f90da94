namespace SteamServerQuery.Models;

/// <summary>
/// Configuration for what types of server data should be stored
/// </summary>
public class StorageConfiguration
{
    /// <summary>
    /// Whether to store general server info (name, type, etc)
    /// </summary>
    public bool StoreBasicInfo { get; set; } = true;

    /// <summary>
    /// Whether to store DayZ-specific info (version, mods, etc)
    /// </summary>
    public bool StoreDayZInfo { get; set; } = true;

    /// <summary>
    /// Whether to store rule information (CFG settings)
    /// </summary>
    public bool StoreRules { get; set; } = true;

    /// <summary>
    /// Whether to store player information
    /// </summary>
    public bool StorePlayers { get; set; } = true;

    /// <summary>
    /// Whether to store DLC information
    /// </summary>
    public bool StoreDlcs { get; set; } = true;

    /// <summary>
    /// Whether to store mod information
    /// </summary>
    public bool StoreMods { get; set; } = true;

    /// <summary>
    /// Whether to store creator DLC information
    /// </summary>
    public bool StoreCreatorDlcs { get; set; } = true;
}
