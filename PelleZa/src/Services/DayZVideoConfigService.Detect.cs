/*
 * Tells DayZ's own DayZ.cfg apart from other files of that name under a profile's Users folder:
 * DayZ always writes the fullscreen resolution keys this service reads.
 */
using System;
using System.IO;

namespace PelleZa.Services;

public sealed partial class DayZVideoConfigService
{
    private static bool LooksLikeDayZWroteIt(string path)
    {
        try
        {
            var text = File.ReadAllText(path);
            return ReadInt(text, "Resolution_W") is not null
                && ReadInt(text, "Resolution_H") is not null;
        }
        catch (Exception)
        {
            return false;
        }
    }
}
