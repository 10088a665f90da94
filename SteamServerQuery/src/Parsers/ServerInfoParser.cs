using System.Globalization;
using SteamServerQuery.Exceptions;
using SteamServerQuery.Models;

namespace SteamServerQuery.Parsers;

/// <summary>
/// Provides methods for parsing server information response packets into strongly typed ServerInfo objects
/// </summary>
public static class ServerInfoParser
{
    private const uint DAYZ_APP_ID = 221100;
    /// <summary>
    /// Parse server information from a response byte array into a ServerInfo object
    /// </summary>
    public static ServerInfo ParseInfo(byte[] data, uint steamAppId = 0)
    {
        var reader = new ByteReader(data);

        // A2S_INFO response format:
        // Header: 0xFF 0xFF 0xFF 0xFF
        // Type: 0x49 ('I')
        // Protocol version
        // Server name (null-terminated string)
        // Map name (null-terminated string) 
        // Game folder (null-terminated string)
        // Game name (null-terminated string)
        // App ID
        // Number of players
        // Max players
        // Number of bots
        // Server type
        // Server OS
        // Password protected
        // VAC secured
        // Version (null-terminated string)
        // Extra Data Flag (optional)
        // Port, SteamID, etc. based on flags

        var header = reader.ReadUInt32();
        // The A2S_INFO header must be 0xFFFFFFFF. Unlike the rules parser, no raw data is attached
        // here.
        if (header != 0xFFFFFFFF)
            throw new InvalidServerResponseException("Unknown", "Invalid A2S_INFO response header");

        var responseType = reader.ReadUInt8();
        // 0x49 is 'I', the info response type.
        if (responseType != 0x49)
            throw new InvalidServerResponseException("Unknown", "Invalid A2S_INFO response type");

        var result = new ServerInfo();
        result.Protocol = reader.ReadUInt8();
        result.ServerName = reader.ReadCString();
        result.Map = reader.ReadCString();
        result.GameFolder = reader.ReadCString();
        result.GameName = reader.ReadCString();
        // The App ID is read only to advance the reader, so SteamAppId always stays 0.
        reader.ReadUInt16(); // App ID (not stored)
        result.PlayersOnline = reader.ReadUInt8();
        result.MaxPlayers = reader.ReadUInt8();
        result.BotCount = reader.ReadUInt8();
        result.ServerType = (ServerType)reader.ReadUInt8();
        result.ServerOS = (ServerOS)reader.ReadUInt8();
        result.PasswordProtected = reader.ReadUInt8() != 0;
        result.VacSecured = reader.ReadUInt8() != 0;
        result.GameVersion = reader.ReadCString();

        // The extra data flag is optional. Without it, Port, SteamId, Keywords and GameId keep
        // their defaults.
        if (!reader.CanRead(1))
            return result;

        var extraDataFlag = reader.ReadUInt8();

        // 0x80 - Port
        if ((extraDataFlag & 0x80) != 0)
            result.Port = reader.ReadUInt16();

        // 0x10 - SteamID
        if ((extraDataFlag & 0x10) != 0)
            result.SteamId = reader.ReadUInt64();

        // 0x40 - Spectator port + name
        if ((extraDataFlag & 0x40) != 0)
        {
            // The spectator port and name are read and discarded so that the keywords and game ID
            // are read from the right offset.
            var _ = reader.ReadUInt16();
            var __ = reader.ReadCString();
        }

        // 0x20 - Keywords
        if ((extraDataFlag & 0x20) != 0)
            result.Keywords = reader.ReadCString();

        // 0x01 - Game ID
        if ((extraDataFlag & 0x01) != 0)
            result.GameId = reader.ReadUInt64();

        return result;
    }

    /// <summary>
    /// Parse DayZ server information including DayZ-specific fields
    /// </summary>
    public static DayZServerInfo ParseDayZInfo(byte[] data)
    {
        // Parse the base server info first
        var baseInfo = ParseInfo(data, DAYZ_APP_ID);
        // The base fields are copied first, and the DayZ fields start at their defaults.
        var dayzInfo = new DayZServerInfo(baseInfo);

        // DayZ-specific data is embedded in the keywords
        if (string.IsNullOrEmpty(baseInfo.Keywords)) 
            return dayzInfo;

        // Parse DayZ-specific keywords
        var keywords = baseInfo.Keywords.Split(',');
        // Keywords are comma separated, and entries that match nothing are ignored. "etm4.5" gives
        // 4.5, parsed with invariant culture so the decimal point does not depend on locale; a
        // malformed number throws FormatException. The shard test comes before the colon test, so
        // a shard keyword containing ':' is stored as Shard.
        foreach (var keyword in keywords)
            if (keyword.StartsWith("etm"))
                dayzInfo.TimeAcceleration = float.Parse(keyword[3..], CultureInfo.InvariantCulture);
            else if (keyword.StartsWith("entm"))
                dayzInfo.NightTimeAcceleration = float.Parse(keyword[4..], CultureInfo.InvariantCulture);
            else if (keyword == "battleye")
                dayzInfo.BattlEyeProtected = true;
            else if (keyword == "external")
                dayzInfo.External = true;
            else if (keyword == "privHive")
                dayzInfo.PrivateHive = true;
            else if (keyword == "mod")
                dayzInfo.Modded = true;
            else if (keyword.StartsWith("shard"))
                dayzInfo.Shard = keyword;
            else if (keyword.Contains(':')) // InGameTime (inGameTime:[time])
                dayzInfo.InGameTime = keyword;

        return dayzInfo;
    }
}
