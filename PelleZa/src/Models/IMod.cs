/*
 * A workshop mod as WorkshopFactory checks it: id, name and hash.
 */
namespace PelleZa.Models;

public interface IMod
{
    long WorkshopId { get; }
    string? Name { get; }
    uint ModHash { get; }
}
