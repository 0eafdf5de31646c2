/*
 * Casts the Mage's spells and talents in a running game and checks what they do to stationary
 * trolls or to the player. Mage() puts the player in a known state: the class, a level, no
 * talents, ready cooldowns, no effects, and a spot at its own x position facing +z. Cast() puts a
 * spell in slot 1, fills Eitr, waits out the global cooldown, presses Alt+1 and returns the
 * messages seen. Settings are read from the config files through reflection, changed, and restored
 * in finally blocks. Damage is compared as ratios of casts that did not crit, within a small
 * tolerance.
 */
using System;
using System.Linq;
using BepInEx.Configuration;
using Host;
using UnityEngine;
using Xunit;
using ZallaRex;
using Object = UnityEngine.Object;

// The Mage's spells, each cast from its hotbar slot (Alt+1) at a monster the player looks at.
[Collection("game")]
public class MageTests : IDisposable
{
    static Player P => World.Player;
    readonly bool _cheats = Terminal.m_cheat;
    readonly Vector3 _at = P.transform.position, _camera = GameCamera.instance.transform.position;
    readonly Quaternion _look = GameCamera.instance.transform.rotation;

    // Each test leaves the world as it found it: no talents, dev commands as they were, the player and camera back.
    public void Dispose()
    {
        // Talents are reset only when the current class is the Mage.
        if (Progress.Current?.Id == "mage") Talents.ResetAll(Progress.Current);
        // ToList copies the effects first, so removing them does not change the collection being
        // iterated.
        foreach (var se in P.GetSEMan().GetStatusEffects().ToList()) P.GetSEMan().RemoveStatusEffect(se, true);
        if (Terminal.m_cheat != _cheats) Game.Run("devcommands");
        P.SetHealth(P.GetMaxHealth());
        P.transform.position = _at;
        // Zeroing the velocity stops the player drifting on from where the test left them.
        P.m_body.linearVelocity = Vector3.zero;
        GameCamera.instance.transform.SetPositionAndRotation(_camera, _look);
    }

    // Mage chosen through the class menu, levelled, talents reset, cooldowns ready, full health, at a spot of its own.
    static void Mage(float spot, int level = 60)
    {
        if (!Terminal.m_cheat) Game.Run("devcommands");
        // The class menu is used only when the player is not already a Mage.
        if (Progress.Current?.Id != "mage") { Game.Run("ZALLAREX_class_choice"); Game.Click("Mage"); }
        Game.Run("zallarex_setlevel " + level);
        Talents.ResetAll(Progress.Current);
        Game.Run("zallarex_resetcooldowns");
        foreach (var se in P.GetSEMan().GetStatusEffects().ToList()) P.GetSEMan().RemoveStatusEffect(se, true);
        // Each test passes its own x, so monsters left by one test are far from the next; the
        // player faces +z at height 32.
        P.transform.SetPositionAndRotation(new Vector3(spot, 32f, 0f), Quaternion.identity);
        P.m_body.linearVelocity = Vector3.zero;
        Look(Vector3.forward);
        Game.Wait(0.2f);
        // Health is filled last, after the level change and the wait.
        P.SetHealth(P.GetMaxHealth());
    }

    // The talents taken in the book (rows above filled first, as their points require), then submitted.
    static void Learn(params string[] ids)
    {
        var c = Progress.Current;
        foreach (var t in ids.Select(c.GetTalent))
        {
            // For each talent, lower tiers of the same tree are learned until the talent becomes
            // learnable or nothing lower can be learned; then the talent itself is learned until
            // it cannot take more points.
            foreach (var f in c.Talents.Where(x => x.Tree == t.Tree && x.Tier < t.Tier).OrderBy(x => x.Tier))
                while (!Talents.CanLearn(c, t, out _) && Talents.CanLearn(c, f, out _)) Talents.Learn(c, f);
            while (Talents.CanLearn(c, t, out _)) Talents.Learn(c, t);
        }
        // The taken talents are committed only on Submit.
        Talents.Submit(c);
        Game.Wait(0.1f);
    }

