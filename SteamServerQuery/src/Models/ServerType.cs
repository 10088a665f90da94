namespace SteamServerQuery.Models;

/// <summary>
/// Server type enumeration
/// </summary>
[System.Text.Json.Serialization.JsonConverter(typeof(System.Text.Json.Serialization.JsonStringEnumConverter))]
public enum ServerType
{
    /// <summary>
    /// Dedicated server
    /// </summary>
    Dedicated = 0x64, // 100 in decimal
    
    /// <summary>
    /// Non-dedicated server
    /// </summary>
    Listen = 0x6C, // 108 in decimal
    
    /// <summary>
    /// SourceTV server
    /// </summary>
    SourceTV = 0x70 // 112 in decimal
}
