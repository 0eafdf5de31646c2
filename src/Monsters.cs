using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using HarmonyLib;
using ZallaRex.Paladin;
using UnityEngine;

namespace ZallaRex
{
    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    static class LogCreaturesPatch
    {
        /// <summary>
        /// ZNetScene.Awake runs on every world load; the list is logged once per process.
        /// </summary>
        static bool _done;
        static void Postfix(ZNetScene __instance)
        {
            if (_done || __instance == null) return;
            _done = true;
            try
            {
                var names = new List<string>();
                // Players also carry Character, so they are left out.
                foreach (var p in __instance.m_prefabs)
                    if (p != null && p.GetComponent<Character>() != null && p.GetComponent<Player>() == null)
                        names.Add(p.name);
                names.Sort(StringComparer.OrdinalIgnoreCase);
                Plugin.Log.LogInfo($"Monster abilities: {names.Count} creatures in this game: {string.Join(", ", names)}");
            }
            catch { }
        }
    }

    // ---- Gjall Bile: debuff -------------------------------------

    public class SE_ZallaRex_GjallBile : SE_ZallaRex_EliteDebuff
    {
        public const string SEName = "ZallaRex_GjallBile";
        public static readonly int Hash = SEName.GetStableHashCode();

        public override void Refresh()
        {
            // Built from the live setting each refresh.
            m_tooltip = $"A Gjall's spit: {MonsterAbilities.GjallSpitHeal.Value:0}% less healing";
        }
    }

    // ---- Gjall Spit: bile after a Gjall's spit lands ------------

    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    static class GjallSpitPatch
    {
        /// <summary>
        /// Carries the dodge/block verdict from Prefix to Postfix of the same call. It is only
        /// trusted when __state was set on this call.
        /// </summary>
        [ThreadStatic] static bool _open;

        static void Prefix(Character __instance, HitData __1, out float __state)
        {
            // -1 marks "not a Gjall spit"; Postfix does nothing then.
            __state = -1f;
            try
            {
                if (!MonsterAbilities.IsGjallSpit(__instance, __1)) return;
                __state = __instance.GetHealth();
                // Captured before the hit resolves. Bile then applies even when the spit does no
                // damage, as long as the target wasn't dodging or blocking.
                _open = !__instance.IsDodgeInvincible() && !__instance.IsBlocking();
            }
            catch { }
        }

        static void Postfix(Character __instance, float __state)
        {
            try
            {
                if (__state < 0f || __instance == null || __instance.IsDead()) return;
                // It landed for real, or neither a dodge nor a block stopped it: bile.
                if (__instance.GetHealth() < __state - 0.01f || _open)
                    MonsterAbilities.ApplyBile(__instance);
            }
            catch { }
        }
    }

    // ---- Greyling / Greydwarf sap: a thrown haunk ----------------

    /// <summary>
    /// A Greyling or Greydwarf, on a timer and at a decent range, throws a lump of sap
    /// at its player target. On a hit it gives the Sapped effect.
    /// 
    /// Built from the Greydwarf's own thrown rock, shrunk and tinted amber: no mesh, no
    /// texture, no particle of our own to ship.
    /// </summary>
    static class SapFling
    {
        internal const string PrefabName = "ZallaRex_GreylingSap";

        /// <summary>Per monster: the damage of its own melee swipe, and the animation it
        /// plays to throw (its rock toss if it has one, else its swipe).</summary>
        sealed class Kind { public float Swipe = 5f; public string Anim = "attack"; }

        static readonly Dictionary<string, Kind> _kinds = new Dictionary<string, Kind>();
        static GameObject _glob;
        const float MinRange = 4f;   // throwing from point blank in their face is silly
        /// <summary>
        /// Flat speed in m/s; the upward speed is worked out per throw.
        /// </summary>
        const float Speed = 16f;
        /// <summary>
        /// The spawn waits this long after the trigger so the sap leaves with the animation.
        /// </summary>
        const float Windup = 0.35f;

