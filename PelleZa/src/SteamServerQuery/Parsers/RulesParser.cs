/*
 * Parses A2S_RULES replies into ServerRules. ParseRulesInternal checks the header, reads the
 * key/value pairs into the Rules dictionary, and sets aside any pair whose key is exactly two
 * bytes as an indexed chunk. ParseRules returns only the dictionary result. ParseDayZRules also
 * sorts those chunks by index, joins them, and undoes escape sequences with ReplaceAll. From the
 * joined bytes it reads a DLC bitmask with one hash per set bit, then a mod list, and it flags the
 * list as truncated when the data runs short. The rest of ParseDayZRules only writes debug lines
 * about the description and name keys.
 */
using SteamServerQuery.Exceptions;
using SteamServerQuery.Logging;
using SteamServerQuery.Models;
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace SteamServerQuery.Parsers;

/// <summary>
/// Provides functionality to parse information about rules from raw data packets in the Source Engine A2S_RULES protocol.
/// </summary>
public static class RulesParser
{
    public static ServerRules ParseRules(byte[] data, ulong steamId)
    {
        // The chunk list is discarded here, and two-byte keys never reach Rules in either method.
        var (rules, _) = ParseRulesInternal(data, steamId);
        return rules;
    }
    
    public static ServerRules ParseDayZRules(byte[] data, ulong steamId)
    {
        var (rules, pendingChunks) = ParseRulesInternal(data, steamId);
        
        // No pending chunks
        if (pendingChunks.Count == 0)
        {
            return rules;
        }
        
        // Sort chunks and combine them
        pendingChunks.Sort((a, b) => a.Index.CompareTo(b.Index));
        
        // Concatenating in index order means chunks that arrived as 1 then 0 yield chunk 0's bytes
        // followed by chunk 1's bytes.
        byte[] chunkedData = pendingChunks.SelectMany(x => x.Data).ToArray();

        // Escape sequences to replace with their plain byte values
        // Otherwise we will encounter read issues in the DayZ rules data
        var replacements = new (byte[] Seq, byte[] Repl)[]
        {
            (new byte[] { 0x01, 0x02 }, new byte[] { 0x00 }),
            (new byte[] { 0x01, 0x03 }, new byte[] { 0xFF }),
            (new byte[] { 0x01, 0x01 }, new byte[] { 0x01 })
        };

        // All pairs are matched in one pass over the buffer, so a byte a replacement produced is
        // never read again; for example, bytes 01 01 02 become 01 02, not 00.
        chunkedData = ReplaceAll(chunkedData, replacements);
        var chunkReader = new ByteReader(chunkedData, encoding: Encoding.UTF8);

        // The first byte is read and ignored. A non-zero second byte marks the mod list as
        // truncated before any mod is read.
        chunkReader.ReadUInt8();  // DLC Packet Version
        if (chunkReader.ReadUInt8() != 0)
        {
            rules.ModListTruncated = true;
        }
        
        // 16 DLC flags (seriously)
        ushort flags = chunkReader.ReadUInt16();
        // Each set bit in the 16-bit mask is followed by one four-byte hash, read in bit order
        // from 0 upward. For example, flags 0x0005 set bits 0 and 2, so two hashes are read and
        // stored with Bit 0 and Bit 2.
        rules.DlcFlags = flags;
        for (int bit = 0; bit < 16; bit++)
        {
            // The server being queried tells us what *it* has
            // Not every DLC will be in the mask, but we are going to define them as clean checks as they are bit-sets
            // We just provide what info the server has based on the number of DLCs it tells us it has
            if ((flags & (1 << bit)) != 0)
            {
                rules.Dlcs.Add(new DlcInfo
                {
                    Bit = bit,
                    Hash = chunkReader.ReadUInt32()
                });
            }
        }

        // Mod count
        int modCount = chunkReader.ReadUInt8();
        // The count is kept as sent, even when fewer mods are parsed.
        rules.ModsAdvertised = modCount;
        // Each entry is a four-byte hash, then a length byte whose low four bits say how many
        // workshop-ID bytes follow, then those bytes, then a name-length byte and the name. The
        // loop also stops as soon as no byte is left.
        for (int i = 0; i < modCount && chunkReader.CanRead(1); i++)
        {
            try
            {
                uint modHash = chunkReader.ReadUInt32();
                // Masking with 0x0F caps the ID at 15 bytes, and BytesToUInt64 uses only the first
                // eight of them.
                int idBytes = chunkReader.ReadUInt8() & 0x0F;
                
                // Workshop ID read
                ulong workshopId = BytesToUInt64(chunkReader.ReadBytes(idBytes));
                
                // Name read
                int nameLen = chunkReader.ReadUInt8();
                string name = nameLen > 0 ? chunkReader.ReadString(nameLen) : string.Empty;
                
                rules.Mods.Add(new ServerMod(workshopId, name, modHash));
            }
            catch (Exception ex)
            {
                // Truncated: The payload didn't fit everything. Quit early.
                DebugLog.WriteLine($"Mod list ends early at entry {i + 1}/{modCount}: {ex.Message}");
                rules.ModListTruncated = true; 
                break;
            }
        }

        // This catches every way the list can fall short, including the loop ending on CanRead
        // without any exception.
        if (rules.Mods.Count != modCount)
        {
            rules.ModListTruncated = true;
            DebugLog.WriteLine($"Mod list incomplete: parsed {rules.Mods.Count} of {modCount}");
        }

        // Only the first 20 keys are logged, in dictionary enumeration order.
        List<string> ruleKeys = rules.Rules.Keys.Take(20).ToList();
        if (ruleKeys.Count > 0)
        {
            DebugLog.WriteLine($"A2S Rules Parser - Available rule keys ({rules.Rules.Count} total, showing first {ruleKeys.Count}): {string.Join(", ", ruleKeys)}");
        }

        if (rules.Rules.TryGetValue("description", out string? description) || rules.Rules.TryGetValue("Description", out description))
        {
            DebugLog.WriteLine($"✅ A2S Rules Parser - Description found: '{description}' (Length: {description?.Length ?? 0})");
        }
        else if (steamId % 1000 == 0)
        {
            DebugLog.WriteLine("A2S Rules Parser - No description field found in rules (checked 'description' and 'Description' keys)");
        }

        string? serverName = null;
        // Keys are tried in this order and the first hit wins. A failed TryGetValue resets
        // serverName to null, so it is non-null after the loop only when some key matched. The
        // name is only logged and is not stored.
        string[] nameKeys = { "name", "Name", "serverName", "ServerName", "hostname", "Hostname", "hostName", "HostName" };
        foreach (string nameKey in nameKeys)
        {
            if (rules.Rules.TryGetValue(nameKey, out serverName))
            {
                DebugLog.WriteLine($"🔍 A2S Rules Parser - Server Name found (key: '{nameKey}'): '{serverName}' (Length: {serverName?.Length ?? 0})");
                break;
            }
        }

        if (serverName == null)
        {
            DebugLog.WriteLine("A2S Rules Parser - No server name field found in rules. Checked keys: " + string.Join(", ", nameKeys));
            DebugLog.WriteLine("A2S Rules Parser - All available rule keys: " + string.Join(", ", rules.Rules.Keys));
        }
        
        return rules;
    }
    
