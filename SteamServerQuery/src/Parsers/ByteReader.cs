using System.Buffers.Binary;
using System.Runtime.InteropServices;
using System.Text;

namespace SteamServerQuery.Parsers;

/// <summary>
/// Helper class for reading binary data with endianness support
/// </summary>
public sealed class ByteReader
{
    private readonly byte[] _data;
    private int _offset;
    /// <summary>
    /// Only the first character of the endian string is kept; it is placed in front of every Unpack
    /// format.
    /// </summary>
    private readonly char _endian;
    private readonly Encoding? _encoding;

    /// <summary>
    /// Creates a new ByteReader
    /// </summary>
    /// <param name="data">Binary data to read from</param>
    /// <param name="endian">Byte order: "&lt;" reads little-endian, any other value big-endian</param>
    /// <param name="encoding">Text encoding for string operations</param>
    public ByteReader(byte[] data, string endian = "=", Encoding? encoding = null)
    {
        _data = data;
        _offset = 0;
        // Null or empty falls back to '=', which StructUnpack reads as big-endian since only '<'
        // selects little-endian.
        _endian = string.IsNullOrEmpty(endian) ? '=' : endian[0];
        _encoding = encoding;
    }

    /// <summary>
    /// Reads a specified number of bytes from the stream
    /// </summary>
    /// <param name="size">Number of bytes to read. If -1, reads all remaining bytes</param>
    /// <returns>Byte array</returns>
    public byte[] Read(int size = -1)
    {
        // A negative size returns everything left and moves to the end; an empty array when
        // already there.
        if (size < 0)
        {
            var result = _data.Skip(_offset).ToArray();
            _offset = _data.Length;
            return result;
        }

        // A read past the end throws and leaves the offset unchanged.
        if (_offset + size > _data.Length)
            throw new ArgumentException("Attempted to read beyond the end of the stream.");

        var buffer = new byte[size];
        Array.Copy(_data, _offset, buffer, 0, size);
        _offset += size;
        return buffer;
    }

    /// <summary>
    /// Unpacks binary data according to format string
    /// </summary>
    /// <param name="fmt">Format string (e.g., "BH", "L", "HHf")</param>
    /// <returns>Tuple of unpacked values</returns>
    public object[] Unpack(string fmt)
    {
        // The stored endian character becomes format position 0; size and unpack loops both start
        // at index 1 to skip it.
        fmt = _endian + fmt;
        var size = StructCalcSize(fmt);
        var buffer = Read(size);
        return StructUnpack(fmt, buffer);
    }

    /// <summary>
    /// Unpacks a single value from binary data
    /// </summary>
    /// <param name="fmt">Format string</param>
    /// <returns>Unpacked value</returns>
    public object UnpackOne(string fmt)
    {
        var result = Unpack(fmt);
        // A format with several codes throws here, but only after its bytes have been consumed.
        if (result.Length != 1)
            throw new InvalidOperationException("Expected single value");
        return result[0];
    }

    /// <summary>
    /// Reads an unsigned 8-bit integer
    /// </summary>
    public byte ReadUInt8()
    {
        var result = UnpackOne("B");
        // The unboxing cast must match the boxed type exactly: "B" boxes a byte, "H" a ushort, "L"
        // a uint, "Q" a ulong.
        return (byte)result;
    }

    /// <summary>
    /// Reads an unsigned 16-bit integer
    /// </summary>
    public ushort ReadUInt16()
    {
        var result = UnpackOne("H");
        return (ushort)result;
    }

    /// <summary>
    /// Reads an unsigned 32-bit integer
    /// </summary>
    public uint ReadUInt32()
    {
        var result = UnpackOne("L");
        return (uint)result;
    }

    /// <summary>
    /// Reads an unsigned 64-bit integer
    /// </summary>
    public ulong ReadUInt64()
    {
        var result = UnpackOne("Q");
        return (ulong)result;
    }

    /// <summary>
    /// Reads a null-terminated raw C-string as bytes
    /// </summary>
    public byte[] ReadCStringBytes(int charsize = 1)
    {
        using var ms = new MemoryStream();

        // At most 1024 characters are read; a longer string is returned cut off and the reader
        // stays inside it, not after its terminator.
        for (var i = 0; i < 1024; i++)
        {
            // Running off the end with no terminator throws from Read instead of returning a
            // partial string.
            var chunk = Read(charsize);
            var allZero = true;

            for (var j = 0; j < chunk.Length; j++)
            {
                if (chunk[j] != 0)
                {
                    allZero = false;
                    break;
                }
            }

            // Only an all-zero character of charsize bytes ends the string, so with charsize 2 a
            // lone zero byte inside a character is kept.
            if (allZero)
                break;

            ms.Write(chunk, 0, chunk.Length);
        }

        return ms.ToArray();
    }

