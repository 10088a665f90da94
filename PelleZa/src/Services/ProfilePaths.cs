/*
 * Builds fixed profile paths inside the app's data folder. App.AppDataPath is used when set;
 * otherwise a fixed folder under local application data is used. Each account ID gets its own
 * Default profile folder under Profiles.
 */
using System.IO;

namespace PelleZa.Services;

/// <summary>
/// Caminhos fixos para perfis do DayZ dentro do AppData do PelleZa.
/// </summary>
public static class ProfilePaths
{
    /// <summary>
    /// Raiz do AppData do app.
    /// </summary>
    public static string AppDataRoot
    {
        get
        {
            if (!string.IsNullOrWhiteSpace(App.AppDataPath))
            {
                return App.AppDataPath;
            }

            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "MineVo",
                "PelleZa");
        }
    }

    public static string ProfilesRoot => Path.Combine(AppDataRoot, "Profiles");

    public static string GetDefaultProfileRelative(ulong steamId)
    {
        // ID zero yields plain "Default", so its full path sits directly under ProfilesRoot.
        if (steamId == 0)
        {
            return "Default";
        }

        return Path.Combine(steamId.ToString(), "Default");
    }

    public static string GetDefaultProfileFull(ulong steamId)
    {
        return Path.Combine(ProfilesRoot, GetDefaultProfileRelative(steamId));
    }
}
