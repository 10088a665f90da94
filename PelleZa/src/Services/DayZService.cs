/*
 * Holds an injected logger and writes one initialization message when constructed; it has no other
 * behavior.
 */
using Microsoft.Extensions.Logging;
using PelleZa.Models;

namespace PelleZa.Services;

/// <summary>
/// DayZ-related operations (stub for now)
/// </summary>
public class DayZService
{
    private readonly ILogger<DayZService> _logger;

    public DayZService(ILogger<DayZService> logger)
    {
        _logger = logger;
        _logger.LogInformation("DayZService initialized (stub).");
    }
}
