/*
 * Decodes the fragment record that follows the 0xFFFFFFFE header of a split A2S reply and rebuilds
 * the full message from its fragments. Decode validates one datagram and returns an immutable
 * Fragment whose Payload is a copy of the bytes after the record. Assembler is seeded with the
 * first fragment and takes further ones through Add. Once IsComplete is true, Assemble
 * concatenates the payloads in FragmentId order.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using SteamServerQuery.Exceptions;

namespace SteamServerQuery.Protocol;

/// <summary>
/// Handling of the Steam A2S split-response envelope.
/// </summary>
/// <remarks>
/// <para>
/// When a single A2S reply does not fit one UDP datagram, the server sends several
/// datagrams instead. Each of them starts with the header <c>0xFFFFFFFE</c> followed
/// by this fragment record:
/// </para>
/// <code>
/// struct physsplit {              // followed by the fragment payload
///     long   MessageId;           // message id, highest bit set = compressed
///     uchar  FragmentCount;       // number of fragments in the message
///     uchar  FragmentId;          // zero based index of this fragment
///     short  Size;                // byte length of the fragment payload
/// };
/// </code>
/// </remarks>
public static class A2SSplitPacket
{
    /// <summary>Header of every split (fragmented) datagram.</summary>
    public const uint SplitHeader = 0xFFFFFFFE;

    /// <summary>Header of a datagram carrying a complete, unsplit message.</summary>
    public const uint SimpleHeader = 0xFFFFFFFF;

    /// <summary>Top bit of <c>MessageId</c>; such fragments are compressed.</summary>
    public const uint CompressedFlag = 0x80000000;

    /// <summary>
    /// Length of the little-endian fragment record that precedes the payload.
    /// </summary>
    private const int FragmentHeaderBytes = 8;

    /// <summary>
    /// Decodes one split datagram, i.e. the bytes that follow the
    /// <c>0xFFFFFFFE</c> header.
    /// </summary>
    public static Fragment Decode(ReadOnlySpan<byte> afterHeader, string serverAddress)
    {
        // The record is a 4-byte message id, a 1-byte count, a 1-byte id and a 2-byte size, so
        // shorter input cannot hold it. The checks run in the order length, compression, zero
        // count, id range, and each failure raises InvalidServerResponseException.
        if (afterHeader.Length < FragmentHeaderBytes)
        {
            throw new InvalidServerResponseException(serverAddress,
                "A2S fragment too short");
        }

        var messageId = BinaryPrimitives.ReadUInt32LittleEndian(afterHeader.Slice(0, 4));
        var fragmentCount = afterHeader[4];
        var fragmentId = afterHeader[5];
        var size = BinaryPrimitives.ReadUInt16LittleEndian(afterHeader.Slice(6, 2));

        // This is tested before the count and id, so a compressed reply is always reported as
        // unsupported, even if its other fields are also bad.
        if ((messageId & CompressedFlag) != 0)
        {
            // Decompression is not implemented. Refuse it explicitly.
            throw new InvalidServerResponseException(serverAddress,
                "Compressed A2S split packets are not supported");
        }

        if (fragmentCount == 0)
        {
            throw new InvalidServerResponseException(serverAddress,
                "A2S fragment declares zero fragments");
        }

        // Together with the zero check, this guarantees FragmentId < FragmentCount, which
        // Assembler relies on when the first fragment sizes and fills its slots.
        if (fragmentId >= fragmentCount)
        {
            throw new InvalidServerResponseException(serverAddress,
                $"A2S fragment {fragmentId} is outside its declared total of {fragmentCount}");
        }
        // The payload is every byte after the 8-byte record, copied out of the span so it outlives
        // the receive buffer; e.g. 20 bytes after the header give a 12-byte payload.
        return new Fragment(
            messageId,
            fragmentCount,
            fragmentId,
            size,
            afterHeader[FragmentHeaderBytes..].ToArray());
    }

    /// <summary>One decoded split datagram.</summary>
    public sealed record Fragment(
        uint MessageId,
        byte FragmentCount,
        byte FragmentId,
        ushort Size,
        byte[] Payload);

    /// <summary>
    /// Collects fragments of one message and puts them back together by
    /// <c>FragmentId</c>.
    /// </summary>
    public sealed class Assembler
    {
        /// <summary>
        /// One slot per fragment declared by the first fragment, indexed by FragmentId; a slot
        /// stays null until its fragment arrives.
        /// </summary>
        private readonly Fragment?[] _slots;
        private readonly string _serverAddress;
        /// <summary>
        /// Counts filled slots and rises only when Add stores a fragment, so it equals the slot
        /// count exactly when every fragment is present.
        /// </summary>
        private int _received;

        public uint MessageId { get; }

        public bool IsComplete => _received == _slots.Length;

        /// <summary>
        /// Adding the first fragment always succeeds: its message id is copied here, and Decode
        /// already checked its id against the count that sizes _slots.
        /// </summary>
        public Assembler(Fragment first, string serverAddress)
        {
            _serverAddress = serverAddress;
            MessageId = first.MessageId;
            _slots = new Fragment?[first.FragmentCount];
            Add(first);
        }

        /// <summary>
        /// Stores a fragment at the slot given by its <c>FragmentId</c>. Fragments
        /// of another message are ignored so stray packets cannot corrupt this one.
        /// </summary>
        /// <returns><c>true</c> when the fragment belonged to this message.</returns>
        public bool Add(Fragment fragment)
        {
            if (fragment.MessageId != MessageId)
            {
                return false;
            }

            // A later fragment may declare a larger count than the first; ids beyond the slots
            // sized from the first are dropped.
            if (fragment.FragmentId >= _slots.Length)
            {
                return false;
            }

            // A repeated id keeps the copy that arrived first and leaves _received unchanged, so
            // no fragment is counted twice.
            if (_slots[fragment.FragmentId] is not null)
            {
                return false;
            }

            _slots[fragment.FragmentId] = fragment;
            _received++;
            return true;
        }

        /// <summary>
        /// Concatenates the fragments in <c>FragmentId</c> order and returns the
        /// complete message. Throws when a slot is missing — the caller normally
        /// checks <see cref="IsComplete"/> first.
        /// </summary>
        public byte[] Assemble()
        {
            using var buffer = new MemoryStream();

            // Example: with three slots filled in the arrival order 2, 0, 1, the payloads are
            // written as 0, 1, 2, so the output does not depend on arrival order.
            for (var id = 0; id < _slots.Length; id++)
            {
                var fragment = _slots[id]
                    ?? throw new InvalidServerResponseException(_serverAddress,
                        $"Missing A2S fragment {id} of {_slots.Length}");

                buffer.Write(fragment.Payload, 0, fragment.Payload.Length);
            }

            return buffer.ToArray();
        }
    }
}
