// Starts the stand-in for an access-control terminal (see Terminal.cs):
// dotnet run --project stubs/Terminal -- <port> <user> <password> <data.json>
using System;
using System.Threading;
using StandIn;

Terminal terminal = new Terminal(int.Parse(args[0]), args[1], args[2], args[3]);
terminal.Start();
Console.WriteLine("Terminal listening on http://127.0.0.1:" + args[0] + "/ until stopped (Ctrl+C).");
Thread.Sleep(Timeout.Infinite);
