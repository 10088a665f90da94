/*
 * The mod links in the game folder could not be created.
 */
using System;

namespace PelleZa.Services.Launcher;

public class JunctionCreationException : LauncherException
{
    public JunctionCreationException(string message) : base(message) { }
    public JunctionCreationException(string message, Exception innerException) : base(message, innerException) { }
}
