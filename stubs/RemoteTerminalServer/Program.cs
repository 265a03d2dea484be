// Stand-in for the vendor's remote terminal server (see Server.cs), on REMOTE_TERMINAL_URL.
using System;

var url = Environment.GetEnvironmentVariable("REMOTE_TERMINAL_URL") ?? "http://127.0.0.1:5341";
Console.WriteLine($"Remote terminal server stand-in on {url}");
await new RemoteTerminalServer.Server(url, Console.WriteLine).App.RunAsync();
