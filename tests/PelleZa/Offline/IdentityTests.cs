/*
 * Checks how ProfileResolutionService picks the player name and profile folder for a Steam account
 * on a given server. Each test gets its own OfflineMachine. Servers are inserted straight into the
 * database, and overrides are saved through ServerProfileOverrideService either for a single
 * server or for a server group. The resolved pair is then read per server id, to show which level
 * wins. The last test covers how a typed player name is matched to a saved one.
 */
using Microsoft.EntityFrameworkCore;
using PelleZa.Data.Entities;
using PelleZa.Services;
using Xunit;

namespace Tests.PelleZa.Offline;

/// <summary>
/// Which player name and profile folder a Steam account uses on a server.
/// </summary>
public sealed class IdentityTests
{
    [Fact]
    public async Task Name_and_profile_path_come_from_the_server_override_then_the_group_override_then_the_account()
    {
        using var m = new OfflineMachine();
        const ulong steamId = 76561190000000001;
        var accounts = m.Get<SteamAccountService>();
        var account = await accounts.GetOrCreateSteamAccountAsync(steamId, "one");
        // A new account's default profile path is its SteamID folder with a Default subfolder.
        Assert.Equal(Path.Combine(steamId.ToString(), "Default"), (await accounts.GetOrCreateSteamAccountProfileAsync(account.Id)).DefaultProfilePath);
        // The account's own defaults, as the profile panel saves them.
        Assert.True(await accounts.UpdateSteamAccountProfileAsync(account.Id, "one", "Ranger", "Main"));
        // The PlayerName setting is stored with the account id, so it applies to this account
        // only.
        await m.Get<SettingsService>().SetSettingAsync("PlayerName", "Ranger", "", account.Id);
        // Two servers in groups 1 and 2, so one has only a group override and the other none. The
        // generated ids are returned for lookups.
        var (lone, grouped) = await m.Db(async db =>
        {
            var a = new Server { Name = "Lone", IpAddress = "127.0.0.1", GamePort = 2302, QueryPort = 2303, GroupId = 1 };
            var b = new Server { Name = "Pine", IpAddress = "127.0.0.1", GamePort = 2402, QueryPort = 2403, GroupId = 2 };
            db.Servers.AddRange(a, b);
            await db.SaveChangesAsync();
            return (a.Id, b.Id);
        });
        var overrides = m.Get<ServerProfileOverrideService>();
        // The group override applies to every server in group 2. Its "Group:Raid" path resolves to
        // the Raid folder under the SteamID, as the assertion below shows.
        Assert.True(await overrides.SaveGroupOverrideAsync(account.Id, 2, "Pine Scout", "Group:Raid", null));
        var resolve = m.Get<ProfileResolutionService>();

        // The lone server has no override of either kind, so the account's own name and path
        // apply.
        Assert.Equal(("Ranger", "Main"), await Resolved(lone));
        Assert.Equal(("Pine Scout", $"{steamId}\\Raid"), await Resolved(grouped));

        // A server-level override on a grouped server beats the group override. Its "Enhanced"
        // path resolves to SteamID\Server\{server id}.
        Assert.True(await overrides.SaveOverrideAsync(account.Id, grouped, "Lone Wolf", "Enhanced", null, ProfileTarget.Specific));
        Assert.Equal(("Lone Wolf", $"{steamId}\\Server\\{grouped}"), await Resolved(grouped));

        // A saved player name stands in when the override has no name of its own.
        var ghost = await overrides.CreatePlayerNameAsync("Ghost");
        // The override has no name or path of its own, only the saved player-name id.
        Assert.True(await overrides.SaveOverrideAsync(account.Id, lone, null, null, ghost!.Id, ProfileTarget.Specific));
        // The name comes from the saved player name, while the path falls back to the account's
        // "Main".
        Assert.Equal(("Ghost", "Main"), await Resolved(lone));

        // The local function packs the resolved name and path into one tuple so each case is a
        // single assertion.
        async Task<(string, string)> Resolved(int serverId)
        {
            var r = await resolve.ResolveProfileSettingsAsync(account.Id, serverId);
            return (r.PlayerName, r.ProfilePath);
        }
    }

    /// <summary>
    /// An absolute folder given as the override path, at server or group level, resolves to that
    /// folder unchanged.
    /// </summary>
    [Fact]
    public async Task An_override_set_to_an_absolute_folder_is_that_folder()
    {
        using var m = new OfflineMachine();
        var account = await m.Get<SteamAccountService>().GetOrCreateSteamAccountAsync(76561190000000001, "one");
        await m.Get<SteamAccountService>().GetOrCreateSteamAccountProfileAsync(account.Id);
        var (lone, grouped) = await m.Db(async db =>
        {
            var a = new Server { Name = "Lone", IpAddress = "127.0.0.1", GamePort = 2302, QueryPort = 2303, GroupId = 1 };
            var b = new Server { Name = "Pine", IpAddress = "127.0.0.1", GamePort = 2402, QueryPort = 2403, GroupId = 2 };
            db.Servers.AddRange(a, b);
            await db.SaveChangesAsync();
            return (a.Id, b.Id);
        });
        var overrides = m.Get<ServerProfileOverrideService>();
        Assert.True(await overrides.SaveOverrideAsync(account.Id, lone, null, m.Root, null, ProfileTarget.Specific));
        Assert.True(await overrides.SaveGroupOverrideAsync(account.Id, 2, null, m.Root, null));
        var resolve = m.Get<ProfileResolutionService>();

        Assert.Equal(m.Root, (await resolve.ResolveProfileSettingsAsync(account.Id, lone)).ProfilePath);
        Assert.Equal(m.Root, (await resolve.ResolveProfileSettingsAsync(account.Id, grouped)).ProfilePath);
    }

    [Fact]
    public async Task A_player_name_typed_with_surrounding_spaces_is_the_saved_one()
    {
        using var m = new OfflineMachine();
        var overrides = m.Get<ServerProfileOverrideService>();
        var ghost = await overrides.CreatePlayerNameAsync("Ghost");

        // The padded name returns the existing record's id rather than creating a second entry.
        Assert.Equal(ghost!.Id, (await overrides.CreatePlayerNameAsync(" Ghost "))?.Id);
    }
}
