/*
 * Lets damage-over-time ticks crit. Begin and End wrap Character.RPC_Damage and capture the
 * attacker's crit stats while the hit is handled. The AddFireDamage, AddSpiritDamage and
 * AddPoisonDamage prefixes call Added inside that window. Added blends those stats into a pool per
 * target and per dot kind; fire and spirit share the burn pool. While SE_Burning or SE_Poison
 * updates, Ticking names the character being ticked. The ApplyDamage prefix calls OnTick, which
 * rolls only during such a tick. All state is static and shared across these patches.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ZallaRex
{
    // burn and poison ticks carry no crit stats of their own, so each dot keeps a
    // damage-weighted blend of the crit chance and crit damage of the hits that fed
    // it, and every tick rolls that blend. ticks on a staggered monster always crit.
    internal static class DotCrits
    {
        /// <summary>
        /// Chance and Damage are averages weighted by the dot amount added; Weight is the total
        /// added. Damage starts at 1, meaning no bonus.
        /// </summary>
        private sealed class Pool
        {
            public float Chance;
            public float Weight;
            public float Damage = 1f;
        }

        private sealed class Dots
        {
            public Pool Burn = new Pool();
            public Pool Poison = new Pool();
        }

        private static readonly Dictionary<Character, Dots> _dots = new Dictionary<Character, Dots>();
        /// <summary>
        /// _has and the three stats are valid only between Begin and End.
        /// </summary>
        private static bool _has;
        private static float _phys, _spell, _damage;
        /// <summary>
        /// Set only while a burn or poison status effect updates. TickingPoison chooses which pool
        /// OnTick reads.
        /// </summary>
        internal static Character Ticking;
        internal static bool TickingPoison;
        /// <summary>
        /// Last character whose dot tick crit; it is never cleared here.
        /// </summary>
        internal static Character CritOn;

        internal static void Begin(HitData hit)
        {
            // Cleared first so stats from an earlier hit cannot carry over.
            _has = false;
            if (Crits.Enabled == null || !Crits.Enabled.Value || hit == null)
                return;
            _has = Crits.Of(hit.GetAttacker(), out _phys, out _spell, out _damage);
            // the school's own crit talents (Burning Soul, Inferno) reach the burns it sets
            if (_has && hit.GetAttacker() == Player.m_localPlayer) { _spell += MagicSchools.CritChanceBonus(hit); _damage += MagicSchools.CritDamageBonus(hit); }
        }

        internal static void End() { _has = false; }

        internal static void Added(Character c, float amount, bool poison)
        {
            if (c == null || amount <= 0f || Crits.Enabled == null || !Crits.Enabled.Value)
                return;
            if (!_dots.TryGetValue(c, out Dots dots))
                _dots[c] = dots = new Dots();
            int s = poison ? SEMan.s_statusEffectPoison : SEMan.s_statusEffectBurning;
            Pool p = poison ? dots.Poison : dots.Burn;
            // If the target no longer has that effect, the old pool is reset and a new dot starts
            // fresh.
            if (!c.GetSEMan().HaveStatusEffect(s))
            {
                p.Chance = 0f;
                p.Damage = 1f;
                p.Weight = 0f;
            }
            // Poison uses physical crit chance, while burns and spirit use spell chance. Dots
            // added outside a captured hit blend in as chance 0 and damage 1.
            float ch = _has ? (poison ? _phys : _spell) : 0f;
            float dm = _has ? _damage : 1f;
            // w is always above zero here because amount is positive. For example, weight 10 at
            // chance 0.2 plus amount 30 at chance 0.6 gives (2 + 18) / 40 = 0.5.
            float w = p.Weight + amount;
            p.Chance = (p.Chance * p.Weight + ch * amount) / w;
            p.Damage = (p.Damage * p.Weight + dm * amount) / w;
            p.Weight = w;
        }

        /// <summary>
        /// Acts only on damage applied to the character whose dot is ticking right now.
        /// </summary>
        internal static void OnTick(Character c, HitData hit)
        {
            if (c == null || hit == null || c != Ticking || Crits.Enabled == null || !Crits.Enabled.Value)
                return;
            if (!_dots.TryGetValue(c, out Dots dots))
                return;
            Pool p = TickingPoison ? dots.Poison : dots.Burn;
            if (p.Weight <= 0f)
                return;
            // A staggering non-player with a positive chance always crits. Every other case rolls
            // Random.value against the blended chance.
            if ((c.IsPlayer() || !c.IsStaggering() || p.Chance <= 0f) && Random.value >= p.Chance)
                return;
            // Flooring at 1 stops a blended crit from lowering the tick.
            hit.m_damage.Modify(Mathf.Max(1f, p.Damage));
            Crits.ShowCrit(c, hit.m_point, false);
            CritOn = c;
        }

        /// <summary>
        /// Unity's null check is true for destroyed characters. Their keys are gathered first,
        /// because the dictionary cannot change while it is being enumerated.
        /// </summary>
        internal static void Clean()
        {
            if (_dots.Count == 0)
                return;
            var dead = new List<Character>();
            foreach (KeyValuePair<Character, Dots> kv in _dots)
                if (kv.Key == null)
                    dead.Add(kv.Key);
            foreach (Character c in dead)
                _dots.Remove(c);
        }
    }

    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    internal static class DotCritSourcePatch
    {
        /// <summary>
        /// __1 is the HitData argument. Errors in Begin are swallowed, and the Postfix still runs
        /// End.
        /// </summary>
        private static void Prefix(HitData __1) { try { DotCrits.Begin(__1); } catch { } }
        private static void Postfix() { DotCrits.End(); }
    }

    [HarmonyPatch(typeof(Character), "AddFireDamage")]
    internal static class DotCritFirePatch
    {
        /// <summary>
        /// Fire damage feeds the burn pool.
        /// </summary>
        private static void Prefix(Character __instance, float __0) { try { DotCrits.Added(__instance, __0, false); } catch { } }
    }

    [HarmonyPatch(typeof(Character), "AddSpiritDamage")]
    internal static class DotCritSpiritPatch
    {
        /// <summary>
        /// Spirit damage also feeds the burn pool.
        /// </summary>
        private static void Prefix(Character __instance, float __0) { try { DotCrits.Added(__instance, __0, false); } catch { } }
    }

    [HarmonyPatch(typeof(Character), "AddPoisonDamage")]
    internal static class DotCritPoisonPatch
    {
        /// <summary>
        /// Poison damage feeds the poison pool.
        /// </summary>
        private static void Prefix(Character __instance, float __0) { try { DotCrits.Added(__instance, __0, true); } catch { } }
    }

    [HarmonyPatch(typeof(SE_Burning), "UpdateStatusEffect")]
    internal static class DotCritBurnTickPatch
    {
        /// <summary>
        /// Marks the burning character for the length of the update; the Postfix clears it.
        /// </summary>
        private static void Prefix(SE_Burning __instance) { DotCrits.Ticking = __instance.m_character; DotCrits.TickingPoison = false; }
        private static void Postfix() { DotCrits.Ticking = null; }
    }

    [HarmonyPatch(typeof(SE_Poison), "UpdateStatusEffect")]
    internal static class DotCritPoisonTickPatch
    {
        private static void Prefix(SE_Poison __instance) { DotCrits.Ticking = __instance.m_character; DotCrits.TickingPoison = true; }
        private static void Postfix() { DotCrits.Ticking = null; }
    }

    /// <summary>
    /// Runs on every applied hit, but OnTick returns at once unless a dot is ticking on that
    /// character.
    /// </summary>
    [HarmonyPatch(typeof(Character), "ApplyDamage")]
    internal static class DotCritApplyPatch
    {
        private static void Prefix(Character __instance, HitData __0) { try { DotCrits.OnTick(__instance, __0); } catch { } }
    }
}
