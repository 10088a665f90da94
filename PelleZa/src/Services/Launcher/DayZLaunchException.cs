/*
 * The DayZ process could not be started; the Win32Exception form carries the OS error of the start.
 */
using System;
using System.ComponentModel;

namespace PelleZa.Services.Launcher;

public class DayZLaunchException : LauncherException
{
    public DayZLaunchException(string message) : base(message) { }
    public DayZLaunchException(string message, Exception innerException) : base(message, innerException) { }
    public DayZLaunchException(string message, Win32Exception innerException) : base(message, innerException) { }
}
