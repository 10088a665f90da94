/*
 * The address and name of a saved server, as the ping loop is given them.
 */
namespace PelleZa.Models;

public class ServerInfo
{
    public string IpAddress { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
}
