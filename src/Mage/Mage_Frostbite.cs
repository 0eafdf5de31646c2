using System;
using System.Text;
using HarmonyLib;
using UnityEngine;
using BepInEx.Configuration;
using ZallaRex.Paladin;   // PalCombat.UnderCrosshair / IsEnemy — the targeting helpers

namespace ZallaRex.Mage
{
    // FROSTBITE (the Cryomancer talent): a targeted frost damage-over-time curse. Aim at an
    // enemy and cast. For its duration the enemy takes frost damage on a fixed clock, and the
    // hits ramp up from the first to the last. If the enemy dies while Frostbite is on it, it
    // bursts into ice shards that strike the enemies nearby.
    public sealed class Mage_Frostbite : MageSkill
    {
        public const string InternalName = "Mage_Frostbite";
        internal static Mage_Frostbite Instance;                  // settings panel reads these configs

        internal readonly ConfigEntry<float> Duration;      // seconds the hits keep coming
        internal readonly ConfigEntry<float> Ramp;           // last second's damage as a multiple of the first's
        internal readonly ConfigEntry<float> Range;          // range to the targeted enemy
        internal readonly ConfigEntry<float> ShardRadius;    // where the shards look for the nearby enemies
        internal readonly ConfigEntry<float> ShardPct;       // each shard's damage as % of Ice Shards' damage
        internal readonly ConfigEntry<int>   Shards;         // how many shards the death burst casts

        private Character _target;                           // the enemy picked when the cast began

        public Mage_Frostbite() : base(
            InternalName,
            "Frostbite",
            "Afflict an enemy with creeping supernatural cold that deals frost damage over time. " +
            "The damage grows stronger toward the end as thick frost spreads across its body. " +
            "If it dies while Frostbite is on it, it bursts into ice shards that strike the enemies around it.")
        {
            // This is set on construction, so the last instance built is the one the settings
            // panel reads.
            Instance = this;
            Duration = Cfg<float>("Duration (s)", 12f,
                "How long Frostbite lasts. It deals its damage once a second.");
            Ramp = Cfg<float>("Last Second Damage (times the first)", 3f,
                "How much stronger the last second's damage is than the first's; the seconds between grow evenly. 1 = the same every second.");
            Range = Cfg<float>("Range (m)", 30f,
                "How far away you can target an enemy.");
            Shards = Cfg<int>("Shards On Death", 10,
                "Ice shards the enemy bursts into if it dies while Frostbite is on it.");
            ShardRadius = Cfg<float>("Shard Radius (m)", 10f,
                "The shards fly at enemies this close to the one that died.");
            ShardPct = Cfg<float>("Shard Damage (percent of Ice Shards)", 25f,
                "Each shard of the death burst deals this percent of your Ice Shards' damage per shard (and of its spell power share).");

            _definition.MinLvlValue      = Cfg<float>("MIN Lvl Frost Damage", 254f, "Frost damage over the whole duration (before spell power and your other bonuses).");
            _definition.MaxLvlValue      = Cfg<float>("MAX Lvl Frost Damage", 254f, "Frost damage over the whole duration (same as MIN: Frostbite has one rank).");
            _definition.MinLvlManacost   = Cfg<float>("MIN Lvl Eitr Cost", 30f, "Eitr cost.");
            _definition.MaxLvlManacost   = Cfg<float>("MAX Lvl Eitr Cost", 30f, "Eitr cost (same as MIN: Frostbite has one rank).");
            _definition.MinLvlCooldown   = Cfg<float>("MIN Lvl Cooldown", 30f, "Cooldown in seconds.");
            _definition.MaxLvlCooldown   = Cfg<float>("MAX Lvl Cooldown", 30f, "Cooldown in seconds (same as MIN: Frostbite has one rank).");
            _definition.MaxLevel         = Cfg<int>("Max Level", 1, "Ranks (Frostbite has one; it comes from its talent).");
            _definition.RequiredLevel    = Cfg<int>("Required Level To Learn", 50, "Not used: it's learned from the Cryomancer talent, not by level.");

            SetAnimation(ZallaRex.AnimationHelpers.CastAnimations.CastAnim.MageProjectile, 0.35f);
        }

        public override int MaxLevel => 1;
        /// <summary>
        /// This is 1 only when the owner is the current progress owner and the talent's saved rank
        /// is above 0. Otherwise it is 0, and the description adds the locked text.
        /// </summary>
        public override int Level
            => (Owner != null && Progress.Current == Owner) && Talents.SavedRank(Owner, "MR_FrostbiteSpell") > 0 ? 1 : 0;

        // Comes from the Frostbite talent, not from levels, so the skills screen keeps it
        // locked until the talent is taken.
        public override bool FromTalent => true;
        public override string LockedText => "Learn it from the Frostbite talent (Cryomancer tree)";

        // tooltips and markers use the frost colour
        public override Color SkillColor => Frostbite.Ice;

        // needs an enemy under the crosshair within range
        public override bool CanExecute()
        {
            Player player = Player.m_localPlayer;
            if (player == null || player.IsDead()) return false;
            // The targeting reach never drops below 5m, even if the configured range, after
            // WithRange, is smaller. The pick is kept for Execute.
            _target = ZallaRex.Paladin.PalCombat.UnderCrosshair(Mathf.Max(5f, WithRange(Range.Value)), ZallaRex.Paladin.PalCombat.IsEnemy);
            if (_target == null)
            {
                player.Message(MessageHud.MessageType.Center, "No enemy targeted");
                return false;
            }
            return true;
        }

