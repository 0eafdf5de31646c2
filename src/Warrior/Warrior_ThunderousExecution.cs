/*
 * Implements a delayed melee-and-lightning strike whose bonus grows with the target's missing
 * health. Execute hands the clamped settings to ExecutionController and starts the cooldown at
 * once. Begin turns the player toward the flat look direction, plays the held weapon's swing and
 * arms a timer. A Harmony postfix on Player.UpdateFood counts the timer down for the local player.
 * When it runs out, Strike hits enemies near a point in front of the player with a weapon hit plus
 * added lightning.
 */
using System;
using System.Text;
using HarmonyLib;
using JetBrains.Annotations;
using UnityEngine;

namespace ZallaRex.Warrior;

/// Executioner's hit: the weapon down on the enemy in front plus lightning; bonus
/// damage scaled by the target's missing health.
[UsedImplicitly]
public sealed class Warrior_ThunderousExecution : WarriorSkill
{
    public const string InternalName = "Warrior_ThunderousExecution";
    private readonly BepInEx.Configuration.ConfigEntry<float> _reach, _strikeRadius, _impactDelay, _lightningShare;
    private readonly BepInEx.Configuration.ConfigEntry<float> _bonusCap, _bonusCapWeapon;

    public Warrior_ThunderousExecution()
        : base("Warrior_ThunderousExecution", "Thunderous Execution",
            "Bring your weapon down on the enemy in front of you and call lightning down with it. Deals your weapon's damage plus the same amount as lightning, plus bonus lightning damage based on how much health the enemy is missing. The more wounded the enemy, the harder it hits.")
    {
        // The skill's generic level value is used as the percent of missing health added as bonus
        // lightning.
        _definition.MinLvlValue = Cfg("MIN Lvl Missing Health Bonus (Percentage)", 10f, "Bonus lightning damage as % of the enemy's missing health (Min Lvl)");
        _definition.MaxLvlValue = Cfg("MAX Lvl Missing Health Bonus (Percentage)", 30f, "Bonus lightning damage as % of the enemy's missing health (Max Lvl)");
        _definition.MinLvlManacost = Cfg("MIN Lvl Stamina Usage", 70f, "Stamina cost (Min Lvl)");
        _definition.MaxLvlManacost = Cfg("MAX Lvl Stamina Usage", 50f, "Stamina cost (Max Lvl)");
        _definition.MinLvlCooldown = Cfg("MIN Lvl Cooldown (s)", 45f, "Cooldown in seconds (Min Lvl)");
        _definition.MaxLvlCooldown = Cfg("MAX Lvl Cooldown (s)", 27f, "Cooldown in seconds (Max Lvl)");
        _definition.MaxLevel = Cfg("Max Level", 10, "Max Skill Level");
        _definition.RequiredLevel = Cfg("Required Level To Learn", 17, "Required Level");
        _reach = Cfg("Strike Distance (m)", 2.5f, "How far in front of you the strike lands.");
        _strikeRadius = Cfg("Strike Radius (m)", 2.5f, "Enemies within this distance of the strike point are hit.");
        _impactDelay = Cfg("Impact Delay (s)", 0.45f, "Time from the start of the swing to the moment the strike and lightning land.");
        _lightningShare = Cfg("Lightning Damage (Percentage Of Weapon Damage)", 100f, "Extra lightning damage as % of the weapon hit (100 = the same amount again).");
        _bonusCap = Cfg("Missing Health Bonus Cap", 0f, "Maximum bonus damage from missing health per hit (0 = no cap). Useful to limit it against bosses.");
        _bonusCapWeapon = Cfg("Missing Health Bonus Cap (x Weapon Damage)", 3f, "The missing health bonus never deals more than this many times the hit's weapon damage (3 = three times). 0 = no cap.");
        _definition.AnimationTime = 0f;
    }

    public override void Execute(Func<bool> stopCondition)
    {
        var p = Player.m_localPlayer;
        if (p == null) return;
        // Settings are clamped before use: the delay, damage share and caps at 0 or more, reach
        // and radius at 0.5 m or more.
        ExecutionController.Begin(p, Mathf.Max(0f, _impactDelay.Value), Mathf.Max(0.5f, _reach.Value),
            Mathf.Max(0.5f, _strikeRadius.Value), ZallarexUtils.CalculateSkillValue(this),
            Mathf.Max(0f, _lightningShare.Value), Mathf.Max(0f, _bonusCap.Value), Mathf.Max(0f, _bonusCapWeapon.Value));
        // The cooldown starts at the swing, so it is spent even if the player dies before the
        // impact or the strike hits nothing.
        StartCooldown(ZallarexUtils.CalculateSkillCooldown(this));
    }

