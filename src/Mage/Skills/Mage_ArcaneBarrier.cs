/*
 * Defines the Arcane Barrier skill. Its config entries set the absorb amount, duration, Eitr cost
 * and cooldown at the lowest and highest skill level, plus the damage reduction that the barrier's
 * status effect reads. Casting puts the barrier status effect on the local player, passing the
 * absorb amount and duration through the effect's two level arguments, then plays a sound and
 * starts the cooldown.
 */
using System;
using UnityEngine;
using ZallaRex.AnimationHelpers;

namespace ZallaRex.Mage
{
    /// <summary>
    /// A barrier of arcane force around the caster (SE_ZallaRex_ArcaneBarrier): it absorbs damage
    /// until it breaks or its time runs out, and while it holds the caster takes less damage.
    /// </summary>
    public sealed class Mage_ArcaneBarrier : MageSkill
    {
        public const string InternalName = "Mage_ArcaneBarrier";

        public Mage_ArcaneBarrier()
            : base(InternalName, "Arcane Barrier",
                "Wrap yourself in a barrier of arcane force. It absorbs damage until it breaks or its time " +
                "runs out, and while it holds you take less damage from every hit.")
        {
            // The Value pair is the skill's main value, which Execute turns into the damage the
            // barrier absorbs.
            _definition.MinLvlValue = Cfg("MIN Lvl Absorb", 40f, "Damage the barrier absorbs (Min Lvl)");
            _definition.MaxLvlValue = Cfg("MAX Lvl Absorb", 300f, "Damage the barrier absorbs (Max Lvl)");
            _definition.MinLvlDuration = Cfg("MIN Lvl Duration", 15f, "How long the barrier lasts, in seconds (Min Lvl)");
            _definition.MaxLvlDuration = Cfg("MAX Lvl Duration", 20f, "How long the barrier lasts, in seconds (Max Lvl)");
            _definition.MinLvlManacost = Cfg("MIN Lvl Eitr Cost", 30f, "Eitr cost (Min Lvl)");
            _definition.MaxLvlManacost = Cfg("MAX Lvl Eitr Cost", 50f, "Eitr cost (Max Lvl)");
            _definition.MinLvlCooldown = Cfg("MIN Lvl Cooldown", 30f, "Cooldown (Min Lvl)");
            // Unlike the Eitr cost, the cooldown falls as the level rises, from 30 to 20.
            _definition.MaxLvlCooldown = Cfg("MAX Lvl Cooldown", 20f, "Cooldown (Max Lvl)");
            _definition.MaxLevel = Cfg("Max Level", 10, "Max Skill Level");
            _definition.RequiredLevel = Cfg("Required Level To Learn", 24, "Required Level");
            // This entry is stored on the status effect's static field. Until this constructor
            // runs, ReductionPercent reads 0 and the barrier gives no reduction.
            SE_ZallaRex_ArcaneBarrier.Reduction = Cfg("Damage Reduction (percent)", 10f,
                "While the barrier holds you take this much less damage from every hit (it counts toward the " +
                "damage reduction cap). 0 = none.");
            SetAnimation(CastAnimations.CastAnim.MageShield, 0.4f);
        }

        public override Color SkillColor => new Color(0.55f, 0.45f, 1f);

        public override void Execute(Func<bool> stopCondition)
        {
            Player p = Player.m_localPlayer;
            if (p == null) return;
            // Rounded and floored at 1, so a value of 0.4 still gives 1. The status effect only
            // refills Absorb, and clears its broken state, when this level is above 0, so a recast
            // always tops the barrier up.
            int absorb = Mathf.Max(1, Mathf.RoundToInt(ZallarexUtils.CalculateSkillValue(this, -1)));
            // The item-level slot carries the absorb amount and the skill-level slot the duration
            // in seconds, which is how the status effect's SetLevel reads them.
            p.GetSEMan().AddStatusEffect(SE_ZallaRex_ArcaneBarrier.Hash, true, absorb, ZallarexUtils.CalculateSkillDuration(this, -1));
            SpellSounds.Play(SpellSounds.BarrierRaise, p.GetCenterPoint(), 1f, 1f, 40f);
            StartCooldown(ZallarexUtils.CalculateSkillCooldown(this, -1, false), false);
        }

        public override string GetSpecialTags() => "<color=#b98cff>Self, Absorb Shield, Damage Reduction</color>";

        public override string BuildDescription()
        {
            // ReductionPercent is clamped at 0, so the extra line appears only for a positive
            // setting; for example, 10 reads "Damage Taken While It Holds: 10% less".
            float cut = SE_ZallaRex_ArcaneBarrier.ReductionPercent;
            return Describe("Absorb", "", true, null, cut > 0f ? "Damage Taken While It Holds: " + Fmt(cut) + "% less" : null);
        }
    }
}
