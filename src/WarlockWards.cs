/*
 * Lets listed caster monsters protect listed allies from magic damage. Tick runs per monster AI,
 * and once a second a caster with enough stars refreshes Dark Aegis on each ally in its range. It
 * also picks the ally with the lowest health fraction that has no ward, and while it has a target
 * it gives that ally Ash Ward at the configured interval. Magic runs on a hit: it applies Dark
 * Aegis first and then lets the ward soak whatever magic damage remains. Both name lists are read
 * from config once, on first use.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using UnityEngine;

namespace ZallaRex
{
    // The other half of a Warlock's fight. Ash Ward: while she has a target, now and then the weakest
    // ally in reach gets a ward that soaks magic damage. Dark Aegis: allies near her take less magic
    // damage.
    internal static class WarlockWardFx
    {
        /// <summary>
        /// Per-AI state: whether this monster is a caster, the time of its next one-second tick,
        /// and the earliest time it may give its next ward.
        /// </summary>
        private sealed class State { public bool Caster; public float Next; public float NextWard; }
        private static readonly ConditionalWeakTable<MonsterAI, State> _state =
            new ConditionalWeakTable<MonsterAI, State>();
        /// <summary>
        /// Caches, per character, whether it is a listed ally; Yes and No are marker objects
        /// because the table can only hold reference values.
        /// </summary>
        private static readonly ConditionalWeakTable<Character, object> _ally =
            new ConditionalWeakTable<Character, object>();
        private static readonly object Yes = new object();
        private static readonly object No = new object();
        private static HashSet<string> _allies;
        private static HashSet<string> _casters;

        /// <summary>
        /// Fills set from the config entry, or from def when the entry is missing, only while the
        /// set is still null; later calls return the set as it was first built.
        /// </summary>
        private static HashSet<string> List(ref HashSet<string> set, ConfigEntry<string> e, string def)
        {
            if (set == null)
            {
                set = new HashSet<string>();
                foreach (string n in (e?.Value ?? def).Split(new[] { ',' }))
                    if (n.Trim().Length > 0) set.Add(n.Trim());
            }

            return set;
        }

        private static bool IsAlly(Character c)
        {
            return c != null && !c.IsPlayer() && _ally.GetValue(c, _ =>
                List(ref _allies, MonsterAbilities.CharredAllies, "Charred_Melee")
                    .Contains(c.gameObject.GetPrefabName()) ? Yes : No) == Yes;
        }

        internal static void Tick(MonsterAI ai)
        {
            if (MonsterAbilities.AshWard == null) return;
            bool ward = MonsterAbilities.AshWard.Value, aegis = MonsterAbilities.DarkAegis.Value;
            if (!ward && !aegis) return;

            // The first ward waits a random 2 to 5 seconds from when the caster is first seen.
            State st = _state.GetValue(ai, _ => new State
            {
                Caster = List(ref _casters, MonsterAbilities.EmpowerCasters, "Charred_Mage")
                    .Contains(ai.gameObject.GetPrefabName()),
                NextWard = Time.time + Random.Range(2f, 5f)
            });
            if (!st.Caster || Time.time < st.Next) return;
            st.Next = Time.time + 1f;

            Character c = ai.GetComponent<Character>();
            if (c == null || c.IsDead() || c.IsTamed() ||
                MonsterControl.Stars(c) < MonsterAbilities.EmpowerLevel.Value) return;

            Character target = null;
            // Starts above any normal health fraction so the first eligible ally is taken; any
            // lower fraction then replaces it.
            float best = 2f;
            float range = Mathf.Max(1f, MonsterAbilities.AshWardRange.Value);
            float aegisRange = Mathf.Max(1f, MonsterAbilities.DarkAegisRange.Value);
            foreach (Character o in Character.GetAllCharacters())
            {
                if (o == null || o == c || o.IsDead() || o.IsTamed() || !IsAlly(o)) continue;
                float d = Vector3.Distance(o.transform.position, c.transform.position);

                // Aegis reaches every ally in its range, warded or not, and is applied even when
                // no ward is given.
                if (aegis && d <= aegisRange)
                {
                    try { o.GetSEMan().AddStatusEffect(SE_ZallaRex_DarkAegis.Hash, true); }
                    catch { }
                }

                // Allies that already have a ward are left out, so a ward isn't replaced early.
                if (d > range || o.GetSEMan().HaveStatusEffect(SE_ZallaRex_AshWard.Hash)) continue;
                // Max health below 1 is treated as 1 to avoid dividing by zero.
                float frac = o.GetHealth() / Mathf.Max(1f, o.GetMaxHealth());
                if (frac >= best) continue;
                best = frac;
                target = o;
            }

            // Only hand out a ward while she has a target, and no more often than the set interval
            if (!ward || target == null || Time.time < st.NextWard ||
                ai.GetTargetCreature() == null) return;
            // The next ward waits at least one second, counted from this point.
            st.NextWard = Time.time + Mathf.Max(1f, MonsterAbilities.AshWardEvery.Value);

            // Example: AshWardPct 25 on an ally with 800 max health gives a ward of 200 points.
            float amount = target.GetMaxHealth() * Mathf.Max(0f, MonsterAbilities.AshWardPct.Value) / 100f;
            if (amount <= 0f) return;
            try
            {
                // The amount is passed as the level argument, capped at 30000 and rounded, and
                // SetLevel turns it back into Amount.
                target.GetSEMan().AddStatusEffect(SE_ZallaRex_AshWard.Hash, true,
                    Mathf.RoundToInt(Mathf.Min(amount, 30000f)));
            }
            catch { }
            try
            {
                // Packs a visual event placed just above the ward target and sends it through
                // PalVisuals; a failure here doesn't undo the ward.
                ZPackage pg = new ZPackage();
                pg.Write(15);
                pg.Write(target.transform.position + Vector3.up * 0.2f);
                pg.Write(1.3f);
                pg.Write(new Vector3(0.95f, 0.35f, 0.1f));
                ZallaRex.Paladin.PalVisuals.SendPackage(pg);
            }
            catch { }
        }

        // Dark Aegis scales magic damage down; Ash Ward then soaks what is left until its amount runs out
        internal static void Magic(Character c, HitData hit)
        {
            if (hit == null || c == null || c.IsPlayer() || c.IsDead() || !IsAlly(c)) return;
            SEMan sm = c.GetSEMan();

            // Runs first, so the ward only soaks the magic damage left after the aegis cut.
            if (MonsterAbilities.DarkAegis.Value && sm.HaveStatusEffect(SE_ZallaRex_DarkAegis.Hash))
                DvergrFx.ScaleMagic(hit, 1f - Mathf.Clamp01(MonsterAbilities.DarkAegisPct.Value / 100f));

            SE_ZallaRex_AshWard ward = sm.GetStatusEffect(SE_ZallaRex_AshWard.Hash) as SE_ZallaRex_AshWard;
            float m = DvergrFx.MagicOf(hit);
            if (ward == null || ward.Amount <= 0f || m <= 0f) return;
            // Example: with 65 magic damage left and a ward of 50, the ward soaks 50, the hit is
            // scaled by 15/65, and the ward drops to 0.
            float soak = Mathf.Min(ward.Amount, m);
            DvergrFx.ScaleMagic(hit, (m - soak) / m);
            ward.Amount -= soak;
            // Ends the ward once less than half a point is left, since that amount would show as
            // 0.
            if (ward.Amount <= 0.5f) MonsterAbilities.EndSoon(sm, SE_ZallaRex_AshWard.Hash);
        }
    }

    public class SE_ZallaRex_AshWard : SE_Stats, IZallarexLabel
    {
        public const string SEName = "ZallaRex_AshWard";
        public static readonly int Hash = SEName.GetStableHashCode();

        // The amount comes in as the item level passed to SetLevel
        public float Amount;
        /// <summary>
        /// Rounded to whole points for the icon.
        /// </summary>
        public string Label => Mathf.RoundToInt(Amount).ToString();

        public override void Setup(Character character)
        {
            // Lasts the configured time but at least one second, or 30 seconds before the config
            // is bound.
            m_ttl = MonsterAbilities.AshWardTime != null ? Mathf.Max(1f, MonsterAbilities.AshWardTime.Value) : 30f;
            base.Setup(character);
        }

        public override void SetLevel(int itemLevel, float skillLevel)
        {
            base.SetLevel(itemLevel, skillLevel);
            // A level of 0 or less leaves Amount unchanged.
            if (itemLevel > 0) Amount = itemLevel;
        }

        public override string GetIconText()
        {
            return Label;
        }

        public override string GetTooltipString()
        {
            return "Ash Ward: soaks " + Mathf.RoundToInt(Amount) + " more magic damage";
        }
    }

    public class SE_ZallaRex_DarkAegis : SE_Stats, IZallarexLabel, IZallarexNoTimer
    {
        public const string SEName = "ZallaRex_DarkAegis";
        public static readonly int Hash = SEName.GetStableHashCode();

        public string Label => "-" + (MonsterAbilities.DarkAegisPct?.Value ?? 35f).ToString("0") + "%";

        public override void Setup(Character character)
        {
            m_ttl = 2f; // kept alive by the caster's tick
            base.Setup(character);
        }

        public override string GetIconText()
        {
            return Label;
        }

        public override string GetTooltipString()
        {
            return "Dark Aegis: " + Label + " magic damage taken";
        }
    }
}
