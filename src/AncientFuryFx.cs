/*
 * Gives listed non-player monsters a fury that grows as their health drops. The fury is stored as
 * a step count on the monster's ZDO rather than in local memory. Tick runs at most four times a
 * second per AI: it recomputes the step from the health fraction, plays a howl and sends a ring
 * effect when the step rises, and keeps the status effect in step with it. Speed turns the stored
 * step count into an attack speed multiplier for callers to apply.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace ZallaRex
{
    internal static class AncientFuryFx
    {
        /// <summary>
        /// ZDO key holding the current fury step, written by Tick as 0 to 3.
        /// </summary>
        private static readonly int ZdoSteps = "ZallaRex_AncientFury".GetStableHashCode();

        /// <summary>
        /// Per-creature cache of whether its prefab is listed. Yes and No are sentinel objects
        /// because the table's values must be reference types.
        /// </summary>
        private static readonly ConditionalWeakTable<Character, object> _is =
            new ConditionalWeakTable<Character, object>();
        /// <summary>
        /// Per-AI next time Tick may act, held in a one-element array so it can be updated in
        /// place.
        /// </summary>
        private static readonly ConditionalWeakTable<MonsterAI, float[]> _next =
            new ConditionalWeakTable<MonsterAI, float[]>();
        private static readonly object Yes = new object(), No = new object();
        /// <summary>
        /// Listed prefab names, parsed from the config on first use and not reread afterwards.
        /// </summary>
        private static HashSet<string> _who;

        private static bool Is(Character c)
        {
            if (c == null || c.IsPlayer()) return false;
            if (_who == null)
            {
                _who = new HashSet<string>();
                foreach (string n in (MonsterAbilities.AncientFuryMonsters?.Value ?? "TrollFrost").Split(','))
                    if (n.Trim().Length > 0) _who.Add(n.Trim());
            }
            // The answer is cached per creature object, so a prefab's listing is decided once for
            // the life of that creature.
            return _is.GetValue(c, k => _who.Contains(Utils.GetPrefabName(k.gameObject)) ? Yes : No) == Yes;
        }

        private static int Steps(Character c)
        {
            ZNetView nv = c.GetComponent<ZNetView>();
            // Zero when the creature has no valid network view.
            return nv != null && nv.IsValid() ? nv.GetZDO().GetInt(ZdoSteps, 0) : 0;
        }

        internal static float Speed(Character c)
        {
            if (MonsterAbilities.AncientFury == null || !MonsterAbilities.AncientFury.Value || !Is(c)) return 1f;
            int steps = Steps(c);
            // With AncientFuryAttack at 10, three steps give 1 + 3 * 10 / 100 = 1.3. A negative
            // setting counts as zero.
            return steps <= 0 ? 1f
                : 1f + steps * Mathf.Max(0f, MonsterAbilities.AncientFuryAttack.Value) / 100f;
        }

        internal static void Tick(MonsterAI ai)
        {
            if (MonsterAbilities.AncientFury == null || !MonsterAbilities.AncientFury.Value) return;
            float[] next = _next.GetValue(ai, _ => new float[1]);
            // Throttle: the real work happens at most every 0.25 seconds per AI.
            if (Time.time < next[0]) return;
            next[0] = Time.time + 0.25f;

            Character c = ai.GetComponent<Character>();
            // Acts only on a listed prefab that is alive, untamed and at or above the configured
            // star level.
            if (!Is(c) || c.IsDead() || c.IsTamed() || MonsterControl.Stars(c) < MonsterAbilities.AncientFuryLevel.Value) return;
            ZNetView nv = c.GetComponent<ZNetView>();
            if (nv == null || !nv.IsValid()) return;
            ZDO zdo = nv.GetZDO();

            // Health fraction; the divisor is at least 1, so a zero max health cannot divide by
            // zero.
            float hp = c.GetHealth() / Mathf.Max(1f, c.GetMaxHealth());
            int steps = zdo.GetInt(ZdoSteps);
            // Steps only ratchet up while hurt. At 60% health the threshold gives 1, but a monster
            // that reached 3 and healed to 60% stays at 3. Only healing to 99% or more resets it
            // to 0.
            int now = hp >= 0.99f ? 0 : Mathf.Max(steps, hp <= 0.25f ? 3 : hp <= 0.5f ? 2 : hp <= 0.75f ? 1 : 0);
            SEMan sm = c.GetSEMan();
            if (now != steps)
            {
                // The ZDO is written only when the value actually changes.
                zdo.Set(ZdoSteps, now);
                if (now > steps)
                {
                    // The howl and ring play only when fury rises, never when it resets.
                    PackHowlFx.PlayHowl(c);
                    // Failures while sending the visual are swallowed, so they cannot stop the
                    // status-effect update below.
                    try
                    {
                        ZPackage pk = new ZPackage();
                        // Ring message: kind 15, a point just above the feet, size 3, then an RGB
                        // colour.
                        pk.Write(15);
                        pk.Write(c.transform.position + Vector3.up * 0.2f);
                        pk.Write(3f);
                        pk.Write(new Vector3(0.9f, 0.2f, 0.15f));
                        ZallaRex.Paladin.PalVisuals.SendPackage(pk);
                    }
                    catch { }
                }
            }
            SE_ZallaRex_AncientFury se = sm.GetStatusEffect(SE_ZallaRex_AncientFury.Hash) as SE_ZallaRex_AncientFury;
            // The effect is added only when fury is active and the effect is missing.
            if (now > 0 && se == null) se = sm.AddStatusEffect(SE_ZallaRex_AncientFury.Hash, true) as SE_ZallaRex_AncientFury;
            if (se != null)
            {
                // At zero fury an existing effect is removed and nothing else is done.
                if (now == 0) { sm.RemoveStatusEffect(SE_ZallaRex_AncientFury.Hash, true); return; }
                // Pushes the new step count into the effect's label and movement bonus.
                se.Set(now);
            }
        }
    }
}
