using System;

namespace PelleZa.Configuration;

/// <summary>
/// Configuration for the universal event bus with performance tuning
/// </summary>
public class EventBusConfiguration
{
    /// <summary>
    /// Maximum concurrent event publishes (default: 10)
    /// </summary>
    public int MaxConcurrentPublishes { get; set; } = 10;
    
    /// <summary>
    /// Subscription timeout for inactive subscriptions (default: 24 hours)
    /// </summary>
    public TimeSpan SubscriptionTimeout { get; set; } = TimeSpan.FromHours(24);
    
    /// <summary>
    /// Cleanup interval for expired subscriptions (default: 5 minutes)
    /// </summary>
    public TimeSpan CleanupInterval { get; set; } = TimeSpan.FromMinutes(5);
    
    /// <summary>
    /// Enable detailed event bus statistics (default: true)
    /// </summary>
    public bool EnableStatistics { get; set; } = true;
    
    /// <summary>
    /// Enable event bus health monitoring (default: true)
    /// </summary>
    public bool EnableHealthMonitoring { get; set; } = true;
    
    /// <summary>
    /// Enable detailed performance monitoring (default: true)
    /// </summary>
    public bool EnablePerformanceMonitoring { get; set; } = true;
    
    /// <summary>
    /// Maximum number of subscriptions per event type (default: 100)
    /// </summary>
    public int MaxSubscriptionsPerEventType { get; set; } = 100;
    
    /// <summary>
    /// Enable automatic cleanup of expired subscriptions (default: true)
    /// </summary>
    public bool EnableSubscriptionCleanup { get; set; } = true;
    
    /// <summary>
    /// Event processing timeout (default: 30 seconds)
    /// </summary>
    public TimeSpan EventProcessingTimeout { get; set; } = TimeSpan.FromSeconds(30);
}
