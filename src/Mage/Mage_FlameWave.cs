/*
 * Implements a fire wave that damages every enemy around the player in one instant pass, then
 * shows the wave. Execute reads a radius interpolated between two configured bounds, then goes
 * through all characters. It applies a spell hit to each enemy whose distance from the player is
 * within that radius plus the enemy's own radius. Only after all damage is dealt does the Wave
 * coroutine broadcast the visual and play the sound. The same RadiusAt function feeds both the
 * cast and the tooltip, so the shown radius matches the real reach.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx.Configuration;
using ZallaRex.AnimationHelpers;
using ZallaRex.Paladin;
using UnityEngine;

namespace ZallaRex.Mage
{
    /// <summary>
    /// Bursts a wave of fire out all around you that burns and throws back every enemy it reaches.
    /// </summary>
    public sealed class Mage_FlameWave : MageSkill
    {
        public const string InternalName = "Mage_FlameWave";
        /// <summary>
        /// Radius bounds at the lowest and highest rank; RadiusLerp blends them by level.
        /// </summary>
        private readonly ConfigEntry<float> _minRadius;
        private readonly ConfigEntry<float> _maxRadius;

        public Mage_FlameWave()
            : base(InternalName, "Flame Wave",
                "Unleash a wave of fire that bursts out all around you, burning every enemy it reaches and knocking them back.")
        {
            _definition.MinLvlValue = Cfg("MIN Lvl Fire Damage", 120f, "Fire damage to each enemy the wave reaches (Min Lvl)");
            _definition.MaxLvlValue = Cfg("MAX Lvl Fire Damage", 560f, "Fire damage to each enemy the wave reaches (Max Lvl)");
            _minRadius = Cfg("MIN Lvl Wave Radius (m)", 8.5f, "How far the wave reaches around you (Min Lvl)");
            _maxRadius = Cfg("MAX Lvl Wave Radius (m)", 18f, "How far the wave reaches around you (Max Lvl)");
            _definition.MinLvlManacost = Cfg("MIN Lvl Eitr Cost", 40f, "Eitr cost (Min Lvl)");
            _definition.MaxLvlManacost = Cfg("MAX Lvl Eitr Cost", 70f, "Eitr cost (Max Lvl)");
            _definition.MinLvlCooldown = Cfg("MIN Lvl Cooldown", 30f, "Cooldown (Min Lvl)");
            _definition.MaxLvlCooldown = Cfg("MAX Lvl Cooldown", 12f, "Cooldown (Max Lvl)");
            _definition.MaxLevel = Cfg("Max Level", 10, "Max Skill Level");
            _definition.RequiredLevel = Cfg("Required Level To Learn", 20, "Required Level");

            SetAnimation(AnimationHelpers.CastAnimations.CastAnim.MageWave, 0.4f);
        }

        public override Color SkillColor => new Color(1f, 0.45f, 0.1f);

        public override void Execute(Func<bool> stopCondition)
        {
            var p = Player.m_localPlayer;
            if (p == null)
                return;

            // Computed once per cast; the wave reaches no further as it animates.
            float range = RadiusAt();
            float dmg = ZallarexUtils.CalculateSkillValue(this);
            // The centre is captured before the loop, so every distance is measured from one point
            // even if the player moves.
            var center = p.transform.position;

            foreach (var c in Character.GetAllCharacters())
            {
                // Adding GetRadius counts an enemy whose body edge reaches the wave: at 8.5 m
                // radius, an enemy with a 1 m radius standing 9.3 m away is still hit.
                // Vector3.Distance is full 3D, so height gaps count too.
                if (!IsEnemy(c) || Vector3.Distance(c.transform.position, center) > range + c.GetRadius())
                    continue;
                SpellHit(c, NewHit(c, dmg, 0f, 0f, 40f), SpellPower.Share(InternalName), InternalName);
            }

            // The damage has already landed here; the coroutine contains no wait, so its body runs
            // at once.
            Plugin.Instance.StartCoroutine(Wave(center, range));
            StartCooldown(ZallarexUtils.CalculateSkillCooldown(this, excludeGreenUpgrades: false));
        }

        // Sends the wave visual to every player and plays the wave sound where you stand.
        private static IEnumerator Wave(Vector3 origin, float range)
        {
            // Field order is message id, origin, range; whatever reads this package has to read
            // them in this same order.
            var pkg = new ZPackage();
            pkg.Write((int)PalVisuals.PalMsg.FlameWave);
            pkg.Write(origin);
            pkg.Write(range);
            PalVisuals.SendPackage(pkg);
            // The sound is placed 1 m above the cast point.
            SpellSounds.Play("zallarex_flamewave", origin + Vector3.up, 1f, 1f, 60f);
            yield break;
        }

        internal float RadiusAt(int level = -1)
            => RadiusLerp(_minRadius, _maxRadius, level);

        public override string GetSpecialTags()
        {
            return "<color=#ffae5a>Area Around You, Fire Damage, Burning, Knockback</color>";
        }

        /// <summary>
        /// Passes a per-level radius function, so each rank's line in the description shows its own
        /// radius.
        /// </summary>
        public override string BuildDescription()
            => Describe("Fire Damage", extraStat: ("Radius", l => RadiusAt(l), "m"));
    }
}
