/*
 * A LauncherException subtype whose constructors pass the message and optional inner exception to
 * the base.
 */
using System;
namespace PelleZa.Services.Launcher;

public class ModHashMismatchException : LauncherException
{
    public ModHashMismatchException(string message) : base(message) { }
    public ModHashMismatchException(string message, Exception innerException) : base(message, innerException) { }
}
