namespace SteamServerQuery.Models;

/// <summary>
/// Server operating system enumeration
/// </summary>
[System.Text.Json.Serialization.JsonConverter(typeof(System.Text.Json.Serialization.JsonStringEnumConverter))]
public enum ServerOS
{
    /// <summary>
    /// Linux
    /// </summary>
    Linux = 0x6C, // 108 in decimal
    
    /// <summary>
    /// Windows
    /// </summary>
    Windows = 0x77, // 119 in decimal
    
    /// <summary>
    /// Mac
    /// </summary>
    Mac = 0x6D // 109 in decimal
}
