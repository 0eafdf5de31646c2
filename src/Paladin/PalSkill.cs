/*
 * Defines Paladin skills whose numbers come from config entries in the Paladin config file, each
 * skill under a section named by its Id. A skill is built by a constructor and then chained calls
 * to Stat, CostCd, CostPool and FromTalent, each of which binds more entries and returns the same
 * skill. Reading methods turn a rank into values: stats are interpolated from rank 1 to max rank
 * and scaled by talent percentages, while cost and cooldown stop at their max-rank values.
 * Describe combines these into tooltip text. PalConfig.Init must run first, because it creates the
 * file every skill binds into; it then calls PalSkills.Define as its last step.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace ZallaRex.Paladin
{
    /// <summary>
    /// A Paladin skill. It has a maximum rank, a required class level to unlock,
    /// and any numbers its stats need. Those numbers start at their rank 1 value
    /// and reach their max rank value at max rank. Only skills given a cost and
    /// cooldown have one. Talents can add a percentage to a skill's stats.
    /// </summary>
    public sealed class PalSkill
    {
        /// <summary>
        /// Kept in the order Stat was called, which is the order Describe prints the stat lines in.
        /// </summary>
        public readonly List<StatDef> Stats = new List<StatDef>();

        public readonly string Id;
        public readonly string Name;
        public readonly string Description;
        public readonly string Tags;
        public readonly bool Passive;
        public readonly bool Toggle;
        public readonly string[] IconItems;
        public readonly string IconFile;
        /// <summary>
        /// Bound in the constructor, so a value saved in the config file replaces the code default.
        /// It is not used for passive skills' interpolation; see EffectiveMaxRank.
        /// </summary>
        public ConfigEntry<int> MaxRank;
        public ConfigEntry<int> LearnLevel;
        public ConfigEntry<float> CostMin;   // one-time ability costs; passive skills have none
        public ConfigEntry<float> CostMax;
        public ConfigEntry<float> CdMin;
        public ConfigEntry<float> CdMax;
        public ConfigEntry<float> CostPct;   // percent-of-pool cost (takes precedence over CostMin/CostMax)
        /// <summary>
        /// Only set by FromTalent.
        /// </summary>
        public string TalentId;              // talent tree entry showing this skill's rank

        /// <summary>
        /// Lookup used by Get. If the same key is added twice, this map keeps only the later
        /// StatDef, but Stats holds both.
        /// </summary>
        private readonly Dictionary<string, StatDef> _byKey = new Dictionary<string, StatDef>();

        /// <summary>
        /// Uses 20 as the default max rank.
        /// </summary>
        public PalSkill(string id, string name, string description, string tags, bool passive, bool toggle,
                          int learnLevel, string iconFile, params string[] iconItems)
            : this(id, name, description, tags, passive, toggle, learnLevel, 20, iconFile, iconItems) { }

        /// <summary>
        /// PalConfig.File must already exist here, or the Bind calls throw a
        /// NullReferenceException.
        /// </summary>
        public PalSkill(string id, string name, string description, string tags, bool passive, bool toggle,
                          int learnLevel, int maxRank, string iconFile, params string[] iconItems)
        {
            Id = id; Name = name; Description = description; Tags = tags;
            Passive = passive; Toggle = toggle; IconFile = iconFile; IconItems = iconItems;

            MaxRank = PalConfig.File.Bind(Id, "Max Rank", maxRank,
                "Highest rank of this skill.");
            LearnLevel = PalConfig.File.Bind(Id, "Required Level To Learn", learnLevel,
                "Class level this unlocks at. It reaches its top rank at the max class level.");
        }

        // ---- build helpers ----

        public PalSkill Stat(string key, string label, string unit, float min, float max, int decimals = 1)
        {
            // The label is part of both config keys, so labels need to differ within one skill.
            var d = new StatDef
            {
                Key = key, Label = label, Unit = unit, Decimals = decimals,
                Min = PalConfig.File.Bind(Id, label + " (Rank 1)", min, label + " at rank 1."),
                Max = PalConfig.File.Bind(Id, label + " (Max Rank)", max, label + " at max rank.")
            };
            // With a repeated key, Describe prints two lines, but both show the later definition's
            // value because Get reads through _byKey.
            Stats.Add(d); _byKey[key] = d;
            // Returns the same skill so the builder calls can be chained.
            return this;
        }

        /// <summary>
        /// Until this is called, CostMin and CdMin stay null. BaseCost and Cooldown then return 0,
        /// and Describe prints no cost or cooldown lines.
        /// </summary>
        public PalSkill CostCd(float costMin, float costMax, float cdMin, float cdMax)
        {
            CostMin = PalConfig.File.Bind(Id, "Eitr Cost (Rank 1)", costMin, "Eitr cost at rank 1.");
            CostMax = PalConfig.File.Bind(Id, "Eitr Cost (Max Rank)", costMax, "Eitr cost at max rank.");
            CdMin = PalConfig.File.Bind(Id, "Cooldown (Rank 1)", cdMin, "Cooldown in seconds at rank 1.");
            CdMax = PalConfig.File.Bind(Id, "Cooldown (Max Rank)", cdMax, "Cooldown in seconds at max rank.");
            return this;
        }

        /// <summary>
        /// Stores the id and returns this skill for chaining.
        /// </summary>
        public PalSkill FromTalent(string talentId) { TalentId = talentId; return this; }

        /// <summary>
        /// Make the cost a share of a gearless Paladin's max Eitr at the class level of this skill's current rank.
        /// Overrides the fixed-number Eitr Cost (Rank 1)/(Max Rank) values. 0 = no %.
        /// </summary>
        public PalSkill CostPool(float pct)
        {
            // If this is never called, CostPct stays null and BaseCost treats it as 0, which means
            // the fixed costs are used.
            CostPct = PalConfig.File.Bind(Id, "Eitr Cost (percent of a gearless Paladin pool)", pct,
                "Eitr cost as a share of a gearless Paladin's max Eitr at the class level of the current rank (base Eitr and what class " +
                "levels' Intellect gives, plus Base Max Eitr if it's set; no gear, food, talents or buffs). 0 = the Eitr Cost (Rank 1) and (Max Rank) values instead.");
            return this;
        }

        // ---- reading ----

        private float T(int rank) { return Mathf.Clamp01(TPast(rank)); }
        /// <summary>How far through its range a rank counts as: 0 at rank 1 up to 1 at max rank, past 1 beyond it.</summary>
        private float TPast(int rank)
        {
            // For example, with 20 ranks: rank 1 gives 0, rank 20 gives 19/19 = 1, and rank 25
            // gives 24/19 ≈ 1.26. Rank 0 or below is treated as rank 1 and gives 0. With one rank
            // or fewer, the result is simply rank minus 1, floored at 0, so rank 3 gives 2.
            return EffectiveMaxRank > 1
                ? Mathf.Max(0f, (Mathf.Max(1, rank) - 1) / (float)(EffectiveMaxRank - 1))
                : Mathf.Max(0, rank - 1);
        }
        /// <summary>Passive skills take their rank count from their talent in the class tree.</summary>
        public int EffectiveMaxRank => Passive ? PassiveRanks : MaxRank.Value;
        /// <summary>
        /// Passive skills use the talent's MaxRank from the Paladin class. If the class or the
        /// talent lookup comes back null, ClassTree.Ranks is used instead.
        /// </summary>
        private int PassiveRanks => Classes.Get("paladin")?.GetTalent(Id)?.MaxRank ?? ClassTree.Ranks;

        public float Get(string key, int rank)
        {
            // An unknown key gives 0 rather than throwing. The talent value is added to 1 as a
            // fraction. For example, Min 10, Max 48, 20 ranks, rank 11: t = 10/19, so 10 + 38 ×
            // 10/19 = 30. A talent value of 0.1 then makes this 33.
            StatDef d; if (!_byKey.TryGetValue(key, out d)) return 0f;
            // Linear from rank 1 to max rank, carrying on past max rank; talents add a percentage.
            return Mathf.LerpUnclamped(d.Min.Value, d.Max.Value, TPast(rank)) * (1f + Talents.SkillPct(Id, key));
        }

        public float Cost(int rank) => BaseCost(rank) * Balance.CostFactor(Id);
        public float BaseCost(int rank)
        {
            // The percentage mode takes over whenever it is above 0, even if CostCd also set fixed
            // costs.
            float p = CostPct?.Value ?? 0f;
            if (p > 0f)
            {
                // A skill with one rank or fewer is costed at the larger of its learn level and
                // Progress.Level(). Otherwise the rank is clamped to 1 through MaxRank and turned
                // into its required class level. This branch reads MaxRank.Value, not
                // EffectiveMaxRank.
                int charLevel = MaxRank.Value <= 1 ? Mathf.Max(LearnLevel.Value, Progress.Level()) : RequiredLevel(Mathf.Clamp(rank, 1, Mathf.Max(1, MaxRank.Value)));
                // For example, a pool of 200 Eitr at that level with p = 15 gives a cost of 30.
                return PrimaryStats.NakedEitr("paladin", charLevel) * p / 100f;
            }
            // T clamps to the range 0 to 1, so ranks past max keep the max-rank cost.
            return CostMin == null ? 0f : Mathf.Lerp(CostMin.Value, CostMax.Value, T(rank));
        }
        /// <summary>Cooldown after balance; the skill:&lt;id&gt;:cdseconds talent stat takes seconds off, down to a quarter of the raw cooldown.</summary>
        public float Cooldown(int rank)
        {
            // A cooldown exists only after CostCd has been called.
            if (CdMin == null) return 0f;
            // The raw value stops at CdMax past max rank. The balance factor also receives
            // CdMin.Value as an argument.
            float raw = Mathf.Lerp(CdMin.Value, CdMax.Value, T(rank)), cd = raw * Balance.CooldownFactor(Id, CdMin.Value);
            // The floor is a quarter of the raw cooldown, not of the balanced one, and it applies
            // only when the talent value is positive. With raw 20 and factor 1: a talent of 8
            // gives max(5, 12) = 12, and a talent of 18 gives max(5, 2) = 5.
            float tal = Talents.Stat("skill:" + Id + ":cdseconds"); return tal > 0f ? Mathf.Max(raw * .25f, cd - tal) : cd;
        }
        /// <summary>Class level needed for this rank.</summary>
        public int RequiredLevel(int rank) => ZallarexUtils.LevelForRank(LearnLevel.Value, MaxRank.Value, rank);

        // The local player's rank in this skill and its stat values at that rank.
        public int MyRank => Pal.Rank(Id);
        /// <summary>
        /// A rank of 0 or below gives 0 without calling Get.
        /// </summary>
        public float Mine(string key) { int r = MyRank; return r <= 0 ? 0f : Get(key, r); }

        /// <summary>The tooltip text for casting this skill at rank: its own stats, cost and cooldown, extra lines from the caller.</summary>
        public string Describe(int rank, System.Func<int, string> extraLines = null)
        {
            // Rank 0 or below still lists rank 1 values for the current stats. The next-rank
            // section further down is skipped for such ranks.
            int r = Mathf.Max(1, rank);
            var b = new System.Text.StringBuilder();
            b.AppendLine(Description);
            b.AppendLine();
            foreach (var d in Stats) b.AppendLine(d.Label + ": " + Fmt(Get(d.Key, r), d.Decimals) + d.Unit);
            // One-time abilities' cooldown and cost; passive skills don't have either.
            if (!Passive && CostMin != null)
            {
                float cd = Cooldown(r);
                // A cooldown of 0.05 seconds or less counts as none.
                b.AppendLine(cd > 0.05f ? "Cooldown: " + Fmt(cd, 1) + "s" : "Cooldown: none (only the global cooldown)");
                float p = CostPct?.Value ?? 0f;
                // The cost line needs CostMin too, so a skill that called CostPool without CostCd
                // shows no cost here.
                b.AppendLine(p > 0f ? "Eitr Cost: " + Fmt(Cost(r), 0) + " (" + Fmt(p, 0) + "% of a gearless Paladin's Eitr)" : "Eitr Cost: " + Fmt(Cost(r), 0));
            }
            // The callback receives the clamped rank r and may return null or empty to add
            // nothing.
            string extra = extraLines != null ? extraLines(r) : null;
            if (!string.IsNullOrEmpty(extra)) b.AppendLine(extra);

            // The section appears only for learned ranks below the last one. For passives, that
            // bound is the talent's rank count.
            if (rank > 0 && rank < EffectiveMaxRank)
            {
                b.AppendLine("\nNext Rank:");
                // only the stats that actually change next rank
                foreach (var d in Stats)
                {
                    // Since rank is above 0 here, it equals r.
                    float cur = Get(d.Key, rank), next = Get(d.Key, rank + 1);
                    // Stats that do not change between the two ranks are skipped. A fall in value
                    // prints with its own minus sign, because "+" is only added for a rise.
                    if (Mathf.Abs(next - cur) < 0.0001f) continue;
                    b.AppendLine(d.Label + ": " + Fmt(next, d.Decimals) + d.Unit +
                        " <color=green>(" + (next > cur ? "+" : "") + Fmt(next - cur, d.Decimals) + ")</color>");
                }
                if (!Passive && CostMin != null)
                {
                    // Cost changes are not listed in this section; only cooldown is compared.
                    float cd1 = Cooldown(rank), cd2 = Cooldown(rank + 1);
                    // The printed difference is usually negative and gets no "+" sign.
                    if (Mathf.Abs(cd2 - cd1) > 0.001f)
                        b.AppendLine("Cooldown: " + Fmt(cd2, 1) + "s <color=green>(" + Fmt(cd2 - cd1, 1) + ")</color>");
                }
            }
            return b.ToString();
        }

        /// <summary>A number rounded to at most the given decimal places (0 to 3).</summary>
        public static string Fmt(float v, int decimals) { return System.Math.Round(v, Mathf.Clamp(decimals, 0, 3)).ToString(); }

        /// <summary>
        /// A single stat's config key, tooltip label, unit suffix, rank 1 and max-rank entries, and
        /// the number of decimals Describe prints.
        /// </summary>
        public sealed class StatDef
        {
            public string Key;
            public string Label;
            public string Unit;
            public ConfigEntry<float> Min;
            public ConfigEntry<float> Max;
            public int Decimals;
        }
    }

    // =================================================================================
    // Config and balance
    //
    // Every skill's max rank, required class level, stat numbers and costs are defined
    // where that skill is, and each gets its own section in the Paladin config file.
    // =================================================================================

    public static class PalConfig
    {
        /// <summary>
        /// Null until Init runs. Every PalSkill constructor and builder call binds into it.
        /// </summary>
        public static ConfigFile File;
        public static ConfigEntry<float> HolyShieldWindow, HolyShieldBlock;
        public static ConfigEntry<int> HolyShieldCharges;
        public static ConfigEntry<float> HolyStrikeWindow, ShieldEitrPercent, HammerRange;
        public static ConfigEntry<float> JudgmentDuration, JudgmentRange, JudgmentHealShare, JudgmentHealLimit, JudgmentOthersShare,
            AvengerRange, AvengerHop, SearingDuration, VengeanceRange, UndeadBonusDisplay;
        public static ConfigEntry<int> SearingStacks, AvengerTargets, ConvictionMax;
        public static ConfigEntry<float> ConvictionSeconds, ConvictionPerPoint, DevotionFullRange, DevotionZeroRange, ZealSeconds;
        public static ConfigEntry<bool> ConvictionHideEmpty;
        public static ConfigEntry<string> UndeadNames;
        public static ConfigEntry<bool> StaggerBossesInsteadOfStun;
        public static ConfigEntry<float> BaseEitr;
        public static ConfigEntry<float> LanceDamageTaken, LanceRise, LanceSpeed, LanceKnockback;

        public static void Init(string configDir)
        {
            // The true argument is the save-on-init flag, so the file is written when it is
            // created.
            File = new ConfigFile(System.IO.Path.Combine(configDir, "local.LegacyOfTheEinherjar.Paladin.cfg"), true);

            HolyStrikeWindow = File.Bind("Paladin - General", "Holy Strike Window (s)", 15f,
                "How long Holy Strike waits for your next melee hit (your weapon glows gold until then).");
            HolyShieldWindow = File.Bind("Paladin - General", "Holy Shield Window (s)", 20f,
                "How long Holy Shield lasts (your shield glows gold until then or until its blocks are used up).");
            HolyShieldCharges = File.Bind("Paladin - General", "Holy Shield Blocks", 4,
                "How many blocks or parries strike back before Holy Shield ends.");
            HolyShieldBlock = File.Bind("Paladin - General", "Holy Shield Block Power (%)", 30f,
                "Extra block power while Holy Shield lasts.");
            ShieldEitrPercent = File.Bind("Paladin - General", "Divine Shield Max Eitr (%)", 0f,
                "Extra Divine Shield absorb as this % of your max Eitr, on top of its base and its share of spell power. 0 = none.");
            HammerRange = File.Bind("Paladin - General", "Hammer of Justice Range (m)", 20f,
                "How far away an enemy can be to target it (every rank).");
            JudgmentDuration = File.Bind("Paladin - General", "Judgment Duration (s)", 10f, "How long Judgment's mark lasts.");
            JudgmentRange = File.Bind("Paladin - General", "Judgment Range (m)", 40f, "How far away you can mark an enemy.");
            JudgmentHealShare = File.Bind("Paladin - General", "Judgment Heal Spell Power (%)", 25f,
                "Judgment's heal on hit: its base heal plus this share of the Paladin's spell power when they cast it.");
            JudgmentHealLimit = File.Bind("Paladin - General", "Judgment Heal Limit (s)", 0.5f,
                "Each player heals from a judged enemy at most once this often (0 = every hit that counts).");
            JudgmentOthersShare = File.Bind("Paladin - General", "Judgment Mark For Others (%)", 50f,
                "Judgment's extra damage taken counts in full for the Paladin who judged; everyone else's hits get this share of it (50 = half).");
            AvengerRange = File.Bind("Paladin - General", "Avengers Shield Range (m)", 30f, "How far away the first enemy can be.");
            AvengerHop = File.Bind("Paladin - General", "Avengers Shield Bounce Range (m)", 10f, "How far the shield can jump between enemies.");
            AvengerTargets = File.Bind("Paladin - General", "Avengers Shield Enemies", 5,
                "How many enemies the shield hits in one throw (every rank). Talents can add more.");
            SearingDuration = File.Bind("Paladin - General", "Holy Fire Duration (s)", 4f,
                "How long each Holy Fire stack burns.");
            SearingStacks = File.Bind("Paladin - General", "Holy Fire Max Stacks", 3,
                "How many Holy Fire stacks one enemy can have.");
            VengeanceRange = File.Bind("Paladin - General", "Divine Vengeance Ranged Reach (m)", 30f,
                "Blocked ranged attacks hit back at attackers up to this far away.");
            ConvictionMax = File.Bind("Paladin - General", "Conviction Max Points", 5,
                "Most Conviction points a Paladin can hold (Conviction talent).");
            ConvictionSeconds = File.Bind("Paladin - General", "Conviction Lasts (s)", 30f,
                "How long Conviction points last. Gaining one restarts the timer; when it runs out one point falls off and the timer starts again.");
            ConvictionPerPoint = File.Bind("Paladin - General", "Conviction Per Point (%)", 1f,
                "Each Conviction point: this much more damage and healing, and this much less damage taken.");
            ZealSeconds = File.Bind("Paladin - General", "Zeal Spend Speed (s)", 5f,
                "Zeal talent (Inquisitor): how long the attack speed from spending Conviction lasts.");
            DevotionFullRange = File.Bind("Paladin - General", "Devotion Full Bonus Range (m)", 10f,
                "Devotion talent: heals on yourself or anyone this close get its full bonus.");
            DevotionZeroRange = File.Bind("Paladin - General", "Devotion No Bonus Range (m)", 30f,
                "Devotion talent: the bonus fades evenly from the full-bonus range to nothing at this distance.");
            ConvictionHideEmpty = File.Bind("Paladin - General", "Hide Conviction Bar When Empty", false,
                "Hide the Conviction bar while you have no points (it still shows in HUD Edit Mode, to move it).");
            // The list is read as prefab names separated by commas.
            UndeadNames = File.Bind("Paladin - General", "Extra Undead", "Charred_Melee,Charred_Archer,Charred_Mage,Charred_Twitcher,Charred_Twitcher_Summoned,Charred_Melee_Dyrnwyn,Charred_Melee_Fader,FallenValkyrie,BonemawSerpent,Morgen,Ghost,Wraith,Skeleton_Poison,Skeleton_Hildir,Skeleton_Hildir_nochest,Draugr_Ranged",
                "Creatures (prefab names, comma separated) that count as undead for the Paladin even though "
                + "Valheim doesn't put them in its undead faction. Everything in Valheim's undead faction always counts.");
            StaggerBossesInsteadOfStun = File.Bind("Paladin - General", "Bosses Are Only Staggered", true,
                "Hammer of Justice staggers bosses instead of stunning them.");
            BaseEitr = File.Bind("Paladin - General", "Base Max Eitr", 0f,
                "Extra max Eitr every Paladin has just for being a Paladin, on top of the base Eitr everyone has, Intellect and food. 0 = none (the Paladin's Eitr comes from Intellect, like the Mage's).");
            LanceDamageTaken = File.Bind("Paladin - General", "Holy Lance Damage Taken While Flying (%)", 50f, "Damage you take during Holy Lance's flight, as a % of normal (you also can't be staggered or knocked back while flying).");
            LanceRise = File.Bind("Paladin - General", "Holy Lance Rise Height (m)", 10f, "How high Holy Lance lifts you straight up before it shoots you at the target.");
            LanceKnockback = File.Bind("Paladin - General", "Holy Lance Knockback Force", 70f, "How hard Holy Lance's landing shockwave throws enemies away (the Warrior's Leap uses 70).");
            LanceSpeed = File.Bind("Paladin - General", "Holy Lance Dash Speed (m per s)", 70f, "How fast Holy Lance shoots you from the top of the rise to the target.");
            // Runs last so every skill binds into the file that was just created.
            PalSkills.Define();
        }
    }
}
