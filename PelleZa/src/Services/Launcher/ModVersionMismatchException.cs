/*
 * An installed mod differs from the version the server needs and cannot be matched.
 */
using System;

namespace PelleZa.Services.Launcher;

public class ModVersionMismatchException : LauncherException
{
    public ModVersionMismatchException(string message) : base(message) { }
    public ModVersionMismatchException(string message, Exception innerException) : base(message, innerException) { }
}
