/*
 * The server's mods could not be validated before launch.
 */
using System;

namespace PelleZa.Services.Launcher;

public class ModValidationException : LauncherException
{
    public ModValidationException(string message) : base(message) { }
    public ModValidationException(string message, Exception innerException) : base(message, innerException) { }
}
