/*
 * Connects to the host and port in args[0] and args[1], prints each command's reply, then
 * disconnects.
 */
using System;
using SocketLib;

bool dummy = args.Length > 2 && args[2] == "dummy";
var socket = new TCPSocket(args[0], int.Parse(args[1]), 2, 0, "");
Console.WriteLine("connected: " + socket.OpenSocket());
// A third argument "dummy" is only a flag and is not sent.
foreach (string command in args[(dummy ? 3 : 2)..])
{
    Console.WriteLine(socket.SendCommand(command, dummy));
}
socket.CloseSocket();
