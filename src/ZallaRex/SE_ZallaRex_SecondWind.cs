/*
 * A heal-over-time status: the caller sets the total and duration through Begin, and the effect
 * then heals an equal share per second, in one-second steps, until it expires.
 */
using UnityEngine;

// A short heal-over-time that spreads a total amount of healing across a few seconds.

namespace ZallaRex
{
    public class SE_ZallaRex_SecondWind : SE_Stats
    {
        public const string SEName = "ZallaRex_EliteSecondWind";
        public static readonly int Hash = StringExtensionMethods.GetStableHashCode(SEName);

        private float _perSecond;
        private float _tick;

        internal void Begin(float total, float seconds)
        {
            // The duration is floored at half a second so the division below never divides by
            // zero. For example, a total of 30 over 5 seconds heals 6 per second.
            m_ttl = Mathf.Max(0.5f, seconds);
            _perSecond = total / m_ttl;
            ResetTime();
        }

        public override void UpdateStatusEffect(float dt)
        {
            base.UpdateStatusEffect(dt);
            _tick += dt;
            if (_tick < 1f || m_character == null || m_character.IsDead()) return;
            m_character.Heal(_perSecond * _tick, true);
            _tick = 0f;
        }
    }
}
