/*
 * Other-account subscribers and never-seen accounts found for one workshop mod.
 */
using System.Collections.Generic;
namespace PelleZa.Services.Steam;

public sealed record ModOwnership(
    IReadOnlyList<string> OtherAccountsSubscribed,
    IReadOnlyList<string> AccountsNeverSeen);
