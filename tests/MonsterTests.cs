using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using Host;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

// Helpers for the monster, Elite, ability and boss tests: the plug-in's settings, cheats and monsters of their own.
static class Mon
{
    /// <summary>
    /// The config is found through the plug-in instance's type, so the first loaded ZallaRex.Plugin
    /// is used.
    /// </summary>
    static ConfigFile Config => Chainloader.PluginInfos.Values.First(i => i.Instance is ZallaRex.Plugin).Instance.Config;

    /// <summary>Sets (section, key, value) settings of the main config file; disposing puts the old values back.</summary>
    public static IDisposable Set(params (string section, string key, string value)[] settings)
    {
        // Old values are kept in their serialized form, so any entry type can be restored from
        // text.
        var old = new List<(ConfigEntryBase, string)>();
        foreach (var (section, key, value) in settings)
        {
            ConfigEntryBase e = Config[new ConfigDefinition(section, key)];
            old.Add((e, e.GetSerializedValue()));
            e.SetSerializedValue(value);
        }
        // The undo writes the saved values back in the order they were set.
        return new Undo(() => { foreach (var (e, v) in old) e.SetSerializedValue(v); });
    }

    sealed class Undo : IDisposable
    {
        readonly Action _a;
        public Undo(Action a) => _a = a;
        public void Dispose() => _a();
    }

    public static void Cheats()
    {
        // Devcommands is only run when cheats are off, so it never switches them back off.
        if (!Terminal.m_cheat) Game.Run("devcommands");
    }

    /// <summary>A monster spawned at a spot (in front of the player when none), set up by its first frames.</summary>
    public static Character Spawn(string prefab, Vector3? at = null)
    {
        Character c = World.Spawn(prefab, at).GetComponent<Character>();
        // The 0.1 s wait lets the spawned monster's first frames set its level and health before
        // callers read them.
        Game.Wait(0.1f);
        return c;
    }

    /// <summary>
    /// Every spot is 32 m up; x and z are world coordinates, so distance from the origin picks the
    /// ring.
    /// </summary>
    public static Vector3 At(float x, float z = 0f) => new Vector3(x, 32f, z);

    /// <summary>The monster a console line spawned (null if none), after its first frames; the text the player saw.</summary>
    public static (Character c, string text) Command(string line, float wait = 0.5f)
    {
        // Characters are listed before the command, so anything new afterwards was spawned by it.
        var before = Character.s_characters.ToList();
        string text = Game.Run(line, wait);
        // Players are skipped; when several monsters appear, the last new one is returned.
        return (Character.s_characters.Except(before).LastOrDefault(x => !x.IsPlayer()), text);
    }

    /// <summary>A hit of plain damage from one character to another; returns the health it took.</summary>
    public static float Hit(Character target, Character from, float damage, Skills.SkillType skill = Skills.SkillType.Swords, bool ranged = false)
    {
        float before = target.GetHealth();
        var hit = new HitData { m_skill = skill, m_ranged = ranged, m_point = target.transform.position };
        hit.m_damage.m_slash = damage;
        hit.SetAttacker(from);
        target.Damage(hit);
        // The health actually lost is returned, after resistances, not the damage that was sent.
        return before - target.GetHealth();
    }

    public static void Remove(params Character[] cs)
    {
        // Null entries are skipped. The wait lets Unity's deferred Destroy run before the next
        // step.
        foreach (Character c in cs) if (c != null) Object.Destroy(c.gameObject);
        Game.Wait(0.05f);
    }

    public static void Kill(Character c)
    {
        // Hits stop after 30 even if the character still lives, so a character that can't die
        // doesn't hang the test.
        for (int i = 0; i < 30 && !c.IsDead(); i++)
            c.Damage(new HitData { m_damage = new HitData.DamageTypes { m_damage = 1e9f }, m_point = c.transform.position });
    }

    /// <summary>The player alive, on full health, with no effects, at a spot of these tests' own (ring 1, the Meadows),
    /// away from what other tests leave at the start point; no food heal for the next 10 s.</summary>
    public static void Heal(bool home = false)
    {
        Player p = World.Player;
        p.m_dead = false;
        p.GetSEMan().RemoveAllStatusEffects();
        // Tests start from (-250, -250) in ring 1, away from the start point, and return to (0, 0)
        // through Done.
        p.transform.position = home ? At(0f) : At(-250f, -250f);
        p.SetHealth(p.GetMaxHealth());
        // A zero food regen timer holds off food healing, so health changes come only from what
        // the test does.
        p.m_foodRegenTimer = 0f;
    }

    /// <summary>The player healed and back at the start point.</summary>
    public static void Done() => Heal(true);

