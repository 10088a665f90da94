/*
 * Holds plain data classes that describe a mod, keyed by workshop ID, and a typed operation on it.
 */
using System;
namespace PelleZa.Services.Contracts;

public class ModUpdateRequest
{
    public long WorkshopId { get; set; }
    public string SteamName { get; set; } = string.Empty;
    public string InstallationPath { get; set; } = string.Empty;
}

/// <summary>
/// Pairs an operation kind with the same mod fields that ModUpdateRequest carries.
/// </summary>
public class ModOperation
{
    public ModOperationType Type { get; set; }
    public long WorkshopId { get; set; }
    public string SteamName { get; set; } = string.Empty;
    public string InstallationPath { get; set; } = string.Empty;
}
