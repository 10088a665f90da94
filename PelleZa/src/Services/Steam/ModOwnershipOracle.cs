/*
 * Judges an installed workshop mod that the signed-in account does not subscribe to, from the
 * subscription lists WorkshopCleanupService keeps for every Steam account seen on this machine:
 * which other accounts subscribe to it, and which accounts' lists were never recorded.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using PelleZa.Database;

namespace PelleZa.Services.Steam;

/// <summary>
/// Answers from rows stored in the database, not from Steam itself; only the signed-in account's ID
/// is read from Steamworks.
/// </summary>
public sealed class ModOwnershipOracle : IModOwnershipOracle
{
    private readonly IDatabaseContextRunner _database;
    private readonly CustomSteamworksService _steam;

    public ModOwnershipOracle(IDatabaseContextRunner database, CustomSteamworksService steam)
    {
        _database = database ?? throw new ArgumentNullException(nameof(database));
        _steam = steam ?? throw new ArgumentNullException(nameof(steam));
    }

    public async Task<ModOwnership> LookUpAsync(ulong workshopId, CancellationToken cancellationToken = default)
    {
        // If Steamworks is not initialized, signedIn is 0, so the query excludes no account unless
        // one is stored with SteamId 0.
        long signedIn = (long)(_steam.IsInitialized ? _steam.GetCurrentUserSteamID64() : 0);
        return await _database.ExecuteAsync(async db =>
        {
            var subscribed = new List<string>();
            var neverSeen = new List<string>();

            // The raw command runs on the context's own connection. It is opened only when closed,
            // so a connection already open is reused as is.
            DbConnection connection = db.Database.GetDbConnection();
            if (connection.State != System.Data.ConnectionState.Open)
                await connection.OpenAsync(cancellationToken).ConfigureAwait(false);

            await using DbCommand command = connection.CreateCommand();
            // Each row is one other account: its display name, when its subscriptions were
            // recorded (NULL if never), and a 0/1 flag for whether its recorded list holds the
            // mod.
            command.CommandText =
                "SELECT a.DisplayName, a.SubscriptionsSeenAt, " +
                "EXISTS (SELECT 1 FROM SteamAccountSubscriptions s WHERE s.SteamAccountId = a.Id AND s.WorkshopId = $workshopId) " +
                "FROM SteamAccounts a WHERE a.SteamId <> $signedIn;";
            AddParameter(command, "$workshopId", (long)workshopId);
            AddParameter(command, "$signedIn", signedIn);

            await using DbDataReader reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                string name = reader.GetString(0);
                // A never-recorded account goes to neverSeen whatever its flag. Example: A seen
                // and subscribed, B seen and not subscribed, C never seen gives subscribed [A] and
                // neverSeen [C]; B appears in neither.
                if (reader.IsDBNull(1))
                    neverSeen.Add(name);
                else if (reader.GetInt64(2) != 0)
                    subscribed.Add(name);
            }

            return new ModOwnership(subscribed, neverSeen);
        }).ConfigureAwait(false);
    }

    /// <summary>
    /// The value is bound through a DbParameter, not spliced into the SQL text, and the name must
    /// match the $-prefixed placeholder.
    /// </summary>
    private static void AddParameter(DbCommand command, string name, long value)
    {
        DbParameter parameter = command.CreateParameter();
        parameter.ParameterName = name;
        parameter.Value = value;
        command.Parameters.Add(parameter);
    }
}
