// Starts the plug-in in a small level and reads commands from standard input, one a line (see README).
using System;
using System.IO;
using Example;

string config = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
bool client = false;
for (int i = 0; i < args.Length; i++)
{
    if (args[i] == "--config" && i + 1 < args.Length) config = args[++i];
    else if (args[i] == "--client") client = true;
}
Host.Start(config, client);
Console.WriteLine($"Config: {Path.Combine(config, SukunaMod.Plugin.ModId + ".cfg")}. Type a command (status, key R, hold C 1.2, wait 2, use, quit).");
string line;
while ((line = Console.ReadLine()) != null)
{
    string answer;
    try { answer = Host.Do(line); }
    catch (Exception e) { answer = "error: " + e.Message; }
    if (answer == null) break;
    Console.WriteLine(answer);
}
