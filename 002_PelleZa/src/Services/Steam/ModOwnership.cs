/*
 * Other-account subscribers and never-seen accounts found for one workshop mod.
 */
namespace PelleZa.Services.Steam;

public sealed record ModOwnership(
    IReadOnlyList<string> OtherAccountsSubscribed,
    IReadOnlyList<string> AccountsNeverSeen);
