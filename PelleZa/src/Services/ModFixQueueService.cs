/*
 * The queue of mod fixes (downloads and updates for a server's mods) that closing the window must
 * wait for or abandon: how many are queued and how many are running.
 */
using System.Collections.Concurrent;

namespace PelleZa.Services;

public class ModFixQueueService
{
    private readonly ConcurrentQueue<long> _queued = new();
    private readonly ConcurrentDictionary<long, byte> _active = new();

    public bool HasActiveOperations() => !_queued.IsEmpty || !_active.IsEmpty;

    public int GetQueueCount() => _queued.Count;

    public int GetActiveCount() => _active.Count;
}