    // A monster standing still in front of the player (its AI off), looked at.
    static Character Monster(float dist = 8f, float side = 0f)
    {
        var c = Troll(P.transform.position + P.transform.forward * dist + P.transform.right * side);
        // The 0.1 s wait lets the troll settle before the player aims at its centre.
        Game.Wait(0.1f);
        Aim(c);
        return c;
    }

    static void Aim(Character c) => Look(c.GetCenterPoint() - ZallarexUtils.GetPerfectEyePosition());

    static void Look(Vector3 dir)
    {
        Vector3 flat = new Vector3(dir.x, 0f, dir.z);
        // The body turns only to the flat part of the direction; when looking straight up or down
        // there is no flat part and the body keeps its yaw.
        if (flat.sqrMagnitude > 0f) P.transform.rotation = Quaternion.LookRotation(flat);
        P.m_eye.rotation = Quaternion.LookRotation(dir);
        P.SetLookDir(dir);
        GameCamera.instance.transform.SetPositionAndRotation(ZallarexUtils.GetPerfectEyePosition(), P.m_eye.rotation);   // the crosshair
    }

    // The spell dragged onto slot 1, Eitr full, Alt+1 pressed; then the frames it needs.
    static string Cast(string key, float wait = 1f)
    {
        // Slot index 0 is hotbar slot 1, the one Alt+1 casts.
        Progress.SetSlot(Progress.Current, 0, key);
        P.AddEitr(10000f);
        // Casts are kept at least 1.05 s apart, e.g. a cast at 10.0 s and a new one at 10.3 s
        // waits 0.75 s first.
        if (Time.time - s_cast < 1.05f) Game.Wait(1.05f - (Time.time - s_cast));   // the global cooldown
        s_cast = Time.time;
        // The returned text joins what was shown during the key press and the wait, and the tests
        // search it for spell messages.
        return Game.Press(KeyCode.LeftAlt, KeyCode.Alpha1) + Game.Wait(wait);
    }

    /// <summary>
    /// Starting at -10 means the first cast never waits.
    /// </summary>
    static float s_cast = -10f;

    /// <summary>
    /// Status effects are looked up by the stable hash of their name.
    /// </summary>
    static bool Has(Character c, string se) => c.GetSEMan().HaveStatusEffect(se.GetStableHashCode());

    // A setting of local.LegacyOfTheEinherjar(.Mage).cfg, as the player edits it.
    static ConfigEntry<T> Setting<T>(string section, string key, string file = "Mage")
    {
        // file names the static field to read, such as Mage or Main; the cast to ConfigEntry<T>
        // fails if T is not the entry's type.
        var cfg = (ConfigFile)typeof(Progress).Assembly.GetType("ZallaRex.ZallarexConfig").GetField(file, System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic).GetValue(null);
        return (ConfigEntry<T>)cfg[section, key];
    }

    // A monster of its own that stands still (its AI off), never an Elite (an affix such as Spellbreaker would change what a spell takes off).
    static Character Troll(Vector3 at)
    {
        // The elite chance is 0 for the rest of this method, which covers the spawn and the first
        // frame waited out below.
        using var elites = Mon.Set(("7 - Elites", "Elite chance (percent)", "0"));
        var c = World.Spawn("Troll", at).GetComponent<Character>();
        c.GetComponent<BaseAI>().enabled = false;
        World.Frames(0.02f);   // its first frame rolls its level and affixes
        return c;
    }

    // Health a cast takes off the monster, from a cast that didn't crit.
    static float Dmg(string spell, Character m)
    {
        // Each try resets cooldowns and re-aims; a cast whose messages show no "Crit" returns at
        // once, and the seventh try returns even if it crits.
        for (int i = 0; ; i++)
        {
            Game.Run("zallarex_resetcooldowns");
            Aim(m);
            float h = m.GetHealth();
            if (!Cast(spell, 0.5f).Contains("Crit") || i > 5) return h - m.GetHealth();
        }
    }

    // Damage ratios, within what a school level gained on the way can move them.
    static void Near(float expected, float actual) => Assert.InRange(actual, expected - 0.015f, expected + 0.015f);

