using System;
using System.Linq;
using Host;
using UnityEngine;
using Xunit;
using ZallaRex;
using static SkillTests;

// The combat rules: crits, attack and spell power, primary stats, armor, parry, true damage, the Balance caps,
// the Eitr pause and paths.
[Collection("game")]
public class CombatTests
{
    const string Crit = "8 - Crits";

    // The class chosen in the class menu (cheats on), at a level, its talents reset.
    static ZallarexClass Pick(string name, int level)
    {
        if (Progress.Current?.Name != name) { Game.Run("ZALLAREX_class_choice"); Game.Click(name); }
        Game.Run("zallarex_setlevel " + level);
        Talents.ResetAll(Progress.Current);
        Game.Wait(0.1f);
        return Progress.Current;
    }

    [Fact]
    public void AForcedCritMultipliesTheHitByCritDamageAndSaysCrit()
    {
        using var t = new Setup().Level("Swords", 0).Set(Crit, "Crits", false);
        Equip("SwordIron");
        var troll = t.Spawn("Troll").GetComponent<Character>();
        Hit(troll);                                                       // alerts it: no sneak attack bonus after
        float plain = Hit(troll);
        t.Set(Crit, "Crits", true).Set(Crit, "Base crit chance (percent)", 100f).Set(Crit, "Base crit damage (percent)", 300f);
        t.Level("Swords", 0);                                             // no crit chance or damage from the weapon skill
        string saw = Game.Capture(() => Assert.Equal(3f + Talents.Stat("critdamage") / 100f, Hit(troll) / plain, 2));
        Assert.Contains("Crit!", saw);
        t.Set(Crit, "Base crit chance (percent)", 0f).Level("Swords", 0);
        Assert.DoesNotContain("Crit!", Game.Capture(() => Assert.Equal(1f, Hit(troll) / plain, 2)));
    }

    [Fact]
    public void StaggeredTargetsAlwaysCritInsteadOfTakingTheGamesDoubleDamage()
    {
        using var t = new Setup().Level("Swords", 0).Set(Crit, "Crits", false);
        Equip("SwordIron");
        var troll = t.Spawn("Troll").GetComponent<Character>();
        Hit(troll);
        float plain = Hit(troll);
        float Staggered() { troll.Stagger(Vector3.forward); t.Level("Swords", 0); return Hit(troll) / plain; }
        Assert.Equal(2f, Staggered(), 2);                                 // crits off: the game's double damage
        t.Set(Crit, "Crits", true).Set(Crit, "Base crit chance (percent)", 0f).Set(Crit, "Base crit damage (percent)", 300f);
        string saw = Game.Capture(() => Assert.Equal(3f + Talents.Stat("critdamage") / 100f, Staggered(), 2));   // a crit, not x2 on top
        Assert.Contains("Crit!", saw);
    }

    [Fact]
    public void SpellsAndTheBurnsTheyLeaveCritOnTheSpellCritChance()
    {
        using var t = new Setup().Level("Lightning", 50).Level("Fire", 50).Set(Crit, "Crits", false);
        var troll = t.Spawn("Troll").GetComponent<Character>();
        Equip("StaffLightning");
        Hit(troll);
        float bolt = Hit(troll);
        Equip("StaffFireball");
        float Burn() { float h = troll.GetHealth(); Front(troll); Swing(6f); return h - troll.GetHealth(); }
        float burn = Burn();
        t.Set(Crit, "Crits", true).Set(Crit, "Base spell crit chance (percent)", 100f);
        float k = 2f + Talents.Stat("critdamage") / 100f;
        Equip("StaffLightning");
        Assert.Equal(k, Hit(troll) / bolt, 2);                            // Lightning: no per-level crit damage
        Equip("StaffFireball");
        string saw = Game.Capture(() => Assert.Equal(k, Burn() / burn, 2));
        Assert.True(saw.Split("Crit!").Length > 3, saw);                  // each burn tick crits
    }

    [Fact]
    public void TheCritChancesArePublishedOnThePlayersZdo()
    {
        using var t = new Setup().Set(Crit, "Base crit chance (percent)", 12f).Set(Crit, "Base spell crit chance (percent)", 7f)
            .Set(Crit, "Base crit damage (percent)", 250f);
        Game.Wait(1.1f);
        var zdo = P.GetComponent<ZNetView>().GetZDO();
        Assert.Equal(0.12f + Talents.Stat("critchance") / 100f, zdo.GetFloat("zallarex_crit_p"), 3);
        Assert.Equal(0.07f + Talents.Stat("spellcrit") / 100f, zdo.GetFloat("zallarex_crit_s"), 3);
        Assert.Equal(2.5f + Talents.Stat("critdamage") / 100f, zdo.GetFloat("zallarex_crit_d"), 3);
    }
}