    /// <summary>
    /// Clones are named "Prefab(Clone)", so the "(" keeps a prefab from also counting others whose
    /// names start the same way; stacks are summed.
    /// </summary>
    public static int Count(string prefab, Vector3 near, float range = 5f) =>
        Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None)
            .Where(i => i.name.StartsWith(prefab + "(") && Vector3.Distance(i.transform.position, near) < range).Sum(i => i.m_itemData.m_stack);
}

[Collection("game")]
public class MonsterTests
{
    const string M = "6 - Monsters";
    static readonly (string, string, string) NoElites = ("7 - Elites", "Elite chance (percent)", "0");

    // Ring 3 (1000-1500 m at 500 m rings) is in the Black Forest: ring stars, biome stars, the health they give.
    [Fact]
    public void MonsterSpawnedInARingGetsItsStarsAndHealth()
    {
        Mon.Cheats();
        // Time 0.5 is daytime here; the night test uses 0, so no night bonus gets in.
        Game.Run("zallarex_time 0.5");
        using (Mon.Set((M, "Ring 3 levels", "7"), (M, "Biome bonus Black Forest", "2"), NoElites))
        {
            Character c = Mon.Spawn("Greydwarf", Mon.At(1200f));
            // Ring 3 gives 7 stars and the Black Forest 2: 9 stars is level 10.
            Assert.Equal(10, c.GetLevel());
            // Worked: 40 + 50 x 0.15 x 9 + 9² = 40 + 67.5 + 81 = 188.5.
            Assert.Equal(40f + 50f * 0.15f * 9 + 81f, c.GetMaxHealth(), 1);   // floor 50 x 15% per star, + stars squared
            Assert.Equal(c.GetMaxHealth(), c.GetHealth());
            Mon.Remove(c);
        }
        Game.Run("zallarex_time reset");
    }

    // Health per star: small monsters grow from the floor, big ones from their own health, bosses on their own rule.
    [Theory]
    [InlineData("Neck", 2, 5f + 50f * 0.15f * 2 + 4f)]
    [InlineData("Troll", 3, 600f + 600f * 0.15f * 3 + 9f)]
    [InlineData("Eikthyr", 4, 500f * (1f + 0.05f * 4 + 0.0025f * 16))]
    public void HealthPerStarFollowsTheFloorAndTheBossRule(string prefab, int stars, float health)
    {
        Mon.Cheats();
        Game.Run("zallarex_time 0.5");
        using (Mon.Set((M, "Ring 3 levels", stars.ToString()), (M, "Biome bonus Black Forest", "0"), NoElites))
        {
            Character c = Mon.Spawn(prefab, Mon.At(1200f));
            // The level is the stars plus one.
            Assert.Equal(stars + 1, c.GetLevel());
            Assert.Equal(health, c.GetMaxHealth(), 1);
            Mon.Remove(c);
        }
        Game.Run("zallarex_time reset");
    }

    // Night adds the night bonus, to bosses only when the setting says so; past the last ring the last ring's levels count;
    // unreadable text rolls nothing.
    [Fact]
    public void NightBonusLastRingAndUnreadableLevels()
    {
        Mon.Cheats();
        Game.Run("zallarex_time 0");
        using (Mon.Set((M, "Ring 3 levels", "2"), (M, "Biome bonus Black Forest", "0"), (M, "Night bonus", "3"), (M, "Ring 16 levels", "4"),
                   (M, "Biome bonus Ocean", "0"), (M, "Ring 1 levels", "lots"), NoElites))
        {
            Character night = Mon.Spawn("Greydwarf", Mon.At(1200f)), boss = Mon.Spawn("Eikthyr", Mon.At(-1200f));
            Character far = Mon.Spawn("Greydwarf", Mon.At(20000f)), bad = Mon.Spawn("Greydwarf", Mon.At(100f));
            // Night: 2 + 3 = 5 stars, level 6. The boss gets no night bonus: 2 stars, level 3. At
            // 20000 m ring 16 counts: 4 + 3 = 7, level 8. "lots" rolls 0 ring stars, so night
            // alone gives level 4.
            Assert.Equal((6, 3, 8, 4), (night.GetLevel(), boss.GetLevel(), far.GetLevel(), bad.GetLevel()));
            using (Mon.Set((M, "Bosses get the night bonus", "true")))
            {
                Character boss2 = Mon.Spawn("Eikthyr", Mon.At(-1200f));
                // With the setting on, the boss gets 2 + 3 = 5 stars: level 6.
                Assert.Equal(6, boss2.GetLevel());
                Mon.Remove(boss2);
            }
            Mon.Remove(night, boss, far, bad);
        }
        Game.Run("zallarex_time reset");
    }

