using UnityEngine;

namespace ZallaRex.Paladin
{
    // Falling Sword: a sword hangs over a marked target. Damage dealt while it
    // falls add a share to the strike. The strike lands when the time runs out, or
    // earlier as soon as it would kill the target.
    internal static class PalFallingSword
    {
        /// <summary>
        /// Only one sword exists at a time. A new Start replaces the previous mark and its stored
        /// damage.
        /// </summary>
        private static Character _target;
        private static Vector3 _spot;
        private static float _ends;
        private static float _share;
        private static float _stored;
        private static float _base;
        private static bool _active;

        internal static bool Active { get { return _active; } }

        // baseDamage is added on top of the stored-damage share.
        internal static void Start(Character target, float duration, float share, float baseDamage = 0f)
        {
            _target = target;
            // The base is scaled once, when the sword is cast.
            _base = Mathf.Max(0f, baseDamage) * DamagePool.Multiplier(Skills.SkillType.None, false, true);
            _spot = target.transform.position;
            _ends = Time.time + duration;
            _share = share;
            _stored = 0f;
            _active = true;
            PalVisuals.FallingSword(target, duration);
            // The cast sound plays above the target, near the sword.
            SpellSounds.Play("pal_judgment",
                target.GetCenterPoint() + Vector3.up * 5f, 0.6f, 0.7f, 45f);
        }

        // every recorded hit grows the strike
        internal static void Record(float damage)
        {
            // Hits before Start or after the strike are not stored.
            if (_active && damage > 0f) _stored += damage;
        }

        internal static void Tick()
        {
            if (!_active) return;
            // Without a local player there is no attacker, so the sword is dropped.
            if (Pal.Me == null) { Reset(); return; }

            // The field follows its subject: a mark that walks carries the column.
            if (_target != null && !_target.IsDead())
            {
                _spot = _target.transform.position;

                // A strike that would already kill the mark lands at once.
                if (Time.time < _ends && Holy.Scaled(_target, Amount()) >= _target.GetHealth())
                {
                    _active = false;
                    PalVisuals.FallingSwordPlunge(_target);
                    Strike();
                    return;
                }
            }

            if (Time.time < _ends) return;
            _active = false;
            Strike();
        }

        private static void Strike()
        {
            Player me = Pal.Me;
            float amount = Amount();
            // When the mark is dead or gone, the nearest living enemy within 4 m of its last spot
            // takes the strike.
            Character victim = _target != null && !_target.IsDead() ? _target : Nearest(_spot, 4f);
            // Cleared before the early returns, so the sword never strikes the same mark twice.
            _target = null;
            if (me == null || victim == null || amount <= 0f) return;

            float damage = Holy.Scaled(victim, amount);
            if (damage <= 0f) return;

            var hit = new HitData();
            hit.m_damage.m_damage = damage;
            hit.m_point = victim.GetCenterPoint();
            hit.m_dir = Vector3.down;
            hit.m_pushForce = 0f;
            hit.m_staggerMultiplier = 2f;
            hit.m_blockable = false;
            hit.m_dodgeable = false;
            hit.m_ranged = true;
            hit.SetAttacker(me);
            // The flag is reset in finally even if Damage throws.
            PalCombat.DealingDot = true;
            try { victim.Damage(hit); }
            catch { }
            finally { PalCombat.DealingDot = false; }

            SpellSounds.Play("pal_judgment", victim.GetCenterPoint(), 1.2f, 0.8f, 60f);
            PalVisuals.Burst(victim.GetCenterPoint(), 2.2f);
        }

        private static float Amount()
        {
            // A base of 20, 300 stored and a 25% share give 20 + 75 = 95.
            return _base + _stored * _share / 100f;
        }

        private static Character Nearest(Vector3 at, float range)
        {
            Character best = null;
            float bestSqr = float.MaxValue;
            foreach (var c in PalCombat.EnemiesInRange(at, range))
            {
                if (c == null || c.IsDead()) continue;
                float sqr = (c.transform.position - at).sqrMagnitude;
                if (sqr < bestSqr) { bestSqr = sqr; best = c; }
            }
            return best;
        }

        internal static void Reset()
        {
            _active = false;
            _target = null;
            _stored = 0f;
            _base = 0f;
        }
    }
}
