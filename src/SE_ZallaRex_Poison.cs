/*
 * A status effect that builds poison stacks on a character, grouped by attacker user ID, deals
 * damage from them once per second, and applies a separately timed debuff (slower movement, weaker
 * attacks or reduced health regen) depending on the poison type. Hit parameters arrive through
 * SetLevel and are committed when SetAttacker runs, or on the next update with no attacker. The
 * network owner publishes the total stack count under a per-type ZDO key, and other instances read
 * that key for their badge and to decide when to end. The poison type is resolved once from the
 * effect's name and cached.
 */
using UnityEngine;

namespace ZallaRex
{
    // Apply on-hit poison buildup to the target and tick DOT burst on the target.
    public class SE_ZallaRex_Poison : StatusEffect, UI.IZallarexDebuff, UI.IZallarexTickRate, IZallarexLabel, IZallarexNoTimer
    {
        private Poisons.P _type;
        /// <summary>
        /// Set on the first lookup even when nothing matches, so an unmatched name is never retried
        /// and _type keeps its default value.
        /// </summary>
        private bool _typed;
        /// <summary>
        /// Seconds accumulated toward the next one-second damage tick.
        /// </summary>
        private float _tick;

        // stacks stored on the victim by attacker user-id
        private sealed class Stack
        {
            public int Count;
            public int Cap;
            public int Tier;
            public float Strength;
            public float Expire;
            public float Duration;
            public ZDOID Attacker;
        }

        /// <summary>
        /// All hits whose attacker has the same UserID share one stack entry, so its count, tier
        /// and timer belong to that attacker.
        /// </summary>
        private System.Collections.Generic.Dictionary<long, Stack> _stacks = new System.Collections.Generic.Dictionary<long, Stack>();

        // debuff-effect block (separate track from DOT)
        private float _effExpire;
        /// <summary>
        /// Percentage used by the speed, attack and regen modifiers while Time.time is before
        /// _effExpire.
        /// </summary>
        private float _effPct;

        // remote display: attacker passes params via Set*, we apply when attacker is known
        private bool _pending;
        private int _pLevel;
        private float _pSkill;

        /// <summary>
        /// Last total written to the ZDO; starting at -1 makes the owner publish on its first
        /// update, even a total of zero.
        /// </summary>
        private int _shown = -1;

        private void Type()
        {
            if (_typed) return;
            _typed = true;
            foreach (var t in Poisons.All)
                if (name == Poisons.SEName(t) || name.StartsWith(Poisons.SEName(t) + "("))
                {
                    _type = t;
                    break;
                }
        }

        internal float EffectNow => Time.time < _effExpire ? _effPct : 0f;

        public override void Setup(Character character)
        {
            // Resets every field so a reused instance starts with no stacks, no pending hit and no
            // debuff before the base setup runs.
            _stacks = new System.Collections.Generic.Dictionary<long, Stack>();
            _typed = false;
            _pending = false;
            _shown = -1;
            _tick = 0f;
            _effExpire = 0f;
            _effPct = 0f;
            base.Setup(character);
        }

        // victim: total across attackers for display
        private int Total()
        {
            int n = 0;
            // Local stacks take priority; only when there are none does it read the owner's
            // published count, and any failure there yields zero.
            if (_stacks.Count > 0)
            {
                foreach (var v in _stacks.Values) n += v.Count;
                return n;
            }

            try
            {
                Type();
                var nv = m_character?.GetComponent<ZNetView>();
                n = nv?.GetZDO()?.GetInt("zallarex_pst_" + ((int)_type).ToString(), 0) ?? 0;
            }
            catch
            {
            }

            return n;
        }

        public string Label
        {
            get
            {
                int total = Total();
                // Three stacks display as "x3"; zero or less gives an empty badge.
                return total <= 0 ? "" : "x" + total;
            }
        }

        public float RatePerSecond
        {
            get
            {
                Type();

                float sum = 0f;
                foreach (var v in _stacks.Values)
                    if (Time.time < v.Expire)
                        sum += v.Count * Poisons.StackDamage(_type, v.Tier) * v.Strength /
                               Mathf.Max(1f, v.Duration);
                return -sum;
            }
        }

