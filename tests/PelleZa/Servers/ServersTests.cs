/*
 * Covers the add-server and discovery paths on the shared servers fixture. It checks address and
 * port validation after input sanitizing. It runs a round trip from a zmb link through export JSON
 * and back through import, with an encoded password. It also checks discovery of the servers at an
 * address through the web API process, which leaves out one already saved.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using PelleZa.Data;
using PelleZa.Data.Entities;
using PelleZa.Services;
using PelleZa.Services.Zmb;
using Xunit;

namespace Tests.PelleZa.Servers;

public class ServersTests(ServersFixture fixture) : IClassFixture<ServersFixture>
{
    private T Get<T>() where T : notnull => fixture.Services.CreateScope().ServiceProvider.GetRequiredService<T>();

    [Fact]
    public void Add_server_address_check_refuses_an_empty_or_malformed_address()
    {
        var security = Get<SecurityService>();
        var validation = Get<ValidationService>();
        // After SanitizeInput, the address padded with a space and a newline is accepted.
        Assert.True(validation.ValidateDnsOrIp(security.SanitizeInput(" 127.0.0.1\n")).IsValid);
        Assert.True(validation.ValidateDnsOrIp("dayz.example.org").IsValid);
        // Each input must be refused with a non-empty reason; bad is passed as the assertion
        // message so a failure names the input.
        foreach (var bad in new[] { " \t", "300.1.2.3", "127.0.1", "bad host!", "fe80::zz" })
        {
            var result = validation.ValidateDnsOrIp(security.SanitizeInput(bad));
            Assert.False(result.IsValid, bad);
            Assert.False(string.IsNullOrEmpty(result.ErrorMessage));
        }
        Assert.False(validation.ValidatePort(0, "port").IsValid);
    }

    [Fact]
    public void A_server_exported_to_a_zmb_url_imports_back_with_its_password()
    {
        var service = Get<ServerImportExportService>();
        const string password = "p@ss wörd&=?";
        // As the server list's "copy link" builds it.
        var url = $"zmb://server?ip=127.0.0.1&gamePort=2302&queryPort=27016&password={Uri.EscapeDataString(service.EncodePassword(password))}&version=Experimental";

        // The password is run through EncodePassword and then URL-escaped. Its @, space, ö, &, =
        // and ? would otherwise clash with the query syntax, and the assertions below expect the
        // original back after DecodePassword.
        var link = ZmbUrlParser.Parse(url);
        Assert.True(link.Success);
        var json = service.CreateServerExportJson(new ServerExportRecord
        {
            IpAddress = link.Host,
            GamePort = link.GamePort,
            QueryPort = link.QueryPort,
            Password = service.DecodePassword(link.EncodedPassword!),
            DayZVersionType = Enum.Parse<DayZVersionType>(link.VersionType!),
        });
        using var doc = System.Text.Json.JsonDocument.Parse(json);
        // The export JSON is parsed back into an import record, which closes the round trip.
        var imported = service.ParseServerImportData(doc.RootElement);

        Assert.Equal(("127.0.0.1", 2302, 27016), (imported.IpAddress, imported.GamePort, imported.QueryPort));
        Assert.Equal(password, imported.Password);
        Assert.Equal(DayZVersionType.Experimental, imported.DayZVersionType);
    }

    [Fact]
    public async Task Discovering_an_address_lists_the_servers_there_that_are_not_saved()
    {
        var result = await Get<ServerDiscoveryService>().DiscoverServersAsync("127.0.0.1");
        Assert.True(result.Success, result.ErrorMessage);
        Assert.Equal(new[] { (2302, 27016, DayZVersionType.Retail), (2402, 27017, DayZVersionType.Experimental) },
            result.Servers.Select(s => (s.GamePort, s.QueryPort, s.Version)).OrderBy(s => s.GamePort));
        Assert.All(result.Servers, s => Assert.Equal("127.0.0.1", s.IpAddress));

        // A server already saved is not offered again; the one left is then added at once.
        await using (var db = await fixture.Services.GetRequiredService<IDbContextFactory<WelvarenDbContext>>().CreateDbContextAsync())
        {
            // Saving the 2302/27016 endpoint directly in the database makes the next discovery
            // leave it out.
            db.Servers.Add(new Server { Name = "saved", IpAddress = "127.0.0.1", GamePort = 2302, QueryPort = 27016 });
            await db.SaveChangesAsync();
        }
        result = await Get<ServerDiscoveryService>().DiscoverServersAsync("127.0.0.1");
        Assert.Equal(27017, Assert.Single(result.Servers).QueryPort);
        Assert.Same(result.Servers[0], result.AutoAddServer);
    }
}
