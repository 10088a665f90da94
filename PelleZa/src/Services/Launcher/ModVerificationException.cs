/*
 * Another LauncherException subtype; both constructors hand the message and any inner exception to
 * the base.
 */
using System;
namespace PelleZa.Services.Launcher;

public class ModVerificationException : LauncherException
{
    public ModVerificationException(string message) : base(message) { }
    public ModVerificationException(string message, Exception innerException) : base(message, innerException) { }
}
