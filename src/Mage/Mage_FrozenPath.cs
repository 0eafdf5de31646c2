/*
 * A castable toggle: Execute turns FrozenPath on or off for the local player, and it starts the
 * cooldown either way. While the toggle is on, both costs report zero. The radius around the Mage
 * is the skill value. DrainAt gives the per-second Eitr drain for a level, which the description
 * shows.
 */
using System;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;
using ZallaRex;
using HarmonyLib;

namespace ZallaRex.Mage
{
    // Only the toggle itself; what the toggled state does is FrozenPath.
    public sealed class Mage_FrozenPath : MageSkill
    {
        public const string InternalName = "Mage_FrozenPath";

        private readonly ConfigEntry<float> _minDrain;
        private readonly ConfigEntry<float> _maxDrain;

        public Mage_FrozenPath() : base(InternalName, "Frozen Path",
            "Toggle: wrap yourself in a deep chill that freezes the water around you. While it's on, " +
            "you and every player near you can walk across water as if it were solid ice. It drains " +
            "a little Eitr every second; cast again to turn it off.")
        {
            _definition.MinLvlValue = Cfg("MIN Lvl Radius (m)", 10f, "How close players must stay to the Mage (Min Lvl)");
            _definition.MaxLvlValue = Cfg("MAX Lvl Radius (m)", 20f, "How close players must stay to the Mage (Max Lvl)");

            _definition.MinLvlManacost = Cfg("MIN Lvl Eitr Cost", 0f,
                "Extra Eitr to turn it on (Min Lvl). Water Walk had none; it only drained while on.");
            _definition.MaxLvlManacost = Cfg("MAX Lvl Eitr Cost", 0f, "Extra Eitr to turn it on (Max Lvl)");

            _definition.MinLvlCooldown = Cfg("MIN Lvl Cooldown", 3f, "Cooldown after turning it on or off (Min Lvl)");
            _definition.MaxLvlCooldown = Cfg("MAX Lvl Cooldown", 3f, "Cooldown after turning it on or off (Max Lvl)");

            _definition.MaxLevel = Cfg("Max Level", 10, "Max Skill Level");
            _definition.RequiredLevel = Cfg("Required Level To Learn", 22, "Required Level");

            // Drain falls from the MIN value to the MAX value as the level rises, so higher levels
            // cost less per second.
            _minDrain = Cfg("MIN Lvl Eitr Drain Per Second", 10f, "Eitr drained each second while it's on (Min Lvl), like Water Walk. 0 = free.");
            _maxDrain = Cfg("MAX Lvl Eitr Drain Per Second", 2f, "Eitr drained each second while it's on (Max Lvl).");

            _definition.AnimationTime = 0f;
        }

        public override Color SkillColor => new Color(0.7f, 0.9f, 1f);

        public override bool CanExecute() => Player.m_localPlayer != null;

        /// <summary>
        /// While the toggle is on, the next cast only turns it off, so it costs nothing.
        /// </summary>
        public override float CurrentCost => FrozenPath.IsCasterActive ? 0f : base.CurrentCost;
        public override float BaseCost => FrozenPath.IsCasterActive ? 0f : base.BaseCost;

        internal float DrainAt(int level = -1)
        {
            if (level < 0) level = Level;
            // Levels map onto 0..1 between 1 and MaxLevel. With a drain of 10 to 2 and MaxLevel
            // 10, level 5 gives 4/9 and a drain of about 6.44. A level of -1 means the current
            // level, 0 counts as 1, and MaxLevel is taken as at least 2 so the span is never
            // empty.
            return Mathf.Lerp(_minDrain.Value, _maxDrain.Value,
                Mathf.InverseLerp(1f, Mathf.Max(2, MaxLevel), Mathf.Max(1, level)));
        }

        public override void Execute(Func<bool> stopCondition)
        {
            Player p = Player.m_localPlayer;
            if (p == null) return;

            if (FrozenPath.IsCasterActive)
            {
                FrozenPath.TurnOff(p);
            }
            else
            {
                FrozenPath.TurnOn(p, this);
                using (Fx.HushScope h = Fx.Hush())
                    Fx.PlayFirst(p.transform.position + Vector3.up * 1f, "vfx_frosthit");
                SpellSounds.Play("zallarex_frozenpath", p.transform.position, 1f, 1f, 45f);
            }

            // The cooldown starts after both turning on and turning off.
            StartCooldown(ZallarexUtils.CalculateSkillCooldown(this));
        }

        public override string GetSpecialTags() => "<color=#7ec8ff>Toggle, Affects Party Members Nearby, Water Walking</color>";

        public override string BuildDescription()
        {
            StringBuilder sb = new StringBuilder();
            StringBuilder next = new StringBuilder();

            sb.AppendLine(Localization.instance.Localize(Description));
            sb.AppendLine();
            if (FrozenPath.IsCasterActive) sb.AppendLine("<color=#7ec8ff>Active</color>");

            AppendStat(sb, next, "Party Radius", l => ZallarexUtils.CalculateSkillValue(this, l), "m");
            AppendStat(sb, next, "Eitr Per Second", l => DrainAt(l), "");
            // The turn-on cost line appears only if the current level has a nonzero cost.
            if (ZallarexUtils.CalculateSkillManacost(this, -1, false) > 0f)
                AppendStat(sb, next, "Eitr To Turn On", l => ZallarexUtils.CalculateSkillManacost(this, l, false), "");

            return FinishDescription(sb, next);
        }
    }
}