        internal static void Build(Func<string, GameObject> find, Transform container)
        {
            // The sappers copy their own swipe (and its animation).
            foreach (string who in (MonsterAbilities.SapMonsters?.Value ?? "Greyling, Greydwarf").Split(','))
            {
                string n = who.Trim();
                var h = n.Length > 0 ? find(n)?.GetComponent<Humanoid>() : null;
                if (h == null) continue;
                var k = new Kind();
                string weaponAnim = null, throwAnim = null;
                foreach (var go in Items(h))
                {
                    var sd = go.GetComponent<ItemDrop>()?.m_itemData?.m_shared;
                    if (sd?.m_attack == null) continue;
                    // A creature that throws rocks too (a Greydwarf): the animation it plays
                    // to throw is the one to copy.
                    if (sd.m_attack.m_attackProjectile != null) { if (throwAnim == null) throwAnim = sd.m_attack.m_attackAnimation; }
                    else if (weaponAnim == null && sd.m_damages.GetTotalDamage() > 0f)
                    {
                        k.Swipe = sd.m_damages.GetTotalDamage();
                        weaponAnim = sd.m_attack.m_attackAnimation;
                    }
                }
                // Preference order: throw, then swipe, then "attack".
                k.Anim = !string.IsNullOrEmpty(throwAnim) ? throwAnim : !string.IsNullOrEmpty(weaponAnim) ? weaponAnim : "attack";
                // Keyed by the trimmed name, which must match Utils.GetPrefabName of the live
                // creature.
                _kinds[n] = k;
                Plugin.Log.LogInfo($"Sap Fling: {n} swipe {k.Swipe:0.#} damage, throws with '{k.Anim}'.");
            }

            // The Greydwarf's thrown rock is the thrown object: a projectile with its
            // speed, arc, hit and sound built in.
            Humanoid dwarf = find("Greydwarf")?.GetComponent<Humanoid>();
            GameObject thrown = null;
            if (dwarf != null)
                foreach (var go in Items(dwarf))
                {
                    var rock = go.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_attack?.m_attackProjectile;
                    if (rock != null) { thrown = rock; break; }
                }

            if (thrown == null)
            {
                Plugin.Log.LogWarning("Sap Fling: the Greydwarf's thrown rock wasn't found; no sap.");
                return;
            }
            // The rock, coloured sap: a smaller copy of the Greydwarf's own thrown object.
            _glob = UnityEngine.Object.Instantiate(thrown, container, false);
            _glob.name = PrefabName;
            _glob.transform.localScale = thrown.transform.localScale * 0.6f;
            var sap = new Color(0.95f, 0.6f, 0.12f);
            foreach (var r in _glob.GetComponentsInChildren<Renderer>(true))
            {
                var mats = r.sharedMaterials;
                for (int i = 0; i < mats.Length; i++)
                {
                    if (mats[i] == null) continue;
                    // Each material is copied, so the Greydwarf's own rock keeps its colour.
                    var m = new Material(mats[i]);
                    if (m.HasProperty("_Color")) m.color = sap;
                    if (m.HasProperty("_EmissionColor")) { m.EnableKeyword("_EMISSION"); m.SetColor("_EmissionColor", sap * 0.6f); }
                    mats[i] = m;
                }
                // The array is a copy, so it must be assigned back to take effect.
                r.sharedMaterials = mats;
            }
            ZallarexItems.AddExtraPrefab(_glob);
        }

        static IEnumerable<GameObject> Items(Humanoid h)
        {
            if (h.m_defaultItems != null) foreach (var go in h.m_defaultItems) if (go != null) yield return go;
            if (h.m_randomWeapon != null) foreach (var go in h.m_randomWeapon) if (go != null) yield return go;
        }

        static readonly ConditionalWeakTable<MonsterAI, State> _state = new ConditionalWeakTable<MonsterAI, State>();
        sealed class State { public Kind Kind; public float Next; }
        static readonly AccessTools.FieldRef<Character, ZSyncAnimation> Zanim = AccessTools.FieldRefAccess<Character, ZSyncAnimation>("m_zanim");

        internal static void Tick(MonsterAI ai)
        {
            if (_glob == null || MonsterAbilities.GreylingSap == null || !MonsterAbilities.GreylingSap.Value) return;
            // Kind is null for non-sappers and cached, so they return here every tick. The first
            // throw waits a random 1–4 s.
            var st = _state.GetValue(ai, _ => new State { Kind = _kinds.TryGetValue(Utils.GetPrefabName(ai.gameObject), out var k) ? k : null, Next = Time.time + UnityEngine.Random.Range(1f, 4f) });
            if (st.Kind == null || Time.time < st.Next) return;

            var self = ai.GetComponent<Character>();
            if (self == null || self.IsDead() || self.InAttack() || self.IsStaggering() || self.IsTamed()) return;
            // Below the star level it looks again after 5 s.
            if (MonsterControl.Stars(self) < MonsterAbilities.GreylingSapLevel.Value) { st.Next = Time.time + 5f; return; }

            var target = ai.GetTargetCreature();
            if (!(target is Player) || target.IsDead()) return;

            Vector3 from = self.GetCenterPoint();
            Vector3 to = target.GetCenterPoint();
            float gap = Vector3.Distance(from, to);
            // Out of the 4 m to Range window, it spends no cooldown and tries again next tick.
            if (gap < MinRange || gap > MonsterAbilities.GreylingSapRange.Value) return;     // no chase - use what's in range now
            // The sight line starts 0.3 m higher. If the world blocks it, there is no throw and no
            // cooldown.
            if (Physics.Linecast(from + Vector3.up * 0.3f, to, ZallaRex.Paladin.PalCombat.WorldMask, QueryTriggerInteraction.Ignore)) return;

            float cd = Mathf.Max(1f, MonsterAbilities.GreylingSapCooldown.Value);
            // ±20% jitter: a 10 s cooldown gives 8–12 s.
            st.Next = Time.time + cd * UnityEngine.Random.Range(0.8f, 1.2f);

            Vector3 flat = to - self.transform.position; flat.y = 0f;
            if (flat.sqrMagnitude > 0.01f) self.transform.rotation = Quaternion.LookRotation(flat.normalized);
            // Play THIS creature's own toss (a Greydwarf winds up its rock; a Greyling
            // plays its attack). Harmless where a rig doesn't know the trigger.
            try { Zanim(self)?.SetTrigger(st.Kind.Anim); } catch { }

            Plugin.Instance.StartCoroutine(Throw(self, target, st.Kind.Swipe));
        }