    // A monster's hit, size and loot grow with its stars (ring 1 reaches 424 m out): 10 stars at 2.5% damage from a 40 floor, 1% size per even star,
    // 50% loot per star instead of the game's x level.
    [Fact]
    public void DamageSizeAndLootGrowPerStar()
    {
        Mon.Cheats();
        Game.Run("zallarex_time 0.5");
        Mon.Heal();
        using (Mon.Set((M, "Ring 1 levels", "10"), (M, "Extra loot per star (percent)", "50"), NoElites))
        {
            // The new player stands 1.5 m from the Greyling, well within its reach.
            Player other = World.Spawn("Player", Mon.At(300f, 301.5f)).GetComponent<Player>();      // a new player: no gear, no class
            Character c = World.Spawn("Greyling", Mon.At(300f, 300f)).GetComponent<Character>();
            // Waits up to 200 x 0.02 s = 4 s for the first hit to land.
            for (int i = 0; i < 200 && other.GetHealth() >= other.GetMaxHealth(); i++) Game.Wait(0.02f);
            // Worked: a 5 base hit, 10 stars x 2.5% x (40 floor / 5) = 200% more, so 15.
            Assert.Equal(5f * (1f + 0.025f * 10 * 40f / 5f), other.GetMaxHealth() - other.GetHealth(), 1);
            Mon.Remove(other);
            Assert.Equal(11, c.GetLevel());
            // 10 stars give 5 even stars at 1% each: scale 1.05.
            Assert.Equal(1.05f, c.transform.localScale.x, 3);
            Vector3 at = c.transform.position;
            Mon.Kill(c);
            Game.Wait(2.5f);
            // The 50% per star setting allows 6 to 12 resin instead of the game's 11 to 22.
            Assert.InRange(Mon.Count("Resin", at), 6, 12);   // the game: 11-22
            foreach (ItemDrop i in Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
                if (Vector3.Distance(i.transform.position, at) < 5f) Object.Destroy(i.gameObject);   // out of later monsters' way
        }
        Mon.Done();
        Game.Run("zallarex_time reset");
    }

    // Each extra player nearby (two here, the local one is far) adds 40% health (after stars); players out of range don't count.
    [Fact]
    public void ExtraPlayersNearbyAddHealth()
    {
        using (Mon.Set((M, "Ring 3 levels", "0"), (M, "Biome bonus Black Forest", "0"), (M, "Night bonus", "0"), NoElites))
        {
            // The two players are 50 m to either side of the near Troll; the other Troll at (1000,
            // 600) is about 618 m from the nearer one.
            Player one = World.Spawn("Player", Mon.At(1250f)).GetComponent<Player>(), two = World.Spawn("Player", Mon.At(1150f)).GetComponent<Player>();
            Character near = Mon.Spawn("Troll", Mon.At(1200f)), alone = Mon.Spawn("Troll", Mon.At(1000f, 600f));
            Assert.Equal((600f * 1.4f, 600f), (near.GetMaxHealth(), alone.GetMaxHealth()));
            Mon.Remove(near, alone, one, two);
        }
    }

    // Monsters.txt is written on first use; a [Monster] entry it gains shows on the nameplate once the file is read again
    // (at the next start: here its loader runs again).
    [Fact]
    public void MonstersTxtChangesAResistance()
    {
        string file = Path.Combine(GameFixture.ConfigDir, "LegacyOfTheEinherjar.Monsters.txt");
        // The loader is reached by reflection, so renaming ZallaRex.MonsterInfo.Load breaks this
        // test at run time.
        var load = HarmonyLib.AccessTools.Method("ZallaRex.MonsterInfo:Load");
        // The Deer stands 6 m ahead so its nameplate is on screen.
        Character deer = Mon.Spawn("Deer", World.Player.transform.position + new Vector3(0f, 0f, 6f));
        Game.Wait(0.5f);
        Assert.True(File.Exists(file));
        Assert.DoesNotContain("Immune", Host.Screen.Dump());
        string text = File.ReadAllText(file);
        try
        {
            // A Weak resistance shows on the nameplate as "+50%".
            File.WriteAllText(file, text + "\n[Monster: Deer]\nFire = Immune\nBlunt = Weak\n");
            load.Invoke(null, null);
            Game.Wait(0.5f);
            string screen = Host.Screen.Dump();
            Assert.Contains("Immune", screen);
            Assert.Contains("+50%", screen);
        }
        finally
        {
            // The finally block writes the original text back and reloads it, even when an assert
            // failed, so later tests see the plain file.
            File.WriteAllText(file, text);
            load.Invoke(null, null);
            Mon.Remove(deer);
        }
    }

    // The map shows the rings' levels, the legend and the levels under the player (ring and biome), until "Show zone levels" goes off.
    [Fact]
    public void MapShowsTheLevelRings()
    {
        Mon.Cheats();
        Game.Run("zallarex_time 0.5");
        Mon.Heal();
        using (Mon.Set((M, "Ring 1 levels", "3-6"), (M, "Biome bonus Meadows", "1-2"), ("0 - General", "Show level rings on map", "true")))
        {
            // M toggles the map, so it is pressed only when the map is closed.
            if (!Minimap.IsOpen()) Game.Press(KeyCode.M);
            Game.Wait(1.5f);
            string screen = Host.Screen.Dump();
            Assert.Contains("Ring1 \"Lv. 3-6 | 0-0.5 km\"", screen);
            Assert.Contains("Meadows+1-2", screen);
            // The range under the player is ring plus biome: 3 + 1 = 4 up to 6 + 2 = 8.
            Assert.Contains("ZallaRex_ZoneHere \"Monster Lv. 4-8 | Meadows +1-2\"", screen);
            Game.Click("Show zone levels");
            Assert.DoesNotContain("Lv. 3-6", Host.Screen.Dump());
            // A second click turns the rings back on before the map closes.
            Game.Click("Show zone levels");
            Game.Press(KeyCode.M);
        }
        Mon.Done();
        Game.Run("zallarex_time reset");
    }

    // The game change Monsters.txt's loader makes: a Seal takes 50% more lightning.
    [Fact]
    public void SealIsWeakToLightning()
    {
        Character seal = Mon.Spawn("Seal", Mon.At(-300f, 300f));
        var hit = new HitData { m_point = seal.transform.position };
        hit.m_damage.m_lightning = 10f;
        seal.Damage(hit);
        // 10 lightning taking 50% more comes to 15.
        Assert.Equal(15f, seal.GetMaxHealth() - seal.GetHealth(), 2);
        Mon.Remove(seal);
    }

    // A placed spawner's monster comes back the "9 - Respawns" minutes after it dies (here 0.05 min = 3 s, in a dungeon).
    [Fact]
    public void SpawnerRespawnsAfterItsTime()
    {
        using (Mon.Set(("9 - Respawns", "Dungeon monsters (minutes)", "0.05"), NoElites))
        {
            // A height of 5000 is over the 3000 line, so this spawner counts as a dungeon spawner.
            CreatureSpawner sp = World.Spawn("Spawner_Greydwarf", new Vector3(3000f, 5000f, 0f)).GetComponent<CreatureSpawner>();
            Game.Wait(1.2f);
            Character first = sp.m_spawned.GetComponent<Character>();
            Mon.Kill(first);
            Game.Wait(2f);
            Assert.True(sp.m_spawned == null);
            // The respawn is 3 s after death; by now 7 s have passed since the kill.
            Game.Wait(5f);
            // A different object must now stand in the spawner, not the old corpse.
            Assert.True(sp.m_spawned != null && sp.m_spawned != first.gameObject);
            Mon.Remove(sp.m_spawned.GetComponent<Character>());
            Object.Destroy(sp.gameObject);
        }
    }

    // Dungeon (below ground, y > 3000), camp and boss spawners take their own times; 0 keeps the game's.
    [Theory]
    [InlineData("Draugr", 5000f, "Dungeon monsters (minutes)", "12", 12f)]
    [InlineData("Goblin", 32f, "Camp monsters (minutes)", "7", 7f)]
    [InlineData("Eikthyr", 32f, "Boss monsters at fixed spots (minutes)", "90", 90f)]
    [InlineData("Goblin", 32f, "Camp monsters (minutes)", "0", 20f)]
    public void RespawnTimesByKindOfSpot(string prefab, float y, string key, string minutes, float expected)
    {
        using (Mon.Set(("9 - Respawns", key, minutes)))
        {
            CreatureSpawner sp = Spawner(prefab, new Vector3(3000f, y, 0f));
            Assert.Equal(expected, sp.m_respawnTimeMinuts);
            Object.Destroy(sp.gameObject);
        }
    }

    static CreatureSpawner Spawner(string prefab, Vector3 at)
    {
        // The object starts inactive so the creature prefab is set before the spawner's Awake
        // runs, which Unity defers until it is activated.
        var go = new GameObject("Spawner_" + prefab);
        go.SetActive(false);
        go.transform.position = at;
        var sp = go.AddComponent<CreatureSpawner>();
        sp.m_creaturePrefab = ZNetScene.instance.GetPrefab(prefab);
        go.SetActive(true);
        return sp;
    }
}
