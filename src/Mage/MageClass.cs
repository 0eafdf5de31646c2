/*
 * Builds the Mage class definition and its passives, then fills in their icons once the game's
 * object database is ready. MagePassive is a passive skill that is never cast: it exposes a stat
 * key and a bonus computed from its rank, and its tooltip is either one stat line or whatever its
 * RankLines delegate returns. MageClass.Register must run once. It builds Def, adds the active
 * skills and the passives, sorts the skills by required level, resets stale config once, names the
 * three trees and registers the class. It then registers four status effects and queues SetIcons
 * on GameData.OnObjectDB.
 */
using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using UnityEngine;

namespace ZallaRex.Mage
{
    /// <summary>
    /// A passive whose only effect is the bonus it reports through StatKey and CurrentBonus. It
    /// cannot run, costs nothing and cannot be right-click cast.
    /// </summary>
    public sealed class MagePassive : MageSkill, IStatPassive
    {
        private readonly string _stat;
        private readonly string _label;
        private readonly string _unit;
        private readonly string _tags;
        public readonly string[] IconItems;
        /// <summary>If set, the full tooltip text is this instead of one line built from a stat. It gets told
        /// the applied bonus at the skill's current rank.</summary>
        public Func<float, string> RankLines;

        /// <summary>
        /// Binds four config entries per passive: MIN and MAX bonus (both labelled with the label),
        /// max level (default 10) and required level (default 1). The icon names become IconItems,
        /// which SetIcons uses as the last item-based icon fallback.
        /// </summary>
        public MagePassive(string id, string name, string description, string stat,
            float min, float max, string label, string unit, string tags, params string[] icons)
            : base(id, name, description)
        {
            _stat = stat; _label = label; _unit = unit; _tags = tags; IconItems = icons;
            _definition.MinLvlValue = Cfg("MIN Lvl Bonus", min, $"{label} (Min Lvl)");
            _definition.MaxLvlValue = Cfg("MAX Lvl Bonus", max, $"{label} (Max Lvl)");
            _definition.MaxLevel = Cfg("Max Level", 10, "Max Skill Level");
            _definition.RequiredLevel = Cfg("Required Level To Learn", 1, "Required Level");
            _definition.AnimationTime = 0f;
        }

        public string StatKey => _stat;
        /// <summary>
        /// Returns 0 while the passive is unlearned; otherwise it is the value CalculateSkillValue
        /// gives at the current level.
        /// </summary>
        public float CurrentBonus => Level <= 0 ? 0f : ZallarexUtils.CalculateSkillValue(this, Level);
        public override void Execute(Func<bool> stopCondition) { }
        public override bool CanExecute() => false;
        public override bool IsPassive => true;
        public override bool CanRightClickCast => false;
        public override CostType _costType => CostType.None;
        public override float CurrentCost => 0f;

        public override string GetSpecialTags() => "<color=#7ec8ff>Passive</color><color=#c9a8ff>, " + _tags + "</color>";

        /// <summary>
        /// Builds the tooltip for the player's own rank. Trailing stat text goes into footer, and
        /// FinishDescription merges it on the stat-line path.
        /// </summary>
        public override string BuildDescription()
        {
            StringBuilder sb = new StringBuilder();
            StringBuilder footer = new StringBuilder();
            sb.AppendLine(Localization.instance.Localize(Description));
            sb.AppendLine();
            if (RankLines != null)
            {
                // A passive with its own lines prints them as given, for this rank and the next.
                sb.Append(RankLines(ZallarexUtils.CalculateSkillValue(this, Mathf.Max(1, Level))));
                // A next-rank line appears only when the passive is learned and below MaxLevel. At
                // Level 3 of 3 it is omitted.
                if (Level > 0 && Level < MaxLevel)
                    sb.Append("\n<color=#9a9a9a>Next rank:</color>\n" + RankLines(ZallarexUtils.CalculateSkillValue(this, Level + 1)));
                // This path returns early, so the footer and FinishDescription are skipped.
                return sb.ToString();
            }
            // The lambda maps a level to its bonus, so AppendStat can ask for values at whichever
            // levels it prints.
            AppendStat(sb, footer, _label, l => ZallarexUtils.CalculateSkillValue(this, l), _unit);
            return FinishDescription(sb, footer);
        }

        /// <summary>
        /// The rank count comes from ClassTree.RanksOf, not from the "Max Level" entry bound in the
        /// constructor.
        /// </summary>
        public override int MaxLevel => ClassTree.RanksOf(this);

