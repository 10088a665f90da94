using System;

namespace PelleZa.Configuration;

/// <summary>
/// Configuration for the DayZ processor with mod processing and validation
/// </summary>
public class DayZProcessorConfiguration
{
    /// <summary>
    /// Maximum number of mods to process per server (default: 100)
    /// </summary>
    public int MaxModsPerServer { get; set; } = 100;
    
    /// <summary>
    /// Enable verbose logging for mod processing operations (default: false)
    /// </summary>
    public bool VerboseModLogging { get; set; } = false;
    
    /// <summary>
    /// Timeout for mod hash calculations (default: 5 minutes)
    /// </summary>
    public TimeSpan ModHashTimeout { get; set; } = TimeSpan.FromMinutes(5);
    
    /// <summary>
    /// Enable mod validation (default: true)
    /// </summary>
    public bool EnableModValidation { get; set; } = true;
    
    /// <summary>
    /// Maximum number of concurrent mod hash calculations (default: 3)
    /// </summary>
    public int MaxConcurrentHashCalculations { get; set; } = 3;
}
