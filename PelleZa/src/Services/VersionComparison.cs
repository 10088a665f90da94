/*
 * Classifies a version as inside, below or above a supported range, or Unknown.
 */
namespace PelleZa.Services
{
    /// <summary>
    /// Result of comparing a version against the supported range
    /// </summary>
    public enum VersionComparison
    {
        Compatible,
        TooOld,
        TooNew,
        Unknown
    }
}