    static void Gone(params Character[] cs)
    {
        // Null entries are skipped, and the wait lets the destroyed monsters leave the scene.
        foreach (var c in cs) if (c != null) Object.Destroy(c.gameObject);
        Game.Wait(0.1f);
    }

    [Theory]
    [InlineData("Mage_Firebolt", 1)]
    [InlineData("Mage_IceShards", 1)]
    [InlineData("Mage_LightningBolt", 1)]
    [InlineData("Mage_FlameWave", 1)]
    [InlineData("Mage_Blizzard", 3)]
    [InlineData("Mage_FireTornado", 3)]
    [InlineData("Mage_Thunderstorm", 3)]
    public void DamageSpellsHurtTheMonsterInFront(string spell, float seconds)
    {
        Mage(1000f);
        var m = Monster();
        float before = m.GetHealth();
        // What the cast showed is kept for the failure message.
        string seen = Cast(spell, seconds);
        Assert.True(m.GetHealth() < before, spell + ": " + seen);
        Gone(m);
    }

    [Fact]
    public void LightningBoltReachesItsRangeSetting()
    {
        Mage(1050f);
        // At 43 m the troll is inside the bolt's 45 m range.
        var far = Monster(43f);
        float before = far.GetHealth();
        Cast("Mage_LightningBolt");
        Assert.True(far.GetHealth() < before, "45 m range reaches 43 m");
        Gone(far);
        var range = Setting<float>("Mage_LightningBolt", "Range (m)");
        // With the range cut to 20 m, a troll at 30 m must take no damage.
        range.Value = 20f;
        try
        {
            var m = Monster(30f);
            before = m.GetHealth();
            Game.Run("zallarex_resetcooldowns");
            Cast("Mage_LightningBolt");
            Assert.Equal(before, m.GetHealth());
            Gone(m);
        }
        finally { range.Value = 45f; }
    }

    [Fact]
    public void TwinFlameFiresASecondBolt()
    {
        Mage(1100f);
        Learn("MF_TwinFlame");
        var m = Monster(30f);
        // Firebolt is cast up to 40 times until the Twin Flame effect appears on the player, so
        // the next cast fires two bolts.
        for (int i = 0; i < 40 && !Has(P, "ZallaRex_SK_twin_flame"); i++) Cast("Mage_Firebolt", 0.1f);
        Assert.True(Has(P, "ZallaRex_SK_twin_flame"));
        Cast("Mage_Firebolt", 0.3f);
        // Two fireball projectiles must be in the scene at once.
        Assert.Equal(2, Object.FindObjectsByType<Projectile>(FindObjectsSortMode.None).Count(x => x.name.StartsWith("stafffireball")));
        Gone(m);
    }

    [Fact]
    public void BlinkGoesItsDistanceOrStopsBeforeAnEnemy()
    {
        Mage(1150f);
        Cast("Mage_Blink", 0.2f);
        // With nothing ahead, Blink carries the player from z 0 to about z 20.
        Assert.InRange(P.transform.position.z, 19.5f, 20.5f);
        Assert.True(Has(P, "ZallaRex_BlinkBarrier"));
        Mage(1150f);
        var m = Monster(10f);
        Cast("Mage_Blink", 0.2f);
        // A troll at 10 m stops the Blink short of it.
        Assert.InRange(P.transform.position.z, 8f, 9.2f);
        Gone(m);
    }

    [Fact]
    public void FrostNovaRootsAndHurts()
    {
        Mage(1200f);
        // At 3 m the troll is inside the nova.
        var m = Monster(3f);
        float before = m.GetHealth();
        Cast("Mage_FrostNova", 0.3f);
        Assert.True(m.GetHealth() < before);
        Assert.True(Has(m, "ZallaRex_SK_rooted"));
        Gone(m);
    }

    [Fact]
    public void ArcaneBarrierAbsorbsAHit()
    {
        Mage(1250f);
        Cast("Mage_ArcaneBarrier", 0.2f);
        Assert.True(Has(P, "ZallaRex_ArcaneBarrier"));
        var m = Monster(3f);
        var hit = new HitData { m_point = P.GetCenterPoint() };
        hit.m_damage.m_blunt = 20f;
        hit.SetAttacker(m);
        P.Damage(hit);
        Game.Wait(0.1f);
        // Full health after the 20 blunt hit shows the barrier took all of it.
        Assert.Equal(P.GetMaxHealth(), P.GetHealth());
        Gone(m);
    }

