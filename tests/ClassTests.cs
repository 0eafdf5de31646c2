/*
 * Lx holds helpers shared by the class, book and combat-adjacent tests. Pick sets the class
 * through the class menu. Cfg and Call reach static members of the mod assembly by reflection.
 * KillAll measures the EXP one killall gives. Spawn and ForKill place a creature and ask the mod's
 * Exp.ForKill for its value. ClassTests covers the class menu and permanent class rule, EXP for
 * kills, bosses, starred creatures and parties, the EXP curve, the level console commands, and
 * talents being reset when the level drops below the points spent.
 */
using System;
using System.Reflection;
using BepInEx.Configuration;
using Host;
using UnityEngine;
using Xunit;
using ZallaRex;

/// <summary>Small helpers for the class, book and hotbar tests.</summary>
internal static class Lx
{
    /// <summary>
    /// The mod assembly is found through a public type, so Cfg and Call can look up non-public
    /// types by name.
    /// </summary>
    static readonly Assembly Mod = typeof(Progress).Assembly;

    /// <summary>
    /// devcommands toggles cheats, so it is run only when the current state differs from the one
    /// asked for.
    /// </summary>
    public static void Cheats(bool on) { if (Terminal.m_cheat != on) Game.Run("devcommands"); }

    /// <summary>The class picked in the class menu (cheats on, so a chosen class may switch), then its level.</summary>
    public static ZallarexClass Pick(string name, int level = 0)
    {
        Cheats(true);
        // The null-safe read means a player with no class always goes through the menu.
        if (Progress.Current?.Name != name) { Game.Run("ZALLAREX_class_choice"); Game.Click(name); }
        if (level > 0) Game.Run("zallarex_setlevel " + level);
        return Progress.Current;
    }

    /// <summary>
    /// The field must be a static non-public ConfigEntry&lt;T&gt; on ZallaRex.&lt;type&gt;. A wrong
    /// name leaves GetType or GetField returning null, which throws on the next call; a wrong T
    /// fails the cast.
    /// </summary>
    public static ConfigEntry<T> Cfg<T>(string name, string type = "ZallarexConfig") => (ConfigEntry<T>)Mod.GetType("ZallaRex." + type).GetField(name, BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);

    /// <summary>
    /// Finds a static method, public or not, and returns its boxed result for the caller to cast.
    /// Overloaded names make GetMethod throw.
    /// </summary>
    public static object Call(string type, string method, params object[] args) =>
        Mod.GetType("ZallaRex." + type).GetMethod(method, BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public).Invoke(null, args);

    /// <summary>EXP that one killall gave the class (anything its deaths left behind is killed after).</summary>
    public static double KillAll(ZallarexClass c, out string saw)
    {
        // XpExact is a double, so fractional EXP, such as a starred kill's 1.935, can be measured.
        double before = Progress.XpExact(c);
        saw = Game.Run("killall");
        double got = Progress.XpExact(c) - before;
        // The extra killall runs happen after got is taken, so their EXP isn't counted. The loop
        // stops at the first "Killed 0", or after five runs.
        for (int i = 0; i < 5 && !Game.Run("killall").Contains("Killed 0"); i++) { }
        return got;
    }

    /// <summary>A creature spawned 40 m off (out of its reach), after its first frames (its stars are set then).</summary>
    public static GameObject Spawn(string name)
    {
        GameObject go = World.Spawn(name, World.Player.transform.position + new Vector3(40f, 1f, 0f));
        Game.Wait(0.1f);
        return go;
    }

    /// <summary>
    /// Exp.ForKill takes the creature's Character component; its boxed result is cast to double.
    /// </summary>
    public static double ForKill(GameObject go) => (double)Call("Exp", "ForKill", go.GetComponent<Character>());
}