        static System.Collections.IEnumerator Throw(Character c, Character target, float swipe)
        {
            yield return new WaitForSeconds(Windup);
            // Everything is checked again after the windup; either side may have died or gone.
            if (c == null || c.IsDead() || target == null || target.IsDead() || _glob == null) yield break;
            var zn = c.GetComponent<ZNetView>();
            // Only the owner spawns the sap, so one throw makes one projectile across clients.
            if (zn == null || !zn.IsValid() || !zn.IsOwner()) yield break;

            Vector3 spawnAt = c.GetCenterPoint() + c.transform.forward * 0.4f + Vector3.up * 0.3f;
            Vector3 to = target.GetCenterPoint();
            var go = UnityEngine.Object.Instantiate(_glob, spawnAt, Quaternion.LookRotation(to - spawnAt));
            var p = go.GetComponent<Projectile>();
            if (p == null) { UnityEngine.Object.Destroy(go); yield break; }

            // A ballistic arc: cover the flat gap at Speed, and lift enough to meet the
            // target's height under the projectile's own gravity.
            Vector3 flatV = to - spawnAt; float dy = flatV.y; flatV.y = 0f;
            // Flight time is the flat distance over Speed, at least 0.15 s. For example, 12 m
            // takes 0.75 s.
            float tt = Mathf.Max(0.15f, flatV.magnitude / Speed);
            float g = p.m_gravity;
            // The vertical speed meets the height difference after tt under gravity pulling down.
            // With dy 0, tt 0.75 and gravity 10, that is 3.75 m/s up.
            Vector3 vel = flatV.normalized * Speed + Vector3.up * (dy / tt + 0.5f * g * tt);

            var hit = new HitData();
            // A 5-damage swipe at a 60% setting gives 3 blunt damage before DamageMult.
            float dmg = swipe * Mathf.Max(0f, MonsterAbilities.GreylingSapDamage.Value) / 100f * MonsterControl.DamageMult(c, swipe);
            hit.m_damage.m_blunt = dmg;
            hit.m_pushForce = 2f;
            hit.m_statusEffectHash = SE_ZallaRex_Sapped.Hash;
            hit.SetAttacker(c);

            p.Setup(c, vel, -1f, hit, c is Humanoid h ? h.GetCurrentWeapon() : null, null);
        }
    }

    // ---- Barkskin, inverted: nothing until it's hurt ------------

    /// <summary>
    /// A creature whose skin thickens as it's hurt: every Per% of its max health it loses
    /// adds a stack, each stack cuts the hits it takes by Pct% more, and the stacks fall
    /// away once no new one has come for a while.
    /// </summary>
    static class BarkSkinFx
    {
        sealed class State
        {
            public bool Dwarf;        // in MonsterAbilities.BarkSkinMonsters
            /// <summary>
            /// Ancient wins: a name on both lists is treated as ancient only.
            /// </summary>
            public bool Ancient;      // in MonsterAbilities.AncientBarkMonsters (the Abomination)
            public int Stacks;
            /// <summary>
            /// Health lost that has not yet filled a whole stack.
            /// </summary>
            public float Carry;
            /// <summary>
            /// The stacks drop to zero once a hit arrives after this time.
            /// </summary>
            public float Until;
        }

        static HashSet<string> _who;
        static HashSet<string> _ancient;

        static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Character, State> _state =
            new System.Runtime.CompilerServices.ConditionalWeakTable<Character, State>();

