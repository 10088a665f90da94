/*
 * No DayZ installation (or its executable) could be found.
 */
using System;

namespace PelleZa.Services.Launcher;

public class DayZNotFoundException : LauncherException
{
    public DayZNotFoundException(string message) : base(message) { }
    public DayZNotFoundException(string message, Exception innerException) : base(message, innerException) { }
}