[Collection("game")]
public class ClassTests
{
    [Fact]
    public void TheClassMenuSetsTheClassAndAPermanentPathRefusesASecond()
    {
        bool cheats = Terminal.m_cheat;
        var permanent = Lx.Cfg<bool>("PermanentClass");
        // The cheat state and PermanentClass are saved so they can be restored at the end.
        bool was = permanent.Value;
        permanent.Value = true;
        Progress.SetClass(null);
        // With cheats off, the permanent class rule applies.
        Lx.Cheats(false);
        Game.Press(KeyCode.K);   // the book with no class opens the class menu
        string menu = Host.Screen.Dump();
        Assert.Contains("CHOOSE YOUR PATH", menu);
        Assert.DoesNotContain("ZallaRex_Book", menu);
        foreach (string s in new[] { "Warrior", "Battlemaster", "Paladin", "Templar", "Mage", "Pyromancer" }) Assert.Contains(s, menu);

        // The first click only asks for confirmation; the second click commits the choice.
        Game.Click("Paladin");
        Assert.Contains("Become a Paladin?", Host.Screen.Dump());
        Assert.Contains("You walk the path of the Paladin", Game.Click("Paladin"));
        Assert.Equal("paladin", Progress.Current.Id);
        // The class is stored in the player's custom data as its lowercase id.
        Assert.Equal("paladin", World.Player.m_customData["ZallaRex_Class"]);
        string hud = Host.Screen.Dump();
        Assert.Contains("Slot1 [clickable \"Alt+1\"]", hud);
        Assert.DoesNotContain("CHOOSE YOUR PATH", hud);

        // With a class chosen and cheats off, the command refuses instead of opening the menu.
        Assert.Contains("[Center] Your path is chosen: Paladin.", Game.Run("ZALLAREX_class_choice"));
        Assert.DoesNotContain("CHOOSE YOUR PATH", Host.Screen.Dump());
        Lx.Cheats(true);   // with cheats the menu still switches
        Game.Run("ZALLAREX_class_choice");
        Game.Click("Mage");
        Assert.Equal("mage", Progress.Current.Id);
        Lx.Cheats(cheats);
        permanent.Value = was;
    }

    [Fact]
    public void AKillGivesTheExpThatExpComputesWithItsPopupAndLevelUp()
    {
        var c = Lx.Pick("Warrior", 5);
        GameObject g = Lx.Spawn("Greydwarf");
        double want = Lx.ForKill(g);
        // Adds just enough EXP that the kill's own amount crosses level 6 halfway, so one kill
        // shows both the popup and the level-up. Invariant formatting keeps a '.' decimal point in
        // the command whatever the culture.
        Game.Run(FormattableString.Invariant($"zallarex_addxp {Progress.XpToReach(6) - Progress.XpExact(c) - want / 2}"));
        Assert.InRange(Lx.KillAll(c, out string saw), want - 0.011, want + 0.011);
        Assert.Contains("EXP</color>", saw);
        Assert.Contains("Warrior level 6!", saw);

        var popups = Lx.Cfg<bool>("ShowXpPopups");
        popups.Value = false;
        Lx.Spawn("Greydwarf");
        Lx.KillAll(c, out saw);
        popups.Value = true;
        Assert.DoesNotContain("EXP</color>", saw);
    }

    [Fact]
    public void BossesGiveTheirShareAndTheFirstKillItsMultiplierAnimalsAFlatAmount()
    {
        var c = Lx.Pick("Warrior", 5);
        // Deleting the boss record makes the next Eikthyr kill count as the first.
        World.Player.m_customData.Remove("ZallaRex_Bosses_warrior");
        double want = Lx.ForKill(Lx.Spawn("Eikthyr"));
        // The first kill gives three times the ForKill value; the kill after gives the plain
        // value.
        Assert.InRange(Lx.KillAll(c, out string saw), 3 * want - 0.04, 3 * want + 0.04);
        Assert.Contains("First Warrior kill", saw);
        want = Lx.ForKill(Lx.Spawn("Eikthyr"));
        Assert.InRange(Lx.KillAll(c, out saw), want - 0.011, want + 0.011);

        var share = Lx.Cfg<float>("BossXpShare");
        GameObject boss = Lx.Spawn("Eikthyr");
        double at = Lx.ForKill(boss);
        // Doubling BossXpShare doubles ForKill for the same boss, so the amount scales linearly
        // with the share.
        share.Value *= 2f;
        Assert.Equal(2 * at, Lx.ForKill(boss), 3);
        share.Value /= 2f;
        // Removes the boss left over from the share check.
        Lx.KillAll(c, out _);

        Lx.Spawn("Boar");
        // A Boar gives the flat AnimalXp amount, whatever ForKill would compute.
        Assert.Equal(Lx.Cfg<int>("AnimalXp").Value, Lx.KillAll(c, out _), 2);
    }

