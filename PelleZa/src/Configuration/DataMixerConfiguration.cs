using System;
using PelleZa.Mixers;

namespace PelleZa.Configuration;

/// <summary>
/// Configuration for the data mixer infrastructure with circuit breaker patterns and caching
/// </summary>
public class DataMixerConfiguration
{
    /// <summary>
    /// Circuit breaker configuration for A2S server queries
    /// </summary>
    public CircuitBreakerConfiguration A2SCircuitBreakerConfig { get; set; } = new()
    {
        FailureThreshold = 5,
        ResetTimeout = TimeSpan.FromMinutes(1)
    };
    
    /// <summary>
    /// Circuit breaker configuration for Steam API queries
    /// </summary>
    public CircuitBreakerConfiguration SteamCircuitBreakerConfig { get; set; } = new()
    {
        FailureThreshold = 3,
        ResetTimeout = TimeSpan.FromMinutes(2)
    };
    
    /// <summary>
    /// Maximum cache size for A2S servers (default: 1000)
    /// </summary>
    public int MaxA2SCacheSize { get; set; } = 1000;
    
    /// <summary>
    /// Maximum cache size for Steam workshop items (default: 5000)
    /// </summary>
    public int MaxSteamCacheSize { get; set; } = 5000;
    
    /// <summary>
    /// Maximum cache size for DayZ mods (default: 1000)
    /// </summary>
    public int MaxDayZCacheSize { get; set; } = 1000;
    
    /// <summary>
    /// Cache cleanup interval (default: 5 minutes)
    /// </summary>
    public TimeSpan CacheCleanupInterval { get; set; } = TimeSpan.FromMinutes(5);
    
    /// <summary>
    /// Enable cache statistics collection (default: true)
    /// </summary>
    public bool EnableCacheStatistics { get; set; } = true;
}