        static State Of(Character c)
        {
            return _state.GetValue(c, k =>
            {
                // Both lists are built together on first use; later changes to the settings are
                // not read.
                if (_who == null)
                {
                    _who = new HashSet<string>();
                    foreach (string w in (MonsterAbilities.BarkSkinMonsters?.Value ?? "Greydwarf").Split(','))
                        if (w.Trim().Length > 0) _who.Add(w.Trim());
                    _ancient = new HashSet<string>();
                    foreach (string w in (MonsterAbilities.AncientBarkMonsters?.Value ?? "Abomination").Split(','))
                        if (w.Trim().Length > 0) _ancient.Add(w.Trim());
                }
                string n = Utils.GetPrefabName(k.gameObject);
                bool ancient = _ancient.Contains(n);
                return new State { Ancient = ancient, Dwarf = !ancient && _who.Contains(n) };
            });
        }

        static bool On(Character c, State st)
        {
            if (st.Ancient) return MonsterAbilities.AncientBark != null && MonsterAbilities.AncientBark.Value
                                   && MonsterControl.Stars(c) >= MonsterAbilities.AncientBarkLevel.Value;
            return st.Dwarf && MonsterAbilities.BarkSkin != null && MonsterAbilities.BarkSkin.Value
                            && MonsterControl.Stars(c) >= MonsterAbilities.BarkSkinLevel.Value;
        }

        // Dwarf or ancient, the math below is one formula reading its own settings.
        static float Per(State st) { return st.Ancient ? MonsterAbilities.AncientBarkPer.Value : MonsterAbilities.BarkSkinPer.Value; }
        static float Pct(State st) { return st.Ancient ? MonsterAbilities.AncientBarkPct.Value : MonsterAbilities.BarkSkinPct.Value; }
        /// <summary>
        /// The window is at least 0.5 s.
        /// </summary>
        static float Secs(State st) { return Mathf.Max(0.5f, st.Ancient ? MonsterAbilities.AncientBarkTime.Value : MonsterAbilities.BarkSkinTime.Value); }

        static void Expire(State st)
        {
            // Expiry is checked lazily on the next hit. The icon's own lifetime fades separately.
            if (st.Stacks > 0 && Time.time > st.Until) { st.Stacks = 0; st.Carry = 0f; }
        }

        /// <summary>
        /// Three stacks at 15% cut 45%; the cut is capped at 100%.
        /// </summary>
        static float Cut(State st) { return Mathf.Clamp01(st.Stacks * Mathf.Max(0f, Pct(st)) / 100f); }

        /// <summary>Before the hit lands: cut it by what the creature's skin already is, and
        /// record how much health it has now.</summary>
        internal static float Before(Character c, HitData hit)
        {
            // -1 tells After to do nothing but the enrage check.
            if (c == null || c is Player || hit == null) return -1f;
            var st = Of(c); if (!On(c, st)) return -1f;
            Expire(st);
            // Only stacks from earlier hits cut this one; stacks this hit earns apply from the
            // next.
            if (st.Stacks > 0) hit.m_damage.Modify(1f - Cut(st));
            return c.GetHealth();
        }

        internal static void After(Character c, float before)
        {
            // Enrage is decided for every creature hit, whether or not Barkskin is on it.
            BruteEnrageFx.Hurt(c);
            if (before < 0f || c == null || c.IsDead()) return;
            var st = Of(c);

            float lost = before - c.GetHealth();
            // A hit that does no harm neither adds carry nor extends the timer.
            if (lost <= 0f) return;

            // The pool is at least 1% of max health, which bounds the loop. With Per 10 and 500
            // max, the pool is 50; a 120 loss adds 2 stacks and leaves a carry of 20.
            float pool = Mathf.Max(0.01f, Per(st) / 100f) * Mathf.Max(1f, c.GetMaxHealth());
            st.Carry += lost;
            int gained = 0;
            while (st.Carry >= pool) { st.Carry -= pool; gained++; }
            if (gained <= 0) return;

            st.Stacks += gained;
            // The window restarts only when a stack is gained.
            st.Until = Time.time + Secs(st);
            Show(c, st);
        }

        static void Show(Character c, State st)
        {
            var sem = c.GetSEMan(); if (sem == null) return;
            int hash = st.Ancient ? SE_ZallaRex_AncientBarkSkin.Hash : SE_ZallaRex_BarkSkin.Hash;
            var se = sem.GetStatusEffect(hash) as SE_ZallaRex_BarkSkin
                     ?? sem.AddStatusEffect(hash, true, 0, 0f, -1) as SE_ZallaRex_BarkSkin;
            if (se == null) return;
            se.Cut = Cut(st) * 100f;
            // The icon's lifetime matches the stack window and restarts with each new stack.
            se.m_ttl = Secs(st);
            se.ResetTime();
        }
    }
}
