using BepInEx.Configuration;
using HarmonyLib;
using ZallaRex.UI;
using UnityEngine;
using UnityEngine.UI;
using static ZallaRex.Paladin.PalConfig;

namespace ZallaRex.Paladin
{
    // Paladin debuff effects.

    // Judged: takes extra damage, the full bonus from the judging Paladin and a share of it
    // from everyone else. The heal amount and the end time are published on the target's
    // ZDO so hits on it can heal.
    public class SE_PAL_Judgment : PalEffect, IZallarexDebuff
    {
        public const string SEName = "ZallaRex_PAL_Judgment";
        public static readonly int Hash = SEName.GetStableHashCode();
        /// <summary>
        /// itemLevel packs the caster tag and the percent in tenths: tag 37 with 12.5% gives 37 *
        /// 10000 + 125 = 370125. The tenths must stay under 10000 or they spill into the tag.
        /// </summary>
        internal const int TakenMod = 10000; // itemLevel = casterTag * TakenMod + takenPercentTenths
        internal const string KeyHeal = "zallarex_jdg_heal";
        internal const string KeyEnd = "zallarex_jdg_end";

        public float TakenPercent;
        public float HealAmount;
        public int CasterTag; // nonzero: that Paladin's hits get the full bonus; all others, a share of it

        protected override string SkillId => "Paladin_Judgment";

        /// <summary>
        /// A zero uid gives tag 0, meaning no judging caster. Any other uid maps to 1..200000, and
        /// masking the sign bit keeps the modulo non-negative. The largest packed level, 200000 *
        /// 10000 + 9999, still fits in an int.
        /// </summary>
        internal static int Tag(long uid) => uid == 0L ? 0 : 1 + (int)((uid & long.MaxValue) % 200000L);

        public override void SetLevel(int itemLevel, float skillLevel)
        {
            base.SetLevel(itemLevel, skillLevel);
            // An item level of 0 keeps the percent and tag already set. A skill level of 0 keeps
            // the heal.
            if (itemLevel > 0)
            {
                TakenPercent = (itemLevel % TakenMod) / 10f;
                CasterTag = itemLevel / TakenMod;
            }
            if (skillLevel > 0f) HealAmount = skillLevel;
            m_ttl = Mathf.Max(1f, JudgmentDuration.Value);
            EnsureIcon();
            float others = TakenPercent * OthersShare();
            string line = $"Judged: takes +{TakenPercent:0.#}% damage from the judging Paladin, " +
                          $"+{others:0.#}% from everyone else";
            m_tooltip = HealAmount > 0f ? $"{line}\nHits on it heal for {HealAmount:0}" : line;
            Publish(HealAmount, m_ttl);
        }

        public override void Stop()
        {
            // Publishes a zero heal and an end time of now, so readers see the mark as expired.
            Publish(0f, 0f); // cleared before the effect ends
            base.Stop();
        }

        // the end time is written on the world clock, so other clients can read it
        private void Publish(float heal, float seconds)
        {
            try
            {
                ZNetView view = m_character != null ? m_character.GetComponent<ZNetView>() : null;
                // Only the owner of the target's ZDO writes it. Any failure skips publishing.
                if (view == null || !view.IsValid() || !view.IsOwner() || ZNet.instance == null) return;

                view.GetZDO().Set(SE_PAL_Judgment.KeyHeal, heal);
                // Ticks are 100 ns, so 8 seconds adds 80,000,000.
                view.GetZDO().Set(SE_PAL_Judgment.KeyEnd, ZNet.instance.GetTime().Ticks + (long)(seconds * 1e7f));
            }
            catch { }
        }

        public override void OnDamaged(HitData hit, Character attacker)
        {
            base.OnDamaged(hit, attacker);
            if (TakenPercent <= 0f) return;

            bool mine = CasterTag != 0
                && attacker is Player p && Tag(p.GetZDOID().UserID) == CasterTag;
            float pct = mine ? TakenPercent : TakenPercent * OthersShare();
            // At 20% the judge's hits deal 1.2x. With a 50% share, everyone else's hits deal 1.1x.
            if (pct > 0f) hit.ApplyModifier(1f + pct / 100f);
        }

        private static float OthersShare() =>
            Mathf.Clamp01((JudgmentOthersShare?.Value ?? 50f) / 100f);
    }

    // Hammer of Justice stun.
    public class SE_PAL_Stun : PalEffect, IZallarexDebuff
    {
        public const string SEName = "ZallaRex_PAL_Stun";
        public static readonly int Hash = SEName.GetStableHashCode();

        protected override string SkillId => "Paladin_HammerOfJustice";

        public override void SetLevel(int itemLevel, float skillLevel)
        {
            base.SetLevel(itemLevel, skillLevel);
            if (skillLevel > 0f) m_ttl = skillLevel;
            EnsureIcon();
            m_tooltip = "Stunned";
        }
    }
}
