/*
 * Defines custom status effects (a labelled or stacking buff, a stacking slow debuff, an absorb
 * shield, a heal-over-time and a damage-over-time) and a static hub that registers them, applies
 * them and routes hits and heals through Harmony hooks. Registration returns a stable int hash,
 * and callers pass that hash to Apply, Debuff, Bleed, Shield or Hot. Those helpers pack stacks,
 * duration and amount into the itemLevel and skillLevel arguments of AddStatusEffect, and each
 * effect's SetLevel unpacks them. Patch hooks Character.Damage, RPC_Damage, Heal and
 * CharacterAnimEvent so that the public listener lists can adjust damage, heals and attack
 * animation speed. Delayed hits wait in a list that Tick drains, and they are re-fired through
 * ProcHit with InProc set.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace ZallaRex
{
    // ---- status effects --------
    public class SE_ZallaRex_SkillBuff : SE_Stats
    {
        /// <summary>
        /// When set, the label replaces the stack counter on the icon entirely.
        /// </summary>
        public string Label; // player-facing status name, shown as the icon's own text
        public override string GetIconText()
        {
            if (!string.IsNullOrEmpty(Label)) return Label;
            // With no label, one stack shows the plain base text, and three stacks show "x3" on a
            // line above it.
            return Stacks <= 1 ? base.GetIconText() : $"x{Stacks}\n{base.GetIconText()}";
        }

        public int Stacks = 1; // "x2" on the icon like Frenzy
    }

    public class SE_ZallaRex_SkillDebuff : SE_Stats
    {
        /// <summary>
        /// A fresh instance starts at 0, and each SetLevel call adds to the count up to the cap.
        /// </summary>
        public int Stacks;

        // itemLevel packs stacks to add (bits 0..7), max stacks (bits 8..15) and
        // slow percent (bits 16..23); skillLevel is the duration.
        public override void SetLevel(int itemLevel, float skillLevel)
        {
            base.SetLevel(itemLevel, skillLevel);
            // Debuff(target, hash, 5, maxStacks: 3, slowPct: 20) packs 1 | 3<<8 | 20<<16, which
            // unpacks here to add 1, cap 3 and slow 0.2. Max(1, …) makes an empty add or cap field
            // count as 1.
            int add = Mathf.Max(1, itemLevel & 0x00ff);
            int cap = Mathf.Max(1, (itemLevel >> 8) & 0x00ff);
            float slow = ((itemLevel >> 16) & 0x00ff) / 100f;
            // The instance is reused, so repeated applications step the count 1, 2, 3 and then
            // hold at 3.
            Stacks = Mathf.Min(cap, Stacks + add);
            // A duration of zero or less keeps whatever ttl base.SetLevel left.
            if (skillLevel > 0f) m_ttl = skillLevel;
            // The slow is replaced on each application, not summed, so 20 percent always gives a
            // -0.2 speed modifier.
            m_speedModifier = -slow;
        }

        public override string GetIconText()
        {
            return Stacks <= 1 ? base.GetIconText() : $"x{Stacks}\n{base.GetIconText()}";
        }
    }

    /// <summary>
    /// The shield's pool is drained by Absorb whenever a shielded character takes an incoming hit.
    /// </summary>
    public class SE_ZallaRex_SkillShield : SE_Stats
    {
        // AddStatusEffect reuses the existing instance, so repeated casts add to
        // Amount (capped by Cap when set); incoming hits drain it.
        public float Amount, Cap;

        public override void SetLevel(int itemLevel, float skillLevel)
        {
            base.SetLevel(itemLevel, skillLevel);
            // The pool accumulates, so with Cap 50 two casts of 30 give 30 and then 60, clamped to
            // 50. A Cap of 0 leaves the pool uncapped.
            Amount += Mathf.Max(0f, skillLevel);
            if (Cap > 0f) Amount = Mathf.Min(Amount, Cap);
            // itemLevel is the duration in seconds, at least 1, and each cast restarts it at the
            // newest value.
            m_ttl = Mathf.Max(1, itemLevel);
            m_tooltip = $"Absorbs {Mathf.RoundToInt(Amount)} damage";
        }

        /// <summary>
        /// The icon shows the live pool, which Absorb lowers hit by hit.
        /// </summary>
        public override string GetIconText() => Mathf.RoundToInt(Amount).ToString();
    }

    public class SE_ZallaRex_SkillHot : SE_Stats
    {
        // Remaining heal, drained 1/sec at the instance's own rate (re-casting just
        // tops more in). Owner-only so MP targets don't sync twice.
        private float _left, _tick;

        public override void SetLevel(int itemLevel, float skillLevel)
        {
            base.SetLevel(itemLevel, skillLevel);
            // Re-casting adds to the remaining pool rather than replacing it.
            _left += Mathf.Max(0f, skillLevel);
            m_ttl = Mathf.Max(1, itemLevel);
        }

        public override void UpdateStatusEffect(float dt)
        {
            base.UpdateStatusEffect(dt);
            _tick += dt;
            // Time accumulates until a whole second has passed. The counter then resets to 0, so
            // any fraction over one second is dropped.
            if (_tick < 1f || m_character == null || m_character.IsDead() || _left <= 0f) return;
            _tick = 0f;
            // Each tick takes the pool divided by the seconds left, with a floor of 1. A pool of
            // 60 with 10 s left heals 6, and the last second divides by 1, so it releases the
            // whole remainder.
            float per = _left / Mathf.Max(1f, GetRemaningTime());
            _left -= per;
            var nv = m_character.GetComponent<ZNetView>();
            // The pool drains on every client that runs this, but only the character's owner calls
            // Heal.
            if (nv != null && nv.IsOwner()) m_character.Heal(per);
        }
    }

    public class SE_ZallaRex_SkillDot : SE_Stats
    {
        // Pooled DoT, ticked 1/sec by the owning client.
        private float _left, _tick;

        public override void SetLevel(int itemLevel, float skillLevel)
        {
            base.SetLevel(itemLevel, skillLevel);
            // Same pooling as the heal-over-time: a second bleed on the same target adds its total
            // to what is left.
            _left += Mathf.Max(0f, skillLevel);
            m_ttl = Mathf.Max(1, itemLevel);
        }

        public override void UpdateStatusEffect(float dt)
        {
            base.UpdateStatusEffect(dt);
            _tick += dt;
            if (_tick < 1f || m_character == null || m_character.IsDead() || _left <= 0f) return;
            _tick = 0f;
            // Same per-second split as the heal-over-time: 40 over 8 s deals about 5 a tick.
            float per = _left / Mathf.Max(1f, GetRemaningTime());
            _left -= per;
            var nv = m_character.GetComponent<ZNetView>();
            // Only the owner builds and applies the hit. Other clients just drain their pool.
            if (nv == null || !nv.IsOwner()) return; // single damage event, replicated
            // No attacker is set on this hit, and it carries only generic damage.
            var hit = new HitData();
            hit.m_point = m_character.GetCenterPoint();
            hit.m_dir = Vector3.up;
            hit.m_damage.m_damage = per;
            try { m_character.Damage(hit); } catch { }
        }

        public override string GetIconText() => base.GetIconText();
    }

    // Spell core plumbing: status keys, player/remote buff+debuff+DOT, enemy
    // sensing, scaled projectile hits, attack-speed effects, hit events.
    internal static class SkillEffects
    {
        /// <summary>
        /// Maps each registered hash to its display name. Registering the same id again overwrites
        /// the entry.
        /// </summary>
        private static readonly Dictionary<int, string> _names = new Dictionary<int, string>();

        internal static int Buff(string id, string display, string icon) => Add<SE_ZallaRex_SkillBuff>(id, display, icon);
        // On-player buff whose icon is an embedded art file, falling back to a skin icon.
        internal static int BuffArt(string id, string display, string file)
        {
            // Uses the same prefix as Add, so an id registered through both paths ends up with the
            // same hash.
            string key = "ZallaRex_SK_" + id;
            // GetStableHashCode gives the same value on every client, which lets the hash identify
            // the effect across the network.
            int hash = key.GetStableHashCode();
            _names[hash] = display;
            GameData.AddStatusEffect<SE_ZallaRex_SkillBuff>(key, display,
                () => GameData.EmbeddedIcon(file) ?? UI.Skin.Np("dmg_fire"));
            return hash;
        }
        internal static int Debuff(string id, string display, string icon) => Add<SE_ZallaRex_SkillDebuff>(id, display, icon);
        internal static int Dot(string id, string display, string icon) => Add<SE_ZallaRex_SkillDot>(id, display, icon);

        /// <summary>
        /// Registers a status effect of type T under the prefixed key and returns its hash for
        /// later Apply, Debuff, Shield and Hot calls.
        /// </summary>
        internal static int Add<T>(string id, string display, string icon) where T : StatusEffect
        {
            string key = "ZallaRex_SK_" + id;
            int hash = key.GetStableHashCode();
            _names[hash] = display;
            GameData.AddStatusEffect<T>(key, display, () => UI.Skin.Np(icon));
            return hash;
        }

        #region Player buffs
        /// <summary>
        /// Returns null when there is no local player, when adding fails or when the existing
        /// effect is not a SkillBuff. Every call restarts the timer at seconds and replaces
        /// speedPct, so 15 becomes a 0.15 modifier.
        /// </summary>
        internal static SE_ZallaRex_SkillBuff Apply(int hash, float seconds, int addStacks = 1, int maxStacks = 1,
            string stat = null, float speedPct = 0f)
        {
            var me = Player.m_localPlayer;
            var sem = me != null ? me.GetSEMan() : null;
            if (sem == null) return null;
            var se = sem.GetStatusEffect(hash) as SE_ZallaRex_SkillBuff;
            if (se == null)
            {
                se = sem.AddStatusEffect(hash, true) as SE_ZallaRex_SkillBuff;
                if (se == null) return null;
                // Starting a new effect from 0 means the first call yields addStacks instead of 1
                // + addStacks.
                se.Stacks = 0;
            }
            // The lower bound of 1 means a negative addStacks never empties the effect. With
            // maxStacks 3, calls step 1, 2, 3, 3.
            se.Stacks = Mathf.Clamp(se.Stacks + addStacks, 1, Mathf.Max(1, maxStacks));
            se.m_ttl = seconds;
            se.ResetTime();
            if (stat != null) se.m_tooltip = stat;
            se.m_speedModifier = speedPct / 100f;
            return se;
        }
        #endregion

        #region Reads: stacks and presence of an effect

        /// <summary>
        /// Returns 0 for a null character or a missing effect. It returns the raw count for a buff,
        /// at least 1 for a debuff, and 1 for any other effect type.
        /// </summary>
        internal static int Stacks(Character c, int hash)
        {
            var sem = c != null ? c.GetSEMan() : null;
            var se = sem != null ? sem.GetStatusEffect(hash) : null;
            if (se is SE_ZallaRex_SkillBuff b) return b.Stacks;
            if (se is SE_ZallaRex_SkillDebuff d) return Mathf.Max(1, d.Stacks);
            return se != null ? 1 : 0;
        }

        internal static bool Has(Character c, int hash) => Stacks(c, hash) > 0;
        internal static bool Mine(int hash) => Has(Player.m_localPlayer, hash);
        internal static void Remove(Character c, int hash)
        {
            // Both the null-conditionals and the catch make removal a silent no-op on failure.
            try { c?.GetSEMan()?.RemoveStatusEffect(hash, true); } catch { }
        }
        #endregion

        #region Debuff / DOT / Bleed on enemies (owner-applied like vanilla AttackEffects)
        internal static void Debuff(Character target, int hash, float seconds, int maxStacks = 1, float slowPct = 0f)
        {
            if (target == null || target.IsDead()) return;
            // The add field is fixed at 1, so each call adds exactly one stack. Each field is
            // clamped to 0..255 so it cannot spill into the next byte.
            int attrs = 1 | (Mathf.Clamp(maxStacks, 1, 255) << 8) | (Mathf.Clamp(Mathf.RoundToInt(slowPct), 0, 255) << 16);
            // seconds becomes skillLevel, which SetLevel uses as the new ttl when it is positive.
            try { target.GetSEMan().AddStatusEffect(hash, true, attrs, seconds); } catch { }
        }

        internal static void Bleed(Character target, int hash, float total, float seconds)
        {
            if (target == null || target.IsDead() || total <= 0f) return;
            // OnBleed may rescale total and seconds by reference before they are packed.
            MagicBonuses.OnBleed(ref total, ref seconds);
            try
            {
                // itemLevel carries the duration in seconds, skillLevel the total damage
                target.GetSEMan().AddStatusEffect(hash, true,
                    Mathf.Clamp(Mathf.RoundToInt(seconds), 1, 60), total);
            }
            catch { }
        }
        #endregion

        #region Delayed hits + enemy sensing
        private sealed class Delayed { public float At; public Character Target; public HitData Hit; }
        /// <summary>
        /// Pending hits sorted by nothing. Tick scans the whole list.
        /// </summary>
        private static readonly List<Delayed> _delayed = new List<Delayed>();

        /// <summary>
        /// The flag is per thread, so setting it during one damage call is not seen by any other
        /// thread.
        /// </summary>
        [ThreadStatic]
        internal static bool InProc;

        // Re-fired later with InProc set so its own prefixes/postfixes ignore it
        internal static void Later(Character target, HitData hit, float delay)
        {
            if (target == null || hit == null) return;
            // At stores an absolute Time.time, so a delay of 0.5 fires on the first Tick at least
            // half a second later.
            _delayed.Add(new Delayed { At = Time.time + delay, Target = target, Hit = hit });
        }

        internal static void Tick()
        {
            // Walking backwards keeps RemoveAt from shifting entries that have not been visited
            // yet.
            for (int i = _delayed.Count - 1; i >= 0; i--)
            {
                var d = _delayed[i];
                if (Time.time < d.At) continue;
                // The entry is removed before the target check, so hits on dead or destroyed
                // targets are dropped rather than retried.
                _delayed.RemoveAt(i);
                if (d.Target != null && !d.Target.IsDead()) ProcHit(d.Target, d.Hit);
            }
        }

        // Damage with InProc set so listeners can ignore the echo
        internal static void ProcHit(Character target, HitData hit)
        {
            if (target == null || hit == null) return;
            // Saving and restoring the old value keeps an outer ProcHit's flag intact when calls
            // nest.
            bool old = InProc;
            InProc = true;
            try { target.Damage(hit); }
            catch { }
            finally { InProc = old; }
        }

        /// <summary>
        /// The hit points from `from` toward the target, is marked ranged and credits the local
        /// player. The caller must fill in the damage, and target must not be null.
        /// </summary>
        internal static HitData NewHit(Character target, Skills.SkillType skill, Vector3 from)
        {
            var me = Player.m_localPlayer;
            var hit = new HitData
            {
                m_point = target.GetCenterPoint(),
                m_dir = (target.transform.position - from).normalized,
                m_skill = skill,
                m_ranged = true,
            };
            hit.SetAttacker(me);
            return hit;
        }

        /// <summary>
        /// Finds characters that are alive, not players, not tamed, not the excluded character,
        /// within range of the transform position and hostile to the local player. The list is
        /// empty when there is no local player.
        /// </summary>
        internal static List<Character> EnemiesNear(Vector3 at, float range, Character except = null)
        {
            var result = new List<Character>();
            var me = Player.m_localPlayer;
            if (me == null) return result;
            foreach (var c in Character.GetAllCharacters())
            {
                if (c == null || c == me || c == except || c.IsDead() || c.IsPlayer() || c.IsTamed()) continue;
                if (Vector3.Distance(at, c.transform.position) > range) continue;
                if (!BaseAI.IsEnemy(me, c)) continue;
                result.Add(c);
            }
            return result;
        }

        // Allocation-free variant for per-frame counters. Same enemy predicate as
        // EnemiesNear above.
        internal static int CountEnemiesNear(Vector3 at, float range, Character except = null)
        {
            var me = Player.m_localPlayer;
            if (me == null) return 0;
            // Comparing squared distances avoids a square root while keeping the same boundary as
            // the Distance check.
            float r2 = range * range;
            int n = 0;
            foreach (var c in Character.GetAllCharacters())
            {
                if (c == null || c == me || c == except || c.IsDead() || c.IsPlayer() || c.IsTamed()) continue;
                if ((at - c.transform.position).sqrMagnitude > r2) continue;
                if (!BaseAI.IsEnemy(me, c)) continue;
                n++;
            }
            return n;
        }

        // Health fraction 0..1 for execute-threshold checks
        internal static float Health01(Character c) =>
            c != null && c.GetMaxHealth() > 0f ? c.GetHealth() / c.GetMaxHealth() : 1f;
        #endregion

        #region Attack speed
        /// <summary>
        /// Each provider returns a multiplier, and AttackSpeedOf multiplies them together.
        /// </summary>
        internal static readonly List<Func<Character, float>> AttackSpeed = new List<Func<Character, float>>();

        internal static float AttackSpeedOf(Character c)
        {
            float m = 1f;
            // Providers 1.2 and 1.1 give 1.32. A provider that throws is skipped, and an empty
            // list gives 1.
            foreach (var f in AttackSpeed) { try { m *= f(c); } catch { } }
            return m;
        }

        /// <summary>
        /// Remembers whether the last update saw the character attacking, so the rising edge can be
        /// detected.
        /// </summary>
        private sealed class AnimState { public bool InAttack; }
        // Keyed by the anim event component, not the character, so remote players'
        // animators are sped up wherever they're seen.
        // Weak keys so dead animators don't pin their last AnimState forever.
        private static readonly ConditionalWeakTable<CharacterAnimEvent, AnimState> _animStates = new ConditionalWeakTable<CharacterAnimEvent, AnimState>();
        /// <summary>
        /// Field accessors for the private character and animator fields on CharacterAnimEvent.
        /// </summary>
        private static readonly AccessTools.FieldRef<CharacterAnimEvent, Character> AnimChar =
            AccessTools.FieldRefAccess<CharacterAnimEvent, Character>("m_character");
        private static readonly AccessTools.FieldRef<CharacterAnimEvent, Animator> AnimAnimator =
            AccessTools.FieldRefAccess<CharacterAnimEvent, Animator>("m_animator");

        // Attack start: scale the animator speed by the attack-speed multiplier.
        private static void AnimFixedPost(CharacterAnimEvent __instance)
        {
            try
            {
                var c = AnimChar(__instance);
                if (c == null) return;
                var st = _animStates.GetOrCreateValue(__instance);
                bool inAtk = c.InAttack();
                // Scaling happens only on the update where an attack begins, so the multiplier is
                // applied once rather than compounding every frame.
                if (inAtk && !st.InAttack)
                {
                    float f = AttackSpeedOf(c);
                    if (f != 1f) { var an = AnimAnimator(__instance); if (an != null) an.speed *= f; }
                }
                st.InAttack = inAtk;
            }
            catch { }
        }

        // Keep the animator boosted after vanilla speed changes while attacking.
        private static void AnimSpeedPost(CharacterAnimEvent __instance)
        {
            try
            {
                var c = AnimChar(__instance);
                // Runs after Speed has set the animator speed, reapplying the multiplier on top
                // while an attack lasts.
                if (c == null || !c.InAttack()) return;
                float f = AttackSpeedOf(c);
                if (f != 1f) { var an = AnimAnimator(__instance); if (an != null) an.speed *= f; }
            }
            catch { }
        }
        #endregion

        internal static void Patch(Harmony h)
        {
            // Does nothing unless ZallarexSkills.On is set, in which case none of the listener
            // lists below are ever invoked.
            if (!ZallarexSkills.On) return;
            Hook(typeof(CharacterAnimEvent), "CustomFixedUpdate", null, null, nameof(AnimFixedPost));
            Hook(typeof(CharacterAnimEvent), "Speed", null, null, nameof(AnimSpeedPost));
            // Prefix and postfix on Damage(HitData) are patched separately, each with Harmony
            // priority 600.
            Hook(typeof(Character), "Damage", new[] { typeof(HitData) }, nameof(DamageHigh), null, 600);
            Hook(typeof(Character), "Damage", new[] { typeof(HitData) }, null, nameof(DamageAfter), 600);
            // On RPC_Damage the HitData is the second parameter, hence __1 in IncomingPre.
            Hook(typeof(Character), "RPC_Damage", new[] { typeof(long), typeof(HitData) }, nameof(IncomingPre), null, 600);
            Hook(typeof(Character), "Heal", new[] { typeof(float), typeof(bool) }, nameof(HealPre), null, 400);

            void Hook(Type t, string method, Type[] args, string prefix = null, string postfix = null, int priority = 400)
            {
                try
                {
                    // When argument types are given they pick the overload. Otherwise the method
                    // is looked up by name alone.
                    MethodInfo target = args != null ? AccessTools.Method(t, method, args) : AccessTools.Method(t, method);
                    if (target == null)
                    {
                        // A missing target is logged and skipped, so the remaining hooks still
                        // install.
                        Plugin.Log.LogWarning("Skill bonuses: " + t.Name + "." + method + " not found (game update?)");
                        return;
                    }
                    // The same priority applies to whichever of the prefix or postfix is supplied.
                    var pre = prefix == null ? null : new HarmonyMethod(typeof(SkillEffects), prefix) { priority = priority };
                    var post = postfix == null ? null : new HarmonyMethod(typeof(SkillEffects), postfix) { priority = priority };
                    h.Patch(target, pre, post);
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("Skill bonuses (" + t.Name + "." + method + "): " + e.Message);
                }
            }
        }

        #region Hooks for skill listeners (bleeds etc.)
        /// <summary>
        /// BeforeHit runs on the local player's hits against non-players before damage is applied.
        /// AfterHit runs afterwards with a crit flag.
        /// </summary>
        internal static readonly List<Action<Character, HitData>> BeforeHit = new List<Action<Character, HitData>>();
        internal static readonly List<Action<Character, HitData, bool>> AfterHit = new List<Action<Character, HitData, bool>>();
        /// <summary>
        /// BeforeHitOnMe sees hits the local player receives. HealTaken scales heals, DamageDealt
        /// scales hits by non-player attackers, and DamageTaken scales hits on non-players.
        /// </summary>
        internal static readonly List<Action<HitData>> BeforeHitOnMe = new List<Action<HitData>>();
        internal static readonly List<Func<Character, float>> HealTaken = new List<Func<Character, float>>();
        internal static readonly List<Func<Character, Character, HitData, float>> DamageDealt = new List<Func<Character, Character, HitData, float>>();
        internal static readonly List<Func<Character, HitData, float>> DamageTaken = new List<Func<Character, HitData, float>>();

        private static void DamageHigh(Character __instance, HitData __0)
        {
            try
            {
                if (__0 == null || __instance == null) return;
                var atk = __0.GetAttacker();
                var me = Player.m_localPlayer;
                // Hits by other players fall into neither branch.
                if (atk != null && atk == me && __instance != me && !__instance.IsPlayer())
                {
                    foreach (var f in BeforeHit) { try { f(__instance, __0); } catch { } }
                }
                else if (atk != null && !atk.IsPlayer())
                {
                    // Attacker-side damage multipliers for non-player attackers
                    float m = 1f;
                    // Multipliers 0.8 and 0.9 scale the hit by 0.72. A result of exactly 1 leaves
                    // it untouched.
                    foreach (var f in DamageDealt) { try { m *= f(atk, __instance, __0); } catch { } }
                    if (m != 1f) __0.ApplyModifier(m);
                }
            }
            catch { }
        }

        // Crit happened in an earlier postfix of Damage (Crits is ordered ahead)
        private static void DamageAfter(Character __instance, HitData __0)
        {
            try
            {
                var me = Player.m_localPlayer;
                if (__0 == null || __instance == null || me == null || __0.GetAttacker() != me
                    || __instance == me || __instance.IsPlayer()) return;
                // A crit is detected by reference equality with the HitData that Crits last
                // recorded.
                bool crit = Crits.LastCritHit == __0;
                foreach (var f in AfterHit) { try { f(__instance, __0, crit); } catch { } }
            }
            catch { }
        }
        private static void IncomingPre(Character __instance, HitData __1)
        {
            try
            {
                if (__1 == null || __instance == null) return;
                // The local player gets its listeners and shields but no DamageTaken multipliers.
                if (__instance == Player.m_localPlayer)
                {
                    foreach (var f in BeforeHitOnMe) { try { f(__1); } catch { } }
                    Absorb(__instance, __1);
                    return;
                }
                // Other players are left alone
                if (__instance.IsPlayer()) return;
                float m = 1f;
                foreach (var f in DamageTaken) { try { m *= f(__instance, __1); } catch { } }
                // Multipliers are applied before Absorb, so shields soak the already scaled
                // damage.
                if (m != 1f) __1.ApplyModifier(m);
                Absorb(__instance, __1);
            }
            catch { }
        }

        private static void Absorb(Character target, HitData hit)
        {
            var sem = target.GetSEMan();
            foreach (var se in sem.GetStatusEffects())
            {
                if (!(se is SE_ZallaRex_SkillShield s) || s.Amount <= 0f) continue;
                // A 50-damage hit on a 30 shield absorbs 30 and scales the hit by 20/50 = 0.4. A
                // 20-damage hit scales it by 0, which makes any later shield return here.
                float dmg = hit.GetTotalDamage();
                if (dmg <= 0f) return;
                float taken = Mathf.Min(dmg, s.Amount);
                s.Amount -= taken;
                hit.ApplyModifier((dmg - taken) / dmg);
                ShieldAbsorbed?.Invoke(s, taken);
                // A pool at zero gets a tiny ttl so the effect expires on the next update instead
                // of lingering empty.
                if (s.Amount <= 0f) s.m_ttl = 0.01f;
            }
        }

        /// <summary>
        /// Invoked with the shield and the amount it absorbed, and only when a handler is set.
        /// </summary>
        internal static Action<SE_ZallaRex_SkillShield, float> ShieldAbsorbed;

        // Stacking absorb shield
        internal static void Shield(Character target, int hash, float amount, float seconds)
        {
            if (target == null || target.IsDead() || amount <= 0f) return;
            // Seconds are clamped to 1..600 and sent as itemLevel, and amount is sent as
            // skillLevel, which SetLevel adds to the pool.
            try { target.GetSEMan().AddStatusEffect(hash, true, Mathf.Clamp(Mathf.RoundToInt(seconds), 1, 600), amount); } catch { }
        }

        internal static int ShieldType(string id, string display, string icon) =>
            Add<SE_ZallaRex_SkillShield>(id, display, icon);

        internal static int HotType(string id, string display, string icon) =>
            Add<SE_ZallaRex_SkillHot>(id, display, icon);

        internal static void Hot(Character target, int hash, float total, float seconds)
        {
            if (target == null || target.IsDead() || total <= 0f) return;
            // Same packing as Bleed: seconds are clamped to 1..60 as itemLevel, with the total
            // heal as skillLevel.
            try { target.GetSEMan().AddStatusEffect(hash, true, Mathf.Clamp(Mathf.RoundToInt(seconds), 1, 60), total); } catch { }
        }

        private static void HealPre(Character __instance, ref float __0)
        {
            try
            {
                float m = 1f;
                foreach (var f in HealTaken) { try { m *= f(__instance); } catch { } }
                // Scales every Heal call on any character, including ticks from the
                // heal-over-time. An amount of 10 with a 1.5 multiplier becomes 15, and an empty
                // list leaves it unchanged.
                __0 = __0 * m;
            }
            catch { }
        }
        #endregion
    }
}
