// The example host: loads the plug-in into the stand-in game and takes the player's actions as
// typed commands, one a line, from standard input.
using NearbyStore.Example;

Host host = new();
System.Console.WriteLine("NearbyStore loaded. Type commands, one a line; 'help' lists them.");
while (System.Console.ReadLine() is { } line)
{
    if (System.Console.IsInputRedirected) System.Console.WriteLine("> " + line);
    host.Execute(line);
}
