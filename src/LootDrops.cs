/*
 * Rolls, stores and displays randomized loot gear. When a monster dies, the owning client picks a
 * biome tier, draws a piece of gear from a weighted per-tier pool and draws a rarity from weight
 * tables blended by level. It then clones the item and writes its rarity, item level, primary stat
 * parts and secondary stat parts into the item's custom data. Stat numbers are never stored: each
 * part keeps a share and a 0..1 roll, and StatsOf, SecondaryOf and RangeText rebuild values from
 * the current settings, rarity, slot and item level on every read. Reforging takes two calls,
 * ReforgeRoll saving choices under the pending key and ReforgeChoose applying one and clearing it.
 * Bind must run before any roll or read, since most settings are read without null checks, and the
 * local player's boss tier and equipped-stat totals live in shared statics refreshed by Tick and
 * Refresh.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ZallaRex;

/// <summary>
/// All state here is static and shared by every caller on this client: the config entries, the
/// cached drop pool and the equipped-stat totals.
/// </summary>
internal static class ZallarexLoot
{
    /// <summary>
    /// Every setting below is bound under this section name, and Bind hands the same name to
    /// PersonalLoot so its settings join it.
    /// </summary>
    internal const string Section = "20 - Loot";

    // The loot an ZallaRex item carries in its custom data: its rarity, the item level it rolled at, what part
    // of it the item's stat points were spent on, and (Epic and up) an extra rank for a class ability.
    internal const string KRarity = "zallarex_rar";
    internal const string KLevel = "zallarex_lvl";
    internal const string KQuality = "zallarex_lvl_q"; // the item's quality when the item level was rolled
    /// <summary>
    /// Primary stats, saved as "key:share:roll" parts joined by ';'. The share is the part of the
    /// item's points the stat gets, and the roll places it in the roll range; the number itself is
    /// rebuilt on each read.
    /// </summary>
    internal const string KStats = "zallarex_stats";
    /// <summary>
    /// Secondary stats in the same "key:share:roll" format; a flag saves share 0 and no roll field.
    /// </summary>
    internal const string KSecondary = "zallarex_sec";
    /// <summary>
    /// A class ability bonus saved as "skillKey:amount"; RankOf splits it at the last colon, so
    /// only the final field is read as the amount.
    /// </summary>
    internal const string KRank = "zallarex_rank";
    /// <summary>
    /// An unfinished reforge, saved as "line|choice;choice;..." where the line number counts
    /// primaries first, then secondaries.
    /// </summary>
    internal const string KPending = "zallarex_reforge";
    /// <summary>
    /// How many entries a reforge offers with the current stat included, so at most three new
    /// candidates.
    /// </summary>
    internal const int ReforgeChoices = 4;
    /// <summary>
    /// Key on the player's network object holding its highest unlocked boss tier; readers use -2 as
    /// the default meaning nothing has been published yet.
    /// </summary>
    internal const string KBossTier = "zallarex_bosstier";

    /// <summary>
    /// The numeric values index RarityNames, RarityHex and RarityColors and are what KRarity
    /// stores, so reordering members changes how saved items read. None is only another name for
    /// Common.
    /// </summary>
    internal enum Rarity { Common, Uncommon, Rare, Epic, Legendary, Mythic, Artifact, Set, None = Common }
    internal const Rarity Best = Rarity.Artifact; // the top rolled rarity; Set is never rolled

    /// <summary>
    /// Same order as the enum; ParseWeights and the console command match rarity names against
    /// these case-insensitively.
    /// </summary>
    internal static readonly string[] RarityNames = { "Common", "Uncommon", "Rare", "Epic", "Legendary", "Mythic", "Artifact", "Set" };
    /// <summary>
    /// Rich-text colours for tooltip headers, one per rarity in enum order.
    /// </summary>
    internal static readonly string[] RarityHex = { "#ffffff", "#1eff00", "#0070dd", "#a335ee", "#ff8000", "#e6242b", "#e6cc80", "#40e0c0" };
    /// <summary>
    /// Unity colours in the same enum order as RarityHex.
    /// </summary>
    internal static readonly Color[] RarityColors = {
        Color.white,
        new Color(0.12f, 1f, 0f),      // uncommon green
        new Color(0.00f, 0.44f, 0.87f), // rare blue
        new Color(0.64f, 0.21f, 0.93f), // epic purple
        new Color(1f, 0.50f, 0f),      // legendary orange
        new Color(0.90f, 0.14f, 0.17f), // mythic scarlet
        new Color(0.90f, 0.80f, 0.50f), // artifact gold
        new Color(0.25f, 0.88f, 0.75f), // set turquoise
    };

    internal static ConfigEntry<bool> Enabled;
    internal static ConfigEntry<bool> BossCap;
    /// <summary>
    /// DropChance, DropPerStar, EliteChance and PrevTierChance are percents compared against
    /// Random.value x 100; BaseBudget and BudgetPerLevel feed Budget.
    /// </summary>
    internal static ConfigEntry<float> DropChance, DropPerStar, EliteChance, BaseBudget, BudgetPerLevel, PrevTierChance;
    internal static ConfigEntry<float> SecondaryShare, RankChance;
    /// <summary>
    /// A "min-max" percent pair parsed by RollBounds on every read.
    /// </summary>
    internal static ConfigEntry<string> RollRange;
    /// <summary>
    /// BossTiers is a "key:tier" list read by MyBossTier; EliteBossTop is a rarity weight table
    /// used by EliteBossWeights once there's no next boss tier.
    /// </summary>
    internal static ConfigEntry<string> BossTiers, EliteBossTop;
    internal static ConfigEntry<int> BossDrops, EliteBossExtra, RarityTopLevel;
    internal static ConfigEntry<float> LegendaryRankChance, GroundGlowBrightness, GroundGlowSize;
    /// <summary>
    /// These and the caps below are read through the clamping helpers further down, which fall back
    /// to defaults while unbound.
    /// </summary>
    internal static ConfigEntry<float> ProcChance, ParryDamageMult, GearAttackSpeedCap, ChainCooldown;
    internal static ConfigEntry<float> ExplosiveRadius;
    internal static ConfigEntry<float> SlowCap, ThornsCap, StaminaCutCap, NoiseCutCap;
    /// <summary>
    /// A "min-max" coin range parsed by PlunderWorth.
    /// </summary>
    internal static ConfigEntry<string> PlunderValue;
    internal static ConfigEntry<bool> GroundGlow, GroundGlowLight;

    // The rarity weights of each biome's bosses.
    internal static ConfigEntry<string>[] BossWeights;
    /// <summary>
    /// Defaults for the later boss tiers, each a "Rarity:weight" list; the weights are relative and
    /// need not add to 100.
    /// </summary>
    internal const string BossPlains = "Rare:30,Epic:54.5,Legendary:15,Mythic:0.5";
    internal const string BossMist = "Rare:5,Epic:68.5,Legendary:25,Mythic:1.5";
    internal const string BossLast = "Epic:57,Legendary:40,Mythic:2.5,Artifact:0.5";
    /// <summary>
    /// Default for an Elite boss's extra pieces at the last tier, and the fallback when
    /// EliteBossTop isn't bound.
    /// </summary>
    internal const string EliteTopDefault = "Epic:30,Legendary:55,Mythic:12,Artifact:3";
    /// <summary>
    /// Each pair is blended by monster level in PickRarity, from the level 1 table toward the
    /// top-level one.
    /// </summary>
    internal static ConfigEntry<string> NormalWeights, NormalWeightsTop;
    internal static ConfigEntry<string> EliteWeights, EliteWeightsTop;
    /// <summary>
    /// Comma-separated "Name:value" tables: StatCounts and SecondaryCounts accept a "lo-hi" range,
    /// the others are read through Lookup.
    /// </summary>
    internal static ConfigEntry<string> StatCounts, RarityBudget, SlotWeights, SecondaryCounts, SecondaryRates;
    /// <summary>
    /// Primary stat weight tables keyed by the names in PrimaryStats.Names; StatWeights chooses one
    /// of them per item.
    /// </summary>
    internal static ConfigEntry<string> StaffWeights, MeleeWeights, RangedWeights, ShieldWeights, CasterWeights, OtherWeights;

    /// <summary>A secondary stat an item can roll: its key, its name and what one stat point is worth.</summary>
    private sealed class Secondary
    {
        /// <summary>
        /// Matches the keys in SecondaryRates and in saved parts; SecondaryOf skips any saved key
        /// not found in the table.
        /// </summary>
        public string Key;
        public string Name;
        public bool Percent;     // a chance: 50 means 50% (crit chance, attack speed, resistances); else a number
        public bool EpicOnly;    // Epic and up only (true damage, double jump)
        public bool Flag;        // a yes-or-no ability with no number (recalling, indomitable, feather fall, ...)
        public bool Neg;         // less is better: the tooltip shows "-5%" (stamina use, noise)
        /// <summary>
        /// Only the default: SecondaryValueOf prefers the SecondaryRates setting for this key.
        /// </summary>
        public float Rate;       // what one secondary point gives
        public int Dec;          // decimals to show when rolled (health per second)
        public string Group;     // alternatives that never share one item (the four elementals, the physical resistances)
        public float Weight = 1; // how likely the roll is when there's a choice: only one damage type goes on a weapon
        public Func<string> Suffix;                  // a note after the value, when it depends on the item or the settings
        /// <summary>
        /// Which items may roll this stat; RollSecondary and ReforgePool call it for each
        /// candidate.
        /// </summary>
        public Func<ItemDrop.ItemData, bool> Allowed;
        public Func<ItemDrop.ItemData, string> NameFor; // the name when it depends on the item (weapon skill)
    }

    /// <summary>
    /// Grouped members split a weight of about one between them, such as the four elementals at 1/4
    /// each, so a whole group is about as likely on a draw as one ungrouped stat. Once a member is
    /// drawn, RollSecondary drops the rest of its group. Table order only matters for ties; display
    /// follows the order saved on the item.
    /// </summary>
    private static readonly Secondary[] Secondaries =
    {
        new Secondary { Key = "critchance", Name = "Crit Chance", Percent = true, Rate = 0.15f,
            Allowed = i => IsWeapon(i) && !IsStaff(i) || IsJewelry(i) || IsType(i, "Helmet") },
        new Secondary { Key = "spellcrit", Name = "Spell Crit Chance", Percent = true, Rate = 0.15f,
            Allowed = i => IsStaff(i) || IsJewelry(i) || IsType(i, "Helmet") },
        new Secondary { Key = "critdamage", Name = "Crit Damage", Percent = true, Rate = 0.75f,
            Allowed = i => IsJewelry(i) || IsType(i, "Helmet") || IsType(i, "Shoulder") },
        new Secondary { Key = "spellpower", Name = "Spell Power", Percent = false, Rate = 1f,
            Allowed = i => IsStaff(i) || IsArmor(i) || IsType(i, "Shield") },
        new Secondary { Key = "attackpower", Name = "Attack Power", Percent = false, Rate = 1f,
            Allowed = i => IsWeapon(i) && !IsStaff(i) || IsArmor(i) || IsType(i, "Shield") },
        new Secondary { Key = "truedamage", Name = "True Damage", Percent = false, Rate = 0.25f, EpicOnly = true,
            Allowed = i => IsWeapon(i) && !IsStaff(i) },
        new Secondary { Key = "blockpower", Name = "Block Power", Percent = true, Rate = 1.5f, Allowed = i => IsType(i, "Shield") },
        new Secondary { Key = "defense", Name = "Blocking and Dodge", Percent = false, Rate = 0.75f, Allowed = i => IsArmor(i) || IsType(i, "Shield") },
        new Secondary { Key = "bonusarmor", Name = "Bonus Armor", Percent = false, Rate = 1f, Allowed = i => IsArmor(i) || IsType(i, "Shield") },
        new Secondary { Key = "hpps", Name = "Health per second", Percent = false, Rate = 0.05f, Dec = 1, Allowed = i => IsArmor(i) || IsType(i, "Shield") },
        new Secondary { Key = "blockdamage", Name = "Damage on block", Percent = false, Rate = 3f,
            Suffix = () => $" (x{ParryMult():0.#} on a parry)", Allowed = i => IsType(i, "Shield") || IsMelee(i) },
        new Secondary { Key = "speed", Name = "Movement Speed", Percent = true, Rate = 0.4f, Allowed = i => IsType(i, "Legs") || IsType(i, "Shoulder") },
        // Weapon elemental damage: one type per item (group "proc")
        new Secondary { Key = "procfire", Name = "Fire damage", Percent = false, Rate = 5f, Group = "proc", Weight = 1/4f,
            Suffix = ProcText, Allowed = i => IsWeapon(i) && !IsStaff(i) },
        new Secondary { Key = "procfrost", Name = "Frost damage", Percent = false, Rate = 5f, Group = "proc", Weight = 1/4f,
            Suffix = ProcText, Allowed = i => IsWeapon(i) && !IsStaff(i) },
        new Secondary { Key = "proclightning", Name = "Lightning damage", Percent = false, Rate = 5f, Group = "proc", Weight = 1/4f,
            Suffix = ProcText, Allowed = i => IsWeapon(i) && !IsStaff(i) },
        new Secondary { Key = "procpoison", Name = "Poison damage", Percent = false, Rate = 5f, Group = "proc", Weight = 1/4f,
            Suffix = ProcText, Allowed = i => IsWeapon(i) && !IsStaff(i) },
        new Secondary { Key = "weapondamage", Name = "Weapon Damage", Percent = false, Rate = 1.5f, Allowed = i => IsWeapon(i) },
        new Secondary { Key = "attackspeed", Name = "Attack Speed", Percent = true, Rate = 0.75f, Allowed = i => IsWeapon(i) || IsJewelry(i) },
        new Secondary { Key = "elemresist", Name = "Magic Resistance", Percent = true, Rate = 1f, Allowed = i => IsArmor(i) || IsType(i, "Shield") },
        // Durability: one of these per item (group "durability")
        new Secondary { Key = "selfrepair", Name = "Self-Repair", Percent = true, Rate = 1f, Group = "durability", Weight = 1/2f,
            Suffix = () => " (durability a minute)", Allowed = i => i.m_shared.m_useDurability },
        new Secondary { Key = "indestructible", Name = "Indestructible", Flag = true, EpicOnly = true, Group = "durability", Weight = 1/4f,
            Allowed = i => i.m_shared.m_useDurability },
        new Secondary { Key = "maxdurability", Name = "Max Durability", Percent = true, Rate = 5f, Group = "durability", Weight = 1/2f, Allowed = i => i.m_shared.m_useDurability },
        // Weapon hit effects
        new Secondary { Key = "slow", Name = "Slow on Hit", Percent = true, Rate = 1.5f,
            Suffix = () => " (2 s, not bosses)", Allowed = i => IsWeapon(i) && !IsStaff(i) },
        new Secondary { Key = "eitrleech", Name = "Eitr Leech", Percent = true, Rate = 0.25f,
            Allowed = i => IsWeapon(i) && !IsStaff(i) },
        new Secondary { Key = "chainlightning", Name = "Chain Lightning", Percent = true, Rate = 1f,
            NameFor = i => $"chance on hit to cast Chain Lightning (rank {GearStats.ChainRank(LevelOf(i))})",
            Allowed = i => IsWeapon(i) && !IsStaff(i) },
        new Secondary { Key = "explosive", Name = "Explosive Arrows", Percent = true, Rate = 3f,
            Suffix = () => $" (of the arrow's damage as fire, within {ExplosionRadius():0.#} m)", Allowed = IsRanged },
        new Secondary { Key = "recall", Name = "Recalling", Flag = true, Suffix = () => " (comes back when thrown)", Allowed = IsThrowable },
        new Secondary { Key = "trophy", Name = "Trophy Taker", Percent = true, Rate = 1f,
            Suffix = () => " (chance a kill drops its trophy)", Allowed = i => IsWeapon(i) || IsType(i, "Helmet") },
        new Secondary { Key = "weaponskill", Name = "Weapon Skill", Percent = false, Rate = 0.75f,
            NameFor = i => ZallarexSkills.NameOf(i.m_shared.m_skillType), Suffix = () => " skill", Allowed = IsWeapon },
        new Secondary { Key = "summonhp", Name = "Summon Health", Percent = true, Rate = 2f, Allowed = i => IsSummonStaff(i) || IsJewelry(i) },
        new Secondary { Key = "summondmg", Name = "Summon Damage", Percent = true, Rate = 2f, Allowed = i => IsSummonStaff(i) || IsJewelry(i) },
        // Physical resistances: one of these per item (group "physres")
        new Secondary { Key = "resblunt", Name = "Blunt Resistance", Percent = true, Rate = 1f, Group = "physres", Weight = 1/4f, Allowed = i => IsArmor(i) || IsType(i, "Shield") },
        new Secondary { Key = "resslash", Name = "Slash Resistance", Percent = true, Rate = 1f, Group = "physres", Weight = 1/4f, Allowed = i => IsArmor(i) || IsType(i, "Shield") },
        new Secondary { Key = "respierce", Name = "Pierce Resistance", Percent = true, Rate = 1f, Group = "physres", Weight = 1/4f, Allowed = i => IsArmor(i) || IsType(i, "Shield") },
        new Secondary { Key = "resphysical", Name = "Physical Resistance", Percent = true, Rate = 0.5f, Group = "physres", Weight = 1/4f, Allowed = i => IsArmor(i) || IsType(i, "Shield") },
        new Secondary { Key = "heatres", Name = "Heat Resistance", Percent = true, Rate = 2f, Allowed = i => IsBodyArmor(i) },
        new Secondary { Key = "thorns", Name = "Thorns", Percent = true, Rate = 1.5f,
            Suffix = () => " (melee damage reflected)", Allowed = i => IsType(i, "Chest") || IsType(i, "Legs") || IsType(i, "Helmet") || IsType(i, "Shield") },
        new Secondary { Key = "indomitable", Name = "Indomitable", Flag = true, Suffix = () => " (no knockback or stagger while blocking)", Allowed = i => IsType(i, "Shield") },
        // Weapon use and defending
        new Secondary { Key = "parrybonus", Name = "Parry Bonus", Percent = true, Rate = 2f, Allowed = i => IsType(i, "Shield") || IsMelee(i) },
        new Secondary { Key = "parryms", Name = "ms Parry Window", Percent = false, Rate = 5f, Allowed = i => IsType(i, "Shield") || IsMelee(i) },
        // Stamina use and noise: less is better
        new Secondary { Key = "sprintcost", Name = "Sprint Stamina Use", Percent = true, Neg = true, Rate = 1.5f, Allowed = i => IsType(i, "Legs") || IsType(i, "Shoulder") },
        new Secondary { Key = "jumpcost", Name = "Jump Stamina Use", Percent = true, Neg = true, Rate = 1.5f, Allowed = i => IsType(i, "Legs") || IsType(i, "Shoulder") },
        new Secondary { Key = "dodgecost", Name = "Dodge Stamina Use", Percent = true, Neg = true, Rate = 1.5f, Allowed = i => IsType(i, "Chest") || IsType(i, "Legs") || IsType(i, "Shoulder") },
        new Secondary { Key = "drawcost", Name = "Bow Draw Stamina Use", Percent = true, Neg = true, Rate = 1.5f, Allowed = i => IsType(i, "Bow") },
        new Secondary { Key = "noise", Name = "Noise", Percent = true, Neg = true, Rate = 2f, Allowed = i => IsType(i, "Chest") || IsType(i, "Legs") || IsType(i, "Shoulder") },
        new Secondary { Key = "moveskills", Name = "Run, Jump, Swim and Sneak", Percent = false, Rate = 0.75f, Allowed = i => IsType(i, "Legs") || IsType(i, "Shoulder") },
        new Secondary { Key = "featherfall", Name = "Feather Fall", Flag = true, Allowed = i => IsType(i, "Legs") || IsType(i, "Shoulder") },
        new Secondary { Key = "doublejump", Name = "Double Jump", Flag = true, EpicOnly = true, Weight = 1/2f, Allowed = i => IsType(i, "Legs") },
        new Secondary { Key = "weightless", Name = "Weightless", Flag = true, Weight = 1/2f, Allowed = i => i.m_shared.m_weight > 0 },
        new Secondary { Key = "carry", Name = "Carry Weight", Percent = false, Rate = 3f, Allowed = i => IsType(i, "Utility") || IsType(i, "Chest") || IsType(i, "Legs") || IsType(i, "Shoulder") },
        new Secondary { Key = "light", Name = "m Light", Percent = false, Rate = 0.75f, Dec = 1, Suffix = () => " around you", Allowed = i => IsType(i, "Helmet") || IsJewelry(i) },
        new Secondary { Key = "discovery", Name = "Map Discovery Radius", Percent = true, Rate = 2f, Allowed = i => IsType(i, "Helmet") || IsJewelry(i) },
        new Secondary { Key = "plunder", Name = "Plunder", Percent = true, Rate = 1,
            Suffix = () => " (chance a kill drops valuables)", Allowed = i => IsType(i, "Helmet") || IsJewelry(i) },
    };

    /// <summary>
    /// Compares the enum member's name, so strings such as "Helmet" or "Shield" must match ItemType
    /// names exactly.
    /// </summary>
    private static bool IsType(ItemDrop.ItemData i, string t) => i.m_shared.m_itemType.ToString() == t;
    /// <summary>
    /// All four weapon item types count, TwoHandedWeaponLeft included.
    /// </summary>
    private static bool IsWeapon(ItemDrop.ItemData i) =>
        i.m_shared.m_itemType is ItemDrop.ItemData.ItemType.OneHandedWeapon or ItemDrop.ItemData.ItemType.TwoHandedWeapon or ItemDrop.ItemData.ItemType.Bow or ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft;
    /// <summary>
    /// A staff is any weapon whose skill MagicSchools treats as magic, so the staff versus weapon
    /// split follows the skill, not the item type.
    /// </summary>
    private static bool IsStaff(ItemDrop.ItemData i) => IsWeapon(i) && MagicSchools.IsMagic(i.m_shared.m_skillType);
    private static bool IsJewelry(ItemDrop.ItemData i) => IsType(i, "Utility") || IsType(i, "Trinket");
    private static bool IsArmor(ItemDrop.ItemData i) =>
        IsType(i, "Helmet") || IsType(i, "Chest") || IsType(i, "Legs") || IsJewelry(i) || IsType(i, "Shoulder");
    /// <summary>
    /// Either the Bow type or a bow or crossbow skill, so a crossbow typed as a two-handed weapon
    /// still counts as ranged.
    /// </summary>
    private static bool IsRanged(ItemDrop.ItemData i) =>
        IsWeapon(i) && (IsType(i, "Bow") || i.m_shared.m_skillType == Skills.SkillType.Bows || i.m_shared.m_skillType == Skills.SkillType.Crossbows);
    /// <summary>
    /// Melee is what remains of weapons once staffs and ranged ones are taken out, so each weapon
    /// lands in exactly one of the three.
    /// </summary>
    private static bool IsMelee(ItemDrop.ItemData i) => IsWeapon(i) && !IsStaff(i) && !IsRanged(i);
    /// <summary>
    /// Needs a projectile secondary attack, so only melee weapons that can be thrown are offered
    /// Recalling.
    /// </summary>
    private static bool IsThrowable(ItemDrop.ItemData i) =>
        IsMelee(i) && i.m_shared.m_secondaryAttack != null && i.m_shared.m_secondaryAttack.m_attackType == Attack.AttackType.Projectile;
    /// <summary>
    /// Only staffs using BloodMagic or MagicSchools.Summoning count.
    /// </summary>
    private static bool IsSummonStaff(ItemDrop.ItemData i) =>
        IsStaff(i) && (i.m_shared.m_skillType == Skills.SkillType.BloodMagic || i.m_shared.m_skillType == MagicSchools.Summoning);
    private static bool IsBodyArmor(ItemDrop.ItemData i) =>
        IsType(i, "Helmet") || IsType(i, "Chest") || IsType(i, "Legs") || IsType(i, "Shoulder");

    /// <summary>
    /// Shared suffix of the four elemental stats, built at display time so it shows the current
    /// chance setting.
    /// </summary>
    private static string ProcText() => $" ({ProcChancePct():0.#}% chance on hit)";
    /// <summary>
    /// Each helper clamps its setting into a fixed range and supplies a default while unbound; a
    /// ProcChance of 150, for example, reads as 100.
    /// </summary>
    internal static float ProcChancePct() => Mathf.Clamp(ProcChance?.Value ?? 20f, 0f, 100f);
    internal static float ParryMult() => Mathf.Max(0f, ParryDamageMult?.Value ?? 2f);
    internal static float ChainCooldownSeconds() => Mathf.Clamp(ChainCooldown?.Value ?? 5f, 0f, 120f);
    internal static float ExplosionRadius() => Mathf.Clamp(ExplosiveRadius?.Value ?? 3f, 0.5f, 10f);
    /// <summary>
    /// Slow's upper clamp is 90, lower than the other caps.
    /// </summary>
    internal static float SlowCapPct() => Mathf.Clamp(SlowCap?.Value ?? 50f, 0f, 90f);
    internal static float ThornsCapPct() => Mathf.Clamp(ThornsCap?.Value ?? 50f, 0f, 100f);
    internal static float StaminaCapPct() => Mathf.Clamp(StaminaCutCap?.Value ?? 50f, 0f, 100f);
    internal static float NoiseCapPct() => Mathf.Clamp(NoiseCutCap?.Value ?? 75f, 0f, 100f);
    /// <summary>A Plunder drop's worth in coins, min and max, read from the "min-max" setting.</summary>
    internal static void PlunderWorth(out int min, out int max)
    {
        // Defaults apply to any half that doesn't parse; min is at least 1 and max never below
        // min, so "200-50" gives 200 to 200 and "10" alone gives 10 to 100.
        min = 5; max = 100;
        string[] p = (PlunderValue?.Value ?? "5-100").Split('-');
        if (p.Length != 0 && int.TryParse(p[0].Trim(), out int lo)) min = Mathf.Max(1, lo);
        if (p.Length > 1 && int.TryParse(p[1].Trim(), out int hi)) max = Mathf.Max(min, hi);
        else max = Mathf.Max(min, max);
    }

    /// <summary>
    /// The defaults given here are what the rolling, drop and tooltip code reads until the config
    /// file overrides them.
    /// </summary>
    internal static void Bind(ConfigFile cfg)
    {
        Enabled = cfg.Bind(Section, "ZallaRex loot", true,
            "Monsters drop ZallaRex gear with a rarity and stats. Off: no ZallaRex drops (gear that already has stats keeps them).");
        DropChance = cfg.Bind(Section, "Gear drop chance (percent)", 2f,
            "Chance a normal monster drops one piece of gear when it dies.");
        // DropFor adds this per star to DropChance: 2 + 0.05 x 10 stars = 2.5 percent.
        DropPerStar = cfg.Bind(Section, "Extra drop chance per star (percent)", 0.05f,
            "Added to the drop chance for each star the monster has (40 stars at 0.05 = +2%).");
        // Replaces the normal chance for Elites; compared with Random.value x 100, so 100 always
        // drops one piece.
        EliteChance = cfg.Bind(Section, "Elite drop chance (percent)", 100f,
            "Chance an Elite drops one piece of gear (instead of the normal chance). 100 = always.");
        // Floored at 0 in DropFor, so a negative value means no boss drops.
        BossDrops = cfg.Bind(Section, "Boss drops", 4,
            "Pieces of gear a boss always drops.");
        // Rolled after the normal boss drops, with the table EliteBossWeights returns for the
        // boss's tier.
        EliteBossExtra = cfg.Bind(Section, "Elite boss: extra pieces", 1,
            "A boss that rolls as an Elite drops this many more pieces, with the next boss's rarity chances (an Elite Eikthyr's extra piece rolls like The Elder's, Uncommon 40 and Rare 60). With personal loot, each player gets their own.");
        EliteBossTop = cfg.Bind(Section, "Elite boss: extra piece chances at the last tier", EliteTopDefault,
            "Fader and Kall Fimbulbringer have no next boss: an Elite one's extra pieces roll with these chances (relative weights).");
        // PickItem applies this only when the earlier tier's pool has any gear.
        PrevTierChance = cfg.Bind(Section, "Older tier chance (percent)", 25f,
            "Chance a drop comes from the biome tier before the one the monster is in, instead of its own.");
        // When off, CapFor and CapForPlayer return int.MaxValue, so the monster's biome alone sets
        // the tier.
        BossCap = cfg.Bind(Section, "Gear capped by bosses killed", true,
            "Gear from monsters only comes from biome tiers up to the biome of the strongest boss the killer has killed (none yet: Meadows gear), so early monsters can't be farmed for late gear and late gear needs the boss first. The item level still comes from the monster. Bosses' own drops come from their biome.");
        // Entries starting with "$" are matched against Progress.BossesKilled, all others against
        // the player's unique keys; MyBossTier keeps the highest tier found.
        BossTiers = cfg.Bind(Section, "Boss tiers",
            "$enemy_eikthyr:0,$enemy_gdking:1,$enemy_bonemass:2,$enemy_dragon:3,$enemy_goblinking:4,$enemy_seekerqueen:5,$enemy_fader:6,$enemy_frozenking:6,defeated_eikthyr:0,defeated_gdking:1,defeated_bonemass:2,defeated_dragon:3,defeated_goblinking:4,defeated_queen:5,defeated_fader:6",
            "The biome tier each boss opens (0 Meadows, 1 Black Forest, 2 Swamp, 3 Mountain, 4 Plains, 5 Mistlands, 6 Ashlands and Deep North). $enemy_... = ZallaRex's record of the bosses this character has killed (or was nearby for); defeated_... = Valheim's own record on the character.");
        // PickRarity maps level 1 to the low table and this level to the top table; a value below
        // 2 behaves like 2, avoiding a division by zero.
        RarityTopLevel = cfg.Bind(Section, "Rarity top level", 90,
            "Monster level where the \"(top level)\" rarity weights are reached. Levels in between blend evenly from the \"(level 1)\" weights.");
        NormalWeights = cfg.Bind(Section, "Rarity weights, normal monsters (level 1)",
            "Uncommon:95,Rare:5", "How often each rarity drops from a level 1 normal monster (relative weights). Like WoW: mostly Uncommon, Rare now and then, Epics only from Elites and bosses.");
        NormalWeightsTop = cfg.Bind(Section, "Rarity weights, normal monsters (top level)",
            "Uncommon:84,Rare:16", "The same at the top level.");
        EliteWeights = cfg.Bind(Section, "Rarity weights, Elites (level 1)",
            "Uncommon:90,Rare:9,Epic:1", "How often each rarity drops from a level 1 Elite: almost always Uncommon.");
        EliteWeightsTop = cfg.Bind(Section, "Rarity weights, Elites (top level)",
            "Uncommon:25,Rare:65,Epic:10", "The same at the top level: mostly Rare, now and then Epic.");
        // Index b is the biome tier, in the same order as TierOf, TierNames and TierLevels, so the
        // boss tables line up with those tiers.
        string[] biomes = { "Meadows (Eikthyr)", "Black Forest (The Elder)", "Swamp (Bonemass)", "Mountain (Moder)", "Plains (Yagluth)", "Mistlands (The Queen)", "Ashlands and Deep North (Fader, Kall Fimbulbringer)" };
        string[] bossDefaults = { "Uncommon:80,Rare:20", "Uncommon:40,Rare:60", "Rare:70,Epic:30", "Rare:45,Epic:45,Legendary:10", BossPlains, BossMist, BossLast };
        BossWeights = new ConfigEntry<string>[biomes.Length];
        for (int b = 0; b < biomes.Length; b++)
            BossWeights[b] = cfg.Bind(Section, "Rarity weights, bosses: " + biomes[b], bossDefaults[b],
                "How often each rarity drops from the bosses of this biome (relative weights). Their level (and intensity) doesn't change it. Trophies of this biome salvage into enchanting materials with the same chances.");
        // Parsed in Roll as "lo-hi" per rarity; the count is then capped by how many primary stats
        // have a positive weight on the item.
        StatCounts = cfg.Bind(Section, "Stats per rarity",
            "Uncommon:1,Rare:2,Epic:2-3,Legendary:3,Mythic:3,Artifact:3", "How many different primary stats an item of each rarity rolls (at most 5). They share the item's points, so fewer stats means bigger ones.");
        StaffWeights = cfg.Bind(Section, "Primary stat weights: staffs", "Strength:1,Agility:1,Constitution:1,Intellect:4,Wisdom:4",
            "Which primary stats staffs and other magic weapons lean to (about 80% of their points in Intellect and Wisdom). The weights pick the stats and scale their shares of the points, so an item with several stats still keeps most of its points in the stats it leans to. All 1 = no lean; 0 = that stat never rolls there.");
        MeleeWeights = cfg.Bind(Section, "Primary stat weights: melee weapons", "Strength:4,Agility:2,Constitution:1,Intellect:1,Wisdom:1",
            "The same for melee weapons (about half their points in Strength). The weights pick the stats and scale their shares of the points, so an item with several stats still keeps most of its points in the stats it leans to. All 1 = no lean; 0 = that stat never rolls there.");
        RangedWeights = cfg.Bind(Section, "Primary stat weights: bows and crossbows", "Strength:3,Agility:3,Constitution:1,Intellect:1,Wisdom:1",
            "The same for bows and crossbows (Strength for attack power, Agility for stamina). The weights pick the stats and scale their shares of the points, so an item with several stats still keeps most of its points in the stats it leans to. All 1 = no lean; 0 = that stat never rolls there.");
        ShieldWeights = cfg.Bind(Section, "Primary stat weights: shields", "Strength:2,Agility:2,Constitution:3,Intellect:1,Wisdom:1",
            "The same for shields (Constitution, then Strength and Agility for block power and stamina). The weights pick the stats and scale their shares of the points, so an item with several stats still keeps most of its points in the stats it leans to. All 1 = no lean; 0 = that stat never rolls there.");
        CasterWeights = cfg.Bind(Section, "Primary stat weights: caster armor", "Strength:1,Agility:1,Constitution:1,Intellect:3,Wisdom:3",
            "The same for armor and jewelry with an Eitr regen bonus of its own, like Eitr-weave and Embla. The weights pick the stats and scale their shares of the points, so an item with several stats still keeps most of its points in the stats it leans to. All 1 = no lean; 0 = that stat never rolls there.");
        OtherWeights = cfg.Bind(Section, "Primary stat weights: other armor and jewelry", "Strength:1,Agility:1,Constitution:1,Intellect:1,Wisdom:1",
            "The same for all other armor and jewelry (every class wears it, so no lean). The weights pick the stats and scale their shares of the points, so an item with several stats still keeps most of its points in the stats it leans to. All 1 = no lean; 0 = that stat never rolls there.");
        // Worked through Budget: an Uncommon helmet at item level 10 gets (2 + 0.4 x 10) x 0.7 x
        // 0.8 = 3.36 points.
        BaseBudget = cfg.Bind(Section, "Stat points at item level 0", 2f, "An item's stat points = (this + per item level x item level) x rarity x slot, shared between its stats.");
        BudgetPerLevel = cfg.Bind(Section, "Stat points per item level", 0.4f,
            "Each item level adds this many stat points (before rarity and slot). A Rare chest at item level 60 has (2 + 24) = 26. Gear keeps each stat's share, not the number, so changing this changes gear you already have.");
        // Common has no entry, and Budget gives a missing Common 0; any other rarity missing here
        // gets 1.
        RarityBudget = cfg.Bind(Section, "Stat points by rarity (multiplier)",
            "Uncommon:0.7,Rare:1,Epic:1.4,Legendary:1.8,Mythic:2.4,Artifact:3",
            "How many stat points each rarity gets, compared with Rare.");
        // A kind missing here gets 0 from SlotWeight, which makes CanHaveStats false and keeps it
        // out of the drop pool.
        SlotWeights = cfg.Bind(Section, "Stat points by slot (multiplier)",
            // Kinds as Valheim calls them.
            "Chest:1,Legs:1,Helmet:0.8,Shoulder:0.6,Utility:0.6,Trinket:0.6,OneHandedWeapon:0.8,Shield:0.6,TwoHandedWeapon:1.4,TwoHandedWeaponLeft:1.4,Bow:1.4",
            "How many stat points each kind of item gets, compared with a chest. Kinds not listed never roll stats.");
        // Parsed in RollSecondary like the primary counts, except a missing rarity gets no
        // secondaries, and the count is capped by the number of distinct groups the item allows.
        SecondaryCounts = cfg.Bind(Section, "Secondary stats per rarity",
            "Uncommon:2,Rare:2-3,Epic:3-4,Legendary:4-5,Mythic:4,Artifact:4",
            "How many secondary stats an item of each rarity rolls, on top of its primary stats (see \"Secondary stat per point\" for the list). They share the secondary points, so more of them means smaller ones.");
        // Scales the secondary points in SecondaryOf, RangeText and ReforgeOutcomes; a negative
        // value counts as 0.
        SecondaryShare = cfg.Bind(Section, "Secondary stat points (share of item points)", 1f,
            "Secondary stats get this share of the item's stat points on top of the primaries, split between them, then turned into the stat by the rates below. 1 since 0.1.16 (was 0.5), when items got two more secondaries, so each one stays about the size it was.");
        // Read by RollBounds on every display, so changing it resizes every rolled stat already on
        // gear.
        RollRange = cfg.Bind(Section, "Stat roll range (percent)", "67-133",
            "Each stat rolls between these percents of its usual size, like Diablo: the tooltip shows the range, e.g. \"+5 Weapon Damage (3-8)\", and \"Perfect\" for a top roll. The range grows with item level. 67-133 keeps the average where it was; 100-100 = no roll. Gear rolled before 0.1.16's ranges keeps its fixed stats.");
        // Each key is looked up by SecondaryValueOf; a key left out or not parsing falls back to
        // the Rate in the Secondaries table.
        SecondaryRates = cfg.Bind(Section, "Secondary stat per point", "critchance:0.15,spellcrit:0.15,critdamage:0.75,spellpower:1,attackpower:1,truedamage:0.25,blockpower:1.5,defense:0.75,bonusarmor:1,hpps:0.05,blockdamage:3,speed:0.4,procfire:5,procfrost:5,proclightning:5,procpoison:5,weapondamage:1.5,attackspeed:0.75,elemresist:1,selfrepair:1,maxdurability:5,slow:1.5,eitrleech:0.25,chainlightning:1,explosive:3,trophy:1,weaponskill:0.75,summonhp:2,summondmg:2,resblunt:1,resslash:1,respierce:1,resphysical:0.5,heatres:2,thorns:1.5,parrybonus:2,parryms:5,sprintcost:1.5,jumpcost:1.5,dodgecost:1.5,drawcost:1.5,noise:2,moveskills:0.75,carry:3,light:0.75,discovery:2,plunder:1",
            "What one point gives. Percent: critchance, spellcrit, critdamage, blockpower (shields), speed (movement, legs and capes). Flat: spellpower, attackpower, truedamage (weapons, Epic and up), defense (levels to Blocking and Dodge), bonusarmor, hpps (health per second), blockdamage (to a melee attacker you block), procfire / procfrost / proclightning / procpoison (elemental damage added to a hit by chance, melee and ranged weapons), weapondamage (added to the weapon's damage), attackspeed (percent, weapons and jewelry), elemresist (Magic Resistance, percent less fire, frost, lightning and poison damage), selfrepair (percent of max durability a minute; Indestructible has no number), maxdurability (percent), slow (percent slower, 2 s), eitrleech (percent of damage back as Eitr), chainlightning (percent chance on hit to cast the Mage's Chain Lightning), explosive (percent of the arrow's damage), trophy and plunder (percent chance a kill), weaponskill and moveskills (skill levels), summonhp and summondmg, resblunt / resslash / respierce / resphysical, heatres and thorns (percent), parrybonus (percent), parryms (milliseconds), sprintcost / jumpcost / dodgecost / drawcost and noise (percent less), carry (weight), light (metres), discovery (percent). Recalling, Indomitable, Feather Fall, Double Jump and Weightless have no number. A Rare chest at item level 60 has 14 x 1 = 14 secondary points; with 2 secondaries about 7 each, so +7 spell power or +1.1% crit chance. A stat left out uses its default.");
        ProcChance = cfg.Bind(Section, "Chance on hit (percent)", 20f,
            "Chance each hit of a melee or ranged weapon with an elemental \"chance on hit\" stat adds that damage (fire and poison burn and poison over time, as in Valheim).");
        ParryDamageMult = cfg.Bind(Section, "Damage on block: parry multiplier", 2f,
            "A parry deals this many times the \"damage on block\" stat to the attacker.");
        GearAttackSpeedCap = cfg.Bind(Section, "Attack speed from gear cap (percent)", 50f,
            "Attack Speed from all your gear together never goes past this. Skills, Berserk and Blessing of Conquest come on top.");
        ChainCooldown = cfg.Bind(Section, "Chain lightning from gear: cooldown (s)", 5f,
            "After a weapon casts Chain Lightning it can't cast it again for this long. The spell itself (damage, bounces, range) is the Mage's, at the rank from the weapon's item level.");
        ExplosiveRadius = cfg.Bind(Section, "Explosive arrows radius (m)", 3f,
            "Everything this close to where an arrow or bolt lands takes the Explosive Arrows damage.");
        SlowCap = cfg.Bind(Section, "Slow on hit cap (percent)", 50f,
            "Slow on Hit from all your gear together never slows more than this.");
        ThornsCap = cfg.Bind(Section, "Thorns cap (percent)", 50f,
            "Thorns from all your gear together never reflects more than this share of a hit.");
        StaminaCutCap = cfg.Bind(Section, "Stamina use cut cap (percent)", 50f,
            "Sprint, jump, dodge and bow draw stamina use from gear: each never drops by more than this.");
        NoiseCutCap = cfg.Bind(Section, "Noise cut cap (percent)", 75f,
            "Noise from all your gear together never drops by more than this.");
        PlunderValue = cfg.Bind(Section, "Plunder: valuables worth", "5-100",
            "What a Plunder drop is worth in coins, as min-max: rubies, amber pearls and amber adding up to about that (like RaidTweaks' Andvari's Hoard).");
        // Compared as a percent against Random.value x 100 in RollSecondary; 0 means no rank ever
        // rolls.
        RankChance = cfg.Bind(Section, "Ability rank chance on Epic gear (percent)", 0f,
            "Chance an Epic item also rolls +1 rank to one class ability (any class's; it does nothing unless you're that class and have learned it). Off (0) since 0.1.16; gear that already has a rank keeps it.");
        LegendaryRankChance = cfg.Bind(Section, "Ability rank chance on Legendary gear (percent)", 0f,
            "The same for a Legendary item. Off (0) since 0.1.16.");
        // PersonalLoot's settings go into this same section.
        PersonalLoot.Bind(cfg, Section);
        GroundGlow = cfg.Bind(Section, "Ground glow", true,
            "ZallaRex gear lying on the ground glows in its rarity's colour (no beam): a soft halo, bigger and brighter for better rarities, and a small light on the ground around it. Common gear doesn't glow. Your own setting (not the host's); also in the game's Settings, Einherjar tab, Loot.");
        GroundGlowBrightness = cfg.Bind(Section, "Ground glow brightness", 1f,
            "How bright the ground glow is: 0.5 = half, 2 = twice. Your own setting.");
        GroundGlowSize = cfg.Bind(Section, "Ground glow size", 1f,
            "How big the ground glow's halo and its light are: 1 = about 1.5 m for Uncommon up to 3.6 m for Artifact, 2 = twice that. Your own setting.");
        GroundGlowLight = cfg.Bind(Section, "Ground glow light", true,
            "The small light under glowing gear that lights up the ground at night. Off: the halo only. Your own setting.");
    }

    /// <summary>
    /// Treats an unbound setting as on.
    /// </summary>
    internal static bool On => Enabled == null || Enabled.Value;

    /// <summary>The rarity an item has, from its ZallaRex data. Items without this data are Common.</summary>
    internal static Rarity RarityOf(ItemDrop.ItemData item)
    {
        // An unparsable value counts as Common, and out-of-range numbers are clamped to
        // Common..Set, so a stored 9 reads as Set.
        if (item?.m_customData != null && item.m_customData.TryGetValue(KRarity, out string s) && int.TryParse(s, out int r))
            return (Rarity)Mathf.Clamp(r, (int)Rarity.Common, (int)Rarity.Set);
        return Rarity.Common;
    }

    /// <summary>Whether an item can carry rolled stats: gear of a kind that rolls stats.</summary>
    internal static bool CanHaveStats(ItemDrop.ItemData item) =>
        item?.m_shared != null && SlotWeight(item.m_shared.m_itemType) > 0f && IsGear(item.m_shared);

    /// <summary>Equipment: an item that doesn't stack and isn't used up by its attack.</summary>
    internal static bool IsGear(ItemDrop.ItemData.SharedData s) =>
        s != null && s.m_maxStackSize <= 1 &&
        (s.m_attack == null || !s.m_attack.m_consumeItem);
    /// <summary>The monster level each tier opens at (the minimum level of the biome tier).</summary>
    internal static int TierLevel(int tier) => TierLevels[Mathf.Clamp(tier, 0, TierLevels.Length - 1)];
    /// <summary>
    /// TierLevel clamps its argument, so tier -1 gives level 1 and tier 9 gives 85.
    /// </summary>
    internal static int TierCount => TierLevels.Length;

    /// <summary>
    /// The item level of an item: the rolled level, raised by the quality step for each upgrade since the
    /// quality it was rolled at (quality 1 when not saved); items without a rolled level use the crafted one.
    /// </summary>
    internal static int LevelOf(ItemDrop.ItemData item)
    {
        if (item == null) return 0;
        // The item levels added per quality upgrade come from ItemLevel's setting, 3 while it's
        // unbound.
        int step = Mathf.RoundToInt(ItemLevel.QualityStep?.Value ?? 3);
        if (item.m_customData != null && item.m_customData.TryGetValue(KLevel, out string s) && int.TryParse(s, out int baked))
        {
            // Items saved without a KQuality entry are treated as rolled at quality 1.
            int rolledQuality = item.m_customData.TryGetValue(KQuality, out string q) && int.TryParse(q, out int qi) ? qi : 1;
            // Example: rolled at level 30 and quality 1, now quality 3 with step 3, gives 30 + 3 x
            // 2 = 36; a quality below the rolled one adds nothing.
            return Mathf.Max(1, baked + step * Mathf.Max(0, item.m_quality - rolledQuality));
        }
        // Items with no saved level, such as plain crafted gear, take their crafted item level.
        return ItemLevel.Crafted(item);
    }

    /// <summary>The stats an item rolled: (stat key, value) pairs, the item level read from the item today.</summary>
    internal static List<KeyValuePair<string, int>> StatsOf(ItemDrop.ItemData item)
    {
        var result = new List<KeyValuePair<string, int>>();
        if (item?.m_customData == null || !item.m_customData.TryGetValue(KStats, out string s) || string.IsNullOrEmpty(s)) return result;
        Rarity r = RarityOf(item);
        // Points come from today's level, rarity and slot, so upgrades and setting changes move
        // the shown numbers.
        float points = Budget(LevelOf(item), r, item.m_shared.m_itemType);
        foreach (string part in s.Split(';'))
        {
            // Parts that don't parse are dropped. Example: 26 points, share 0.6 and roll 0.5 give
            // 26 x 0.6 x 1.0 = 15.6, shown as 16; a part without a roll uses its plain share.
            if (ParsePart(part, out string key, out float share, out float roll))
                result.Add(new KeyValuePair<string, int>(key, PrimaryValue(points * share * (roll >= 0 ? RollMult(roll) : 1f))));
        }
        return result;
    }

    /// <summary>The stat points an item gets: scales with rarity and scales with level and slot.</summary>
    internal static float Budget(int ilvl, Rarity r, ItemDrop.ItemData.ItemType type)
    {
        // Common falls back to 0, so a table without a Common entry gives Common items no points.
        float rarityMult = Lookup(RarityBudget.Value, RarityNames[(int)r], (int)r == 0 ? 0f : 1f);
        // BaseBudget so a level 0 item still rolls some stats.
        return Mathf.Max(0f, BaseBudget.Value + BudgetPerLevel.Value * Mathf.Max(0, ilvl)) * rarityMult * SlotWeight(type);
    }

    /// <summary>The slot multiplier for an item type (0 = the slot never rolls stats).</summary>
    internal static float SlotWeight(ItemDrop.ItemData.ItemType type) => Lookup(SlotWeights.Value, type.ToString(), 0f);

    /// <summary>
    /// Case-insensitive lookup in a "Name:value,Name:value" table: the first entry with a matching
    /// name and parsable number wins, anything else gives the fallback. Numbers use the invariant
    /// culture, so "0.7" reads the same on every locale.
    /// </summary>
    private static float Lookup(string table, string name, float fallback)
    {
        foreach (string kv in (table ?? "").Split(','))
        {
            string[] p = kv.Split(':');
            if (p.Length == 2 && p[0].Trim().Equals(name, StringComparison.OrdinalIgnoreCase) &&
                float.TryParse(p[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float v)) return v;
        }
        return fallback;
    }

    /// <summary>What an item's rolled stat values can swing by, like Diablo's min-max range: reads "min-max"
    /// percents off the roll-range setting (67-133; 100-100 turns rolls off); a setting that doesn't parse means the defaults.</summary>
    internal static void RollBounds(out float lo, out float hi)
    {
        // The defaults stay unless the setting is exactly two numbers; a negative sign such as
        // "-5-10" makes three parts and also falls back.
        lo = 0.67f; hi = 1.33f;
        string[] p = (RollRange?.Value ?? "67-133").Split('-');
        // The smaller number becomes the low bound, so "133-67" works like "67-133", and the low
        // bound is floored at 0.
        if (p.Length == 2 && float.TryParse(p[0].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float a)
            && float.TryParse(p[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float b))
        { lo = Mathf.Max(0f, Mathf.Min(a, b)) / 100f; hi = Mathf.Max(a, b) / 100f; }
    }
    /// <summary>Where a stat's roll lands within the bounds (0 down, 1 up).</summary>
    private static float RollMult(float roll) { RollBounds(out float lo, out float hi); return Mathf.Lerp(lo, hi, Mathf.Clamp01(roll)); }

    /// <summary>An item's parts: key:share, and a trailing :roll (0..1) where the stat lands in its range.</summary>
    private static bool ParsePart(string part, out string key, out float share, out float roll)
    {
        // roll stays -1 without a third field, the marker every reader uses for a fixed, unrolled
        // stat.
        key = null; share = 0f; roll = -1f;
        string[] kv = part.Split(':');
        // The share must parse or the whole part is rejected; the key is kept as saved, without
        // trimming.
        if (kv.Length < 2 || !float.TryParse(kv[1], NumberStyles.Float, CultureInfo.InvariantCulture, out share)) return false;
        key = kv[0];
        // Out-of-range rolls are clamped, so 1.7 reads as 1.
        if (kv.Length > 2 && float.TryParse(kv[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float r)) roll = Mathf.Clamp01(r);
        return true;
    }
    /// <summary>
    /// Shares and rolls keep three decimals; a negative roll writes the two-field form that flags
    /// use.
    /// </summary>
    private static string Part(string key, float share, float roll) =>
        key + ":" + share.ToString("0.###", CultureInfo.InvariantCulture) + (roll >= 0 ? ":" + roll.ToString("0.###", CultureInfo.InvariantCulture) : "");
    /// <summary>
    /// Rounded to the nearest whole point and never below 1, so even a tiny share shows +1.
    /// </summary>
    private static int PrimaryValue(float points) => Mathf.Max(1, Mathf.RoundToInt(points));
    private static float SecondaryValueOf(Secondary sec, float points)
    {
        // The configured rate wins over the table's default for this key.
        float v = points * Lookup(SecondaryRates.Value, sec.Key, sec.Rate);
        // Flat stats without decimals round to whole numbers, at least 1; percents and stats with
        // Dec round to one decimal, at least 0.1. Example: 8 points of crit chance at 0.15 give
        // 1.2.
        return (!sec.Percent && sec.Dec <= 0) ? Mathf.Max(1f, Mathf.Round(v)) : Mathf.Max(0.1f, Mathf.Round(v * 10) / 10f);
    }

    /// <summary>The " (min-max)" note on a rolled stat, with "Perfect" on a top roll; empty when rolls are off or the stat has no number.</summary>
    internal static string RangeText(ItemDrop.ItemData item, string key)
    {
        if (item?.m_customData == null) return "";
        var sec = Array.Find(Secondaries, q => q.Key == key);
        // Primary and secondary keys live in different saved entries, so the key decides which one
        // is searched.
        bool primary = Array.IndexOf(PrimaryStats.Keys, key) >= 0;
        // Flags and unknown secondary keys have no range to show.
        if (!primary && (sec == null || sec.Flag)) return "";
        string data;
        if (!item.m_customData.TryGetValue(primary ? KStats : KSecondary, out data) || string.IsNullOrEmpty(data)) return "";
        RollBounds(out float lo, out float hi);
        // With rolls off (equal bounds) there's no range at all.
        if (Mathf.Approximately(lo, hi)) return "";
        // The same point total StatsOf or SecondaryOf uses, so the range brackets the value shown
        // beside it.
        float points = Budget(LevelOf(item), RarityOf(item), item.m_shared.m_itemType) * (primary ? 1f : Mathf.Max(0f, SecondaryShare.Value));
        foreach (string part in data.Split(';'))
        {
            // Only the first matching part with a roll is used; parts saved without a roll get no
            // range.
            if (!ParsePart(part, out string key2, out float share, out float roll) || key2 != key || roll < 0) continue;
            float pts = points * share;
            string a, b;
            bool perfect;
            if (primary)
            {
                // Example: 9 points give 9 x 0.67 = 6.03, shown as 6, and 9 x 1.33 = 11.97, shown
                // as 12, so "(6-12)".
                int floor = PrimaryValue(pts * lo), ceil = PrimaryValue(pts * hi);
                a = floor.ToString(); b = ceil.ToString();
                // Perfect means the current roll rounds to the top value, so several rolls near 1
                // can all show it.
                perfect = PrimaryValue(pts * RollMult(roll)) >= ceil;
            }
            else
            {
                float floor = SecondaryValueOf(sec, pts * lo), ceil = SecondaryValueOf(sec, pts * hi);
                string unit = sec.Percent ? "%" : "";
                a = floor.ToString("0.#") + unit; b = ceil.ToString("0.#") + unit;
                // A small tolerance lets a value that rounds to the top still count as Perfect
                // despite float error.
                perfect = SecondaryValueOf(sec, pts * RollMult(roll)) >= ceil - 0.001f;
            }
            // When rounding collapses the range, as with a tiny stat showing 1 to 1, nothing is
            // shown.
            if (a == b) return "";
            return " <color=#9a9a9a>(" + a + "-" + b + ")</color>" + (perfect ? " <color=#ffd24a>Perfect</color>" : "");
        }
        return "";
    }
    /// <summary>
    /// Writes rarity, level and quality, then rolls primaries and, through RollSecondary,
    /// secondaries; Drop calls it on a fresh clone, and any pending reforge on the item is cleared.
    /// </summary>
    internal static void Roll(ItemDrop.ItemData item, Rarity r, int ilvl)
    {
        if (item == null) return;
        if (item.m_customData == null) item.m_customData = new Dictionary<string, string>();
        item.m_customData[KRarity] = ((int)r).ToString(CultureInfo.InvariantCulture);
        // The stored level is at least 1; LevelOf adds the quality step for later upgrades on top
        // of it.
        item.m_customData[KLevel] = Mathf.Max(1, ilvl).ToString(CultureInfo.InvariantCulture);
        item.m_customData[KQuality] = item.m_quality.ToString(CultureInfo.InvariantCulture); // the base is for this quality
        item.m_customData.Remove(KPending); // a new roll replaces unchosen reforge options
        // Common rarity and kinds that can't carry stats stop here with rarity and level saved but
        // no primaries.
        if (r == Rarity.Common || !CanHaveStats(item)) { item.m_customData.Remove(KStats); return; }

        // 1 to 1 unless the rarity has an entry; a later matching entry overrides an earlier one.
        int lo = 1, hi = 1;
        foreach (string kv in (StatCounts.Value ?? "").Split(','))
        {
            string[] p = kv.Split(':');
            if (p.Length != 2 || !p[0].Trim().Equals(RarityNames[(int)r], StringComparison.OrdinalIgnoreCase)) continue;
            string[] v = p[1].Split('-');
            // A failed parse leaves lo at 0, which the Max(1, lo) below lifts to one stat.
            int.TryParse(v[0].Trim(), out lo);
            hi = v.Length > 1 && int.TryParse(v[1].Trim(), out int h) ? h : lo;
        }

        // The stats this kind of item can roll (weight 0 never rolls), then which of them it gets.
        float[] allowed = StatWeights(item);
        var pool = new List<int>();
        var weights = new List<float>();
        // The pool holds indices of stats with a positive weight, and StatWeights guarantees at
        // least one.
        for (int i = 0; i < PrimaryStats.Keys.Length; i++) if (allowed[i] > 0) { pool.Add(i); weights.Add(allowed[i]); }
        // Random.Range with ints excludes the top, hence the +1: "2-3" gives 2 or 3 stats, then
        // capped by the pool size.
        int n = Mathf.Clamp(UnityEngine.Random.Range(Mathf.Max(1, lo), Mathf.Max(lo, hi) + 1), 1, pool.Count);
        var picks = new List<int>();
        // Weighted draws without repeats: each drawn stat leaves both lists, so the next draw sees
        // only what's left.
        for (int i = 0; i < n; i++)
        {
            int k = PickIndex(weights);
            picks.Add(pool[k]); pool.RemoveAt(k); weights.RemoveAt(k);
        }
        // The points are shared by the picked stats' weights.
        var shares = new float[n];
        float sum = 0f;
        // Shares are the picked stats' own weights over their sum; a melee weapon rolling Strength
        // (4) and Agility (2) saves 0.667 and 0.333.
        for (int i = 0; i < n; i++) { shares[i] = allowed[picks[i]]; sum += shares[i]; }
        if (sum <= 0) sum = 1f;
        var parts = new StringBuilder();
        for (int i = 0; i < n; i++)
        {
            if (i > 0) parts.Append(';');
            // Each stat gets its own random roll in 0..1, saved with its part.
            parts.Append(Part(PrimaryStats.Keys[picks[i]], shares[i] / sum, UnityEngine.Random.value));
        }
        item.m_customData[KStats] = parts.ToString();
        // Secondaries are re-rolled with every primary roll.
        RollSecondary(item, r);
    }

    /// <summary>
    /// The weight of each primary stat on this kind of item (0 = never rolls): staffs, bows and crossbows,
    /// melee weapons, shields and armor with an Eitr regen bonus each have their own setting, the rest OtherWeights.
    /// </summary>
    internal static float[] StatWeights(ItemDrop.ItemData item)
    {
        // OtherWeights is the fallback, also for items without shared data.
        var text = OtherWeights;
        if (item?.m_shared != null)
        {
            // Checked in this order: a magic weapon is a staff even if it's ranged, and a ranged
            // weapon never reaches the melee table.
            if (IsStaff(item)) text = StaffWeights;
            else if (IsRanged(item)) text = RangedWeights;
            else if (IsWeapon(item)) text = MeleeWeights;
            else if (IsType(item, "Shield")) text = ShieldWeights;
            else if (IsArmor(item) && item.m_shared.m_eitrRegenModifier > 0) text = CasterWeights;
        }
        var weights = new float[PrimaryStats.Keys.Length];
        bool any = false;
        for (int i = 0; i < weights.Length; i++)
        {
            // A stat left out of the table weighs 1, and negatives count as 0.
            weights[i] = Mathf.Max(0f, Lookup(text?.Value, PrimaryStats.Names[i], 1f));
            any |= weights[i] > 0;
        }
        if (!any) for (int i = 0; i < weights.Length; i++) weights[i] = 1f; // never leave an item without stats to roll
        return weights;
    }

    /// <summary>
    /// Weighted index into w: entries at or below 0 are never drawn unless all are, in which case
    /// every index is equally likely.
    /// </summary>
    private static int PickIndex(List<float> w)
    {
        float total = 0f;
        foreach (float x in w) total += Mathf.Max(0f, x);
        if (total <= 0) return UnityEngine.Random.Range(0, w.Count);
        // Example: weights 3 and 1 with Random.value 0.6 give roll 2.4, which falls within the
        // first entry.
        float roll = UnityEngine.Random.value * total;
        int last = 0;
        for (int i = 0; i < w.Count; i++)
        {
            if (w[i] <= 0f) continue;
            last = i;
            roll -= w[i];
            if (roll <= 0f) return i;
        }
        // Covers float rounding that leaves roll just above 0 after the last entry.
        return last;
    }

    /// <summary>
    /// Rolls the item's secondary stats: how many (SecondaryCounts), which ones (by weight, at most one per
    /// group), saved as "key:share:roll" parts; an Epic or Legendary may also roll a class ability rank.
    /// </summary>
    private static void RollSecondary(ItemDrop.ItemData item, Rarity r)
    {
        // Old secondaries and rank are cleared first, so an item never keeps secondaries from an
        // earlier roll beside new ones.
        item.m_customData.Remove(KSecondary);
        item.m_customData.Remove(KRank);
        // 0 to 0 unless the rarity has an entry, so a rarity left out of the table gets no
        // secondaries.
        int lo = 0, hi = 0;
        foreach (string kv in (SecondaryCounts.Value ?? "").Split(','))
        {
            string[] p = kv.Split(':');
            if (p.Length != 2 || !p[0].Trim().Equals(RarityNames[(int)r], StringComparison.OrdinalIgnoreCase)) continue;
            string[] v = p[1].Split('-');
            int.TryParse(v[0].Trim(), out lo);
            hi = v.Length > 1 && int.TryParse(v[1].Trim(), out int h) ? h : lo;
        }
        var pool = new List<Secondary>();
        foreach (var sec in Secondaries)
            if (sec.Weight > 0f && sec.Allowed(item) && (!sec.EpicOnly || r >= Rarity.Epic)) pool.Add(sec);
        var groups = new HashSet<string>();
        // Ungrouped stats count as their own group, so the group count is the most stats that can
        // be drawn.
        foreach (var sec in pool) groups.Add(sec.Group ?? sec.Key); // one per group, not two
        // Example: Legendary "4-5" on an item allowing only 3 groups gives 3.
        int n = Mathf.Min(groups.Count, UnityEngine.Random.Range(Mathf.Max(0, lo), Mathf.Max(lo, hi) + 1));
        if (n > 0)
        {
            var picks = new List<Secondary>();
            // Each draw removes itself and the rest of its group from the pool before the next
            // weighted draw.
            for (int i = 0; i < n && pool.Count > 0; i++)
            {
                var ws = new List<float>();
                foreach (var sec in pool) ws.Add(sec.Weight);
                var got = pool[PickIndex(ws)];
                picks.Add(got);
                pool.RemoveAll(left => left == got || (got.Group != null && left.Group == got.Group));
            }
            // The rolled order is kept because SecondaryOf, StatLines and reforge line numbers
            // follow it.
            pool = picks; // the picks, in the order rolled
            n = picks.Count;
            // The rolled secondaries share the secondary points evenly; flags take none.
            var shares = new float[n];
            float total = 0f;
            // Even shares: three secondaries, one of them a flag, save 0, 0.5 and 0.5.
            for (int i = 0; i < n; i++) { shares[i] = pool[i].Flag ? 0f : 1f; total += shares[i]; }
            if (total <= 0) total = 1f; // all flags: weights unused, but keep the format stable
            var parts = new StringBuilder();
            for (int i = 0; i < n; i++)
            {
                if (i > 0) parts.Append(';');
                // Flags save no roll, so they never show a range.
                parts.Append(Part(pool[i].Key, shares[i] / total, pool[i].Flag ? -1f : UnityEngine.Random.value));
            }
            item.m_customData[KSecondary] = parts.ToString();
        }
        // Legendary and up use LegendaryRankChance, Epic uses RankChance; the skill comes from any
        // class, each with equal chance.
        if (r >= Rarity.Epic && UnityEngine.Random.value * 100f <
            (r >= Rarity.Legendary ? LegendaryRankChance.Value : RankChance.Value))
        {
            var skills = new List<ZallarexSkill>();
            foreach (ZallarexClass c in Classes.All) skills.AddRange(c.Skills);
            // Saved with amount 1; with no class skills at all, nothing is saved.
            if (skills.Count > 0) item.m_customData[KRank] = skills[UnityEngine.Random.Range(0, skills.Count)].Key + ":1";
        }
    }

    /// <summary>The secondary stats an item rolled: (key, name, value, is percent), in parts order.</summary>
    internal static List<(string Key, string Name, float Value, bool Percent)> SecondaryOf(ItemDrop.ItemData item)
    {
        var result = new List<(string Key, string Name, float Value, bool Percent)>();
        if (item?.m_customData == null || !item.m_customData.TryGetValue(KSecondary, out string s) || string.IsNullOrEmpty(s)) return result;
        // Secondary points are the item's budget times SecondaryShare, recomputed on every call.
        float points = Budget(LevelOf(item), RarityOf(item), item.m_shared.m_itemType) * Mathf.Max(0f, SecondaryShare.Value);
        foreach (string part in s.Split(';'))
        {
            if (!ParsePart(part, out string pkey, out float share, out float roll)) continue;
            // Parts whose key isn't in the table are skipped.
            var sec = Array.Find(Secondaries, x => x.Key == pkey);
            if (sec == null) continue;
            // Flags are reported with value 1 and no percent, their suffix appended to the name.
            if (sec.Flag)
            {
                string flagName = sec.Name;
                // Suffix and NameFor calls are wrapped so one that throws leaves the plain name
                // instead of breaking the tooltip.
                if (sec.Suffix != null) { try { flagName += sec.Suffix(); } catch { } }
                result.Add((sec.Key, flagName, 1f, false));
                continue;
            }
            // Same rule as primaries: a rolled part is scaled by RollMult, an unrolled one by 1.
            float pts = points * share * (roll >= 0 ? RollMult(roll) : 1f);
            string shownName = sec.Name;
            // An item-dependent name replaces the fixed one, such as the weapon's skill name or
            // the chain lightning rank.
            if (sec.NameFor != null) { try { shownName = sec.NameFor(item); } catch { } }
            if (sec.Suffix != null) { try { shownName += sec.Suffix(); } catch { } }
            result.Add((sec.Key, shownName, SecondaryValueOf(sec, pts), sec.Percent));
        }
        return result;
    }

    /// <summary>The rolled value of one secondary stat on an item, 0 when it has none.</summary>
    internal static float SecondaryValue(ItemDrop.ItemData item, string key)
    {
        // A cheap substring check skips parsing when the key can't be present; a key that only
        // appears inside another still goes through the exact comparison below.
        if (item?.m_customData == null || !item.m_customData.TryGetValue(KSecondary, out string s) || string.IsNullOrEmpty(s) || !s.Contains(key)) return 0f;
        // The first exact key match wins.
        foreach (var e in SecondaryOf(item))
            if (e.Key == key) return e.Value;
        return 0f;
    }

    /// <summary>The tooltip text of one rolled secondary stat.</summary>
    internal static string SecondaryText((string Key, string Name, float Value, bool Percent) sec)
    {
        // The minus sign and the flag style come from the table entry, not from the tuple.
        var def = Array.Find(Secondaries, q => q.Key == sec.Key);
        if (def != null && def.Flag) return sec.Name;
        string sign = def != null && def.Neg ? "-" : "+";
        // At most one decimal: 7.04 shows as 7 and 2.36 as 2.4.
        return sec.Percent ? $"{sign}{sec.Value:0.#}% {sec.Name}" : $"{sign}{sec.Value:0.#} {sec.Name}";
    }

    // An item's saved stats split into their two saved parts.
    private static void SplitStats(ItemDrop.ItemData item, out List<string> prim, out List<string> sec)
    {
        // Both lists are fresh copies of the saved text, so callers can edit them and write back
        // with string.Join.
        item.m_customData.TryGetValue(KStats, out string p);
        item.m_customData.TryGetValue(KSecondary, out string s);
        // An absent or empty value yields an empty list instead of one empty entry.
        prim = new List<string>(string.IsNullOrEmpty(p) ? new string[0] : p.Split(';'));
        sec = new List<string>(string.IsNullOrEmpty(s) ? new string[0] : s.Split(';'));
    }

    /// <summary>
    /// The stats a reforged line can become: those this item could roll but doesn't have on its other lines,
    /// with their weights.
    /// </summary>
    private static void ReforgePool(ItemDrop.ItemData item, List<string> parts, int idx, bool isPrim, List<string> options, List<float> weights)
    {
        // Keys on all other lines are taken; the line's own key isn't, so the current stat can
        // come back as a reroll.
        var taken = new HashSet<string>();
        for (int x = 0; x < parts.Count; x++) if (x != idx) taken.Add(parts[x].Split(':')[0]);
        if (isPrim)
        {
            // Primary candidates use the same weights Roll used for this item.
            float[] stats = StatWeights(item);
            for (int i = 0; i < PrimaryStats.Keys.Length; i++)
                if (!taken.Contains(PrimaryStats.Keys[i]) && stats[i] > 0f) { options.Add(PrimaryStats.Keys[i]); weights.Add(stats[i]); }
            return;
        }
        Rarity rar = RarityOf(item);
        var usedGroups = new HashSet<string>();
        // Groups used by the other lines block their members, so a reforge can't add a second
        // elemental or physical resistance.
        for (int x = 0; x < parts.Count; x++) if (x != idx)
        {
            var sec = Array.Find(Secondaries, q => q.Key == parts[x].Split(':')[0]);
            if (sec != null && sec.Group != null) usedGroups.Add(sec.Group);
        }
        // Flags are never offered, so a reforge only lands on numbered stats.
        foreach (var sec in Secondaries)
            if (sec.Weight > 0f && !sec.Flag && !taken.Contains(sec.Key) && sec.Allowed(item) && (!sec.EpicOnly || rar >= Rarity.Epic)
                && (sec.Group == null || !usedGroups.Contains(sec.Group)))
            { options.Add(sec.Key); weights.Add(sec.Weight); }
    }

    /// <summary>
    /// The item's reforge in progress: the line being changed and its choices, each "key:share:roll", the
    /// current one first. Saved as "line|choices" until one is picked.
    /// </summary>
    internal static bool PendingReforge(ItemDrop.ItemData item, out int line, out List<string> choices)
    {
        line = -1; choices = null;
        if (item?.m_customData == null || !item.m_customData.TryGetValue(KPending, out string s) || string.IsNullOrEmpty(s)) return false;
        string[] p = s.Split('|');
        // Both halves are required; a malformed value reads as no pending reforge.
        if (p.Length != 2 || !int.TryParse(p[0], out line)) return false;
        choices = new List<string>(p[1].Split(';'));
        // Split always yields at least one entry, so this is true once the format parses.
        return choices.Count > 0;
    }

    /// <summary>What a line could become on a reforge, as player-facing lines with the chance each is offered, most likely first.</summary>
    internal static List<(string Text, float Chance, bool Current)> ReforgeOutcomes(ItemDrop.ItemData item, int line)
    {
        var result = new List<(string Text, float Chance, bool Current)>();
        if (item?.m_customData == null || line < 0) return result;
        SplitStats(item, out List<string> prim, out List<string> sec);
        // Line numbers count primaries first, then secondaries, the same order StatLines uses.
        bool isPrim = line < prim.Count;
        List<string> parts = isPrim ? prim : sec;
        int idx = isPrim ? line : line - prim.Count;
        if (idx < 0 || idx >= parts.Count) return result;
        var pool = new List<string>();
        var poolW = new List<float>();
        // Candidates come from the same pool ReforgeRoll draws from, so the shown chances describe
        // the real draw.
        ReforgePool(item, parts, idx, isPrim, pool, poolW);
        if (pool.Count == 0) return result;
        ParsePart(parts[idx], out string current, out float share, out float curRoll);
        if (share <= 0f) share = 1f / parts.Count; // legacy part without a share: reforge as if it had an even one
        RollBounds(out float rlo, out float rhi);
        // Every candidate inherits this line's share, so all share one point total, turned into
        // each stat by its own rate.
        float points = Budget(LevelOf(item), RarityOf(item), item.m_shared.m_itemType) * share * (isPrim ? 1f : Mathf.Max(0f, SecondaryShare.Value));
        // Three draws, the number ReforgeRoll makes with ReforgeChoices at 4.
        float[] chances = OfferChances(poolW, 3);
        for (int i = 0; i < pool.Count; i++)
        {
            string key = pool[i];
            string text;
            if (isPrim)
            {
                // Example: 9 points show as "+6 to +12" after the stat's name; with rolls off the
                // upper half is left out.
                int flo = PrimaryValue(points * rlo), fhi = PrimaryValue(points * rhi);
                text = $"{StatName(key)} +{flo}" + (fhi != flo ? $" to +{fhi}" : "");
            }
            else
            {
                var q = Array.Find(Secondaries, x => x.Key == key);
                // Keys missing from the table are left out of the list.
                if (q == null) continue;
                string name = q.Name;
                if (q.NameFor != null) { try { name = q.NameFor(item); } catch { } }
                float floV = SecondaryValueOf(q, points * rlo), hiV = SecondaryValueOf(q, points * rhi);
                string unit = q.Percent ? "%" : "";
                text = name + $" +{floV:0.#}" + unit + (Mathf.Abs(hiV - floV) > 0.001f ? $" to +{hiV:0.#}" + unit : "");
            }
            // Current marks the candidate equal to the line's present stat, which can only come
            // back as a reroll.
            result.Add((text, chances[i], key == current));
        }
        // Highest chance first; List.Sort gives ties no fixed order.
        result.Sort((x, y) => y.Chance.CompareTo(x.Chance));
        return result;
    }

    /// <summary>
    /// The chance each candidate is among n weighted draws without repeats, the draw the reforge uses
    /// (by walking its whole outcome tree).
    /// </summary>
    private static float[] OfferChances(List<float> w, int n)
    {
        var result = new float[w.Count];
        var used = new bool[w.Count];
        // Go walks every ordered sequence of draws: p is the branch's probability, and each
        // candidate adds its chance of being drawn at this step.
        void Go(int left, float p)
        {
            if (left == 0 || p <= 0f) return;
            float total = 0f;
            // Weights are renormalized over whatever is still undrawn at each step.
            for (int i = 0; i < w.Count; i++) if (!used[i]) total += w[i];
            if (total <= 0f) return;
            for (int i = 0; i < w.Count; i++)
            {
                if (used[i] || w[i] <= 0f) continue;
                // Example: weights 2, 1 and 1 with two draws give the first 0.5 + 0.25 x 2/3 +
                // 0.25 x 2/3, about 0.83, and each other about 0.58; the chances add up to 2, the
                // number of draws.
                float q = p * w[i] / total;
                result[i] += q;
                used[i] = true;
                Go(left - 1, q);
                used[i] = false;
            }
        }
        // The work grows with the number of ordered ways to draw n out of the candidates, so n is
        // kept small.
        Go(Mathf.Min(n, w.Count), 1f);
        return result;
    }

    /// <summary>Reforge step 1 (the reroll): the current stat plus up to three candidates, saved as choices before changing anything.</summary>
    internal static bool ReforgeRoll(ItemDrop.ItemData item, int line, out string message)
    {
        // The default message is what callers get for a bad line index.
        message = "Pick a stat to reforge.";
        if (item?.m_customData == null || line < 0) return false;
        SplitStats(item, out List<string> prim, out List<string> sec);
        bool isPrim = line < prim.Count;
        List<string> parts = isPrim ? prim : sec;
        int idx = isPrim ? line : line - prim.Count;
        if (idx < 0 || idx >= parts.Count) return false;
        var pool = new List<string>();
        var poolW = new List<float>();
        ReforgePool(item, parts, idx, isPrim, pool, poolW);
        // Nothing is saved when there's nothing else to offer.
        if (pool.Count == 0) { message = "There's nothing else that stat could become."; return false; }
        ParsePart(parts[idx], out string current, out float share, out _);
        // A part saved without a share is offered as an even split of its section.
        if (share <= 0f) share = 1f / parts.Count;
        // The current part is kept as saved as choice 0, roll included, so picking it changes
        // nothing.
        var offered = new List<string> { parts[idx] };
        for (int n = 1; n < ReforgeChoices && pool.Count > 0; n++)
        {
            int i = PickIndex(poolW);
            // New candidates take the current share with a fresh roll.
            offered.Add(Part(pool[i], share, UnityEngine.Random.value));
            pool.RemoveAt(i);
            poolW.RemoveAt(i);
        }
        // Saving overwrites any earlier pending reforge; the item's stats stay untouched until
        // ReforgeChoose.
        item.m_customData[KPending] = line.ToString(CultureInfo.InvariantCulture) + "|" + string.Join(";", offered);
        message = "Pick one of the choices.";
        return true;
    }

    /// <summary>An item's pending reforge choices as tooltip lines (current stat first).</summary>
    internal static List<string> PendingTexts(ItemDrop.ItemData item)
    {
        var result = new List<string>();
        if (!PendingReforge(item, out int line, out List<string> choices)) return result;
        // Swap each choice into the item itself so the tooltip code gives its line, then put back.
        item.m_customData.TryGetValue(KStats, out string prim);
        item.m_customData.TryGetValue(KSecondary, out string sec);
        try
        {
            for (int i = 0; i < choices.Count; i++)
            {
                ApplyChoice(item, line, choices[i]);
                var lines = StatLines(item);
                // Falls back to the raw part when the line isn't there after the swap.
                result.Add(line < lines.Count ? lines[line] : choices[i]);
                RestoreStats(item, prim, sec);
            }
        }
        finally { RestoreStats(item, prim, sec); }
        return result;
    }

    /// <summary>
    /// A null saved text removes the key instead of storing an empty string.
    /// </summary>
    private static void RestoreStats(ItemDrop.ItemData item, string prim, string sec)
    {
        if (prim != null) item.m_customData[KStats] = prim; else item.m_customData.Remove(KStats);
        if (sec != null) item.m_customData[KSecondary] = sec; else item.m_customData.Remove(KSecondary);
    }

    /// <summary>Puts the picked choice in the reforged line; a secondary line without a share makes room by scaling down the others' shares.</summary>
    private static void ApplyChoice(ItemDrop.ItemData item, int line, string choice)
    {
        SplitStats(item, out List<string> prim, out List<string> sec);
        bool isPrim = line < prim.Count;
        List<string> parts = isPrim ? prim : sec;
        int idx = isPrim ? line : line - prim.Count;
        if (idx < 0 || idx >= parts.Count) return;
        // The replaced part's share decides whether the other shares need scaling.
        ParsePart(parts[idx], out _, out float f, out _);
        parts[idx] = choice;
        // A secondary line saved without a share has the new choice's share carved out of the
        // others. Example: with three parts and a new share of 1/3, the other two are scaled by
        // 2/3.
        if (!isPrim && f <= 0f)
        {
            ParsePart(choice, out _, out float newF, out _);
            for (int i = 0; i < parts.Count; i++) if (i != idx)
            {
                ParsePart(parts[i], out string k, out float v, out float rr);
                // The key falls back to the text before the first colon when a part doesn't parse.
                parts[i] = Part(k ?? parts[i].Split(':')[0], v * (1f - newF), rr);
            }
        }
        // Only the edited section is written back; the other keeps its saved text.
        if (isPrim) item.m_customData[KStats] = string.Join(";", prim); else item.m_customData[KSecondary] = string.Join(";", sec);
    }

    /// <summary>Reforge step 2: applies the chosen choice to its line (choice 0 keeps the current stat), the other lines are left.</summary>
    internal static bool ReforgeChoose(ItemDrop.ItemData item, int n, out string message)
    {
        message = "There's nothing to choose.";
        // The index is checked against the saved choices; an out-of-range n leaves the pending
        // reforge in place.
        if (!PendingReforge(item, out int line, out List<string> choices) || n < 0 || n >= choices.Count) return false;
        string old = choices[0].Split(':')[0];
        string chosen = choices[n].Split(':')[0];
        // Choice 0 is the unchanged current part, so nothing is written for it.
        if (n > 0) ApplyChoice(item, line, choices[n]);
        // The pending choices are cleared whether or not the stat changed.
        item.m_customData.Remove(KPending);
        // Three outcomes: kept, the same stat with a new roll, or a different stat.
        message = n == 0 ? "Kept " + StatName(old) + "." : old == chosen ? StatName(chosen) + " rerolled." : StatName(old) + " became " + StatName(chosen) + ".";
        return true;
    }

    /// <summary>The player-facing name of a primary or secondary stat.</summary>
    internal static string StatName(string key)
    {
        // Primary keys are checked first, then secondaries; an unknown key comes back as is.
        int p = Array.IndexOf(PrimaryStats.Keys, key);
        if (p >= 0) return PrimaryStats.Names[p];
        var sec = Array.Find(Secondaries, q => q.Key == key);
        return sec == null ? key : sec.Name;
    }
    /// <summary>Whether less is better for a secondary stat (stamina use, noise): it shows as "-5%".</summary>
    internal static bool IsNegative(string key) { var s = Array.Find(Secondaries, q => q.Key == key); return s != null && s.Neg; }
    /// <summary>Whether a secondary stat is a flag with no number.</summary>
    internal static bool IsFlag(string key) { var s = Array.Find(Secondaries, q => q.Key == key); return s != null && s.Flag; }

    /// <summary>An item's stats as tooltip lines: primaries, then secondaries, with their value ranges.</summary>
    internal static List<string> StatLines(ItemDrop.ItemData item)
    {
        // Primaries before secondaries, the order reforge line numbers assume.
        var lines = new List<string>();
        foreach (var kv in StatsOf(item))
            lines.Add($"+{kv.Value} {StatName(kv.Key)}" + RangeText(item, kv.Key));
        foreach (var sec in SecondaryOf(item))
            lines.Add(SecondaryText(sec) + RangeText(item, sec.Item1));
        return lines;
    }

    /// <summary>The bonus ability rank an item rolled (an Epic or Legendary one adds +1 to a class ability's rank), key and amount, or none.</summary>
    internal static KeyValuePair<string, int>? RankOf(ItemDrop.ItemData item)
    {
        if (item?.m_customData == null || !item.m_customData.TryGetValue(KRank, out string s) || string.IsNullOrEmpty(s)) return null;
        // c > 0 rejects a value with nothing before the colon.
        int c = s.LastIndexOf(':');
        // Example: "someskill:1" gives (someskill, 1); an amount that doesn't parse gives null.
        return c > 0 && int.TryParse(s.Substring(c + 1), out int n) ? new KeyValuePair<string, int>(s.Substring(0, c), n) : default(KeyValuePair<string, int>?);
    }

    // The ability rank bonuses of your equipped gear, by skill key.
    private static readonly System.Collections.Generic.Dictionary<string, int> _ranks = new();
    /// <summary>
    /// Harmony field accessor for Character's private m_lastHit, which CapFor reads to find who
    /// struck the last blow.
    /// </summary>
    private static readonly HarmonyLib.AccessTools.FieldRef<Character, HitData> LastHit =
        HarmonyLib.AccessTools.FieldRefAccess<Character, HitData>("m_lastHit");
    /// <summary>
    /// Turns "Rarity:weight" into a map, dropping weights of 0 or less, unknown names, Common and
    /// Set; a repeated rarity keeps its last weight.
    /// </summary>
    private static System.Collections.Generic.Dictionary<Rarity, float> ParseWeights(string weights)
    {
        var d = new System.Collections.Generic.Dictionary<Rarity, float>();
        foreach (string kv in (weights ?? "").Split(','))
        {
            string[] p = kv.Split(':');
            if (p.Length != 2 || !float.TryParse(p[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float w) || w <= 0) continue;
            int r = Array.FindIndex(RarityNames, x => x.Equals(p[0].Trim(), StringComparison.OrdinalIgnoreCase));
            if (r >= 1 && r <= (int)Best) d[(Rarity)r] = w;
        }
        return d;
    }

    /// <summary>
    /// Display names by tier, in the same order as TierLevels and the boss weight settings.
    /// </summary>
    internal static readonly string[] TierNames = { "Meadows", "Black Forest", "Swamp", "Mountain", "Plains", "Mistlands", "Ashlands and Deep North" };
    // The minimum monster level of each biome tier.
    private static readonly int[] TierLevels = { 1, 10, 25, 40, 55, 70, 85 };
    /// <summary>
    /// The highest tier whose minimum level is reached: level 45 gives 3, and levels below 1 give
    /// 0.
    /// </summary>
    internal static int TierOfLevel(int lvl)
    {
        int t = 0;
        for (int i = 0; i < TierLevels.Length; i++) if (lvl >= TierLevels[i]) t = i;
        return t;
    }

    /// <summary>The boss drops and probabilities of a tier (in percent, for the guide).</summary>
    internal static List<KeyValuePair<Rarity, float>> BossChances(int tier)
    {
        var result = new List<KeyValuePair<Rarity, float>>();
        // Out-of-range tiers are clamped to the first or last boss table.
        var d = BossWeights != null ? ParseWeights(BossWeights[Mathf.Clamp(tier, 0, BossWeights.Length - 1)].Value) : null;
        float total = 0f;
        if (d != null) foreach (float w in d.Values) total += w;
        // An empty or unparsable table shows as all Uncommon, the same fallback PickRarity uses.
        if (total <= 0) { result.Add(new KeyValuePair<Rarity, float>(Rarity.Uncommon, 100f)); return result; }
        for (int r = 1; r <= (int)Best; r++)
            if (d.TryGetValue((Rarity)r, out float w)) result.Add(new KeyValuePair<Rarity, float>((Rarity)r, 100f * w / total));
        return result;
    }
    /// <summary>
    /// Rarity for one drop: the two tables are blended linearly by level, then one rarity is drawn
    /// by weight.
    /// </summary>
    private static Rarity PickRarity(string low, string high, int level)
    {
        var a = ParseWeights(low);
        var b = ParseWeights(high);
        // Example with the normal defaults and top level 90: level 45 gives t = 44/89, about 0.49,
        // so Uncommon 95 becomes about 89.6 and Rare 5 about 10.4.
        float t = Mathf.Clamp01((level - 1f) / Mathf.Max(1f, (RarityTopLevel?.Value ?? 90) - 1f));
        var list = new List<KeyValuePair<Rarity, float>>();
        float total = 0f;
        for (int r = 1; r <= (int)Best; r++)
        {
            var rar = (Rarity)r;
            float wl = a.TryGetValue(rar, out float va) ? va : 0f;
            float wh = b.TryGetValue(rar, out float vb) ? vb : 0f;
            float w = Mathf.Lerp(wl, wh, t);
            // A rarity at 0 on both ends never drops; one at 0 on only one end fades in or out
            // with level.
            if (w <= 0f) continue;
            list.Add(new KeyValuePair<Rarity, float>(rar, w));
            total += w;
        }
        // No usable weights at all means Uncommon.
        if (list.Count == 0) return Rarity.Uncommon;
        float roll = UnityEngine.Random.value * total;
        foreach (var e in list)
        {
            if (roll < e.Value) return e.Key;
            roll -= e.Value;
        }
        // Covers float rounding past the last entry.
        return list[list.Count - 1].Key;
    }

    /// <summary>The gear that can drop, by tier, with the loot list's weights.</summary>
    private static List<GameObject>[] _pool;
    /// <summary>
    /// _poolDb and _poolVersion key the cache: a new ObjectDB or a changed loot list rebuilds it.
    /// </summary>
    private static ObjectDB _poolDb;
    /// <summary>
    /// _pool[t] and _poolWeights[t] are parallel lists with one entry per listed item that can
    /// drop.
    /// </summary>
    private static List<float>[] _poolWeights;
    /// <summary>
    /// Starts at -1 so the first call always builds.
    /// </summary>
    private static int _poolVersion = -1;
    private static void BuildPool()
    {
        // Does nothing until ObjectDB exists, and returns at once while the cache is current.
        if (ObjectDB.instance == null || (_pool != null && _poolDb == ObjectDB.instance && _poolVersion == LootList.Version)) return;
        _poolDb = ObjectDB.instance;
        _poolVersion = LootList.Version;
        _pool = new List<GameObject>[TierLevels.Length];
        _poolWeights = new List<float>[TierLevels.Length];
        for (int t = 0; t < _pool.Length; t++) { _pool[t] = new List<GameObject>(); _poolWeights[t] = new List<float>(); }
        int valid = 0;
        var missing = new List<string>();
        var nogear = new List<string>();
        // One list of (prefab name, weight) pairs per tier, from the loot list file.
        var lists = LootList.Tiers(TierLevels.Length);
        for (int t = 0; t < lists.Length; t++)
            foreach (var pair in lists[t])
            {
                var prefab = ObjectDB.instance.GetItemPrefab(pair.Key);
                var item = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                // Names with no prefab in this game are gathered once each for the log.
                if (item?.m_itemData?.m_shared == null) { if (!missing.Contains(pair.Key)) missing.Add(pair.Key); continue; }
                // Items that can't roll stats and DLC items never drop.
                if (!CanHaveStats(item.m_itemData) || !string.IsNullOrEmpty(item.m_itemData.m_shared.m_dlc))
                { if (!nogear.Contains(pair.Key)) nogear.Add(pair.Key); continue; }
                _pool[t].Add(prefab);
                _poolWeights[t].Add(pair.Value); // the file's per-item weight
                valid++;
            }
        Plugin.Log.LogInfo($"ZallaRex loot: {valid} pieces of gear can drop (by tier: {string.Join(", ", Array.ConvertAll(_pool, p => p.Count.ToString()))}), from {Path.GetFileName(LootList.FilePath)}.");
        // Missing items are only counted unless the debug log setting asks for their names.
        if (missing.Count > 0)
        {
            bool debug = Plugin.DebugLog != null && Plugin.DebugLog.Value;
            Plugin.Log.LogInfo(debug
                ? "ZallaRex loot: listed but not in this game (skipped): " + string.Join(", ", missing)
                : $"ZallaRex loot: {missing.Count} listed items are from mods this game doesn't have and are skipped (turn on \"Log details\" to list them).");
        }
        if (nogear.Count > 0)
            Plugin.Log.LogInfo("ZallaRex loot: listed but never dropped (DLC, not gear, or used up): " + string.Join(", ", nogear));
    }

    /// <summary>The tier (0..6) of a biome; the ocean counts as the Swamp tier, anything else unknown as Meadows.</summary>
    private static int TierOf(Heightmap.Biome b)
    {
        switch (b)
        {
            case Heightmap.Biome.Meadows: return 0;
            case Heightmap.Biome.BlackForest: return 1;
            case Heightmap.Biome.Swamp: return 2;
            case Heightmap.Biome.Ocean: return 2;
            case Heightmap.Biome.Mountain: return 3;
            case Heightmap.Biome.Plains: return 4;
            case Heightmap.Biome.Mistlands: return 5;
            case Heightmap.Biome.AshLands: case Heightmap.Biome.DeepNorth: return 6;
            default: return 0;
        }
    }

    /// <summary>A random piece of gear from the tier pool, maybe one tier earlier (PrevTierChance).</summary>
    private static GameObject PickItem(int tier)
    {
        // Builds or refreshes the pool on demand; it stays null while ObjectDB isn't loaded.
        BuildPool();
        if (_pool == null) return null;
        tier = Mathf.Clamp(tier, 0, _pool.Length - 1);
        // The step down happens only if that earlier tier has gear, and tier 0 is never lowered.
        if (tier > 0 && UnityEngine.Random.value * 100f < PrevTierChance.Value && _pool[tier - 1].Count > 0) tier--;
        // Empty tiers fall back downward to the nearest tier with gear.
        for (int t = tier; t >= 0; t--)
            if (_pool[t].Count > 0) return Weighted(_pool[t], _poolWeights[t]);
        return null;
    }

    /// <summary>One item from a tier's pool, following the file's weights.</summary>
    private static GameObject Weighted(List<GameObject> items, List<float> weights)
    {
        float total = 0f;
        // An item without a matching weight counts as 1, and negative weights count as 0.
        for (int i = 0; i < items.Count; i++) total += i < weights.Count ? Mathf.Max(0f, weights[i]) : 1f;
        // With every weight at zero, each item is equally likely.
        if (total <= 0f) return items[UnityEngine.Random.Range(0, items.Count)];
        float roll = UnityEngine.Random.value * total;
        for (int i = 0; i < items.Count; i++)
        {
            roll -= i < weights.Count ? Mathf.Max(0f, weights[i]) : 1f;
            if (roll <= 0f) return items[i];
        }
        return items[items.Count - 1];
    }

    /// <summary>Called on a monster's death (the owner's copy rolls the drops; the items are synced).</summary>
    internal static void OnDeath(Character c)
    {
        // Players and tamed creatures never drop loot, and nothing drops with loot off.
        if (!On || c == null || c.IsPlayer() || c.IsTamed()) return;
        var zn = c.GetComponent<ZNetView>();
        // Only the owning client rolls, so one death isn't rolled on several machines.
        if (zn == null || !zn.IsValid() || !zn.IsOwner()) return;

        int stars = MonsterControl.Stars(c);
        // Item level is the monster's star count, at least 1.
        int ilvl = Mathf.Max(1, stars);
        int biome = TierOf(Heightmap.FindBiome(c.transform.position));
        int tier = biome;
        bool elite = Affixes.IsElite(c);
        // kind: 0 normal, 1 Elite, 2 boss, 3 Elite boss; DropFor and PersonalLoot use the same
        // codes.
        int kind = c.IsBoss() ? (elite ? 3 : 2) : (elite ? 1 : 0);
        // Normal monsters and Elites: capped by the killer's strongest boss.
        if (kind < 2) tier = Mathf.Min(tier, CapFor(c));

        // Personal loot: each nearby player may get their own drop.
        if (kind > 0 && PersonalLoot.On && PersonalLoot.Credit(c, kind, biome, ilvl)) return;
        // The shared drop, at the monster's centre with no owner tag; reached when the monster is
        // normal, personal loot is off, or Credit returns false.
        DropFor(kind, tier, ilvl, stars, c.GetCenterPoint(), null);
    }

    /// <summary>
    /// A personal-loot drop for one player: bosses drop their biome's gear, other monsters gear capped by
    /// that player's strongest boss.
    /// </summary>
    internal static void DropPersonal(int kind, int biome, int ilvl, Vector3 at, Player me)
    {
        // A boss drops its biome's gear; anything else is capped by this player's boss tier.
        int tier = kind >= 2 ? biome : Mathf.Min(biome, CapForPlayer(me));
        // Stars pass as 0, so a normal-monster chance here gets no per-star bonus.
        DropFor(kind, tier, ilvl, 0, at, me);
    }

    /// <summary>
    /// Sets the piece count and weight tables by kind, then rolls each piece; with an owner, each
    /// drop is tagged to that player.
    /// </summary>
    private static void DropFor(int kind, int tier, int ilvl, int stars, Vector3 at, Player owner)
    {
        // Stops early when the pool has nothing for the tier; each piece draws its own item and
        // rarity.
        void Roll(int n, string lo, string hi)
        {
            for (int i = 0; i < n; i++)
            {
                var item = PickItem(tier);
                if (item == null) return;
                var dropped = Drop(item, PickRarity(lo, hi, ilvl), ilvl, at);
                if (owner != null) PersonalLoot.Tag(dropped, owner);
            }
        }
        int count;
        string lo2, hi2;
        if (kind >= 2)
        {
            count = Mathf.Max(0, BossDrops.Value);
            lo2 = hi2 = BossWeights[Mathf.Clamp(tier, 0, BossWeights.Length - 1)].Value; // bosses don't scale with stars
        }
        else if (kind == 1)
        {
            // Elites roll at most one piece, with the Elite tables blended by level.
            count = UnityEngine.Random.value * 100f < EliteChance.Value ? 1 : 0;
            lo2 = EliteWeights.Value; hi2 = EliteWeightsTop.Value;
        }
        else
        {
            // Example: 2 + 0.05 x 10 stars = 2.5 percent.
            float chance = DropChance.Value + DropPerStar.Value * stars;
            count = UnityEngine.Random.value * 100f < chance ? 1 : 0;
            lo2 = NormalWeights.Value; hi2 = NormalWeightsTop.Value;
        }
        Roll(count, lo2, hi2);
        // An Elite boss drops the extra piece(s) with the next boss's chances.
        if (kind == 3) { string bw = EliteBossWeights(tier); Roll(Mathf.Max(0, EliteBossExtra?.Value ?? 1), bw, bw); }
    }

    /// <summary>Weights for an Elite boss's extra piece(s): the next boss's chances, or the top set at the last tier.</summary>
    internal static string EliteBossWeights(int tier)
    {
        // Example: tier 0 gives the Black Forest boss table; tier 6 has no next table and uses the
        // top set.
        int n = Mathf.Max(0, tier) + 1;
        return BossWeights != null && n < BossWeights.Length ? BossWeights[n].Value : (EliteBossTop?.Value ?? EliteTopDefault);
    }

    /// <summary>
    /// The highest tier unlocked by the local player's boss kills: -1 before any boss, otherwise 0
    /// to the last tier.
    /// </summary>
    internal static int MyBossTier()
    {
        var me = Player.m_localPlayer;
        if (me == null) return -1;
        // Built once per call so each "$" entry is a set lookup.
        var killed = new HashSet<string>(Progress.BossesKilled(Progress.Current));
        int t = -1;
        foreach (string kv in (BossTiers?.Value ?? "").Split(','))
        {
            string[] p = kv.Split(':');
            if (p.Length != 2 || !int.TryParse(p[1].Trim(), out int v)) continue;
            string key = p[0].Trim();
            if (key.Length == 0) continue;
            bool defeated = key.StartsWith("$", StringComparison.Ordinal) ? killed.Contains(key) : me.HaveUniqueKey(key); // ZallaRex's own record : Valheim's own record
            if (!defeated) continue;
            // Values are clamped into the tier range, so an entry of 9 counts as the last tier.
            t = Mathf.Max(t, Mathf.Clamp(v, 0, TierLevels.Length - 1));
        }
        return t;
    }

    /// <summary>
    /// The earliest time Tick may publish again; its body runs at most once every two seconds.
    /// </summary>
    private static float _nextPublish;
    /// <summary>
    /// Equipped stat totals for _equippedFor, valid while _equippedVersion matches
    /// Progress.Version.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<string, float> _equipped = new();
    private static Player _equippedFor;
    private static int _equippedVersion = -1;
    /// <summary>
    /// Publishes the local player's boss tier on its network object for other clients'
    /// CapForPlayer, writing only when the value changed.
    /// </summary>
    internal static void Tick()
    {
        if (Time.time < _nextPublish) return;
        _nextPublish = Time.time + 2f;
        var me = Player.m_localPlayer;
        var n = me != null ? me.GetComponent<ZNetView>() : null;
        // Only the client owning the player object writes it.
        if (n == null || !n.IsValid() || !n.IsOwner()) return;
        int tier = MyBossTier();
        var zdo = n.GetZDO();
        if (zdo.GetInt(KBossTier, -2) != tier) zdo.Set(KBossTier, tier);
    }

    /// <summary>
    /// Tier cap for a monster's death: the player who struck the last hit, else the nearest player
    /// within 60 m.
    /// </summary>
    private static int CapFor(Character c)
    {
        if (BossCap == null || !BossCap.Value) return int.MaxValue;
        var hit = LastHit(c);
        var killer = hit?.GetAttacker() as Player;
        if (killer == null) killer = Player.GetClosestPlayer(c.transform.position, 60f);
        return CapForPlayer(killer);
    }

    private static int CapForPlayer(Player killer)
    {
        if (BossCap == null || !BossCap.Value) return int.MaxValue;
        if (killer == null) return 0; // nobody nearby: Meadows gear only
        // The local player reads its own kill record directly, never below 0, so no boss means
        // Meadows.
        if (killer == Player.m_localPlayer) return Mathf.Max(0, MyBossTier());
        var kn = killer.GetComponent<ZNetView>();
        var kz = kn != null && kn.IsValid() ? kn.GetZDO() : null;
        int them = kz?.GetInt(KBossTier, -2) ?? -2;
        // -2 is the unset default; a remote player who hasn't published yet isn't capped.
        return them != -2 ? Mathf.Max(0, them) : int.MaxValue; // not synced here yet: don't take away
    }

    /// <summary>
    /// Spawns one item: a clone of the prefab's item data at quality 1, a stack of one and full
    /// durability, rolled, then dropped near the point. Returns the spawned ItemDrop, or null for a
    /// prefab without one.
    /// </summary>
    internal static ItemDrop Drop(GameObject prefab, Rarity r, int ilvl, Vector3 at)
    {
        var src = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (src == null) return null;
        // A fresh item from the prefab.
        var item = src.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_quality = 1;
        item.m_stack = 1;
        item.m_durability = item.GetMaxDurability();
        Roll(item, r, ilvl);
        // Offset the spawn point a little, so drops from one kill don't share the same point.
        Vector3 offset = UnityEngine.Random.insideUnitSphere * 0.5f;
        // y is kept positive and at least 0.3, so pieces appear slightly above the point, never
        // below it.
        offset.y = Mathf.Abs(offset.y) + 0.3f;
        // Only the yaw is random, so the item lies level.
        var drop = ItemDrop.DropItem(item, 1, at + offset, Quaternion.Euler(0, UnityEngine.Random.Range(0f, 360f), 0));
        if (Plugin.DebugLog.Value)
            Plugin.Log.LogInfo($"ZallaRex loot: {RarityNames[(int)r]} {prefab.name}, item level {ilvl}.");
        return drop;
    }

    /// <summary>
    /// Console handler: "cap" reports the boss cap; otherwise any mix of a rarity name, an item
    /// level and a prefab name drops one item in front of the player.
    /// </summary>
    internal static void Command(Terminal.ConsoleEventArgs args)
    {
        var me = Player.m_localPlayer;
        if (me == null) return;
        if (args.Args.Length > 1 && args.Args[1].Equals("cap", StringComparison.OrdinalIgnoreCase))
        {
            int tier = MyBossTier();
            args.Context.AddString(BossCap.Value
                ? "Monster gear drops up to " + TierNames[Mathf.Max(0, tier)] + " gear (" + (tier < 0 ? "no boss killed yet" : "your strongest boss") + ")."
                : "Gear isn't capped by bosses (\"Gear capped by bosses killed\" is off).");
            return;
        }
        // Defaults to Rare at the character's level.
        var r = Rarity.Rare;
        int ilvl = Mathf.Max(1, Progress.Level());
        string name = null;
        for (int i = 1; i < args.Args.Length; i++)
        {
            string a = args.Args[i];
            int ri = Array.FindIndex(RarityNames, x => x.Equals(a, StringComparison.OrdinalIgnoreCase));
            // Set is lowered to Artifact, so the command can't make a Set item.
            if (ri >= 0) r = (Rarity)Mathf.Min(ri, (int)Best);
            else if (int.TryParse(a, out int v)) ilvl = Mathf.Max(1, v);
            else name = a;
        }
        GameObject prefab = null;
        if (name != null)
        {
            prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
            // A named prefab must be gear that can roll stats.
            if (prefab == null || prefab.GetComponent<ItemDrop>() == null || !CanHaveStats(prefab.GetComponent<ItemDrop>().m_itemData))
            { args.Context.AddString("No gear called " + name + " (use the prefab name, e.g. HelmetBronze)."); return; }
        }
        else
        {
            // A random piece for the stated level's tier.
            int tier = 0;
            // The same rule as TierOfLevel.
            for (int t = 0; t < TierLevels.Length; t++) if (ilvl >= TierLevels[t]) tier = t;
            // A random piece comes from the tier pool, including PickItem's chance of the tier
            // before.
            prefab = PickItem(tier);
            if (prefab == null) { args.Context.AddString("No gear to drop."); return; }
        }
        // Dropped 1.5 m ahead of the player and 1 m up.
        Drop(prefab, r, ilvl, me.transform.position + me.transform.forward * 1.5f + Vector3.up);
        args.Context.AddString($"Dropped a {RarityNames[(int)r]} {prefab.name}, item level {ilvl}.");
    }
    /// <summary>
    /// Rebuilds the equipped totals and rank bonuses when the local player or Progress.Version
    /// changes; between changes, the cached sums are reused.
    /// </summary>
    private static void Refresh()
    {
        var me = Player.m_localPlayer;
        if (me == _equippedFor && _equippedVersion == Progress.Version) return;
        _equippedFor = me;
        _equippedVersion = Progress.Version;
        _equipped.Clear();
        _ranks.Clear();
        if (me == null) return;
        System.Collections.Generic.List<ItemDrop.ItemData> eq;
        // A failure reading the inventory leaves both caches empty until the next change.
        try { eq = me.GetInventory()?.GetEquippedItems(); } catch { return; }
        if (eq == null) return;
        foreach (var item in eq)
        {
            foreach (var kv in StatsOf(item))
                _equipped[kv.Key] = (_equipped.TryGetValue(kv.Key, out float e) ? e : 0f) + kv.Value;
            foreach (var sec in SecondaryOf(item))
                _equipped[sec.Key] = (_equipped.TryGetValue(sec.Key, out float e) ? e : 0f) + sec.Value;
            var rk = RankOf(item);
            // Ranks for the same skill from several items add up.
            if (rk != null) _ranks[rk.Value.Key] = (_ranks.TryGetValue(rk.Value.Key, out int rr) ? rr : 0) + rk.Value.Value;
        }
    }

    /// <summary>Adds your equipped gear's rolled stats to a summary.</summary>
    internal static void AddEquipped(System.Collections.Generic.Dictionary<string, float> stats)
    {
        // Adds to whatever the caller's dictionary already holds.
        Refresh();
        foreach (var kv in _equipped)
            stats[kv.Key] = (stats.TryGetValue(kv.Key, out float e) ? e : 0f) + kv.Value;
    }

    /// <summary>
    /// Extra ranks from equipped gear for a skill key; 0 when there are none or the key is empty.
    /// </summary>
    internal static int RankBonus(string skillKey)
    {
        if (string.IsNullOrEmpty(skillKey)) return 0;
        Refresh();
        return _ranks.TryGetValue(skillKey, out int r) ? r : 0;
    }


    /// <summary>
    /// Tooltip header: rarity and item level, primaries in white, secondaries in blue with their
    /// ranges, then any ability rank. Returns null for items that can't carry stats, so Common gear
    /// of a stat-rolling kind still gets a header.
    /// </summary>
    internal static string Header(ItemDrop.ItemData item)
    {
        if (item?.m_shared == null || !CanHaveStats(item)) return null;
        Rarity r = RarityOf(item);
        var sb = new StringBuilder();
        sb.Append($"<color={RarityHex[(int)r]}>{RarityNames[(int)r]}</color>  <color=#bfb59e>Item Level {LevelOf(item)}</color>");
        foreach (var kv in StatsOf(item))
        {
            int idx = Array.IndexOf(PrimaryStats.Keys, kv.Key);
            // An unknown primary key shows as its raw key.
            string name = idx >= 0 ? PrimaryStats.Names[idx] : kv.Key;
            sb.Append($"\n<color=#ffffff>+{kv.Value} {name}</color>{RangeText(item, kv.Key)}");
        }
        foreach (var sec in SecondaryOf(item)) sb.Append("\n<color=#7ec8ff>" + SecondaryText(sec) + "</color>" + RangeText(item, sec.Item1));
        // The ability rank bonus last, with the class it belongs to.
        var rk = RankOf(item);
        if (rk != null)
        {
            ZallarexSkill bonusSkill = null;
            ZallarexClass bonusOwner = null;
            foreach (var c in Classes.All)
                foreach (var sk in c.Skills)
                    if (sk.Key == rk.Value.Key) { bonusSkill = sk; bonusOwner = c; }
            if (bonusSkill != null)
            {
                // Gold when the current class owns the skill, red otherwise; a rank for an unknown
                // skill isn't shown.
                bool mine = Progress.Current == bonusOwner;
                sb.Append($"\n<color={(mine ? "#ffd56a" : "#ff6b6b")}>+{rk.Value.Value} {bonusSkill.Name} ({bonusOwner.Name} only)</color>");
            }
        }
        return sb.ToString();
    }
}
