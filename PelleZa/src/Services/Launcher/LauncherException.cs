/*
 * Base of the launch failures the main window reports to the user by message.
 */
using System;

namespace PelleZa.Services.Launcher;

public class LauncherException : Exception
{
    public LauncherException(string message) : base(message) { }
    public LauncherException(string message, Exception innerException) : base(message, innerException) { }
}