    /// <summary>
    /// Unlike the leap, this needs no ground contact, and a pending execution blocks another one.
    /// </summary>
    public override bool CanExecute()
    {
        if (Player.m_localPlayer == null || ZallarexUtils.InWater()) return false;
        return !ExecutionController.Active && !ChargeController.Active && !WhirlwindController.Active &&
               !LeapController.Active && !EarthquakeController.Active;
    }
    public override string GetSpecialTags() => "<color=red>Melee Damage, Lightning Damage, Execute (Missing Health)</color>";
    public override CostType _costType => CostType.Stamina;

    public override string BuildDescription()
    {
        var sbVal = new StringBuilder();
        var sbWeapon = new StringBuilder();
        sbVal.AppendLine(Localization.instance.Localize(Description));
        sbVal.AppendLine();
        sbVal.AppendLine("Weapon Damage: 100% + " + Fmt(_lightningShare.Value) + "% as lightning");
        AppendStat(sbVal, sbWeapon, "Missing Health Bonus", l => ZallarexUtils.CalculateSkillValue(this, l), "%");
        AppendWeaponCalc(sbVal, 100f + _lightningShare.Value, "Per Hit", Fmt(_lightningShare.Value) + "% of it is lightning, plus the missing health bonus");
        AppendStat(sbVal, sbWeapon, "Cooldown", l => ZallarexUtils.CalculateSkillCooldown(this, l), "s");
        AppendStat(sbVal, sbWeapon, "Stamina Cost", l => ZallarexUtils.CalculateSkillManacost(this, l), "");
        // With 40% health left the enemy misses 60%, so the shown bonus is 0.6 × the level's
        // percent of max health; at 30% that reads 18%.
        sbVal.AppendLine("<color=#9ad7ff>Example: an enemy at 40% health takes " +
                         Fmt(ZallarexUtils.CalculateSkillValue(this, CurrentLevel) * 0.6f) + "% of its max health as bonus lightning.</color>");
        return FinishDescription(sbVal, sbWeapon);
    }
}

/// The Executioner's hit. Waits out the impact delay (ticked from Player.UpdateFood),
/// then strikes with weapon + lightning.
internal static class ExecutionController
{
    private static bool _active;
    private static float _timer, _reach, _radius, _missingPct, _lightningShare, _bonusCap, _bonusCapWeapon;
    private static Vector3 _dir;
    private static readonly AccessTools.FieldRef<Character, ZSyncAnimation> ZanimRef =
        AccessTools.FieldRefAccess<Character, ZSyncAnimation>("m_zanim");
    internal static void Reset() => _active = false;
    public static bool Active => _active;

    /// <summary>
    /// Stores all parameters in static fields and replaces any pending strike. The strike direction
    /// is fixed now, so turning during the delay does not move the impact point.
    /// </summary>
    public static void Begin(Player p, float impactDelay, float reach, float radius, float missingPct,
        float lightningShare, float bonusCap, float bonusCapWeapon = 0f)
    {
        _bonusCapWeapon = bonusCapWeapon;
        _timer = impactDelay; _reach = reach; _radius = radius; _missingPct = missingPct;
        _lightningShare = lightningShare; _bonusCap = bonusCap;
        var look = p.GetLookDir(); look.y = 0f;
        _dir = look.sqrMagnitude > 0.01f ? look.normalized : p.transform.forward;
        p.transform.rotation = Quaternion.LookRotation(_dir);
        PlaySwing(p);
        _active = true;
    }

