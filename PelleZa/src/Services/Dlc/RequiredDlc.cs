namespace PelleZa.Services.Dlc;

/// <summary>
/// One DLC a server requires, resolved from its launch specification and
/// annotated with this player's own ownership of it.
/// </summary>
/// <param name="NameKey">Localisation key for the DLC's name.</param>
/// <param name="SteamAppId">The DLC's Steam App ID, or <c>null</c> when it is not known.</param>
/// <param name="Ownership">This player's ownership of the DLC.</param>
public sealed record RequiredDlc(string NameKey, uint? SteamAppId, DlcOwnership Ownership);
