/*
 * Parses A2S_INFO replies. ParseInfo checks the header and reads the fixed fields in reply order.
 * Along the way it writes hex and text dumps of the server name, plus length warnings, to
 * DebugLog. It then reads whichever optional fields the EDF byte flags. ParseDayZInfo calls
 * ParseInfo, copies the result into a DayZServerInfo, and fills the extra fields by splitting the
 * keywords string on commas. Every field comes from one forward-moving ByteReader, so the reads
 * must stay in this exact order.
 */
using SteamServerQuery.Exceptions;
using SteamServerQuery.Logging;
using SteamServerQuery.Models;
using System;
using System.Linq;

namespace SteamServerQuery.Parsers;

/// <summary>
/// Provides functionality to parse information about servers from raw data packets in the Source Engine A2S_INFO protocol.
/// </summary>
public static class ServerInfoParser
{
    /// <summary>
    /// Passed to ParseInfo only by ParseDayZInfo.
    /// </summary>
    private const uint DAYZ_APP_ID = 221100;

    /// <summary>
    /// The sequence of reads mirrors the reply layout, so inserting, removing or reordering one
    /// read shifts every later field.
    /// </summary>
    public static ServerInfo ParseInfo(byte[] data, uint steamAppId = 0)
    {
        ByteReader reader = new(data);

        // Header = 0xFFFFFFFF ; response type = 'I'
        if (reader.ReadUInt32() != 0xFFFFFFFF)
        {
            throw new InvalidServerResponseException("Unknown", "Invalid A2S_INFO response header");
        }
        if (reader.ReadUInt8() != 0x49)
        {
            throw new InvalidServerResponseException("Unknown", "Invalid A2S_INFO response type");
        }

        var info = new ServerInfo();

        info.Protocol = reader.ReadUInt8();

        // ServerName read
        // + hex dump for debugging purposes, it may be useful
        int serverNameStartOffset = reader.GetOffset();
        // The remaining data is captured before the name is read, so its first bytesRead bytes are
        // the name and its terminator.
        byte[] remainingData = reader.GetRemainingData();
        info.ServerName = reader.ReadCString();
        int serverNameEndOffset = reader.GetOffset();
        int bytesRead = serverNameEndOffset - serverNameStartOffset;
        
        // Extract and log raw bytes for debugging
        byte[] serverNameBytes = new byte[bytesRead];
        // Math.Min keeps the copy within remainingData; any part of serverNameBytes left unfilled
        // stays zero.
        Array.Copy(remainingData, 0, serverNameBytes, 0, Math.Min(bytesRead, remainingData.Length));
        string hexDump = BitConverter.ToString(serverNameBytes).Replace("-", " ");
        // Bytes outside printable ASCII 32 to 126 show as dots, so a multi-byte UTF-8 character
        // appears as several dots.
        string asciiPreview = new string(serverNameBytes.Select(b => b >= 32 && b < 127 ? (char)b : '.').ToArray());
        DebugLog.WriteLine($"🔍 ServerName Raw Bytes - Position: {serverNameStartOffset}->{serverNameEndOffset}, Bytes read: {bytesRead}, Hex: {hexDump}");
        DebugLog.WriteLine($"🔍 ServerName ASCII preview: {asciiPreview}");
        DebugLog.WriteLine($"🔍 ServerName Parsed: '{info.ServerName}' (Length: {info.ServerName?.Length ?? 0})");
        
        // Log warning if server name appears truncated (ends with incomplete text like "| A")
        int nameLen = info.ServerName?.Length ?? 0;
        string nameStr = info.ServerName ?? string.Empty;
        if (nameLen > 0)
        {
            bool endsWithIncompletePipe = nameStr.EndsWith("| A", StringComparison.Ordinal) || 
                                         nameStr.EndsWith(" | A", StringComparison.Ordinal);
            
            // Warns only for names of 63 or more characters that either end in "| A" or contain
            // "|" and are at most 64 long. For example, a 70-character name ending in "| A" warns,
            // but a 70-character name with a "|" only in the middle does not.
            if (nameLen >= 63 && (endsWithIncompletePipe ||
                (nameStr.Contains('|') && nameLen <= 64)))
            {
                DebugLog.WriteLine($"⚠️ A2S Parser - ServerName appears TRUNCATED at DayZ/A2S level: '{nameStr}' (Length: {nameLen}) - Name ends with incomplete text, suggesting DayZ 64-char limit");
            }
            else
            {
                DebugLog.WriteLine($"A2S Parser - Raw ServerName from A2S: '{nameStr}' (Length: {nameLen})");
            }
        }
        
        // Defensive truncation
        if (nameLen > 127 && !string.IsNullOrEmpty(info.ServerName))
        {
            DebugLog.WriteLine($"WARNING: Server name length ({nameLen}) exceeds 127 characters. Truncating to 127.");
            info.ServerName = info.ServerName.Substring(0, 127);
        }
        DebugLog.WriteLine($"A2S Parser - Final ServerName: '{info.ServerName}' (Length: {info.ServerName?.Length ?? 0})");
        info.Map = reader.ReadCString();
        info.GameFolder = reader.ReadCString();
        info.GameName = reader.ReadCString();
        info.SteamAppId = reader.ReadUInt16();
        info.PlayersOnline = reader.ReadUInt8();
        info.MaxPlayers = reader.ReadUInt8();
        info.BotCount = reader.ReadUInt8();
        info.ServerType = (ServerType)reader.ReadUInt8();
        info.ServerOS = (ServerOS)reader.ReadUInt8();
        info.PasswordProtected = reader.ReadUInt8() != 0;
        info.VacSecured = reader.ReadUInt8() != 0;
        info.GameVersion = reader.ReadCString();

        // Optional EDF
        if (!reader.CanRead(1))
        {
            DebugLog.WriteLine($"A2S Parser - No EDF byte available (end of data at offset {reader.GetOffset()})");
            return info;
        }

        byte edf = reader.ReadUInt8();
        int edfOffset = reader.GetOffset() - 1;
        DebugLog.WriteLine($"A2S Parser - EDF byte at offset {edfOffset}: 0x{edf:X2} (binary: {Convert.ToString(edf, 2).PadLeft(8, '0')})");
        
        // Log which EDF flags are set
        var edfFlags = new System.Collections.Generic.List<string>();
        if ((edf & 0x80) != 0) edfFlags.Add("Port(0x80)");
        if ((edf & 0x40) != 0) edfFlags.Add("Spectator(0x40)");
        if ((edf & 0x20) != 0) edfFlags.Add("Keywords(0x20)");
        if ((edf & 0x10) != 0) edfFlags.Add("SteamId(0x10)");
        if ((edf & 0x01) != 0) edfFlags.Add("GameId(0x01)");
        if ((edf & 0x02) != 0) edfFlags.Add("Unknown(0x02)");
        if ((edf & 0x04) != 0) edfFlags.Add("Unknown(0x04)");
        if ((edf & 0x08) != 0) edfFlags.Add("Unknown(0x08)");
        DebugLog.WriteLine($"A2S Parser - EDF flags set: {string.Join(", ", edfFlags)}");

        // Optional fields follow one another only when their bit is set, so they are read in the
        // order port, steam ID, spectator, keywords, game ID. For example, edf 0xA1 reads the
        // port, then the keywords, then the game ID.
        if ((edf & 0x80) != 0) info.Port = reader.ReadUInt16();
        if ((edf & 0x10) != 0) info.SteamId = reader.ReadUInt64();
        if ((edf & 0x40) != 0) 
        { 
            // The spectator port and name are read only to move past them; nothing is stored.
            _ = reader.ReadUInt16(); 
            _ = reader.ReadCString(); 
        }
        if ((edf & 0x20) != 0) 
        { 
            info.Keywords = reader.ReadCString();
            DebugLog.WriteLine($"A2S Parser - Keywords: '{info.Keywords}' (Length: {info.Keywords?.Length ?? 0})");
        }
        if ((edf & 0x01) != 0) info.GameId = reader.ReadUInt64();
        
        // Check if there's remaining data that wasn't parsed (indicates unparsed EDF fields)
        int remainingBytes = reader.GetLength() - reader.GetOffset();
        if (remainingBytes > 0)
        {
            DebugLog.WriteLine($"A2S Parser - ⚠️ WARNING: {remainingBytes} bytes remaining after EDF parsing - possible extended fields not parsed!");
            string remainingHex = BitConverter.ToString(reader.GetRemainingData()).Replace("-", " ");
            // The hex text is capped at 200 characters, which is about 66 bytes.
            DebugLog.WriteLine($"A2S Parser - Remaining data (hex): {remainingHex.Substring(0, Math.Min(200, remainingHex.Length))}");
        }

        return info;
    }

