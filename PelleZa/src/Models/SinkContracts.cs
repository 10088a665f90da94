/*
 * What the UI and database sinks hand out: a server row (its endpoint and latest query result),
 * a mod row (a server's mod), the UI sink's counters, the database's size, and the arguments of
 * the sinks' events. A null ServerQueryFilter means every server.
 */
using System;
using System.Collections.Generic;
using PelleZa.DataContracts;

namespace PelleZa.Models;

public class ServerDisplayItem
{
    public ServerDisplayItem(ServerData serverData)
    {
        Endpoint = serverData.Endpoint;
        UpdateFromServerData(serverData);
    }

    public ServerEndpoint Endpoint { get; }
    public ServerData ServerData { get; private set; } = null!;
    public DateTime LastUpdated { get; private set; }

    /// <summary>
    /// Takes the newer query result and its time.
    /// </summary>
    public void UpdateFromServerData(ServerData serverData)
    {
        ServerData = serverData;
        LastUpdated = serverData.LastUpdated;
    }
}

public class ModDisplayItem(ServerEndpoint serverEndpoint, ServerMod mod)
{
    public ServerEndpoint ServerEndpoint { get; } = serverEndpoint;
    public ServerMod Mod { get; } = mod;
}

public class UIStatistics
{
    public int TotalServers { get; set; }
    public int TotalMods { get; set; }
    public int TotalUpdates { get; set; }
    public int FailedUpdates { get; set; }
    public DateTime LastUpdate { get; set; }
    /// <summary>
    /// Percent of updates that succeeded (100 before the first).
    /// </summary>
    public double UpdateSuccessRate { get; set; }
    /// <summary>
    /// Milliseconds the last update pass took.
    /// </summary>
    public long AverageUpdateTime { get; set; }
    public bool IsUpdating { get; set; }
}

public class DatabaseStatistics
{
    /// <summary>
    /// Size of the database file in bytes.
    /// </summary>
    public long DatabaseSize { get; set; }
}

public class ServerQueryFilter
{
}

public class ServerDataUpdatedEventArgs(ServerData serverData) : EventArgs
{
    public ServerData ServerData { get; } = serverData;
}

public class ModDataUpdatedEventArgs : EventArgs
{
}

public class UIStatisticsUpdatedEventArgs(UIStatistics statistics) : EventArgs
{
    public UIStatistics Statistics { get; } = statistics;
}

public class ServerDataPersistedEventArgs(ServerData serverData) : EventArgs
{
    public ServerData ServerData { get; } = serverData;
}

public class ServerDataQueriedEventArgs(IReadOnlyList<ServerData> results) : EventArgs
{
    public IReadOnlyList<ServerData> Results { get; } = results;
}

public class DatabaseStatisticsUpdatedEventArgs(DatabaseStatistics statistics) : EventArgs
{
    public DatabaseStatistics Statistics { get; } = statistics;
}
