/*
 * Manually registers Harmony postfixes that let elite affixes react to animation, status and
 * attack events. Non-player animators get their speed multiplied by Affixes.AttackSpeed on the
 * first fixed update of each attack and after every Speed() call. Per-animator attack state is
 * kept in a weak table, so it goes away with the component. Every AddStatusEffect overload that
 * returns a StatusEffect passes its result and owning character to Affixes.OnStatusAdded. When the
 * local player successfully starts an attack with a magic-school weapon, the player's position
 * goes to Affixes.OnSpellCast. Patch must run once with a Harmony instance before any of this
 * takes effect, and each hook swallows its own exceptions.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace ZallaRex
{
    // Elite attack speed: the animator speed of non-player characters is scaled by their
    // affix haste, once as an attack begins and after each Speed() call. The same manual
    // patch pass also hooks status additions and attack starts for the affixes that
    // react to them.
    internal static class AffixAttackSpeedPatch
    {
        /// <summary>
        /// Reflection accessors for CharacterAnimEvent's private character and animator fields,
        /// shared by both animator postfixes.
        /// </summary>
        private static readonly AccessTools.FieldRef<CharacterAnimEvent, Character> Char =
            AccessTools.FieldRefAccess<CharacterAnimEvent, Character>("m_character");
        private static readonly AccessTools.FieldRef<CharacterAnimEvent, Animator> Anim =
            AccessTools.FieldRefAccess<CharacterAnimEvent, Animator>("m_animator");

        /// <summary>
        /// A reference type, so the entry returned by the weak table can be updated in place.
        /// </summary>
        private sealed class State { public bool InAttack; }

        // Whether each animator was already in an attack on the last pass, so the haste
        // is applied only once per attack start.
        private static readonly ConditionalWeakTable<CharacterAnimEvent, State> _state =
            new ConditionalWeakTable<CharacterAnimEvent, State>();

        /// <summary>
        /// Each patch group has its own try/catch, so a target that can't be found or patched is
        /// logged as a warning without stopping the other groups from being installed.
        /// </summary>
        internal static void Patch(Harmony h)
        {
            try
            {
                h.Patch(AccessTools.Method(typeof(CharacterAnimEvent), "CustomFixedUpdate"),
                    postfix: new HarmonyMethod(typeof(AffixAttackSpeedPatch), nameof(AfterFixedUpdate)));
                h.Patch(AccessTools.Method(typeof(CharacterAnimEvent), "Speed"),
                    postfix: new HarmonyMethod(typeof(AffixAttackSpeedPatch), nameof(AfterSpeed)));
            }
            catch (Exception ex) { Plugin.Log.LogWarning("Elite attack speed: " + ex.Message); }
            // Every AddStatusEffect overload that hands back the effect.
            foreach (var m in typeof(SEMan).GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
                if (m.Name == "AddStatusEffect" && m.ReturnType == typeof(StatusEffect))
                    try { h.Patch(m, postfix: new HarmonyMethod(typeof(AffixAttackSpeedPatch), nameof(AfterAddStatus))); }
                    catch (Exception ex) { Plugin.Log.LogWarning("Elite Resilient: " + ex.Message); }
            // Spell casts pass through Attack.Start.
            try
            {
                // AccessTools.Method returns null when no method of that name exists, which is
                // checked before patching.
                var start = AccessTools.Method(typeof(Attack), "Start");
                if (start != null) h.Patch(start, postfix: new HarmonyMethod(typeof(AffixAttackSpeedPatch), nameof(AfterAttackStart)));
            }
            catch (Exception ex) { Plugin.Log.LogWarning("Elite Mage Hunter: " + ex.Message); }
        }

        /// <summary>
        /// Runs after each CustomFixedUpdate and compares the current InAttack flag with the stored
        /// one to find the rising edge. For example, passes reading false, true, true, false, true
        /// apply the haste on the second and fifth passes only.
        /// </summary>
        private static void AfterFixedUpdate(CharacterAnimEvent __instance)
        {
            try
            {
                var ch = Char(__instance);
                if (ch == null || ch.IsPlayer()) return;
                // An animator seen for the first time gets a new State with InAttack false, so an
                // attack already in progress counts as starting on this pass.
                var st = _state.GetOrCreateValue(__instance);
                bool fighting = ch.InAttack();

                // Boost once, on the pass where the attack begins.
                if (fighting && !st.InAttack)
                {
                    float haste = Affixes.AttackSpeed(ch);
                    // A haste of exactly 1 would leave the speed unchanged, so the animator lookup
                    // is skipped.
                    if (haste != 1f)
                    {
                        var a = Anim(__instance);
                        if (a != null) a.speed *= haste;
                    }
                }
                // Stored on every pass, including passes without haste, so the next attack start
                // can still be detected.
                st.InAttack = fighting;
            }
            catch { }
        }

        /// <summary>
        /// Applies the haste after every Speed() call, whether or not an attack is in progress,
        /// with no edge check. For example, Speed setting 1 and a haste of 1.25 leave the animator
        /// at 1.25.
        /// </summary>
        private static void AfterSpeed(CharacterAnimEvent __instance)
        {
            try
            {
                var ch = Char(__instance);
                if (ch == null || ch.IsPlayer()) return;
                float haste = Affixes.AttackSpeed(ch);
                if (haste != 1f)
                {
                    var a = Anim(__instance);
                    if (a != null) a.speed *= haste;
                }
            }
            catch { }
        }

        private static readonly FieldInfo SemChar = AccessTools.Field(typeof(SEMan), "m_character");
        /// <summary>
        /// __result is the effect the overload returned, and null results are ignored. The `as`
        /// cast hands OnStatusAdded a null character if the field holds anything other than a
        /// Character.
        /// </summary>
        private static void AfterAddStatus(SEMan __instance, StatusEffect __result)
        {
            try
            {
                if (__result == null || SemChar == null) return;
                Affixes.OnStatusAdded(SemChar.GetValue(__instance) as Character, __result);
            }
            catch { }
        }

        private static readonly FieldInfo AttackChar = AccessTools.Field(typeof(Attack), "m_character");
        private static readonly FieldInfo AttackWeapon = AccessTools.Field(typeof(Attack), "m_weapon");
        /// <summary>
        /// A false __result means the attack did not start, so nothing is reported. Only the local
        /// player's attacks count, and a missing weapon is treated as SkillType.None.
        /// </summary>
        private static void AfterAttackStart(Attack __instance, bool __result)
        {
            try
            {
                if (!__result || AttackChar == null || AttackWeapon == null) return;
                var ch = AttackChar.GetValue(__instance) as Character;
                if (ch == null || ch != Player.m_localPlayer) return;
                var w = AttackWeapon.GetValue(__instance) as ItemDrop.ItemData;
                if (MagicSchools.IsMagic(w != null ? w.m_shared.m_skillType : global::Skills.SkillType.None))
                    Affixes.OnSpellCast(ch.transform.position);
            }
            catch { }
        }
    }
}
