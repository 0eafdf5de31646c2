/*
 * Checks the combat rules by measuring damage, health, Eitr and speed in a live scene. The tests
 * use Setup, P, Equip and Hit, imported statically from SkillTests. Most tests compare the result
 * with and without a setting, as a ratio or difference, so base damage and armor cancel out and
 * only the rule under test remains. Settings are changed through the disposable Setup by section
 * and name. Talent stats read through Talents.Stat are added into the expected values, so points
 * left over from earlier tests don't break the check.
 */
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
    /// <summary>
    /// The settings section name used by every crit Set call.
    /// </summary>
    const string Crit = "8 - Crits";

    // The class chosen in the class menu (cheats on), at a level, its talents reset.
    static ZallarexClass Pick(string name, int level)
    {
        // Unlike Lx.Pick, this doesn't turn cheats on. It always sets the level and resets
        // talents, then waits briefly so the stats catch up.
        if (Progress.Current?.Name != name) { Game.Run("ZALLAREX_class_choice"); Game.Click(name); }
        Game.Run("zallarex_setlevel " + level);
        Talents.ResetAll(Progress.Current);
        Game.Wait(0.1f);
        return Progress.Current;
    }

    // A spell cast from hotbar slot 1 (Alt+1) at a creature put 6 m in front and looked at; the damage it took.
    static float Cast(string spell, Character at, Action pressing = null)
    {
        // Places the creature 6 m in front of the player and zeroes its push force.
        at.transform.position = P.transform.position + P.transform.forward * 6f;
        at.m_pushForce = Vector3.zero;
        Vector3 dir = at.GetCenterPoint() - ZallarexUtils.GetPerfectEyePosition();
        P.m_eye.rotation = Quaternion.LookRotation(dir);
        P.SetLookDir(dir);
        // The eye, the look direction and the camera are all aimed at the target's center, so the
        // crosshair falls on it.
        GameCamera.instance.transform.SetPositionAndRotation(ZallarexUtils.GetPerfectEyePosition(), P.m_eye.rotation);   // the crosshair
        Progress.SetSlot(Progress.Current, 0, spell);
        Game.Run("zallarex_resetcooldowns");
        // Cooldowns are cleared and the wait passes the global cooldown. The Eitr added next means
        // cost never blocks the cast.
        Game.Wait(1.1f);                                                  // the global cooldown
        P.AddEitr(10000f);
        float before = at.GetHealth();
        // pressing runs just before the key, after Eitr is topped up; Spent uses it to read Eitr
        // at that moment.
        pressing?.Invoke();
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
        // Each later hit is compared with this plain one as a ratio.
        float plain = Hit(troll);
        t.Set(Crit, "Crits", true).Set(Crit, "Base crit chance (percent)", 100f).Set(Crit, "Base crit damage (percent)", 300f);
        t.Level("Swords", 0);                                             // no crit chance or damage from the weapon skill
        // With 300% crit damage the hit is 3 times plain, plus any talent crit damage; for
        // example, 20 critdamage gives 3.2.
        string saw = Game.Capture(() => Assert.Equal(3f + Talents.Stat("critdamage") / 100f, Hit(troll) / plain, 2));
        Assert.Contains("Crit!", saw);
        // A chance of -100% outweighs any talent or blessing chance, so no hit crits.
        t.Set(Crit, "Base crit chance (percent)", -100f).Level("Swords", 0);   // nor from talents or blessings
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
        // Each call staggers the troll again and resets the skill level, so every ratio is taken
        // under the same conditions.
        float Staggered() { troll.Stagger(Vector3.forward); t.Level("Swords", 0); return Hit(troll) / plain; }
        Assert.Equal(2f, Staggered(), 2);                                 // crits off: the game's double damage
        t.Set(Crit, "Crits", true).Set(Crit, "Base crit chance (percent)", 0f).Set(Crit, "Base crit damage (percent)", 300f);
        string saw = Game.Capture(() => Assert.Equal(3f + Talents.Stat("critdamage") / 100f, Staggered(), 2));   // a crit, not x2 on top
        Assert.Contains("Crit!", saw);
    }

    [Fact]
    public void SpellsAndTheBurnsTheyLeaveCritOnTheSpellCritChance()
    {
        // Keeping Fire at 24 keeps Kindling's bonuses out of the burn numbers.
        using var t = new Setup().Level("Lightning", 50).Level("Fire", 24).Set(Crit, "Crits", false);   // Fire below Kindling (25)
        var troll = t.Spawn("Troll").GetComponent<Character>();
        Equip("StaffLightning");
        Hit(troll);
        float bolt = Hit(troll);
        Equip("StaffFireball");
        // Burn swings the fire staff at the troll placed in front and measures all health lost
        // over 6 s, ticks included.
        float Burn() { float h = troll.GetHealth(); Front(troll); Swing(6f); return h - troll.GetHealth(); }
        float burn = Burn();
        t.Set(Crit, "Crits", true).Set(Crit, "Base spell crit chance (percent)", 100f);
        // Crit damage is not set here, so the expected multiplier is 2 plus the talent crit
        // damage, for both the bolt and the burn.
        float k = 2f + Talents.Stat("critdamage") / 100f;
        Equip("StaffLightning");
        Assert.Equal(k, Hit(troll) / bolt, 2);                            // Lightning: no per-level crit damage
        Equip("StaffFireball");
        string saw = Game.Capture(() => Assert.Equal(k, Burn() / burn, 2));
        // Splitting into more than 3 pieces means "Crit!" appeared at least 3 times.
        Assert.True(saw.Split("Crit!").Length > 3, saw);                  // each burn tick crits
    }

    [Fact]
    public void TheCritChancesArePublishedOnThePlayersZdo()
    {
        using var t = new Setup().Set(Crit, "Base crit chance (percent)", 12f).Set(Crit, "Base spell crit chance (percent)", 7f)
            .Set(Crit, "Base crit damage (percent)", 250f);
        Game.Wait(1.1f);
        var zdo = P.GetComponent<ZNetView>().GetZDO();
        // The published values are fractions: 12% becomes 0.12, plus the talent percent divided by
        // 100.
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
        // Ten more levels at 1.5 each add 15: 24.5 becomes 39.5 and 23.5 becomes 38.5. Max health
        // is 18.5 points above 20 × 2 = 37, and the player's health rises by 37 − 7 = 30.
        Assert.Equal((39.5f, 38.5f), (Talents.Stat("str"), Talents.Stat("con")));
        Assert.Equal(37f, Talents.Stat("maxhp"));
        Assert.Equal(health + 30f, P.GetMaxHealth(), 1);
        var sword = Equip("SwordIron");                                    // an Epic sword that rolled Strength
        (sword.m_customData["zallarex_rar"], sword.m_customData["zallarex_stats"]) = ("3", "str:1");
        P.UnequipItem(sword);
        P.EquipItem(sword);
        float str = Talents.Stat("str") - 39.5f;
        Assert.True(str >= 1f);
        // 9.75 is (39.5 − 20) × 0.5, and each rolled Strength point adds 0.5 more.
        Assert.Equal(9.75f + str * 0.5f, Talents.Stat("attackpower"));
        P.UnequipItem(sword);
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
        // The share at 0% gives the hit without attack power, and 100% adds it back. The
        // difference is ap × mult: 1 for the sword, 1.5 for the two-handed battleaxe.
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
        // The Lightning skill is reset before each cast, so casting doesn't raise the skill
        // between measurements.
        t.Set("10 - Spell and attack power", Share, 0f).Level("Lightning", 0);
        Cast("Mage_LightningBolt", troll);                                // alerts it
        t.Level("Lightning", 0);
        float without = Cast("Mage_LightningBolt", troll);
        t.Set("10 - Spell and attack power", Share, 50f).Level("Lightning", 0);
        // At a 50% share the spell gains half the spell power.
        Assert.Equal(sp * 0.5f, Cast("Mage_LightningBolt", troll) - without, 1);
    }

    // What a 10-blunt hit takes off the player's health.
    static float Taken()
    {
        P.SetHealth(P.GetMaxHealth());
        float before = P.GetHealth();
        // The hit arrives from straight in front of the player, carrying 10 blunt damage.
        var hit = new HitData { m_point = P.GetCenterPoint(), m_dir = P.transform.forward * -1f };
        hit.m_damage.m_blunt = 10f;
        P.Damage(hit);
        return before - P.GetHealth();
    }

    [Fact]
    public void PercentArmorTakesAShareOffHitsOnThePlayerWithinItsCaps()
    {
        const string A = "19 - Armor";
        using var t = new Setup().Set(A, "Armor needed per attacker level", 0f);
        // Status effects are removed so only armor reduces the hit.
        foreach (var se in P.GetSEMan().GetStatusEffects().ToList()) P.GetSEMan().RemoveStatusEffect(se, true);
        Equip("ArmorIronChest");
        float armor = P.GetBodyArmor();
        // For example, 20 armor blocks 20/40 = half, so 5 is taken.
        Assert.Equal(10f * (1f - armor / (armor + 20f)), Taken(), 2);  // armor / (armor + 20) of it blocked
        // With the constant at 0 the formula blocks everything, so the 75% cap decides the result:
        // 10 × 0.25 = 2.5.
        t.Set(A, "Armor constant", 0f);
        Assert.Equal(2.5f, Taken(), 2);                                 // never more than 75%
        t.Set(A, "Most armor can block (percent)", 50f);
        // A 50% cap lets 10 × 0.5 = 5 through.
        Assert.Equal(5f, Taken(), 2);
        t.Set(A, "Most armor can block (percent)", 75f);
        var skin = "ZallaRex_IronSkin".GetStableHashCode();
        P.GetSEMan().AddStatusEffect(skin, true, 90);                      // Iron Skin: 90% less, the Balance cap keeps 25%
        Assert.Equal(1.5f, Taken(), 2);                                 // armor's 75% on top stops at 85% in total
        t.Set(A, "Most damage reduction in total (percent)", 100f);
        // With the total cap lifted, Iron Skin's capped 75% and armor's 75% multiply: 10 × 0.25 ×
        // 0.25 = 0.625.
        Assert.Equal(0.625f, Taken(), 2);
        t.Set("18 - Balance", "Damage reduction cap (percent)", 50f);
        // The Balance cap at 50% lets Iron Skin keep only half: 10 × 0.5 × 0.25 = 1.25.
        Assert.Equal(1.25f, Taken(), 2);
        P.GetSEMan().RemoveStatusEffect(skin, true);
    }

    [Theory]
    [InlineData("Warrior", 0f)]
    [InlineData("Paladin", 0f)]
    [InlineData("Mage", -0.05f)]
    public void HeavyArmorTrainingTakesAwayTheMovementPenaltyOfWarriorsAndPaladins(string cls, float penalty)
    {
        using var t = new Setup();
        Pick(cls, 10);
        Equip("ArmorIronChest");                                          // 5% slower to move
        Assert.Equal(penalty, P.GetEquipmentMovementModifier(), 3);
    }

    [Fact]
    public void TheParryWindowGrowsWithBlockingUpToItsCap()
    {
        using var t = new Setup().Level("Blocking", 75);                  // Bulwark: 0.25 + 0.15 s
        var foe = t.Spawn("Draugr", 1.2f).GetComponent<Humanoid>();
        Equip("ShieldWood");
        // Parried raises the shield for 0.35 s, then makes the Draugr attack. A parry shows as the
        // attacker staggering.
        bool Parried()
        {
            foe.m_staggerTimer = 0f;
            Loop.Hold(KeyCode.Mouse1);
            World.Frames(0.35f);                                         // the shield raised a third of a second
            foe.transform.position = P.transform.position + P.transform.forward * 1.2f;
            foe.SetLookDir(P.transform.position - foe.transform.position);
            foe.m_currentAttack = null;
            Assert.True(foe.StartAttack(P, false));                      // a claw: it lands at once
            Loop.Release(KeyCode.Mouse1);
            World.Frames(0.1f);
            return foe.IsStaggering();                                   // a parry staggers the attacker
        }
        // A 0.4 s window covers the 0.35 s hold, so the attack is parried.
        Assert.True(Parried());
        t.Set("13 - Parry", "Parry window cap (seconds)", 0.3f);
        // A 0.3 s cap is shorter than the hold, so there is no parry.
        Assert.False(Parried());
        // Without the skill, the window drops to 0.25 s, which is still too short even with a 0.5
        // s cap.
        t.Level("Blocking", 0);
        t.Set("13 - Parry", "Parry window cap (seconds)", 0.5f);
        Assert.False(Parried());
    }

    [Fact]
    public void TrueDamageStrikesComeFromGearAndOnlyFromAPlayerOnTheirOwnMachine()
    {
        using var t = new Setup();
        var troll = t.Spawn("Troll", 3f).GetComponent<Character>();
        var other = t.Spawn("Greydwarf", -3f).GetComponent<Character>();
        // Struck sends the true damage RPC for 30, naming "by" as the striker, and returns the
        // health lost a moment later.
        float Struck(Character c, ZDOID by)
        {
            float before = c.GetHealth();
            c.GetComponent<ZNetView>().InvokeRPC("ZallaRex_TrueDamage", by, 30f, c.transform.position);
            Game.Wait(0.1f);
            return before - c.GetHealth();
        }
        Assert.Equal(30f, Struck(troll, P.GetZDOID()), 2);                 // whole: no armor, no resistance
        Assert.Equal(0f, Struck(troll, ZDOID.None));                       // nobody named
        Assert.Equal(0f, Struck(troll, other.GetZDOID()));                 // a monster
        Assert.Equal(0f, Struck(P, P.GetZDOID()), 1);                      // a player out of PvP (a regen tick aside)
        Pick("Warrior", 10);
        var sword = Equip("SwordIron");                                     // an Epic sword that rolled True Damage
        (sword.m_customData["zallarex_rar"], sword.m_customData["zallarex_sec"]) = ("3", "truedamage:1");
        P.UnequipItem(sword);
        P.EquipItem(sword);
        float strike = Talents.Stat("truedamage");
        Assert.True(strike >= 1f);
        // The strike shows as its own damage number after each hit.
        Assert.Contains($"[Text] Normal {strike:0}\n", Game.Capture(() => Hit(troll)));   // every hit strikes it again
    }

    [Fact]
    public void OldSettingsAreMovedToTheNewNumbersOnce()
    {
        var mod = typeof(Progress).Assembly;
        var damage = (BepInEx.Configuration.ConfigEntry<float>)ZallaRex.Paladin.PalConfig.File["Paladin_HolyWake", "Holy Damage (Rank 1)"];
        var version = Setting<int>("18 - Balance", "Balance version");
        var update = mod.GetType("ZallaRex.Balance").GetMethod("UpdateOldSettings", (System.Reflection.BindingFlags)60);
        float was = damage.Value;
        try
        {
            Assert.Equal(78, version.Value);                              // brought up to date at the start
            (version.Value, damage.Value) = (77, 60f);                     // a settings file from before update 78
            // The migration moves the old 60 to 150, reports the count, and raises the version to
            // 78.
            Assert.Contains("Balance update 78: 1 Ashen Wake settings moved.", Game.Capture(() => update.Invoke(null, null)));
            Assert.Equal((78, 150f), (version.Value, damage.Value));
            damage.Value = 60f;                                           // changed back by hand: left alone
            // At version 78 a second run changes nothing, even though the value is back at 60.
            Assert.DoesNotContain("Balance update", Game.Capture(() => update.Invoke(null, null)));
            Assert.Equal(60f, damage.Value);
        }
        finally { (version.Value, damage.Value) = (78, was); }
    }

    [Fact]
    public void EitrDoesNotRegenerateForAWhileAfterItIsSpent()
    {
        using var t = new Setup().Level("Lightning", 50);
        var staff = Equip("StaffLightning");
        // Regen casts with the projectile removed and returns the Eitr gained during the wait; the
        // finally block puts the projectile back.
        float Regen(float wait)
        {
            P.AddEitr(999f);
            staff.m_shared.m_attack.m_attackProjectile = null;             // the cast alone, nothing flies
            P.m_currentAttack = null;
            Assert.True(P.StartAttack(null, false));
            float spent = P.GetEitr();
            Game.Wait(wait);
            return P.GetEitr() - spent;
        }
        var bolt = staff.m_shared.m_attack.m_attackProjectile;
        try
        {
            // 4.5 s falls inside the 5 s pause, so no Eitr comes back.
            Assert.Equal(0f, Regen(4.5f));                                // the 5 s pause
            Assert.True(Regen(6f) > 0f);
            t.Set("17 - Eitr", "Eitr regen pause after use (seconds)", 0f);   // the game's own short delay
            Assert.True(Regen(2f) > 0f);
        }
        finally { staff.m_shared.m_attack.m_attackProjectile = bolt; }
    }

    [Fact]
    public void PathsAndBuiltFloorsMakeYouFaster()
    {
        using var t = new Setup();
        // A wall piece, laid flat under the player, serves as a stone floor.
        var floor = t.Spawn("stone_wall_2x1", 0f);
        floor.transform.position = P.transform.position + Vector3.down * 0.3f;    // a stone floor to stand on
        P.transform.position += Vector3.up * 0.3f;
        Game.Wait(1f);
        var path = P.GetSEMan().GetStatusEffect("ZallaRex_Path".GetStableHashCode());
        Assert.NotNull(path);
        Assert.Equal("Stone", path.m_name);
        float speed = 5f;
        P.GetSEMan().ApplyStatusEffectSpeedMods(ref speed, Vector3.forward);
        // 5 × 1.4 = 7.
        Assert.Equal(7f, speed, 2);                                        // 1.4 times as fast
        ZNetScene.instance.Destroy(floor);
        Game.Wait(1f);
        Assert.False(P.GetSEMan().HaveStatusEffect("ZallaRex_Path".GetStableHashCode()));
        var map = Heightmap.FindHeightmap(P.transform.position);
        var paint = (Color[])map.m_paintMask.Clone();
        try
        {
            // Filling the paint mask with red reads as a dirt path; the clone is restored
            // afterwards.
            Array.Fill(map.m_paintMask, Color.red);                          // a dirt path worked into the ground
            Game.Wait(1f);
            Assert.Equal("Dirt path", P.GetSEMan().GetStatusEffect("ZallaRex_Path".GetStableHashCode())?.m_name);
            speed = 5f;
            P.GetSEMan().ApplyStatusEffectSpeedMods(ref speed, Vector3.forward);
            // 5 × 1.15 = 5.75.
            Assert.Equal(5.75f, speed, 2);                                   // 1.15 times as fast
        }
        finally { map.m_paintMask = paint; }
    }

    [Fact]
    public void TalentCutsToCostsAndCooldownsStopAtTheirFloors()
    {
        using var t = new Setup();
        var c = Pick("Mage", 60);
        var troll = t.Spawn("Troll", 6f).GetComponent<Character>();
        var nova = Progress.Current.Skills.First(s => s.Key == "Mage_FrostNova");
        float cost = Progress.Current.Skills.First(s => s.Key == "Mage_Firebolt").BaseCost;
        // Eitr is read after the top-up and just before the key, so the difference is the cast's
        // cost alone.
        float Spent(string spell) { float e = 0f; Cast(spell, troll, () => e = P.GetEitr()); return e - P.GetEitr(); }
        float Cooldown() { Cast("Mage_FrostNova", troll); return nova.CooldownLeft / nova.CooldownFraction; }   // its whole length
        float cooldown = Cooldown();
        foreach (string id in new[] { "MF_Kindling", "MR_Glaciation" })   // Fire spells cost 12% less; Frost cooldowns 15% shorter
        {
            var talent = c.GetTalent(id);
            // Lower-tier talents of the same tree are learned, in tier order, only until the
            // target becomes learnable. Then the target is learned up to its highest rank.
            foreach (var f in c.Talents.Where(x => x.Tree == talent.Tree && x.Tier < talent.Tier).OrderBy(x => x.Tier))
                while (!Talents.CanLearn(c, talent, out _) && Talents.CanLearn(c, f, out _)) Talents.Learn(c, f);
            while (Talents.CanLearn(c, talent, out _)) Talents.Learn(c, talent);
        }
        Talents.Submit(c);
        // Kindling's 12% cut leaves 0.88 of the base cost.
        Assert.Equal(0.88f, Spent("Mage_Firebolt") / cost, 2);
        Assert.Equal(1f / 1.15f, Cooldown() / cooldown, 2);
        // These floors are above the talent cuts, so they take over: 95% of the cost and 90% of
        // the cooldown.
        t.Set("18 - Balance", "Lowest ability cost (percent of base)", 95f).Set("18 - Balance", "Cooldown floor (percent)", 90f);
        Assert.Equal(0.95f, Spent("Mage_Firebolt") / cost, 2);
        Assert.Equal(0.9f, Cooldown() / cooldown, 2);
        // Resets the talents so no cuts carry over to other tests.
        Talents.ResetAll(c);
    }
}