    /// <summary>
    /// Reads a null-terminated C-string
    /// </summary>
    /// <param name="charsize">Size of each character (1 for UTF-8)</param>
    public string ReadCString(int charsize = 1)
    {
        using var ms = new MemoryStream();
        
        for (var count = 0; count < 1024; count++)
        {
            var chunk = Read(charsize);
            
            // Convert to integer for comparison (little-endian)
            var val = 0;
            for (var i = 0; i < chunk.Length; i++)
            {
                // Bytes are combined little-endian; for charsize above 4 the shift wraps modulo 32
                // and higher bytes overlap lower ones.
                val |= chunk[i] << (8 * i);
            }
            
            if (val == 0)
                break;
                
            ms.Write(chunk, 0, chunk.Length);
        }

        var bytes = ms.ToArray();
        
        // Decode characters if encoding specified
        if (_encoding != null)
        {
            // Without an encoding, UTF-8 is used, even when charsize is greater than 1.
            return _encoding.GetString(bytes);
        }
        
        return System.Text.Encoding.UTF8.GetString(bytes);
    }

    /// <summary>
    /// Reads a string of specified length
    /// </summary>
    public string ReadString(int length)
    {
        var bytes = Read(length);
        if (_encoding != null)
        {
            return _encoding.GetString(bytes);
        }
        return System.Text.Encoding.UTF8.GetString(bytes);
    }

    /// <summary>
    /// Reads raw bytes
    /// </summary>
    public byte[] ReadBytes(int length) => Read(length);

    /// <summary>
    /// Checks if there are enough bytes remaining
    /// </summary>
    public bool CanRead(int bytes) => (_offset + bytes) <= _data.Length;

    /// <summary>
    /// Counts bytes for every code after the endian character, e.g. "&lt;BHL" is 1+2+4 = 7; unknown
    /// codes throw before anything is read.
    /// </summary>
    private static int StructCalcSize(string fmt)
    {
        var size = 0;

        for (var i = 1; i < fmt.Length; i++)
        {
            var c = fmt[i];
            size += c switch
            {
                'B' or 'b' or 'c' => 1,
                'H' or 'h' => 2,
                'L' or 'f' or 'l' => 4,
                'Q' or 'd' or 'q' => 8,
                _ => throw new NotSupportedException($"Unsupported format char: {c}")
            };
        }

        return size;
    }

    private object[] StructUnpack(string fmt, byte[] data)
    {
        var endian = fmt[0];
        var offset = 0;
        var values = new List<object>();

        for (var i = 1; i < fmt.Length; i++)
        {
            var c = fmt[i];
            switch (c)
            {
                case 'b':
                    values.Add((sbyte)data[offset]);
                    offset += 1;
                    break;
                case 'B':
                    values.Add(data[offset]);
                    offset += 1;
                    break;
                case 'c':
                    // 'c' adds a one-byte array rather than a char, so callers must cast the
                    // result to byte[].
                    values.Add(data[offset..(offset + 1)]);
                    offset += 1;
                    break;
                case 'h':
                    values.Add(endian == '<' ? BinaryPrimitives.ReadInt16LittleEndian(data.AsSpan(offset)) : BinaryPrimitives.ReadInt16BigEndian(data.AsSpan(offset)));
                    offset += 2;
                    break;
                case 'H':
                    values.Add(endian == '<' ? BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(offset)) : BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(offset)));
                    offset += 2;
                    break;
                case 'l':
                    values.Add(endian == '<' ? BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(offset)) : BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(offset)));
                    offset += 4;
                    break;
                case 'L':
                    values.Add(endian == '<' ? BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(offset)) : BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(offset)));
                    offset += 4;
                    break;
                case 'q':
                    values.Add(endian == '<' ? BinaryPrimitives.ReadInt64LittleEndian(data.AsSpan(offset)) : BinaryPrimitives.ReadInt64BigEndian(data.AsSpan(offset)));
                    offset += 8;
                    break;
                case 'Q':
                    values.Add(endian == '<' ? BinaryPrimitives.ReadUInt64LittleEndian(data.AsSpan(offset)) : BinaryPrimitives.ReadUInt64BigEndian(data.AsSpan(offset)));
                    offset += 8;
                    break;
                case 'f':
                    values.Add(endian == '<' ? BitConverter.Int32BitsToSingle(BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(offset))) : BitConverter.Int32BitsToSingle(BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(offset))));
                    offset += 4;
                    break;
                case 'd':
                    values.Add(endian == '<' ? BitConverter.Int64BitsToDouble(BinaryPrimitives.ReadInt64LittleEndian(data.AsSpan(offset))) : BitConverter.Int64BitsToDouble(BinaryPrimitives.ReadInt64BigEndian(data.AsSpan(offset))));
                    offset += 8;
                    break;
                default:
                    throw new NotSupportedException($"Unsupported format char: {c}");
            }
        }

        return [.. values];
    }
}
