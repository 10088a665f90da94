/*
 * Hands out the secrets the launcher sends to outside services: the Steam Web API key (server
 * lists, workshop details) and the website's client secrets. They come from configuration
 * (appsettings.json or environment variables such as Secrets__SteamWebApiKey); none is shipped.
 * A secret that is not configured is null, and its callers then go without it.
 */
using Microsoft.Extensions.Configuration;

namespace PelleZa.Shared.Application.Security;

public sealed class SecureSecretProvider
{
    private readonly IConfiguration _configuration;

    public SecureSecretProvider(IConfiguration configuration)
    {
        _configuration = configuration;
    }

    public string? GetSteamWebApiKey() => Read("Secrets:SteamWebApiKey");

    public string? GetClientSecret() => Read("Secrets:ClientSecret");

    public string? GetClientSecretV2() => Read("Secrets:ClientSecretV2");

    private string? Read(string key)
    {
        var value = _configuration[key]?.Trim();
        return string.IsNullOrEmpty(value) ? null : value;
    }
}
