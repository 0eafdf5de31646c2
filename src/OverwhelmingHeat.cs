/*
 * Lets fire blobs shield nearby allies from frost. Tick runs per monster AI. For a listed monster
 * with enough stars, it re-adds the Heat status effect once a second to each nearby creature that
 * qualifies. Before runs on incoming hits and scales down the frost part of a hit on any
 * non-player, non-blob creature that has the effect. The effect lasts two seconds, so it fades
 * soon after the creature leaves range or the blob stops ticking.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace ZallaRex
{
    // Blob Lava (and anything else in the same list). Every second, each creature in range that is not
    // a player, not tamed, not a blob and not her enemy gets Overwhelming Heat, which cuts the frost
    // damage it takes.
    internal static class HeatFx
    {
        /// <summary>
        /// Per-AI state: whether this monster is a listed blob, cached once, and the time of its
        /// next pulse.
        /// </summary>
        private sealed class State { public bool Blob; public float Next; }
        private static readonly ConditionalWeakTable<MonsterAI, State> _state =
            new ConditionalWeakTable<MonsterAI, State>();
        private static HashSet<string> _who;

        private static bool IsBlob(Character c)
        {
            if (_who == null)
            {
                _who = new HashSet<string>();
                foreach (string n in (MonsterAbilities.HeatMonsters?.Value ?? "BlobLava").Split(new[] { ',' }))
                    if (n.Trim().Length > 0) _who.Add(n.Trim());
            }

            // Names are matched against the prefab name, so every instance of a listed prefab
            // counts.
            return c != null && _who.Contains(c.gameObject.GetPrefabName());
        }

        internal static void Tick(MonsterAI ai)
        {
            if (MonsterAbilities.OverwhelmingHeat == null || !MonsterAbilities.OverwhelmingHeat.Value) return;
            Character c = ai.GetComponent<Character>();
            State st = _state.GetValue(ai, _ => new State { Blob = IsBlob(c) });
            // Monsters that aren't blobs leave at once; blobs pulse at most once a second.
            if (!st.Blob || Time.time < st.Next) return;
            st.Next = Time.time + 1f;

            if (c == null || c.IsDead() || c.IsTamed() ||
                MonsterControl.Stars(c) < MonsterAbilities.HeatLevel.Value) return;
            float range = Mathf.Max(1f, MonsterAbilities.HeatRange.Value);

            foreach (Character o in Character.GetAllCharacters())
            {
                // Dead, tamed and player characters never get the effect.
                if (o == null || o == c || o.IsPlayer() || o.IsDead() || o.IsTamed()) continue;
                if (IsBlob(o)) continue;
                // Skips anyone hostile to the blob, so only her own side is helped.
                if (BaseAI.IsEnemy(c, o)) continue;
                if (Vector3.Distance(o.transform.position, c.transform.position) > range) continue;
                // Re-adding the effect restarts its two-second timer.
                try { o.GetSEMan().AddStatusEffect(SE_ZallaRex_Heat.Hash, true); }
                catch { }
            }
        }

        internal static void Before(Character c, HitData hit)
        {
            if (hit == null || c == null || c.IsPlayer() || hit.m_damage.m_frost <= 0f || IsBlob(c)) return;
            if (MonsterAbilities.OverwhelmingHeat == null || !MonsterAbilities.OverwhelmingHeat.Value) return;
            if (!c.GetSEMan().HaveStatusEffect(SE_ZallaRex_Heat.Hash)) return;
            // Example: HeatPct 40 turns 100 frost damage into 60; no other damage type is changed.
            float pct = Mathf.Clamp01(MonsterAbilities.HeatPct.Value / 100f);
            hit.m_damage.m_frost *= 1f - pct;
        }
    }

    public class SE_ZallaRex_Heat : SE_Stats, IZallarexLabel, IZallarexNoTimer
    {
        public const string SEName = "ZallaRex_Heat";
        public static readonly int Hash = SEName.GetStableHashCode();

        public string Label => "-" + (MonsterAbilities.HeatPct?.Value ?? 50f).ToString("0") + "%";

        public override void Setup(Character character)
        {
            m_ttl = 2f; // only kept alive by being near the blob
            base.Setup(character);
        }

        public override string GetIconText()
        {
            return Label;
        }

        public override string GetTooltipString()
        {
            return "Overwhelming Heat: " + Label + " frost damage taken";
        }
    }
}
