/*
 * Makes listed monsters roar at nearby players. MonsterAI ticks call Tick. The first time a
 * monster is seen, it gets a per-AI state recording whether it is listed and when it may first
 * roar. A listed monster with enough stars, a target and at least one living player within the
 * radius then roars on a jittered cooldown. It fires a roar-like animation trigger, which is
 * looked up once per prefab. A coroutine shouts after half a second, sending a visual package and
 * giving the Shaken slow to players in range at that moment.
 */
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using HarmonyLib;
using ZallaRex.Paladin;
using UnityEngine;

namespace ZallaRex
{
    internal static class RoarFx
    {
        /// <summary>
        /// Checked in this order; the first matching trigger wins.
        /// </summary>
        private static readonly string[] AnimChoices = { "roar", "taunt", "alert", "scream", "howl", "growl" };
        /// <summary>
        /// A null result is cached as well, so a prefab with no matching trigger is scanned only
        /// once.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, string> _animOf = new System.Collections.Generic.Dictionary<string, string>();
        private static HashSet<string> _who;

        private sealed class State
        {
            public bool On;
            public string Prefab;
            public float Next;
        }

        /// <summary>
        /// The state lives in a weak table keyed by the AI, so it goes away together with the AI
        /// object.
        /// </summary>
        private static readonly ConditionalWeakTable<MonsterAI, State> _state = new ConditionalWeakTable<MonsterAI, State>();
        private static readonly AccessTools.FieldRef<Character, ZSyncAnimation> Zanim = AccessTools.FieldRefAccess<Character, ZSyncAnimation>("m_zanim");

        internal static void Tick(MonsterAI ai)
        {
            if (MonsterAbilities.Roar == null || !MonsterAbilities.Roar.Value) { return; }
            if (_who == null)
            {
                _who = new HashSet<string>();
                foreach (string p in (MonsterAbilities.RoarMonsters?.Value ?? "Bjorn").Split(','))
                {
                    if (p.Trim().Length > 0) { _who.Add(p.Trim()); }
                }
            }
            // The prefab name and the listed flag are read once. The first roar can come 2 to 6
            // seconds after the monster is first seen.
            State st = _state.GetValue(ai, _ => { string p = Utils.GetPrefabName(ai.gameObject); return new State { On = _who.Contains(p), Prefab = p, Next = Time.time + Random.Range(2f, 6f) }; });
            if (!st.On || Time.time < st.Next) { return; }
            Character c = ai.GetComponent<Character>();
            if (c == null || c.IsDead() || c.InAttack() || c.IsStaggering() || c.IsTamed()) { return; }
            // A monster below the star level is checked again after 5 seconds, not on every tick.
            if (MonsterControl.Stars(c) < MonsterAbilities.RoarLevel.Value) { st.Next = Time.time + 5f; return; }
            // With no target, Next is left unchanged, so the check repeats on the next tick.
            if (ai.GetTargetCreature() == null) { return; }
            float radius = Mathf.Max(1f, MonsterAbilities.RoarRadius.Value);
            var near = new List<Player>();
            Player.GetPlayersInRange(c.transform.position, radius, near);
            near.RemoveAll(p => p == null || p.IsDead());
            if (near.Count == 0) { return; }
            // Example: a cooldown of 20 gives 16 to 24 seconds. The cooldown is floored at 1
            // second before the jitter.
            st.Next = Time.time + Mathf.Max(1f, MonsterAbilities.RoarCooldown.Value) * Random.Range(0.8f, 1.2f);

            string anim = AnimFor(c, st.Prefab);
            // The trigger goes through the character's ZSyncAnimation. A failure here does not
            // stop the shout.
            if (anim != null) { try { Zanim(c)?.SetTrigger(anim); } catch { } }
            Plugin.Instance.StartCoroutine(Bellow(c, radius));
        }

        private static string AnimFor(Character c, string prefab)
        {
            if (_animOf.TryGetValue(prefab, out string known)) { return known; }
            string pick = null;
            Animator anim = c.GetComponentInChildren<Animator>();
            if (anim != null)
            {
                foreach (string want in AnimChoices)
                {
                    foreach (AnimatorControllerParameter par in anim.parameters)
                    {
                        // The match ignores case, but the animator's own spelling is kept because
                        // SetTrigger uses it.
                        if (par.type == AnimatorControllerParameterType.Trigger && string.Equals(par.name, want, System.StringComparison.OrdinalIgnoreCase)) { pick = par.name; break; }
                    }
                    if (pick != null) { break; }
                }
            }
            _animOf[prefab] = pick;
            // Logged once per prefab, because of the cache above.
            Plugin.Log.LogInfo("Roar: " + prefab + " roars with " + (pick != null ? "'" + pick + "'" : "no animation (none of its triggers is roar-like)") + ".");
            return pick;
        }

        private static IEnumerator Bellow(Character c, float radius)
        {
            // wind-up beat, then the shout: a ring and the shaking
            yield return new WaitForSeconds(0.5f);
            // The monster may have died or been destroyed during the wait.
            if (c == null || c.IsDead()) { yield break; }

            try
            {
                var zp = new ZPackage();
                zp.Write(15);
                zp.Write(c.transform.position + Vector3.up * 0.2f);
                zp.Write(radius / 3f);
                zp.Write(new Vector3(0.85f, 0.55f, 0.30f));
                PalVisuals.SendPackage(zp);
            }
            catch { }

            var hit = new List<Player>();
            // Players are gathered again around the monster's current position, so the ones shaken
            // can differ from the ones who triggered the roar.
            Player.GetPlayersInRange(c.transform.position, radius, hit);
            foreach (Player p in hit)
            {
                if (p != null && !p.IsDead())
                {
                    try { p.GetSEMan().AddStatusEffect(SE_ZallaRex_Shaken.Hash); } catch { }
                }
            }
        }
    }

    public class SE_ZallaRex_Shaken : SE_Stats
    {
        public const string SEName = "ZallaRex_Shaken";
        public static readonly int Hash = SEName.GetStableHashCode();

        public override void Setup(Character character)
        {
            // The defaults of 30% and 4 s apply when config is missing. Example: 30 gives a speed
            // modifier of −0.3.
            float slow = MonsterAbilities.RoarSlow != null ? Mathf.Clamp(MonsterAbilities.RoarSlow.Value, 0f, 90f) : 30f;
            m_ttl = MonsterAbilities.RoarTime != null ? Mathf.Max(0.5f, MonsterAbilities.RoarTime.Value) : 4f;
            m_speedModifier = -slow / 100f;
            m_tooltip = string.Format("Shaken by a roar: {0:0}% slower", slow);
            // The fields are set before base.Setup so the base class sees them.
            base.Setup(character);
        }
    }
}
