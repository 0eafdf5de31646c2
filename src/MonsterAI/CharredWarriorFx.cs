/*
 * Each monster tick gives listed charred warriors two effects. SE_ZallaRex_March is a speed buff
 * that grows while they have a target, and SE_ZallaRex_DamnedFury is added below a health
 * threshold. Listed minions within range of a living Fader become a "warlord" group and get full
 * march and fury at once. A small State is kept per MonsterAI in a weak table. A Harmony prefix
 * and postfix pair on SEMan.ApplyStatusEffectSpeedMods then stops a non-player with fury from
 * dropping below its pre-modifier speed raised by FuryMove percent.
 */
using HarmonyLib;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace ZallaRex
{
    internal static class CharredWarriorFx
    {
        /// <summary>
        /// On marks a listed warrior and Minion a listed minion. Warlord caches the last Fader
        /// search. Next and NextLook are the times of the next tick and the next search. Since is
        /// when the current fight began, or -1 when not fighting.
        /// </summary>
        private sealed class State
        {
            public bool On;
            public bool Minion;
            public bool Warlord;
            public float Next;
            public float NextLook;
            public float Since = -1f;
        }

        /// <summary>
        /// State lives only as long as its MonsterAI, so no cleanup is needed when a monster is
        /// destroyed.
        /// </summary>
        private static readonly ConditionalWeakTable<MonsterAI, State> _state = new ConditionalWeakTable<MonsterAI, State>();
        /// <summary>
        /// Reads SEMan's private m_character so Floor can tell which character the speed belongs
        /// to.
        /// </summary>
        private static readonly AccessTools.FieldRef<SEMan, Character> SEManCharacter = AccessTools.FieldRefAccess<SEMan, Character>("m_character");
        private static HashSet<string> _who;
        private static HashSet<string> _minions;

        /// <summary>
        /// Scans every character each call, with the range floored at 1 m, so Tick calls it at most
        /// every 2 s per minion.
        /// </summary>
        private static bool FaderNear(Character c)
        {
            float r = Mathf.Max(1f, MonsterAbilities.WarlordRange.Value);
            foreach (Character f in Character.GetAllCharacters())
            {
                if (f != null && !f.IsDead() && Utils.GetPrefabName(f.gameObject) == "Fader" && Vector3.Distance(f.transform.position, c.transform.position) <= r)
                    return true;
            }
            return false;
        }

        internal static void Tick(MonsterAI ai)
        {
            if (MonsterAbilities.RelentlessMarch == null) return;
            // The name lists are built once, when the first AI is seen, and never rebuilt; each
            // AI's flags are fixed at creation.
            State s = _state.GetValue(ai, (MonsterAI a) =>
            {
                if (_who == null)
                {
                    _who = new HashSet<string>();
                    foreach (string m in (MonsterAbilities.CharredWarriorMonsters?.Value ?? "Charred_Melee").Split(','))
                        if (m.Trim().Length > 0) _who.Add(m.Trim());
                }
                if (_minions == null)
                {
                    _minions = new HashSet<string>();
                    foreach (string m in (MonsterAbilities.WarlordMinions?.Value ?? "Charred_Melee").Split(','))
                        if (m.Trim().Length > 0) _minions.Add(m.Trim());
                }
                string n = Utils.GetPrefabName(a.gameObject);
                return new State { On = _who.Contains(n), Minion = _minions.Contains(n) };
            });
            // A monster on neither list is left alone, including any effects it already has.
            if (!s.On && !s.Minion) return;
            if (Time.time < s.Next) return;
            // Caps the work at four checks a second per monster.
            s.Next = Time.time + 0.25f;

            Character c = ai.GetComponent<Character>();
            if (c == null || c.IsDead() || c.IsTamed()) return;
            if (s.Minion && Time.time >= s.NextLook)
            {
                s.NextLook = Time.time + 2f;
                s.Warlord = MonsterAbilities.Warlord.Value && FaderNear(c);
            }
            bool warlord = s.Minion && s.Warlord;
            // Clears both effects when the monster is not in a warlord group and is either not a
            // listed warrior or below CharredWarriorLevel stars; a minion that leaves the Fader's
            // range ends up here and loses them.
            if (!warlord && (!s.On || MonsterControl.Stars(c) < MonsterAbilities.CharredWarriorLevel.Value))
            {
                SEMan off = c.GetSEMan();
                s.Since = -1f;
                if (off != null && off.HaveStatusEffect(SE_ZallaRex_March.Hash)) off.RemoveStatusEffect(SE_ZallaRex_March.Hash, true);
                if (off != null && off.HaveStatusEffect(SE_ZallaRex_DamnedFury.Hash)) off.RemoveStatusEffect(SE_ZallaRex_DamnedFury.Hash, true);
                return;
            }

            SEMan sem = c.GetSEMan();

            // A march needs either the RelentlessMarch setting or warlord status, and in both
            // cases a current target.
            bool fighting = sem != null && ((MonsterAbilities.RelentlessMarch.Value || warlord) && ai.GetTargetCreature() != null);
            if (!fighting)
            {
                s.Since = -1f;
                if (sem.HaveStatusEffect(SE_ZallaRex_March.Hash)) sem.RemoveStatusEffect(SE_ZallaRex_March.Hash, true);
            }
            else
            {
                if (s.Since < 0f) s.Since = Time.time;
                float per = Mathf.Max(0.1f, MonsterAbilities.MarchEvery.Value);
                // The march grows in whole steps; for example MarchEvery 2, MarchPer 5 and
                // MarchMax 25 give 7.5 s → 3 steps → 15%, and 20 s → 50% capped to 25%.
                int steps = Mathf.FloorToInt((Time.time - s.Since) / per);
                float pct = Mathf.Min(steps * Mathf.Max(0f, MonsterAbilities.MarchPer.Value), Mathf.Max(0f, MonsterAbilities.MarchMax.Value));
                if (warlord) pct = Mathf.Max(0f, MonsterAbilities.MarchMax.Value);
                SE_ZallaRex_March m = sem.GetStatusEffect(SE_ZallaRex_March.Hash) as SE_ZallaRex_March;
                // The effect is added only once pct is above zero, so the first step adds nothing;
                // an existing effect is always updated through Set.
                if (pct > 0f && m == null) m = sem.AddStatusEffect(SE_ZallaRex_March.Hash, true, 0, 0f, -1) as SE_ZallaRex_March;
                if (m != null) m.Set(pct);
            }

            // Fury applies to warlords or below FuryHealth percent of max health; for example 30%
            // of 200 means under 60.
            bool low = warlord || (MonsterAbilities.DamnedFury.Value && c.GetHealth() < c.GetMaxHealth() * Mathf.Clamp01(MonsterAbilities.FuryHealth.Value / 100f));
            bool has = sem != null && sem.HaveStatusEffect(SE_ZallaRex_DamnedFury.Hash);
            // Adding and removing only on a change keeps the effect in step with the condition
            // without re-adding it every tick.
            if (low && !has)
            {
                sem.AddStatusEffect(SE_ZallaRex_DamnedFury.Hash, true, 0, 0f, -1);
            }
            else if (!low && has)
            {
                sem.RemoveStatusEffect(SE_ZallaRex_DamnedFury.Hash, true);
            }
        }

        /// <summary>
        /// Only raises speed: for example before 5 and FuryMove 20 give a floor of 6, so a slow to
        /// 3 becomes 6 while a buff to 7 stays 7.
        /// </summary>
        internal static void Floor(SEMan sem, float before, ref float speed)
        {
            if (sem == null || !sem.HaveStatusEffect(SE_ZallaRex_DamnedFury.Hash)) return;
            Character c = SEManCharacter(sem);
            if (c == null || c.IsPlayer()) return;
            float floor = before * (1f + Mathf.Max(0f, MonsterAbilities.FuryMove.Value) / 100f);
            if (speed < floor) speed = floor;
        }
    }

    [HarmonyPatch(typeof(SEMan), "ApplyStatusEffectSpeedMods")]
    internal static class DamnedFurySpeedPatch
    {
        private static void Prefix(ref float speed, out float __state)
        {
            // Keeps the speed as it was before status modifiers for the postfix.
            __state = speed;
        }

        /// <summary>
        /// Lowest priority so the floor is applied after other postfixes have changed the speed.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(SEMan __instance, ref float speed, float __state)
        {
            // Any error leaves the speed as the other modifiers set it.
            try { CharredWarriorFx.Floor(__instance, __state, ref speed); }
            catch { }
        }
    }
}