    /// <summary>
    /// Returns the parsed rules together with the chunk list. Chunks keep their raw bytes rather
    /// than decoded text.
    /// </summary>
    private static (ServerRules Rules, List<(ushort Index, byte[] Data)> PendingChunks) ParseRulesInternal(byte[] data, ulong steamId)
    {
        Encoding encoding = Encoding.UTF8;
        ByteReader reader = new ByteReader(data, encoding: encoding);
        
        // Header = 0xFFFFFFFF, Response type = 'E'
        if (reader.ReadUInt32() != 0xFFFFFFFF)
        {
            throw new InvalidServerResponseException("Unknown", "Invalid A2S_RULES response header", data);
        }
        if (reader.ReadUInt8() != 0x45)
        {
            throw new InvalidServerResponseException("Unknown", "Invalid A2S_RULES response type", data);
        }

        var rules = new ServerRules
        {
            SteamId = steamId,
            Rules = new Dictionary<string, string>()
        };

        // DayZ delivers some of its rule outputs in chunks with two-byte keys holding the chunk index,
        // And does nothing to indicate that they are chunked outside of having a two-byte key where Source usually has one
        // So we must collect the chunks, sort them, and reintegrate them into the data...
        // ...then feed them to the rules parser
        var pendingChunks = new List<(ushort Index, byte[] Data)>();

        // The rule count drives the loop. Each pass reads a key and then a value, so a pair with
        // an empty key is still consumed but dropped.
        ushort ruleCount = reader.ReadUInt16();
        for (int i = 0; i < ruleCount; i++)
        {
            byte[] keyBytes = reader.ReadCStringBytes(1);
            byte[] valueBytes = reader.ReadCStringBytes(1);
            
            if (keyBytes.Length > 0)
            {
                if (keyBytes.Length == 2)
                {
                    // Chunk tag
                    ushort index = BinaryPrimitives.ReadUInt16LittleEndian(keyBytes);
                    pendingChunks.Add((index, valueBytes));
                    continue;
                }
                
                string key = encoding.GetString(keyBytes);
                string value = encoding.GetString(valueBytes);
                
                if (!string.IsNullOrEmpty(key))
                {
                    // A repeated key overwrites the earlier value, so the last one wins.
                    rules.Rules[key] = value;
                }
            }
        }
        
        return (rules, pendingChunks);
    }
    