        /// <summary>
        /// Like BuildDescription, but for an arbitrary rank rather than the player's own, and
        /// without a footer.
        /// </summary>
        public override string DescribeAtRank(int rank)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(Localization.instance.Localize(Description));
            sb.AppendLine();
            // r is clamped to at least 1 for the shown value, while the next-rank test uses the
            // unclamped rank. Rank 0 therefore shows the rank-1 value with no next-rank line.
            int r = Mathf.Max(1, rank);
            if (RankLines != null)
            {
                sb.Append(RankLines(ZallarexUtils.CalculateSkillValue(this, r)));
                if (rank > 0 && rank < MaxLevel)
                    sb.Append("\n<color=#9a9a9a>Next rank:</color>\n" + RankLines(ZallarexUtils.CalculateSkillValue(this, rank + 1)));
                return sb.ToString();
            }
            // Prints one line as label, formatted value and unit, e.g. "Cooldowns: " + Fmt(value)
            // + "% shorter".
            sb.AppendLine(_label + ": " + Fmt(ZallarexUtils.CalculateSkillValue(this, r)) + _unit);
            if (rank > 0 && rank < MaxLevel)
                sb.AppendLine("<color=#9a9a9a>Next rank:</color> " + Fmt(ZallarexUtils.CalculateSkillValue(this, rank + 1)) + _unit);
            return sb.ToString();
        }
    }

    /// <summary>
    /// The Mage class: a fire/lightning/frost mage who casts from range, freezes and burns what's in front of
    /// them, and escapes with Blink.
    /// </summary>
    internal static class MageClass
    {
        public const string Id = "mage";
        /// <summary>
        /// Stays null until Register runs. SetIcons and the status-effect icon lambdas all read it.
        /// </summary>
        public static ZallarexClass Def;

        /// <summary>
        /// Maps a skill key to an embedded image file. SetIcons tries this map first for a skill's
        /// icon.
        /// </summary>
        private static readonly Dictionary<string, string> IconFiles = new Dictionary<string, string>
        {
            ["Mage_ChainLightning"] = "chain_lightning_icon.png",
            ["Mage_Blizzard"] = "blizzard_icon.png",
            ["Mage_FireTornado"] = "fire_tornado_icon.png",
            ["Mage_SpellPiercer"] = "spell_piercer_icon.png",
            ["Mage_Spellblade"] = "spellblade_icon.png",
            ["Mage_ArcaneFont"] = "arcane_font_icon.png",
            ["Mage_Firebolt"] = "firebolt_icon.png",
            ["Mage_FlameWave"] = "flame_wave_icon.png",
            ["Mage_Meteor"] = "meteor_icon.png",
            ["Mage_IceShards"] = "ice_shards_icon.png",
            ["Mage_FrostNova"] = "frost_nova_icon.png",
            ["Mage_FrozenPath"] = "frozen_path_icon.png",
            ["Mage_LightningBolt"] = "lightning_bolt_icon.png",
            ["Mage_Thunderstorm"] = "thunderstorm_icon.png",
            ["Mage_Blink"] = "blink_icon.png",
            ["Mage_ArcaneBarrier"] = "arcane_barrier_icon.png",
            ["Mage_ArcaneBrilliance"] = "arcane_brilliance_icon.png",
            ["Mage_Singularity"] = "singularity_icon.png",
            ["Mage_EitrAttunement"] = "eitr_attunement_icon.png",
            ["Mage_ArcaneFlow"] = "arcane_flow_icon.png",
            ["Mage_ElementalAttunement"] = "elemental_attunement_icon.png",
            ["Mage_ArcaneResilience"] = "arcane_resilience_icon.png",
            ["Mage_ArcaneHaste"] = "arcane_haste_icon.png",
            ["Mage_ArcaneEfficiency"] = "arcane_efficiency_icon.png",
            ["Mage_ArcaneFeedback"] = "arcane_feedback_icon.png",
            // Talent-taken skills
            ["Mage_Cryofreeze"] = "talent_MR_Cryofreeze.png",
            ["Mage_Frostbite"] = "talent_MR_FrostbiteSpell.png",
            ["Mage_ArcTether"] = "talent_ML_ArcTether.png",
        };
        /// <summary>
        /// Maps a skill key to game item names whose icons SetIcons uses when no embedded image
        /// loads.
        /// </summary>
        private static readonly Dictionary<string, string[]> IconItems = new Dictionary<string, string[]>
        {
            ["Mage_Firebolt"] = new[] { "StaffFireball" },
            ["Mage_IceShards"] = new[] { "StaffIceShards" },
            ["Mage_LightningBolt"] = new[] { "StaffLightning", "Thunderstone" },
            ["Mage_Blink"] = new[] { "Feathers", "CapeFeather" },
            ["Mage_FrostNova"] = new[] { "FreezeGland", "TrophyHatchling" },
            ["Mage_FlameWave"] = new[] { "SurtlingCore" },
            ["Mage_ArcaneBarrier"] = new[] { "StaffShield" },
            ["Mage_Meteor"] = new[] { "TrophySurtling", "SurtlingCore" },
            ["Mage_Thunderstorm"] = new[] { "TrophyEikthyr" },
            ["Mage_Singularity"] = new[] { "BlackCore", "Eitr" },
            ["Mage_FrozenPath"] = new[] { "FreezeGland", "TrophyHatchling" },
            ["Mage_Frostbite"] = new[] { "FreezeGland" },
            ["Mage_ArcTether"] = new[] { "StaffLightning", "Thunderstone" },
            ["Mage_ArcaneFont"] = new[] { "MeadEitrLingering", "Eitr" },
            ["Mage_ArcaneBrilliance"] = new[] { "MeadEitrMinor", "Eitr" },
            ["Mage_ElementalAttunement"] = new[] { "StaffFireball" },
            ["Mage_ArcaneEfficiency"] = new[] { "Eitr" },
            ["Mage_ArcaneFeedback"] = new[] { "MeadHealthMinor", "MeadHealthMedium" },
        };

        /// <summary>
        /// Holds the passives only. Each one is also added to Def through AddPassive.
        /// </summary>
        public static readonly List<MagePassive> Passives = new List<MagePassive>();

        /// <summary>
        /// The order matters: shared state is set up, then Def is created, then skills are added.
        /// Sorting and the config reset run only after every skill has bound its config entries.
        /// </summary>
        internal static void Register()
        {
            // Adding to both Passives and Def keeps the two lists in step.
            void AddPassive(MagePassive p) { Passives.Add(p); Def.Add(p); }

            // This runs before any skill is constructed.
            MageSkill.InitShared();
            Def = new ZallarexClass(Id, "Mage",
                "A wielder of raw Eitr who bends fire, frost and lightning to their will. Mages strike from " +
                "range, freeze and burn their foes and blink out of danger. Uses Eitr.",
                "Eitr", new Color(0.45f, 0.65f, 1f), "mage_silhouette.png");

            Def.Add(new Mage_Firebolt());
            Def.Add(new Mage_IceShards());
            Def.Add(new Mage_LightningBolt());
            Def.Add(new Mage_Blink());
            Def.Add(new Mage_FrostNova());
            Def.Add(new Mage_FlameWave());
            Def.Add(new Mage_FrozenPath());
            Def.Add(new Mage_ArcaneBarrier());
            Def.Add(new Mage_ChainLightning());
            Def.Add(new Mage_Blizzard());
            Def.Add(new Mage_FireTornado());
            Def.Add(new Mage_Singularity());
            Def.Add(new Mage_ArcaneFont());
            Def.Add(new Mage_ArcaneBrilliance());
            Def.Add(new Mage_Meteor());
            Def.Add(new Mage_Thunderstorm());
            Def.Add(new Mage_Cryofreeze());
            Def.Add(new Mage_Frostbite());
            Def.Add(new Mage_ArcTether());

            // Arguments are id, name, description, stat key, MIN bonus, MAX bonus, label, unit,
            // tags, then icon items. Arcane Haste, for example, goes from 3.33 to 10 percent
            // shorter cooldowns.
            AddPassive(new MagePassive("Mage_EitrAttunement", "Eitr Attunement",
                "Eitr flows through you. Increases your Intellect (from levels and gear), and with it your maximum Eitr and spell power.",
                "intpct", 2f, 6f, "Intellect", "%", "Intellect", "MeadEitrMinor"));
            AddPassive(new MagePassive("Mage_ArcaneFlow", "Arcane Flow",
                "Your Eitr returns a little faster once the pause after casting is over.",
                "eitrregen", 5f, 15f, "Eitr Regeneration", "%", "Eitr Regeneration", "MeadEitrLingering", "MeadEitrMinor"));
            AddPassive(new MagePassive("Mage_ElementalAttunement", "Elemental Attunement",
                "You are attuned to the elements. All your magic deals more damage: spells, staffs and wands alike.",
                "magicdamage", 5f, 15f, "Magic Damage", "%", "Magic Damage", "StaffFireball"));
            AddPassive(new MagePassive("Mage_ArcaneResilience", "Arcane Resilience",
                "You've learned to turn the elements aside. Take less fire, frost, lightning and poison damage.",
                "elemresist", 10f, 30f, "Elemental Damage Taken", "% less", "Elemental Resistance",
                "ArmorMageChest_Ashlands", "HelmetMage"));
            AddPassive(new MagePassive("Mage_ArcaneHaste", "Arcane Haste",
                "Your spells come back faster. Shortens all your cooldowns.",
                "skill:*:cooldown", 3.33f, 10f, "Cooldowns", "% shorter", "Cooldown Reduction", "Feathers"));
            AddPassive(new MagePassive("Mage_ArcaneEfficiency", "Arcane Efficiency",
                "You waste nothing when you cast. Your spells cost less Eitr.",
                "skill:*:cost", 3.33f, 10f, "Eitr Costs", "% lower", "Cost Reduction", "Eitr"));
            AddPassive(new MagePassive("Mage_ArcaneFeedback", "Arcane Feedback",
                "Your magic feeds back into you. Heal for a share of all the magic damage you deal, from spells and staffs alike.",
                "spellleech", 0.33f, 1f, "Magic Damage Returned As Health", "%", "Healing", "MeadHealthMinor"));
            AddPassive(new MagePassive("Mage_Spellblade", "Spellblade",
                "Channel your Eitr through your weapon. Your melee weapon attacks deal bonus lightning " +
                "damage equal to a share of your maximum Eitr, so you can still fight when your spells run dry.",
                "spellblade", 5f, 15f, "Max Eitr As Lightning Damage", "%", "Weapon Damage", "SwordMistwalker", "StaffFireball"));

            // Spell Piercer's tooltip comes from PierceLines rather than one stat line.
            AddPassive(new MagePassive("Mage_SpellPiercer", "Spell Piercer",
                "Your spells break through enemy resistance. Enemies that resist an element take more of its "
                + "damage from your spells, and enemies immune to it take a little.",
                "spellpierce", 33.33f, 100f, "Resistance Pierced", "%", "Resistance Piercing",
                "SpearCarapace") { RankLines = MageSkill.PierceLines });

            // Orders Def.Skills by required level.
            Def.Skills.Sort((a, b) => a.RequiredLevel.CompareTo(b.RequiredLevel));
            // This must come after every skill and passive above has bound its entries in
            // ZallarexConfig.Mage, because those are the entries it resets.
            UpdateOldSettings();

            // Indices 0 to 2 name the three talent trees and give each one's focus text.
            Def.TreeRoles[0] = "Fire";
            Def.TreeFocus[0] = "Burning damage, explosions and lingering flames: Firebolt, Flame Wave, Fire Tornado and Meteor, with Fire crits and cheaper casting along the way.";
            Def.TreeRoles[1] = "Lightning";
            Def.TreeFocus[1] = "Fast strikes, chains between enemies and staggering bolts: Lightning Bolt, Chain Lightning and Thunderstorm, with Blink and Singularity for getting around.";
            Def.TreeRoles[2] = "Frost";
            Def.TreeFocus[2] = "Slows, area control and protection: Ice Shards, Frost Nova, Blizzard and Frozen Path, with Arcane Barrier as the Frost mage's shield.";
            // Registers the class only once its skills, passives and tree texts are all in place.
            Classes.Register(Def);

            // The icon is passed as a lambda, so it is read when needed rather than now; skill
            // icons are only assigned later in SetIcons. If the skill is not found, ?. yields
            // null.
            GameData.AddStatusEffect<SE_ZallaRex_ArcaneFlow>("ZallaRex_ArcaneFlow", "Arcane Flow",
                () => Def.GetSkill(nameof(Mage_ArcaneFont))?.Definition.Icon);
            GameData.AddStatusEffect<SE_ZallaRex_ArcaneBarrier>("ZallaRex_ArcaneBarrier", "Arcane Barrier",
                () => Def.GetSkill(nameof(Mage_ArcaneBarrier))?.Definition.Icon);
            GameData.AddStatusEffect<SE_ZallaRex_BlinkBarrier>("ZallaRex_BlinkBarrier", "Blink Surge",
                () => Def.GetSkill(nameof(Mage_Blink))?.Definition.Icon);
            GameData.AddStatusEffect<SE_ZallaRex_ArcaneBrilliance>("ZallaRex_ArcaneBrilliance", "Arcane Brilliance",
                () => Def.GetSkill(nameof(Mage_ArcaneBrilliance))?.Definition.Icon);
            // Defers icon setup to GameData.OnObjectDB, because item icons need an ObjectDB.
            GameData.OnObjectDB.Add(SetIcons);
        }

        /// <summary>
        /// Brings settings left over from an old version up to the current numbers, once: every Mage setting
        /// except Meteor's goes back to its default.
        /// </summary>
        private static void UpdateOldSettings()
        {
            // The marker defaults to 1. Any value below 3 triggers the reset once; it is then set
            // to 3, so later runs return at the next line.
            ConfigEntry<int> marker = ZallarexConfig.Mage.Bind("0 - Mage", "Settings version", 1,
                "Used by the mod to bring old settings up to date after a rebalance. Leave it alone.");
            if (marker.Value >= 3) return;

            // Autosave is turned off so each reset does not write the file separately. The
            // previous setting is restored afterwards, followed by one explicit Save.
            bool save = ZallarexConfig.Mage.SaveOnConfigSet;
            ZallarexConfig.Mage.SaveOnConfigSet = false;
            List<ConfigEntryBase> updated = new List<ConfigEntryBase>();
            // Only sections starting with "Mage_" are reset, except "Mage_Meteor". The marker
            // lives in "0 - Mage", so it is never reset itself.
            foreach (KeyValuePair<ConfigDefinition, ConfigEntryBase> e in ZallarexConfig.Mage)
                if (e.Key.Section.StartsWith("Mage_") && e.Key.Section != "Mage_Meteor") updated.Add(e.Value);
            // Each collected entry goes back to its default value. The count of collected entries
            // appears in the log line.
            foreach (ConfigEntryBase entry in updated) entry.BoxedValue = entry.DefaultValue;
            marker.Value = 3;

            ZallarexConfig.Mage.SaveOnConfigSet = save;
            ZallarexConfig.Mage.Save();
            Plugin.Log.LogInfo($"Mage settings updated to the 0.1.7 numbers ({updated.Count} settings).");
        }

        private static void SetIcons(ObjectDB db)
        {
            // The class icon keeps any existing value, then tries the embedded file, then the
            // staff item icons.
            Def.Icon = Def.Icon ?? GameData.EmbeddedIcon(Def.IconFile) ?? GameData.ItemIcon(db, "StaffFireball", "StaffIceShards");
            // Each skill without an icon tries, in order: embedded file, IconItems entry, the
            // passive's own icon items, then the class icon.
            foreach (ZallarexSkill s in Def.Skills)
            {
                if (s.Definition.Icon != null) continue;
                if (IconFiles.TryGetValue(s.Key, out string file)) s.Definition.Icon = GameData.EmbeddedIcon(file);
                if (s.Definition.Icon == null && IconItems.TryGetValue(s.Key, out string[] items))
                    s.Definition.Icon = GameData.ItemIcon(db, items);
                if (s.Definition.Icon == null && s is MagePassive mp) s.Definition.Icon = GameData.ItemIcon(db, mp.IconItems);
                // As long as Def.Icon is set, every skill leaves this loop with an icon.
                if (s.Definition.Icon == null) s.Definition.Icon = Def.Icon;
            }
            // Talents are handled after skills, so the skill icons they borrow are already
            // assigned. Each talent tries its art icon, its linked skill, its named IconSkill, a
            // skill named in its mods, its items, then the class icon.
            foreach (TalentDef t in Def.Talents)
            {
                if (t.Icon != null) continue;
                t.Icon = Talents.ArtIcon(t);
                if (t.Icon != null) continue;
                if (t.Skill != null) { t.Icon = t.Skill.Icon; continue; }
                if (!string.IsNullOrEmpty(t.IconSkill)) t.Icon = Def.GetSkill(t.IconSkill)?.Icon;
                if (t.Icon == null)
                    foreach (StatMod m in t.Mods)
                        if (m.Stat.StartsWith("skill:Mage_")) { t.Icon = Def.GetSkill(m.Stat.Split(':')[1])?.Icon; break; }
                if (t.Icon == null) t.Icon = GameData.ItemIcon(db, t.IconItems) ?? Def.Icon;
            }
        }
    }
}
