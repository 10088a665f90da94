/*
 * Settings of the Steam Web API source: where GetPublishedFileDetails is posted, the Web API key,
 * and how many requests may be in flight.
 */
namespace PelleZa.Configuration;

public class SteamSourceConfiguration
{
    public string BaseUrl { get; set; } = "https://api.steampowered.com";
    public string ApiKey { get; set; } = string.Empty;
    public int RateLimitPerSecond { get; set; } = 4;
    public int MaxConcurrentRequests { get; set; } = 2;
}