    /// <summary>
    /// Returns a new array in which every non-overlapping match of any seq is replaced by its
    /// Repl, scanning left to right; after a match the scan resumes past it, so output bytes are
    /// never rescanned. A null input gives an empty array.
    /// </summary>
    private static byte[] ReplaceAll(byte[] input, (byte[] Seq, byte[] Repl)[] replacements)
    {
        if (input == null || input.Length == 0)
        {
            return input ?? Array.Empty<byte>();
        }

        using (var ms = new MemoryStream(input.Length))
        {
            int pos = 0;
            
            while (pos < input.Length)
            {
                // For example, input 01 01 01 with seq 01 01 and replacement 01 matches at
                // position 0 and then copies the last 01, giving 01 01.
                var (seq, replacement) = Array.Find(replacements, r => r.Seq.Length > 0
                    && pos + r.Seq.Length <= input.Length && input.AsSpan(pos, r.Seq.Length).SequenceEqual(r.Seq));
                if (seq != null)
                {
                    ms.Write(replacement, 0, replacement.Length);
                    pos += seq.Length;
                    continue;
                }
                
                ms.WriteByte(input[pos]);
                pos++;
            }
            
            return ms.ToArray();
        }
    }
    
    /// <summary>
    /// Packs up to eight bytes into a ulong in BitConverter order and pads with trailing zero
    /// bytes. On a little-endian machine, bytes 39 30 give 12345. More than eight bytes are cut to
    /// the first eight, and none gives 0.
    /// </summary>
    private static ulong BytesToUInt64(byte[] bytes)
    {
        if (bytes == null || bytes.Length == 0)
        {
            return 0;
        }

        if (bytes.Length > 8)
        {
            var buff = new byte[8];
            Array.Copy(bytes, 0, buff, 0, 8);
            bytes = buff;
        }
        
        var full = new byte[8];
        Array.Copy(bytes, 0, full, 0, bytes.Length);
        return BitConverter.ToUInt64(full, 0);
    }
}
