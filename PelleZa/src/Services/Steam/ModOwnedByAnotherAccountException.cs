/*
 * Raised by an uninstall when the mod's files belong to another Steam account's subscription, so
 * they are left in place.
 */
using System;

namespace PelleZa.Services.Steam;

public class ModOwnedByAnotherAccountException : Exception
{
    public ModOwnedByAnotherAccountException(string message) : base(message) { }
}
