/*
 * Forwards server-info queries, rules queries and disposal unchanged to the wrapped
 * SteamServerQueryClient, so callers depend only on IServerQueryClient.
 */
using SteamServerQuery;
using SteamServerQuery.Models;

namespace PelleZa.Services;

internal sealed class SteamQueryClientAdapter : IServerQueryClient
{
    private readonly SteamServerQueryClient _inner;

    public SteamQueryClientAdapter(SteamServerQueryClient inner) => _inner = inner;

    public Task<DayZServerInfo?> GetDayZServerInfoAsync()
        => _inner.GetDayZServerInfoAsync();

    public Task<ServerRules?> GetServerRulesAsync(ulong steamId, bool isDayZ)
        => _inner.GetServerRulesAsync(steamId, isDayZ);

    /// <summary>
    /// Disposing the adapter also disposes the wrapped client, so the wrapped client must not be
    /// used after this.
    /// </summary>
    public void Dispose() => _inner.Dispose();
}
