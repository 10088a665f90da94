using System;

namespace PelleZa.Configuration;

/// <summary>
/// Configuration for the universal database sink with concurrency control and monitoring
/// </summary>
public class DatabaseSinkConfiguration
{
    /// <summary>
    /// Maximum number of concurrent database persist operations (default: 5)
    /// </summary>
    public int MaxConcurrentPersistOperations { get; set; } = 5;
    
    /// <summary>
    /// Maximum number of concurrent database query operations (default: 10)
    /// </summary>
    public int MaxConcurrentQueryOperations { get; set; } = 10;
    
    /// <summary>
    /// Data retention period in days for automatic cleanup (default: 14)
    /// </summary>
    public int DataRetentionDays { get; set; } = 14;
    
    /// <summary>
    /// Enable automatic cleanup of old observability data (default: true)
    /// </summary>
    public bool EnableAutomaticCleanup { get; set; } = true;
    
    /// <summary>
    /// Cleanup interval for automatic data retention management (default: 24 hours)
    /// </summary>
    public TimeSpan CleanupInterval { get; set; } = TimeSpan.FromHours(24);
    
    /// <summary>
    /// Enable detailed operation statistics collection (default: true)
    /// </summary>
    public bool EnableStatistics { get; set; } = true;
    
    /// <summary>
    /// Enable database health monitoring (default: true)
    /// </summary>
    public bool EnableHealthMonitoring { get; set; } = true;
    
    /// <summary>
    /// Database connection timeout (default: 30 seconds)
    /// </summary>
    public TimeSpan ConnectionTimeout { get; set; } = TimeSpan.FromSeconds(30);
    
    /// <summary>
    /// Command execution timeout (default: 5 minutes)
    /// </summary>
    public TimeSpan CommandTimeout { get; set; } = TimeSpan.FromMinutes(5);
    
    /// <summary>
    /// Enable detailed performance monitoring (default: true)
    /// </summary>
    public bool EnablePerformanceMonitoring { get; set; } = true;
    
    /// <summary>
    /// Enable query logging (default: false)
    /// </summary>
    public bool EnableQueryLogging { get; set; } = false;
}
