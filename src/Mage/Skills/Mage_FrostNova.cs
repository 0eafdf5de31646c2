/*
 * Frost Nova's skill: the constructor registers its config entries into the shared skill
 * definition, and Execute runs the cast. Execute first roots nearby enemies when the root time is
 * above zero. It then deals area frost damage around the local player with MageRoot.NoChill raised
 * only during that hit, plays the impact sound, starts the expanding shard ring as a coroutine on
 * the plugin and starts the cooldown. RootTime combines the configured root with a talent bonus
 * and is read by both Execute and the description.
 */
using System;
using System.Collections;
using BepInEx.Configuration;
using UnityEngine;
using ZallaRex.AnimationHelpers;

namespace ZallaRex.Mage
{
    /// <summary>
    /// A burst of freezing air around the caster in one instant.
    /// </summary>
    public sealed class Mage_FrostNova : MageSkill
    {
        public const string InternalName = "Mage_FrostNova";
        /// <summary>
        /// Configured root seconds; 0 or less switches the root off, talent bonus included.
        /// </summary>
        private readonly ConfigEntry<float> _root;

        public Mage_FrostNova()
            : base(InternalName, "Frost Nova",
                "Release a blast of freezing air around you. Every enemy nearby takes frost damage and " +
                "is frozen in place for a moment, then moves at full speed again.")
        {
            _root = Cfg("Root Duration (s)", 2f,
                "How long Frost Nova roots every enemy it hits (they can't move, but can still turn and " +
                "attack). 0 = no root.");
            _definition.MinLvlValue = Cfg("MIN Lvl Frost Damage", 10f,
                "Frost damage (Min Lvl). Low: Frost Nova is for control (a root to get away from melee), not damage.");
            _definition.MaxLvlValue = Cfg("MAX Lvl Frost Damage", 40f, "Frost damage (Max Lvl)");
            // Min and max radius are both 10 by default, so the area doesn't grow with rank unless
            // reconfigured.
            _definition.MinLvlAoE = Cfg("MIN Lvl Radius (m)", 10, "Radius (Min Lvl)");
            _definition.MaxLvlAoE = Cfg("MAX Lvl Radius (m)", 10, "Radius (Max Lvl)");
            _definition.MinLvlManacost = Cfg("MIN Lvl Eitr Cost", 19f,
                "Eitr cost (Min Lvl). Not used while the percent setting below is above 0.");
            _definition.MaxLvlManacost = Cfg("MAX Lvl Eitr Cost", 45f,
                "Eitr cost (Max Lvl). Not used while the percent setting below is above 0.");
            _definition.CostPoolPct = Cfg("Eitr Cost (percent of a gearless Mage pool)", 30f,
                "Each rank costs this percent of a Mage's max Eitr at the level the rank comes at, counting " +
                "only base Eitr and the Intellect class levels bring (no gear, talents, food, " +
                "Arcane Brilliance or other Intellect): " +
                "30 = about 19 at rank 1 (level 16) up to about 45 at rank 10 (level 60). 0 = even steps " +
                "from MIN to MAX.");
            // Cooldown defaults to 30 s at every rank.
            _definition.MinLvlCooldown = Cfg("MIN Lvl Cooldown", 30f, "Cooldown (Min Lvl)");
            _definition.MaxLvlCooldown = Cfg("MAX Lvl Cooldown", 30f, "Cooldown (Max Lvl)");
            _definition.MaxLevel = Cfg("Max Level", 10, "Max Skill Level");
            _definition.RequiredLevel = Cfg("Required Level To Learn", 16, "Required Level");
            SetAnimation(CastAnimations.CastAnim.MageSlam, 0.40f);
        }

        public override Color SkillColor => new Color(0.6f, 0.85f, 1f);

        public override void Execute(Func<bool> stopCondition)
        {
            Player p = Player.m_localPlayer;
            if (p == null) return;

            float radius = ZallarexUtils.CalculateSkillAoe(this);

            // Read once, so the root check, the roots applied and the NoChill flag all use the
            // same value.
            float rootTime = RootTime;
            // The range test adds each unit's radius, so a large creature is caught when its edge
            // reaches the circle, not only its centre.
            if (rootTime > 0f)
                foreach (Character u in Character.GetAllCharacters())
                    if (IsEnemy(u) && !u.IsDead()
                        && Vector3.Distance(u.transform.position, p.transform.position) <= radius + u.GetRadius())
                        MageRoot.Apply(u, rootTime);
            try
            {
                // Raised just for the HitArea call and reset in finally, so an exception during
                // the hit can't leave the flag on.
                MageRoot.NoChill = rootTime > 0f;
                MageSkill.HitArea(p.transform.position, radius, 0f, ZallarexUtils.CalculateSkillValue(this), 0f, 25f,
                    SpellPower.Share(InternalName));
            }
            finally { MageRoot.NoChill = false; }
            SpellSounds.Play("zallarex_ice_impact", p.transform.position + Vector3.up, 1f, 0.85f, 55f);

            // Vector3 is passed by value, so the ring stays where the cast was made even if the
            // player moves.
            Plugin.Instance.StartCoroutine(Ring(p.transform.position, radius));
            // The cooldown starts even when no enemy was in range.
            StartCooldown(ZallarexUtils.CalculateSkillCooldown(this), false);
        }

        private static IEnumerator Ring(Vector3 c, float r)
        {
            using (Fx.Hush()) { Fx.PlayFirst(c + Vector3.up, "vfx_frosthit", "vfx_Frost"); }
            // One ring every 2 m from 2 m out to the radius, 0.05 s apart: radius 10 gives 5 rings
            // over about 0.25 s.
            for (float rad = 2f; rad <= r; rad += 2f)
            {
                // Points per ring are 1.5 per metre of radius, clamped to 6..16: 3 at 2 m becomes
                // 6, and 15 at 10 m stays 15.
                int n = Mathf.Clamp(Mathf.RoundToInt(rad * 1.5f), 6, 16);
                using (Fx.Hush())
                {
                    for (int i = 0; i < n; i++)
                    {
                        float a = i * Mathf.PI * 2f / n;
                        MageFx.Impact("StaffIceShards",
                            c + new Vector3(Mathf.Cos(a) * rad, 0.4f, Mathf.Sin(a) * rad), 1f, false);
                    }
                }
                yield return new WaitForSeconds(0.05f);
            }
        }

        public override string GetSpecialTags() => "<color=#7ec8ff>Area Around You, Frost Damage, Root</color>";

        public override string BuildDescription()
        {
            float root = RootTime;
            return Describe("Frost Damage", "", false, "Radius",
                root > 0f ? $"Root: {root:0.#}s" : null);
        }

        /// <summary>
        /// The talent bonus is added only when the configured root is positive, so 0 keeps the root
        /// off.
        /// </summary>
        private float RootTime => _root.Value > 0f
            ? _root.Value + Talents.Stat("skill:Mage_FrostNova:root")
            : 0f;
    }
}
