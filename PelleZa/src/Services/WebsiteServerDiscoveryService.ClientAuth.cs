/*
 * Keeps the local copy of the website's server list and each server's mods in step with the
 * website, and makes requests to the website on behalf of the signed-in Steam user. Mod lists are
 * built from export items by ToModRows, written by ReplaceDiscoveredServerModsAsync and read back
 * in load order. Whether a full resync is due is decided from a data version and a timestamp in
 * settings, which RecordFullSyncAsync writes after a full reconcile. Authenticated calls need a
 * Steam ID and client secret. They also carry a client auth token that is obtained through a
 * browser sign-in, stored per Steam ID, attached as headers, and cleared and re-requested when the
 * website answers 401. Services come from the service provider when needed, and most helpers turn
 * failures into null or empty results instead of throwing.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using PelleZa.Data;
using PelleZa.Data.Entities;
using PelleZa.Services.Contracts;
using PelleZa.Shared.Application.Security;

namespace PelleZa.Services;

public partial class WebsiteServerDiscoveryService
{
    /// <summary>
    /// Gets the mod list stored for a specific discovered server from the local database.
    /// This reads from the synced discovered_server_mods table, which contains all mods the server uses.
    /// </summary>
    /// <param name="discoveredServerId">The ID of the discovered server (from discovered_servers table)</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>List of mods with WorkshopId and Name, or empty list if not found</returns>
    public async Task<List<Models.ServerMod>> GetDiscoveredServerModsAsync(int discoveredServerId, CancellationToken cancellationToken = default)
    {
        // Any exception, cancellation included, is logged and becomes an empty list, so callers
        // cannot tell a failed read from a server with no mods.
        try
        {
            // A fresh context is created from the factory for this one read and disposed when the
            // method returns.
            using var context = _contextFactory.CreateDbContext();
            
            // Rows are read untracked and sorted by LoadOrder, which ToModRows numbered in export
            // order, so mods come back in the order the website sent them. A WorkshopId that is
            // zero or negative maps to 0, for example -5 becomes 0 while 123 stays 123.
            var mods = await context.DiscoveredServerMods
                .AsNoTracking()
                .Where(m => m.DiscoveredServerId == discoveredServerId)
                .OrderBy(m => m.LoadOrder)
                .ToListAsync(cancellationToken)
                .ConfigureAwait(false);
            
            // Convert DiscoveredServerMod to ServerMod
            return mods.Select(m => new Models.ServerMod
            {
                WorkshopId = (ulong)(m.WorkshopId > 0 ? m.WorkshopId : 0),
                Name = m.Name
            }).ToList();
        }
        catch (Exception ex)
        {
            // The warning carries the server ID so a failed read can be traced back to its row.
            _logger.LogWarning(ex, "Failed to read stored mods for discovered server {Id}", discoveredServerId);
            return new List<Models.ServerMod>();
        }
    }

    /// <summary>
    /// Builds mod rows from export items, keeping their order. For example, [A(Id 10), null, B(Id
    /// 0, Name " "), C(Id 0, Name "Local")] gives A with LoadOrder 0 and C with LoadOrder 1.
    /// DiscoveredServerId is left unset here and is filled in by ReplaceDiscoveredServerModsAsync.
    /// </summary>
    private static List<DiscoveredServerMod> ToModRows(List<ModExportItem>? mods)
    {
        var rows = new List<DiscoveredServerMod>();
        // A null list yields no rows, and once written this leaves the server with no stored mods.
        if (mods == null)
        {
            return rows;
        }

        // The position only advances for rows that are kept, so the load orders run 0, 1, 2 with
        // no gaps.
        var position = 0;
        foreach (var mod in mods)
        {
            // An entry is kept if it has either a positive ID or a non-blank name; a kept entry
            // with a null name gets an empty name.
            if (mod == null || (mod.Id <= 0 && string.IsNullOrWhiteSpace(mod.Name)))
            {
                continue;
            }

            rows.Add(new DiscoveredServerMod
            {
                WorkshopId = mod.Id,
                Name = (mod.Name ?? string.Empty).Trim(),
                LoadOrder = position++
            });
        }

        return rows;
    }

    /// <summary>
    /// Finds the local row for a listed server.
    ///
    /// Matches on IP and port first, then on the website ID. When the server is already held
    /// under a different key, it is re-keyed onto the website ID in place rather than inserted
    /// again as a duplicate.
    /// </summary>
    private async Task<PelleZa.Data.Entities.DiscoveredServer?> FindLocalDiscoveredServerAsync(
        WelvarenDbContext context,
        int websiteId,
        string serverIp,
        int serverPort,
        CancellationToken cancellationToken)
    {
        // A match on address comes first; the website ID is tried only when no row holds this IP
        // and port.
        var byAddress = await context.DiscoveredServers
            .FirstOrDefaultAsync(s => s.ServerIp == serverIp && s.ServerPort == serverPort, cancellationToken)
            .ConfigureAwait(false);

        // Null here means neither the address nor the website ID matches a local row.
        if (byAddress == null)
        {
            return await context.DiscoveredServers
                .FirstOrDefaultAsync(s => s.Id == websiteId, cancellationToken)
                .ConfigureAwait(false);
        }

        // The row is already stored under the website ID, so no re-keying is needed.
        if (byAddress.Id == websiteId)
        {
            return byAddress;
        }

        _logger.LogInformation(
            "Discover server {Ip}:{Port} is website ID {NewId}, held locally as {OldId}; re-keying",
            serverIp, serverPort, websiteId, byAddress.Id);

        // The row is loaded again by the website ID instead of reusing byAddress, which was
        // tracked under its old ID. FirstAsync throws if no row exists under the new ID.
        await MigrateSavedServersToListingAsync(byAddress.Id, websiteId, context, cancellationToken).ConfigureAwait(false);
        return await context.DiscoveredServers
            .FirstAsync(s => s.Id == websiteId, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Replaces the stored mod lists for the given servers.
    /// </summary>
    private async Task ReplaceDiscoveredServerModsAsync(
        WelvarenDbContext context,
        Dictionary<int, List<DiscoveredServerMod>> modsByServerId,
        CancellationToken cancellationToken)
    {
        // An empty map deletes nothing, saves nothing and logs nothing.
        if (modsByServerId.Count == 0)
        {
            return;
        }

        try
        {
            var serverIds = modsByServerId.Keys.ToList();

            // The old rows are deleted in chunks of 400 server IDs to keep each IN list bounded.
            // For example, 950 servers give three deletes covering 0–399, 400–799 and 800–949.
            // Each ExecuteDeleteAsync runs at once in the database, outside SaveChangesAsync.
            for (var offset = 0; offset < serverIds.Count; offset += 400)
            {
                var chunk = serverIds.Skip(offset).Take(400).ToList();
                await context.DiscoveredServerMods
                    .Where(m => chunk.Contains(m.DiscoveredServerId))
                    .ExecuteDeleteAsync(cancellationToken)
                    .ConfigureAwait(false);
            }

            var rows = new List<DiscoveredServerMod>();
            // Every key has already been cleared, so a key whose list is null ends up with no mods
            // at all.
            foreach (var (serverId, mods) in modsByServerId)
            {
                if (mods == null)
                {
                    continue;
                }

                foreach (var mod in mods)
                {
                    // The foreign key is set on the caller's own row objects, which are added as
                    // they are.
                    mod.DiscoveredServerId = serverId;
                    rows.Add(mod);
                }
            }

            // All new rows for all servers are inserted in a single SaveChangesAsync.
            if (rows.Count > 0)
            {
                context.DiscoveredServerMods.AddRange(rows);
                await context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            }

            _logger.LogInformation(
                "Stored {ModCount} mods across {ServerCount} servers", rows.Count, modsByServerId.Count);
        }
        catch (Exception ex)
        {
            // Mod persistence is supplementary - the server list must not fail because of it.
            _logger.LogWarning(ex, "Failed to store discovered server mods");
        }
    }

    /// <summary>
    /// Gets discovered servers from the database (KEPT for compatibility, but prefer GetDiscoveredServersFromDatabaseAsync)
    /// </summary>
    [Obsolete("Use GetDiscoveredServersFromDatabaseAsync and SyncDiscoveredServersAsync instead")]
    public async Task<List<DiscoveredServer>> GetDiscoveredServersAsync(bool forceRefresh = false, CancellationToken cancellationToken = default)
    {
        // Sync first if force refresh is requested
        if (forceRefresh)
        {
            // Without forceRefresh no sync runs, and only the local database is read.
            await SyncDiscoveredServersAsync(true, null, cancellationToken);
        }

        // Get the merged list from the database (synced + user custom)
        var servers = await GetDiscoveredServersFromDatabaseAsync(cancellationToken);
        
        // Convert Entity back to Model for compatibility
        return servers.Select(s => new DiscoveredServer
        {
            ServerIp = s.ServerIp,
            ServerPort = s.ServerPort,
            FriendlyName = s.FriendlyName,
            AboutText = s.AboutText,
            WebsiteUrl = s.WebsiteUrl,
            DiscordInvite = s.DiscordInvite,
            ServerType = s.ServerType,
            HasAiEncounters = s.HasAiEncounters,
            Language = s.Language,
            ServerGroup = s.ServerGroup,
            IsVerified = s.IsVerified,
            AddedDate = s.AddedDate,
            UpdatedDate = s.UpdatedDate,
            VerifiedAt = s.VerifiedAt
        }).ToList();
    }

    /// <summary>
    /// Gets the authenticated user's Steam ID and client secret.
    /// Returns null if either is not available.
    /// </summary>
    private (ulong SteamId, string ClientSecret)? GetAuthenticatedCredentials(ulong? providedSteamId = null)
    {
        // Get Steam ID - use provided one or try to get from Steamworks service
        ulong steamId = providedSteamId ?? 0;
        
        // A provided nonzero ID wins. Null or 0 falls back to the current Steam user, but only
        // when the Steamworks service is registered and initialized.
        if (steamId == 0)
        {
            var steamworksService = _serviceProvider?.GetService<CustomSteamworksService>();
            if (steamworksService != null && steamworksService.IsInitialized)
            {
                steamId = steamworksService.GetCurrentUserSteamID64();
            }
        }

        // A Steam ID that is still 0 means Steam is unavailable, and no credentials are returned.
        if (steamId == 0)
        {
            _logger.LogDebug("Cannot get authenticated credentials: Steam ID not available (Steam may not be running or still initializing)");
            return null;
        }

        // Get client secret from SecureSecretProvider
        var secretProvider = _serviceProvider?.GetService<SecureSecretProvider>();
        // The secret provider is optional in the container; without it no authenticated call can
        // proceed.
        if (secretProvider == null)
        {
            _logger.LogWarning("Cannot get authenticated credentials: SecureSecretProvider not available");
            return null;
        }

        var clientSecret = secretProvider.GetClientSecret();
        // An empty secret is treated the same as no secret.
        if (string.IsNullOrEmpty(clientSecret))
        {
            _logger.LogWarning("Cannot get authenticated credentials: Client secret is empty");
            return null;
        }

        return (steamId, clientSecret);
    }

    /// <summary>
    /// Returns the install ID hash, or null when the provider is missing, the hash is blank or the
    /// provider throws; callers then simply leave the field out.
    /// </summary>
    private string? TryGetClientInstallIdHashHex()
    {
        try
        {
            var provider = _serviceProvider?.GetService<ClientInstallIdProvider>();
            var hash = provider?.GetInstallIdHashHex();
            return string.IsNullOrWhiteSpace(hash) ? null : hash;
        }
        catch
        {
            // Non-critical: the install id hash is optional.
            return null;
        }
    }

    /// <summary>
    /// Returns why a full sync should run this time, or null when the last one is recent enough.
    /// A null return leaves the incremental path in charge.
    /// </summary>
    private async Task<string?> GetFullSyncReasonAsync(CancellationToken cancellationToken)
    {
        try
        {
            var settings = GetSettingsService();
            // With no settings service, null is returned, so a full sync is never forced this way.
            if (settings == null)
            {
                // Without stored state there is no telling what the last full sync covered.
                return null;
            }

            // A missing or unparseable version is read as 0, which is below 3 and so forces a full
            // sync.
            if (!int.TryParse(
                    await settings.GetSettingAsync(DataVersionKey, "0").ConfigureAwait(false),
                    System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture,
                    out var version))
            {
                version = 0;
            }

            // For example, a stored "2" gives the reason "discovery data version 2 is older than
            // the 3 this build needs". The 3 must match the value RecordFullSyncAsync writes.
            if (version < 3)
            {
                // Rows filled by an older build cannot be repaired by an incremental refresh;
                // a full export repopulates them.
                return $"discovery data version {version} is older than the 3 this build needs";
            }

            var last = await settings.GetSettingAsync(LastFullSyncKey, string.Empty).ConfigureAwait(false);
            // A missing or unreadable timestamp forces a full sync. RoundtripKind reads back the
            // UTC kind written by the "O" format in RecordFullSyncAsync.
            if (string.IsNullOrEmpty(last)
                || !DateTime.TryParse(
                    last,
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.RoundtripKind,
                    out var lastUtc))
            {
                return "no full sync has been recorded";
            }

            // The cast truncates the age, so an age of 9.6 days at or past FullSyncInterval is
            // reported as "9 days ago"; anything younger returns null.
            var age = DateTime.UtcNow - lastUtc;
            return age >= FullSyncInterval
                ? $"the last full sync was {(int)age.TotalDays} days ago"
                : null;
        }
        catch
        {
            // Any failure returns null, which leaves the incremental path in charge.
            return null;
        }
    }

    /// <summary>
    /// Stores the data version the local server list was filled from, and when the reconcile ran.
    /// </summary>
    private async Task RecordFullSyncAsync()
    {
        try
        {
            var settings = GetSettingsService();
            if (settings == null)
            {
                return;
            }

            // The version is written before the timestamp; both keys are needed before
            // GetFullSyncReasonAsync stops asking for a full sync.
            await settings.SetSettingAsync(
                DataVersionKey,
                3.ToString(System.Globalization.CultureInfo.InvariantCulture),
                "Shape of the discovery payload the local server list was last filled from").ConfigureAwait(false);

            // The round-trip "O" format in UTC is what GetFullSyncReasonAsync parses, so the two
            // formats must stay in step.
            await settings.SetSettingAsync(
                LastFullSyncKey,
                DateTime.UtcNow.ToString("O", System.Globalization.CultureInfo.InvariantCulture),
                "When discovery last reconciled against a full export").ConfigureAwait(false);
        }
        catch
        {
            // Non-critical: the next sync just sees the old timestamp and reruns the export.
        }
    }

    /// <summary>
    /// Returns null when there is no provider or SettingsService is not registered, and every
    /// settings-based helper then quietly does nothing.
    /// </summary>
    private SettingsService? GetSettingsService()
    {
        var provider = _serviceProvider;
        return provider?.GetService<SettingsService>();
    }

    /// <summary>
    /// The key includes the Steam ID, so each Steam user on the machine has a separate stored
    /// token.
    /// </summary>
    private static string GetClientAuthSettingKey(ulong steamId)
    {
        return $"{ClientAuthSettingPrefix}:{steamId}";
    }

    /// <summary>
    /// A blank stored value, which ClearClientAuthTokenAsync leaves behind, counts as no token, and
    /// read failures also give null.
    /// </summary>
    private async Task<string?> GetStoredClientAuthTokenAsync(ulong steamId)
    {
        try
        {
            var settings = GetSettingsService();
            if (settings == null)
            {
                return null;
            }

            var token = await settings.GetSettingAsync(GetClientAuthSettingKey(steamId), string.Empty);
            return string.IsNullOrWhiteSpace(token) ? null : token;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Unlike the read, this write is not wrapped in a try, so a settings failure reaches the
    /// caller.
    /// </summary>
    private async Task SaveClientAuthTokenAsync(ulong steamId, string token)
    {
        var settings = GetSettingsService();
        if (settings == null)
        {
            return;
        }

        await settings.SetSettingAsync(
            GetClientAuthSettingKey(steamId),
            token ?? string.Empty,
            "Steam OpenID-backed discovery client auth token");
    }

    /// <summary>
    /// Clearing writes an empty value instead of deleting the key; readers treat a blank value as
    /// no token.
    /// </summary>
    private async Task ClearClientAuthTokenAsync(ulong steamId)
    {
        var settings = GetSettingsService();
        if (settings == null)
        {
            return;
        }

        await settings.SetSettingAsync(
            GetClientAuthSettingKey(steamId),
            string.Empty,
            "Steam OpenID-backed discovery client auth token");
    }

    /// <summary>
    /// True when a token was already stored or a new sign-in succeeded. This may show the
    /// confirmation dialog and open the browser.
    /// </summary>
    public async Task<bool> EnsureDiscoveryClientAuthAsync(ulong steamId, CancellationToken cancellationToken = default)
    {
        var token = await EnsureClientAuthTokenAsync(steamId, allowPrompt: true, cancellationToken);
        return !string.IsNullOrWhiteSpace(token);
    }

    /// <summary>
    /// Explains what signing in is for and asks the user to confirm it.
    /// </summary>
    private bool ConfirmSignInReason()
    {
        try
        {
            // Without a dialog service, no one can be asked, so sign-in goes ahead.
            var dialogs = _serviceProvider?.GetService(typeof(IDialogService)) as IDialogService;
            if (dialogs == null)
            {
                // No interactive surface to ask on (headless) - continue without asking.
                return true;
            }

            bool confirm = false;
            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            // The dialog must run on the UI thread. Off that thread it is invoked synchronously,
            // and the local function writes the captured confirm value.
            if (dispatcher != null && !dispatcher.CheckAccess())
            {
                dispatcher.Invoke(ShowConfirmation);
            }
            else
            {
                ShowConfirmation();
            }
            void ShowConfirmation()
            {
                // For a localhost website, only an information box is shown and sign-in always
                // goes ahead.
                if (_websiteBaseUrl.Contains("://localhost"))
                {
                    dialogs.ShowInfo(
                        "Sign-in opens a browser on the website (localhost). It confirms" +
                        " which SteamID is allowed to report servers and how the reports are delivered.");
                    confirm = true;
                    return;
                }

                // The result of the composite dialog alone decides whether sign-in goes ahead.
                confirm = dialogs.ShowComposite(
                    title: "Server discovery sign-in",
                    intro:
                        "To report servers for discovery, sign in on the website with Steam." +
                        " It does not control the game host and is not needed to host your own game.",
                    description:
                        "Once you sign in you can register servers you own or run, edit their" +
                        " settings on their pages, subscribe to another subscriber's listing," +
                        " see which of your servers is public, and leave reviews.",
                    primaryText: "Sign in...",
                    continueText: "Cancel",
                    linkText: "Account page",
                    linkTarget: $"{_websiteBaseUrl}/client-auth");
            }

            return confirm;
        }
        catch (Exception ex)
        {
            // If the dialog cannot be shown, sign-in still goes ahead instead of being blocked.
            _logger.LogDebug(ex, "Could not show the sign-in explanation; continuing");
            return true;
        }
    }

    /// <summary>
    /// Opens a URL in the person's own browser. Under Wine the Steam helper is asked first,
    /// falling back to a plain process start.
    /// </summary>
    private async Task OpenInBrowserAsync(string url)
    {
        // A blank URL is ignored.
        if (string.IsNullOrWhiteSpace(url))
        {
            return;
        }

        try
        {
            if (PelleZa.Shared.WineHost.IsWine)
            {
                var helper = _serviceProvider?.GetService(typeof(PelleZa.Services.Steam.SteamHelperClient))
                    as PelleZa.Services.Steam.SteamHelperClient;

                // A missing helper counts the same as a helper that failed to open the URL.
                var opened = helper != null
                    && await helper.OpenUrlAsync(url).ConfigureAwait(false);

                if (opened)
                {
                    return;
                }

                _logger.LogWarning("The Steam helper could not open the browser; falling back to the Wine handler");
            }

            // UseShellExecute lets the operating system choose the handler for the URL, which is
            // normally the default browser.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = url,
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            // Failures are only logged, so callers carry on as if the browser had opened.
            _logger.LogWarning(ex, "Failed to open the browser for {Url}", url);
        }
    }

    public int? LastCreateListLimit { get; private set; }

    /// <summary>
    /// Reads an optional integer "limit" from a JSON payload. For example, {"limit":25} gives 25,
    /// while {"limit":"25"}, a missing property or invalid JSON gives null.
    /// </summary>
    private static int? ReadLimitFromPayload(string payload)
    {
        // The limit is optional in the payload.
        try
        {
            using var doc = JsonDocument.Parse(payload);
            if (doc.RootElement.TryGetProperty("limit", out var limitEl) &&
                limitEl.TryGetInt32(out var limit))
            {
                return limit;
            }
        }
        catch
        {
            // Non-critical: limit is best-effort from existing payload.
        }

        return null;
    }

    /// <summary>
    /// Checks whether a Discovery client token is currently stored for this user.
    /// </summary>
    public async Task<bool> HasDiscoveryClientAuthAsync(ulong steamId)
    {
        // Only checks whether a token is stored; it does not check whether the website still
        // accepts it.
        var token = await GetStoredClientAuthTokenAsync(steamId);
        return !string.IsNullOrWhiteSpace(token);
    }

    /// <summary>
    /// Runs the browser sign-in. It asks the website for a token and an auth URL, opens the URL,
    /// then polls the status endpoint until the sign-in is confirmed. It returns the saved token,
    /// or null on failure, mismatch, timeout or cancellation.
    /// </summary>
    private async Task<string?> BeginClientAuthAsync(ulong steamId, CancellationToken cancellationToken)
    {
        try
        {
            var credentials = GetAuthenticatedCredentials(steamId);
            if (!credentials.HasValue)
            {
                return null;
            }

            // The install hash is sent only when one is available.
            var installHash = TryGetClientInstallIdHashHex();
            var initUrl = new StringBuilder();
            initUrl.Append(_websiteBaseUrl);
            initUrl.Append("/api/auth/steam/client-init?client_secret=");
            initUrl.Append(Uri.EscapeDataString(credentials.Value.ClientSecret));
            if (!string.IsNullOrWhiteSpace(installHash))
            {
                initUrl.Append("&client_install_id_hash=");
                initUrl.Append(Uri.EscapeDataString(installHash));
            }

            var initResponse = await _httpClient.GetFromJsonAsync<ClientAuthInitResponse>(
                    initUrl.ToString(),
                    cancellationToken)
                .ConfigureAwait(false);

            // Both the token and the auth URL are needed; without either, sign-in cannot continue.
            if (initResponse == null || string.IsNullOrWhiteSpace(initResponse.Token) || string.IsNullOrWhiteSpace(initResponse.AuthUrl))
            {
                return null;
            }

            // The browser is opened without waiting, and the polling below detects when sign-in
            // finishes.
            await OpenInBrowserAsync(initResponse.AuthUrl).ConfigureAwait(false);

            var statusUrl = $"{_websiteBaseUrl}{ClientAuthStatusPath}?token={Uri.EscapeDataString(initResponse.Token)}&client_secret={Uri.EscapeDataString(credentials.Value.ClientSecret)}";
            // Thirty polls two seconds apart give the user about a minute to finish signing in.
            const int maxAttempts = 30;
            var attempt = 0;

            while (attempt < maxAttempts)
            {
                // Cancellation throws here and is caught by the outer catch, which logs it and
                // returns null.
                await Task.Delay(TimeSpan.FromSeconds(2), cancellationToken).ConfigureAwait(false);

                ClientAuthStatusResponse? status = null;
                try
                {
                    // A failed poll leaves status null and still uses up one attempt.
                    status = await _httpClient.GetFromJsonAsync<ClientAuthStatusResponse>(statusUrl, cancellationToken).ConfigureAwait(false);
                }
                catch
                {
                    // Ignore transient polling failures while user is completing server login/auth.
                }

                if (status != null && status.Authenticated)
                {
                    // A blank SteamId in the response is accepted; only a different ID rejects the
                    // sign-in.
                    if (!string.IsNullOrWhiteSpace(status.SteamId) && status.SteamId != steamId.ToString())
                    {
                        _logger.LogWarning("Steam authentication returned mismatched Steam ID (expected {Expected}, got {Actual})", steamId, status.SteamId);
                        return null;
                    }

                    // The token is stored only after the website reports it authenticated for this
                    // Steam ID.
                    await SaveClientAuthTokenAsync(steamId, initResponse.Token);
                    return initResponse.Token;
                }

                attempt++;
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Steam client authentication failed");
        }

        // Reached after all 30 polls pass without success, or after any caught failure.
        return null;
    }

    private async Task<string?> EnsureClientAuthTokenAsync(
        ulong steamId,
        bool allowPrompt,
        CancellationToken cancellationToken)
    {
        // A stored token is returned without being checked. A rejected token shows up as a 401 in
        // SendWithClientAuthAsync, which clears it.
        var token = await GetStoredClientAuthTokenAsync(steamId);
        if (!string.IsNullOrWhiteSpace(token))
        {
            return token;
        }

        // Without permission to prompt, a missing token simply means no token.
        if (!allowPrompt)
        {
            return null;
        }

        if (!ConfirmSignInReason())
        {
            _logger.LogInformation("Discovery sign-in declined by the user");
            return null;
        }

        return await BeginClientAuthAsync(steamId, cancellationToken);
    }

    private async Task<HttpResponseMessage> SendWithClientAuthAsync(
        Func<HttpRequestMessage> buildRequest,
        ulong steamId,
        bool allowPrompt,
        CancellationToken cancellationToken)
    {
        // Each attempt fetches a token and builds a new request. A missing token throws instead of
        // sending the request without one.
        async Task<HttpResponseMessage> SendOnceAsync(bool forceRetry)
        {
            var token = await EnsureClientAuthTokenAsync(steamId, forceRetry, cancellationToken).ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(token))
            {
                throw new InvalidOperationException("Unable to authenticate client with website discovery service.");
            }

            // buildRequest is called on every attempt, because an HttpRequestMessage cannot be
            // sent twice.
            var request = buildRequest();
            // Each header is removed before it is added, so a request builder that already set it
            // does not end up with two values.
            request.Headers.Remove("X-ClientAuthToken");
            request.Headers.Add("X-ClientAuthToken", token);
            request.Headers.Remove("X-ClientAuthSteamId");
            request.Headers.Add("X-ClientAuthSteamId", steamId.ToString());
            return await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        }

        // On a 401 the stored token is cleared in all cases. It is retried only when prompting is
        // allowed, and since the token is now gone, the retry goes through the sign-in prompt.
        // Otherwise the 401 response is returned.
        var response = await SendOnceAsync(allowPrompt).ConfigureAwait(false);
        if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
        {
            await ClearClientAuthTokenAsync(steamId).ConfigureAwait(false);
            if (allowPrompt)
            {
                response.Dispose();
                response = await SendOnceAsync(forceRetry: true).ConfigureAwait(false);
            }
        }

        return response;
    }

    /// <summary>
    /// Builds the URL for the full server export, with the Steam ID and client secret in the query
    /// and the install hash when available.
    /// </summary>
    private string BuildServersClientAllUrl(ulong steamId, string clientSecret)
    {
        var query = $"steam_id={Uri.EscapeDataString(steamId.ToString())}&client_secret={Uri.EscapeDataString(clientSecret)}";
        var installHash = TryGetClientInstallIdHashHex();
        if (!string.IsNullOrWhiteSpace(installHash))
        {
            query += $"&client_install_id_hash={Uri.EscapeDataString(installHash)}";
        }

        return $"{_websiteBaseUrl}/api/v2/discovery/servers/client/all?{query}";
    }

    /// <summary>
    /// GETs a discovery export endpoint, signing the request when there is an authenticated
    /// Steam user and an install id hash; otherwise the request goes out unsigned.
    /// </summary>
    private async Task<HttpResponseMessage> GetDiscoveryExportAsync(
        string pathAndQuery,
        ulong? steamId,
        CancellationToken cancellationToken)
    {
        // The request is signed only when there is a nonzero Steam ID, full credentials and an
        // install hash; if any is missing, it goes out unsigned.
        if (steamId.HasValue && steamId.Value != 0)
        {
            var credentials = GetAuthenticatedCredentials(steamId.Value);
            var installHash = TryGetClientInstallIdHashHex();

            if (credentials.HasValue && !string.IsNullOrWhiteSpace(installHash))
            {
                // For example, "/x?since=5" gets "&steam_id=…" while "/x" gets "?steam_id=…".
                var separator = pathAndQuery.Contains('?') ? "&" : "?";
                var signed = _websiteBaseUrl + pathAndQuery
                    + $"{separator}steam_id={Uri.EscapeDataString(credentials.Value.SteamId.ToString())}"
                    + $"&client_secret={Uri.EscapeDataString(credentials.Value.ClientSecret)}"
                    + $"&client_install_id_hash={Uri.EscapeDataString(installHash)}";

                return await _httpClient.GetAsync(signed, cancellationToken).ConfigureAwait(false);
            }
        }

        return await _httpClient.GetAsync(_websiteBaseUrl + pathAndQuery, cancellationToken).ConfigureAwait(false);
    }

    private async Task<HttpResponseMessage> PostAuthenticatedAsync(
        string endpoint,
        object? payload,
        ulong? steamId = null,
        bool allowPrompt = false,
        CancellationToken cancellationToken = default)
    {
        // Get authenticated credentials
        var credentials = GetAuthenticatedCredentials(steamId);
        
        // Unlike the helpers above, a missing Steam ID or secret here throws instead of returning
        // null.
        if (!credentials.HasValue)
        {
            throw new InvalidOperationException("Unable to get authenticated credentials. Ensure Steam is running and you are logged in.");
        }

        var (authSteamId, clientSecret) = credentials.Value;

        // Merge the payload's fields and the auth fields into a new dictionary
        var payloadDict = new Dictionary<string, object>();

        // Best-effort identity binding: include stable install id hash if available.
        var installHash = TryGetClientInstallIdHashHex();
        // The install hash is written first, so a payload field with the same name replaces it.
        if (!string.IsNullOrWhiteSpace(installHash))
        {
            payloadDict["client_install_id_hash"] = installHash!;
        }
        
        if (payload != null)
        {
            // Round-trip the payload through JSON to read its fields
            var json = JsonSerializer.Serialize(payload);
            // After the JSON round trip, the values are JsonElement instances, which JsonContent
            // writes back out unchanged.
            var deserialized = JsonSerializer.Deserialize<Dictionary<string, object>>(json);
            if (deserialized != null)
            {
                foreach (var kvp in deserialized)
                {
                    payloadDict[kvp.Key] = kvp.Value;
                }
            }
        }

        // Inject Steam ID and client secret
        payloadDict["steam_id"] = authSteamId.ToString();
        // steam_id and client_secret are written last, so they always replace payload fields of
        // the same name.
        payloadDict["client_secret"] = clientSecret;

        // The request is rebuilt on an auth retry, since a sent request cannot be sent again.
        var url = _websiteBaseUrl + endpoint;
        // The lambda rebuilds the request from the same dictionary, so a retry after a 401 sends
        // the same body.
        return await SendWithClientAuthAsync(() => new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = JsonContent.Create(payloadDict)
        }, authSteamId, allowPrompt, cancellationToken).ConfigureAwait(false);
    }
}
