// Starts the example host: `dotnet run --project example [-- dataDir [configDir [en|zh]]]`, then
// reads one action a line from standard input.
using System;
using System.IO;
using TabsLevelReplay.Example;

string dataDir = args.Length > 0 ? args[0] : Path.Combine(Directory.GetCurrentDirectory(), "example-data");
string configDir = args.Length > 1 ? args[1] : Path.Combine(dataDir, "config");
var host = new Host(dataDir, configDir, args.Length > 2 ? args[2] : "zh");
Console.WriteLine(host.Drawn());
string line;
while ((line = Console.ReadLine()) != null)
{
    Console.WriteLine("> " + line);
    string said = host.Do(line);
    if (said.Length > 0) Console.WriteLine(said);
    string drawn = host.Drawn();
    if (drawn.Length > 0) Console.WriteLine(drawn);
}
