/*
 * Holds a listed high-star monster at one hit point. The ApplyDamage prefix passes each blow to
 * Guard. The first blow at or above the monster's current health opens a timed window: the Undying
 * status effect and a visual package are added, and the blow is scaled down. Killing blows inside
 * the window are scaled the same way. Once the window has closed, blows land in full.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using HarmonyLib;
using ZallaRex.Paladin;
using UnityEngine;

namespace ZallaRex
{
    // A high-star listed monster that would fall instead stands at 1 HP for a while: every killing blow in
    // that window is scaled away to leave one hit point.
    internal static class UndyingFx
    {
        private sealed class State
        {
            public bool On;
            public bool Used;
            public float Until;     // end of the window in which killing blows are held off
        }

        /// <summary>
        /// Per-character state held by weak reference, so a monster's spent or open window goes
        /// away with it.
        /// </summary>
        private static readonly ConditionalWeakTable<Character, State> _state = new ConditionalWeakTable<Character, State>();
        private static HashSet<string> _who;

        private static State Of(Character c)
        {
            if (_who == null)
            {
                _who = new HashSet<string>();
                foreach (string p in (MonsterAbilities.UndyingMonsters?.Value ?? "Draugr_Elite").Split(','))
                {
                    if (p.Trim().Length > 0) { _who.Add(p.Trim()); }
                }
            }
            return _state.GetValue(c, _ => new State { On = _who.Contains(Utils.GetPrefabName(c.gameObject)) });
        }

        internal static void Guard(Character c, HitData hit)
        {
            if (c == null || c.IsPlayer() || hit == null || c.IsDead() || MonsterAbilities.Undying == null || !MonsterAbilities.Undying.Value) { return; }
            State st = Of(c);
            if (!st.On || MonsterControl.Stars(c) < MonsterAbilities.UndyingLevel.Value) { return; }
            float dmg = hit.GetTotalDamage();
            float hp = c.GetHealth();
            // Example: at 50 health, a 49-damage hit passes through unchanged, while an 80-damage
            // hit goes on.
            if (dmg < hp) { return; }          // only the killing blows

            // The window counts as open only after it has been used and while time is still before
            // Until.
            bool open = st.Used && Time.time < st.Until;
            if (st.Used && !open) { return; }  // once per monster

            if (!st.Used)
            {
                st.Used = true;
                st.Until = Time.time + Mathf.Max(0.5f, MonsterAbilities.UndyingTime.Value);
                StatusEffect se = c.GetSEMan()?.AddStatusEffect(SE_ZallaRex_Undying.Hash);
                // The status effect's lifetime is overwritten with the configured time, floored at
                // half a second, and its timer is restarted.
                if (se != null) { se.m_ttl = Mathf.Max(0.5f, MonsterAbilities.UndyingTime.Value); se.ResetTime(); }
                try
                {
                    var zp = new ZPackage();
                    zp.Write(15);
                    zp.Write(c.GetCenterPoint());
                    zp.Write(1.2f);
                    zp.Write(new Vector3(0.45f, 0.10f, 0.55f));
                    PalVisuals.SendPackage(zp);
                }
                catch { }
            }

            // leave one hit point
            float keep = Mathf.Max(0f, hp - 1f);
            // Every damage type is scaled by one factor. Example: 50 health and an 80-damage blow
            // give keep = 49, a factor of 49/80 = 0.6125, and 49 damage, which leaves 1. At 1
            // health or less, keep is 0 and the blow deals nothing.
            if (dmg > 0f) { hit.m_damage.Modify(keep / dmg); }
        }
    }

    public class SE_ZallaRex_Undying : SE_Stats
    {
        public const string SEName = "ZallaRex_Undying";
        public static readonly int Hash = SEName.GetStableHashCode();

        public override string GetTooltipString() { return "Undying: refuses to fall"; }
    }

    // Runs last, after every other prefix has shaped the blow.
    [HarmonyPatch(typeof(Character), "ApplyDamage")]
    internal static class UndyingPatch
    {
        [HarmonyPriority(Priority.Last)]
        static void Prefix(Character __instance, HitData __0)
        {
            // Any exception in Guard is swallowed, so the blow then goes through as it was.
            try { UndyingFx.Guard(__instance, __0); } catch { }
        }
    }
}