        public override void SetLevel(int itemLevel, float skillLevel)
        {
            base.SetLevel(itemLevel, skillLevel);
            // Nothing is applied yet; the stored values wait for SetAttacker, or for the next
            // update.
            _pending = true;
            _pLevel = itemLevel;
            _pSkill = skillLevel;
        }
        public override void SetAttacker(Character attacker)
        {
            base.SetAttacker(attacker);
            if (_pending) AddFrom(attacker != null ? attacker.GetZDOID() : ZDOID.None);
        }

        private void AddFrom(ZDOID attacker)
        {
            _pending = false;
            Type();
            // Decode unpacks the tier, stacks to add, extra cap, strength and duration bonus from
            // the item and skill levels.
            Poisons.Decode(_pLevel, _pSkill, out int tier, out int add, out int potCap,
                out float strength, out float durBonus);
            var key = attacker.UserID;

            if (!_stacks.TryGetValue(key, out var s)) _stacks[key] = s = new Stack();

            s.Cap = Poisons.BaseCap + potCap;
            // With a cap of 10, a count of 8 plus 3 added ends at 10. The latest hit's tier and
            // strength replace earlier ones, even if they are lower.
            s.Count = Mathf.Min(s.Cap, s.Count + add);
            s.Tier = tier;
            s.Strength = strength;
            s.Attacker = attacker;
            // durBonus is a percentage: 20 makes the duration 1.2 times the base, and each hit
            // restarts the timer for the whole stack.
            s.Duration = Poisons.Duration(_type) * (1f + durBonus / 100f);
            s.Expire = Time.time + s.Duration;

            // debuff effect block (own timer, separate from DOT)
            float eff = Mathf.Min(Poisons.EffectCap(_type), Poisons.EffectPct(_type, tier) * strength);
            if (eff > 0f)
            {
                // do not downgrade an unexpired block with a weaker tier
                if (Time.time >= _effExpire || eff >= _effPct) _effPct = eff;
                _effExpire = Time.time + Poisons.EffectSeconds(_type) * (1f + durBonus / 100f);
            }

            // Clears the base time-to-live; ending is decided by the IsDone override.
            m_ttl = 0f;
        }

        public override void UpdateStatusEffect(float dt)
        {
            base.UpdateStatusEffect(dt);
            // Commits a pending hit without an attacker if SetAttacker was not called before this
            // update.
            if (_pending) AddFrom(ZDOID.None);
            if (m_character == null) return;

            var nv = m_character.GetComponent<ZNetView>();
            bool owner = nv != null && nv.IsValid() && nv.IsOwner();

            _tick += dt;
            if (_tick >= 1f)
            {
                // Subtracting keeps the remainder: with dt 2.5 one tick fires and 1.5 carries
                // over, so the next update ticks again.
                _tick -= 1f;
                // DOT ticks only on the true owner, the same instance that published the stacks
                if (owner && !m_character.IsDead()) DoTick();

                // Expired stacks are pruned on every instance, owner or not, once per tick.
                var dead = new System.Collections.Generic.List<long>();
                foreach (var kv in _stacks)
                    if (Time.time >= kv.Value.Expire) dead.Add(kv.Key);
                foreach (var k in dead) _stacks.Remove(k);
            }

            // owner is sole publisher (host and remote alike)
            if (owner)
            {
                int total = 0;
                foreach (var v in _stacks.Values) total += v.Count;
                // Writes to the ZDO only when the total changes.
                if (total != _shown)
                {
                    _shown = total;
                    try { nv.GetZDO().Set("zallarex_pst_" + ((int)_type).ToString(), total); }
                    catch
                    {
                    }
                }
            }
            // remote display mirrors the owner directly through Label
        }

