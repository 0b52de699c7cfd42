/*
 * Checks SpyServerClient's handshake against a raw TcpListener that reads and writes protocol
 * bytes itself. The fake server reads the client's 8-byte command header and its body, then
 * answers with one device-info message and one sync message whose type words carry flags in the
 * upper 16 bits. The test then compares the Hello contents, the returned device info and the
 * events raised. A second test checks that a server which accepts but never replies makes
 * ConnectAsync time out.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using AirDX.Windows.Core.Network;

namespace AirDX.Windows.Core.Tests;

/// <summary>O handshake do cliente contra um servidor cru, byte a byte.</summary>
public class SpyServerClientTests
{
    /// <summary>
    /// Builds a little-endian message from a five-word header and the body words. The header holds
    /// the protocol version, the type, two zero words and the body length in bytes, so three words
    /// give a length of 12.
    /// </summary>
    private static byte[] Message(uint messageType, params uint[] words)
    {
        var header = new uint[] { SpyServerProtocol.ProtocolVersion, messageType, 0, 0, (uint)words.Length * 4 };
        return [.. header.Concat(words).SelectMany(BitConverter.GetBytes)];
    }

    /// <summary>
    /// Port 0 lets the system choose a free port. UpdateCheckerTests also uses this to find a port.
    /// </summary>
    internal static (TcpListener Listener, int Port) Listen()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return (listener, ((IPEndPoint)listener.LocalEndpoint).Port);
    }

    [Fact]
    public async Task HandshakeSendsHelloAndIgnoresMessageFlags()
    {
        var (listener, port) = Listen();
        var server = Task.Run(async () =>
        {
            using var tcp = await listener.AcceptTcpClientAsync();
            var stream = tcp.GetStream();
            var head = new byte[8];
            await stream.ReadExactlyAsync(head);
            // Bytes 4 to 7 of the command header hold the body length, and bytes 0 to 3 hold the
            // command.
            var body = new byte[BitConverter.ToInt32(head, 4)];
            await stream.ReadExactlyAsync(body);
            // Os 16 bits de cima do tipo são flags.
            await stream.WriteAsync(Message(0x0001_0000 | 0, 3, 7, 2_400_000, 2_400_000, 5, 30, 29, 24_000_000, 1_766_000_000, 8, 0, 0));
            await stream.WriteAsync(Message(0x0002_0000 | 1, 1, 12, 100_000_000, 100_000_000, 100_000_000, 24_000_000, 1_766_000_000, 24_000_000, 1_766_000_000));
            // Keeps the socket open long enough for the client to read both messages before the
            // server disposes it.
            await Task.Delay(200);
            return (BitConverter.ToInt32(head), body);
        });

        using var client = new SpyServerClient();
        var events = new List<SpyServerEvent>();
        client.OnEvent += e => { lock (events) events.Add(e); };
        var info = await client.ConnectAsync("127.0.0.1", port);
        var (command, hello) = await server;
        listener.Stop();

        Assert.Equal(SpyServerProtocol.Command.Hello, command);
        Assert.Equal(SpyServerProtocol.ProtocolVersion, BitConverter.ToInt32(hello));
        Assert.Equal(SpyServerProtocol.ClientId, Encoding.ASCII.GetString(hello, 4, hello.Length - 4));
        Assert.Equal((2_400_000L, 29, 1_766_000_000L), (info.MaximumSampleRate, info.MaximumGainIndex, info.MaximumFrequency));
        lock (events)
        {
            // The device-info message (type 0) becomes DeviceReady and the sync message (type 1)
            // becomes Sync, in that order, even with flag bits set.
            Assert.Equal(new SpyServerEvent.DeviceReady(info), events[0]);
            var sync = Assert.IsType<SpyServerEvent.Sync>(events[1]).SyncData;
            Assert.Equal((true, 12u, 1_766_000_000L), (sync.CanControl, sync.Gain, sync.MaxFftCenterHz));
        }
    }

    [Fact]
    public async Task SilentServerTimesOut()
    {
        var (listener, port) = Listen();
        using var client = new SpyServerClient();
        // The listener accepts at the socket level but never answers, so the client's own timeout
        // is what ends the wait.
        var error = await Assert.ThrowsAsync<TimeoutException>(() => client.ConnectAsync("127.0.0.1", port));
        Assert.Contains($"127.0.0.1:{port}", error.Message);
        listener.Stop();
    }
}
