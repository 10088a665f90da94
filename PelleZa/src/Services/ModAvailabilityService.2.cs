/*
 * Declares a per-server mod availability check whose result is either a ModAvailabilityResult or a
 * ModError, plus the statuses a mod can be given.
 */
using PelleZa.Core;

namespace PelleZa.Services;

using PelleZa.Data.Entities;
using PelleZa.Shared.Application.Errors;
using PelleZa.Shared.Application.Results;
using PelleZa.Services.Logging;

public interface IModAvailabilityService
{
    Task<Result<ModAvailabilityResult, ModError>> CheckModAvailabilityAsync(Server server, CancellationToken cancellationToken = default);
}

public enum ModAvailabilityStatus
{
    Available,
    NeedsDownload,
    NeedsUpdate,
    AvailableFromBackup,
    NotAvailable
}
