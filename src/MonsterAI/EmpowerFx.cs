/*
 * Caster monsters of enough stars check once a second and give live, untamed listed minions in
 * range a short SE_ZallaRex_Empowered. On the client that owns the minion, that effect writes an
 * expiry time (network time plus its ttl) into the minion's ZDO. On compares that ZDO value with
 * network time, so the Damage and Speed multipliers can be read on any client that sees the ZDO.
 * Caster and minion flags are cached per object in weak tables, and the name lists are built once
 * from config.
 */
using HarmonyLib;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace ZallaRex
{
    internal static class EmpowerFx
    {
        /// <summary>
        /// ZDO key for the network time at which the empowerment runs out.
        /// </summary>
        internal static readonly int ZdoUntil = StringExtensionMethods.GetStableHashCode("ZallaRex_EmpowerUntil");

        private sealed class State { public bool Caster; public float Next; }

        private static readonly ConditionalWeakTable<MonsterAI, State> _state = new ConditionalWeakTable<MonsterAI, State>();
        private static readonly ConditionalWeakTable<Character, object> _minion = new ConditionalWeakTable<Character, object>();
        /// <summary>
        /// ConditionalWeakTable needs reference values, so these two objects stand for true and
        /// false and are compared by reference.
        /// </summary>
        private static readonly object Yes = new object();
        private static readonly object No = new object();

        private static HashSet<string> _casters;
        private static HashSet<string> _minions;
        /// <summary>
        /// Fills the set from the comma-separated entry, or from def when the entry is null, on
        /// first use only; later config edits are not picked up.
        /// </summary>
        private static HashSet<string> List(ref HashSet<string> set,
            BepInEx.Configuration.ConfigEntry<string> e, string def)
        {
            if (set == null)
            {
                set = new HashSet<string>();
                foreach (string s in (e?.Value ?? def).Split(','))
                    if (s.Trim().Length > 0) set.Add(s.Trim());
            }
            return set;
        }

        private static bool IsMinion(Character c)
        {
            if (c == null || c.IsPlayer()) return false;
            // Minion status is worked out once per character and cached for its lifetime.
            return _minion.GetValue(c, (Character k) =>
                List(ref _minions, MonsterAbilities.EmpowerMinionList, "Charred_Twitcher").Contains(Utils.GetPrefabName(k.gameObject))
                    ? Yes : No) == Yes;
        }

        private static bool On(Character c)
        {
            if (MonsterAbilities.EmpowerMinions == null || !MonsterAbilities.EmpowerMinions.Value) return false;
            if (!IsMinion(c)) return false;
            if (ZNet.instance == null) return false;
            ZNetView nv = c.GetComponent<ZNetView>();
            ZDO z = nv != null && nv.IsValid() ? nv.GetZDO() : null;
            // For example an expiry of 105.0 at network time 104.2 counts as empowered; a missing
            // key reads 0 and so never does.
            return z != null && z.GetFloat(ZdoUntil, 0f) > (float)ZNet.instance.GetTimeSeconds();
        }

        internal static float Damage(Character attacker, Character target, HitData hit)
        {
            if (!On(attacker)) return 1f;
            // For example EmpowerDamage 25 gives ×1.25; negative settings clamp to ×1.
            return 1f + Mathf.Max(0f, MonsterAbilities.EmpowerDamage.Value) / 100f;
        }

        internal static float Speed(Character c)
        {
            if (!On(c)) return 1f;
            // Same shape as Damage; EmpowerAttack 40 gives ×1.4.
            return 1f + Mathf.Max(0f, MonsterAbilities.EmpowerAttack.Value) / 100f;
        }

        internal static void Tick(MonsterAI ai)
        {
            if (MonsterAbilities.EmpowerMinions == null || !MonsterAbilities.EmpowerMinions.Value) return;
            State s = _state.GetValue(ai, (MonsterAI a) => new State
            {
                Caster = List(ref _casters, MonsterAbilities.EmpowerCasters, "Charred_Mage")
                    .Contains(Utils.GetPrefabName(a.gameObject))
            });
            if (!s.Caster || Time.time < s.Next) return;
            // Scans at most once a second per caster.
            s.Next = Time.time + 1f;
            Character c = ai.GetComponent<Character>();
            if (c == null || c.IsDead() || c.IsTamed() ||
                MonsterControl.Stars(c) < MonsterAbilities.EmpowerLevel.Value) return;

            // The range is floored at 1 m.
            float range = Mathf.Max(1f, MonsterAbilities.EmpowerRange.Value);
            foreach (Character m in Character.GetAllCharacters())
            {
                if (m == null || m.IsDead() || m.IsTamed() || !IsMinion(m)) continue;
                if (Vector3.Distance(m.transform.position, c.transform.position) > range) continue;
                // With a 1 s scan and a 2 s effect, a minion that stays in range is re-added
                // before the effect lapses; a failure on one minion does not stop the loop.
                try { m.GetSEMan().AddStatusEffect(SE_ZallaRex_Empowered.Hash, true, 0, 0f, -1); }
                catch { }
            }
        }
    }

    public class SE_ZallaRex_Empowered : SE_Stats, IZallarexNoTimer
    {
        public const string SEName = "ZallaRex_Empowered";
        public static readonly int Hash = StringExtensionMethods.GetStableHashCode(SEName);

        public override void Setup(Character character)
        {
            // The fixed 2 s ttl is also the length written into the ZDO expiry.
            m_ttl = 2f;
            m_tooltip = "Empowered by a Warlock: more damage and faster attacks";
            base.Setup(character);
            // Stamped on creation and on every reset, so the ZDO expiry follows the refreshed
            // timer.
            Stamp(character);
        }

        public override void ResetTime()
        {
            base.ResetTime();
            Stamp(m_character);
        }

        private void Stamp(Character c)
        {
            try
            {
                ZNetView nv = c != null ? c.GetComponent<ZNetView>() : null;
                // Only the owner of the ZDO writes the expiry.
                if (nv != null && nv.IsValid() && nv.IsOwner() && ZNet.instance != null)
                    nv.GetZDO().Set(EmpowerFx.ZdoUntil, (float)ZNet.instance.GetTimeSeconds() + m_ttl);
            }
            catch { }
        }
    }
}
