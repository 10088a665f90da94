/*
 * Sends A2S queries over UDP to one host and port and returns each reply as raw bytes for the
 * parsers. Every request starts with four 0xFF bytes and a type byte; when the server answers with
 * 'A' at byte 4, the 32-bit challenge in bytes 5-8 is sent back appended to the request.
 * SendRequestAsync resolves the host, sends through a fresh UdpClient and hands the first reply to
 * NormalizeResponseAsync, which returns single-packet replies whole and passes split replies to
 * ReassembleMultiPacketAsync to gather and join fragments. Timeouts and other failures leave as
 * the library's own exception types.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;
using SteamServerQuery.Exceptions;

namespace SteamServerQuery.Protocol;

/// <summary>
/// A2S Protocol implementation over UDP
/// </summary>
public class A2SProtocol : IDisposable
{
    private readonly UdpClient _udpClient;
    private readonly string _host;
    private readonly int _port;
    private bool _disposed;
    
    // A2S Protocol constants
    private const byte A2S_INFO = 0x54;    // 'T'
    private const byte A2S_PLAYER = 0x55;  // 'U'  
    private const byte A2S_RULES = 0x56;   // 'V'
    private const byte A2S_PING = 0x69;    // 'i'
    private const byte A2S_CHALLENGE = 0x41; // 'A'
    
    private const string A2S_INFO_STRING = "Source Engine Query";
    /// <summary>
    /// Milliseconds, used for the socket timeouts, for the cancellation sources that bound each
    /// receive, and in the timeout exceptions.
    /// </summary>
    private const int DEFAULT_TIMEOUT = 10000; // 10 seconds for real server queries

    public A2SProtocol(string host, int port)
    {
        _host = host;
        _port = port;
        _udpClient = new UdpClient();
        
        // Set timeout directly on the UDP client's socket
        _udpClient.Client.ReceiveTimeout = DEFAULT_TIMEOUT;
        _udpClient.Client.SendTimeout = DEFAULT_TIMEOUT;
        _udpClient.Client.Blocking = true;
    }

    /// <summary>
    /// Sends A2S_INFO request and returns response handling challenge requirement
    /// </summary>
    public async Task<byte[]> GetInfoAsync()
    {
        var request = CreateInfoRequest();
        var response = await SendRequestAsync(request);
        
        // Handle challenge response
        if (response.Length >= 5 && response[4] == A2S_CHALLENGE)
        {
            // Bytes 5-8 hold the challenge, little-endian; the reply to the resent request is
            // returned as is, with no check for a further challenge.
            var challenge = BinaryPrimitives.ReadUInt32LittleEndian(response.Skip(5).Take(4).ToArray());
            var challengeRequest = CreateInfoRequestWithChallenge(challenge);
            response = await SendRequestAsync(challengeRequest);
        }
        
        return response;
    }

    /// <summary>
    /// Sends A2S_RULES request and returns response handling challenge requirement
    /// </summary>
    public async Task<byte[]> GetRulesAsync()
    {
        // Initial challenge request
        var request = new List<byte> { 0xFF, 0xFF, 0xFF, 0xFF, A2S_RULES, 255, 255, 255, 255 };
        // The request above carries four 0xFF bytes in the challenge slot; a reply under 9 bytes
        // or without 'A' at byte 4 is treated as the rules data itself and returned.
        var response = await SendRequestAsync([.. request]);
        
        // Handle challenge response
        if (response.Length < 9 || response[4] != A2S_CHALLENGE)
            return response;
            
        var challenge = BinaryPrimitives.ReadUInt32LittleEndian(response.AsSpan(5, 4));
        
        // Retry with challenge
        var challengeRequest = new List<byte> { 0xFF, 0xFF, 0xFF, 0xFF, A2S_RULES };
        // The retry is the same 5-byte prefix followed by the server's challenge in little-endian
        // order, 9 bytes in all.
        var challengeBytes = new byte[4];
        BinaryPrimitives.WriteUInt32LittleEndian(challengeBytes, challenge);
        challengeRequest.AddRange(challengeBytes);
        
        return await SendRequestAsync([.. challengeRequest]);
    }

    /// <summary>
    /// Sends A2S_PLAYERS request and returns response handling challenge requirement
    /// </summary>
    public async Task<byte[]> GetPlayersAsync()
    {
        // Initial challenge request
        var request = new List<byte> { 0xFF, 0xFF, 0xFF, 0xFF, A2S_PLAYER, 255, 255, 255, 255 };
        // Same exchange as GetRulesAsync with the 'U' type byte: a reply under 9 bytes or without
        // 'A' at byte 4 is returned as the player data.
        var response = await SendRequestAsync([.. request]);
        
        // Handle challenge response
        if (response.Length < 9 || response[4] != A2S_CHALLENGE)
            return response;
            
        var challenge = BinaryPrimitives.ReadUInt32LittleEndian(response.AsSpan(5, 4));
        
        // Retry with challenge
        var challengeRequest = new List<byte> { 0xFF, 0xFF, 0xFF, 0xFF, A2S_PLAYER };
        var challengeBytes = new byte[4];
        BinaryPrimitives.WriteUInt32LittleEndian(challengeBytes, challenge);
        challengeRequest.AddRange(challengeBytes);
        
        return await SendRequestAsync([.. challengeRequest]);
    }

    /// <summary>
    /// Sends A2S_PING request and returns response
    /// </summary>
    public async Task<byte[]> PingAsync()
    {
        // Only the 5-byte prefix is sent and no challenge handling is done; the reply is returned
        // once NormalizeResponseAsync has checked its header.
        var request = new List<byte> { 0xFF, 0xFF, 0xFF, 0xFF, A2S_PING };
        return await SendRequestAsync([.. request]);
    }

    /// <summary>
    /// Creates A2S_INFO request packet
    /// </summary>
    private byte[] CreateInfoRequest()
    {
        // The packet is 4 + 1 + 19 + 1 = 25 bytes: prefix, 'T', the query string and its
        // terminator.
        var request = new List<byte> { 0xFF, 0xFF, 0xFF, 0xFF, A2S_INFO };
        var infoStringBytes = Encoding.UTF8.GetBytes(A2S_INFO_STRING);
        request.AddRange(infoStringBytes);
        request.Add(0x00); // Null terminator
        return [.. request];
    }

    /// <summary>
    /// Creates A2S_INFO request packet with challenge
    /// </summary>
    private byte[] CreateInfoRequestWithChallenge(uint challenge)
    {
        var request = new List<byte> { 0xFF, 0xFF, 0xFF, 0xFF, A2S_INFO };
        // ASCII here and UTF-8 in CreateInfoRequest give identical bytes for this all-ASCII
        // string, so this packet is the 25-byte request plus 4 challenge bytes, 29 in all.
        var infoStringBytes = Encoding.ASCII.GetBytes(A2S_INFO_STRING);
        request.AddRange(infoStringBytes);
        request.Add(0x00); // Null terminator
        
        // Add challenge as uint32 little-endian
        var challengeBytes = new byte[4];
        BinaryPrimitives.WriteUInt32LittleEndian(challengeBytes, challenge);
        request.AddRange(challengeBytes);
        
        return [.. request];
    }

    /// <summary>
    /// Sends UDP request and receives response
    /// </summary>
    private async Task<byte[]> SendRequestAsync(byte[] request)
    {
        // A new UdpClient is made for every request and disposed when the method returns; it is
        // passed on to NormalizeResponseAsync because later fragments must be read from the same
        // socket that sent the request.
        using var tempClient = new UdpClient();
        
        try
        {
            // A literal address is used as is; a host name is resolved to its first IPv4 address.
            var address = IPAddress.TryParse(_host, out var literal)
                ? literal
                : (await Dns.GetHostAddressesAsync(_host)).First(a => a.AddressFamily == AddressFamily.InterNetwork);
            var endpoint = new IPEndPoint(address, _port);
            
            // Set timeout directly on the UDP client's socket
            tempClient.Client.ReceiveTimeout = DEFAULT_TIMEOUT;
            tempClient.Client.SendTimeout = DEFAULT_TIMEOUT;
            tempClient.Client.Blocking = true;
            
            // Send request
            await tempClient.SendAsync(request, request.Length, endpoint);

            // Receive response
            using var timeout = new CancellationTokenSource(DEFAULT_TIMEOUT);
            // When the token fires, the receive ends with OperationCanceledException, which the
            // catch below turns into ServerQueryTimeoutException.
            var result = await tempClient.ReceiveAsync(timeout.Token);
            return await NormalizeResponseAsync(result.Buffer, tempClient).ConfigureAwait(false);
        }
        catch (SocketException ex) when (ex.SocketErrorCode == SocketError.TimedOut)
        {
            throw new Exceptions.ServerQueryTimeoutException($"{_host}:{_port}", DEFAULT_TIMEOUT);
        }
        catch (OperationCanceledException)
        {
            throw new Exceptions.ServerQueryTimeoutException($"{_host}:{_port}", DEFAULT_TIMEOUT);
        }
        catch (Exception ex)
        {
            // Any other failure, such as First throwing when the host resolves to no IPv4 address,
            // is wrapped in ServerConnectionException with the host:port text.
            throw new Exceptions.ServerConnectionException($"{_host}:{_port}", ex);
        }
    }

    private async Task<byte[]> NormalizeResponseAsync(byte[] packet, UdpClient client)
    {
        if (packet is null || packet.Length < 5)
            throw new InvalidServerResponseException($"{_host}:{_port}", "Packet too short", packet);

        // The first four bytes are read as a little-endian int: -1 (0xFFFFFFFF) marks a
        // single-packet reply, returned with its header intact for the parsers to skip, and -2
        // (0xFFFFFFFE) marks one fragment of a split reply.
        var header = BinaryPrimitives.ReadInt32LittleEndian(packet.AsSpan(0, 4));

        if (header == unchecked((int)0xFFFFFFFE))
        {
            return await ReassembleMultiPacketAsync(packet, client).ConfigureAwait(false);
        }

        if (header != unchecked((int)0xFFFFFFFF))
        {
            throw new InvalidServerResponseException($"{_host}:{_port}", $"Unexpected packet header 0x{header:X8}", packet);
        }

        return packet;
    }

    private async Task<byte[]> ReassembleMultiPacketAsync(byte[] firstPacket, UdpClient client)
    {
        var firstFragment = DecodeFragment(firstPacket.AsSpan(4));
        var fragmentCount = firstFragment.FragmentCount;
        if (fragmentCount == 0)
            throw new InvalidServerResponseException($"{_host}:{_port}", "A2S fragment count is zero", firstPacket);

        if (firstFragment.FragmentId >= fragmentCount)
            throw new InvalidServerResponseException($"{_host}:{_port}", $"A2S fragment id {firstFragment.FragmentId} out of range for count {fragmentCount}", firstPacket);

        // Fragments go into slots by id, so arrival order does not matter; for a count of 3 with
        // fragment 1 arriving first, slot 1 is filled and two more are awaited.
        var fragments = new A2SFragment[fragmentCount];
        fragments[firstFragment.FragmentId] = firstFragment;
        var receivedCount = 1;
        var messageId = firstFragment.MessageId;
        using var fragmentTimeout = new CancellationTokenSource(DEFAULT_TIMEOUT);

        while (receivedCount < fragments.Length)
        {
            // These receives share one timeout, so a lost fragment ends the query as a timeout.
            var result = await client.ReceiveAsync(fragmentTimeout.Token).ConfigureAwait(false);

            var packet = result.Buffer;
            if (packet.Length < 5)
                throw new InvalidServerResponseException($"{_host}:{_port}", "Received malformed A2S fragment", packet);

            var fragmentHeader = BinaryPrimitives.ReadInt32LittleEndian(packet.AsSpan(0, 4));
            // A whole single-packet reply arriving mid-way is returned at once, and any fragments
            // already gathered are dropped.
            if (fragmentHeader == unchecked((int)0xFFFFFFFF))
            {
                return packet;
            }

            if (fragmentHeader != unchecked((int)0xFFFFFFFE))
                throw new InvalidServerResponseException($"{_host}:{_port}", $"Invalid fragment header 0x{fragmentHeader:X8}", packet);

            var fragment = DecodeFragment(packet.AsSpan(4));
            // Fragments from another message, with an id beyond the count, or repeating a filled
            // slot are skipped without being counted, so receivedCount reaches the count only once
            // every slot holds a fragment.
            if (fragment.MessageId != messageId)
                continue;

            if (fragment.FragmentId >= fragments.Length)
                continue;

            if (fragments[fragment.FragmentId] is not null)
                continue;

            fragments[fragment.FragmentId] = fragment;
            receivedCount++;
        }

        using var output = new MemoryStream();

        // Payloads are joined in id order, not arrival order, and no fragment header bytes are
        // copied into the result.
        for (var i = 0; i < fragments.Length; i++)
        {
            var fragment = fragments[i];
            if (fragment is null)
                throw new InvalidServerResponseException($"{_host}:{_port}", $"Missing fragment {i}");

            output.Write(fragment.Payload, 0, fragment.Payload.Length);
        }

        return output.ToArray();
    }

    /// <summary>
    /// Reads the 8-byte fragment header that follows the 0xFFFFFFFE marker: 4-byte little-endian
    /// message id, 1-byte fragment count, 1-byte fragment id, 2-byte little-endian size, then the
    /// payload. The NotImplementedException for compressed replies reaches SendRequestAsync's
    /// general catch and leaves as ServerConnectionException.
    /// </summary>
    private A2SFragment DecodeFragment(ReadOnlySpan<byte> data)
    {
        if (data.Length < 8)
            throw new InvalidServerResponseException($"{_host}:{_port}", "A2S fragment too short");

        var messageId = BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(0, 4));
        var fragmentCount = data[4];
        var fragmentId = data[5];
        var mtu = BinaryPrimitives.ReadUInt16LittleEndian(data.Slice(6, 2));

        var payload = data.Slice(8);

        // The top bit of the message id flags a compressed reply, which is rejected rather than
        // decoded.
        if ((messageId & 0x80000000u) != 0)
            throw new NotImplementedException("Compressed A2S fragments are not supported.");

        // The payload is copied out of the span so each fragment owns its own array independent of
        // the received packet.
        return new A2SFragment(messageId, fragmentCount, fragmentId, mtu, payload.ToArray());
    }

    /// <summary>
    /// One decoded fragment; Payload excludes the 12 header bytes (4-byte split marker plus 8-byte
    /// fragment header).
    /// </summary>
    private sealed class A2SFragment
    {
        public A2SFragment(uint messageId, byte fragmentCount, byte fragmentId, ushort mtu, byte[] payload)
        {
            MessageId = messageId;
            FragmentCount = fragmentCount;
            FragmentId = fragmentId;
            Mtu = mtu;
            Payload = payload;
        }

        public uint MessageId { get; }
        public byte FragmentCount { get; }
        public byte FragmentId { get; }
        public ushort Mtu { get; }
        public byte[] Payload { get; }
    }

    /// <summary>
    /// Releases the constructor's client once; the per-request clients are disposed inside
    /// SendRequestAsync.
    /// </summary>
    public void Dispose()
    {
        if (!_disposed)
        {
            _udpClient?.Dispose();
            _disposed = true;
        }
    }
}
