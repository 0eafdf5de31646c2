using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Host;
using UnityEngine;
using Xunit;
using Xunit.Sdk;

[assembly: FreshWorld]

// Every test runs in one game world, started once the way the example starts it.
[CollectionDefinition("game")]
public sealed class GameCollection : ICollectionFixture<GameFixture>
{
}

public sealed class GameFixture
{
    /// <summary>
    /// One folder per process, so two runs at the same time never share or overwrite each other's
    /// config files.
    /// </summary>
    public static readonly string ConfigDir = Path.Combine(Path.GetTempPath(), "loe-tests-" + Environment.ProcessId);
    public static string StartLog;

    public GameFixture()
    {
        // xUnit may build the fixture more than once, but the world is started only the first
        // time. The console output of that start is kept in StartLog.
        if (StartLog == null) StartLog = Game.Capture(() => World.Start(ConfigDir));
    }
}

/// <summary>Before each test: no creature left from another test, and the player back on their feet.</summary>
public sealed class FreshWorldAttribute : BeforeAfterTestAttribute
{
    public override void Before(MethodInfo methodUnderTest)
    {
        // Before the world has started there are no characters or player to reset.
        if (GameFixture.StartLog == null) return;
        // A copy is walked, because destroying characters can change the game's own list while it
        // is being read.
        foreach (var c in Character.GetAllCharacters().ToArray())
            if (c is not Player) ZNetScene.instance.Destroy(c.gameObject);
        var p = World.Player;
        if (p != null && p.GetHealth() < p.GetMaxHealth()) p.SetHealth(p.GetMaxHealth());
        World.Frames(0.02f);
    }
}

/// <summary>Drives the world as a player would, and returns what the player saw.</summary>
public static class Game
{
    public static string Capture(Action action)
    {
        // The old writer is put back in finally, so an action that throws never leaves Console
        // writing into a dead StringWriter.
        var old = System.Console.Out;
        var text = new StringWriter();
        System.Console.SetOut(text);
        try { action(); }
        finally { System.Console.SetOut(old); }
        return text.ToString();
    }

    /// <summary>A console line, then a few frames for the game to react.</summary>
    public static string Run(string line, float seconds = 0.2f) => Capture(() => { World.Console(line); World.Frames(seconds); });

    /// <summary>Keys held together for one frame, then a few frames.</summary>
    public static string Press(params KeyCode[] keys) => Capture(() => { Loop.Press(keys); Loop.Frame(); World.Frames(0.2f); });

    public static string Click(string label, bool right = false) => Capture(() => { Assert.True(Host.Screen.Click(label, right), "nothing to click: " + label); World.Frames(0.2f); });

    public static string Wait(float seconds) => Capture(() => World.Frames(seconds));
}
