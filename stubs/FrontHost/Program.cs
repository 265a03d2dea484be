using System;

using var host = new FrontHost.Host();
host.Start();
Console.WriteLine($"iikoFront stand-in: terminal {host.Terminal.Id}; press Enter to stop the plug-in.");
Console.ReadLine();
