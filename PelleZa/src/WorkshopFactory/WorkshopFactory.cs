/*
 * Checks that a mod has a positive id, a non-empty name and a non-zero hash, and offers a lookup
 * that yields null for every id. Both methods do their work synchronously and hand back completed
 * tasks. Each catches any exception, writes it through a predefined LoggerMessage delegate with
 * the workshop id as the structured value, and returns its failure result rather than throwing.
 */
using System;
using System.Threading.Tasks;
using PelleZa.Logging;
using PelleZa.Models;

namespace PelleZa.WorkshopFactory;

/// <summary>
/// Factory for workshop-related operations
/// </summary>
public class WorkshopFactory
{
    /// <summary>
    /// Passed to the static log delegates as their ILogger argument.
    /// </summary>
    private readonly AsyncLogger _logger;

    // Log delegates - CA1848
    private static readonly Action<Microsoft.Extensions.Logging.ILogger, long, Exception?> ValidateModError =
        Microsoft.Extensions.Logging.LoggerMessage.Define<long>(
            Microsoft.Extensions.Logging.LogLevel.Error,
            new Microsoft.Extensions.Logging.EventId(1001),
            "Error validating mod {WorkshopId}");

    /// <summary>
    /// Event id 1002 keeps lookup failures apart from validation failures, which use 1001.
    /// </summary>
    private static readonly Action<Microsoft.Extensions.Logging.ILogger, long, Exception?> GetModInfoError =
        Microsoft.Extensions.Logging.LoggerMessage.Define<long>(
            Microsoft.Extensions.Logging.LogLevel.Error,
            new Microsoft.Extensions.Logging.EventId(1002),
            "Error getting mod info for {WorkshopId}");

    /// <summary>
    /// WorkshopFactory constructor
    /// </summary>
    /// <param name="logger">Logger for operations</param>
    public WorkshopFactory(AsyncLogger logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Validate if a mod is valid according to workshop criteria.
    /// </summary>
    /// <param name="mod">Mod to validate</param>
    /// <returns>True if valid, false otherwise</returns>
    public Task<bool> ValidateModAsync(IMod mod)
    {
        // Checks run in order id, name, hash and the first failure decides, so an id of 0 returns
        // false without reading Name.
        try
        {
            // Basic validation - check if mod has required fields
            if (mod.WorkshopId <= 0)
            {
                return Task.FromResult(false);
            }

            // An empty name fails just as a null one does, while a whitespace-only name passes.
            if (string.IsNullOrEmpty(mod.Name))
            {
                return Task.FromResult(false);
            }

            // Only an exact zero hash fails; no other hash value is rejected.
            if (mod.ModHash == 0)
            {
                return Task.FromResult(false);
            }

            return Task.FromResult(true);
        }
        catch (Exception ex)
        {
            // Log error using delegate - CA1848
            ValidateModError(_logger, mod.WorkshopId, ex);
            // Returning false instead of rethrowing makes a mod that throws look the same as an
            // invalid one.
            return Task.FromResult(false);
        }
    }

    /// <summary>
    /// Get mod information from workshop.
    /// </summary>
    /// <param name="workshopId">Workshop mod ID</param>
    /// <returns>Always null; no workshop lookup is performed</returns>
    public Task<IMod?> GetModInfoAsync(long workshopId)
    {
        try
        {
            // No lookup happens, so callers must handle null for every id.
            return Task.FromResult<IMod?>(null);
        }
        catch (Exception ex)
        {
            // Log error using delegate - CA1848
            GetModInfoError(_logger, workshopId, ex);
            return Task.FromResult<IMod?>(null);
        }
    }
}