    /// <summary>
    /// Uses the weapon's secondary attack animation if it has one, otherwise the primary. With no
    /// weapon or no animation nothing plays, yet the strike still lands later. Trail and start
    /// effects are parented to the player's transform.
    /// </summary>
    private static void PlaySwing(Player p)
    {
        var weapon = p.GetCurrentWeapon();
        if (weapon == null) return;
        var atk = weapon.m_shared.m_secondaryAttack;
        if (atk == null || string.IsNullOrEmpty(atk.m_attackAnimation)) atk = weapon.m_shared.m_attack;
        if (atk == null || string.IsNullOrEmpty(atk.m_attackAnimation)) return;
        ZanimRef.Invoke(p)?.SetTrigger(atk.m_attackChainLevels > 1 ? atk.m_attackAnimation + "0" : atk.m_attackAnimation);
        var t = p.transform;
        if (atk.m_trailStartEffect != null && atk.m_trailStartEffect.HasEffects())
            atk.m_trailStartEffect.Create(t.position, t.rotation, t, 1f);
        if (atk.m_startEffect != null && atk.m_startEffect.HasEffects())
            atk.m_startEffect.Create(t.position, t.rotation, t, 1f);
    }

    private static void Strike(Player p)
    {
        var center = p.transform.position + _dir * _reach;
        // The centre drops to ground height, but never more than 2 m below the player. At player
        // height 10 it becomes 8.5 over ground at 8.5, 8 over ground at 6, and 12 over ground
        // rising to 12.
        if (ZoneSystem.instance != null) center.y = Mathf.Max(center.y - 2f, ZoneSystem.instance.GetGroundHeight(center));
        Fx.PlayFirst(center, "fx_Lightning", "vfx_lightning", "vfx_HitSparks");
        GameCamera.instance?.AddShake(center, 20f, 1f, false);
        var hits = 0;
        foreach (var c in Character.GetAllCharacters())
        {
            if (c == null || c == p || c.IsDead() || !BaseAI.IsEnemy(p, c)) continue;
            var diff = c.transform.position - center;
            if (Mathf.Abs(diff.y) > 3f) continue;
            diff.y = 0f;
            if (diff.magnitude > _radius + c.GetRadius()) continue;

            // A plain 100% weapon hit. Its total is read before lightning is added, so both the
            // lightning share and the weapon-based cap scale from the weapon damage alone.
            var h = ChargeController.BuildWeaponHit(p, 100f, _dir);
            var weaponDmg = h.m_damage.GetTotalDamage();
            // Example: max health 1000, health 400 and 30% give 600 × 0.3 = 180. With weapon
            // damage 50 and the default 3× cap, the bonus becomes 150, so 50 + 150 = 200 lightning
            // is added at a 100% share.
            var bonus = Mathf.Max(0f, c.GetMaxHealth() - c.GetHealth()) * _missingPct / 100f;
            if (_bonusCap > 0f) bonus = Mathf.Min(bonus, _bonusCap);
            if (_bonusCapWeapon > 0f) bonus = Mathf.Min(bonus, weaponDmg * _bonusCapWeapon);
            h.m_damage.m_lightning += weaponDmg * _lightningShare / 100f + bonus;
            h.m_point = c.GetCenterPoint();
            // No Stagger call is made here; the hit carries only its push force and stagger
            // multiplier.
            h.m_pushForce = 40f;
            h.m_staggerMultiplier = 1.5f;
            h.m_blockable = true;
            h.m_dodgeable = true;
            c.Damage(h);
            hits++;
            if (Plugin.DebugLog.Value) Plugin.Log.LogInfo($"Thunderous Execution: {c.GetHoverName()} weapon {weaponDmg:0}, lightning {weaponDmg * _lightningShare / 100f:0} + missing-health bonus {bonus:0}");
        }
        if (hits == 0 && Plugin.DebugLog.Value) Plugin.Log.LogInfo("Thunderous Execution hit nothing");
    }

    [HarmonyPatch(typeof(Player), "UpdateFood")]
    private static class TickPatch
    {
        /// <summary>
        /// Runs the timer only for the local player while a strike is pending.
        /// </summary>
        private static void Postfix(Player __instance, float dt)
        {
            if (!_active || __instance != Player.m_localPlayer) return;
            Tick(__instance, dt);
        }
    }

    /// <summary>
    /// Death during the delay drops the strike; a delay of 0 strikes on the first tick.
    /// </summary>
    private static void Tick(Player p, float dt)
    {
        if (p.IsDead()) { _active = false; return; }
        _timer -= dt;
        if (_timer > 0f) return;
        // _active is cleared before Strike, so each Begin produces at most one strike.
        _active = false;
        Strike(p);
    }
}
