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
public class MageTests
{
    static Player P => World.Player;

    // Mage chosen through the class menu, levelled, talents reset, cooldowns ready, full health, at a spot of its own.
    static void Mage(float spot, int level = 60)
    {
        if (!Terminal.m_cheat) Game.Run("devcommands");
        if (Progress.Current?.Id != "mage") { Game.Run("ZALLAREX_class_choice"); Game.Click("Mage"); }
        Game.Run("zallarex_setlevel " + level);
        Talents.ResetAll(Progress.Current);
        Game.Run("zallarex_resetcooldowns");
        foreach (var se in P.GetSEMan().GetStatusEffects().ToList()) P.GetSEMan().RemoveStatusEffect(se, true);
        P.transform.SetPositionAndRotation(new Vector3(spot, 32f, 0f), Quaternion.identity);
        P.m_body.linearVelocity = Vector3.zero;
        Look(Vector3.forward);
        Game.Wait(0.2f);
        P.SetHealth(P.GetMaxHealth());
    }

    // The talents taken in the book (rows above filled first, as their points require), then submitted.
    static void Learn(params string[] ids)
    {
        var c = Progress.Current;
        foreach (var t in ids.Select(c.GetTalent))
        {
            foreach (var f in c.Talents.Where(x => x.Tree == t.Tree && x.Tier < t.Tier).OrderBy(x => x.Tier))
                while (!Talents.CanLearn(c, t, out _) && Talents.CanLearn(c, f, out _)) Talents.Learn(c, f);
            while (Talents.CanLearn(c, t, out _)) Talents.Learn(c, t);
        }
        Talents.Submit(c);
        Game.Wait(0.1f);
    }

    // A monster standing still in front of the player (its AI off), looked at.
    static Character Monster(float dist = 8f, float side = 0f, string prefab = "Troll")
    {
        var c = World.Spawn(prefab, P.transform.position + P.transform.forward * dist + P.transform.right * side).GetComponent<Character>();
        c.GetComponent<BaseAI>().enabled = false;
        Game.Wait(0.1f);
        Look(c.GetCenterPoint() - ZallarexUtils.GetPerfectEyePosition());
        return c;
    }

    static void Look(Vector3 dir)
    {
        Vector3 flat = new Vector3(dir.x, 0f, dir.z);
        if (flat.sqrMagnitude > 0f) P.transform.rotation = Quaternion.LookRotation(flat);
        P.m_eye.rotation = Quaternion.LookRotation(dir);
        P.SetLookDir(dir);
        GameCamera.instance.transform.SetPositionAndRotation(ZallarexUtils.GetPerfectEyePosition(), P.m_eye.rotation);   // the crosshair
    }

    // The spell dragged onto slot 1, Eitr full, Alt+1 pressed; then the frames it needs.
    static string Cast(string key, float wait = 1f)
    {
        Progress.SetSlot(Progress.Current, 0, key);
        P.AddEitr(10000f);
        if (Time.time - s_cast < 1.05f) Game.Wait(1.05f - (Time.time - s_cast));   // the global cooldown
        s_cast = Time.time;
        return Game.Press(KeyCode.LeftAlt, KeyCode.Alpha1) + Game.Wait(wait);
    }

    static float s_cast = -10f;

    static bool Has(Character c, string se) => c.GetSEMan().HaveStatusEffect(se.GetStableHashCode());

    static ConfigEntry<T> Setting<T>(string section, string key)
    {
        var file = (ConfigFile)typeof(Progress).Assembly.GetType("ZallaRex.ZallarexConfig").GetField("Mage", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic).GetValue(null);
        return (ConfigEntry<T>)file[section, key];
    }

    static void Gone(params Character[] cs)
    {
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
        string seen = Cast(spell, seconds);
        Assert.True(m.GetHealth() < before, spell + ": " + seen);
        Gone(m);
    }

    [Fact]
    public void LightningBoltReachesItsRangeSetting()
    {
        Mage(1050f);
        var far = Monster(43f);
        float before = far.GetHealth();
        Cast("Mage_LightningBolt");
        Assert.True(far.GetHealth() < before, "45 m range reaches 43 m");
        Gone(far);
        var range = Setting<float>("Mage_LightningBolt", "Range (m)");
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
        for (int i = 0; i < 40 && !Has(P, "ZallaRex_SK_twin_flame"); i++) Cast("Mage_Firebolt", 0.1f);
        Assert.True(Has(P, "ZallaRex_SK_twin_flame"));
        Cast("Mage_Firebolt", 0.3f);
        Assert.Equal(2, Object.FindObjectsByType<Projectile>(FindObjectsSortMode.None).Count(x => x.name.StartsWith("stafffireball")));
        Gone(m);
    }

