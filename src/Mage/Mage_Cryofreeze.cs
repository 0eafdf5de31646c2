namespace ZallaRex.Mage
{
    /// <summary>
    /// Cryofreeze, the top talent of the Frost path: encase yourself in ice for 10s. While encased you can't
    /// move or act, but you take no damage, every debuff on you is cleared, and you regenerate half your max
    /// Health over the freeze. Cast it again to break free early: the rest of the healing is lost but the
    /// cooldown still starts.
    ///
    /// A talent skill, so it's learned from its talent and has no level until then. The cooldown only starts
    /// once the ice is done (or is broken).
    /// </summary>
    public sealed class Mage_Cryofreeze : MageSkill
    {
        /// <summary>
        /// Hides the base InternalName.
        /// </summary>
        public new const string InternalName = nameof(Mage_Cryofreeze);
        internal static Mage_Cryofreeze Instance;

        internal readonly BepInEx.Configuration.ConfigEntry<float> Duration;
        internal readonly BepInEx.Configuration.ConfigEntry<float> HealPct;

        public Mage_Cryofreeze() : base(nameof(Mage_Cryofreeze), "Cryofreeze",
            "Encase yourself in ice. While frozen you can't move or act, but you take no damage, every debuff on you is cleared, and you regenerate 50% of your max Health over the 10s. Cast it again to break free early (the rest of the healing is lost).")
        {
            Instance = this;
            // A flat value rather than the MIN/MAX pair every other skill carries: Cryofreeze has one rank.
            Duration = Cfg("Duration (s)", 10f, "How long the ice lasts if you don't break free.");
            // A percentage of max Health rather than a flat number.
            HealPct = Cfg("Health Regenerated (percent of max)", 50f, "Health regenerated over the full duration, as a percent of max Health. Breaking free early loses the rest.");
            // MIN and MAX hold the same values because there is one rank. The cost defaults to
            // free.
            _definition.MinLvlManacost = Cfg("MIN Lvl Eitr Cost", 0f, "Eitr cost.");
            _definition.MaxLvlManacost = Cfg("MAX Lvl Eitr Cost", 0f, "Eitr cost (same as MIN: Cryofreeze has one rank).");
            _definition.MinLvlCooldown = Cfg("MIN Lvl Cooldown", 300f, "Cooldown in seconds, starting when the ice breaks.");
            _definition.MaxLvlCooldown = Cfg("MAX Lvl Cooldown", 300f, "Cooldown in seconds (same as MIN: Cryofreeze has one rank).");
            _definition.MaxLevel = Cfg("Max Level", 1, "Ranks (Cryofreeze has one; it comes from its talent).");
            _definition.RequiredLevel = Cfg("Required Level To Learn", 45, "The level its talent row opens at (it's learned from the Cryomancer talent, not by level).");
            _definition.AnimationTime = 0f;
        }

        public override int MaxLevel => 1;
        /// <summary>
        /// The level counts only for the current progress owner and only once the talent rank is
        /// saved.
        /// </summary>
        public override int Level => Owner != null && Progress.Current == Owner && Talents.SavedRank(Owner, "MR_Cryofreeze") > 0 ? 1 : 0;
        public override bool FromTalent => true;
        public override string LockedText => "Learn it from the Cryofreeze talent (Cryomancer tree)";
        public override UnityEngine.Color SkillColor => new UnityEngine.Color(0.7f, 0.9f, 1f);
        // Free when cast to break out of the ice, so the button doesn't lock on the Eitr you won't spend.
        public override float CurrentCost => Cryofreeze.Encased ? 0f : base.CurrentCost;
        // The same for the base cost.
        public override float BaseCost => Cryofreeze.Encased ? 0f : base.BaseCost;
        /// <summary>
        /// Being encased doesn't block casting, so the second cast can reach BreakFree.
        /// </summary>
        public override bool CanExecute() => Player.m_localPlayer != null && !Player.m_localPlayer.IsDead();

        public override void Execute(System.Func<bool> stopCondition)
        {
            Player p = Player.m_localPlayer;
            if (p == null) return;
            // Breaking free spends no Eitr (see CurrentCost). The cooldown starts through Ended,
            // not here.
            if (Cryofreeze.Encased) { Cryofreeze.BreakFree(); return; }
            // The duration is floored at 1s, so a config of 0 or less still freezes for one
            // second.
            Cryofreeze.Begin(p, System.Math.Max(1f, Duration.Value));
        }

        /// <summary>Called when the ice breaks, so the cooldown runs from the break-out.</summary>
        internal void Ended() => StartCooldown(ZallarexUtils.CalculateSkillCooldown(this, -1), false);

        public override string GetSpecialTags() => "<color=#7ec8ff>Self, Immune To Damage, Clears Debuffs, Healing</color>";

        public override string BuildDescription()
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.AppendLine(
                $"Encase yourself in ice for {Fmt(Duration.Value)}s. While frozen you can't move or act, but you take no damage, every debuff on you is cleared, and you regenerate {Fmt(HealPct.Value)}% of your max Health over the {Fmt(Duration.Value)}s. Cast it again to break free early (the rest of the healing is lost).");
            sb.AppendLine();
            if (Cryofreeze.Encased) sb.AppendLine("<color=#7ec8ff>Active: cast again to break free</color>");
            sb.AppendLine($"Duration: {Fmt(Duration.Value)}s");
            // The same 1s floor as Execute. For example, 50% over 10s is 5% each second.
            sb.AppendLine($"Health Regenerated: {Fmt(HealPct.Value)}% of max Health over {Fmt(Duration.Value)}s ({Fmt(HealPct.Value / System.Math.Max(1f, Duration.Value))}% each second)");
            float cd = ZallarexUtils.CalculateSkillCooldown(this, -1);
            sb.AppendLine($"Cooldown: {Fmt(cd)}s (starts when the ice breaks)");
            float cost = ZallarexUtils.CalculateSkillManacost(this, -1);
            // With the default cost of 0, this line is left out.
            if (cost > 0f) sb.AppendLine($"Eitr Cost: {Fmt(cost)}");
            if (Level <= 0) sb.AppendLine($"\n<color=#d07254>{LockedText}</color>");
            return sb.ToString();
        }
    }
}
