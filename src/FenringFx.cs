/*
 * Gives the configured frost-wolf monsters three extras: a night-time speed and damage multiplier,
 * a bleed from their claw hits, and a howl on first taking a target that turns nearby untamed
 * wolves onto that target. Is decides which characters qualify by prefab name and star level, and
 * every other method checks it. Tick keeps per-AI state for the Night Fury status check timer and
 * for detecting the moment a target is acquired. Speed and Damage return multipliers, and ClawFrom
 * and Rend decide and apply the bleed.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace ZallaRex
{
    /// <summary>Fenring frost wolf extras: Night Fury, Rending Claws and a friend howl that calls nearby wolves in.</summary>
    internal static class FenringFx
    {
        /// <summary>DoT hash for Rending Claws bleed. Zero leaves the claws off.</summary>
        internal static int Bleed;

        /// <summary>
        /// The qualifying prefab names are parsed once from the comma-separated config on first
        /// use, with blank entries dropped, so " Fenring ,," yields only "Fenring".
        /// </summary>
        private static HashSet<string> _who;
        internal static bool Is(Character c)
        {
            // Null and players are rejected before any lookup.
            if (c == null || c.IsPlayer()) return false;
            if (_who == null)
            {
                _who = new HashSet<string>();
                foreach (var s in (MonsterAbilities.FenringMonsters?.Value ?? "Fenring").Split(','))
                    if (s.Trim().Length > 0) _who.Add(s.Trim());
            }
            // The name match is cached per character instance, so each creature's prefab name is
            // checked once. Yes and No are sentinel objects because the table holds references.
            // The star threshold is read fresh on each call.
            bool ok = _is.GetValue(c, k => _who.Contains(Utils.GetPrefabName(k.gameObject)) ? Yes : No) == Yes;
            // Example: with FenringLevel 2, a matching creature for which Stars returns 1 gives
            // false.
            return ok && MonsterControl.Stars(c) >= MonsterAbilities.FenringLevel.Value;
        }

        // ----- Night Fury -----

        private static readonly ConditionalWeakTable<Character, object> _is = new();
        private static readonly object Yes = new(), No = new();

        /// <summary>
        /// Counts as day while there is no environment manager.
        /// </summary>
        private static bool Night => EnvMan.instance != null && EnvMan.IsNight();

        internal static float Speed(Character c)
        {
            // Returns the neutral 1 unless Night Fury is on, it is night and c qualifies. Example:
            // NightFuryAttack 25 gives 1.25, and a negative setting is clamped to 0, which gives
            // 1.
            if (MonsterAbilities.NightFury == null || !MonsterAbilities.NightFury.Value || !Night || !Is(c)) return 1f;
            return 1f + Mathf.Max(0f, MonsterAbilities.NightFuryAttack.Value) / 100f;
        }

        internal static float Damage(Character attacker, Character target, HitData hit)
        {
            // Uses the same gates as Speed, applied to the attacker, with NightFuryDamage 40
            // giving 1.4.
            if (MonsterAbilities.NightFury == null || !MonsterAbilities.NightFury.Value || !Night || !Is(attacker)) return 1f;
            return 1f + Mathf.Max(0f, MonsterAbilities.NightFuryDamage.Value) / 100f;
        }

        // ----- Rending Claws -----

        /// <summary>Whether this hit on the target comes from a Fenring's claws and should bleed.</summary>
        internal static bool ClawFrom(Character target, HitData hit)
        {
            // HitHere must accept the target and hit, and a bleed hash must be set, before the
            // option is read.
            if (!MonsterAbilities.HitHere(target, hit) || Bleed == 0) return false;
            if (MonsterAbilities.RendingClaws == null || !MonsterAbilities.RendingClaws.Value) return false;
            // A null attacker fails through Is.
            return Is(hit.GetAttacker());
        }

        /// <summary>Puts a bleed on the victim worth a share of the damage taken.</summary>
        internal static void Rend(Character p, float taken)
        {
            if (p == null || p.IsDead() || taken <= 0f) return;
            // Example: 30 damage taken with RendingPct 20 gives a bleed worth 6.
            float amount = taken * Mathf.Max(0f, MonsterAbilities.RendingPct.Value) / 100f;
            if (amount <= 0f) return;
            // The duration is RendingTime rounded and clamped to 1..60, so 0.4 becomes 1 and 90
            // becomes 60. Exceptions from the status manager are swallowed here.
            try { p.GetSEMan().AddStatusEffect(Bleed, true,
                Mathf.Clamp(Mathf.RoundToInt(MonsterAbilities.RendingTime.Value), 1, 60), amount); } catch {}
        }

        /// <summary>
        /// Per AI, this tracks whether it had a target last tick, and the earliest times for the
        /// next howl and the next Night Fury check.
        /// </summary>
        private sealed class State { public bool HadTarget; public float NextHowl, NextCheck; }
        private static readonly ConditionalWeakTable<MonsterAI, State> _state = new();
        /// <summary>
        /// The private target field and the SetAlerted method are reached by reflection. The
        /// null-conditional calls below skip them if they could not be bound.
        /// </summary>
        private static readonly System.Reflection.FieldInfo FTarget =
            AccessTools.Field(typeof(MonsterAI), "m_targetCreature");
        private static readonly System.Reflection.MethodInfo MAlert =
            AccessTools.Method(typeof(BaseAI), "SetAlerted");

        /// <summary>Tick: Night Fury SE management + friend howl.</summary>
        internal static void Tick(MonsterAI ai)
        {
            var c = ai.GetComponent<Character>();
            // Non-qualifying or dead monsters get no state.
            if (c == null || c.IsDead() || !Is(c)) return;
            var st = _state.GetValue(ai, _ => new State());

            // Night Fury — dynamic: add/remove SE based on day/night transition
            if (Time.time >= st.NextCheck)
            {
                // The status sync runs at most every 2 seconds, so the effect can trail a
                // day/night change by up to 2 s.
                st.NextCheck = Time.time + 2f;
                var se = c.GetSEMan();
                bool shouldBeOn = MonsterAbilities.NightFury.Value && Night;
                bool hasSE = se.HaveStatusEffect(SE_ZallaRex_NightFury.Hash);
                // Only changes touch the status manager: the effect is added when night begins and
                // removed quietly when night ends or the option is switched off.
                if (shouldBeOn && !hasSE)
                    se.AddStatusEffect(SE_ZallaRex_NightFury.Hash, resetTime: true);
                else if (!shouldBeOn && hasSE)
                    se.RemoveStatusEffect(SE_ZallaRex_NightFury.Hash, quiet: true);
            }

            // Friend (howl) — one howl on target-acquisition
            var target = ai.GetTargetCreature();
            // True only on the tick the AI goes from no target to a target, so losing and
            // regaining a target gives a new edge.
            bool edge = target != null && !st.HadTarget;
            // This is updated before the early return so edges stay tracked while the howl is off
            // or cooling down.
            st.HadTarget = target != null;
            // Tamed Fenrings never howl.
            if (!edge || !MonsterAbilities.FenringHowl.Value || Time.time < st.NextHowl || c.IsTamed()) return;
            st.NextHowl = Time.time + Mathf.Max(1f, MonsterAbilities.FenHowlCooldown.Value);
            // Builds a ring-visual package placed 0.2 above the Fenring with size 2.2 and hands it
            // to PalVisuals. Any failure is ignored.
            try { var pkg = new ZPackage(); pkg.Write(15); pkg.Write(c.transform.position + Vector3.up * 0.2f);
                pkg.Write(2.2f); pkg.Write(new Vector3(0.6f, 0.6f, 0.75f));
                ZallaRex.Paladin.PalVisuals.SendPackage(pkg); } catch {}
            PackHowlFx.PlayHowl(c);
            float rad = Mathf.Max(1f, MonsterAbilities.FenHowlRadius.Value);
            foreach (var other in Character.GetAllCharacters())
            {
                if (other == null || other.IsDead() || other.IsTamed()) continue;
                // Only prefabs named exactly Wolf answer, whatever the PackHowl list holds.
                if (Utils.GetPrefabName(other.gameObject) != "Wolf") continue;
                if (Vector3.Distance(other.transform.position, c.transform.position) > rad) continue;
                var nz = other.GetComponent<ZNetView>();
                var om = other.GetComponent<MonsterAI>();
                // Only wolves this instance owns and that have no target yet are redirected, so an
                // existing fight is not overridden.
                if (nz == null || !nz.IsOwner() || om == null || om.GetTargetCreature() != null) continue;
                // Each wolf gets the Fenring's target and then SetAlerted(true). Reflection errors
                // are swallowed per wolf.
                try { FTarget?.SetValue(om, target); MAlert?.Invoke(om, new object[] { true }); } catch {}
            }
        }
    }

    /// <summary>Night Fury — frost wolves hit harder, attack faster and run faster at night.</summary>
    public class SE_ZallaRex_NightFury : SE_Stats, IZallarexNoTimer
    {
        public const string SEName = "ZallaRex_NightFury";
        /// <summary>
        /// Tick adds and removes the effect by this hash.
        /// </summary>
        public static readonly int Hash = SEName.GetStableHashCode();

        public override void Setup(Character character)
        {
            // A zero lifetime gives no expiry, so the effect lasts until Tick removes it.
            m_ttl = 0f;
            // Example: NightFuryMove 20 gives 0.2. If the config entry is null, 0.15 is used.
            m_speedModifier = MonsterAbilities.NightFuryMove != null ? Mathf.Max(0f, MonsterAbilities.NightFuryMove.Value) / 100f : 0.15f;
            m_tooltip = "Night Fury: stronger and faster at night";
            base.Setup(character);
        }
    }
}
