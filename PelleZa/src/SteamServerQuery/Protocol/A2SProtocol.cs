/*
 * Sends A2S info, rules, player and ping requests over UDP to one server address and returns each
 * reply as raw bytes for callers to parse. Info and ping go through SendRequestAsync, which opens a
 * fresh connected socket for each request, races the receive against a 10 second delay and passes
 * the datagram to NormalizeResponseAsync. Rules and players each use their own socket, so every
 * challenge round reuses it. NormalizeResponseAsync returns single-datagram replies unchanged and
 * hands split replies to ReassembleMultiPacketAsync, which keeps reading from the same socket into
 * an A2SSplitPacket.Assembler. Timeouts surface as ServerQueryTimeoutException and other failures as
 * ServerConnectionException.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using SteamServerQuery.Exceptions;
using SteamServerQuery.Logging;

namespace SteamServerQuery.Protocol;

/// <summary>
/// Implementation of Steam Query (A2S) protocol for querying game servers
/// Based on the official Steam Application Layer to Service Protocol
/// </summary>
public class A2SProtocol : IDisposable
{
    /// <summary>
    /// Created and configured in the constructor and released in Dispose; each query opens its own
    /// short-lived UdpClient instead.
    /// </summary>
    private readonly UdpClient _udpClient;
    private readonly string _host;
    private readonly int _port;
    private bool _disposed;

    // A2S Protocol Constants
    private const byte A2S_INFO = 0x54;          // 'T'
    private const byte A2S_PLAYER = 0x55;        // 'U'
    private const byte A2S_RULES = 0x56;         // 'V'
    private const byte A2S_PING = 0x69;          // 'i'
    private const byte A2S_CHALLENGE = 0x41;     // 'A'
    private const string A2S_INFO_STRING = "Source Engine Query";

    /// <summary>
    /// Used for the socket send and receive timeouts and for every Task.Delay race, and it is the
    /// value reported in ServerQueryTimeoutException.
    /// </summary>
    private const int DEFAULT_TIMEOUT = 10000; // 10 seconds

    /// <summary>
    /// Host may be an IP address literal or a host name, which every request resolves to its first
    /// IPv4 address.
    /// </summary>
    public A2SProtocol(string host, int port)
    {
        _host = host;
        _port = port;
        _udpClient = new UdpClient();
        _udpClient.Client.ReceiveTimeout = DEFAULT_TIMEOUT;
        _udpClient.Client.SendTimeout = DEFAULT_TIMEOUT;
        _udpClient.Client.Blocking = true;
    }

    private async Task<IPAddress> ResolveHostAsync() =>
        IPAddress.TryParse(_host, out var literal)
            ? literal
            : (await Dns.GetHostAddressesAsync(_host).ConfigureAwait(false)).First(a => a.AddressFamily == AddressFamily.InterNetwork);

    /// <summary>
    /// Get server info using A2S_INFO query
    /// </summary>
    public async Task<byte[]> GetInfoAsync()
    {
        // Each round, including this first one, goes through SendRequestAsync on a new socket. A
        // reply whose fifth byte, after the four-byte header, is A2S_CHALLENGE is answered with a
        // new request that echoes the challenge, at most five times, so up to six requests are
        // sent; if the server still challenges after that, the challenge reply itself is returned.
        var response = await SendRequestAsync(CreateInfoRequest());

        // Handle challenge response (up to 5 rounds)
        for (int round = 0; round < 5 && response.Length >= 5 && response[4] == A2S_CHALLENGE; round++)
        {
            // A challenge reply needs 9 bytes: 4 header, 1 type and 4 challenge value; a shorter
            // one is rejected rather than read past its end.
            if (response.Length < 9)
            {
                throw new InvalidServerResponseException($"{_host}:{_port}",
                    "A2S challenge reply carries no challenge value", response);
            }

            // Bytes 5 to 8 are read little-endian; e.g. 0A 0B 0C 0D gives 0x0D0C0B0A, which
            // CreateInfoRequestWithChallenge writes back in the same byte order.
            var challenge = BinaryPrimitives.ReadUInt32LittleEndian(response.AsSpan(5, 4));
            response = await SendRequestAsync(CreateInfoRequestWithChallenge(challenge));
        }

        return response;
    }

    /// <summary>
    /// Get server rules using A2S_RULES query (with automatic challenge handling)
    /// </summary>
    public Task<byte[]> GetRulesAsync() => GetWithChallengeAsync(A2S_RULES, 0u);

    /// <summary>
    /// Get server players using A2S_PLAYER query (challenge rounds as for rules, starting from
    /// FF FF FF FF)
    /// </summary>
    public Task<byte[]> GetPlayersAsync() => GetWithChallengeAsync(A2S_PLAYER, 0xFFFFFFFFu);

    private async Task<byte[]> GetWithChallengeAsync(byte requestType, uint challenge)
    {
        // Create a new UDP client for the rules or players query
        using var udpClient = new UdpClient();
        // Unlike info, all challenge rounds share this one connected socket, so each retry's reply
        // arrives on the same local port.
        try
        {
            var serverAddress = new IPEndPoint(await ResolveHostAsync(), _port);
            udpClient.Client.ReceiveTimeout = DEFAULT_TIMEOUT;
            udpClient.Client.SendTimeout = DEFAULT_TIMEOUT;
            udpClient.Connect(serverAddress);

            return await GetRulesAsyncImpl(requestType, challenge, 0, udpClient);
        }
        catch (SocketException ex) when (ex.SocketErrorCode == SocketError.TimedOut)
        {
            // The catch order matters: socket timeouts become ServerQueryTimeoutException, one
            // raised inside the rounds passes through unchanged, and anything else becomes
            // ServerConnectionException.
            throw new ServerQueryTimeoutException($"{_host}:{_port}", DEFAULT_TIMEOUT);
        }
        catch (ServerQueryTimeoutException)
        {
            throw;
        }
        catch (Exception ex)
        {
            throw new ServerConnectionException($"{_host}:{_port}", ex);
        }
    }

    /// <summary>
    /// Sends FF FF FF FF, the request type ('V' or 'U') and the four challenge bytes little-endian,
    /// a 9-byte datagram, then awaits one reply bounded by the delay race. retries counts the challenge rounds already
    /// answered and recursion stops at five, so against a server that always challenges, six
    /// requests are sent and the last challenge reply is returned.
    /// </summary>
    private async Task<byte[]> GetRulesAsyncImpl(byte requestType, uint challenge, int retries, UdpClient udpClient)
    {
        // Build the request manually: \xFF\xFF\xFF\xFF + type + challenge
        var query = new List<byte> { requestType };
        var challengeBytes = new byte[4];
        BinaryPrimitives.WriteUInt32LittleEndian(challengeBytes, challenge);
        query.AddRange(challengeBytes);

        var payload = new List<byte> { 0xFF, 0xFF, 0xFF, 0xFF };
        payload.AddRange(query);

        await udpClient.SendAsync(payload.ToArray(), payload.Count);

        var receiveTask = udpClient.ReceiveAsync();
        var timeoutTask = Task.Delay(DEFAULT_TIMEOUT);

        // The socket timeouts set above do not govern ReceiveAsync, so the wait is bounded by
        // racing it against a Task.Delay of the same length.
        if (await Task.WhenAny(receiveTask, timeoutTask).ConfigureAwait(false) == timeoutTask)
        {
            throw new ServerQueryTimeoutException($"{_host}:{_port}", DEFAULT_TIMEOUT);
        }

        var result = await receiveTask.ConfigureAwait(false);
        var response = await NormalizeResponseAsync(result.Buffer, udpClient).ConfigureAwait(false);

        // A reassembled message may be shorter than five bytes; it is returned as is, since there
        // is no type byte to inspect.
        if (response.Length < 5)
        {
            return response;
        }

        // Check if we got a challenge response
        if (response[4] == A2S_CHALLENGE)
        {
            if (retries >= 5)
            {  // Max 5 retries
                return response;
            }

            // Extract challenge number (4 bytes after A2S_CHALLENGE type)
            if (response.Length < 9)
            {
                // Unlike GetInfoAsync, a challenge reply too short to carry its value is returned
                // to the caller instead of raising an exception.
                return response;
            }

            var receivedChallenge = response.Skip(5).Take(4).ToArray();
            var newChallenge = BinaryPrimitives.ReadUInt32LittleEndian(receivedChallenge);

            // Retry with challenge
            return await GetRulesAsyncImpl(requestType, newChallenge, retries + 1, udpClient);
        }

        return response;
    }

    /// <summary>
    /// Ping the server with A2S_PING query
    /// </summary>
    public async Task<byte[]> PingAsync()
    {
        // Build A2S_PING request manually: \xFF\xFF\xFF\xFFi
        var query = new List<byte> { 0xFF, 0xFF, 0xFF, 0xFF, A2S_PING };
        // The 5-byte request goes through SendRequestAsync, so the reply is normalized and bounded
        // by the same timeout as the other queries; no challenge handling is done here.
        return await SendRequestAsync(query.ToArray());
    }

    /// <summary>
    /// Create A2S_INFO request packet
    /// </summary>
    private byte[] CreateInfoRequest()
    {
        var request = new List<byte> { 0xFF, 0xFF, 0xFF, 0xFF, A2S_INFO };
        // For the ASCII text of A2S_INFO_STRING, UTF-8 and the ASCII encoding used in
        // CreateInfoRequestWithChallenge give identical bytes, so both requests share the same
        // prefix.
        var infoString = Encoding.UTF8.GetBytes(A2S_INFO_STRING);
        request.AddRange(infoString);
        request.Add(0x00); // Null terminator
        return request.ToArray();
    }

    /// <summary>
    /// Create A2S_INFO request packet with challenge response
    /// </summary>
    private byte[] CreateInfoRequestWithChallenge(uint challenge)
    {
        var request = new List<byte> { 0xFF, 0xFF, 0xFF, 0xFF, A2S_INFO };
        var infoString = Encoding.ASCII.GetBytes(A2S_INFO_STRING);
        request.AddRange(infoString);
        request.Add(0x00); // Null terminator

        // Append challenge value (4 bytes, little-endian)
        var challengeBytes = new byte[4];
        BinaryPrimitives.WriteUInt32LittleEndian(challengeBytes, challenge);
        // The challenge follows the string's null terminator: 4 header + 1 type + 19 text + 1
        // terminator is 25 bytes, and the challenge makes it 29.
        request.AddRange(challengeBytes);

        return request.ToArray();
    }

    /// <summary>
    /// Send a request and receive response with automatic connection handling
    /// </summary>
    private async Task<byte[]> SendRequestAsync(byte[] request)
    {
        // Create a new UDP client for each request to avoid concurrent access issues
        using var tempClient = new UdpClient();
        try
        {
            var serverAddress = new IPEndPoint(await ResolveHostAsync(), _port);
            tempClient.Client.ReceiveTimeout = DEFAULT_TIMEOUT;
            tempClient.Client.SendTimeout = DEFAULT_TIMEOUT;
            // Connect fixes the remote endpoint, so SendAsync needs no address and ReceiveAsync
            // only yields datagrams from that server.
            tempClient.Connect(serverAddress);

            await tempClient.SendAsync(request, request.Length);

            var receiveTask = tempClient.ReceiveAsync();
            var timeoutTask = Task.Delay(DEFAULT_TIMEOUT);

            if (await Task.WhenAny(receiveTask, timeoutTask).ConfigureAwait(false) == timeoutTask)
            {
                try
                {
                    // Closing releases the socket the pending ReceiveAsync is still waiting on;
                    // errors from closing are swallowed so they cannot replace the timeout
                    // exception.
                    tempClient.Close();
                }
                catch { }
                throw new ServerQueryTimeoutException($"{_host}:{_port}", DEFAULT_TIMEOUT);
            }

            var result = await receiveTask.ConfigureAwait(false);

            // Log the raw packet size
            var rawPacketSize = result.Buffer.Length;
            DebugLog.WriteLine($"🔍 RAW UDP Packet received ({_host}:{_port}) - Size: {rawPacketSize} bytes, From: {result.RemoteEndPoint}");

            // Normalize response (handle split packets)
            var normalized = await NormalizeResponseAsync(result.Buffer, tempClient).ConfigureAwait(false);

            DebugLog.WriteLine($"🔍 Normalized A2S response ({_host}:{_port}) - Size: {normalized.Length} bytes (raw was {rawPacketSize} bytes)");

            return normalized;
        }
        catch (SocketException ex) when (ex.SocketErrorCode == SocketError.TimedOut)
        {
            throw new ServerQueryTimeoutException($"{_host}:{_port}", DEFAULT_TIMEOUT);
        }
        catch (ServerQueryTimeoutException)
        {
            throw;
        }
        catch (Exception ex)
        {
            throw new ServerConnectionException($"{_host}:{_port}", ex);
        }
    }

    /// <summary>
    /// Normalize response to extract actual payload or reassemble a split response.
    /// Split fragments are buffered until the complete message is available.
    /// </summary>
    private async Task<byte[]> NormalizeResponseAsync(byte[] packet, UdpClient client)
    {
        // Every reply must hold at least the four-byte header plus a type byte; null or shorter
        // packets are rejected before any header is read.
        if (packet == null || packet.Length < 5)
        {
            throw new InvalidServerResponseException($"{_host}:{_port}", "Packet too short", packet);
        }

        // Check for split packet (0xFFFFFFFE)
        var header = BinaryPrimitives.ReadInt32LittleEndian(packet.AsSpan(0, 4));

        if (header == -2) // 0xFFFFFFFE as signed int32
        {
            // Split packet — reassemble on demand
            return await ReassembleMultiPacketAsync(packet, client).ConfigureAwait(false);
        }
        else if (header == -1) // 0xFFFFFFFF as signed int32
        {
            // Single packet — already complete
            return packet;
        }
        else
        {
            throw new InvalidServerResponseException($"{_host}:{_port}",
                $"Unexpected packet header 0x{header:X8}", packet);
        }
    }

    /// <summary>
    /// Reassemble a Steam A2S split response. The fragments arrive on the same
    /// query socket; each carries its message id, fragment count and fragment id,
    /// and is wrapped in the 0xFFFFFFFE envelope exactly like the first one.
    /// </summary>
    private async Task<byte[]> ReassembleMultiPacketAsync(byte[] firstPacket, UdpClient client)
    {
        // Decodes the first fragment from the bytes after its header and seeds the assembler,
        // which takes its slot count and message id from that fragment; later datagrams are read
        // from the same socket.
        var address = $"{_host}:{_port}";
        var assembler = new A2SSplitPacket.Assembler(
            A2SSplitPacket.Decode(firstPacket.AsSpan(4), address),
            address);

        // Bound the wait so a stream of unrelated packets cannot loop forever.
        var packetsSeen = 1;

        while (!assembler.IsComplete)
        {
            // packetsSeen already counts the first datagram, so at most 509 more are read (510 in
            // all) before giving up. That covers a full 255-fragment message even with about as
            // many unrelated or repeated datagrams mixed in.
            if (++packetsSeen > 510)
            {
                throw new InvalidServerResponseException(address,
                    "Too many packets received for one A2S message");
            }

            var receiveTask = client.ReceiveAsync();
            var timeoutTask = Task.Delay(DEFAULT_TIMEOUT);

            // Each fragment gets its own full timeout, so there is no deadline for the message as
            // a whole.
            if (await Task.WhenAny(receiveTask, timeoutTask).ConfigureAwait(false) != receiveTask)
            {
                throw new ServerQueryTimeoutException(address, DEFAULT_TIMEOUT);
            }

            var result = await receiveTask.ConfigureAwait(false);
            var packet = result.Buffer;

            if (packet.Length < 4)
            {
                throw new InvalidServerResponseException(address,
                    "Received malformed A2S fragment", packet);
            }

            var header = BinaryPrimitives.ReadUInt32LittleEndian(packet.AsSpan(0, 4));

            // An unsplit datagram ends the wait at once and is returned in place of the partial
            // message; the fragments already collected are discarded.
            if (header == A2SSplitPacket.SimpleHeader)
            {
                // A complete message arrived without a split envelope.
                return packet;
            }

            if (header != A2SSplitPacket.SplitHeader)
            {
                throw new InvalidServerResponseException(address,
                    $"Invalid fragment header 0x{header:X8}", packet);
            }

            // Fragments of another message, repeated ids or ids beyond the slot count are ignored
            // by Add and only use up the packet bound.
            assembler.Add(A2SSplitPacket.Decode(packet.AsSpan(4), address));
        }

        return assembler.Assemble();
    }

    public void Dispose()
    {
        // Guarded by _disposed so repeated calls do nothing; the per-request sockets are disposed
        // by their using declarations, not here.
        if (!_disposed)
        {
            _udpClient?.Dispose();
            _disposed = true;
        }
    }
}
