/*
 * Wraps one response buffer with a forward-only cursor that every read advances. Fixed-size values
 * go through Unpack, which puts the reader's byte-order character in front of a format string,
 * sums the field sizes with StructCalcSize, takes that many bytes with the bounds-checked Read and
 * decodes them in StructUnpack. The typed ReadUInt helpers are one-character formats on top of it.
 * Strings are read either as null-terminated runs of charsize-byte units or at a fixed length,
 * then decoded with the given encoding or with UTF-8.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using SteamServerQuery.Exceptions;
using SteamServerQuery.Logging;

namespace SteamServerQuery.Parsers;

/// <summary>
/// Sequentially reads little-endian integers, strings and byte runs from a
/// Steam query response.
/// </summary>
/// <remarks>
/// <para>
/// Raw byte reads are bounds checked against the supplied buffer: a short or corrupt
/// response raises <see cref="InvalidServerResponseException"/> instead of
/// surfacing as a raw <see cref="IndexOutOfRangeException"/> or overflow.
/// </para>
/// <para>
/// Binary values are decoded with <see cref="BinaryPrimitives"/>, so byte order
/// is fixed by the call rather than by a process wide change.
/// </para>
/// <para>
/// Strings are decoded with the optional server encoding, otherwise as UTF-8.
/// </para>
/// </remarks>
public sealed class ByteReader
{
    private readonly byte[] _data;
    private int _offset;
    /// <summary>
    /// Only '&gt;' selects big-endian decoding in StructUnpack; any other character, including the
    /// default '=', reads little-endian. A null or empty argument falls back to '='.
    /// </summary>
    private readonly char _endian;
    private readonly Encoding? _encoding;

    public ByteReader(byte[] data, string endian = "=", Encoding? encoding = null)
    {
        _data = data;
        _offset = 0;
        _endian = string.IsNullOrEmpty(endian) ? '=' : endian[0];
        _encoding = encoding;
    }

    /// <summary>
    /// Read <paramref name="size"/> raw bytes; <c>-1</c> reads the remainder.
    /// </summary>
    public byte[] Read(int size = -1)
    {
        // A negative size takes the remainder and moves the cursor to the end; e.g. at offset 10
        // of 25 it returns 15 bytes.
        if (size < 0)
        {
            var result = _data.Skip(_offset).ToArray();
            _offset = _data.Length;
            return result;
        }

        // The bounds check runs before the cursor moves, so a failed read leaves the offset
        // unchanged and attaches the whole buffer to the exception.
        if (_offset + size > _data.Length)
        {
            throw new InvalidServerResponseException("Unknown",
                $"Response truncated: needed {size} bytes at offset {_offset}, only {_data.Length - _offset} remain",
                _data);
        }

        var data = new byte[size];
        Array.Copy(_data, _offset, data, 0, size);
        _offset += size;
        return data;
    }

    /// <summary>
    /// Unpack values using format string
    /// </summary>
    public object[] Unpack(string fmt)
    {
        // Example: Unpack("HL") becomes "=HL", is sized 2 + 4 = 6 bytes and returns a ushort and
        // then a uint, both read little-endian.
        fmt = _endian + fmt;
        // An unsupported format character throws here, before any bytes are consumed.
        var length = StructCalcSize(fmt);
        var bytes = Read(length);
        return StructUnpack(fmt, bytes);
    }

    /// <summary>
    /// Unpack single value
    /// </summary>
    public object UnpackOne(string fmt)
    {
        var result = Unpack(fmt);
        if (result.Length != 1)
        {
            throw new InvalidOperationException("Expected single value");
        }
        return result[0];
    }

    /// <summary>
    /// Read unsigned 8-bit integer
    /// </summary>
    public byte ReadUInt8()
    {
        // Unboxing needs the exact boxed type, so each helper's cast must match what StructUnpack
        // stores for its character: byte for B, ushort for H, uint for L, ulong for Q.
        return (byte)UnpackOne("B");
    }

    /// <summary>
    /// Read unsigned 16-bit integer
    /// </summary>
    public ushort ReadUInt16()
    {
        return (ushort)UnpackOne("H");
    }

    /// <summary>
    /// Read unsigned 32-bit integer
    /// </summary>
    public uint ReadUInt32()
    {
        return (uint)UnpackOne("L");
    }

    /// <summary>
    /// Read unsigned 64-bit integer
    /// </summary>
    public ulong ReadUInt64()
    {
        return (ulong)UnpackOne("Q");
    }

    /// <summary>
    /// Read null-terminated byte string
    /// </summary>
    public byte[] ReadCStringBytes(int charsize = 1)
    {
        // Reads charsize-byte units up to one that is entirely zero; the terminator is consumed
        // but not returned. Unlike ReadCString, running out of data throws from Read. Example with
        // charsize 2: 41 00 42 00 00 00 returns 41 00 42 00 and advances six bytes.
        using var buffer = new MemoryStream();

        // After 1024 units the loop stops with no terminator consumed, leaving the cursor just
        // past the last unit read.
        for (int i = 0; i < 1024; i++) // Max read
        {
            var chunk = Read(charsize);
            var allZero = true;
            for (int j = 0; j < chunk.Length; j++)
            {
                if (chunk[j] != 0)
                {
                    allZero = false;
                    break;
                }
            }
            if (allZero) break;
            buffer.Write(chunk, 0, chunk.Length);
        }

        return buffer.ToArray();
    }

    /// <summary>
    /// Read null-terminated string
    /// </summary>
    public string ReadCString(int charsize = 1)
    {
        // Unlike ReadCStringBytes, this stops quietly when too few bytes remain for a whole unit
        // and returns what it has collected; a trailing partial unit is left unread.
        using var buffer = new MemoryStream();

        int charsRead = 0;
        int startOffset = _offset;
        bool hitMax = false;
        bool hitNull = false;

        for (; charsRead < 1024; charsRead++) // Max read (server names can be long with HTML/newlines)
        {
            if (!CanRead(charsize))
            {
                // Reached end of data unexpectedly
                DebugLog.WriteLine($"⚠️ ReadCString - Hit end of data at offset {_offset} (total length: {_data.Length}) after reading {charsRead} characters");
                break;
            }

            var chunk = Read(charsize);

            // Interpret chunk as little-endian integer
            int value = 0;
            for (int j = 0; j < chunk.Length; j++)
            {
                // Units are combined little-endian, so a unit is the terminator only when all its
                // bytes are zero; e.g. 00 41 gives 0x4100 and is kept.
                value |= chunk[j] << (j * 8);
            }

            if (value == 0)
            {
                hitNull = true;
                break;
            }

            buffer.Write(chunk, 0, chunk.Length);
        }

        // charsRead stays below 1024 after a break, so reaching it means the limit ended the read
        // with no terminator consumed.
        if (charsRead >= 1024)
        {
            hitMax = true;
            DebugLog.WriteLine($"⚠️ ReadCString - Hit max length limit ({1024}) at offset {_offset}");
        }

        var bytes = buffer.ToArray();
        var endOffset = _offset;

        if (charsRead > 60)
        {
            DebugLog.WriteLine($"🔍 ReadCString - Read {charsRead} chars, offset {startOffset}->{endOffset}, hitMax: {hitMax}, foundNull: {hitNull}, remaining data: {_data.Length - endOffset} bytes");
        }

        // The terminator bytes are never part of the decoded text.
        if (_encoding != null)
        {
            return _encoding.GetString(bytes);
        }
        else
        {
            return Encoding.UTF8.GetString(bytes);
        }
    }

    /// <summary>
    /// Read fixed length string
    /// </summary>
    public string ReadString(int length)
    {
        var bytes = Read(length);
        if (_encoding != null)
        {
            return _encoding.GetString(bytes);
        }
        else
        {
            return Encoding.UTF8.GetString(bytes);
        }
    }

    /// <summary>
    /// Read raw bytes
    /// </summary>
    public byte[] ReadBytes(int length)
    {
        return Read(length);
    }

    /// <summary>
    /// Check if we can read N bytes
    /// </summary>
    public bool CanRead(int bytes)
    {
        // True when that many more bytes fit from the cursor; CanRead(0) at the end of the data is
        // true.
        return _offset + bytes <= _data.Length;
    }

    /// <summary>
    /// Get current offset
    /// </summary>
    public int GetOffset()
    {
        return _offset;
    }

    /// <summary>
    /// Get total data length
    /// </summary>
    public int GetLength()
    {
        return _data.Length;
    }

    /// <summary>
    /// Get remaining bytes from current position to end
    /// </summary>
    public byte[] GetRemainingData()
    {
        // Copies the rest without moving the cursor, unlike Read(-1), which also moves it to the
        // end.
        if (_offset >= _data.Length)
        {
            return Array.Empty<byte>();
        }
        var remaining = _data.Length - _offset;
        var result = new byte[remaining];
        Array.Copy(_data, _offset, result, 0, remaining);
        return result;
    }

    /// <summary>
    /// Calculate size of format string
    /// </summary>
    private static int StructCalcSize(string fmt)
    {
        // Index 0 holds the byte-order character added by Unpack, so sizing starts at index 1.
        int size = 0;
        for (int i = 1; i < fmt.Length; i++) // Skip endian char at index 0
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
    /// <summary>
    /// Unpack bytes according to format string
    /// </summary>
    private object[] StructUnpack(string fmt, byte[] data)
    {
        // data was sized by StructCalcSize for this same format, and offset advances by the same
        // widths summed there, so each case stays within the buffer.
        var endian = fmt[0];
        int offset = 0;
        var results = new List<object>();

        for (int i = 1; i < fmt.Length; i++) // Skip endian char at index 0
        {
            var c = fmt[i];
            switch (c)
            {
                case 'b': // signed char
                    results.Add((sbyte)data[offset]);
                    offset++;
                    break;
                case 'B': // unsigned char
                    results.Add(data[offset]);
                    offset++;
                    break;
                // 'c' yields a one-element byte array rather than a byte.
                case 'c': // byte
                    results.Add(new byte[] { data[offset] });
                    offset++;
                    break;
                case 'h': // signed short
                    results.Add(endian == '>'
                        ? BinaryPrimitives.ReadInt16BigEndian(data.AsSpan(offset))
                        : BinaryPrimitives.ReadInt16LittleEndian(data.AsSpan(offset)));
                    offset += 2;
                    break;
                case 'H': // unsigned short
                    results.Add(endian == '>'
                        ? BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(offset))
                        : BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(offset)));
                    offset += 2;
                    break;
                case 'l': // signed int
                    results.Add(endian == '>'
                        ? BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(offset))
                        : BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(offset)));
                    offset += 4;
                    break;
                case 'L': // unsigned int
                    results.Add(endian == '>'
                        ? BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(offset))
                        : BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(offset)));
                    offset += 4;
                    break;
                case 'q': // signed long long
                    results.Add(endian == '>'
                        ? BinaryPrimitives.ReadInt64BigEndian(data.AsSpan(offset))
                        : BinaryPrimitives.ReadInt64LittleEndian(data.AsSpan(offset)));
                    offset += 8;
                    break;
                case 'Q': // unsigned long long
                    results.Add(endian == '>'
                        ? BinaryPrimitives.ReadUInt64BigEndian(data.AsSpan(offset))
                        : BinaryPrimitives.ReadUInt64LittleEndian(data.AsSpan(offset)));
                    offset += 8;
                    break;
                // 'f' and 'd' read the integer of matching width in the chosen byte order and
                // reinterpret its bits as a float or a double.
                case 'f': // float
                    results.Add(endian == '>'
                        ? BitConverter.Int32BitsToSingle(BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(offset)))
                        : BitConverter.Int32BitsToSingle(BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(offset))));
                    offset += 4;
                    break;
                case 'd': // double
                    results.Add(endian == '>'
                        ? BitConverter.Int64BitsToDouble(BinaryPrimitives.ReadInt64BigEndian(data.AsSpan(offset)))
                        : BitConverter.Int64BitsToDouble(BinaryPrimitives.ReadInt64LittleEndian(data.AsSpan(offset))));
                    offset += 8;
                    break;
                default:
                    throw new NotSupportedException($"Unsupported format char: {c}");
            }
        }

        return results.ToArray();
    }
}
