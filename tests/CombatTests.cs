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

    // A spell cast from hotbar slot 1 (Alt+1) at a creature put 6 m in front and looked at; the damage it took.
    static float Cast(string spell, Character at)
    {
        at.transform.position = P.transform.position + P.transform.forward * 6f;
        at.m_pushForce = Vector3.zero;
        Vector3 dir = at.GetCenterPoint() - ZallarexUtils.GetPerfectEyePosition();
        P.m_eye.rotation = Quaternion.LookRotation(dir);
        P.SetLookDir(dir);
        GameCamera.instance.transform.SetPositionAndRotation(ZallarexUtils.GetPerfectEyePosition(), P.m_eye.rotation);   // the crosshair
        Progress.SetSlot(Progress.Current, 0, spell);
        P.AddEitr(10000f);
        Game.Run("zallarex_resetcooldowns");
        Game.Wait(1.1f);                                                  // the global cooldown
        float before = at.GetHealth();
        Game.Press(KeyCode.LeftAlt, KeyCode.Alpha1);
        Game.Wait(1f);
        return before - at.GetHealth();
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

    [Fact]
    public void PrimaryStatsComeFromTheClassLevelAndTalentsAndRaiseWhatTheyGive()
    {
        using var t = new Setup();
        var c = Pick("Warrior", 1);
        Assert.Equal((24.5f, 23.5f), (Talents.Stat("str"), Talents.Stat("con")));      // 20 to start, +3/+2 at level 1, +1.5 a level
        Assert.Equal((2.25f, 7f), (Talents.Stat("attackpower"), Talents.Stat("maxhp")));   // 0.5 attack power a Strength point above 20, 2 health a Constitution point
        Game.Wait(1.1f);
        float health = P.GetMaxHealth();
        Pick("Warrior", 11);
        Game.Wait(1.1f);
        Assert.Equal((39.5f, 38.5f), (Talents.Stat("str"), Talents.Stat("con")));
        Assert.Equal(37f, Talents.Stat("maxhp"));
        Assert.Equal(health + 30f, P.GetMaxHealth(), 1);
        Talents.Learn(c, c.GetTalent("WB_Might"));                        // Might: 4 attack power a rank
        Talents.Submit(c);
        Assert.Equal(9.75f + 4f, Talents.Stat("attackpower"));
        Talents.ResetAll(c);
    }

    [Theory]
    [InlineData("SwordIron", "Swords", "Swords", 1f)]
    [InlineData("Battleaxe", "Battleaxes", "Axes", 1.5f)]             // two-handed: its one-handed share x150%
    public void AttackPowerIsAddedToWeaponHitsByTheWeaponsShare(string weapon, string skill, string share, float mult)
    {
        using var t = new Setup().Level(skill, 10).Set(Crit, "Crits", false);
        Pick("Warrior", 20);
        float ap = Talents.Stat("attackpower");                           // Strength above 20: 0.5 a point
        Assert.True(ap > 0f);
        Equip(weapon);
        var troll = t.Spawn("Troll").GetComponent<Character>();
        Hit(troll);
        t.Set("10 - Spell and attack power", $"Attack power share: {share} (percent)", 0f);
        float without = Hit(troll);
        t.Set("10 - Spell and attack power", $"Attack power share: {share} (percent)", 100f);
        Assert.Equal(ap * mult, Hit(troll) - without, 1);
    }

    [Fact]
    public void SpellPowerIsAddedToSpellHitsByTheSpellsShare()
    {
        using var t = new Setup().Set(Crit, "Crits", false);
        Pick("Mage", 30);
        float sp = Talents.Stat("spellpower");                            // Intellect above 20: 1 a point
        Assert.True(sp > 0f);
        var troll = t.Spawn("Troll", 6f).GetComponent<Character>();
        const string Share = "Spell power share: Lightning Bolt (percent)";
        t.Set("10 - Spell and attack power", Share, 0f).Level("Lightning", 0);
        Cast("Mage_LightningBolt", troll);                                // alerts it
        t.Level("Lightning", 0);
        float without = Cast("Mage_LightningBolt", troll);
        t.Set("10 - Spell and attack power", Share, 50f).Level("Lightning", 0);
        Assert.Equal(sp * 0.5f, Cast("Mage_LightningBolt", troll) - without, 1);
    }
}
