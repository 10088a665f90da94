/*
 * Outcome of a version comparison, with explicit values 0 to 3 from Compatible to Unknown.
 */
namespace PelleZa.Services
{
    public enum VersionComparison
    {
        Compatible = 0,
        TooOld = 1,
        TooNew = 2,
        Unknown = 3,
    }
}
