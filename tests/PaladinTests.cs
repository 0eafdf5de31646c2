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
    static Player Me => World.Player;
    readonly List<Character> _spawned = new List<Character>();
    readonly bool _cheat = Terminal.m_cheat;
    readonly Dictionary<ConfigEntryBase, object> _settings = new Dictionary<ConfigEntryBase, object>();

    // A setting of the mod's main config file, put back after the test.
    void Set(string section, string key, object value)
    {
        var e = BepInEx.Bootstrap.Chainloader.PluginInfos.Values.First(i => i.Metadata.Name == "Legacy of the Einherjar").Instance.Config[section, key];
        _settings.TryAdd(e, e.BoxedValue);
        e.BoxedValue = value;
    }

    // Paladin (chosen in the class menu) at level 60, with these talents submitted, rested and facing +z.
    public PaladinTests()
    {
        Set("8 - Crits", "Crits", false);   // no chance in the numbers: no crits, no elites
        Set("7 - Elites", "Elite chance (percent)", 0f);
        Set("8 - Crits", "Base spell crit chance (percent)", 0f);
        UnityEngine.Random.InitState(10);
        if (!Terminal.m_cheat) Game.Run("devcommands");
        if (Progress.Current?.Id != "paladin") { Game.Run("ZALLAREX_class_choice"); Game.Click("Paladin"); }
        Game.Run("zallarex_setlevel 60");
        Talents();
        Face(Vector3.forward);
    }

    public void Dispose()
    {
        foreach (Character c in _spawned) if (c) Object.Destroy(c.gameObject);
        PalActives.ClearAura();
        Talents();
        Me.GetSEMan().RemoveAllStatusEffects(true);
        Game.Wait(0.1f);
        if (Terminal.m_cheat != _cheat) Game.Run("devcommands");
        foreach (var kv in _settings) kv.Key.BoxedValue = kv.Value;
    }

    // The talents as the tree's Submit saves them (full ranks), then everything ready and full.
    static void Talents(params string[] ids)
    {
        Progress.SaveTalents(Progress.Current, ids.ToDictionary(i => i, i => Progress.Current.GetTalent(i).MaxRank));
        Game.Run("zallarex_resetcooldowns");
        Game.Wait(0.6f);
        Me.Heal(1e4f, false);
        Me.AddEitr(1e4f);
    }

    static void Face(Vector3 dir)
    {
        Me.SetLookDir(dir);
        dir.y = 0f;
        Me.transform.rotation = Quaternion.LookRotation(dir);
        Game.Wait(0.05f);
    }

    // A monster of its own that stands still (its AI off) with plenty of health, this far ahead of the player (or at an offset).
    Character Mob(string prefab, float ahead = 4f, Vector3? offset = null, float health = 1e5f)
    {
        var c = World.Spawn(prefab, Me.transform.position + (offset ?? Me.transform.forward * ahead)).GetComponent<Character>();
        c.GetComponent<BaseAI>().enabled = false;
        c.GetComponent<Rigidbody>().mass = 1e6f;   // and isn't pushed away
        c.SetMaxHealth(health);
        c.SetHealth(health);
        _spawned.Add(c);
        return c;
    }

    Player Ally(Vector3 offset)
    {
        var p = World.Spawn("Player", Me.transform.position + offset).GetComponent<Player>();
        p.SetMaxHealth(500f);
        _spawned.Add(p);
        return p;
    }

    static string Cast(PalSkill s)
    {
        Progress.SetSlot(Progress.Current, 0, s.Id);
        Game.Run("zallarex_resetcooldowns", 1f);   // and the global cooldown of the last cast
        Me.AddEitr(1e4f);
        string o = Game.Press(KeyCode.LeftAlt, KeyCode.Alpha1);
        return o != "" ? o : $"DBG dead={Me.IsDead()} hp={Me.GetHealth()} eitr={Me.GetEitr()} cur={Progress.Current?.Id} lvl={s.MyRank} cd={Progress.SkillInSlot(0)?.CooldownLeft} lance={PalLance.Flying} hammer={PalHammer.Busy} console={Console.IsVisible()} menu={Menu.IsVisible()} inv={InventoryGui.IsVisible()}";
    }

    static float Lost(Character c) => c.GetMaxHealth() - c.GetHealth();

    static void Equip(string item)
    {
        Func<ItemDrop.ItemData> find = () => Me.GetInventory().GetAllItems().FirstOrDefault(i => i.m_dropPrefab?.name == item);
        if (find() == null) Game.Run("zallarex_give " + item);
        Me.EquipItem(find());
    }

    static void NoShield() { if (Me.m_leftItem != null) Me.UnequipItem(Me.m_leftItem); }

    // What the game's player controller hands on from the keys: attack, or block held.
    static void Controls(bool attack = false, bool block = false) => Me.SetControls(Vector3.zero, attack, false, false, false, block, block, false, false, false, false);

    static void Swing() { Me.AddStamina(1e4f); Controls(attack: true); Game.Wait(1f); }

    // A hit of this much blunt damage (or armor-free "pure" damage) from one character on another; when it lands on
    // me, blocked with the block key held this long before (block >= 0).
    static void Hit(Character on, Character from, float damage, float block = -1f, bool pure = false)
    {
        if (block >= 0f) { Controls(block: true); Game.Wait(block); }
        var hit = new HitData { m_point = on.GetCenterPoint(), m_dir = (on.transform.position - from.transform.position).normalized, m_blockable = true, m_dodgeable = true };
        if (pure) hit.m_damage.m_damage = damage; else hit.m_damage.m_blunt = damage;
        hit.SetAttacker(from);
        on.Damage(hit);
        Game.Wait(0.1f);
        Controls();
        Game.Wait(0.05f);
    }

    static float HealShown(string seen) => float.Parse(seen.Split("[Text] Heal +")[1].Split('\n')[0]);

    static StatusEffect Se<T>(Character c) where T : StatusEffect => c.GetSEMan().GetStatusEffects().FirstOrDefault(e => e is T);

    [Fact]
    public void HolyLightHealsTheAllyUnderTheCrosshairElseYourself()
    {
        Me.SetHealth(10f);
        string seen = Cast(PalSkills.LayOnHands);
        Assert.Contains("[Text] Heal +", seen);
        Assert.True(Me.GetHealth() >= 10f + PalSkills.LayOnHands.Mine("heal"), seen);

        Player ally = Ally(Vector3.forward * 5f);
        ally.SetHealth(5f);
        Me.SetHealth(10f);
        Game.Run("zallarex_resetcooldowns");
        Cast(PalSkills.LayOnHands);
        Assert.True(ally.GetHealth() > 5f + PalSkills.LayOnHands.Mine("heal"));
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
        Assert.Equal(1f + heal * 0.15f, ally.GetHealth(), 0.2f);
        ally.SetHealth(1f);
        Cast(PalSkills.LayOnHands);                               // I'm full: overhealing counts
        Assert.InRange(ally.GetHealth() - 1f, heal * 0.15f * 0.9f, heal * 0.15f * 1.1f);
        ally.transform.position = Me.transform.position + Vector3.forward * 45f;
        ally.SetHealth(1f);
        Cast(PalSkills.LayOnHands);                               // out of range: nothing
        Assert.Equal(1f, ally.GetHealth());
    }

    [Fact]
    public void HolyStrikeEmpowersTheNextMeleeHitAndHealsYou()
    {
        Equip("SwordIron");
        Character troll = Mob("Troll", 1.5f);
        Swing();
        float plain = Lost(troll);
        Cast(PalSkills.HolyStrike);
        Assert.NotNull(Se<SE_PAL_HolyStrike>(Me)?.m_icon);
        Me.SetHealth(20f);
        Swing();
        float bonus = Lost(troll) - 2f * plain;
        Assert.True(bonus >= plain * 2f, $"{plain} {bonus} inattack={Me.InAttack()} stag={Me.IsStaggering()} stam={Me.GetStamina()} w={Me.GetCurrentWeapon()?.m_shared.m_name} start={Me.StartAttack(null,false)} troll={troll.transform.position} me={Me.transform.position} {Me.GetLookDir()}");       // 200% of the weapon's hit, as holy damage
        Assert.True(Me.GetHealth() > 20f);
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
        Assert.Equal(4, shield.Charges);
        Character troll = Mob("Troll", 2f);
        Hit(Me, troll, 10f, block: 0.5f);
        float strike = Lost(troll);
        Assert.True(strike >= PalSkills.HolyShield.Mine("damage"), strike.ToString());
        Assert.Equal(3, shield.Charges);
        Hit(Me, troll, 10f, block: 0.05f);                           // a parry strikes twice as hard, and staggers:
        Assert.Equal(5f * strike, Lost(troll), 1f);                // the staggered troll takes double
    }

    [Fact]
    public void ConsecrationBurnsEnemiesOnItAndHealsYou()
    {
        Character near = Mob("Troll", 4f), far = Mob("Troll", 15f);
        Me.SetHealth(10f);
        Cast(PalSkills.Consecration);
        Game.Wait(2.2f);
        Assert.True(Lost(near) >= 2f * PalSkills.Consecration.Mine("dps"));
        Assert.Equal(0f, Lost(far));
        Assert.True(Me.GetHealth() >= 10f + 2f * PalSkills.Consecration.Mine("heal"));
    }

    [Fact]
    public void DivineShieldAbsorbsDamage()
    {
        Character troll = Mob("Troll", 2f);
        Cast(PalSkills.DivineShield);
        Assert.NotNull(Me.GetSEMan().GetStatusEffect("ZallaRex_PAL_DivineShield".GetStableHashCode()));
        float hp = Me.GetHealth();
        Hit(Me, troll, 30f);
        Assert.Equal(hp, Me.GetHealth());
    }

    [Fact]
    public void AurasToggleOneAtATime()
    {
        float armor = Me.GetBodyArmor();
        Assert.Contains("Devotion Aura: on", Cast(PalSkills.Devotion));
        Assert.Equal(armor + PalSkills.Devotion.Mine("armor"), Me.GetBodyArmor(), 0.1f);
        Assert.Contains("Retribution Aura: on", Cast(PalSkills.Retribution));
        Assert.NotNull(Se<SE_PAL_Retribution>(Me));
        Game.Wait(3.2f);
        Assert.Null(Se<SE_PAL_Devotion>(Me));                     // the other aura is gone
        Character troll = Mob("Troll", 2f);
        Hit(Me, troll, 40f);                                         // attackers take 25% back
        Assert.True(Lost(troll) > 0f);
        Assert.Contains("Retribution Aura: off", Cast(PalSkills.Retribution));
        Me.SetHealth(10f);
        Cast(PalSkills.Restoration);
        Game.Wait(2f);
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
        Object.Destroy(troll.gameObject);
        Character boss = Mob("Eikthyr");
        Cast(PalSkills.Hammer);
        Game.Wait(0.6f);
        Assert.True(boss.IsStaggering());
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
        Loop.Hold(KeyCode.LeftAlt, KeyCode.Alpha1);
        Game.Wait(0.3f);
        Loop.Release(KeyCode.LeftAlt, KeyCode.Alpha1);
        Game.Wait(0.3f);
        Assert.True(PalLance.Flying);
        Game.Wait(4f);
        Assert.False(PalLance.Flying);
        Assert.InRange(Vector3.Distance(from + Vector3.forward * 10f, Me.transform.position), 0f, 2.5f);
        Assert.True(Lost(troll) >= PalSkills.HolyLance.Mine("damage"));
    }

    [Fact]
    public void JudgmentMarksTheTargetToTakeMoreDamageAndHealHitters()
    {
        Character troll = Mob("Troll"), other = Mob("Troll", 0f, Vector3.right * 6f);
        Cast(PalSkills.Judgment);
        Game.Wait(1f);
        var mark = (SE_PAL_Judgment)Se<SE_PAL_Judgment>(troll);
        Assert.Equal(PalSkills.Judgment.Mine("taken"), mark.TakenPercent, 0.1f);
        Assert.True(Lost(troll) >= PalSkills.Judgment.Mine("damage"));
        float before = Lost(troll);
        Me.SetHealth(10f);
        Hit(troll, Me, 100f, pure: true);                         // my hits: the full bonus, and they heal
        Assert.Equal(100f * (1f + mark.TakenPercent / 100f), Lost(troll) - before, 0.01f);
        Assert.True(Me.GetHealth() >= 10f + PalSkills.Judgment.Mine("heal"));
        before = Lost(troll);
        Hit(troll, other, 100f, pure: true);                      // anyone else's: half of it
        Assert.Equal(100f * (1f + mark.TakenPercent / 200f), Lost(troll) - before, 0.01f);
    }

    [Fact]
    public void LightsHammerBlastsEverythingAroundTheImpact()
    {
        Character a = Mob("Troll", 2.5f), b = Mob("Troll", 0f, new Vector3(2f, 0f, 4f)), away = Mob("Troll", 0f, new Vector3(0f, 0f, -12f));
        string seen = Cast(PalSkills.LightsHammer) + Game.Wait(2f);
        Assert.True(Lost(a) > 0, seen + a.transform.position + Me.transform.position + Me.transform.forward);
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
        var mobs = Enumerable.Range(0, 6).Select(i => Mob("Troll", 4f + 3f * i)).ToList();
        Cast(PalSkills.Avenger);
        Game.Wait(2f);
        Assert.Equal(5, mobs.Count(m => Lost(m) >= PalSkills.Avenger.Mine("damage")));   // "Avengers Shield Enemies"
        Assert.True(Host.Screen.Hover("Slot1"));
        Assert.Contains("Enemies Hit: 5", Host.Screen.Dump());      // its tooltip says so
        Host.Screen.Hover("Slot2");
    }

    [Fact]
    public void AvengingWrathRaisesDamageAndHealing()
    {
        float heal = PalCombat.HealMultiplier();
        Cast(PalSkills.Wrath);
        var wrath = (SE_PAL_Wrath)Se<SE_PAL_Wrath>(Me);
        Assert.Equal(PalSkills.Wrath.Mine("power"), wrath.Power);
        Assert.Equal(heal * (1f + wrath.Power / 100f), PalCombat.HealMultiplier(), 0.01f);
        Equip("SwordIron");
        NoShield();
        Character troll = Mob("Troll", 1.5f);
        Swing();
        Assert.True(Lost(troll) > 0f);
    }

    [Fact]
    public void DivineInterventionAndProtectionKeepYouAlive()
    {
        Talents("P_DivineProtection");
        Character troll = Mob("Troll", 2f);
        float hp = Me.GetHealth();
        Hit(Me, troll, 50f, pure: true);
        float plain = hp - Me.GetHealth();
        Cast(PalSkills.Protection);
        hp = Me.GetHealth();
        Hit(Me, troll, 50f, pure: true);
        Assert.Equal(plain * 0.8f, hp - Me.GetHealth(), 0.01f);   // 20% less damage taken
        Cast(PalSkills.Intervention);
        string seen = Game.Capture(() => Hit(Me, troll, 1e5f, pure: true));
        Assert.Contains("Divine Intervention saved you!", seen);
        Assert.False(Me.IsDead());
        Assert.Equal(Me.GetMaxHealth() * 0.5f, Me.GetHealth(), 1f);
    }
}