    // DayZ-specific parsing via keywords
    public static DayZServerInfo ParseDayZInfo(byte[] data)
    {
        // The header and field reads are the same as for any server; only the keyword parsing
        // below is extra.
        ServerInfo info = ParseInfo(data, DAYZ_APP_ID);

        var dayzInfo = new DayZServerInfo(info);

        if (string.IsNullOrEmpty(info.Keywords))
        {
            return dayzInfo;
        }

        // Tags match either by prefix or as exact words. A prefix match whose number fails to
        // parse leaves the default, and a tag that matches nothing and has no colon is ignored.
        foreach (string tag in info.Keywords.Split(','))
        {
            if (tag.StartsWith("etm", StringComparison.Ordinal))
            {
                if (float.TryParse(tag.Substring(3), System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out float etm))
                {
                    dayzInfo.TimeAcceleration = etm;
                }
            }
            else if (tag.StartsWith("entm", StringComparison.Ordinal))
            {
                if (float.TryParse(tag.Substring(4), System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out float entm))
                {
                    dayzInfo.NightTimeAcceleration = entm;
                }
            }
            else if (tag.StartsWith("lqs", StringComparison.Ordinal))
            {
                // Queue values outside 0 to 255 are dropped so the byte cast cannot wrap; for
                // example, lqs300 leaves PlayersQueue at 0.
                if (int.TryParse(tag.Substring(3), System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out int lqs) && lqs >= 0 && lqs <= 255)
                {
                    dayzInfo.PlayersQueue = (byte)lqs;
                }
            }
            else if (tag == "battleye")
            {
                dayzInfo.BattlEyeProtected = true;
            }
            else if (tag == "external")
            {
                dayzInfo.External = true;
            }
            else if (tag == "privHive")
            {
                dayzInfo.PrivateHive = true;
            }
            else if (tag == "mod")
            {
                dayzInfo.Modded = true;
            }
            else if (tag.StartsWith("shard", StringComparison.Ordinal))
            {
                // The whole tag is stored, including its prefix.
                dayzInfo.Shard = tag;
            }
            else if (tag.Contains(':'))
            {
                // Any other tag containing a colon, such as 14:30, is taken as the in-game time,
                // and a later such tag overwrites an earlier one.
                dayzInfo.InGameTime = tag;
            }
        }
        return dayzInfo;
    }
}
