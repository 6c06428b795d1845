/*
 * Checks TCPSocket against loopback peers that Peer starts on background tasks. Each peer pushes
 * what it reads into the shared received queue, and the tests wait on that queue with a timeout. A
 * null reply gives a port where nothing listens, which covers the refused-connection paths.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace SocketLib.Tests;

public class TCPSocketTests
{
    /// <summary>
    /// Holds the commands read by every peer a test starts; TryTake with a timeout waits for the
    /// peer's task.
    /// </summary>
    private readonly BlockingCollection<string> received = new();

    // A peer on 127.0.0.1 that records what it reads and sends reply(read) back; a null reply: none listens.
    private int Peer(Func<string, string> reply)
    {
        // Port 0 lets the OS choose a free port, which is read back on the next lines.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        if (reply == null)
        {
            listener.Stop();
            return port;
        }
        Task.Run(() =>
        {
            while (true)
            {
                using var client = listener.AcceptTcpClient();
                var stream = client.GetStream();
                var buffer = new byte[1024];
                // A single Read takes whatever arrives first, up to 1024 bytes; it gives "" if the
                // client closes without sending.
                string command = Encoding.ASCII.GetString(buffer, 0, stream.Read(buffer, 0, buffer.Length));
                received.Add(command);
                stream.Write(Encoding.ASCII.GetBytes(reply(command)));
                // Blocks until the client sends again or closes, so the peer answers only the
                // first read on each connection.
                stream.Read(buffer, 0, buffer.Length);
            }
        });
        return port;
    }

    private static TCPSocket Socket(int port) => new("127.0.0.1", port, 1, 0, "");

    [Fact]
    public void OpenSocketConnectsAndCloseSocketCloses()
    {
        var socket = Socket(Peer(command => ""));
        Assert.True(socket.OpenSocket());
        socket.CloseSocket();
        Assert.True(received.TryTake(out string read, 5000));
        Assert.Equal("", read);
        Assert.False(Socket(Peer(null)).OpenSocket());
    }

    [Fact]
    public void SendCommandSendsAndReturnsReplyEachTime()
    {
        var socket = Socket(Peer(command => "got " + command));
        Assert.Equal("got MEAS?\r\n", socket.SendCommand("MEAS?\r\n"));
        // The peer answers once per connection, so this reply needs a new connection for this
        // call.
        Assert.Equal("got UNIT?", socket.SendCommand("UNIT?"));
    }

    [Fact]
    public void DummyModeReformatsNumericReplyOnly()
    {
        var socket = Socket(Peer(command => command));
        Assert.Equal("120\r\n", socket.SendCommand("12.5\r\n", true));
        Assert.Equal("ok.5", socket.SendCommand("ok.5", true));
    }

    [Fact]
    public void SendCommandReportsNoConnectionAndWait()
    {
        Assert.Equal("no connection 10", Socket(Peer(null)).SendCommand("MEAS?"));
        var watch = Stopwatch.StartNew();
        Assert.Equal("wait", Socket(Peer(command => "")).SendCommand("MEAS?"));
        // An empty reply yields "wait" only after at least 900 ms.
        Assert.True(watch.ElapsedMilliseconds >= 900);
    }
}
