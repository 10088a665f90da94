/*
 * Turns an A2S player reply into a ServerPlayers list tagged with the given Steam id. ParsePlayers
 * checks the length and the 'D' type byte, then reads one record per player (index byte, name via
 * ReadString, 32-bit little-endian score, float duration) until the announced count is reached or
 * a record would run past the data.
 */
using System.Buffers.Binary;
using SteamServerQuery.Exceptions;
using SteamServerQuery.Models;

namespace SteamServerQuery.Parsers;

/// <summary>
/// Parser for A2S Player response data
/// </summary>
public static class PlayersParser
{
    /// <summary>
    /// Parses A2S_PLAYERS response
    /// </summary>
    public static ServerPlayers ParsePlayers(byte[] data, ulong steamId)
    {
        // Six bytes is the shortest reply this accepts: 4 header bytes, 'D' and count.
        if (data.Length < 6)
        {
            throw new InvalidServerResponseException("Unknown", "Invalid A2S_PLAYERS response data - too short");
        }

        // The four header bytes are not inspected; only the type byte after them is checked.
        var offset = 4; // Skip 0xFF times 4

        // Check packet header type
        if (data[offset] != 0x44) // 'D' - Response
        {
            throw new InvalidServerResponseException("Unknown", "Invalid A2S_PLAYERS response header");
        }
        offset += 1;

        var serverPlayers = new ServerPlayers
        {
            SteamId = steamId
        };

        // Number of players
        var playerCount = data[offset];
        offset += 1;

        // Parse each player
        for (int i = 0; i < playerCount && offset < data.Length; i++)
        {
            // Each record needs 8 bytes after the name, so a player "Bob" takes 1+3+1+4+4 = 13
            // bytes; with fewer left, Score defaults to 0 and the check below drops the player
            // instead of adding it.
            var player = new PlayerInfo
            {
                Index = data[offset++],
                Name = ReadString(data, ref offset),
                Score = offset + 8 <= data.Length ? BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(offset)) : 0
            };
            if (offset + 8 > data.Length)
            {
                break;
            }
            offset += 4;

            var durationSeconds = BitConverter.ToSingle(data, offset);
            // Negative or non-finite durations become zero and ones beyond TimeSpan's range become
            // MaxValue, so such values are not passed to FromSeconds.
            if (!float.IsFinite(durationSeconds) || durationSeconds < 0f)
            {
                durationSeconds = 0f;
            }

            if (durationSeconds > (float)TimeSpan.MaxValue.TotalSeconds)
            {
                player.Duration = TimeSpan.MaxValue;
            }
            else
            {
                player.Duration = TimeSpan.FromSeconds(durationSeconds);
            }
            offset += 4;

            serverPlayers.Players.Add(player);
        }

        return serverPlayers;
    }

    /// <summary>
    /// Leaves offset one past the terminator; an unterminated name leaves it one past the end of
    /// the data, which makes the caller stop.
    /// </summary>
    private static string ReadString(byte[] data, ref int offset)
    {
        var start = offset;
        while (offset < data.Length && data[offset] != 0)
        {
            offset++;
        }

        var length = offset - start;
        if (length == 0)
        {
            offset++; // Skip null terminator
            return string.Empty;
        }

        var result = System.Text.Encoding.UTF8.GetString(data, start, length);
        offset++; // Skip null terminator
        return result;
    }
}
