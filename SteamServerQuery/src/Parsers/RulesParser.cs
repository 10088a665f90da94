using System.Buffers.Binary;
using System.Numerics;
using System.Text;
using SteamServerQuery.Exceptions;
using SteamServerQuery.Models;

namespace SteamServerQuery.Parsers;

/// <summary>
/// Provides methods for parsing server rules response packets into strongly typed ServerRules objects
/// </summary>
public static class RulesParser
{
    /// <summary>
    /// Parse server rules from a response byte array into a ServerRules object
    /// </summary>
    public static ServerRules ParseRules(byte[] data, ulong steamId)
    {
        var (result, _) = ParseRulesInternal(data, steamId);
        return result;
    }

    /// <summary>
    /// Parse DayZ server rules, including vanilla and experimental rules, mods, DLCs, performance settings
    /// </summary>
    public static ServerRules ParseDayZRules(byte[] data, ulong steamId)
    {
        // Run the base parser, which also collects the numeric‑keyed rule chunks
        var (result, orderedChunks) = ParseRulesInternal(data, steamId);
        // With no two-byte keys there is no DayZ blob, so the result holds only the text rules and
        // Dlcs and Mods stay empty.
        if (orderedChunks.Count == 0)
            return result;                       // nothing numeric or unexpected format

        // Re‑assemble the binary blob in numeric order and drop the prefix keys
        orderedChunks.Sort((a, b) => a.key.CompareTo(b.key));
        var assembled = orderedChunks.SelectMany(x => x.bytes).ToArray();

        // Perform the escape token substitutions
        var tokens = new List<(byte[] pattern, byte[] replacement)>
        {
            (new byte[] { (byte)'\u0001', (byte)'\u0002' }, new byte[] { 0x00 }), // escaped nulls
            (new byte[] { (byte)'\u0001', (byte)'\u0003' }, new byte[] { 0xFF }), // escaped 0xFF
            (new byte[] { (byte)'\u0001', (byte)'\u0001' }, new byte[] { 0x01 })  // escaped 0x01
        };
        // All patterns are matched in one left-to-right pass, so decoded bytes are never rescanned.
        // At most one pattern can match at any position, so list order does not change the result.
        using (var ms = new MemoryStream(assembled.Length))
        {
            for (var i = 0; i < assembled.Length;)
            {
                var matched = false;
                foreach (var (pattern, replacement) in tokens)
                {
                    if (i + pattern.Length <= assembled.Length &&
                        assembled.AsSpan(i, pattern.Length).SequenceEqual(pattern))
                    {
                        ms.Write(replacement, 0, replacement.Length);
                        i += pattern.Length;
                        matched = true;
                        break;
                    }
                }
                if (!matched)
                    ms.WriteByte(assembled[i++]);
            }
            assembled = ms.ToArray();
        }

        // Now drive ByteReader over the clean DayZ blob
        var dz = new ByteReader(assembled, "<", Encoding.UTF8);

        // server flags – expansion + experimental are unused at the moment
        dz.ReadUInt8();      // expansion flag (0/1) – ignore
        dz.ReadUInt8();      // experimental flag (0/1) – ignore

        // DLC IDs
        {
            // The number of DLC IDs equals the number of set bits in the 16-bit mask. For example,
            // mask 0x0005 gives 2 IDs of 4 bytes each. Each name holds the ID as decimal text.
            var dlcCount = BitOperations.PopCount(dz.ReadUInt16()); // bit‑mask → number of DLCs
            for (var i = 0; i < dlcCount; i++)
                result.Dlcs.Add(new DlcInfo { Name = dz.ReadUInt32().ToString(), Url = string.Empty });
        }

        // Mods: <hash32><sizeFlags><workshopId(0‑15)><nameLen><name>
        {
            // The count is one byte, so there are at most 255 mods. The loop also stops early when
            // no byte is left to read.
            var modCount = dz.ReadUInt8();
            for (var i = 0; i < modCount && dz.CanRead(1); i++)
            {
                // These first four bytes become the mod hash and are not part of the workshop ID.
                var idLow32 = dz.ReadUInt32();
                var sizeByte = dz.ReadUInt8();
                // Only the low nibble is used, giving a 0–15 byte ID extension. The high nibble is
                // ignored.
                var sizeValue = sizeByte & 0x0F;
                var idExtension = dz.ReadBytes(sizeValue);
                var nameLength = dz.ReadUInt8();
                var name = nameLength > 0 ? dz.ReadString(nameLength) : string.Empty;

                // An extension of 0x39 0x30 gives 12345 on a little-endian machine, and an empty
                // extension gives 0.
                var workshopId = BytesToUInt64(idExtension);
                result.Mods.Add(new ServerMod(workshopId, name, idLow32));
            }
        }

        return result;
    }


