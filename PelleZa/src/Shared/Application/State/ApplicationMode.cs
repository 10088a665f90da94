/*
 * Application modes with explicit values 0 to 3, Normal first.
 */
namespace PelleZa.Shared.Application.State
{
    public enum ApplicationMode
    {
        Normal = 0,
        Maintenance = 1,
        Offline = 2,
        Debug = 3,
    }
}
