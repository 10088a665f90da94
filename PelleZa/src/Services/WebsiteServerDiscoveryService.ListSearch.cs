/*
 * Runs a player's text search against the website's list discovery API and turns the reply into
 * list info objects. The trimmed query goes through the class's authenticated GET helper, and the
 * JSON body is read into ClientListsResponse and mapped entry by entry. Every failure path returns
 * a new empty list, so callers never receive null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using PelleZa.Helpers;

namespace PelleZa.Services
{
    public partial class WebsiteServerDiscoveryService
    {
        public async Task<List<DiscoverServerListInfo>> SearchListsAsync(
            string query,
            ulong steamId,
            CancellationToken cancellationToken = default)
        {
            try
            {
                // A null query becomes empty, and "  rust pvp " becomes "rust pvp", which is then
                // escaped so spaces or ampersands cannot split the query string.
                var q = (query ?? string.Empty).Trim();
                var response = await GetAuthenticatedAsync(
                    $"/api/v2/discovery/lists/client/search?q={Uri.EscapeDataString(q)}",
                    steamId,
                    allowPrompt: false,
                    cancellationToken: cancellationToken).ConfigureAwait(false);

                // A non-success status returns empty without logging, so callers cannot tell a
                // failed request from zero matches.
                if (!response.IsSuccessStatusCode)
                {
                    return new List<DiscoverServerListInfo>();
                }

                var json = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
                var payload = JsonSerializer.Deserialize<ClientListsResponse>(json, new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true,
                    PreferredObjectCreationHandling = JsonObjectCreationHandling.Populate
                });

                // Missing ids are mapped to empty strings before the filter drops them: three
                // entries, one with null list_id, give two results.
                var lists = payload?.lists?
                    .Select(l => new DiscoverServerListInfo
                    {
                        ListId = l.list_id ?? string.Empty,
                        ListName = l.list_name ?? string.Empty,
                        AdminAlias = l.admin_alias,
                        CreatedBySteamId = l.created_by_steam_id ?? string.Empty,
                        IsOwner = l.is_owner,
                        IsSubscribed = l.is_subscribed,
                        CreatedAt = l.created_at,
                        UpdatedAt = l.updated_at
                    })
                    .Where(x => !string.IsNullOrWhiteSpace(x.ListId))
                    .ToList();

                // A null payload or absent lists array leaves lists null here.
                return lists ?? new List<DiscoverServerListInfo>();
            }
            catch (Exception ex)
            {
                // Cancellation is also caught here, so a cancelled search returns empty rather
                // than throwing.
                _logger.LogWarning(ex, "Failed to search lists");
                return new List<DiscoverServerListInfo>();
            }
        }
    }
}
