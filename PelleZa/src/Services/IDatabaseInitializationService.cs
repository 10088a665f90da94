/*
 * The start-up database job as App and MainViewModelNew see it.
 */
using System.Threading;
using System.Threading.Tasks;

namespace PelleZa.Services;

public interface IDatabaseInitializationService
{
    bool IsInitialized { get; }

    /// <summary>True when this start added InstalledMods.FastHash, so existing mods need one computed.</summary>
    bool FastHashMigrationApplied { get; }

    Task<bool> InitializeAsync(CancellationToken cancellationToken = default);
}
