/*
 * Tests the plug-in with two players. This game hosts a world, and a second process, the example
 * program built and started by Joiner, joins it over the loopback as Bob. Bob is steered by lines
 * written to his standard input, and his printed output is collected for the assertions.
 * Joiner.Until keeps the host's game advancing in small steps while it waits for a condition, and
 * Expect resends a line until the joiner's new output matches a pattern. Disposing a Joiner quits
 * the process and closes the server, so each test hosts afresh. The tests cover invites, kicks and
 * leaving, a full roster, shared EXP and loot, a buff cast on a member, host settings reaching the
 * joiner unsaved, and a refused version.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection.Emit;
using System.Text;
using System.Text.RegularExpressions;
using HarmonyLib;
using Host;
using ZallaRex;
using UnityEngine;
using Xunit;

// Two players (issue 24): this world hosts, the second player is the example program joining it over the loopback.
[Collection("game")]
public class TwoPlayerTests
{
    // The example program as a second player ("Bob"), joined to this world on a free port, driven through its standard input.
    sealed class Joiner : IDisposable
    {
        /// <summary>
        /// Lazy builds the example at most once, on first use, and every joiner reuses the
        /// resulting DLL path.
        /// </summary>
        static readonly Lazy<string> Dll = new Lazy<string>(Build);
        readonly Process _p;
        /// <summary>
        /// The output callback runs on another thread, so every append and every read of _out takes
        /// a lock on it.
        /// </summary>
        readonly StringBuilder _out = new StringBuilder();
        readonly string _dir = GameFixture.ConfigDir + "-joiner";   // its own folder (kept for the next test's joiner: it starts faster)
        public string Host = "";   // what this world's player saw meanwhile

        public Joiner()
        {
            int port = 0;
            // Hosting on port 0 lets the host take a free port. The port returned is then passed
            // on the joiner's command line.
            Game.Capture(() => port = World.Host("127.0.0.1:0"));
            Directory.CreateDirectory(_dir);
            // Redirected standard input and output are what Expect and Output rely on; redirection
            // requires UseShellExecute to be false.
            var info = new ProcessStartInfo("dotnet", $"\"{Dll.Value}\" --join 127.0.0.1:{port} --name Bob")
                { WorkingDirectory = _dir, RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false };
            _p = Process.Start(info);
            // When the stream closes, e.Data is null, and AppendLine then adds only a line break.
            _p.OutputDataReceived += (_, e) => { lock (_out) _out.AppendLine(e.Data); };
            _p.BeginOutputReadLine();
        }

        // The example, built beside the tests' own build.
        static string Build()
        {
            string root = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "example", "Example.csproj"))) root = Path.GetDirectoryName(root);
            // Turning off node reuse and shared compilation keeps build server processes from
            // running on after the build ends.
            var build = Process.Start(new ProcessStartInfo("dotnet", "build example/Example.csproj -nologo -v q -nodeReuse:false -p:UseSharedCompilation=false")
                { WorkingDirectory = root, RedirectStandardOutput = true, UseShellExecute = false });
            // The build's output is read and dropped so that a full pipe cannot stall the build.
            build.OutputDataReceived += (_, _) => { };
            build.BeginOutputReadLine();
            // Waits up to 300000 ms, which is five minutes, and requires exit code 0.
            Assert.True(build.WaitForExit(300000) && build.ExitCode == 0, "example build failed");
            return Path.Combine(root, "example", "bin", "Debug", "net10.0", "Example.dll");
        }

        public string Dir => _dir;
        public string Output { get { lock (_out) return _out.ToString(); } }

        // This world runs on until `done` (the joiner runs in real time meanwhile).
        public void Until(Func<bool> done, string what, float seconds = 60f)
        {
            var clock = Stopwatch.StartNew();
            while (!done())
            {
                // On timeout, the failure message carries both sides' output so the stall can be
                // traced.
                Assert.False(clock.Elapsed.TotalSeconds > seconds, "timed out waiting for " + what + "\n--- joiner:\n" + Output + "\n--- host:\n" + Host);
                // Each round advances the host by 0.04 s and keeps what it printed, then sleeps 30
                // ms of real time so the joiner can act.
                Host += Game.Wait(0.04f);
                System.Threading.Thread.Sleep(30);
            }
        }

        // A line to the joiner, repeated each second until what it printed since shows `text` (a pattern).
        public void Expect(string line, string text)
        {
            for (var clock = Stopwatch.StartNew(); ;)
            {
                // from marks where this attempt's output begins, so only text printed after the
                // line was sent is matched.
                int from = Output.Length;
                _p.StandardInput.WriteLine(line);
                var once = Stopwatch.StartNew();
                // Each attempt waits at most one second before the line is sent again, and the
                // test fails after 20 s in all. An empty pattern matches at once, so Expect(line,
                // "") sends the line once and returns.
                Until(() => Regex.IsMatch(Output.Substring(from), text) || once.Elapsed.TotalSeconds > 1, line);
                if (Regex.IsMatch(Output.Substring(from), text)) return;
                Assert.False(clock.Elapsed.TotalSeconds > 20, $"'{text}' not seen after '{line}'\n--- joiner:\n{Output}");
            }
        }

        /// <summary>
        /// Bob counts as joined once the host's player list holds him with a character ID that is
        /// not none.
        /// </summary>
        public void Joined() => Until(() => ZNet.instance.GetPlayerList().Exists(p => p.m_name == "Bob" && !p.m_characterID.IsNone()), "Bob joining");

        public void Dispose()
        {
            // quit asks the joiner to exit, and an IOException from a pipe that is already closed
            // is ignored. If the process is still running after 5 s, Kill(true) ends it along with
            // its child processes.
            try { _p.StandardInput.WriteLine("quit"); } catch (IOException) { }
            if (!_p.WaitForExit(5000)) _p.Kill(true);
            // Closing the server, then waiting a moment, lets the next test host again.
            ZNet.instance.CloseServer();
            Game.Wait(0.1f);
        }
    }

    // Bob invited by this world's player and joining the party.
    static void Party(Joiner bob)
    {
        // The order matters: Bob must be joined before he is invited. He then sees the invitation,
        // clicks Join, and the host waits for its own roster message.
        bob.Joined();
        Assert.Contains("Invited Bob to your party.", Game.Run("inv Bob"));
        bob.Expect("screen", "Player invites you to join their party.");
        bob.Expect("click Join", "You joined the party.");
        bob.Until(() => bob.Host.Contains("Bob joined the party."), "the leader's roster");
    }

    [Fact]
    public void InviteAcceptedMakesBothMembers()
    {
        using var bob = new Joiner();
        try
        {
            bob.Joined();
            // Up to 5 members: this world's player leads three who are away (places in the roster only: dropped 20 s on).
            var roster = (System.Collections.IList)AccessTools.Field("ZallaRex.Party:Members").GetValue(null);
            // Builds a PartyMember by reflection and sets only its Id and Name.
            void Add(long id, string name) { var m = AccessTools.CreateInstance(AccessTools.TypeByName("ZallaRex.PartyMember")); Traverse.Create(m).Field("Id").SetValue(id); Traverse.Create(m).Field("Name").SetValue(name); roster.Add(m); }
            roster.Clear();
            AccessTools.Field("ZallaRex.Party:LeaderId").SetValue(null, ZNet.GetUID());
            Add(ZNet.GetUID(), World.Player.GetPlayerName());
            for (long i = -1; i > -4; i--) Add(i, "Away");
            Assert.Contains("Invited Bob to your party.", Game.Run("inv Bob"));
            bob.Expect("screen", "Player invites you to join their party.");
            Add(-4, "Away");                                                                 // a fifth before Bob answers
            // The empty pattern sends the click once without waiting for any reply.
            bob.Expect("click Join", "");
            // The roster holds five by the time Bob answers, so he is turned away even though he
            // was invited at four.
            bob.Until(() => bob.Host.Contains("Bob couldn't join: the party is full."), "Bob turned away");
            Assert.Contains("Your party is full (5).", Game.Run("inv Bob"));
            // Index 4 is the -4 placeholder; removing it leaves four members, so Bob becomes the
            // fifth.
            roster.RemoveAt(4);
            Party(bob);                                                                      // Bob the fifth
            Assert.Contains("Your party is full (5).", Game.Run("inv Bob"));
            bob.Until(() => Host.Screen.Dump().Contains("Name \"Bob\""), "Bob's party frame");   // each member's frame on the other's screen
            // The host's frame for Bob shows Health at 100% with current and maximum values, a
            // second bar with the same layout, and Eitr as a percentage.
            bob.Until(() => System.Text.RegularExpressions.Regex.IsMatch(Host.Screen.Dump(), @"Name ""Bob""\s+Health\s+Text ""100%   \d+ / \d+""\s+Second\s+Text ""\d+%   \d+ / \d+""\s+Eitr\s+Text ""\d+%"), "Bob's bars");
            Assert.Contains(Minimap.instance.m_pins, p => p.m_name == "Bob");                   // and a pin on the map
            // Bob's own screen likewise holds a frame for the host's player, named Player.
            bob.Expect("screen", "Name \"Player\"");
        }
        finally { Game.Run("leave"); }
    }

    [Fact]
    public void PickersInviteAndRemoveAndLeaveEndsTheParty()
    {
        using var bob = new Joiner();
        try
        {
            bob.Joined();
            // Kick is refused while this player is in no party.
            Assert.Contains("You're not in a party.", Game.Run("kick"));
            Game.Run("inv");                                                   // the picker of everyone on the server
            Game.Click("Bob");
            Assert.Contains("Invited Bob to your party.", Game.Click("Invite"));
            bob.Expect("screen", "Player invites you to join their party.");
            bob.Expect("click Join", "You joined the party.");
            bob.Until(() => bob.Host.Contains("Bob joined the party."), "the leader's roster");
            // Bob, as a member, tries to remove the leader and is refused.
            bob.Expect("kick Player", "Only the party leader can remove players.");
            Game.Run("kick");                                                  // the picker of the members
            Game.Click("Bob");
            Assert.Contains("You removed Bob from the party.", Game.Click("Remove"));
            bob.Until(() => bob.Output.Contains("You were removed from the party."), "Bob removed");

            // Bob joins again through Party, so that when he leaves, the two-member party
            // disbands.
            Party(bob);
            bob.Expect("leave", "You left the party.");
            bob.Until(() => bob.Host.Contains("Bob left the party.") && bob.Host.Contains("The party has disbanded."), "the leader told");
        }
        finally { Game.Run("leave"); }
    }

    [Fact]
    public void AKillSharesExpInRangeAndAMembersEliteLootReachesTheParty()
    {
        Vector3 was = World.Player.transform.position;
        long me = World.Player.GetPlayerID();
        // Removes every item drop whose ZDO holds a nonzero zallarex_for, a player ID, so that
        // tagged loot from before or from this test is not left behind.
        static void Clear() { foreach (var d in UnityEngine.Object.FindObjectsOfType<ItemDrop>()) if (d.GetComponent<ZNetView>().GetZDO().GetLong("zallarex_for", 0L) != 0L) ZNetScene.instance.Destroy(d.gameObject); }
        Clear();
        using var bob = new Joiner();
        try
        {
            bob.Joined();
            Player other = Player.GetAllPlayers().Find(p => p.GetPlayerName() == "Bob");
            // Bob picks Warrior from the class menu and turns on cheats; the empty patterns send
            // each line once.
            foreach (string line in new[] { "ZALLAREX_class_choice", "click Warrior", "click Warrior", "devcommands" }) bob.Expect(line, "");
            // The host reads Bob's class from the zallarex_cls string on his player's ZDO.
            bob.Until(() => other.GetZDO().GetString("zallarex_cls", "") == "Warrior", "Bob a Warrior");
            // Standing 4 m from Bob keeps him within range of the kill's EXP share.
            World.Player.transform.position = other.transform.position + Vector3.back * 4f;
            var boar = HudTests.Spawn("Boar");
            var hit = new HitData { m_point = boar.GetTopPoint() };
            // 9999 slash damage kills the boar in one hit, credited to this player as the
            // attacker.
            hit.m_damage.m_slash = 9999f;
            hit.SetAttacker(World.Player);
            boar.Damage(hit);                                                  // this world's kill, Bob standing by
            // Bob is in no party yet at this point, so the share reaches him only through being
            // nearby.
            bob.Until(() => bob.Output.Contains("<color=#5fe6ff>EXP</color>"), "Bob's share of the EXP");

            Party(bob);
            World.Player.transform.position = other.transform.position + Vector3.right * 100f;   // past the loot range, in the party's
            Game.Wait(1f);
            // Bob spawns an Elite boar with cheats and then runs killall. A drop tagged with this
            // player's ID shows that the loot reached a party member 100 m away.
            bob.Expect("zallarex_elite Boar Thorned 1", "Spawned Boar as an Elite");
            bob.Expect("killall", "");
            bob.Until(() => UnityEngine.Object.FindObjectsOfType<ItemDrop>().Any(d => d.GetComponent<ZNetView>().GetZDO().GetLong("zallarex_for", 0L) == me), "party loot");
        }
        finally
        {
            Game.Run("leave");
            World.Player.transform.position = was;
            Clear();
        }
    }

    [Fact]
    public void PartySpellReachesTheOtherPlayer()
    {
        // The class is saved here so that finally can restore it after the Mage setup.
        ZallarexClass before = Progress.Current;
        HudTests.Mage(60);
        Game.Run("zallarex_resetcooldowns");
        Vector3 was = World.Player.transform.position;
        using var bob = new Joiner();
        try
        {
            Party(bob);
            Player other = Player.GetAllPlayers().Find(p => p.GetPlayerName() == "Bob");
            World.Player.transform.position = other.transform.position + Vector3.right * 2f;
            // Slot 0 is set directly, which Alt+1 casts, and 10000 Eitr is added so that cost
            // cannot block the cast.
            Progress.SetSlot(Progress.Current, 0, "Mage_ArcaneBrilliance");
            World.Player.AddEitr(10000f);
            Game.Press(KeyCode.LeftAlt, KeyCode.Alpha1);
            // Effects are listed in zallarex_se as name hashes, each followed by a comma. The
            // comma stops this hash from matching the start of a longer one.
            string buff = "ZallaRex_ArcaneBrilliance".GetStableHashCode() + ",";   // in the effects Bob's game publishes on his player
            bob.Until(() => other.GetZDO().GetString("zallarex_se").Contains(buff), "the buff on Bob");
            // The pattern requires Section_buff and a 1h label after Bob's name, with no '[' in
            // between.
            bob.Until(() => System.Text.RegularExpressions.Regex.IsMatch(Host.Screen.Dump(), @"Name ""Bob""[^\[]*Section_buff\s+Label ""1h"""), "the buff on Bob's party frame");
            Game.Wait(1.1f);                                                   // the global cooldown
            Progress.SetSlot(Progress.Current, 0, "Mage_ArcaneBarrier");
            Game.Press(KeyCode.LeftAlt, KeyCode.Alpha1);                       // a shield on this world's player, on Bob's frame of him
            // On Bob's screen, the host player's Health text gains a +N part from the barrier.
            bob.Expect("screen", @"Name ""Player""[^\[]*?Health\s+Text ""[^""]* \+\d+""");
        }
        finally
        {
            Game.Run("leave");
            foreach (string se in new[] { "ZallaRex_ArcaneBrilliance", "ZallaRex_ArcaneBarrier" }) World.Player.GetSEMan().RemoveStatusEffect(se.GetStableHashCode());
            World.Player.transform.position = was;
            Progress.SetClass(before);
        }
    }

    [Fact]
    public void HostSettingReachesJoinerUnsavedAndGoesWithIt()
    {
        // own keeps the host's real ring value, and text keeps the Monsters.txt contents, null
        // when the file is absent, so finally can restore both or delete the file.
        var ring = HudTests.Cfg<string>("Ring 1 levels", "6 - Monsters");
        string own = ring.Value, path = Path.Combine(BepInEx.Paths.ConfigPath, "LegacyOfTheEinherjar.Monsters.txt"), text = File.Exists(path) ? File.ReadAllText(path) : null;
        ring.Value = "2-3 | 50,50";
        File.AppendAllText(path, "\n[Monster: Boar]\nFire = Immune\n");               // read when sent: this world keeps its own
        try
        {
            using var bob = new Joiner();
            bob.Joined();
            bob.Expect("screen", "Monster Lv. 2-3");
            // Bob's config file on disk still holds the ring value the host started with, so the
            // synced 2-3 setting was used but never saved.
            Assert.Contains("Ring 1 levels = " + own, File.ReadAllText(Path.Combine(bob.Dir, "BepInEx", "config", "local.LegacyOfTheEinherjar.cfg")));
            foreach (string line in new[] { "devcommands", "spawn Boar" }) bob.Expect(line, "");
            bob.Expect("screen", "Title \"Immunities\"");                                // the host's Monsters.txt on Bob's nameplate
            string mine = Path.Combine(bob.Dir, "BepInEx", "config", "LegacyOfTheEinherjar.Monsters.txt");
            // The host's Boar section is not written into Bob's own Monsters.txt either.
            Assert.False(File.Exists(mine) && File.ReadAllText(mine).Contains("[Monster: Boar]"));
            // Closing the server makes Bob leave; his game returns to its own settings, and the
            // monster level text no longer reads 2-3.
            ZNet.instance.CloseServer();
            bob.Until(() => bob.Output.Contains("Settings sync: back to your own ZallaRex settings."), "the joiner leaving");
            bob.Expect("screen", "Monster Lv. 0-");
        }
        finally { ring.Value = own; if (text == null) File.Delete(path); else File.WriteAllText(path, text); }
    }

    // The host on another version of the mod than the joiner's.
    static IEnumerable<CodeInstruction> OtherVersion(IEnumerable<CodeInstruction> code) =>
        code.Select(i => i.opcode == OpCodes.Ldstr && (string)i.operand == Version ? new CodeInstruction(OpCodes.Ldstr, "0.0.1") : i);
    /// <summary>
    /// ModVersion is a const, so its value is read from the field's metadata. OtherVersion swaps
    /// each ldstr of exactly that string for 0.0.1.
    /// </summary>
    static readonly string Version = (string)AccessTools.Field("ZallaRex.ConfigSync:ModVersion").GetRawConstantValue();

    [Fact]
    public void AnotherVersionIsRefusedAndToldTheHostsVersion()
    {
        // Transpiling OnVersion and CheckVersion makes the host work with 0.0.1, which Bob's real
        // version does not match. UnpatchAll with this Harmony ID removes only these patches.
        var harmony = new Harmony("tests.twoplayer.version");
        foreach (string m in new[] { "OnVersion", "CheckVersion" })
            harmony.Patch(AccessTools.Method("ZallaRex.ConfigSync:" + m), transpiler: new HarmonyMethod(typeof(TwoPlayerTests), nameof(OtherVersion)));
        try
        {
            using var bob = new Joiner();
            bob.Until(() => bob.Host.Contains("Version check: turned away"), "the refusal");
            bob.Expect("screen", $"This server uses Legacy of the Einherjar 0.0.1. You have {Version}.");
            // Bob never enters the player list, and his game never switches to the host's
            // settings.
            Assert.DoesNotContain(ZNet.instance.GetPlayerList(), p => p.m_name == "Bob");
            Assert.DoesNotContain("Settings sync: using the host's", bob.Output);
        }
        finally { harmony.UnpatchAll(harmony.Id); }
    }
}
