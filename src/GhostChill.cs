/*
 * Checks many monster hit effects in one RPC_Damage patch. The prefix asks each effect whether
 * this hit is its kind and sets one bit per yes. When any bit is set, it saves the victim's health
 * and poison pool in thread-static fields. The postfix compares against those saved values and
 * applies only the effects whose condition held: health lost, or poison added. For the ghost
 * chill, Apply stacks a status effect. On a monster, the owner also writes an expiry time to the
 * ZDO, which Speed reads on any client.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using ZallaRex.Paladin;
using UnityEngine;

namespace ZallaRex
{
    // Ghost frost: a landed hit from a listed ghost chills its victim, who then attacks slower while the
    // chill lasts.
    internal static class GhostChillFx
    {
        /// <summary>
        /// Built from config on the first call to From and kept from then on.
        /// </summary>
        private static HashSet<string> _who;

        // True when the hit comes from a listed monster with enough stars.
        internal static bool From(Character target, HitData hit)
        {
            if (!MonsterAbilities.HitHere(target, hit)) { return false; }
            if (MonsterAbilities.GhostChill == null || !MonsterAbilities.GhostChill.Value) { return false; }
            Character att = hit.GetAttacker();
            if (att == null || att.IsPlayer()) { return false; }
            if (_who == null)
            {
                _who = new HashSet<string>();
                foreach (string p in (MonsterAbilities.GhostChillMonsters?.Value ?? "Ghost").Split(','))
                {
                    if (p.Trim().Length > 0) { _who.Add(p.Trim()); }
                }
            }
            // Both conditions must hold: the attacker's prefab name is in the list, and its stars
            // reach the configured level.
            return _who.Contains(Utils.GetPrefabName(att.gameObject)) && MonsterControl.Stars(att) >= MonsterAbilities.GhostChillLevel.Value;
        }

        // Stacks the chill; a non-player victim also gets a synced expiry time.
        internal static void Apply(Character p)
        {
            SEMan sm = p != null ? p.GetSEMan() : null;
            if (sm == null) { return; }
            // The chill time is floored at half a second, both here and for the ZDO expiry below.
            SE_ZallaRex_EliteDebuff.Stack(sm, SE_ZallaRex_GhostChill.Hash, Mathf.Max(0.5f, MonsterAbilities.GhostChillTime.Value));
            if (!p.IsPlayer() && ZNet.instance != null)
            {
                var zv = p.GetComponent<ZNetView>();
                // Only the owner writes the expiry. Example: a network time of 1000 s and a chill
                // of 4 s store 1004.
                if (zv != null && zv.IsValid() && zv.IsOwner()) { zv.GetZDO().Set(ZdoUntil, (float)ZNet.instance.GetTimeSeconds() + Mathf.Max(0.5f, MonsterAbilities.GhostChillTime.Value)); }
            }
        }

        /// <summary>
        /// The same hash key is written in Apply and read in Speed.
        /// </summary>
        internal static readonly int ZdoUntil = "ZallaRex_ChillUntil".GetStableHashCode();

        // Attack-speed scale for the chilled: the local player's own status effect, or a monster's synced expiry.
        internal static float Speed(Character c)
        {
            if (c == null || MonsterAbilities.GhostChillPct == null) { return 1f; }
            // Example: 30% gives a factor of 0.7. A value of 95% would give 0.05, which the clamp
            // raises to 0.1. A negative value would go above 1 and is clamped to 1.
            float drop = Mathf.Clamp(1f - MonsterAbilities.GhostChillPct.Value / 100f, 0.1f, 1f);
            if (c.IsPlayer())
            {
                // Only the local player's own status effects are checked, so any other player gets
                // 1 here.
                if (c != Player.m_localPlayer || c.GetSEMan() == null || !c.GetSEMan().HaveStatusEffect(SE_ZallaRex_GhostChill.Hash)) { return 1f; }
                return drop;
            }
            if (ZNet.instance == null) { return 1f; }
            var zv = c.GetComponent<ZNetView>();
            // A missing expiry reads as 0, so it and an expiry already past both give the normal
            // speed.
            if (zv == null || !zv.IsValid() || zv.GetZDO().GetFloat(ZdoUntil, 0f) <= (float)ZNet.instance.GetTimeSeconds()) { return 1f; }
            return drop;
        }
    }

    public class SE_ZallaRex_GhostChill : SE_ZallaRex_EliteDebuff
    {
        public const string SEName = "ZallaRex_GhostChill";
        public static readonly int Hash = SEName.GetStableHashCode();

        public override void Refresh()
        {
            // The tooltip text is rebuilt from the current config value on each Refresh.
            m_tooltip = string.Format("Chilled to the bone: you attack {0:0}% slower", MonsterAbilities.GhostChillPct.Value);
        }
    }

    // The chill rides a hit that lands; the patch prefix remembers who the hit is from and how hurt the
    // victim was, so the debuff only sticks on a successful landing.
    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    internal static class GhostChillPatch
    {
        /// <summary>
        /// These fields carry the prefix's saved values to the postfix, and __state carries the bit
        /// mask between them.
        /// </summary>
        [ThreadStatic] private static float _hp;
        [ThreadStatic] private static float _poison;
        [ThreadStatic] private static Character _attacker;

        static void Prefix(Character __instance, HitData __1, out int __state)
        {
            // The bits are: 1 ghost, 2 grave, 4 corrosion, 8 blood drain, 16 soul rend, 32 fenring
            // claw, 64 numbing bite, 128 squito, 256 grave's call. The postfix tests the same
            // values.
            __state = 0;
            try
            {
                if (GhostChillFx.From(__instance, __1)) { __state |= 1; }
                if (GraveChillFx.From(__instance, __1)) { __state |= 2; }
                if (CorrosionFx.From(__instance, __1)) { __state |= 4; }
                // Blood drain also saves the attacker, because the postfix hands the heal to it.
                if (BloodDrainFx.From(__instance, __1)) { __state |= 8; _attacker = __1.GetAttacker(); }
                if (SoulRendFx.From(__instance, __1)) { __state |= 16; }
                if (FenringFx.ClawFrom(__instance, __1)) { __state |= 32; }
                if (NumbingBiteFx.From(__instance, __1)) { __state |= 64; }
                if (SquitoFx.From(__instance, __1)) { __state |= 128; }
                if (GravesCallFx.From(__instance, __1)) { __state |= 256; }
                // The values are saved only when some effect matched, so ordinary hits pay no
                // extra cost.
                if (__state != 0) { _hp = __instance.GetHealth(); _poison = PoisonLeft(__instance); }
            }
            catch { }
        }

        // The poison effect's leftover damage pool, read before and after the hit.
        private static readonly AccessTools.FieldRef<SE_Poison, float> PoisonDamageLeft = PRef();

        private static AccessTools.FieldRef<SE_Poison, float> PRef()
        {
            // If the field cannot be found, this is null and PoisonLeft reports 0 for every
            // victim.
            try { return AccessTools.FieldRefAccess<SE_Poison, float>("m_damageLeft"); } catch { return null; }
        }

        private static float PoisonLeft(Character c)
        {
            if (!(c.GetSEMan()?.GetStatusEffect(SEMan.s_statusEffectPoison) is SE_Poison se) || PoisonDamageLeft == null) { return 0f; }
            return PoisonDamageLeft(se);
        }

        static void Postfix(Character __instance, int __state)
        {
            try
            {
                if (__state == 0) { return; }
                // Example: health goes from 100 to 95, which is below 100 − 0.01, so the hit
                // counts as landed. A blocked hit that leaves 100 does not.
                bool landed = __instance.GetHealth() < _hp - 0.01f;
                // The change in the poison pool. A positive value means this hit added poison even
                // if health did not drop yet.
                float deposited = PoisonLeft(__instance) - _poison;
                bool poisoned = deposited > 0.01f;
                if ((__state & 1) != 0 && landed) { GhostChillFx.Apply(__instance); }
                if ((__state & 2) != 0 && landed) { GraveChillFx.Apply(__instance); }
                if ((__state & 4) != 0 && (landed || poisoned)) { CorrosionFx.Apply(__instance); }
                // The amount drained equals the health the victim lost to this hit.
                if ((__state & 8) != 0 && landed) { BloodDrainFx.Drain(_attacker, _hp - __instance.GetHealth()); }
                if ((__state & 8) != 0 && poisoned) { BloodDrainFx.Poisoned(__instance, _attacker, deposited); }
                if ((__state & 16) != 0 && landed) { SoulRendFx.Apply(__instance as Player); }
                if ((__state & 32) != 0 && landed) { FenringFx.Rend(__instance, _hp - __instance.GetHealth()); }
                if ((__state & 64) != 0 && landed) { NumbingBiteFx.Apply(__instance); }
                if ((__state & 128) != 0 && landed) { SquitoFx.Sting(__instance, _hp - __instance.GetHealth()); }
                if ((__state & 256) != 0 && (landed || poisoned)) { GravesCallFx.Apply(__instance); }
                // Cleared so a later hit on this thread cannot reuse this attacker.
                _attacker = null;
            }
            catch { }
        }
    }
}