    [Fact]
    public void ChainLightningBouncesToTheNextEnemy()
    {
        Mage(1300f);
        var first = Monster(8f);
        // The second troll stands 4 m to the side of the first, for the bolt to jump to.
        var second = Troll(first.transform.position + Vector3.right * 4f);
        Game.Wait(0.1f);
        float a = first.GetHealth(), b = second.GetHealth();
        Cast("Mage_ChainLightning", 1.5f);
        Assert.True(first.GetHealth() < a && second.GetHealth() < b);
        Gone(first, second);
    }

    [Fact]
    public void SingularityPullsTheEnemyIn()
    {
        Mage(1350f);
        // The troll stands 12 m ahead and 4 m to the side, and the player looks at the point
        // straight ahead, so the pull is measured toward that centre.
        var m = Monster(12f, 4f);
        Vector3 centre = P.transform.position + Vector3.forward * 12f;
        Look(centre - ZallarexUtils.GetPerfectEyePosition());
        float before = Vector3.Distance(m.transform.position, centre);
        Cast("Mage_Singularity", 2f);
        // The troll must end up more than 1 m closer to the centre.
        Assert.True(Vector3.Distance(m.transform.position, centre) < before - 1f);
        Gone(m);
    }

    [Fact]
    public void ArcaneFontAndBrillianceBuffYou()
    {
        Mage(1400f);
        float intellect = Talents.Stat("int");
        Cast("Mage_ArcaneBrilliance", 0.2f);
        Assert.True(Has(P, "ZallaRex_ArcaneBrilliance"));
        Assert.True(Talents.Stat("int") > intellect);
        Cast("Mage_ArcaneFont", 3f);
        Assert.True(Has(P, "ZallaRex_ArcaneFlow"));
        // Eitr is emptied; after 1.1 s it must be above 5, which comes from the Arcane Flow
        // effect.
        P.UseEitr(P.GetEitr());
        Game.Wait(1.1f);
        Assert.True(P.GetEitr() > 5f);
    }

    [Theory]
    [InlineData("MF_MeteorSpell", "Mage_Meteor", 3f)]
    [InlineData("ML_ArcTether", "Mage_ArcTether", 2f)]
    [InlineData("MR_FrostbiteSpell", "Mage_Frostbite", 3f)]
    public void TalentSpellsAreLockedUntilTakenThenHurt(string talent, string spell, float seconds)
    {
        Mage(1450f);
        var m = Monster();
        float before = m.GetHealth();
        // Before the talent is taken, the cast is refused with a message naming where to learn it.
        Assert.Contains("Learn it from the", Cast(spell, 0.2f));
        Learn(talent);
        Cast(spell, seconds);
        Assert.True(m.GetHealth() < before);
        Game.Run("zallarex_resetcooldowns");
        Cast(spell, 0.2f);   // a tether is cast again to stop it
        Gone(m);
    }

    [Fact]
    public void ArcWebJumpsToAnotherEnemy()
    {
        Mage(1500f);
        Learn("ML_ArcWeb");
        var first = Monster(8f);
        // The second troll is 3 m from the first, for the web to jump to.
        var second = Troll(first.transform.position + Vector3.right * 3f);
        Game.Wait(0.1f);
        float b = second.GetHealth();
        Cast("Mage_ArcTether", 3f);
        Assert.True(second.GetHealth() < b);
        // Casting again ends the tether.
        Cast("Mage_ArcTether", 0.2f);
        Gone(first, second);
    }

    [Fact]
    public void FrostbiteBurstsIntoShardsOnDeath()
    {
        Mage(1550f);
        Learn("MR_FrostbiteSpell");
        var m = Monster(8f);
        var near = Troll(m.transform.position + Vector3.right * 3f);
        Game.Wait(0.1f);
        Cast("Mage_Frostbite", 1.5f);
        float b = near.GetHealth();
        // Setting health to 1 lets the next bite kill the troll, so its death burst can hit the
        // troll beside it.
        m.SetHealth(1f);
        Game.Wait(3f);
        Assert.True(m.IsDead() || m == null);
        Assert.True(near.GetHealth() < b);
        Gone(near);
    }

