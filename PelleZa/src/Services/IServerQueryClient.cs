/*
 * The A2S queries DayZQueryService makes of one server: info, rules and disposal. The real client
 * is wrapped by SteamQueryClientAdapter; tests can hand in their own through the client factory.
 */
using System;
using System.Threading.Tasks;
using SteamServerQuery.Models;

namespace PelleZa.Services;

internal interface IServerQueryClient : IDisposable
{
    Task<DayZServerInfo?> GetDayZServerInfoAsync();

    Task<ServerRules?> GetServerRulesAsync(ulong steamId, bool isDayZ);
}
