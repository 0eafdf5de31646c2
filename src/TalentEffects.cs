/*
 * Builds and applies a status effect that turns summed talent stats into the local player's
 * bonuses, and adds talent max health, stamina and Eitr to the food totals. Refresh removes the
 * existing talent effect, reads every value once through Talents.Stat and adds a new effect. The
 * effect then adjusts skill levels, outgoing melee hits and incoming damage while it is active.
 * Because values are copied when the effect is built, stat changes only take effect after Refresh
 * runs again.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace ZallaRex
{
    /// <summary>Effects from spent talents: skill levels, attack, resistance and healing.</summary>
    public class SE_ZallaRex_Talents : SE_Stats
    {
        public const string SEName = "ZallaRex_Talents";
        public new static readonly int Hash = SEName.GetStableHashCode();
        public float DamagePct, ReductionPct, ElementalResistPct, SpellbladePct, EitrWardPct, ThornsPct;
        public float ResBluntPct, ResSlashPct, ResPiercePct;
        public readonly System.Collections.Generic.Dictionary<Skills.SkillType, float> SkillBonus =
            new System.Collections.Generic.Dictionary<Skills.SkillType, float>();

        /// <summary>
        /// Adds the flat skill bonuses gathered into SkillBonus on top of whatever the base stats
        /// give.
        /// </summary>
        public override void ModifySkillLevel(Skills.SkillType skill, ref float value)
        {
            base.ModifySkillLevel(skill, ref value);
            if (SkillBonus.TryGetValue(skill, out float bonus)) value += bonus;
        }

        public override void ModifyAttack(Skills.SkillType skill, ref HitData hitData)
        {
            base.ModifyAttack(skill, ref hitData);
            // Spellblade: melee swings carry a slice of max Eitr as lightning damage.
            if (SpellbladePct > 0f && IsMelee(skill))
            {
                // Max Eitr 200 with SpellbladePct 10 adds 20 lightning damage.
                if (m_character is Player p)
                    hitData.m_damage.m_lightning += p.GetMaxEitr() * SpellbladePct / 100f;
            }
        }

        internal static bool IsMelee(Skills.SkillType t)
        {
            // Magic skills and the listed ranged and tool skills are excluded; any other type
            // counts as melee.
            if (MagicSchools.IsMagic(t)) return false;
            switch (t)
            {
                case Skills.SkillType.None: case Skills.SkillType.Bows:
                case Skills.SkillType.Pickaxes: case Skills.SkillType.WoodCutting:
                case Skills.SkillType.Crossbows: case Skills.SkillType.Fishing:
                    return false;
                default: return true;
            }
        }

        /// <summary>
        /// Steps run in order, each scaling what the previous left: flat reduction, Eitr ward,
        /// elemental resistance, then physical resistance and thorns for the local player only.
        /// </summary>
        public override void OnDamaged(HitData hit, Character attacker)
        {
            base.OnDamaged(hit, attacker);
            // Flat reduction, unless Balance already handles it.
            if (ReductionPct != 0f && !Balance.ReductionHandled)
                hit.ApplyModifier(Mathf.Max(0f, 1f - ReductionPct / 100f));
            // Eitr ward: leftover damage is taken from the Eitr bar first.
            if (EitrWardPct > 0f)
                if (m_character is Player p && p == Player.m_localPlayer)
                {
                    float total = hit.GetTotalDamage();
                    // Capped by current Eitr: total 100, EitrWardPct 30 and 20 Eitr absorbs 20, so
                    // the modifier is 0.8 and 80 damage lands.
                    float absorbed = Mathf.Min(total * EitrWardPct / 100f, p.GetEitr());
                    if (total > 0f && absorbed > 0f)
                    {
                        p.UseEitr(absorbed);
                        hit.ApplyModifier((total - absorbed) / total);
                    }
                }
            // Elemental resistance.
            if (ElementalResistPct > 0f)
            {
                // Clamp01 keeps the multiplier between 0 and 1, so 25 percent gives 0.75 and
                // anything at or above 100 removes elemental damage.
                float k = Mathf.Clamp01(1f - ElementalResistPct / 100f);
                hit.m_damage.m_fire *= k;
                hit.m_damage.m_frost *= k;
                hit.m_damage.m_lightning *= k;
                hit.m_damage.m_poison *= k;
            }
            // Non-local characters stop here, so they get no physical resistance and deal no
            // thorns.
            if (m_character == null || m_character != Player.m_localPlayer) return;
            if (ResBluntPct > 0f || ResSlashPct > 0f || ResPiercePct > 0f)
            {
                float pre = hit.GetTotalDamage();
                hit.m_damage.m_blunt *= Mathf.Clamp01(1f - ResBluntPct / 100f);
                hit.m_damage.m_slash *= Mathf.Clamp01(1f - ResSlashPct / 100f);
                hit.m_damage.m_pierce *= Mathf.Clamp01(1f - ResPiercePct / 100f);
                // Scales the tracked reduction keep by this share of the reduction.
                float post = hit.GetTotalDamage();
                // Pre 100 and post 80 multiply the tracked keep by 0.8, so it reflects this extra
                // reduction.
                if (pre > 0f && post < pre && Balance.LastReductionKeep > 0f)
                    Balance.LastReductionKeep *= post / pre;
            }
            // Thorns: reflect to the attacker.
            if (ThornsPct > 0f && attacker != null && attacker != m_character
                && !attacker.IsPlayer() && !attacker.IsDead() && !hit.m_ranged && !HitKinds.IsValheimTick(hit))
            {
                // Uses damage left after every reduction above, so thorns reflect what was
                // actually taken.
                float reflect = hit.GetTotalDamage() * ThornsPct / 100f;
                if (reflect > 0f)
                {
                    var ret = SkillEffects.NewHit(attacker, Skills.SkillType.None,
                        m_character.transform.position);
                    ret.m_damage.m_damage = reflect;
                    SkillEffects.ProcHit(attacker, ret);
                }
            }
        }
    }

    // Rebuilds the talent status effect.
    internal static class TalentEffects
    {
        /// <summary>
        /// Removing first means the new instance replaces the old; with no current class the effect
        /// is only removed.
        /// </summary>
        internal static void Refresh(Player p)
        {
            SEMan seman = p.GetSEMan();
            if (seman == null) return;
            seman.RemoveStatusEffect(SE_ZallaRex_Talents.Hash, true);
            if (Progress.Current == null) return;
            var se = ScriptableObject.CreateInstance<SE_ZallaRex_Talents>();
            se.name = SE_ZallaRex_Talents.SEName;
            se.m_name = "Talents";
            se.m_ttl = 0f;
            // A stat of 20 gives a multiplier of 1.2.
            se.m_healthRegenMultiplier = 1f + Talents.Stat("hpregen") / 100f;
            se.m_staminaRegenMultiplier = 1f + Talents.Stat("staminaregen") / 100f;
            se.m_eitrRegenMultiplier = 1f + Talents.Stat("eitrregen") / 100f;
            se.m_speedModifier = Talents.Stat("speed") / 100f;
            se.m_addMaxCarryWeight = Talents.Stat("carry");
            // Negative stamina use modifiers make attacks and blocks cheaper.
            se.m_attackStaminaUseModifier = -Talents.Stat("attackstamina") / 100f;
            se.m_blockStaminaUseModifier = -Talents.Stat("blockstamina") / 100f;
            se.DamagePct = Talents.Stat("damage");
            se.ReductionPct = Talents.Stat("reduction");
            se.ElementalResistPct = Mathf.Min(Talents.Stat("elemresist"), ZallarexArmor.MagicResistCap());
            se.SpellbladePct = Talents.Stat("spellblade");
            se.EitrWardPct = Talents.Stat("eitrward");
            se.m_timedBlockBonus = Mathf.Max(0f, Talents.Stat("parrybonus")) / 100f;
            // Clamped to between zero and the loot cap, then negated: noise 30 with a cap of 25
            // gives -0.25.
            se.m_noiseModifier = -Mathf.Clamp(Talents.Stat("noise"), 0f, ZallarexLoot.NoiseCapPct()) / 100f;
            se.ThornsPct = Mathf.Clamp(Talents.Stat("thorns"), 0f, ZallarexLoot.ThornsCapPct());
            // Flat resistance per physical type, plus the shared physical resistance, capped.
            float phys = Talents.Stat("resphysical");
            float physCap = ZallarexArmor.PhysicalResistCap();
            // Each type adds the shared physical stat before capping: resblunt 10 plus resphysical
            // 15 gives 25, unless the cap is lower.
            se.ResBluntPct = Mathf.Clamp(Talents.Stat("resblunt") + phys, 0f, physCap);
            se.ResSlashPct = Mathf.Clamp(Talents.Stat("resslash") + phys, 0f, physCap);
            se.ResPiercePct = Mathf.Clamp(Talents.Stat("respierce") + phys, 0f, physCap);
            // Gear skill bonuses fill the dictionary that ModifySkillLevel reads.
            GearStats.AddSkillBonuses(p, se.SkillBonus);
            seman.AddStatusEffect(se, true, 0, 0f, -1);
        }
    }

    [HarmonyPatch(typeof(Player), "GetTotalFoodValue")]
    internal static class TalentFoodPatch
    {
        // Max health, stamina and Eitr are derived from food values.
        private static void Postfix(Player __instance, ref float __0, ref float __1, ref float __2)
        {
            // The three positional arguments are the health, stamina and Eitr totals; only the
            // local player with an active class gets talent additions.
            if (__instance != Player.m_localPlayer || Progress.Current == null) return;
            __0 += Talents.Stat("maxhp");
            __1 += Talents.Stat("maxstamina");
            __2 += Talents.Stat("maxeitr");
        }
    }
}
