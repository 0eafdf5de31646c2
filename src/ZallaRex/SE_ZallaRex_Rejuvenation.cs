/*
 * A status effect that heals its wearer by Affixes.RejuvPct percent of max health over its
 * duration, paying out in steps of roughly one second on the owning client only.
 */
using UnityEngine;

// Regenerates a share of the wearer's max health, spread evenly across the duration.

namespace ZallaRex
{
    public class SE_ZallaRex_Rejuvenation : SE_Stats
    {
        public const string SEName = "ZallaRex_Rejuvenation";
        public static readonly int Hash = StringExtensionMethods.GetStableHashCode(SEName);

        private float _tick;

        // The skill level passed in sets the duration in seconds.
        public override void SetLevel(int itemLevel, float skillLevel)
        {
            base.SetLevel(itemLevel, skillLevel);
            // A skill level of zero or less keeps the duration already set on the effect.
            if (skillLevel > 0f) m_ttl = skillLevel;
            m_tooltip = $"Heals {Affixes.RejuvPct.Value:0.#}% of max health over {m_ttl:0} seconds";
        }

        public override void UpdateStatusEffect(float dt)
        {
            base.UpdateStatusEffect(dt);
            _tick += dt;
            // Time builds up until at least a second has passed, and the heal then covers the
            // whole accumulated span.
            if (_tick < 1f || m_character == null || m_character.IsDead() || m_ttl <= 0f) return;
            var zn = m_character.GetComponent<ZNetView>();
            // A non-owner resets the accumulator, so it never builds a backlog to heal later.
            if (zn == null || !zn.IsOwner()) { _tick = 0f; return; }
            // For example, 200 max health at 10 percent over a 20-second duration heals 20 / 20 =
            // 1 health per second.
            float perSec = m_character.GetMaxHealth() * Affixes.RejuvPct.Value / 100f / m_ttl;
            if (m_character.GetHealth() < m_character.GetMaxHealth())
                m_character.Heal(perSec * _tick, true);
            _tick = 0f;
        }
    }
}