    [Fact]
    public void CreepingColdBitesMoreOftenForTheSameTotal()
    {
        Mage(1125f);
        Learn("MR_FrostbiteSpell");
        var crits = Setting<bool>("8 - Crits", "Crits", "Main");
        var seconds = Setting<float>("Mage_Frostbite", "Duration (s)");
        (bool, float) was = (crits.Value, seconds.Value);
        (crits.Value, seconds.Value) = (false, 4f);   // 4 bites, or 6 with Creeping Cold
        float Bitten()
        {
            var m = Monster(8f);
            float h = m.GetHealth();
            Game.Run("zallarex_resetcooldowns");
            Cast("Mage_Frostbite", 5f);
            h -= m.GetHealth();
            Gone(m);
            return h;
        }
        try
        {
            float plain = Bitten();
            Learn("MR_CreepingCold");
            Assert.True(Talents.Stat("frostbitetick") > 0f);
            // The ratio of the two totals must be about 1.
            Near(1f, Bitten() / plain);   // more bites, each smaller
        }
        finally { (crits.Value, seconds.Value) = was; }
    }

    [Fact]
    public void CryofreezeEncasesHealsAndTakesNoDamage()
    {
        Mage(1600f);
        Learn("MR_Cryofreeze");
        // Health starts at 5, so the heal from the encasing shows as a rise.
        P.SetHealth(5f);
        Cast("Mage_Cryofreeze", 2f);
        Assert.True(Has(P, "ZallaRex_SK_cryofreeze"));
        float h = P.GetHealth();
        Assert.True(h > 5f);
        var hit = new HitData { m_point = P.GetCenterPoint() };
        hit.m_damage.m_blunt = 20f;
        P.Damage(hit);
        Assert.True(P.GetHealth() >= h);
        // Casting while encased is refused with a message.
        Assert.Contains("encased", Cast("Mage_Firebolt", 0.1f));
        // Casting Cryofreeze again ends it.
        Cast("Mage_Cryofreeze", 0.2f);
        Assert.False(Has(P, "ZallaRex_SK_cryofreeze"));
    }

    [Fact]
    public void FrozenPathWalksOnWaterForEitr()
    {
        Mage(2100f);   // out at sea: the water's surface is at 30 m, its bed at 26 m
        // The player is placed just above the water's surface.
        P.transform.position = new Vector3(2100f, 30.1f, 0f);
        Cast("Mage_FrozenPath", 0.1f);
        float eitr = P.GetEitr();
        Game.Wait(2f);
        Assert.InRange(P.transform.position.y, 29.8f, 30.3f);
        // Over 2 s at 2 Eitr a second about 4 is spent; the range allows 3 to 5.
        Assert.InRange(eitr - P.GetEitr(), 3f, 5f);   // 2 a second at the top rank
        Game.Run("zallarex_resetcooldowns");
        // Casting again ends the path, and the player sinks below 29 m.
        Cast("Mage_FrozenPath", 2f);
        Assert.True(P.transform.position.y < 29f);
    }

    [Fact]
    public void PermafrostStacksBitterColdUntilTheEnemyFreezes()
    {
        Mage(1650f);
        Learn("MR_Permafrost");
        var m = Monster(6f);
        // Ice Shards is cast up to 12 times, re-aiming each time, until the stacks freeze the
        // troll.
        for (int i = 0; i < 12 && !Has(m, "ZallaRex_SK_frozenthrough"); i++) { Aim(m); Cast("Mage_IceShards", 0.3f); }
        Assert.True(Has(m, "ZallaRex_SK_frozenthrough"));
        Assert.True(Has(m, "ZallaRex_SK_rooted"));
        Gone(m);
    }

