/*
 * A mod the server needs is not installed.
 */
using System;

namespace PelleZa.Services.Launcher;

public class ModNotInstalledException : LauncherException
{
    public ModNotInstalledException(string message) : base(message) { }
    public ModNotInstalledException(string message, Exception innerException) : base(message, innerException) { }
}
