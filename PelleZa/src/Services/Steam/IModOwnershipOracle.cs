/*
 * One asynchronous, cancellable lookup that returns a ModOwnership value for a single Workshop id.
 */
using System.Threading;
using System.Threading.Tasks;
using PelleZa.DataContracts;

namespace PelleZa.Services.Steam;

/// <summary>
/// Per-account ownership probe: does the currently signed-in account own this
/// workshop item?
/// </summary>
public interface IModOwnershipOracle
{
    Task<ModOwnership> LookUpAsync(ulong workshopId, CancellationToken cancellationToken = default);
}
