/*
 * Holds a server's old and new IP and port, plus a discovered server's Id.
 */
namespace PelleZa.Services;

public record DiscoverAddressChange(
    int ServerId,
    string ServerName,
    string OldIp,
    int OldPort,
    string NewIp,
    int NewPort,
    int DiscoveredServerId);
