using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace ZallaRex
{
    /// <summary>Wolf howl: a pack wolf howls when it engages, and every pack wolf on the same side near it gets the
    ///          Pack Howl status. Once per engage, on a cooldown.</summary>
    internal static class PackHowlFx
    {
        // Parameter names a wolf model can carry, in preference order. AnimFor finds which exists.
        private static readonly string[] AnimChoices = { "howl", "alert", "roar", "taunt" };
        /// <summary>
        /// Keyed by prefab and storing null for models with no match, so each model's animator is
        /// scanned and logged only once.
        /// </summary>
        private static readonly Dictionary<string, string> _animOf = new();
        private static readonly AccessTools.FieldRef<Character, ZSyncAnimation> Zanim = AccessTools.FieldRefAccess<Character, ZSyncAnimation>("m_zanim");

        // World ZDO timestamp meaning "howl until then".
        internal static readonly int ZdoUntil = "ZallaRex_HowlUntil".GetStableHashCode();

        private sealed class State { public bool On; public string Prefab; public bool HadTarget; public float Next; }
        private static readonly ConditionalWeakTable<MonsterAI, State> _state = new();
        private static readonly ConditionalWeakTable<Character, object> _isWolf = new();
        private static readonly object Yes = new(), No = new();

        private static HashSet<string> _who;
        private static HashSet<string> Who()
        {
            if (_who == null)
            {
                _who = new HashSet<string>();
                foreach (var s in (MonsterAbilities.PackHowlMonsters?.Value ?? "Wolf").Split(','))
                    if (s.Trim().Length > 0) _who.Add(s.Trim());
            }
            return _who;
        }

        private static bool IsPack(Character c)
        {
            return c != null && !c.IsPlayer() &&
                _isWolf.GetValue(c, k => Who().Contains(Utils.GetPrefabName(k.gameObject)) ? Yes : No) == Yes;
        }

        internal static void Tick(MonsterAI ai)
        {
            if (MonsterAbilities.PackHowl == null || !MonsterAbilities.PackHowl.Value) return;
            // Whether a wolf takes part is decided from its prefab on its first tick and kept for
            // that AI.
            var st = _state.GetValue(ai, a =>
            {
                string nm = Utils.GetPrefabName(a.gameObject);
                return new State { On = Who().Contains(nm), Prefab = nm };
            });
            if (!st.On) return;
            var target = ai.GetTargetCreature();
            bool edge = target != null && !st.HadTarget;
            // This is updated before the cooldown and star checks. A target gained during cooldown
            // does not howl once the cooldown ends.
            st.HadTarget = target != null;
            if (!edge || Time.time < st.Next) return;
            var c = ai.GetComponent<Character>();
            if (c == null || c.IsDead() || MonsterControl.Stars(c) < MonsterAbilities.PackHowlLevel.Value) return;
            // The cooldown is set only after the star check, so a wolf below PackHowlLevel never
            // uses one up.
            st.Next = Time.time + Mathf.Max(1f, MonsterAbilities.PackHowlCooldown.Value);

            // Only models that carry a howl-like parameter get the animation trigger.
            string parm = AnimFor(c, st.Prefab);
            if (parm != null) { try { Zanim(c)?.SetTrigger(parm); } catch {} }
            // Silver ring visual, whether or not the model has a howling animation.
            try { var pkg = new ZPackage(); pkg.Write(15); pkg.Write(c.transform.position + Vector3.up * 0.2f);
                pkg.Write(1.5f); pkg.Write(new Vector3(0.75f, 0.78f, 0.82f));
                ZallaRex.Paladin.PalVisuals.SendPackage(pkg); } catch {}
            float r = Mathf.Max(1f, MonsterAbilities.PackHowlRadius.Value);
            // Only wolves on the howler's side are buffed: tamed buffs tamed and wild buffs wild.
            // The howler is within range of itself and gets the status too.
            bool tamed = c.IsTamed();
            foreach (var o in Character.GetAllCharacters())
            {
                if (o == null || o.IsDead() || !IsPack(o) || o.IsTamed() != tamed) continue;
                if (Vector3.Distance(o.transform.position, c.transform.position) > r) continue;
                // resetTime restarts the status on wolves that already have it.
                try { o.GetSEMan().AddStatusEffect(SE_ZallaRex_PackHowl.Hash, resetTime: true); } catch {}
            }
        }

        // A howling wolf howls with whichever animator trigger its model carries; many carry none.
        private static string AnimFor(Character c, string prefab)
        {
            if (_animOf.TryGetValue(prefab, out var known)) return known;
            string found = null;
            var anim = c.GetComponentInChildren<Animator>();
            if (anim != null)
                foreach (var name in AnimChoices)
                {
                    // Choices form the outer loop, so "howl" wins over "alert" regardless of their
                    // order in the animator. The animator's own casing is returned for SetTrigger.
                    foreach (var p in anim.parameters)
                        if (p.type == AnimatorControllerParameterType.Trigger && string.Equals(p.name, name, System.StringComparison.OrdinalIgnoreCase))
                        { found = p.name; break; }
                    if (found != null) break;
                }
            _animOf[prefab] = found;
            Plugin.Log.LogInfo("Howl: " + prefab + " howls with " + (found != null ? "'" + found + "'" : "no animation") + ".");
            return found;
        }

        /// <summary>Howl on demand — the Fenring's friend-howl mixes a wolf's own call in.</summary>
        internal static void PlayHowl(Character c)
        {
            string p = AnimFor(c, Utils.GetPrefabName(c.gameObject));
            if (p != null) { try { Zanim(c)?.SetTrigger(p); } catch {} }
        }

        /// <summary>Pack howl — read live, no cache to expire.</summary>
        internal static float Speed(Character c)
        {
            if (c == null || c.IsPlayer() || !IsPack(c) || ZNet.instance == null) return 1f;
            var nz = c.GetComponent<ZNetView>();
            var z = nz != null && nz.IsValid() ? nz.GetZDO() : null;
            // A missing value reads as 0, so a wolf that never howled gets no bonus.
            if (z == null || z.GetFloat(ZdoUntil, 0f) <= (float)ZNet.instance.GetTimeSeconds()) return 1f;
            // For example, PackHowlAttack 30 gives 1.3.
            return 1f + Mathf.Max(0f, MonsterAbilities.PackHowlAttack.Value) / 100f;
        }
    }
}
