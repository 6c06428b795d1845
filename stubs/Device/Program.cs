// Stand-in for the measuring device, which is not here: on 127.0.0.1:PORT it answers each command
// with the bytes it received, connection after connection, until stopped.
using System;
using System.Net;
using System.Net.Sockets;

var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
listener.Start();
while (true)
{
    using var client = listener.AcceptTcpClient();
    var stream = client.GetStream();
    var buffer = new byte[1024];
    try
    {
        int read;
        while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
        {
            stream.Write(buffer, 0, read);
        }
    }
    catch (Exception)
    {
        // the client dropped the connection
    }
}
