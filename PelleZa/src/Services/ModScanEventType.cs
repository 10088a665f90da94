/*
 * What a mod scan event reports: a full scan's result, or a change the workshop folder watcher saw.
 */
namespace PelleZa.Services;

public enum ModScanEventType
{
    Scanned,
    Created,
    Changed,
    Deleted,
    Renamed,
    Unknown,
}
