/*
 * Tests that drive the Paladin class through real key presses and console commands, checking each
 * ability's effect on characters spawned for the test. The constructor snapshots the player's
 * custom data, position and look, and records every config entry it changes. It then makes the
 * player a level-60 Paladin facing +z with crits and elites off. Dispose destroys what was
 * spawned, resets the mod's active-ability state by reflection, strips Paladin effects and given
 * items, and writes every snapshot back. Mob, Ally, Cast, Hit and Tip are shared by the tests. The
 * xUnit collection keeps these tests from running in parallel in the one shared world.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using Host;
using UnityEngine;
using Xunit;
using ZallaRex;
using ZallaRex.Paladin;
using Object = UnityEngine.Object;

// The Paladin's abilities, each cast from hotbar slot 1 (Alt+1) as a player casts it.
[Collection("game")]
public class PaladinTests : IDisposable
{
    /// <summary>
    /// A property rather than a cached field, so each use reads World.Player afresh.
    /// </summary>
    static Player Me => World.Player;
    readonly List<Character> _spawned = new List<Character>();
    /// <summary>
    /// Field initializers run before the constructor body, so this copy holds the data from before
    /// the class choice, level and talents change it. Because it is a new dictionary, later writes
    /// to the player's data don't reach it.
    /// </summary>
    readonly Dictionary<string, string> _character = new Dictionary<string, string>(Me.m_customData);   // class, level, talents, bar
    /// <summary>
    /// Taken before the constructor's Face call; Dispose assigns both back with one tuple
    /// assignment.
    /// </summary>
    readonly (Vector3, Vector3) _stood = (Me.transform.position, Me.GetLookDir());
    readonly List<ItemDrop.ItemData> _given = new List<ItemDrop.ItemData>();
    /// <summary>
    /// Each entry's value from before the test, keyed by entry; Dispose restores them last, after
    /// the rest of the teardown.
    /// </summary>
    readonly Dictionary<ConfigEntryBase, object> _settings = new Dictionary<ConfigEntryBase, object>();

    // A setting (of the mod's main config file, or any), put back after the test.
    void Set(string section, string key, object value) => Set(BepInEx.Bootstrap.Chainloader.PluginInfos.Values.First(i => i.Metadata.Name == "Legacy of the Einherjar").Instance.Config[section, key], value);

    void Set(ConfigEntryBase e, object value)
    {
        // TryAdd keeps only the first value seen, so an entry set twice still gets its pre-test
        // value back. Example: original 0, Set to 1, then to 2; the dictionary still holds 0.
        _settings.TryAdd(e, e.BoxedValue);
        e.BoxedValue = value;
    }

    // Paladin (chosen in the class menu) at level 60, rested and facing +z; afterwards the character is put back as it was.
    public PaladinTests()
    {
        Set("8 - Crits", "Crits", false);   // no chance in the numbers: no crits, no elites
        Set("7 - Elites", "Elite chance (percent)", 0f);
        Set("8 - Crits", "Base spell crit chance (percent)", 0f);
        // Guarded by Terminal.m_cheat so a world that already has dev commands on is left as it
        // is.
        if (!Terminal.m_cheat) Game.Run("devcommands");
        // The null-conditional makes a missing Progress.Current count as "not Paladin", so the
        // class menu is opened and Paladin clicked.
        if (Progress.Current?.Id != "paladin") { Game.Run("ZALLAREX_class_choice"); Game.Click("Paladin"); }
        Game.Run("zallarex_setlevel 60");
        // With no ids this saves an empty talent set, so the test starts with no talents, then
        // refreshes cooldowns, health and Eitr.
        Talents();
        // Facing +z makes Me.transform.forward equal Vector3.forward, so the tests' +z offsets lie
        // ahead of the player.
        Face(Vector3.forward);
    }

    public void Dispose()
    {
        // Unity's bool conversion on a destroyed object is false, so characters a test already
        // destroyed (the Hammer test's troll) are skipped.
        foreach (Character c in _spawned) if (c) Object.Destroy(c.gameObject);
        // PalActives.Reset is private and static, so it is fetched through Harmony's AccessTools
        // and invoked with a null target and no arguments.
        HarmonyLib.AccessTools.Method(typeof(PalActives), "Reset").Invoke(null, null);   // no zone or falling sword carries into the next test
        // Saving the empty talent set drops any talents the test took.
        Talents();
        PaladinEffectsOff();
        // Each given item is unequipped before it leaves the inventory.
        foreach (ItemDrop.ItemData item in _given) { Me.UnequipItem(item); Me.GetInventory().RemoveItem(item); }
        (Me.transform.position, Me.m_lookDir) = _stood;
        // Cleared before the copy back, so keys the test added (slots, talents, class data) don't
        // survive alongside the restored ones.
        Me.m_customData.Clear();
        foreach (var kv in _character) Me.m_customData[kv.Key] = kv.Value;
        Progress.Touch();
        Game.Wait(0.1f);
        // Config values are written back only after the wait that follows the character restore.
        foreach (var kv in _settings) kv.Key.BoxedValue = kv.Value;
    }

    static void PaladinEffectsOff()
    {
        // ToList takes a snapshot, because removing effects while enumerating the live list would
        // change it mid-loop. The name prefix picks out only the mod's Paladin effects.
        foreach (StatusEffect se in Me.GetSEMan().GetStatusEffects().ToList()) if (se.name.StartsWith("ZallaRex_PAL_")) Me.GetSEMan().RemoveStatusEffect(se, true);
    }

    // The talents as the tree's Submit saves them (full ranks), then everything ready and full.
    static void Talents(params string[] ids)
    {
        // Each id maps to its talent's max rank; a duplicate id would make ToDictionary throw.
        Progress.SaveTalents(Progress.Current, ids.ToDictionary(i => i, i => Progress.Current.GetTalent(i).MaxRank));
        Game.Run("zallarex_resetcooldowns", 1f);
        // 1e4 is far above any health or Eitr the tests reach, so the player starts every test
        // full.
        Me.Heal(1e4f, false);
        Me.AddEitr(1e4f);
    }

    // The player looks that way (the camera, and so the crosshair, follows the look).
    static void Face(Vector3 dir)
    {
        // The look keeps its vertical part (the Holy Lance test aims downward with it). Only the
        // body's rotation is flattened.
        Me.SetLookDir(dir);
        // dir is a struct copy, so zeroing y here leaves the look already set untouched.
        dir.y = 0f;
        Me.transform.rotation = Quaternion.LookRotation(dir);
        Game.Wait(0.05f);
    }

    // A monster of its own that stands still (its AI off) with plenty of health, this far ahead of the player (or at an offset).
    Character Mob(string prefab, float ahead = 4f, Vector3? offset = null, float health = 1e5f)
    {
        using var elites = Mon.Set(("7 - Elites", "Elite chance (percent)", "0"));   // no Elite affixes in the numbers
        // When an offset is given it replaces the "ahead" placement entirely. Example:
        // Mob("Troll", 0f, (3,0,10)) lands 3 m right and 10 m along +z, whatever ahead says.
        var c = World.Spawn(prefab, Me.transform.position + (offset ?? Me.transform.forward * ahead)).GetComponent<Character>();
        c.GetComponent<BaseAI>().enabled = false;
        // Existing comment continues here: the huge mass keeps blows and knockback from moving it.
        c.GetComponent<Rigidbody>().mass = 1e6f;   // and isn't pushed away
        Game.Wait(0.1f);
        // Health is set after the wait. Level 1 with base health 1e5 gives a max that no test's
        // damage reaches, so Lost can measure every point dealt. The Final Verdict test is the
        // exception: it passes a small health on purpose.
        c.m_health = health;
        c.SetLevel(1);
        c.SetHealth(c.GetMaxHealth());
        _spawned.Add(c);
        return c;
    }

    // Another player's character (not in my party) at that offset.
    Player Ally(Vector3 offset)
    {
        // A bare "Player" prefab: a second character in this world that isn't in the local
        // player's party.
        var p = World.Spawn("Player", Me.transform.position + offset).GetComponent<Player>();
        p.SetMaxHealth(500f);
        _spawned.Add(p);
        return p;
    }

    // The ability put on slot 1 (as the book's drag does) and its key pressed, ready and with Eitr for it.
    static string Cast(PalSkill s)
    {
        // Slot index 0 is the slot the Alt+1 key fires.
        Progress.SetSlot(Progress.Current, 0, s.Id);
        Game.Run("zallarex_resetcooldowns", 1f);   // and the global cooldown of the last cast
        Me.AddEitr(1e4f);
        // Returns the text Game.Press saw, which tests search for floating heal numbers and
        // messages.
        return Game.Press(KeyCode.LeftAlt, KeyCode.Alpha1);
    }

    /// <summary>
    /// Damage taken since Mob filled the character, summed over every hit in the test.
    /// </summary>
    static float Lost(Character c) => c.GetMaxHealth() - c.GetHealth();

    // An item given (zallarex_give) and equipped; taken back after the test.
    void Equip(string item)
    {
        Game.Run("zallarex_give " + item);
        // Last match, so the item just given is tracked even when an older one of the same prefab
        // is in the inventory. The ?. skips items with no drop prefab.
        _given.Add(Me.GetInventory().GetAllItems().Last(i => i.m_dropPrefab?.name == item));
        Me.EquipItem(_given.Last());
    }

    static void NoShield() { if (Me.m_leftItem != null) Me.UnequipItem(Me.m_leftItem); }

    // The block key held, or let go.
    static void Controls(bool block = false) { if (block) Loop.Hold(KeyCode.Mouse1); else Loop.Release(KeyCode.Mouse1); }

    // A hit of this much blunt damage (or armor-free "pure" damage) from one character on another; when it lands on
    // me, blocked with the block key held this long before (block >= 0).
    static void Hit(Character on, Character from, float damage, float block = -1f, bool pure = false, Skills.SkillType skill = Skills.SkillType.None)
    {
        // The default of -1 means no block at all. Tests use a short hold (0.05 s) and a long hold
        // (0.5 s) to tell a parry from a plain block.
        if (block >= 0f) { Controls(block: true); Game.Wait(block); }
        // The direction runs from attacker to target, which the blocking code uses.
        var hit = new HitData { m_point = on.GetCenterPoint(), m_dir = (on.transform.position - from.transform.position).normalized, m_blockable = true, m_dodgeable = true };
        // pure wins over skill. With a skill the damage is slash, as from a weapon; otherwise it
        // is blunt.
        if (pure) hit.m_damage.m_damage = damage; else if (skill != Skills.SkillType.None) hit.m_damage.m_slash = damage; else hit.m_damage.m_blunt = damage;
        hit.m_skill = skill;
        hit.SetAttacker(from);
        on.Damage(hit);
        Game.Wait(0.1f);
        // The block key is released after every hit, so a held block never carries into the next
        // one.
        Controls();
        Game.Wait(0.05f);
    }

    // The tooltip of what the pointer rests on, then the pointer moves on to an empty slot.
    static string Tip(string label)
    {
        // Fails with the label as its message when nothing called that can be hovered.
        Assert.True(Host.Screen.Hover(label), label);
        string seen = Host.Screen.Dump();
        // Moving the pointer off clears the tooltip, so the next Tip can't read a stale one.
        Host.Screen.Hover("Slot2");
        return seen;
    }

    /// <summary>
    /// Only meaningful while Divine Shield is on; it reads the shield's absorb pool from the effect
    /// found by its stable name hash.
    /// </summary>
    static float Absorbs() => ((SE_Shield)Me.GetSEMan().GetStatusEffect("ZallaRex_PAL_DivineShield".GetStableHashCode())).m_totalAbsorbDamage;

    /// <summary>
    /// Takes the number between the first "[Text] Heal +" and the next newline. Example: "…[Text]
    /// Heal +42.5\n…" gives 42.5.
    /// </summary>
    static float HealShown(string seen) => float.Parse(seen.Split("[Text] Heal +")[1].Split('\n')[0]);

    /// <summary>
    /// The first effect of type T on that character, or null when it has none.
    /// </summary>
    static StatusEffect Se<T>(Character c) where T : StatusEffect => c.GetSEMan().GetStatusEffects().FirstOrDefault(e => e is T);

    [Fact]
    public void HolyLightHealsTheAllyUnderTheCrosshairElseYourself()
    {
        // No ally is under the crosshair yet, so Holy Light must heal the caster.
        Me.SetHealth(10f);
        string seen = Cast(PalSkills.LayOnHands);
        Assert.Contains("[Text] Heal +", seen);
        Assert.True(Me.GetHealth() >= 10f + PalSkills.LayOnHands.Mine("heal"));

        Player ally = Ally(Vector3.forward * 5f);
        ally.SetHealth(5f);
        Me.SetHealth(10f);
        Cast(PalSkills.LayOnHands);
        Assert.True(ally.GetHealth() > 5f + PalSkills.LayOnHands.Mine("heal"));
        // Precision 1 compares to one decimal place: the caster isn't healed while an ally is
        // targeted.
        Assert.Equal(10f, Me.GetHealth(), 1);
    }

    [Fact]
    public void BeaconOfLightGetsItsShareOfYourOtherHealsWhileInRange()
    {
        Talents("P_Beacon");
        Player ally = Ally(Vector3.forward * 5f);
        Cast(PalSkills.Beacon);                                   // on the ally under the crosshair
        Assert.NotNull(Se<SE_PAL_Beacon>(ally)?.m_icon);
        Face(Vector3.right);                                      // no ally targeted: Holy Light heals me
        ally.SetHealth(1f);
        Me.SetHealth(10f);
        float heal = HealShown(Cast(PalSkills.LayOnHands));
        // Example: a shown heal of 100 must leave the ally at 1 + 15 = 16, within 0.2.
        Assert.Equal(1f + heal * 0.15f, ally.GetHealth(), 0.2f);
        ally.SetHealth(1f);
        Me.SetHealth(Me.GetMaxHealth() - 1f);                     // nearly full: the overhealing counts too
        heal = HealShown(Cast(PalSkills.LayOnHands));
        Assert.Equal(1f + heal * 0.15f, ally.GetHealth(), 0.2f);
        // 45 m ahead is where the test expects the beacon's range to be exceeded.
        ally.transform.position = Me.transform.position + Vector3.forward * 45f;
        ally.SetHealth(1f);
        Cast(PalSkills.LayOnHands);                               // out of range: nothing
        Assert.Equal(1f, ally.GetHealth());
    }

    [Fact]
    public void HolyStrikeEmpowersTheNextMeleeHitAndHealsYou()
    {
        Character troll = Mob("Troll", 1.5f);
        Hit(troll, Me, 100f, skill: Skills.SkillType.Swords);     // a sword's hit
        float plain = Lost(troll);
        Cast(PalSkills.HolyStrike);
        Assert.NotNull(Se<SE_PAL_HolyStrike>(Me)?.m_icon);
        Me.SetHealth(20f);
        Hit(troll, Me, 100f, skill: Skills.SkillType.Swords);
        // Lost(troll) now holds the first plain hit plus the empowered one, so subtracting 2 ×
        // plain leaves the bonus. Example: plain 50, total 200, bonus 100, which passes 100 >=
        // 100.
        float bonus = Lost(troll) - 2f * plain;
        Assert.True(bonus >= 2f * plain);                         // 200% of the weapon's hit, as holy damage
        // At least 10% of the bonus (0.2 × 0.5) must come back as healing.
        Assert.True(Me.GetHealth() - 20f >= 0.2f * bonus * 0.5f);  // part of it heals me
        // The empowerment is used up by the single hit.
        Assert.Null(Se<SE_PAL_HolyStrike>(Me));
    }

    [Fact]
    public void HolyShieldNeedsAShieldAndStrikesBackAtWhatYouBlock()
    {
        NoShield();
        Assert.Contains("You need a shield equipped", Cast(PalSkills.HolyShield));
        Assert.Null(Se<SE_PAL_HolyShield>(Me));
        Equip("ShieldWood");
        Cast(PalSkills.HolyShield);
        var shield = (SE_PAL_HolyShield)Se<SE_PAL_HolyShield>(Me);
        // A fresh Holy Shield holds four charges; each blocked hit spends one.
        Assert.Equal(4, shield.Charges);
        Character troll = Mob("Troll", 2f);
        Hit(Me, troll, 10f, block: 0.5f);
        float strike = Lost(troll);
        Assert.True(strike >= PalSkills.HolyShield.Mine("damage"));
        Assert.Equal(3, shield.Charges);
        Hit(Me, troll, 10f, block: 0.05f);                        // a parry strikes twice as hard, and staggers:
        // Lost is cumulative: s from the block, plus 2s from the parry doubled by the stagger to
        // 4s, gives 5s.
        Assert.Equal(5f * strike, Lost(troll), 1f);               // the staggered troll takes double
    }

    [Fact]
    public void ConsecrationBurnsEnemiesOnItAndHealsYou()
    {
        Character near = Mob("Troll", 4f), far = Mob("Troll", 15f);
        Me.SetHealth(10f);
        Cast(PalSkills.Consecration);
        // 2.2 s covers the two ticks of damage and healing asserted below.
        Game.Wait(2.2f);
        Assert.True(Lost(near) >= 2f * PalSkills.Consecration.Mine("dps"));
        // 15 m ahead is outside the consecrated ground, so that troll takes nothing.
        Assert.Equal(0f, Lost(far));
        Assert.True(Me.GetHealth() >= 10f + 2f * PalSkills.Consecration.Mine("heal"));
    }

    [Fact]
    public void DivineShieldAbsorbsDamage()
    {
        Character troll = Mob("Troll", 2f);
        Cast(PalSkills.DivineShield);
        Assert.True(Absorbs() >= PalSkills.DivineShield.Mine("absorb"));
        float hp = Me.GetHealth();
        Hit(Me, troll, 30f);
        Assert.Equal(hp, Me.GetHealth());
        // The wait equals the book's duration, so the shield is gone right at its end.
        Game.Wait(PalSkills.DivineShield.Mine("duration"));   // and ends after the book's duration
        Assert.False(Me.GetSEMan().HaveStatusEffect("ZallaRex_PAL_DivineShield".GetStableHashCode()));
    }

    [Fact]
    public void AurasToggleOneAtATime()
    {
        float armor = Me.GetBodyArmor();
        Assert.Contains("Devotion Aura: on", Cast(PalSkills.Devotion));
        // Devotion adds its flat armor, within 0.1.
        Assert.Equal(armor + PalSkills.Devotion.Mine("armor"), Me.GetBodyArmor(), 0.1f);
        Assert.Contains("Retribution Aura: on", Cast(PalSkills.Retribution));
        Assert.NotNull(Se<SE_PAL_Retribution>(Me));
        // Devotion is checked only after 3.2 s, so its removal need not be immediate.
        Game.Wait(3.2f);
        Assert.Null(Se<SE_PAL_Devotion>(Me));                     // the other aura is gone
        Character troll = Mob("Troll", 2f);
        Hit(Me, troll, 40f);                                      // attackers take 25% back
        // 25% of the 40 taken is 10.
        Assert.Equal(10f, Lost(troll), 0.01f);
        Hit(troll, Me, 100f, pure: true);                         // my hits carry 10% more as holy damage
        // Lost is cumulative: the earlier 10 reflected plus 100 pure raised by 10% (110) makes
        // 120.
        Assert.Equal(120f, Lost(troll), 0.01f);
        Assert.Contains("Retribution Aura: off", Cast(PalSkills.Retribution));
        Me.SetHealth(10f);
        Cast(PalSkills.Restoration);
        Game.Wait(2f);
        // The heal is a percentage of max health, so the book value is divided by 100.
        Assert.True(Me.GetHealth() > 10f + Me.GetMaxHealth() * PalSkills.Restoration.Mine("heal") / 100f);
    }

    [Fact]
    public void HammerOfJusticeStunsButOnlyStaggersBosses()
    {
        Character troll = Mob("Troll");
        Cast(PalSkills.Hammer);
        Game.Wait(1f);
        Assert.True(Lost(troll) >= PalSkills.Hammer.Mine("damage"));
        Assert.NotNull(Se<SE_PAL_Stun>(troll)?.m_icon);
        // Destroyed early; Dispose's bool check skips it.
        Object.Destroy(troll.gameObject);
        Character boss = Mob("Eikthyr");
        Cast(PalSkills.Hammer);
        Game.Wait(0.6f);
        Assert.True(boss.IsStaggering());
        // A boss is staggered, but gets no stun effect.
        Assert.Null(Se<SE_PAL_Stun>(boss));
    }

    [Fact]
    public void HolyLanceAimsFliesAndLandsOnTheMarkedSpot()
    {
        Character troll = Mob("Troll", 0f, new Vector3(3f, 0f, 10f));
        Vector3 from = Me.transform.position;
        Face(new Vector3(0f, -1f, 5f));                           // the crosshair on the ground 10 m ahead
        Progress.SetSlot(Progress.Current, 0, PalSkills.HolyLance.Id);
        Game.Run("zallarex_resetcooldowns", 1f);
        Me.AddEitr(1e4f);
        // Held, then released, rather than pressed: the lance is aimed while the key is down and
        // goes on release.
        Loop.Hold(KeyCode.LeftAlt, KeyCode.Alpha1);
        Game.Wait(0.3f);
        Loop.Release(KeyCode.LeftAlt, KeyCode.Alpha1);
        Game.Wait(0.3f);
        Assert.True(PalLance.Flying);
        Game.Wait(4f);
        Assert.False(PalLance.Flying);
        // The player must land within 2.5 m of the spot 10 m ahead of where they stood.
        Assert.InRange(Vector3.Distance(from + Vector3.forward * 10f, Me.transform.position), 0f, 2.5f);
        Assert.True(Lost(troll) >= PalSkills.HolyLance.Mine("damage"));
    }

    [Fact]
    public void JudgmentMarksTheTargetToTakeMoreDamageAndHealHitters()
    {
        // The second troll, 6 m to the right, serves as an attacker other than the caster.
        Character troll = Mob("Troll"), other = Mob("Troll", 0f, Vector3.right * 6f);
        Cast(PalSkills.Judgment);
        Game.Wait(1f);
        var mark = (SE_PAL_Judgment)Se<SE_PAL_Judgment>(troll);
        Assert.Equal(PalSkills.Judgment.Mine("taken"), mark.TakenPercent, 0.1f);
        Assert.True(Lost(troll) >= PalSkills.Judgment.Mine("damage"));
        float before = Lost(troll);
        Me.SetHealth(10f);
        Hit(troll, Me, 100f, pure: true);                         // my hits: the full bonus, and they heal
        // Example: a 20% mark turns 100 pure into 120 from the caster.
        Assert.Equal(100f * (1f + mark.TakenPercent / 100f), Lost(troll) - before, 0.01f);
        Assert.True(Me.GetHealth() >= 10f + PalSkills.Judgment.Mine("heal"));
        before = Lost(troll);
        Hit(troll, other, 100f, pure: true);                      // anyone else's: half of it
        // Another attacker gets half the bonus: a 20% mark turns 100 into 110.
        Assert.Equal(100f * (1f + mark.TakenPercent / 200f), Lost(troll) - before, 0.01f);
    }

    [Fact]
    public void LightsHammerBlastsEverythingAroundTheImpact()
    {
        // a is near the impact and b beside it; away is 12 m behind the player, out of the blast.
        Character a = Mob("Troll", 2.5f), b = Mob("Troll", 0f, new Vector3(2f, 0f, 4f)), away = Mob("Troll", 0f, new Vector3(0f, 0f, -12f));
        Cast(PalSkills.LightsHammer);
        Game.Wait(2f);
        Assert.True(Lost(a) >= PalSkills.LightsHammer.Mine("flat"));
        Assert.True(Lost(b) >= PalSkills.LightsHammer.Mine("flat"));
        Assert.Equal(0f, Lost(away));
    }

    [Fact]
    public void AvengersShieldNeedsAShieldAndBouncesBetweenEnemies()
    {
        NoShield();
        Assert.Contains("You need a shield equipped", Cast(PalSkills.Avenger));
        Equip("ShieldWood");
        // Six trolls in a line at 4, 7, 10, 13, 16 and 19 m; the shield must reach exactly five of
        // them.
        var mobs = Enumerable.Range(0, 6).Select(i => Mob("Troll", 4f + 3f * i)).ToList();
        Cast(PalSkills.Avenger);
        Game.Wait(2f);
        Assert.Equal(5, mobs.Count(m => Lost(m) >= PalSkills.Avenger.Mine("damage")));   // "Avengers Shield Enemies"
        Assert.Contains("Enemies Hit: 5", Tip("Slot1"));           // and its tooltip says so
    }

    [Fact]
    public void AvengingWrathRaisesDamageAndHealingAndStopsStaggers()
    {
        Character troll = Mob("Troll", 2f);
        // Read before the cast, so the 1.25 factor below is measured against the unbuffed
        // multiplier.
        float heal = PalCombat.HealMultiplier();
        Cast(PalSkills.Wrath);
        var wrath = (SE_PAL_Wrath)Se<SE_PAL_Wrath>(Me);
        Assert.Equal(25f, wrath.Power);
        Assert.Equal(heal * 1.25f, PalCombat.HealMultiplier(), 0.001f);
        float stagger = 100f;
        // The same variable is passed in and as the ref result; Wrath must zero what a blow would
        // add.
        Me.GetSEMan().ModifyStagger(stagger, ref stagger);        // what a blow adds to my stagger: nothing
        Assert.Equal(0f, stagger);
        Hit(troll, Me, 100f, pure: true);
        // 100 pure damage with 25% power is 125.
        Assert.Equal(125f, Lost(troll), 0.01f);
    }

    [Fact]
    public void DivineInterventionAndProtectionKeepYouAlive()
    {
        Talents("P_DivineProtection");
        Character troll = Mob("Troll", 2f);
        float hp = Me.GetHealth();
        Hit(Me, troll, 50f, pure: true);
        // Measured before Protection, as the baseline for the 20% cut.
        float plain = hp - Me.GetHealth();
        Cast(PalSkills.Protection);
        hp = Me.GetHealth();
        Hit(Me, troll, 50f, pure: true);
        // Example: 50 taken unprotected becomes 40.
        Assert.Equal(plain * 0.8f, hp - Me.GetHealth(), 0.01f);   // 20% less damage taken
        Cast(PalSkills.Intervention);
        // The captured screen text holds the rescue message shown during the lethal hit.
        string seen = Game.Capture(() => Hit(Me, troll, 1e5f, pure: true));
        Assert.Contains("Divine Intervention saved you!", seen);
        Assert.False(Me.IsDead());
        // The rescue leaves the player at half max health, within 1.
        Assert.Equal(Me.GetMaxHealth() * 0.5f, Me.GetHealth(), 1f);
    }

    [Fact]
    public void JudgmentBladeBuildsConvictionThatItsBarShowsAndACharacterChangeClears()
    {
        Talents("PC_Conviction", "PC_JudgmentBlade");
        Equip("SwordIron");
        Character troll = Mob("Troll", 5f);
        Cast(PalSkills.JudgmentBlade);
        Game.Wait(1f);
        // 40 flat plus 4.25 × the equipped sword's total damage.
        Assert.True(Lost(troll) >= 40f + 4.25f * Me.GetCurrentWeapon().GetDamage().GetTotalDamage());
        Assert.Contains("Conviction  1 / 5", Tip("Frame"));
        Player first = Me, second = Ally(Vector3.right * 3f);     // another Paladin character, with Conviction, logs in
        // The copied data has its Paladin talents overridden with Conviction at rank 1 only.
        second.m_customData = new Dictionary<string, string>(first.m_customData) { ["ZallaRex_Talents_paladin"] = "PC_Conviction:1" };
        Player.m_localPlayer = second;
        string tip;
        // finally puts the first character back as local player even when Tip fails, so Dispose
        // restores the right one.
        try { Game.Wait(0.2f); tip = Tip("Frame"); }
        finally { Player.m_localPlayer = first; Game.Wait(0.2f); }
        // The frame built for the second character shows no Conviction, so the first one's stacks
        // didn't carry over.
        Assert.Contains("Conviction  0 / 5", tip);
    }

    [Fact]
    public void FinalVerdictFallsOnItsTargetAndExecutesAsSoonAsItCanKill()
    {
        Talents("PC_FallingSword");
        Equip("SwordIron");
        // weapon is 2.5 × the sword's total damage, which the late landing must deal at least.
        float weapon = 2.5f * Me.GetCurrentWeapon().GetDamage().GetTotalDamage();
        // Example: weapon 100 gives 300 health. The quarter of 1000 (250) added to the pending 100
        // is 350, enough to kill.
        Character target = Mob("Troll", health: weapon + 200f), other = Mob("Troll", 0f, Vector3.right * 6f);
        Cast(PalSkills.FallingSword);
        Game.Wait(1f);
        Assert.Equal(0f, Lost(target));                           // still falling
        Hit(other, Me, 1000f, pure: true);                        // a quarter of my damage adds on: now it kills
        Assert.True(target.IsDead());
        Character next = Mob("Troll");
        Cast(PalSkills.FallingSword);
        // Nothing at 7.5 s, damage by 8.5 s: the sword lands between the two.
        Game.Wait(7.5f);
        Assert.Equal(0f, Lost(next));
        Game.Wait(1f);                                            // it lands after 8 s
        Assert.True(Lost(next) >= weapon);
    }

    [Fact]
    public void AshenWakeBurnsTheConeStunningUndeadAndStaggeringTheRest()
    {
        Talents("PC_AshenWake");
        Equip("SwordIron");
        // Adding Bonemass to the undead list makes the boss undead too, so the test shows bosses
        // are only staggered even when undead.
        Set(PalConfig.UndeadNames, PalConfig.UndeadNames.Value + ",Bonemass");
        // Three targets sit ahead in the cone, to the left and right; the fourth stands 5 m behind
        // and must be untouched.
        Character troll = Mob("Troll", 6f), skeleton = Mob("Skeleton", 0f, new Vector3(-4f, 0f, 8f)),
            boss = Mob("Bonemass", 0f, new Vector3(5f, 0f, 12f)), behind = Mob("Troll", 0f, Vector3.back * 5f);
        Cast(PalSkills.HolyWake);
        Game.Wait(0.5f);
        Assert.True(Lost(troll) >= PalSkills.HolyWake.Mine("damage"));
        Assert.True(troll.IsStaggering());
        Assert.NotNull(Se<SE_PAL_Stun>(skeleton));
        Assert.True(boss.IsStaggering());                         // "Bosses Are Only Staggered": not stunned
        Assert.Null(Se<SE_PAL_Stun>(boss));
        Assert.Equal(0f, Lost(behind));
    }

    [Fact]
    public void BlessingsBlessYouAndEachReplacesYourLast()
    {
        Me.SetHealth(10f);
        Cast(PalSkills.Recovery);
        var recovery = (SE_PAL_Recovery)Se<SE_PAL_Recovery>(Me);
        // The Eitr the blessing restores matches the book value.
        Assert.Equal(PalSkills.Recovery.Mine("eitr"), recovery.EitrPerSecond, 0.01f);
        Game.Wait(2f);
        Assert.True(Me.GetHealth() >= 10f + Me.GetMaxHealth() * recovery.HealPercent / 100f);
        float max = Me.GetMaxHealth();
        Cast(PalSkills.Vitality);
        Game.Wait(1f);
        // Casting Vitality removed Recovery: one blessing at a time.
        Assert.Null(Se<SE_PAL_Recovery>(Me));
        Assert.Equal(max * 1.1f, Me.GetMaxHealth(), 0.5f);        // max Health +10%
        Cast(PalSkills.Conquest);
        Assert.Null(Se<SE_PAL_Vitality>(Me));
        Character troll = Mob("Troll", 2f);
        Hit(troll, Me, 100f, pure: true);                         // melee attacks +10%
        // 100 pure with Conquest's 10% is 110.
        Assert.Equal(110f, Lost(troll), 0.01f);
    }

    // Another paladin's blessing arrives by its RPC with the packed numbers of the cast; what isn't a blessing is dropped.
    [Theory]
    [InlineData(0, 1.25f, 0.5f, 0f, 60f, "Heal 1.25% of max Health per second | Restore 0.5 Eitr per second")]
    [InlineData(0, 2000f, 200f, 0f, 60f, "Heal 999.99% of max Health per second | Restore 99.99 Eitr per second")]
    [InlineData(1, 10f, 0f, 0f, 60f, "Max Health, Eitr and Stamina +10% | Spell power +10% | Attack power +10%")]
    [InlineData(2, 10f, 150f, 5f, 60f, "Melee attack damage +10% | Attack speed +99% | Crit chance +5%")]
    [InlineData(3, 25f, 0f, 0f, 60f, null)]
    [InlineData(1, 10f, 0f, 0f, -1f, null)]
    public void BlessingsFromAnotherPaladinArriveByRpc(int kind, float a, float b, float c, float seconds, string shown)
    {
        // Indexed by kind; index 3 is Wrath, which isn't a blessing, so its row expects nothing
        // applied.
        int[] hashes = { SE_PAL_Recovery.Hash, SE_PAL_Vitality.Hash, SE_PAL_Conquest.Hash, SE_PAL_Wrath.Hash };
        // Recovery, Conquest and Wrath pack several numbers into one int. Vitality sends its
        // percent cast straight to int.
        int level = kind == 0 ? SE_PAL_Recovery.Pack(a, b) : kind == 2 ? SE_PAL_Conquest.Pack(a, b, c) : kind == 3 ? SE_PAL_Wrath.Pack(a, b) : (int)a;
        var pkg = new ZPackage();
        // The payload order is a long, the sender's name, the effect hash, the packed level and
        // the duration in seconds.
        pkg.Write(4242L); pkg.Write("Uther"); pkg.Write(hashes[kind]); pkg.Write(level); pkg.Write(seconds);
        // Routed to this game's own id, so the RPC's handler runs here.
        ZRoutedRpc.instance.InvokeRoutedRPC(ZNet.GetUID(), "ZallaRex_PalBlessing", pkg);
        Game.Wait(0.1f);
        StatusEffect se = Me.GetSEMan().GetStatusEffect(hashes[kind]);
        if (shown == null) { Assert.Null(se); return; }
        // Tooltip lines are joined with " | ". The second data row shows out-of-range inputs
        // capped at 999.99 and 99.99, and a negative duration row expects no effect at all.
        Assert.Equal(shown + " | Blessed by Uther", se.GetTooltipString().Replace("\n", " | "));
    }

    [Fact]
    public void DivineGloryHealsYouButNoOneOutsideYourParty()
    {
        // The stranger isn't in the party, so Divine Glory must leave them at 5.
        Player stranger = Ally(Vector3.forward * 3f);
        stranger.SetHealth(5f);
        Me.SetHealth(10f);
        Assert.Contains("[Text] Heal +", Cast(PalSkills.Glory));
        Assert.Equal(Me.GetMaxHealth(), Me.GetHealth());
        Assert.Equal(5f, stranger.GetHealth());
    }

    [Fact]
    public void HolyFortitudeAndDevoutMindRaiseMaxHealthAndEitr()
    {
        // Baselines taken before the two talents are saved.
        float health = Me.GetMaxHealth(), eitr = Me.GetMaxEitr();
        Talents("Paladin_HolyFortitude", "Paladin_DevoutMind");
        Assert.True(Me.GetMaxHealth() > health);
        Assert.True(Me.GetMaxEitr() > eitr);
    }

    [Fact]
    public void ShieldOfFaithWidensTheParryWindowAndDivineVengeanceStrikesBack()
    {
        Equip("ShieldWood");
        Character troll = Mob("Troll", 2f);
        // 0.3 s is past the parry window, and with no talents yet the plain block returns nothing.
        Hit(Me, troll, 8f, block: 0.3f);                          // past the game's 0.25 s parry window
        Assert.False(troll.IsStaggering());
        Assert.Equal(0f, Lost(troll));
        Talents("Paladin_ShieldOfFaith", "Paladin_DivineVengeance");
        Hit(Me, troll, 8f, block: 0.5f);                          // a block: the blocked 8 back as holy damage
        // Up to 10% over the 8 blocked, for the Holy skill's gain.
        Assert.InRange(Lost(troll), 8f, 8f * 1.1f);               // (holy spells gain a little with the Holy skill)
        Hit(Me, troll, 8f, block: 0.3f);                          // within Shield of Faith's window: a parry, which staggers
        Assert.True(troll.IsStaggering());
    }

    [Fact]
    public void HolyDamageHitsUndeadHarderAndFeedsUndeadBaneSearingLightAndHolyPower()
    {
        Character troll = Mob("Troll", 3f), skeleton = Mob("Skeleton", 0f, new Vector3(2f, 0f, 3f));
        Cast(PalSkills.Consecration);
        Game.Wait(1f);
        float troll1 = Lost(troll);
        Assert.True(troll1 >= PalSkills.Consecration.Mine("dps"));
        // Undead take 1.5 × the holy damage.
        Assert.Equal(1.5f * troll1, Lost(skeleton), 0.01f);       // undead are weak to holy
        Talents("Paladin_UndeadBane", "Paladin_SearingLight", "Paladin_HolyPower");
        float t0 = Lost(troll), s0 = Lost(skeleton);
        // Eitr is emptied, so whatever is there afterwards came from Holy Power.
        Me.UseEitr(Me.GetEitr());
        Game.Wait(3f);
        float dt = Lost(troll) - t0;
        // 1.5 for undead times 1.3 for Undead Bane, within 0.5.
        Assert.Equal(1.5f * 1.3f * dt, Lost(skeleton) - s0, 0.5f); // and more so with Undead Bane
        Assert.True(dt > 3f * troll1 * 1.2f);                     // Holy Fire burns on top
        // At least 12% of the holy damage dealt returns as Eitr.
        Assert.True(Me.GetEitr() >= 0.12f * dt);                  // Holy Power: Eitr from the holy damage
    }

    [Fact]
    public void HealingLightAndAuraMasteryStrengthenDivineShieldAndTheAuras()
    {
        Cast(PalSkills.DivineShield);
        // Baseline absorb and armor without the talents.
        float absorb = Absorbs(), armor = Me.GetBodyArmor();
        Cast(PalSkills.Devotion);
        float devotion = Me.GetBodyArmor() - armor;
        // The second cast toggles Devotion off, and the effects are stripped before the talents
        // change.
        Cast(PalSkills.Devotion);
        PaladinEffectsOff();
        Talents("Paladin_HealingLight", "Paladin_AuraMastery");
        Cast(PalSkills.DivineShield);
        Assert.Equal(absorb * 1.15f, Absorbs(), 0.5f);
        Cast(PalSkills.Devotion);
        Assert.Equal(devotion * 1.5f, Me.GetBodyArmor() - armor, 0.1f);
    }

    [Fact]
    public void BlessedWeaponsAddHolyDamageToMeleeHits()
    {
        Character troll = Mob("Troll", 2f);
        Hit(troll, Me, 100f, skill: Skills.SkillType.Swords);
        float plain = Lost(troll);
        Talents("Paladin_BlessedWeapons");
        Hit(troll, Me, 100f, skill: Skills.SkillType.Swords);
        // Lost minus plain is the second hit alone, which must be 24% above the plain hit.
        Assert.Equal(plain * 1.24f, Lost(troll) - plain, 0.5f);
    }

    // Bob, a second game (the example program joined to this world, driven through its standard input), in my party and
    // beside me, gets my blessing through its RPC: his game puts it on him and publishes it on his player.
    [Fact]
    public void BlessingsReachAPartyMemberInRangeThroughTheirRpc()
    {
        // Climbs parent directories from the test binaries until one holds example/Example.csproj.
        string root = AppContext.BaseDirectory, seen = "";
        while (!System.IO.File.Exists(System.IO.Path.Combine(root, "example", "Example.csproj"))) root = System.IO.Path.GetDirectoryName(root);
        // Builds the example program and waits for the build to finish before starting it.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("dotnet", "build example/Example.csproj -nologo -v q -nodeReuse:false -p:UseSharedCompilation=false")
            { WorkingDirectory = root, RedirectStandardOutput = true }).WaitForExit();
        int port = 0;
        // Port 0 lets the system pick a free port; World.Host returns the one chosen, which the
        // second game joins.
        Game.Capture(() => port = World.Host("127.0.0.1:0"));
        // The second game gets its own working directory beside the test config directory.
        string dir = GameFixture.ConfigDir + "-paladin-bob";
        System.IO.Directory.CreateDirectory(dir);
        var bob = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("dotnet", $"\"{root}/example/bin/Debug/net10.0/Example.dll\" --join 127.0.0.1:{port} --name Bob")
            { WorkingDirectory = dir, RedirectStandardInput = true, RedirectStandardOutput = true });
        var said = new System.Text.StringBuilder();
        // Output events arrive on another thread, so every read and write of the buffer takes its
        // lock.
        bob.OutputDataReceived += (_, e) => { lock (said) said.AppendLine(e.Data); };
        bob.BeginOutputReadLine();
        // This world runs on (Bob in real time) until `done`; Bob is told `line` each second meanwhile.
        void Until(Func<bool> done, string line = null)
        {
            // Real time passes between checks (30 ms sleep plus a 0.04 s game wait), and the loop
            // fails after 60 s with everything the second game printed.
            for (var clock = System.Diagnostics.Stopwatch.StartNew(); !done(); System.Threading.Thread.Sleep(30))
            {
                lock (said) Assert.False(clock.Elapsed.TotalSeconds > 60, "timed out; Bob saw:\n" + said);
                // Sends the line when the elapsed milliseconds fall in the first 40 of a second,
                // so at most once a second.
                if (line != null && clock.ElapsedMilliseconds % 1000 < 40) bob.StandardInput.WriteLine(line);
                // seen collects this game's output for the party-join check.
                seen += Game.Wait(0.04f);
            }
        }
        bool Said(string text) { lock (said) return said.ToString().Contains(text); }
        try
        {
            // Waits until the second player is listed with a character, so the invite has someone
            // to reach.
            Until(() => ZNet.instance.GetPlayerList().Exists(p => p.m_name == "Bob" && !p.m_characterID.IsNone()));
            Assert.Contains("Invited Bob to your party.", Game.Run("inv Bob"));
            // Keeps telling the second game to click Join until it reports joining.
            Until(() => Said("You joined the party."), "click Join");
            Until(() => seen.Contains("Bob joined the party."));
            Player other = Player.GetAllPlayers().Find(p => p.GetPlayerName() == "Bob");
            // 3 m beside the party member, within the blessing's reach.
            Me.transform.position = other.transform.position + Vector3.right * 3f;
            Cast(PalSkills.Vitality);
            // Passes once the other player's published effect list holds the Vitality hash
            // followed by a comma.
            Until(() => other.GetZDO().GetString("zallarex_se").Contains(SE_PAL_Vitality.Hash + ","));
        }
        finally
        {
            // Leaves the party, quits the second game (killing its process tree after 5 s), then
            // closes the server, even when the test failed.
            Game.Run("leave");
            bob.StandardInput.WriteLine("quit");
            if (!bob.WaitForExit(5000)) bob.Kill(true);
            ZNet.instance.CloseServer();
            Game.Wait(0.1f);
        }
    }
}