    // --------------------------------------------------------------------
    // INTERNAL SHARED WORKER
    // --------------------------------------------------------------------
    private static (ServerRules Result, List<(ushort key, byte[] bytes)> OrderedChunks) ParseRulesInternal(byte[] data, ulong steamId)
    {
        var encoding = Encoding.UTF8;
        var reader = new ByteReader(data, "<", encoding);               // Vanilla byte reader

        // Header validation
        var header = reader.ReadUInt32();
        // Any header other than 0xFFFFFFFF is rejected, and the raw packet is attached to the
        // exception.
        if (header != 0xFFFFFFFF)
            throw new InvalidServerResponseException("Unknown", "Invalid A2S_RULES response header", data);

        var responseType = reader.ReadUInt8();
        // 0x45 is 'E', the rules response type.
        if (responseType != 0x45)
            throw new InvalidServerResponseException("Unknown", "Invalid A2S_RULES response type", data);

        var result = new ServerRules { SteamId = steamId };
        var orderedChunks = new List<(ushort key, byte[] bytes)>();

        var rulesCount = reader.ReadUInt16();

        for (var i = 0; i < rulesCount; i++)
        {
            // Keys and values are kept as raw bytes so that binary chunk values are not altered by
            // UTF-8 decoding.
            var keyBytes = reader.ReadCStringBytes(1);   // variable length
            var valueBytes = reader.ReadCStringBytes(1);   // variable length

            // The value has already been consumed at this point, so skipping an empty key keeps
            // the reader aligned.
            if (keyBytes.Length == 0) continue;           // safety – shouldn’t happen

            // Any key of exactly two bytes is treated as a little-endian chunk index, even a
            // two-character text key. For example, 0x01 0x00 gives 1.
            if (keyBytes.Length == 2)
            {
                // DayZ chunk – numeric key + raw payload
                var key = BinaryPrimitives.ReadUInt16LittleEndian(keyBytes);
                orderedChunks.Add((key, valueBytes));
            }
            else
            {
                // Normal UTF‑8 K/V pair
                var key = encoding.GetString(keyBytes);
                var val = encoding.GetString(valueBytes);
                // A later duplicate key overwrites the earlier value.
                if (!string.IsNullOrEmpty(key))
                    result.Rules[key] = val;
            }
        }

        return (result, orderedChunks);
    }


    // --------------------------------------------------------------------
    // Utility helpers
    // --------------------------------------------------------------------
    private static byte[] ReplaceAll(byte[] input, byte[] seq, byte[] replacement)
    {
        // Null input gives an empty array, and empty input is returned as is.
        if (input == null || input.Length == 0) return input ?? Array.Empty<byte>();
        if (seq == null || seq.Length == 0) return input;
        replacement ??= Array.Empty<byte>();

        using var ms = new MemoryStream(input.Length);
        // Matches never overlap and replaced output is not rescanned. With pattern 01 01 → 01, the
        // input 01 01 01 becomes 01 01.
        for (var i = 0; i < input.Length;)
        {
            if (i + seq.Length <= input.Length &&
                input.AsSpan(i, seq.Length).SequenceEqual(seq))
            {
                ms.Write(replacement, 0, replacement.Length);
                i += seq.Length;
            }
            else
            {
                ms.WriteByte(input[i]);
                i++;
            }
        }

        return ms.ToArray();
    }

    /// <summary>
    /// The bytes are zero-padded in the high positions. Anything beyond 8 bytes is cut off, so only
    /// the first 8 bytes count.
    /// </summary>
    private static ulong BytesToUInt64(byte[] bytes)
    {
        if (bytes == null || bytes.Length == 0) return 0UL;

        // Clamp to 8 bytes in case the incoming file ID is longer
        if (bytes.Length > 8)
        {
            var tmp = new byte[8];
            Array.Copy(bytes, 0, tmp, 0, 8);
            bytes = tmp;
        }

        var buffer = new byte[8];
        Array.Copy(bytes, 0, buffer, 0, bytes.Length);  // zero‑pad
        return BitConverter.ToUInt64(buffer, 0);
    }
}