    [Fact]
    public void FrostArmorAndIceVeinsProtectYou()
    {
        Mage(1700f);
        float armor = P.GetBodyArmor();
        Learn("MR_IceVeins");   // under Frost Armor, taken in full first
        // Ice Veins must raise body armor by 15 percent, checked to two decimals.
        Assert.Equal(armor * 1.15f, P.GetBodyArmor(), 2);
        Game.Wait(0.5f);
        Assert.True(Has(P, "ZallaRex_SK_frostarmor"));
        var hit = new HitData { m_point = P.GetCenterPoint() };
        hit.m_damage.m_blunt = 50f;
        P.Damage(hit);
        // The 50 blunt hit is fully absorbed by the frost armor, so health stays full.
        Assert.Equal(P.GetMaxHealth(), P.GetHealth());
    }

    [Fact]
    public void CauterizeBurstsAndHealsBelowAThirdOfHealth()
    {
        Mage(1750f);
        Learn("MF_Cauterize");
        var m = Monster(3f);
        float before = m.GetHealth();
        // 20 percent health is below the third that sets off Cauterize.
        P.SetHealth(P.GetMaxHealth() * 0.2f);
        string seen = Game.Wait(2.2f);
        Assert.Contains("Cauterize!", seen);
        Assert.True(m.GetHealth() < before);
        Assert.True(P.GetHealth() > P.GetMaxHealth() * 0.3f);
        Gone(m);
    }

    [Fact]
    public void ChainIgnitionHandsTheBurnOnAndTellsOfIt()
    {
        Mage(1800f);
        Learn("MF_ChainIgnition");
        // The command toggles the messages, so it runs once here to turn them on and once
        // afterwards to turn them off.
        Assert.Contains("Chain Ignition messages on", Game.Run("zallarex_chainmsg"));
        var m = Monster(8f);
        var other = Troll(m.transform.position + Vector3.right * 5f);
        Game.Wait(0.1f);
        float before = other.GetHealth();
        string seen = "";
        // Firebolt is cast up to 20 times, 2 s apart, until a burn jumps to the second troll.
        for (int i = 0; i < 20 && !seen.Contains("burn jumped"); i++) { Aim(m); seen += Cast("Mage_Firebolt", 2f); }
        Game.Wait(1.5f);
        Assert.Contains("messages off", Game.Run("zallarex_chainmsg"));
        Assert.Contains("Chain Ignition: burn jumped", seen);
        Assert.True(other.GetHealth() < before);
        Gone(m, other);
    }

    [Fact]
    public void ThunderousRebirthTurnsAKillingBlowIntoAThunderclap()
    {
        Mage(1850f);
        Learn("ML_ThunderousRebirth");
        var m = Monster(3f);
        float before = m.GetHealth();
        var hit = new HitData { m_point = P.GetCenterPoint() };
        // A 10000 blunt hit kills outright, so only Thunderous Rebirth can keep the player alive.
        hit.m_damage.m_blunt = 10000f;
        hit.SetAttacker(m);
        string seen = Game.Capture(() => P.Damage(hit)) + Game.Wait(0.3f);
        Assert.True(seen.Contains("Thunderous Rebirth!"), seen + " dead " + P.IsDead() + " hp " + P.GetHealth() + " stat " + Talents.Stat("thunderousrebirth"));
        Assert.False(P.IsDead());
        // The player comes back at 30 percent of max health, compared to whole numbers.
        Assert.Equal(P.GetMaxHealth() * 0.3f, P.GetHealth(), 0);
        Assert.True(m.GetHealth() < before);
        Gone(m);
    }

    [Fact]
    public void BurningSoulLetsFireSpellsCrit()
    {
        Mage(1900f);
        var chance = Setting<float>("8 - Crits", "Base spell crit chance (percent)", "Main");
        // With the base crit chance at 0, only Burning Soul can make a fire spell crit.
        chance.Value = 0f;
        string Waves()   // Flame Wave four times at eight fresh monsters around, then their burns tick out
        {
            // Eight trolls stand 4 m away at every 45 degrees around the player.
            var ring = Enumerable.Range(0, 8).Select(i => Troll(P.transform.position + Quaternion.Euler(0, i * 45f, 0) * Vector3.forward * 4f)).ToArray();
            Game.Wait(0.1f);
            // A fixed seed makes the random rolls repeat in both runs, so the talent is the only
            // thing that changes.
            UnityEngine.Random.InitState(7);
            string seen = string.Concat(Enumerable.Range(0, 4).Select(_ => { Game.Run("zallarex_resetcooldowns"); return Cast("Mage_FlameWave", 0.1f); })) + Game.Wait(4f);
            Gone(ring);
            return seen;
        }
        try
        {
            Assert.DoesNotContain("Crit!", Waves());
            Learn("MF_BurningSoul");
            Assert.Contains("Crit!", Waves());
        }
        finally { chance.Value = 5f; }
    }

