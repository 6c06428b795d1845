/*
 * Wraps a TcpClient to send ASCII text commands to a host and return its ASCII reply as a string.
 * Callers may call OpenSocket first, but SendCommand reconnects by itself when the client is not
 * connected, so the single mySocket field is shared and replaced across calls. Failures come back
 * as return values, not exceptions: false from OpenSocket, and marker strings from SendCommand.
 */
using System;
using System.Net.Sockets;
using System.Text;

namespace SocketLib;

public class TCPSocket
{
    private TcpClient mySocket = new TcpClient();

    public string IP { get; set; }
    public int Port { get; set; }
    public int Timeout { get; set; }
    public int Sample { get; set; }

    public string Unit { get; set; }

    public TCPSocket(string ip, int port, int timeout, int sample, string unit)
    {
        IP = ip;
        Port = port;
        Timeout = timeout;
        Sample = sample;
        Unit = unit;
    }

    public bool OpenSocket()
    {
        try
        {
            if (mySocket.Connected)
            {
                mySocket.Close();
            }
            // A new TcpClient is created on every open because a closed one cannot be connected
            // again.
            mySocket = new TcpClient();
            mySocket.Connect(IP, Port);
            // Timeout is in seconds, so 5 gives 5000 ms. It is set after Connect, so it limits
            // only reads and writes, not the connect itself.
            mySocket.ReceiveTimeout = Timeout * 1000;
            mySocket.SendTimeout = Timeout * 1000;
            return mySocket.Connected;
        }
        catch (Exception)
        {
            return false;
        }
    }

    public void CloseSocket()
    {
        if (mySocket.Connected)
        {
            mySocket.Close();
        }
    }

    public string SendCommand(string command, bool dummy)
    {
        string response = SendCommand(command);
        if (dummy)
        {
            // Handle dummy mode - parse as double and format
            if (double.TryParse(response.Split('.')[0], out double value))
            {
                // Only the part before the first dot is parsed: a reply of "12.34" gives 12,
                // returned as "120\r\n". A reply that does not parse is returned unchanged.
                return value + "0\r\n";
            }
            return response;
        }
        return response;
    }

    public string SendCommand(string command)
    {
        bool isConnected = true;
        int attempts = 0;
        
        try
        {
            // Attempt to reconnect if socket is not connected
            if (!mySocket.Connected)
            {
                // OpenSocket is tried up to 10 times, and the attempt count is reported in the "no
                // connection" reply.
                do
                {
                    isConnected = OpenSocket();
                    attempts++;
                }
                while (attempts < 10 && !isConnected);
            }
            
            if (mySocket.Connected)
            {
                using (NetworkStream stream = mySocket.GetStream())
                {
                    if (!stream.CanRead || !stream.CanWrite)
                    {
                        return "";
                    }
                    
                    // Send command
                    byte[] buffer = Encoding.ASCII.GetBytes(command);
                    stream.Write(buffer, 0, buffer.Length);
                    stream.Flush();
                    
                    // Read response
                    byte[] responseBuffer = new byte[1024];
                    int bytesRead = stream.Read(responseBuffer, 0, responseBuffer.Length);
                    
                    // The whole 1024-byte buffer is decoded and its NUL padding is trimmed, so one
                    // reply holds at most 1024 bytes from a single read.
                    string response = Encoding.ASCII.GetString(responseBuffer);
                    return response.Trim('\x00');
                }
            }
            else
            {
                return "no connection " + attempts;
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine(ex.ToString());
            // Any exception, including a receive timeout, is printed and turned into the string
            // "wait".
            return "wait";
        }
    }
}
