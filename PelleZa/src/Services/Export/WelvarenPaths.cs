/*
 * Derives every data location from one root directory, either passed in or the default under local
 * application data. The other paths are recomputed from Root on each access, and nothing here
 * creates directories.
 */
using System.IO;

namespace PelleZa.Services.Export;

/// <summary>
/// The on-disk layout of the PelleZa's data directory, in one place.
/// </summary>
/// <remarks>
/// This type makes the structure explicit so the environment export and the
/// import merger agree on what an "environment" is.
/// </remarks>
public sealed class WelvarenPaths
{
    /// <summary>
    /// <paramref name="root"/> is the directory every data path below is derived from.
    /// </summary>
    public WelvarenPaths(string root)
    {
        // Only null is rejected; any other string, relative or empty, is used as given.
        Root = root ?? throw new ArgumentNullException(nameof(root));
    }

    /// <summary>
    /// Uses DefaultRoot.
    /// </summary>
    public WelvarenPaths()
        : this(DefaultRoot())
    {
    }

    /// <summary>
    /// The app data root (<c>%LOCALAPPDATA%\MineVo\PelleZa</c> by default).
    /// </summary>
    public string Root { get; }

    /// <summary>The SQLite database, at the root.</summary>
    public string DatabasePath => Path.Combine(Root, "welvaren.db");

    public string ProfilesDirectory => Path.Combine(Root, "Profiles");

    public string ThemesDirectory => Path.Combine(Root, "themes");

    public string TranslationsDirectory => Path.Combine(Root, "translations");

    public string BackupsDirectory => Path.Combine(Root, "backups");

    public string ChannelsFile => Path.Combine(Root, "channels.json");

    public string SecureDirectory => Path.Combine(Root, "secure");

    /// <summary>
    /// Resolved from the current user's local application data folder on every call.
    /// </summary>
    public static string DefaultRoot() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "MineVo",
        "PelleZa");
}