    [Fact]
    public void SpellPiercerLetsResistedDamageThrough()
    {
        Mage(1950f);
        Learn("Mage_SpellPiercer");
        var m = Monster(8f);
        // The troll resists lightning, so the bolt's damage is cut unless Spell Piercer lets some
        // through.
        m.m_damageModifiers.m_lightning = HitData.DamageModifier.Resistant;
        var top = Setting<float>("Mage_SpellPiercer", "MAX Rank Resistant Damage (%)");
        Game.Run("zallarex_setskill lightning 20");   // no level gained between the two casts
        float pierced = Dmg("Mage_LightningBolt", m);
        // At 50 percent the resisted share is the normal one, so the earlier hit should be 80 / 50
        // = 1.6 times this one.
        top.Value = 50f;   // the normal share: nothing pierced
        try { Near(80f / 50f, pierced / Dmg("Mage_LightningBolt", m)); }
        finally { top.Value = 80f; Game.Run("zallarex_setskill lightning 0"); }
        Gone(m);
    }

    [Fact]
    public void ArcaneFeedbackHealsForAShareOfSpellDamage()
    {
        Mage(2000f);
        Learn("Mage_ArcaneFeedback");
        Game.Run("zallarex_setskill lightning 0");   // no Lightning unlocks adding to the hit after it lands
        var m = Monster(8f);
        var crits = Setting<bool>("8 - Crits", "Crits", "Main");
        bool was = crits.Value;
        crits.Value = false;   // one cast: no retry after a crit, whose leech would add up
        P.SetHealth(10f);
        try
        {
            float dealt = Dmg("Mage_LightningBolt", m);
            Assert.True(P.GetHealth() > 10f);
            // The heal must lie between 70 and 101 percent of the dealt damage times the leech
            // percent.
            Assert.InRange(P.GetHealth() - 10f, dealt * Talents.Stat("spellleech") / 100f * 0.7f, dealt * Talents.Stat("spellleech") / 100f * 1.01f);   // of the damage before the target's own bonuses
        }
        finally { crits.Value = was; }
        Gone(m);
    }

    [Fact]
    public void ElementalOverflowFollowsAQuietSpell()
    {
        Mage(2050f);
        Learn("MF_Overflow");
        var m = Monster(8f);
        // 10.5 s without a cast meets Elemental Overflow's 10 s quiet period.
        Game.Wait(10.5f);
        Cast("Mage_FrostNova", 0.1f);   // the first spell after 10 s opens the window
        Assert.True(Has(P, "ZallaRex_SK_elemental_overflow"));
        float inside = Dmg("Mage_LightningBolt", m);
        // After 5 s more the window has closed, so the next bolt is a plain one for the ratio.
        Game.Wait(5f);
        Assert.False(Has(P, "ZallaRex_SK_elemental_overflow"));
        // The bolt inside the window must deal 15 percent more.
        Near(1.15f, inside / Dmg("Mage_LightningBolt", m));
        Gone(m);
    }

    [Fact]
    public void SingularityLookCommands()
    {
        Mage(2200f);
        // The command turns the trail orange; the red channel must then be 1.
        Assert.Contains("orange", Game.Run("zallarex_singularity1"));
        Look(P.transform.forward * 10f + Vector3.down * 1.5f);
        Cast("Mage_Singularity", 0.3f);
        var trail = GameObject.Find("ZallaRex_Singularity").GetComponentInChildren<TrailRenderer>(true);
        Assert.Equal(1f, trail.startColor.r);
        Assert.Contains("violet", Game.Run("zallarex_singularity2"));
        // The wait lets the singularity end before the next test.
        Game.Wait(12f);
    }

