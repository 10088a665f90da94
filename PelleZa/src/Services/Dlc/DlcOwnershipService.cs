/*
 * Works out ownership for the DLCs selected by a bit-flag mask. The mask is split into bits, and
 * each bit is mapped to a catalogue entry. The app IDs of the recognised entries are passed to the
 * injected lookup, whose results are keyed by app ID. That lookup is raced against a five-second
 * delay. Entries with no result become Unknown, and any unrecognised bits add one placeholder
 * entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace PelleZa.Services.Dlc;

/// <summary>
/// Resolves which required DLCs the local Steam account owns and maps the lookup results back to
/// <see cref="DlcOwnership"/> for the known DLCs. Bounded by <see cref="Timeout"/> and never throws —
/// a failed or timed-out lookup leaves the affected DLCs reported as unknown.
/// </summary>
public sealed class DlcOwnershipService : IDlcOwnershipService
{
    /// <summary>
    /// Used both as the CancelAfter span and as the competing Task.Delay.
    /// </summary>
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Takes the app IDs to check and a token, and returns one status per app ID it could resolve.
    /// </summary>
    private readonly Func<IReadOnlyList<uint>, CancellationToken, Task<IReadOnlyList<DlcStatus>>> _query;
    private readonly ILogger<DlcOwnershipService> _logger;

    /// <param name="query">Ownership lookup for a list of Steam app IDs.</param>
    public DlcOwnershipService(Func<IReadOnlyList<uint>, CancellationToken, Task<IReadOnlyList<DlcStatus>>> query, ILogger<DlcOwnershipService> logger)
    {
        _query = query;
        _logger = logger;
    }

    public async Task<IReadOnlyList<RequiredDlc>> GetRequiredDlcAsync(int requiredDlcFlags, CancellationToken cancellationToken = default)
    {
        // A mask with no set bits returns an empty list without calling the lookup.
        IReadOnlyList<int> bits = DayZDlcCatalogue.Bits(requiredDlcFlags);
        if (bits.Count == 0)
            return [];

        // OfType drops bits that have no catalogue entry, so known.Count can be smaller than
        // bits.Count.
        List<DayZDlc> known = bits.Select(DayZDlcCatalogue.ForBit).OfType<DayZDlc>().ToList();
        Dictionary<uint, DlcOwnership> statuses = new();

        if (known.Count > 0)
        {
            using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            timeout.CancelAfter(Timeout);
            try
            {
                // Task.Run keeps even a synchronous lookup off the caller's thread, so the race
                // below can stop waiting for it.
                Task<IReadOnlyList<DlcStatus>> query = Task.Run(() => _query(known.Select(d => d.SteamAppId).ToList(), timeout.Token), timeout.Token);
                if (await Task.WhenAny(query, Task.Delay(Timeout, timeout.Token)).ConfigureAwait(false) != query)
                {
                    _logger.LogWarning("DLC ownership check timed out after {Seconds}s", Timeout.TotalSeconds);
                }
                else
                {
                    foreach (DlcStatus status in await query.ConfigureAwait(false))
                        statuses[status.SteamAppId] = status.Ownership;
                }
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                _logger.LogWarning("DLC ownership check timed out after {Seconds}s", Timeout.TotalSeconds);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "DLC ownership check failed");
            }
        }

        // A DLC missing from the lookup result, or from a failed lookup, is reported as Unknown.
        List<RequiredDlc> result = known.Select(d => new RequiredDlc(
            d.NameKey, d.SteamAppId, statuses.TryGetValue(d.SteamAppId, out DlcOwnership o) ? o : DlcOwnership.Unknown)).ToList();

        // All unrecognised bits together produce one placeholder. For example, three set bits with
        // two catalogue matches give three entries.
        if (known.Count < bits.Count)
            result.Add(new RequiredDlc("Dlc_Name_Unknown", null, DlcOwnership.Unknown));

        return result;
    }
}

public sealed record DlcStatus(uint SteamAppId, DlcOwnership Ownership);
