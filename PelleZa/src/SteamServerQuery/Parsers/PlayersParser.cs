/*
 * Turns an A2S_PLAYER reply into a ServerPlayers list. ParsePlayers checks the header, reads the
 * one-byte player count, then walks one record per player: it calls ReadString for the
 * null-terminated name and does fixed four-byte reads for the score and the duration. A single
 * offset cursor is passed by reference into ReadString, so every read must leave it just past the
 * field it consumed. A bad header or a record cut short throws InvalidServerResponseException. A
 * count larger than the data holds simply stops the loop at the end of the buffer.
 */
using SteamServerQuery.Exceptions;
using SteamServerQuery.Models;
using System;
using System.Buffers.Binary;
using System.Text;

namespace SteamServerQuery.Parsers;

/// <summary>
/// Provides functionality to parse information about players from raw data packets in the Source Engine A2S_PLAYER protocol.
/// </summary>
public static class PlayersParser
{
    public static ServerPlayers ParsePlayers(byte[] data, ulong steamId)
    {
        // Replies under six bytes (header, 'D' and count; an empty list is exactly that) are
        // rejected before any index is read, so the header and count reads below stay in bounds.
        if (data.Length < 6)
        {
            throw new InvalidServerResponseException("Unknown", "Invalid A2S_PLAYERS response data - too short");
        }

        int offset = 4; // Skip the -1 and response type
        if (data[offset] != 0x44)
        {
            throw new InvalidServerResponseException("Unknown", "Invalid A2S_PLAYERS response header");
        }
        offset++; // Skip 'D'

        var players = new ServerPlayers
        {
            SteamId = steamId
        };

        // The count is a single byte, so at most 255 records are read. The loop also stops once
        // offset reaches the end, which returns fewer players than the count without an error.
        byte playerCount = data[offset++];
        
        // Loop through as many players as we can fit in the data provided, parsing their names, scores, and online durations
        for (int playerIndex = 0; playerIndex < playerCount && offset < data.Length; playerIndex++)
        {
            byte playerId = data[offset++];
            string name = ReadString(data, ref offset);
            
            // A malformed packet ending mid-record (e.g. after the name terminator)
            // would otherwise be masked by the outer loop bound.
            if (offset + 8 > data.Length)
            {
                throw new InvalidServerResponseException("Unknown", $"A2S_PLAYERS truncated inside player {playerIndex}", data);
            }
            
            var player = new PlayerInfo
            {
                Index = playerId,
                Name = name,
                Score = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(offset))
            };
            offset += 4;

            // Duration is a four-byte float of seconds read at the current offset; for example,
            // 125.5 becomes a TimeSpan of 2 minutes 5.5 seconds.
            float duration = BitConverter.ToSingle(data, offset);
            
            // Treat garbage values as zero...
            if (!float.IsFinite(duration) || duration < 0)
            {
                duration = 0.0f;
            }

            // ... and clamp values too large for a TimeSpan
            if (duration > (float)TimeSpan.MaxValue.TotalSeconds)
            {
                player.Duration = TimeSpan.MaxValue;
            }
            else
            {
                player.Duration = TimeSpan.FromSeconds(duration);
            }
            
            offset += 4;

            players.Players.Add(player);
        }

        return players;
    }

    /// <summary>
    /// Reads the bytes up to the next zero as UTF-8 and leaves offset one byte past that zero. A
    /// terminator at the start gives string.Empty.
    /// </summary>
    private static string ReadString(byte[] data, ref int offset)
    {
        int start = offset;
        while (offset < data.Length && data[offset] != 0)
        {
            offset++;
        }
        
        int length = offset - start;
        if (length == 0)
        {
            if (offset < data.Length) offset++; // Skip null terminator
            return string.Empty;
        }
        
        string result = Encoding.UTF8.GetString(data, start, length);
        // If the data ended without a zero, this still moves offset to data.Length + 1, so the
        // eight-byte check in ParsePlayers sees the record as truncated and throws.
        offset++; // Skip null terminator
        return result;
    }
}
