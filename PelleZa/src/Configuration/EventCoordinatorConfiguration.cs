using System;

namespace PelleZa.Configuration;

/// <summary>
/// Configuration for the event data coordinator with automatic storage decisions and resource management
/// </summary>
public class EventCoordinatorConfiguration
{
    /// <summary>
    /// Maximum concurrent coordination operations (default: 5)
    /// </summary>
    public int MaxConcurrentOperations { get; set; } = 5;
    
    /// <summary>
    /// Auto-cleanup threshold in bytes (default: 100MB)
    /// </summary>
    public long MaxDatabaseSize { get; set; } = 100 * 1024 * 1024;
    
    /// <summary>
    /// Memory cache size limit (default: 10000)
    /// </summary>
    public int MaxCacheSize { get; set; } = 10000;
    
    /// <summary>
    /// Enable automatic cleanup (default: true)
    /// </summary>
    public bool EnableAutomaticCleanup { get; set; } = true;
    
    /// <summary>
    /// Enable detailed coordination logging (default: true)
    /// </summary>
    public bool EnableCoordinationLogging { get; set; } = true;
    
    /// <summary>
    /// Enable performance monitoring for coordination decisions (default: true)
    /// </summary>
    public bool EnablePerformanceMonitoring { get; set; } = true;
    
    /// <summary>
    /// Coordination operation timeout (default: 30 seconds)
    /// </summary>
    public TimeSpan CoordinationTimeout { get; set; } = TimeSpan.FromSeconds(30);
    
    /// <summary>
    /// Enable automatic error recovery (default: true)
    /// </summary>
    public bool EnableErrorRecovery { get; set; } = true;
    
    /// <summary>
    /// Enable warning event handling in unified coordination (default: true)
    /// </summary>
    public bool EnableWarningHandling { get; set; } = true;
}
