/*
 * Workshop mod links of the game folder. Registered for the workshop module; the links
 * themselves are made by Launcher.ModJunctionManager through JunctionUtils.
 */
namespace PelleZa.Services;

public class WorkshopJunctionManager
{
}
