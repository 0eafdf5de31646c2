// The console start: a plain game world with the plug-in loaded, driven by one action a line on standard input.
using System;
using System.Linq;
using Host;
using UnityEngine;

World.Start(null, args);
const string Help = "Actions: any console command (devcommands, spawn <prefab> [count] [level], killall, the mod's own), "
    + "press <key> [<key>...], click <label>, drag <from> <to>, wait <seconds>, screen, quit";
// With other players the world goes on in real time while waiting for the next line.
System.Threading.Tasks.Task<string> next = null;
string ReadLine()
{
    if (!World.Networked) return System.Console.ReadLine();
    next ??= System.Threading.Tasks.Task.Run(System.Console.ReadLine);
    while (!next.Wait(20)) World.Frames(0.02f);
    string read = next.Result;
    next = null;
    return read;
}
for (string line; (line = ReadLine()) != null;)
{
    string[] words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0 || words[0].StartsWith("#")) continue;
    System.Console.WriteLine("> " + line.Trim());
    string rest = string.Join(" ", words.Skip(1));
    switch (words[0].ToLowerInvariant())
    {
        case "quit":
        case "exit":
            return;
        case "help":
            System.Console.WriteLine(Help);
            continue;
        case "press":
            var keys = words.Skip(1).Select(k => Enum.TryParse(k, true, out KeyCode key) ? key : KeyCode.None).ToArray();
            if (keys.Length == 0 || keys.Contains(KeyCode.None))
            {
                System.Console.WriteLine("Unknown key in: " + rest + " (KeyCode names, e.g. press LeftAlt Alpha1)");
                continue;
            }
            Loop.Press(keys);
            Loop.Frame();
            break;
        case "click":
            if (!Host.Screen.Click(rest)) System.Console.WriteLine("Nothing to click labelled '" + rest + "'");
            break;
        case "drag":
            // drag <from> <to>: elements by name, a path below a named one allowed (e.g. drag Detail/Icon Slot1)
            GameObject Named(string path)
            {
                int cut = path.IndexOf('/');
                GameObject go = GameObject.Find(cut < 0 ? path : path.Substring(0, cut));
                return go == null || cut < 0 ? go : go.transform.Find(path.Substring(cut + 1))?.gameObject;
            }
            GameObject from = words.Length == 3 ? Named(words[1]) : null, to = words.Length == 3 ? Named(words[2]) : null;
            if (from == null || to == null || !Host.Screen.Drag(from, to)) System.Console.WriteLine("Usage: drag <from> <to> (element names, e.g. drag Detail/Icon Slot1)");
            break;
        case "wait":
            if (!float.TryParse(rest, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float seconds))
            {
                System.Console.WriteLine("Usage: wait <seconds>");
                continue;
            }
            World.Frames(seconds);
            continue;
        case "screen":
            System.Console.Write(Host.Screen.Dump());
            continue;
        default:
            if (Terminal.commands.ContainsKey(words[0].ToLowerInvariant())) World.Console(line);
            else System.Console.WriteLine("Unknown action '" + words[0] + "'. " + Help);
            break;
    }
    World.Frames(0.2f);
}
