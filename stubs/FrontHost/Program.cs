// Stand-in for iikoFront (see Host.cs): starts the plug-in and stops it at Enter or at the end of the input.
using System;

using var host = new FrontHost.Host();
host.Start();
Console.WriteLine($"iikoFront stand-in: terminal {host.Terminal.Id}; press Enter to stop the plug-in.");
Console.ReadLine();