    [Theory]
    [InlineData(1, 1.935)]    // 40/80 of the reference health x 20 EXP / 5.17 kills (level 1)
    [InlineData(11, 1.003)]   // 10 stars: a level 10 kill, 43.46 EXP / 21.67 kills
    public void AStarredKillGivesTheShareOfItsStarLevel(int level, double xp)
    {
        var c = Lx.Pick("Warrior", 5);
        var elites = Lx.Cfg<float>("Chance", "Affixes");
        float was = elites.Value;
        // Elite chance is set to 0 only around the spawn, so the Greydwarf's EXP is not changed by
        // affixes.
        elites.Value = 0f;
        Game.Run("spawn Greydwarf 1 " + level);
        elites.Value = was;
        Assert.InRange(Lx.KillAll(c, out _), xp - 0.011, xp + 0.011);
    }

    [Theory]
    [InlineData(1, 1f)]
    [InlineData(2, 0.8f)]
    [InlineData(3, 0.6f)]
    [InlineData(6, 0.5f)]
    public void ThePartyShareDropsPerPlayerInRangeDownToItsMinimum(int players, float share)
    {
        // The data fit 1 minus 0.2 for each extra player, held at a floor of 0.5: four players
        // would give 0.4, which is raised to 0.5.
        Assert.Equal(share, (float)Lx.Call("Exp", "GroupShare", players), 3);
    }

    [Theory]
    [InlineData(2, 20)]
    [InlineData(3, 42)]
    [InlineData(10, 260)]
    [InlineData(56, 25133)]   // past the switch cost: each level 30 more than the last
    [InlineData(57, 27193)]
    public void TheExpCurveGivesEachLevelAtItsTotal(int level, long total)
    {
        Assert.Equal(total, Progress.XpToReach(level));
        // A total reaches exactly its level, and one EXP less gives the level before.
        Assert.Equal(level, Progress.LevelFromXp(total));
        Assert.Equal(level - 1, Progress.LevelFromXp(total - 1));
        // Any huge total stops at level 60.
        Assert.Equal(60, Progress.LevelFromXp(long.MaxValue / 2));
    }

    [Fact]
    public void TheLevelCommandsPrintTheLevelAndRefuseBadInput()
    {
        Lx.Cheats(true);
        Progress.SetClass(null);
        // With no class, level commands refuse before checking their argument.
        Assert.Contains("Pick a class first (ZALLAREX_class_choice).", Game.Run("zallarex_setlevel 10"));
        var c = Lx.Pick("Mage");
        foreach (string bad in new[] { "zallarex_setlevel", "zallarex_setlevel ten" })
            Assert.Contains("Usage: zallarex_setlevel <level>", Game.Run(bad));
        foreach (string bad in new[] { "zallarex_addxp", "zallarex_addxp lots" })
            Assert.Contains("Usage: zallarex_addxp <amount>", Game.Run(bad));
        Assert.Contains("Mage is now level 10.", Game.Run("zallarex_setlevel 10"));
        string saw = Game.Run("zallarex_addxp 250");
        // Invariant "0.#" formatting matches the printed EXP with at most one decimal place.
        Assert.Contains(FormattableString.Invariant($"Level {Progress.Level()}, {Progress.XpExact(c):0.#} EXP."), saw);
        Assert.Contains($"Mage level {Progress.Level()}!", saw);
    }

    [Fact]
    public void GoingDownBelowTheSpentPointsResetsTheTalents()
    {
        var c = Lx.Pick("Mage", 1);
        Game.Run("zallarex_setlevel 30");
        for (int i = 0; i < 3; i++) Talents.Learn(c, c.GetTalent("MR_BitterCold"));
        Talents.Submit(c);
        // The tree counts elsewhere (25 gives 16 points, 36 gives 27) fit level minus 9, so level
        // 12 gives 3 points and level 11 gives only 2, fewer than the 3 spent.
        Game.Run("zallarex_setlevel 12");   // 3 points: still enough
        Assert.Equal(3, Talents.Rank(c, "MR_BitterCold"));
        Game.Run("zallarex_setlevel 11");
        Assert.Equal(0, Talents.Rank(c, "MR_BitterCold"));
    }
}
