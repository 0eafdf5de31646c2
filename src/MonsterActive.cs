/*
 * Runs three monster abilities, each gated by a MonsterAbilities switch and a minimum star count
 * from MonsterControl.Stars. ThornWardFx and TrollRegenFx act from a Tick that takes a MonsterAI.
 * They keep per-AI state in a ConditionalWeakTable, so an entry goes away with its creature.
 * ThornWardFx.Build picks the shaman's cast animation before any Tick, and the ward stays off
 * while Hash is 0. BruteEnrageFx is driven by hits: Hurt adds SE_ZallaRex_Enrage, whose label and
 * tooltip read Bonus live, and Speed turns the same bonus into a multiplier.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using HarmonyLib;
using ZallaRex.Paladin;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ZallaRex
{
    // ---- Greydwarf Shaman: Thorn Ward for the pack ---------------

    /// <summary>
    /// A Greydwarf Shaman in a fight wards the most-hurt of its kin nearby with a shield
    /// worth a share of that ally's max health, playing its own non-damaging cast.
    /// </summary>
    static class ThornWardFx
    {
        /// <summary>
        /// Status-effect hash used both to skip allies that are already warded and to apply the
        /// shield; while it is 0, Tick returns at once.
        /// </summary>
        internal static int Hash;
        static string _anim;

        static readonly HashSet<string> Allies = new HashSet<string> { "Greydwarf", "Greydwarf_Elite", "Greyling", "Greydwarf_Shaman" };
        static readonly AccessTools.FieldRef<Character, ZSyncAnimation> Zanim = AccessTools.FieldRefAccess<Character, ZSyncAnimation>("m_zanim");
        /// <summary>
        /// Per AI, whether it is the shaman is decided once, and Next holds the earliest time of
        /// its next try.
        /// </summary>
        static readonly ConditionalWeakTable<MonsterAI, State> _state = new ConditionalWeakTable<MonsterAI, State>();
        sealed class State { public bool Shaman; public float Next; }

        internal static void Build(Func<string, GameObject> find, Transform container)
        {
            var shaman = find("Greydwarf_Shaman")?.GetComponent<Humanoid>();
            if (shaman?.m_defaultItems == null) return;
            // Its cast is the attack that does no damage.
            foreach (var go in shaman.m_defaultItems)
            {
                var sd = go != null ? go.GetComponent<ItemDrop>()?.m_itemData?.m_shared : null;
                // Takes the first attack whose total damage is not above zero; if there is none,
                // _anim stays null and the ward is cast with no animation.
                if (sd?.m_attack != null && !(sd.m_damages.GetTotalDamage() > 0f))
                {
                    _anim = sd.m_attack.m_attackAnimation;
                    return;
                }
            }
        }

        internal static void Tick(MonsterAI ai)
        {
            if (Hash == 0 || MonsterAbilities.ThornWard == null || !MonsterAbilities.ThornWard.Value) return;
            // A new state sets its first try 2 to 5 seconds ahead, so shamans created together
            // don't all try at once.
            var st = _state.GetValue(ai, a => new State { Shaman = Utils.GetPrefabName(a.gameObject) == "Greydwarf_Shaman", Next = Time.time + UnityEngine.Random.Range(2f, 5f) });
            if (!st.Shaman || Time.time < st.Next) return;

            var self = ai.GetComponent<Character>();
            if (self == null || self.IsDead() || self.InAttack() || self.IsStaggering() || self.IsTamed()) return;
            // Below the star level it waits 5 seconds before checking again.
            if (MonsterControl.Stars(self) < MonsterAbilities.ThornWardLevel.Value) { st.Next = Time.time + 5f; return; }
            if (ai.GetTargetCreature() == null) return;     // only in a fight

            // The most-hurt kin in range that isn't warded yet.
            Character ward = null;
            // Starting at 2, above a full-health fraction of 1, lets any eligible ally be picked;
            // a strictly lower fraction wins, so on a tie the earlier ally is kept.
            float lowest = 2f;
            float range = Mathf.Max(1f, MonsterAbilities.ThornWardRange.Value);
            foreach (var other in Character.GetAllCharacters())
            {
                if (other == null || other == self || other.IsDead() || other.IsTamed()) continue;
                if (!Allies.Contains(Utils.GetPrefabName(other.gameObject))) continue;
                if (Vector3.Distance(other.transform.position, self.transform.position) > range) continue;
                if (other.GetSEMan().HaveStatusEffect(Hash)) continue;
                // The Max(1, …) keeps a zero max health from dividing by zero.
                float frac = other.GetHealth() / Mathf.Max(1f, other.GetMaxHealth());
                if (frac < lowest) { lowest = frac; ward = other; }
            }
            // With no candidate it retries in 1 second; the full cooldown starts only once an ally
            // is chosen.
            if (ward == null) { st.Next = Time.time + 1f; return; }
            st.Next = Time.time + Mathf.Max(1f, MonsterAbilities.ThornWardCooldown.Value);

            // Turns the shaman to face the ally on the flat plane; the 0.01 check skips
            // LookRotation when the two stand at almost the same spot.
            Vector3 flat = ward.transform.position - self.transform.position; flat.y = 0f;
            if (flat.sqrMagnitude > 0.01f) self.transform.rotation = Quaternion.LookRotation(flat.normalized);
            if (!string.IsNullOrEmpty(_anim))
            {
                try { Zanim(self)?.SetTrigger(_anim); } catch { }
            }

            // For example, an ally with 200 max health and ThornWardPct 25 gets a 50-point shield;
            // a negative percent gives 0.
            float shield = ward.GetMaxHealth() * Mathf.Max(0f, MonsterAbilities.ThornWardPct.Value) / 100f;
            SkillEffects.Shield(ward, Hash, shield, Mathf.Max(1f, MonsterAbilities.ThornWardTime.Value));
        }
    }

    // ---- Brute Enrage: faster the more it's hurt -----------------

    /// <summary>
    /// A brute attacks faster as it loses health: Per% faster for every 1% of its health
    /// that is gone. The effect goes on at its first wound and reads the bonus live.
    /// </summary>
    static class BruteEnrageFx
    {
        static HashSet<string> _who;
        /// <summary>
        /// Caches per creature whether it is a brute; the Yes and No objects take the place of a
        /// bool because the table needs reference values.
        /// </summary>
        static readonly ConditionalWeakTable<Character, object> _brutes = new ConditionalWeakTable<Character, object>();
        static readonly object Yes = new object();
        static readonly object No = new object();

        static bool IsBrute(Character c)
        {
            if (c == null || c.IsPlayer()) return false;
            // The name list is built once from the comma-separated setting, trimmed, with blanks
            // skipped; later edits to the setting are not seen.
            if (_who == null)
            {
                _who = new HashSet<string>();
                foreach (string w in (MonsterAbilities.BruteEnrageMonsters?.Value ?? "Greydwarf_Elite").Split(','))
                    if (w.Trim().Length > 0) _who.Add(w.Trim());
            }
            return _brutes.GetValue(c, k => _who.Contains(Utils.GetPrefabName(k.gameObject)) ? Yes : No) == Yes;
        }

        static bool On(Character c)
        {
            return MonsterAbilities.BruteEnrage != null && MonsterAbilities.BruteEnrage.Value && IsBrute(c)
                   && MonsterControl.Stars(c) >= MonsterAbilities.BruteEnrageLevel.Value;
        }

        internal static float Bonus(Character c)
        {
            if (c == null || c.IsDead()) return 0f;
            // For example, 300 of 1000 health leaves 0.7 missing; with BruteEnragePer 0.5 the
            // bonus is 0.7 × 100 × 0.5 = 35, so Speed returns 1.35.
            float missing = 1f - Mathf.Clamp01(c.GetHealth() / Mathf.Max(1f, c.GetMaxHealth()));
            return missing * 100f * Mathf.Max(0f, MonsterAbilities.BruteEnragePer.Value);
        }

        internal static float Speed(Character c)
        {
            if (!On(c)) return 1f;
            return 1f + Bonus(c) / 100f;
        }

        internal static void Hurt(Character c)
        {
            // The effect is added only when absent; it has no timer, so it stays on and its text
            // follows the live bonus.
            if (!On(c) || c.IsDead()) return;
            var sem = c.GetSEMan();
            if (sem != null && !sem.HaveStatusEffect(SE_ZallaRex_Enrage.Hash))
                sem.AddStatusEffect(SE_ZallaRex_Enrage.Hash, true, 0, 0f, -1);
        }
    }

    public class SE_ZallaRex_Enrage : SE_Stats, IZallarexLabel, IZallarexNoTimer
    {
        public const string SEName = "ZallaRex_Enrage";
        public static readonly int Hash = SEName.GetStableHashCode();

        public string Label { get { return $"+{BruteEnrageFx.Bonus(m_character):0.#}%"; } }

        public override void Setup(Character character)
        {
            // Clearing m_ttl before base.Setup runs makes the effect untimed.
            m_ttl = 0f;
            base.Setup(character);
        }

        public override string GetIconText() { return Label; }
        public override string GetTooltipString()
        {
            return $"Enrage: attacks {BruteEnrageFx.Bonus(m_character):0.#}% faster (more as it gets hurt)";
        }
    }

    // ---- Troll Regeneration --------------------------------------

    /// <summary>
    /// A troll starts healing itself once its health falls to Start%, faster below Low%,
    /// and stops again at Stop%. Checked once a second.
    /// </summary>
    static class TrollRegenFx
    {
        static HashSet<string> _who;
        static readonly ConditionalWeakTable<MonsterAI, State> _state = new ConditionalWeakTable<MonsterAI, State>();
        /// <summary>
        /// Troll caches the name match, On remembers whether healing is active, and Next limits
        /// work to once a second.
        /// </summary>
        sealed class State { public bool Troll; public bool On; public float Next; }

        internal static void Tick(MonsterAI ai)
        {
            if (MonsterAbilities.TrollRegen == null || !MonsterAbilities.TrollRegen.Value) return;
            if (_who == null)
            {
                _who = new HashSet<string>();
                foreach (string w in (MonsterAbilities.TrollRegenMonsters?.Value ?? "Troll").Split(','))
                    if (w.Trim().Length > 0) _who.Add(w.Trim());
            }
            var st = _state.GetValue(ai, a => new State { Troll = _who.Contains(Utils.GetPrefabName(a.gameObject)) });
            if (!st.Troll || Time.time < st.Next) return;
            st.Next = Time.time + 1f;

            var c = ai.GetComponent<Character>();
            if (c == null || c.IsDead() || c.IsTamed() || MonsterControl.Stars(c) < MonsterAbilities.TrollRegenLevel.Value) return;

            float max = Mathf.Max(1f, c.GetMaxHealth());
            float pct = c.GetHealth() / max * 100f;
            // Healing starts at or below Start% and stops at or above Stop%; in between it keeps
            // its last state. With Start 30 and Stop 80, a troll at 50% heals only if it was
            // already healing.
            if (!st.On && pct <= MonsterAbilities.TrollRegenStart.Value) st.On = true;
            else if (st.On && pct >= MonsterAbilities.TrollRegenStop.Value) st.On = false;

            // At or below Low% the LowPct rate is used, otherwise the normal rate. For example,
            // max health 1000 at rate 2 heals 20 each second.
            float rate = !st.On ? 0f
                       : pct <= MonsterAbilities.TrollRegenLow.Value ? MonsterAbilities.TrollRegenLowPct.Value
                       : MonsterAbilities.TrollRegenPct.Value;
            Show(c, rate);
            if (rate > 0f) c.Heal(max * rate / 100f, true);
        }

        static void Show(Character c, float rate)
        {
            // Removes the effect when the rate is 0; otherwise it adds the effect if needed and
            // stores the rate on it for display.
            var sem = c.GetSEMan(); if (sem == null) return;
            var se = sem.GetStatusEffect(SE_ZallaRex_TrollRegen.Hash) as SE_ZallaRex_TrollRegen;
            if (rate <= 0f)
            {
                if (se != null) sem.RemoveStatusEffect(SE_ZallaRex_TrollRegen.Hash, true);
                return;
            }
            if (se == null) se = sem.AddStatusEffect(SE_ZallaRex_TrollRegen.Hash, true, 0, 0f, -1) as SE_ZallaRex_TrollRegen;
            if (se != null) se.Rate = rate;
        }
    }
}