        // Cast: the enemy picked in CanExecute is cursed when the spell is released, if it is still alive.
        public override void Execute(Func<bool> stopCondition)
        {
            Player player = Player.m_localPlayer;
            // The pick is copied and then cleared, so a later cast can never reuse an enemy picked
            // for an earlier one; the release callback uses only this copy.
            Character target = _target;
            _target = null;
            if (player == null || target == null) return;

            // The player turns toward the enemy before release, so the cast faces its centre.
            MageSkill.FaceAim(player, target.GetCenterPoint());
            float total = ZallarexUtils.CalculateSkillValue(this, -1);
            // A duration of zero or below in the config becomes one second, so the curse always
            // lasts at least one second.
            float seconds = Mathf.Max(1f, Duration.Value);
            AtRelease(player, () =>
            {
                // The enemy can die or vanish between cast start and release, so it is checked
                // again here.
                if (target != null && !target.IsDead()) Frostbite.Afflict(player, target, total, seconds);
            });
            // The cooldown starts as soon as the cast begins and is spent even if the enemy is
            // dead by release and no curse lands.
            StartCooldown(ZallarexUtils.CalculateSkillCooldown(this, -1, false));
        }

        public override string GetSpecialTags() => "<color=#7ec8ff>Targeted, Frost Damage Over Time, Shards On Death</color>";

        public override string BuildDescription()
        {
            var sb = new StringBuilder();
            float total = ZallarexUtils.CalculateSkillValue(this, -1);
            float seconds = Mathf.Max(1f, Duration.Value);
            int ticks = Frostbite.Ticks(seconds);
            int hits = Frostbite.Hits(seconds);
            float every = Frostbite.Every;
            // one slice of the total per landed hit, so a faster clock raises the total
            float avg = (float)hits / Mathf.Max(1, ticks);
            float per = total * avg;
            // The margin under 1 lets float rounding on a one-second clock still read as the fair
            // clock, with no note.
            bool stretched = every < 0.999f;
            string everyNote = stretched ? " (a hit every " + MageSkill.Fmt(every) + "s)" : "";
            // {0}: total damage, {1}: duration, {2}: hit-clock note
            sb.AppendLine(string.Format(
                "Afflict an enemy with creeping supernatural cold that deals {0} frost damage over " +
                "{1}s{2}. The damage grows stronger toward the end as thick frost spreads across its body.",
                MageSkill.Fmt(per), MageSkill.Fmt(seconds), everyNote));
            sb.AppendLine();
            sb.AppendLine($"If the enemy dies while Frostbite is on it, it bursts into {Frostbite.ShardCount} ice shards " +
                          $"({MageSkill.Fmt(Frostbite.ShardPart * 100f)}% of your Ice Shards' damage) that strike " +
                          $"the enemies within {MageSkill.Fmt(Frostbite.ShardRange)}m, split evenly between them.");
            sb.AppendLine();

            float first = Frostbite.HitDamage(total, 0, 2, ticks);
            float last = Frostbite.HitDamage(total, 1, 2, ticks);
            // {0}-{4}: total, seconds, hits, per-hit first, per-hit last; a stretched clock
            // gets a note of how often it hits, a fair clock reads as before
            sb.AppendLine(stretched
                ? string.Format("Frost Damage: {0} over {1}s, {2} hits ({3} each at first, rising to {4} at the end)",
                    MageSkill.Fmt(per), MageSkill.Fmt(seconds), hits, MageSkill.Fmt(first), MageSkill.Fmt(last))
                : "Frost Damage: " + MageSkill.Fmt(per) + " over " + MageSkill.Fmt(seconds) + "s (" +
                  MageSkill.Fmt(first) + " in the first second, rising to " + MageSkill.Fmt(last) + " in the last)");
            // The total without the faster clock is shown only when the clock is stretched.
            if (stretched)
                sb.AppendLine("<color=#9fd8ff>Creeping Frost: a hit every " + MageSkill.Fmt(every) +
                              "s instead of every second (" + MageSkill.Fmt(total) + " without it)</color>");
            float pct = Frostbite.SpreadPct;
            // The spread line appears only when the chance is above zero.
            if (pct > 0f)
                sb.AppendLine("<color=#9fd8ff>Creeping Frost: each shard has a " + MageSkill.Fmt(pct) +
                              "% chance to give the enemy it hits Frostbite</color>");
            // The spell power share is scaled by the same avg, so its line agrees with the per
            // figure shown above it.
            AppendPowerCalc(sb, per, "Total", 0f, SpellPower.Share(InternalName) * avg);
            var shards = Owner?.GetSkill("Mage_IceShards");
            if (shards != null)
                sb.AppendLine($"Each Shard: {MageSkill.Fmt(Frostbite.ShardDamage())} frost damage " +
                              $"({MageSkill.Fmt(Frostbite.ShardPart * 100f)}% of Ice Shards at rank {Mathf.Max(1, shards.Level)})");
            sb.AppendLine("Range: " + MageSkill.Fmt(WithRange(Range.Value)) + "m");
            sb.AppendLine("Cooldown: " + MageSkill.Fmt(ZallarexUtils.CalculateSkillCooldown(this, -1, false)) + "s");
            sb.AppendLine("Eitr Cost: " + MageSkill.Fmt(ZallarexUtils.CalculateSkillManacost(this, -1, false)));
            if (Level <= 0)
                sb.AppendLine("\n<color=#d07254>" + LockedText + "</color>");
            return sb.ToString();
        }
    }
}
