/*
 * Carries an installed mod's workshop id and the name shown for it.
 */
namespace PelleZa.ViewModels;

public class InstalledModListItem
{
    public long WorkshopId { get; set; }
    public string DisplayName { get; set; } = string.Empty;
}
