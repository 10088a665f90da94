using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
namespace PelleZa.Services.Dlc
{
    /// <summary>
    /// Determines, from a server's required DLC flags, which DLC are required and
    /// whether this account owns and has each installed.
    /// </summary>
    public interface IDlcOwnershipService
    {
        /// <summary>
        /// Resolve the required DLC for the given flags, with their ownership state.
        /// </summary>
        Task<IReadOnlyList<RequiredDlc>> GetRequiredDlcAsync(
            int requiredDlcFlags,
            CancellationToken cancellationToken = default);
    }

    /// <summary>
    /// Ownership and install state of a DLC for the signed-in account.
    /// </summary>
    public enum DlcOwnership
    {
        /// <summary>Not established — for example when Steam is unavailable.</summary>
        Unknown,
        /// <summary>The account does not own the DLC.</summary>
        NotOwned,
        /// <summary>The account owns the DLC but it is not installed.</summary>
        OwnedNotInstalled,
        /// <summary>The DLC is owned and installed.</summary>
        Installed,
    }
}