    [Fact]
    public void ThrowReleaseSetsWhenTheSpellLeavesTheHand()
    {
        Mage(2250f);
        string instant = Game.Run("zallarex_throwrelease 0");
        // At release point 0 the spell leaves the hand at once.
        Assert.Contains("release point 0, cast speed 1.6: the spell leaves your hand 0.00 s", instant);
        string late = Game.Run("zallarex_throwrelease 0.5");
        Assert.Contains("release point 0.5", late);
        Assert.DoesNotContain("0.00 s", late);
        Assert.Contains("release point 0.5", Game.Run("zallarex_throwrelease fast"));   // a bad value keeps it
        // The release point is set to 0.25 at the end.
        Game.Run("zallarex_throwrelease 0.25");
    }

    [Fact]
    public void SpellPowerAddsItsShareToTheHit()
    {
        Mage(2300f);
        var m = Monster(8f);
        var share = Setting<float>("10 - Spell and attack power", "Spell power share: Lightning Bolt (percent)", "Main");
        try
        {
            share.Value = 0f;
            float bare = Dmg("Mage_LightningBolt", m);
            share.Value = 100f;
            // With a 100 percent share the whole spell power stat is added to a base of 182, e.g.
            // spell power 18.2 gives a ratio of 1.1.
            Near((182f + Talents.Stat("spellpower")) / 182f, Dmg("Mage_LightningBolt", m) / bare);
        }
        finally { share.Value = 51.3f; }
        Gone(m);
    }

    [Fact]
    public void SchoolSkillRaisesItsSpellsDamageAndRisesWithThem()
    {
        Mage(2350f);
        var m = Monster(8f);
        var crits = Setting<bool>("8 - Crits", "Crits", "Main");
        bool was = crits.Value;
        crits.Value = false;   // no crit, and no retry that trains the skill before it is read
        try
        {
            Game.Run("zallarex_setskill lightning 0");
            float low = Dmg("Mage_LightningBolt", m);
            // Either the skill info reply or the cast's messages must report that Lightning
            // improved.
            Assert.Contains("Skill improved Lightning", Game.Run("zallarex_skillinfo lightning") + Cast("Mage_LightningBolt", 0.5f));
            Game.Run("zallarex_setskill lightning 20");   // below its first unlock at 25
            float pool = 100f + Talents.Stat("damage") + Talents.Stat("magicdamage") + Talents.Stat("spelldamage");
            // Skill 20 adds 6 to the damage pool, e.g. a pool of 100 gives 106 / 100 = 1.06.
            Near((pool + 6f) / pool, Dmg("Mage_LightningBolt", m) / low);
            Game.Run("zallarex_setskill fire 0");   // a Firebolt's burn trains Fire as it lands
            // Fire is set back to 0 so the Firebolt's burn trains it at once.
            Assert.Contains("Skill improved Fire", Cast("Mage_Firebolt", 0.5f));
        }
        finally { crits.Value = was; Game.Run("zallarex_setskill lightning 0"); Game.Run("zallarex_setskill fire 0"); }
        Gone(m);
    }

    [Fact]
    public void FrostNovaCostsAShareOfTheEitrPool()
    {
        Mage(2400f);
        var pct = Setting<float>("Mage_FrostNova", "Eitr Cost (percent of a gearless Mage pool)");
        // Cost refills Eitr, waits, casts Frost Nova and returns the Eitr it spent.
        float Cost() { Game.Run("zallarex_resetcooldowns"); P.AddEitr(10000f); Game.Wait(0.1f); float e = P.GetEitr(); Cast("Mage_FrostNova", 0.1f); return e - P.GetEitr(); }
        float full = Cost();
        pct.Value = 15f;
        // Halving the percent from 30 to 15 must halve the cost, so the ratio is 2.
        try { Near(2f, full / Cost()); }
        finally { pct.Value = 30f; }
        Assert.Equal(45.3f, full, 1);   // 30% of a gearless level-60 Mage's 151 Eitr
    }
}