        // burst per stack over 1s, scaled by the victim's resistance to poison
        private static readonly System.Reflection.MethodInfo MApply =
            HarmonyLib.AccessTools.Method(typeof(Character), "ApplyDamage");
        private static readonly System.Reflection.FieldInfo FLastHit =
            HarmonyLib.AccessTools.Field(typeof(Character), "m_lastHit");
        private void DoTick()
        {
            var mods = m_character.GetDamageModifiers(null);
            var m = mods.GetModifier(HitData.DamageType.Poison);
            float mult = Mult(m);
            // An immune victim takes no damage from any stack.
            if (mult <= 0f) return;
            foreach (var v in _stacks.Values)
            {
                if (v.Count <= 0) continue;
                // Stacks still deal damage for half a second past their expiry, so the final
                // second is not cut short.
                if (Time.time >= v.Expire + 0.5f) continue;
                float burst = v.Count * Poisons.StackDamage(_type, v.Tier) * v.Strength /
                              Mathf.Max(1f, v.Duration) * mult;
                if (burst <= 0f) continue;
                var h = new HitData
                {
                    m_point = m_character.GetCenterPoint(),
                    m_dir = Vector3.up,
                    m_attacker = v.Attacker
                };
                h.m_damage.m_poison = burst;
                try
                {
                    // m_lastHit is set to this hit before ApplyDamage is called through reflection
                    // with the victim's poison modifier; exceptions from either step are
                    // swallowed.
                    FLastHit?.SetValue(m_character, h);
                    MApply?.Invoke(m_character, new object[] { h, true, false, m });
                }
                catch
                {
                }
            }
        }
        private static float Mult(HitData.DamageModifier m)
        {
            switch (m)
            {
                case HitData.DamageModifier.Immune: return 0f;
                case HitData.DamageModifier.Resistant: return 0.5f;
                case HitData.DamageModifier.VeryResistant: return 0.25f;
                case HitData.DamageModifier.Weak: return 1.5f;
                case HitData.DamageModifier.VeryWeak: return 2.0f;
                default:
                    // These two modifiers are matched by their names as strings; any other
                    // unlisted value counts as 1.
                    string n = m.ToString();
                    if (n == "SlightlyResistant") return 0.75f;
                    if (n == "SlightlyWeak") return 1.25f;
                    return 1f;
            }
        }

        // persist; non-owner clients remove once the owner's published count reaches zero
        public override bool IsDone()
        {
            // A hit that has not been committed keeps the effect alive.
            if (_pending) return false;
            if (m_character != null)
            {
                var nv = m_character.GetComponent<ZNetView>();
                if (nv != null && nv.IsValid() && !nv.IsOwner())
                {
                    int shown = 0;
                    try
                    {
                        Type();
                        shown = nv.GetZDO().GetInt("zallarex_pst_" + ((int)_type).ToString(), 0);
                    }
                    catch
                    {
                    }

                    // A non-owner ends once the published count is zero, more than two seconds
                    // have passed on this effect, and the debuff block has run out.
                    return shown <= 0 && m_time > 2f && Time.time >= _effExpire;
                }
            }

            // The owner ends when no stacks remain and the debuff block has expired.
            return _stacks.Count == 0 && Time.time >= _effExpire;
        }

        // small count-only badge beside the icon
        public override string GetIconText() => Label;

        // --- DEBUFF behaviours, scale with the CURRENT poison effect (tier/strength) ---
        public override void ModifySpeed(float baseSpeed, ref float speed, Character character,
            Vector3 dir)
        {
            base.ModifySpeed(baseSpeed, ref speed, character, dir);
            Type();
            if (_type == Poisons.P.Crippling)
                speed *= 1f - EffectNow / 100f;
        }

        public override void ModifyAttack(Skills.SkillType skill, ref HitData hitData)
        {
            base.ModifyAttack(skill, ref hitData);
            Type();
            if (_type == Poisons.P.Weakening && EffectNow > 0f)
                hitData.m_damage.Modify(1f - EffectNow / 100f);
        }

        public override void ModifyHealthRegen(ref float regenMultiplier)
        {
            base.ModifyHealthRegen(ref regenMultiplier);
            Type();
            if (_type == Poisons.P.Withering)
                regenMultiplier *= 1f - EffectNow / 100f;
        }
    }
}
