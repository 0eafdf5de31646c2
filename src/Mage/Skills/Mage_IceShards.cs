/*
 * Ice Shards' skill: the constructor registers its config, and Execute fixes damage, shard count,
 * gap and range once, turns the player to the aim and, at the cast release, starts Stream on the
 * plugin. Stream fires one shard per step, re-aiming each time, and waits the gap before the next.
 * When the staff projectile can't be fired, it falls back to a direct frost hit on the enemy under
 * the aim. ShardsAt gives the shard count for any level and is used by both Execute and the
 * description.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using UnityEngine;
using ZallaRex.AnimationHelpers;

namespace ZallaRex.Mage
{
    /// <summary>
    /// A stream of ice shards fired one after another. The stream pauses to
    /// aim at the start, so turning after it begins doesn't bend it.
    /// </summary>
    public sealed class Mage_IceShards : MageSkill
    {
        public const string InternalName = "Mage_IceShards";

        /// <summary>
        /// Shard count at rank 1 and at the top rank; ranks between are interpolated in ShardsAt.
        /// </summary>
        private readonly ConfigEntry<int> _minShards;
        private readonly ConfigEntry<int> _maxShards;
        /// <summary>
        /// Seconds between shards, floored at 0.02 in Execute.
        /// </summary>
        private readonly ConfigEntry<float> _gap;

        /// <summary>
        /// Rank counting starts from Firebolt's required level, or from 1 when the class or that
        /// skill can't be found.
        /// </summary>
        public override int RankFrom => MageClass.Def?.GetSkill("Mage_Firebolt")?.RequiredLevel ?? 1;

        public Mage_IceShards()
            : base(InternalName, "Ice Shards",
                "Fire a rapid line of ice shards, one after another, straight at where you're aiming. " +
                "Each shard deals frost damage, chilling and slowing what it hits.")
        {
            _definition.MinLvlValue = Cfg("MIN Lvl Frost Damage Per Shard", 3.33f, "Frost damage per shard (Min Lvl).");
            _definition.MaxLvlValue = Cfg("MAX Lvl Frost Damage Per Shard", 38f,   "Frost damage per shard (Max Lvl).");
            _definition.ValueCurve  = Cfg("Rank Damage Curve", 1.5f,
                "How damage grows over the ranks: 1 = even steps from rank 1 to the top rank " +
                "(rank 2 was 4x rank 1); 1.5 = small steps early and bigger ones later, so a rank adds a " +
                "more even share. Rank 1 and the top rank stay the same.");
            _definition.MinLvlManacost = Cfg("MIN Lvl Eitr Cost", 15f, "Eitr cost (Min Lvl)");
            _definition.MaxLvlManacost = Cfg("MAX Lvl Eitr Cost", 25f, "Eitr cost (Max Lvl)");
            _definition.MinLvlCooldown = Cfg("MIN Lvl Cooldown", 0f,
                "Cooldown (Min Lvl). 0 = none: Eitr and the global cooldown are the limit.");
            _definition.MaxLvlCooldown = Cfg("MAX Lvl Cooldown", 0f,
                "Cooldown (Max Lvl). 0 = none: Eitr and the global cooldown are the limit.");
            _definition.MaxLevel = Cfg("Max Level", 10, "Max Skill Level");
            _definition.RequiredLevel = Cfg("Required Level To Learn", 4, "Required Level");
            // Both default to 3, so the count is flat across ranks apart from talent bonuses.
            _minShards = Cfg("MIN Lvl Shards", 3, "Shards per cast (Min Lvl)");
            _maxShards = Cfg("MAX Lvl Shards", 3, "Shards per cast (Max Lvl)");
            _gap = Cfg("Seconds Between Shards", 0.08f, "Time between each shard in the line.");
            SetAnimation(CastAnimations.CastAnim.MageProjectile, 0.35f);
        }

        public override Color SkillColor => new Color(0.6f, 0.85f, 1f);

        /// <summary>
        /// A negative level means the current Level. The count is lerped from min to max by rank
        /// across 1..MaxLevel (MaxLevel floored at 2 so the span is never zero), rounded, then a
        /// rounded talent bonus is added. E.g. min 3, max 7, MaxLevel 10, level 5: 4/9 ≈ 0.44, 3 +
        /// 1.78 = 4.78, which rounds to 5.
        /// </summary>
        private int ShardsAt(int level)
        {
            if (level < 0) level = Level;
            return Mathf.RoundToInt(Mathf.Lerp(_minShards.Value, _maxShards.Value,
                       Mathf.InverseLerp(1f, Mathf.Max(2, MaxLevel), level)))
                   + Mathf.RoundToInt(Talents.Stat("skill:" + Key + ":shards"));
        }

        public override void Execute(Func<bool> stopCondition)
        {
            Player p = Player.m_localPlayer;
            if (p == null) return;

            float dmg = ZallarexUtils.CalculateSkillValue(this);
            // At least one shard is fired even if talents push the count to zero or below.
            int n = Mathf.Max(1, ShardsAt(-1));
            string anim = CastAnimName;
            float gap = Mathf.Max(0.02f, _gap.Value);

            // Faces the aim before the animation plays; each shard re-aims again.
            MageSkill.FaceAim(p, MageSkill.AimPoint(p, 100f, out _));
            float range = WithRange(40f);
            // Damage, count, gap, animation name and range are fixed now, so the whole stream uses
            // the values from cast time.
            AtRelease(p, () => Plugin.Instance.StartCoroutine(Stream(p, dmg, n, gap, anim, range)));
            StartCooldown(ZallarexUtils.CalculateSkillCooldown(this), false);
        }

        private static IEnumerator Stream(Player p, float dmg, int n, float gap, string anim, float range)
        {
            // Stops early if the player object is gone or the player dies mid-stream.
            for (int i = 0; i < n && p != null && !p.IsDead(); i++)
            {
                Vector3 aim = MageSkill.AimPoint(p, 100f, out _);
                MageSkill.FaceAim(p, aim);
                // Each shard leaves from the hand position of the animation captured at cast time,
                // aimed at a point up to 100 m away.
                Vector3 origin = MageSkill.HandPoint(p, anim);
                Vector3 dir = (aim - origin).normalized;

                var hit = new HitData();
                hit.m_damage.m_frost = dmg;
                // 45 is the projectile speed; Fire returns false when it can't launch a
                // projectile, which leads to the fallback below.
                if (!MageFx.Fire(p, "StaffIceShards", origin, dir, 45f, hit, null, MageFx.IceAqua, range, SpellPower.Share(InternalName),
                    true, "zallarex_ice_impact", "zallarex_ice_impact", 0.55f, 0.9f, null))
                {
                    // No frost staff: a frost hit and an impact on the enemy at the aim point.
                    MageSkill.AimPoint(p, 60f, out Character u);
                    if (u != null)
                    {
                        // The fallback deals the same frost damage, but it looks for its target
                        // within 60 m rather than the stream's range.
                        MageSkill.SpellHit(u, MageSkill.NewHit(u, 0f, dmg, 0f, 0f, 0.5f),
                            SpellPower.Share(InternalName), InternalName);
                        MageFx.Impact("StaffIceShards", u.GetCenterPoint(), 1f, false);
                    }
                }
                yield return new WaitForSeconds(gap);
            }
        }

        public override string GetSpecialTags() => "<color=#7ec8ff>Projectiles, Frost Damage, Slow</color>";

        /// <summary>
        /// Each stat is given as a function of level, so the current and next rank are worked out
        /// with the same formulas the cast uses.
        /// </summary>
        public override string BuildDescription()
        {
            var sb = new StringBuilder();
            var next = new StringBuilder();
            sb.AppendLine(Localization.instance.Localize(Description));
            sb.AppendLine();
            AppendStat(sb, next, "Frost Damage Per Shard", l => ZallarexUtils.CalculateSkillValue(this, l));
            AppendStat(sb, next, "Shards", l => ShardsAt(l));
            AppendPowerCalc(sb, ZallarexUtils.CalculateSkillValue(this, CurrentLevel), "Per Shard", 0, -1);
            AppendStat(sb, next, "Cooldown", l => ZallarexUtils.CalculateSkillCooldown(this, l), "s");
            AppendStat(sb, next, "Eitr Cost", l => ZallarexUtils.CalculateSkillManacost(this, l));
            return FinishDescription(sb, next);
        }
    }
}
