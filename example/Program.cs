// The console start: a plain game world with the plug-in loaded, driven by one action a line on standard input.
using System;
using System.Linq;
using Host;
using UnityEngine;

World.Start(null, args);
const string Help = "Actions: any console command (devcommands, spawn <prefab> [count] [level], killall, the mod's own), "
    + "press <key> [<key>...], hold <key> [<key>...] [<seconds>], release <key> [<key>...], look <yaw> <pitch>, "
    + "click <label or path>, hover <label>, drag <from> <to>, wait <seconds>, screen, quit";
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
// KeyCode names, or null when one isn't.
KeyCode[] Keys(string[] names)
{
    var keys = names.Select(k => Enum.TryParse(k, true, out KeyCode key) && !int.TryParse(k, out _) ? key : KeyCode.None).ToArray();
    if (keys.Length > 0 && !keys.Contains(KeyCode.None)) return keys;
    System.Console.WriteLine("Unknown key in: " + string.Join(" ", names) + " (KeyCode names, e.g. press LeftAlt Alpha1)");
    return null;
}
// An element by name, a path below a named one allowed (e.g. Detail/Icon).
GameObject Named(string path)
{
    int cut = path.IndexOf('/');
    GameObject go = GameObject.Find(cut < 0 ? path : path.Substring(0, cut));
    return go == null || cut < 0 ? go : go.transform.Find(path.Substring(cut + 1))?.gameObject;
}
float Number(string s) => float.TryParse(s, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float f) ? f : float.NaN;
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
            if (Keys(words.Skip(1).ToArray()) is not KeyCode[] keys) continue;
            Loop.Press(keys);
            Loop.Frame();
            break;
        case "hold":
            // hold <key>... <seconds>: held while the frames run, then let go; with no time, held until released
            float held = Number(words.Last());
            if (Keys(words.Skip(1).SkipLast(float.IsNaN(held) ? 0 : 1).ToArray()) is not KeyCode[] down) continue;
            Loop.Hold(down);
            if (float.IsNaN(held)) break;
            World.Frames(held);
            Loop.Release(down);
            break;
        case "release":
            if (Keys(words.Skip(1).ToArray()) is not KeyCode[] up) continue;
            Loop.Release(up);
            break;
        case "look":
            // look <yaw> <pitch>: the mouse turns the look there, in degrees (yaw clockwise from north, pitch up from level)
            float yaw = Number(words.ElementAtOrDefault(1) ?? ""), pitch = Number(words.ElementAtOrDefault(2) ?? "");
            if (float.IsNaN(yaw) || float.IsNaN(pitch) || World.Player == null)
            {
                System.Console.WriteLine("Usage: look <yaw> <pitch> (degrees, e.g. look 0 -30 to look down ahead)");
                continue;
            }
            Vector3 dir = World.Player.GetLookDir();
            float turn = yaw - Mathf.Atan2(dir.x, dir.z) * Mathf.Rad2Deg;
            Loop.MoveMouse(new Vector2(((turn % 360f) + 540f) % 360f - 180f, pitch - Mathf.Asin(Mathf.Clamp(dir.y, -1f, 1f)) * Mathf.Rad2Deg));
            Loop.Frame();
            break;
        case "click":
            // click <label>, or an element's path where two share a label (e.g. click root/Craft)
            GameObject named = rest.Contains('/') ? Named(rest) : null;
            if (!(named != null ? Host.Screen.Click(named) : Host.Screen.Click(rest))) System.Console.WriteLine("Nothing to click labelled '" + rest + "'");
            break;
        case "hover":
            if (!Host.Screen.Hover(rest)) System.Console.WriteLine("Nothing to point at labelled '" + rest + "'");
            break;
        case "drag":
            // drag <from> <to>: elements by name, a path below a named one allowed (e.g. drag Detail/Icon Slot1)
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
