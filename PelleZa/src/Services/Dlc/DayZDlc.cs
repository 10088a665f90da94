/*
 * Turns a server's launch-specification DLC mask into display text. Bits lists the set bit
 * positions, ForBit looks each one up in the catalogue, DisplayNames converts them to localised
 * names with all unknown bits collapsed into one entry, and Badge joins those names into one
 * formatted string.
 */
namespace PelleZa.Services.Dlc;

/// <summary>
/// One known DayZ DLC: a bit in the 16-bit launch-specification mask, the Steam
/// application that provides it, and the localisation key for its name.
/// </summary>
/// <param name="Bit">Which bit of the launch-spec mask the DLC owns (0–15).</param>
/// <param name="SteamAppId">Steam App ID of the DLC itself.</param>
/// <param name="NameKey">Localisation key for the pill label.</param>
/// <remarks>
/// Adding a DLC is one row in <see cref="DayZDlcCatalogue"/>; bits without a row
/// are rendered as an unknown DLC rather than hidden.
/// </remarks>
public sealed record DayZDlc(int Bit, uint SteamAppId, string NameKey);

/// <summary>
/// The mapping of launch-specification DLC bits to their Steam applications and
/// names.
/// </summary>
public static class DayZDlcCatalogue
{
    /// <summary>
    /// The catalogue currently assigns a name only to bit 2.
    /// </summary>
    private static readonly DayZDlc[] Known =
    [
        new DayZDlc(2, 3816030, "Dlc_Name_Badlands"),
    ];

    /// <summary>
    /// The catalogue entry for a bit, or <c>null</c> when this client has no name
    /// for it. Callers must handle the unknown case rather than assume a match.
    /// </summary>
    public static DayZDlc? ForBit(int bit) => Known.FirstOrDefault(d => d.Bit == bit);

    /// <summary>
    /// Every bit set in <paramref name="flags"/>, known or not.
    /// </summary>
    public static IReadOnlyList<int> Bits(int flags)
    {
        var bits = new List<int>();
        // Only bits 0 to 15 are inspected; higher bits are ignored. For example, flags 5 (binary
        // 101) gives [0, 2].
        for (var bit = 0; bit < 16; bit++)
        {
            if ((flags & (1 << bit)) != 0)
            {
                bits.Add(bit);
            }
        }

        return bits;
    }

    /// <summary>Localisation key used for a bit the catalogue has no name for.</summary>
    public const string UnknownNameKey = "Dlc_Name_Unknown";

    /// <summary>
    /// Display names for each set bit, in bit order. Unknown bits share
    /// <see cref="UnknownNameKey"/> and so appear once.
    /// </summary>
    public static IReadOnlyList<string> DisplayNames(int flags, Func<string, string> localise)
    {
        // Flags 7 sets bits 0, 1 and 2, giving keys Unknown, Unknown and Badlands; Distinct keeps
        // the first occurrence of each, leaving Unknown then Badlands, which are then localised.
        var entries = Bits(flags)
            .Select(bit => ForBit(bit)?.NameKey ?? UnknownNameKey)
            .Distinct()
            .Select(localise);

        return entries.ToList();
    }

    /// <summary>
    /// The single composite string that goes into a row's badge - ONE badge, never
    /// a badge per DLC.
    /// </summary>
    /// <remarks>
    /// Returns an empty string when nothing is set, so the caller shows no badge at
    /// all rather than a "DLC ()" stub.
    /// </remarks>
    public static string Badge(int flags, Func<string, string> localise)
    {
        // Zero means no bits at all; any non-zero value, including a negative one, goes on to
        // build a badge.
        if (flags == 0)
        {
            return string.Empty;
        }

        var names = DisplayNames(flags, localise);
        // The localised format string receives the joined names as its {0} argument, for example
        // "Dlc_Name_Unknown, Dlc_Name_Badlands" after localisation.
        return string.Format(localise("ServerList_Dlc_Badge_Format"), string.Join(", ", names));
    }

    /// <summary>
    /// Localises via <see cref="Services.Localization.LocalizationResourceManager"/>, but
    /// falls back to the key itself if one has not been added yet - so a missing
    /// string degrades to a readable key rather than throwing mid-render.
    /// </summary>
    public static string LocaliseOrKey(string key)
    {
        try
        {
            // Only InvalidOperationException falls back to the key; any other exception reaches
            // the caller.
            return Services.Localization.LocalizationResourceManager.Instance[key];
        }
        catch (InvalidOperationException)
        {
            return key;
        }
    }
}