    [Fact]
    public void BlinkGoesItsDistanceOrStopsBeforeAnEnemy()
    {
        Mage(1150f);
        Cast("Mage_Blink", 0.2f);
        Assert.InRange(P.transform.position.z, 19.5f, 20.5f);
        Assert.True(Has(P, "ZallaRex_BlinkBarrier"));
        Mage(1150f);
        var m = Monster(10f);
        Cast("Mage_Blink", 0.2f);
        Assert.InRange(P.transform.position.z, 8f, 9.2f);
        Gone(m);
    }

    [Fact]
    public void FrostNovaRootsAndHurts()
    {
        Mage(1200f);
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
        Assert.Equal(P.GetMaxHealth(), P.GetHealth());
        Gone(m);
    }

    [Fact]
    public void ChainLightningBouncesToTheNextEnemy()
    {
        Mage(1300f);
        var first = Monster(8f);
        var second = World.Spawn("Troll", first.transform.position + Vector3.right * 4f).GetComponent<Character>();
        second.GetComponent<BaseAI>().enabled = false;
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
        var m = Monster(12f, 4f);
        Vector3 centre = P.transform.position + Vector3.forward * 12f;
        Look(centre - ZallarexUtils.GetPerfectEyePosition());
        float before = Vector3.Distance(m.transform.position, centre);
        Cast("Mage_Singularity", 2f);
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
        var second = World.Spawn("Troll", first.transform.position + Vector3.right * 3f).GetComponent<Character>();
        second.GetComponent<BaseAI>().enabled = false;
        Game.Wait(0.1f);
        float b = second.GetHealth();
        Cast("Mage_ArcTether", 3f);
        Assert.True(second.GetHealth() < b);
        Cast("Mage_ArcTether", 0.2f);
        Gone(first, second);
    }

    [Fact]
    public void FrostbiteBurstsIntoShardsOnDeath()
    {
        Mage(1550f);
        Learn("MR_FrostbiteSpell");
        var m = Monster(8f);
        var near = World.Spawn("Troll", m.transform.position + Vector3.right * 3f).GetComponent<Character>();
        near.GetComponent<BaseAI>().enabled = false;
        Game.Wait(0.1f);
        Cast("Mage_Frostbite", 1.5f);
        float b = near.GetHealth();
        m.SetHealth(1f);
        Game.Wait(3f);
        Assert.True(m.IsDead() || m == null);
        Assert.True(near.GetHealth() < b);
        Gone(near);
    }

    [Fact]
    public void CryofreezeEncasesHealsAndTakesNoDamage()
    {
        Mage(1600f);
        Learn("MR_Cryofreeze");
        P.SetHealth(5f);
        Cast("Mage_Cryofreeze", 2f);
        Assert.True(Has(P, "ZallaRex_SK_cryofreeze"));
        float h = P.GetHealth();
        Assert.True(h > 5f);
        var hit = new HitData { m_point = P.GetCenterPoint() };
        hit.m_damage.m_blunt = 20f;
        P.Damage(hit);
        Assert.True(P.GetHealth() >= h);
        Assert.Contains("encased", Cast("Mage_Firebolt", 0.1f));
        Cast("Mage_Cryofreeze", 0.2f);
        Assert.False(Has(P, "ZallaRex_SK_cryofreeze"));
    }

    [Fact]
    public void FrozenPathWalksOnWaterForEitr()
    {
        Mage(2100f);   // out at sea: the water's surface is at 30 m, its bed at 26 m
        P.transform.position = new Vector3(2100f, 30.1f, 0f);
        Cast("Mage_FrozenPath", 0.1f);
        float eitr = P.GetEitr();
        Game.Wait(2f);
        Assert.InRange(P.transform.position.y, 29.8f, 30.3f);
        Assert.InRange(eitr - P.GetEitr(), 3f, 5f);   // 2 a second at the top rank
        Game.Run("zallarex_resetcooldowns");
        Cast("Mage_FrozenPath", 2f);
        Assert.True(P.transform.position.y < 29f);
    }
}
