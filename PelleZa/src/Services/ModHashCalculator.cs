using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.IO;
using System.Security.Cryptography;

namespace PelleZa.Services;

/// <summary>
/// ModHashes struct for hash results
/// </summary>
public struct ModHashes
{
    public byte[] FullHash { get; }
    public byte[] ShortHash { get; }

    public ModHashes(byte[] fullHash, byte[] shortHash)
    {
        FullHash = fullHash;
        ShortHash = shortHash;
    }
}

/// <summary>
/// ModHashCalculator using the RS Hash Algorithm
/// </summary>
public static class ModHashCalculator
{
    private static readonly string[] HashedDirectories = ["dta", "addons", "bin"];
    private static readonly ArrayComparer<byte> ByteArrayComparer = new();
    private static int _eboLogCount;

    /// <summary>
    /// Calculates the short mod hash for the mod folder at <paramref name="modDirectory"/>.
    /// </summary>
    /// <param name="modDirectory">Path to the mod folder</param>
    /// <returns>The short hash as a <see cref="uint"/> (first 4 bytes of the short-hash digest, little-endian)</returns>
    public static uint CalculateModHash(string modDirectory)
    {
        // Bad input throws directly here, before the try block, so it is not wrapped as
        // InvalidOperationException.
        if (string.IsNullOrWhiteSpace(modDirectory))
        {
            throw new ArgumentException("Argument is null or whitespace", nameof(modDirectory));
        }

        if (!Directory.Exists(modDirectory))
        {
            throw new DirectoryNotFoundException($"Directory {modDirectory} was not found.");
        }

        try
        {
            var hashes = CalculateHashInternal(modDirectory);
            // The short hash is a 4-byte RS digest, read back as a little-endian uint.
            return BitConverter.ToUInt32(hashes.ShortHash, 0);
        }
        catch (UnauthorizedAccessException ex)
        {
            throw new InvalidOperationException($"Access denied calculating hash for {modDirectory}: {ex.Message}", ex);
        }
        catch (IOException ex)
        {
            throw new InvalidOperationException($"IO error calculating hash for {modDirectory}: {ex.Message}", ex);
        }
        catch (ArgumentNullException ex)
        {
            throw new InvalidOperationException($"Argument null error calculating hash for {modDirectory}: {ex.Message}", ex);
        }
        catch (ArgumentException ex)
        {
            throw new InvalidOperationException($"Argument error calculating hash for {modDirectory}: {ex.Message}", ex);
        }
        catch (Exception ex)
        {
            // Every failure is surfaced as InvalidOperationException with the original as the
            // inner exception, so callers only need to catch one type.
            throw new InvalidOperationException($"Unexpected error calculating hash for {modDirectory}: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Internal calculation method that returns both hashes
    /// </summary>
    private static ModHashes CalculateHashInternal(string modDirPath)
    {
        byte[] fullHash = GetFullHashForModFolder(modDirPath);
        byte[] shortHash = GetShortHashFromFullHash(fullHash);
        return new ModHashes(fullHash, shortHash);
    }

    /// <summary>
    /// Asynchronously calculates the short mod hash on a background thread
    /// </summary>
    public static async Task<uint> CalculateModHashAsync(string modDirectory, CancellationToken cancellationToken = default)
    {
        return await Task.Run(() => CalculateModHash(modDirectory), cancellationToken);
    }

    /// <summary>
    /// Calculates the RS hash of the full-hash bytes (hashed again for the short hash)
    /// </summary>
    private static byte[] GetShortHashFromFullHash(byte[] fullHash)
    {
        using Stream stream = GetShortHashStream(fullHash);
        using RsHashAlgorithm rs = new();
        return rs.ComputeHash(stream);
    }

    /// <summary>
    /// Gets the SHA1 hash for a mod folder
    /// </summary>
    private static byte[] GetFullHashForModFolder(string modDirPath)
    {
        using Stream hashStream = GetFullHashStream(modDirPath);
        using var sha1 = SHA1.Create();
        return sha1.ComputeHash(hashStream);
    }

    /// <summary>
    /// Gets a stream of file hashes for a mod folder
    /// </summary>
    private static Stream GetFullHashStream(string modDirPath)
    {
        var hashes = GetHashesForGameFiles(modDirPath);
        var stream = new MemoryStream();

        // Per-file hashes are sorted by byte value, so the result does not depend on file order or
        // on the directory they came from.
        foreach (var hash in hashes.OrderBy(t => t, ByteArrayComparer))
        {
            // Each 20-byte file hash is written as 40 lowercase hex ASCII bytes before the SHA1
            // pass.
            var encodedHash = ToLowerHexAscii(hash);
            stream.Write(encodedHash, 0, encodedHash.Length);
        }

        // The stream is rewound so ComputeHash reads from the start and not from the end of what
        // was written.
        stream.Position = 0;
        return stream;
    }

    /// <summary>
    /// Gets hashes for all game files (.pbo and .ebo) in the mod folder
    /// </summary>
    private static IEnumerable<byte[]> GetHashesForGameFiles(string modDirPath)
    {
        // Only the dta, addons and bin subfolders count, and missing ones are skipped. A mod with
        // none of them hashes an empty stream.
        return HashedDirectories
            .Select(dirName => Path.Combine(modDirPath, dirName))
            .Where(dir => Directory.Exists(dir))
            .SelectMany(dir =>
                GetGameDataFiles(dir)
                    .OrderBy(f => f, StringComparer.Ordinal)
                    .Select(pboEboFile =>
                    {
                        return GetFileHash(pboEboFile);
                    }));
    }

    /// <summary>
    /// Gets a stream suitable for short hash calculation from a full hash
    /// </summary>
    private static Stream GetShortHashStream(byte[] fullHash)
    {
        var stream = new MemoryStream();
        byte[] reencodedHash = ToLowerHexAscii(fullHash);
        // A single length byte goes before the hex text. A 20-byte SHA1 becomes 40 hex bytes, so
        // the byte is 40, and the cast only holds for hashes under 128 bytes.
        stream.WriteByte((byte)reencodedHash.Length);
        stream.Write(reencodedHash, 0, reencodedHash.Length);
        stream.Seek(0, SeekOrigin.Begin);
        return stream;
    }

    /// <summary>
    /// Re-encodes a hash by converting each byte to two lowercase hex ASCII characters
    /// </summary>
    private static byte[] ToLowerHexAscii(byte[] hash)
    {
        byte[] reencodedHash = new byte[hash.Length * 2];
        for (int i = 0; i < hash.Length; i++)
        {
            reencodedHash[2 * i] = HexDigit(hash[i] >> 4);
            reencodedHash[(2 * i) + 1] = HexDigit(hash[i] & 0b1111);
        }

        return reencodedHash;
    }

    /// <summary>
    /// Converts a 4-bit value to an ASCII byte ('0'-'9' or 'a'-'f')
    /// </summary>
    private static byte HexDigit(int nibble)
    {
        // For example, 3 maps to '3' (0x33) and 11 maps to 'a' - 10 + 11, which is 'b'.
        return (byte)((nibble < 10 ? '0' : 'a' - 10) + nibble);
    }

    /// <summary>
    /// Gets all .pbo and .ebo files in a directory
    /// </summary>
    private static IEnumerable<string> GetGameDataFiles(string dir)
    {
        // These are two separate scans, so a file matching both patterns would be hashed twice.
        // The order does not matter because the hashes are sorted later.
        string[] pbos = Directory.GetFiles(dir, "*.pbo");
        string[] ebos = Directory.GetFiles(dir, "*.ebo");
        return pbos.Concat(ebos);
    }

    /// <summary>
    /// Attempts to extract a Steam Workshop ID from a path following pattern: ...\221100\{ID}\...
    /// </summary>
    private static long? TryExtractWorkshopIdFromPath(string path)
    {
        try
        {
            // Normalize separators
            char sep = Path.DirectorySeparatorChar;
            // Only the platform's directory separator is matched, so a path using the other
            // separator returns null.
            string marker = $"{sep}221100{sep}"; // DayZ appid = 221100
            int idx = path.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
            if (idx < 0)
            {
                return null;
            }

            int start = idx + marker.Length;
            if (start >= path.Length)
            {
                return null;
            }

            int end = path.IndexOf(sep, start);
            // The ID is the segment right after the marker. If it is not numeric, TryParse fails
            // and the result is null.
            string token = end < 0 ? path[start..] : path[start..end];
            return long.TryParse(token, out long id) ? id : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Gets the hash from a file by reading the last 20 bytes
    /// </summary>
    private static byte[] GetFileHash(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        byte[] hashBytes = new byte[20];
        // The file's own trailing 20 bytes are used as its hash, so the content is not read. A
        // file shorter than 20 bytes makes Seek throw, and that surfaces wrapped in
        // CalculateModHash.
        stream.Seek(-20, SeekOrigin.End);
        stream.ReadExactly(hashBytes, 0, hashBytes.Length);
        return hashBytes;
    }

    /// <summary>
    /// Custom array comparer for byte arrays
    /// </summary>
    private class ArrayComparer<T> : IComparer<T[]>
        where T : IComparable<T>
    {
        public int Compare(T[]? x, T[]? y)
        {
            // Null arrays are not allowed. Equal prefixes are ordered by length, so the shorter
            // array sorts first.
            int minLen = Math.Min(x!.Length, y!.Length);
            for (int i = 0; i < minLen; i++)
            {
                int comparison = x[i].CompareTo(y![i]);
                if (comparison != 0)
                {
                    return comparison;
                }
            }

            return x.Length.CompareTo(y!.Length);
        }
    }

    /// <summary>
    /// Custom HashAlgorithm implementing the RS Hash Algorithm
    /// </summary>
    private class RsHashAlgorithm : HashAlgorithm
    {
        private uint _a;
        private uint _b;
        private uint _hash;

        /// <summary>
        /// HashSize is in bits, so 32 means HashFinal returns 4 bytes.
        /// </summary>
        public override int HashSize => 32;

        public RsHashAlgorithm()
        {
            InitializeState();
        }

        public override void Initialize()
        {
            InitializeState();
        }

        private void InitializeState()
        {
            _hash = 0;
            _b = 378551;
            _a = 63689;
        }

        protected override void HashCore(byte[] array, int ibStart, int cbSize)
        {
            for (int i = 0; i < cbSize; i++)
            {
                byte data = array[ibStart + i];
                // All arithmetic is unchecked uint, so it wraps modulo 2^32. The multiplier _a
                // changes after every byte.
                _hash = (_hash * _a) + data;
                _a *= _b;
            }
        }

        protected override byte[] HashFinal()
        {
            // The output uses machine byte order, which is little-endian on the usual platforms.
            // This matches the ToUInt32 read in CalculateModHash.
            return BitConverter.GetBytes(_hash);
        }
    }
}
