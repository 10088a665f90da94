/*
 * User folders the file dialogs open in when no folder has been remembered yet.
 */
using System.IO;

namespace PelleZa.Shared.Platform;

public static class KnownFolders
{
    /// <summary>
    /// The Downloads folder in the user's profile.
    /// </summary>
    public static string Downloads =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
}
