/*
 * Steam connection states; Unknown is the default value, so an unset status holds it.
 */
namespace PelleZa.Services;

public enum SteamStatus
{
    Unknown,
    Offline,
    Online,
}
