/*
 * Holds every player setting of the plugin as static BepInEx config entries, binds them into the
 * main config file and creates two extra per-class files. Init has to run once before anything
 * reads these entries: it binds the general, monster, affix, EXP, talent, hotbar and keybind
 * settings in that order, and the slot and ring arrays stay null until it does. The helpers turn
 * bound values into results: slot key checks against Unity input, "Alt+5" style labels, per-class
 * name colours bound on first use, and the EXP cost of a level.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace ZallaRex
{
    /// <summary>Everything the player can set.</summary>
    internal static class ZallarexConfig
    {
        /// <summary>
        /// The plugin's own config file, set by Init; ClassColor binds new entries into it later,
        /// so Init must have run before the first ClassColor call.
        /// </summary>
        internal static ConfigFile Main;
        /// <summary>
        /// Separate files created by Init in the BepInEx config folder with save-on-create on;
        /// their names repeat the GUID as a literal instead of reading Plugin.ModGuid, so changing
        /// ModGuid does not rename them. Nothing in this class binds entries to them.
        /// </summary>
        internal static ConfigFile Warrior;
        internal static ConfigFile Mage;
        /// <summary>
        /// Both in "2 - Talents": points per level defaults to 1 with no range, ranks default to 3
        /// and accept 1 to 20.
        /// </summary>
        internal static ConfigEntry<int> ClassTreePointsPerLevel;
        internal static ConfigEntry<int> ClassTreeRanks;

        /// <summary>
        /// PointsPerTier accepts 0 to 20 and defaults to 5, so row n needs (n - 1) × 5 points: row
        /// 4 needs 15. AnimalXp is a flat amount per small animal, default 1, with no range; 0
        /// gives none.
        /// </summary>
        internal static ConfigEntry<int> PointsPerTier;
        internal static ConfigEntry<int> AnimalXp;

        /// <summary>
        /// Accepts 10 to 200 and defaults to 60.
        /// </summary>
        internal static ConfigEntry<int> MaxLevel;
        /// <summary>
        /// With the defaults, the first talent point arrives at level 10 and each later level adds
        /// PointsPerLevel more (1).
        /// </summary>
        internal static ConfigEntry<int> PointsPerLevel;
        /// <summary>
        /// Accepts 1 to MaxSlots and defaults to 10; ModifierHeld clamps it again before indexing
        /// the slot arrays.
        /// </summary>
        internal static ConfigEntry<int> SlotCount;
        internal static ConfigEntry<int> TalentStartLevel;
        /// <summary>
        /// Resets are free up to level 20 by default; above it each spent point that is not free
        /// costs 25 coins.
        /// </summary>
        internal static ConfigEntry<int> FreeRespecLevel;
        internal static ConfigEntry<int> RespecCostPerPoint;
        /// <summary>
        /// Both are percents, not fractions: with the defaults 20 and 50, two players get 80% each,
        /// three get 60%, and four or more are held at 50% instead of dropping to 40%.
        /// </summary>
        internal static ConfigEntry<float> ShareDropPerPlayer;
        internal static ConfigEntry<float> ShareMinimum;
        /// <summary>
        /// Stacks with BossXpShare: the defaults 3 × 0.6 give the 1.8, or 180%, that the
        /// description quotes for a first boss kill.
        /// </summary>
        internal static ConfigEntry<float> FirstBossKillMultiplier;
        /// <summary>
        /// Animals with more base health than this (default 150) give EXP like monsters.
        /// </summary>
        internal static ConfigEntry<float> AnimalHealthLimit;
        /// <summary>
        /// Inputs of LevelCost; XpStart, XpGrowth and XpSwitch are raised to at least 1 there, and
        /// XpIncrease to at least 0.
        /// </summary>
        internal static ConfigEntry<float> XpStart;
        internal static ConfigEntry<float> XpGrowth;
        internal static ConfigEntry<float> XpSwitch;
        internal static ConfigEntry<float> XpIncrease;
        /// <summary>
        /// Default 1, with no range enforced.
        /// </summary>
        internal static ConfigEntry<float> XpMultiplier;
        /// <summary>
        /// The descriptions define kills per level as KillsBase + level² / KillsDivisor: with 5 and
        /// 6, level 10 needs 5 + 100 / 6 ≈ 22 kills.
        /// </summary>
        internal static ConfigEntry<float> KillsBase;
        internal static ConfigEntry<float> KillsDivisor;
        /// <summary>
        /// EXP scales with base health against this reference: at the default 80, a monster with
        /// 600 base health counts as 600 / 80 = 7.5 reference kills.
        /// </summary>
        internal static ConfigEntry<float> XpRefHealth;
        internal static ConfigEntry<float> BossXpShare;
        /// <summary>
        /// Metres, default 60.
        /// </summary>
        internal static ConfigEntry<float> ShareRange;

        /// <summary>
        /// Seconds: 0.75 between charges and a 1 second shared cooldown, where 0 turns the shared
        /// one off; no range is enforced on either.
        /// </summary>
        internal static ConfigEntry<float> ChargeGap;
        internal static ConfigEntry<float> GlobalCooldown;
        internal static ConfigEntry<bool> CustomCastAnims;
        internal static ConfigEntry<bool> MoveKeyHints;
        internal static ConfigEntry<bool> SplitDamageNumbers;
        /// <summary>
        /// ThrowSpeed scales the projectile throw animation (default 1.6); ThrowRelease is the 0 to
        /// 1 point of the wind-up where the projectile leaves (default 0.25), with no range
        /// enforced.
        /// </summary>
        internal static ConfigEntry<float> ThrowSpeed;
        internal static ConfigEntry<float> ThrowRelease;

        /// <summary>
        /// Nameplate and party-frame settings, all in "0 - General"; style and font entries accept
        /// only the values in their AcceptableValueList.
        /// </summary>
        internal static ConfigEntry<bool> NpPlayers;
        internal static ConfigEntry<bool> NpTames;
        /// <summary>
        /// Filled by the PanelRow and PanelAlways helpers in Init; rows accept 1 to 5, buffs and
        /// debuffs default to row 1 and the other three panels to row 2.
        /// </summary>
        internal static ConfigEntry<int> NpBuffRow, NpDebuffRow, NpWeakRow, NpResistRow, NpImmuneRow;
        internal static ConfigEntry<bool> NpBuffAlways, NpDebuffAlways, NpWeakAlways, NpResistAlways, NpImmuneAlways;
        /// <summary>
        /// Accepts "Minimal" (default), "Classic" or "Minimal 2"; NpTameStyle takes the same three.
        /// </summary>
        internal static ConfigEntry<string> NpStyle;
        /// <summary>
        /// The allowed names are read from UI.ZallarexFonts.Names when Init binds the entry; both
        /// fonts default to "Averia Sans Bold".
        /// </summary>
        internal static ConfigEntry<string> NpFont;
        internal static ConfigEntry<string> PartyFont;
        internal static ConfigEntry<string> NpTameStyle;
        internal static ConfigEntry<bool> PartyFrames;
        /// <summary>
        /// Accepts 0.5 to 2.
        /// </summary>
        internal static ConfigEntry<float> PartyFrameSize;
        /// <summary>
        /// Same three styles as the nameplates, but defaults to "Minimal 2".
        /// </summary>
        internal static ConfigEntry<string> PartyStyle;
        internal static ConfigEntry<bool> PartyPct;
        internal static ConfigEntry<bool> PartyNums;
        internal static ConfigEntry<bool> PartyTitles;
        internal static ConfigEntry<bool> PartyBuffs;
        internal static ConfigEntry<bool> PartyDebuffs;
        internal static ConfigEntry<bool> PartyBuffAlways;
        internal static ConfigEntry<bool> PartyDebuffAlways;
        /// <summary>
        /// Both accept 0.5 to 2 and default to 1.
        /// </summary>
        internal static ConfigEntry<float> PartyBuffSize, PartyDebuffSize;
        /// <summary>
        /// Both spacings accept 0 to 3, where 1 is the default layout; PartyGap is pixels at 1080p,
        /// 0 to 80, default 10.
        /// </summary>
        internal static ConfigEntry<float> PartySpaceH;
        internal static ConfigEntry<float> PartySpaceV;
        internal static ConfigEntry<float> PartyGap;
        /// <summary>
        /// Both accept 1 to 5 and default to row 1.
        /// </summary>
        internal static ConfigEntry<int> PartyBuffRow, PartyDebuffRow;
        internal static ConfigEntry<bool> Nameplates;
        internal static ConfigEntry<bool> NpPercent;
        internal static ConfigEntry<bool> NpNumbers;
        internal static ConfigEntry<bool> NpBuffs;
        internal static ConfigEntry<bool> NpDebuffs;
        internal static ConfigEntry<bool> NpWeak;
        internal static ConfigEntry<bool> NpResist;
        internal static ConfigEntry<bool> NpImmune;
        internal static ConfigEntry<bool> NpTitles;
        /// <summary>
        /// Takes "Indoors only" (default), "Everywhere" or "Off".
        /// </summary>
        internal static ConfigEntry<string> NpLineOfSight;
        internal static ConfigEntry<bool> NpFixed;
        /// <summary>
        /// Screen offsets in pixels at 1080p: the fixed nameplate from the top centre (0, 170), the
        /// party frames from the top-left corner (40, 238); no range is enforced on any of them.
        /// </summary>
        internal static ConfigEntry<float> NpFixedX, NpFixedY;
        internal static ConfigEntry<float> PartyX, PartyY;
        /// <summary>
        /// Mist range accepts 2 to 30 m (default 7), NpRange 5 to 30 m (default 30) and NpSize 0.4
        /// to 2.
        /// </summary>
        internal static ConfigEntry<float> NpMistRange;
        internal static ConfigEntry<float> NpSize;
        internal static ConfigEntry<float> NpRange;
        internal static ConfigEntry<float> NpSpaceH;
        internal static ConfigEntry<float> NpSpaceV;
        /// <summary>
        /// Filled by PanelSize in Init; each accepts 0.5 to 2 and defaults to 1.
        /// </summary>
        internal static ConfigEntry<float> NpBuffSize, NpDebuffSize, NpWeakSize, NpResistSize, NpImmuneSize;

        /// <summary>
        /// UiTextScale accepts 0.6 to 1.6; ScrollSpeed accepts 0.25 to 4, where 1 scrolls about a
        /// quarter of the list box per wheel notch.
        /// </summary>
        internal static ConfigEntry<float> UiTextScale;
        internal static ConfigEntry<float> ScrollSpeed;
        internal static ConfigEntry<bool> MapRings;

        // "6 - Monsters"
        internal const string MonSection = "6 - Monsters";
        /// <summary>
        /// Master switch of the monster section, on by default.
        /// </summary>
        internal static ConfigEntry<bool> MonEnabled;
        /// <summary>
        /// Keyed by biome and filled by BindMonsters, one entry per dictionary for each of the nine
        /// biomes it lists; indexing a biome it does not list throws KeyNotFoundException.
        /// </summary>
        internal static readonly System.Collections.Generic.Dictionary<Heightmap.Biome, ConfigEntry<string>> MonBiomeBonus = new System.Collections.Generic.Dictionary<Heightmap.Biome, ConfigEntry<string>>();
        /// <summary>
        /// Each value accepts 0 to 1.
        /// </summary>
        internal static readonly System.Collections.Generic.Dictionary<Heightmap.Biome, ConfigEntry<float>> MonAggression = new System.Collections.Generic.Dictionary<Heightmap.Biome, ConfigEntry<float>>();
        /// <summary>
        /// Defaults: bosses get no night bonus, dungeon monsters do not grow, raid monsters do roll
        /// area stars.
        /// </summary>
        internal static ConfigEntry<bool> MonBossNight;
        internal static ConfigEntry<bool> MonSizeInDungeons;
        internal static ConfigEntry<bool> MonRaidArea;
        /// <summary>
        /// Metres, default 500; no range is enforced.
        /// </summary>
        internal static ConfigEntry<float> MonRingWidth;
        internal static ConfigEntry<float> MonHp;        // per star, share of the monster's own base health
        internal static ConfigEntry<float> MonHpFlat;    // flat extra health per star
        internal static ConfigEntry<float> MonDmg;       // per star, share of each attack's base damage
        /// <summary>
        /// Percent per even star, default 1: by the description, a 6 star monster has passed stars
        /// 2, 4 and 6, three steps.
        /// </summary>
        internal static ConfigEntry<float> MonSize;
        internal static ConfigEntry<float> MonBossHp;    // per star, share of the boss's own base health
        internal static ConfigEntry<float> MonBossDmg;   // per star, share of each attack's base damage
        internal static ConfigEntry<float> MonBossSize;
        internal static ConfigEntry<float> MonMpHp;      // per nearby player
        /// <summary>
        /// MonMpDmg is a percent per extra player (default 4), MonMpRange is 200 m and MonMpCap
        /// counts at most 10 players; none has a range.
        /// </summary>
        internal static ConfigEntry<float> MonMpDmg;
        internal static ConfigEntry<float> MonMpRange;
        /// <summary>
        /// Percent per star, default 5: 20 stars add 20 × 5% = 100%, the doubling the description
        /// gives.
        /// </summary>
        internal static ConfigEntry<float> MonLoot;
        /// <summary>
        /// Health floor 50 and damage floor 40 by default; 0 turns either off.
        /// </summary>
        internal static ConfigEntry<float> MonHpFloor;
        internal static ConfigEntry<float> MonDmgFloor;
        /// <summary>
        /// Squared terms, stars × stars × value: MonHpFlatSq at 1 gives +100 health at 10 stars,
        /// MonDmgFlatSq defaults to 0 (off), and MonBossHpSq is a percent of the boss's base
        /// health, 0.25 giving +25% at 10 stars.
        /// </summary>
        internal static ConfigEntry<float> MonHpFlatSq;
        internal static ConfigEntry<float> MonDmgFlatSq;
        internal static ConfigEntry<float> MonBossHpSq;
        /// <summary>
        /// On by default; MonHealPer adds 5% of the heal per star, and MonHealSq at 0.35 adds 10 ×
        /// 10 × 0.35 = 35 at 10 stars.
        /// </summary>
        internal static ConfigEntry<bool> MonHealScale;
        internal static ConfigEntry<float> MonHealPer;
        internal static ConfigEntry<float> MonHealSq;
        /// <summary>
        /// Integer with no range, default 10.
        /// </summary>
        internal static ConfigEntry<int> MonMpCap;

        /// <summary>Ring count.</summary>
        internal const int RingCount = 16;
        /// <summary>
        /// One star-range string per ring, bound by BindMonsters and null until then; each reads
        /// "lowest-highest | chance,chance,..." with one chance per star from lowest to highest.
        /// </summary>
        internal static ConfigEntry<string>[] MonRings;
        /// <summary>
        /// Same format as the rings; the default gives 0 to 4 extra stars at 20% each.
        /// </summary>
        internal static ConfigEntry<string> MonNight;

        /// <summary>
        /// In its own "0 - Server" section, on by default.
        /// </summary>
        internal static ConfigEntry<bool> RequireSameVersion;
        /// <summary>
        /// Display toggles in "0 - General", all on by default.
        /// </summary>
        internal static ConfigEntry<bool> ShowXpPopups;
        internal static ConfigEntry<bool> FreeRespec;
        internal static ConfigEntry<bool> PermanentClass;
        internal static ConfigEntry<bool> LevelUpMessages;
        internal static ConfigEntry<bool> ShowHud;
        internal static ConfigEntry<bool> XpGlobe;
        internal static ConfigEntry<bool> HideVanillaBars;
        internal static ConfigEntry<bool> ShowTooltips;
        internal static ConfigEntry<bool> ShowProcs;
        internal static ConfigEntry<bool> ShowCosts;
        internal static ConfigEntry<string> XpGlobeColor;  // hex

        // "Keybinds"
        internal static ConfigEntry<KeyCode> BookKey;
        /// <summary>
        /// Per-slot binds, MaxSlots long and created in Init; SlotDown, SlotHeld, SlotLabel and
        /// ModifierHeld index them, so they throw before Init or for an index outside 0 to 19.
        /// </summary>
        internal static ConfigEntry<KeyCode>[] SlotKey;
        internal static ConfigEntry<KeyCode>[] SlotMod;
        internal static ConfigEntry<bool>[] SlotUseMod;

        /// <summary>
        /// Accepts 0.5 to 1.5 and defaults to 0.93.
        /// </summary>
        internal static ConfigEntry<float> BookScale;

        // "Hotbar position"
        internal static ConfigEntry<float>[] BarX = new ConfigEntry<float>[2];
        /// <summary>
        /// Like BarX, index 0 is bar 1 (slots 1-10) and index 1 is bar 2 (slots 11-20); the arrays
        /// exist from the start but their entries stay null until Init.
        /// </summary>
        internal static ConfigEntry<float>[] BarY = new ConfigEntry<float>[2];
        internal static ConfigEntry<float>[] BarScale = new ConfigEntry<float>[2];
        /// <summary>
        /// Defaults (-32, 604); the scale accepts 0.3 to 3 and defaults to 0.7.
        /// </summary>
        internal static ConfigEntry<float> ConvictionX;
        internal static ConfigEntry<float> ConvictionY;
        internal static ConfigEntry<float> ConvictionScale;

        /// <summary>Slots the configs can bind; the hotbar uses however many of them are asked for, 10 by default.</summary>
        internal const int MaxSlots = 20;

        /// <summary>
        /// Filled lazily by ClassColor, one entry per class Id, so each class binds its colour
        /// setting only once.
        /// </summary>
        private static readonly Dictionary<string, ConfigEntry<string>> _classColors = new Dictionary<string, ConfigEntry<string>>();

        /// <summary>
        /// Binds every setting in a fixed order and must be called once, before any other member of
        /// this class is read; creating the Warrior and Mage files writes them to disk as a side
        /// effect.
        /// </summary>
        internal static void Init(ConfigFile cfg)
        {
            // Every nameplate panel gets the same set of settings: size, row and always-show-when-empty.
            ConfigEntry<float> PanelSize(string what) => cfg.Bind("0 - General", "Nameplate " + what + " size", 1f,
                new ConfigDescription("Size of the " + what + " panel on nameplates (1 = normal).", new AcceptableValueRange<float>(0.5f, 2f)));
            // Keys are built from the argument: PanelSize("buffs") binds "Nameplate buffs size"
            // and PanelRow("buffs", 1) binds "Nameplate buffs row" with row 1 as its default.
            ConfigEntry<int> PanelRow(string what, int def) => cfg.Bind("0 - General", "Nameplate " + what + " row", def,
                new ConfigDescription("Which row of the nameplate the " + what + " panel sits on (1 = just under the bars, up to 5). Panels on the same row sit side by side.", new AcceptableValueRange<int>(1, 5)));
            ConfigEntry<bool> PanelAlways(string what) => cfg.Bind("0 - General", "Nameplate " + what + " always show", false,
                "Keep the " + what + " panel on nameplates even when it's empty, so the nameplate doesn't change shape when something appears in it.");
            // The helpers above capture cfg, not Main, so they bind into whatever file was passed
            // in.
            Main = cfg;
            // Own settings files for the Warrior and the Mage.
            Warrior = new ConfigFile(System.IO.Path.Combine(Paths.ConfigPath, "local.LegacyOfTheEinherjar.Warrior.cfg"), true);
            Mage = new ConfigFile(System.IO.Path.Combine(Paths.ConfigPath, "local.LegacyOfTheEinherjar.Mage.cfg"), true);
            // The only entry in the "0 - Server" section.
            RequireSameVersion = cfg.Bind("0 - Server", "Require the same ZallaRex version", true,
                "On a server you host or run: players whose Legacy of the Einherjar version is different from yours, or who don't have it, can't join and are told which version the server has. " +
                "Off = they can join, but classes, parties and loot may not work right for them.");

            Plugin.DebugLog = cfg.Bind("0 - General", "Log details", false, "Write extra information to the BepInEx log.");
            Plugin.ShowPassiveHealText = cfg.Bind("0 - General", "Show Vitality heal text", true,
                "Show a floating number each time the Warrior's Vitality passive heals you.");
            ShowHud = cfg.Bind("0 - General", "Show HUD", true,
                "Show the class HUD: health, stamina and Eitr bars, your class emblem and the ability hotbars.");
            XpGlobe = cfg.Bind("0 - General", "EXP in the class emblem", true,
                "The circle behind your class emblem fills from bottom to top with your EXP toward the next level, like a globe. " +
                "Point at it to see the numbers.");
            XpGlobeColor = cfg.Bind("0 - General", "EXP globe colour", "#7828BE", "Colour of the EXP that fills the class emblem's circle (hex, like #7828BE).");
            CustomCastAnims = cfg.Bind("0 - General", "Custom cast animations", true,
                "Play ZallaRex's spell-casting animations (on the upper body, so you can keep moving). Off = the game's own staff casts.");
            ThrowSpeed = cfg.Bind("0 - General", "Projectile cast speed", 1.6f,
                "How fast the throwing animation plays for projectile spells (Firebolt, Ice Shards, Lightning Bolt, Chain Lightning). Higher = the spell leaves your hand sooner.");
            ThrowRelease = cfg.Bind("0 - General", "Projectile release point", 0.25f,
                "How far through the throw's wind-up the projectile leaves your hand (0 = the instant you cast, 1 = when the arm is fully out).");
            ChargeGap = cfg.Bind("0 - General", "Seconds between charges", 0.75f, "For abilities with more than one charge: the short wait between casting one charge and the next.");
            // No range is enforced; 0 turns the shared cooldown off.
            GlobalCooldown = cfg.Bind("0 - General", "Global cooldown (seconds)", 1f,
                "After you use any ability, every other ability waits this long (like WoW's global cooldown), so a whole bar can't go off at once. 0 = off.");
            HideVanillaBars = cfg.Bind("0 - General", "Hide Valheim bars", true, "While the class HUD is showing, hide Valheim's own health, stamina and Eitr bars (the HUD shows them instead).");
            SplitDamageNumbers = cfg.Bind("0 - General", "Split damage numbers by type", true,
                "Show a separate number for each damage type in a hit (your weapon's physical damage, a fire coating, Spellblade's lightning...), staggered so you can read them and coloured by type. " +
                "Off = one number for the whole hit, like Valheim.");
            MoveKeyHints = cfg.Bind("0 - General", "Key hints on the right", true,
                "Stack Valheim's key hints (Attack, Block, Dodge and the rest) down the bottom right of the screen instead of along the bottom, where they cover the class HUD. Takes effect after a restart.");
            ShowXpPopups = cfg.Bind("0 - General", "Show EXP popups", true, "Show a floating \"+12 EXP\" next to you each time you earn class EXP.");
            ShowTooltips = cfg.Bind("0 - General", "Show ability tooltips", true, "Show an ability's details when the mouse is over its hotbar slot.");
            ShowProcs = cfg.Bind("0 - General", "Show proc notifications", true, "Show a message when a talent or passive triggers (for talents that trigger, coming later).");
            ShowCosts = cfg.Bind("0 - General", "Show resource costs", true, "Show each ability's Eitr or Stamina cost on its hotbar slot.");
            Nameplates = cfg.Bind("0 - General", "Monster nameplates", true, "Show ZallaRex's nameplate over monsters (replaces Valheim's small health bars; bosses keep their big bar).");
            NpPlayers = cfg.Bind("0 - General", "Player nameplates", true, "Show another player's nameplate while you look at them: class level, name, class, health with shield, stamina, Eitr and their buffs and debuffs.");
            NpTames = cfg.Bind("0 - General", "Tame and summon nameplates", true, "Show nameplates on tamed animals and summons (yours, your party's and anyone else's) within nameplate range: name, health and buffs, with a Tame or Summon badge. A Spirit Wolf shows the seconds it has left.");
            NpTameStyle = cfg.Bind("0 - General", "Tame and summon nameplate style", "Minimal",
                new ConfigDescription("Look of the tame and summon nameplates (the same choices as \"Nameplate style\").", new AcceptableValueList<string>("Minimal", "Classic", "Minimal 2")));
            NpSize = cfg.Bind("0 - General", "Nameplate size", 1f, new ConfigDescription("Size of the monster nameplates (1 = normal).", new AcceptableValueRange<float>(0.4f, 2f)));
            // AcceptableValueRange clamps the value, so a stored range above 30 is read back as
            // 30.
            NpRange = cfg.Bind("0 - General", "Nameplate range", 30f, new ConfigDescription("How close (in meters) a monster has to be for its nameplate to show (30 at most since 0.1.30).", new AcceptableValueRange<float>(5f, 30f)));
            NpMistRange = cfg.Bind("0 - General", "Nameplate range in mist", 7f, new ConfigDescription(
                "While you're in the Mistlands mist with nothing clearing it around you (a Wisplight or anything else that pushes the mist back), monster nameplates only show this close (meters). " +
                "A server rule: the host's value counts.", new AcceptableValueRange<float>(2f, 30f)));
            NpFixed = cfg.Bind("0 - General", "Nameplate in a fixed spot", false, "Instead of a nameplate floating over every monster, show only the nameplate of the monster or player you're looking at, in one spot on your screen (place it in Customize Nameplate).");
            NpFixedX = cfg.Bind("0 - General", "Fixed nameplate X", 0f, "Fixed-spot nameplate: how far left (-) or right (+) of the top centre of the screen it sits (at 1080p).");
            NpFixedY = cfg.Bind("0 - General", "Fixed nameplate Y", 170f, "Fixed-spot nameplate: how far below the top of the screen its bottom edge sits (at 1080p).");
            NpLineOfSight = cfg.Bind("0 - General", "Nameplates need line of sight", "Indoors only",
                new ConfigDescription("Hide a monster's nameplate while a wall, rock or the ground is between you and it. Indoors only = in dungeons and other interiors; Everywhere = outside too; Off = nameplates show through walls.",
                    new AcceptableValueList<string>("Indoors only", "Everywhere", "Off")));
            NpSpaceH = cfg.Bind("0 - General", "Nameplate horizontal spacing", 1f, new ConfigDescription(
                "Space between the nameplate's panels side by side (1 = the artist's layout, lower = tighter, higher = looser).", new AcceptableValueRange<float>(0f, 3f)));
            NpSpaceV = cfg.Bind("0 - General", "Nameplate vertical spacing", 1f, new ConfigDescription(
                "Space between the nameplate's rows: banner, bars and panels (1 = the artist's layout, lower = tighter, higher = looser).", new AcceptableValueRange<float>(0f, 3f)));
            NpPercent = cfg.Bind("0 - General", "Nameplate percentages", true, "Show the percentage on the health and stagger bars.");
            NpNumbers = cfg.Bind("0 - General", "Nameplate health numbers", true, "Show current / max on the health and stagger bars.");
            NpBuffs = cfg.Bind("0 - General", "Nameplate buffs", true, "Show the monster's buffs with their time left.");
            NpDebuffs = cfg.Bind("0 - General", "Nameplate debuffs", true, "Show the monster's debuffs with their time left.");
            NpWeak = cfg.Bind("0 - General", "Nameplate weaknesses", true, "Show what damage types the monster is weak to.");
            NpResist = cfg.Bind("0 - General", "Nameplate resistances", true, "Show what damage types the monster resists.");
            NpImmune = cfg.Bind("0 - General", "Nameplate immunities", true, "Show what damage types the monster is immune to.");
            NpTitles = cfg.Bind("0 - General", "Nameplate section titles", true, "Show each nameplate panel's name above it (Buffs, Debuffs, Weaknesses, Resistances, Immunities).");
            // The five size, row and always-show entries all come from the helpers; the row
            // defaults put buffs and debuffs side by side on row 1 and the other three on row 2.
            NpBuffSize = PanelSize("buffs"); NpDebuffSize = PanelSize("debuffs"); NpWeakSize = PanelSize("weaknesses");
            NpResistSize = PanelSize("resistances"); NpImmuneSize = PanelSize("immunities");
            NpBuffRow = PanelRow("buffs", 1); NpDebuffRow = PanelRow("debuffs", 1); NpWeakRow = PanelRow("weaknesses", 2);
            NpResistRow = PanelRow("resistances", 2); NpImmuneRow = PanelRow("immunities", 2);
            NpBuffAlways = PanelAlways("buffs"); NpDebuffAlways = PanelAlways("debuffs"); NpWeakAlways = PanelAlways("weaknesses");
            NpResistAlways = PanelAlways("resistances"); NpImmuneAlways = PanelAlways("immunities");
            NpStyle = cfg.Bind("0 - General", "Nameplate style", "Minimal",
                new ConfigDescription("Look of the nameplates: Minimal (the default: one line of text, slim flat bars, panels without frames), Classic (the ornate banner and bars) or Minimal 2 (the Classic banner and bars with a slim strip of small framed icons).", new AcceptableValueList<string>("Minimal", "Classic", "Minimal 2")));
            // UI.ZallarexFonts.Names is read once here, so that list must be ready before Init
            // runs.
            NpFont = cfg.Bind("0 - General", "Nameplate font", "Averia Sans Bold",
                new ConfigDescription("Font of the monster nameplates. Averia is Valheim's own; the others are Windows fonts (one this computer doesn't have shows as Averia Sans Bold).", new AcceptableValueList<string>(UI.ZallarexFonts.Names)));
            PartyFrames = cfg.Bind("0 - General", "Party frames", true, "Show your party members (top left, under the equipment bars): level, class, health, stamina, Eitr, buffs and debuffs.");
            PartyFrameSize = cfg.Bind("0 - General", "Party frame size", 1f, new ConfigDescription("Size of the party frames (1 = normal).", new AcceptableValueRange<float>(0.5f, 2f)));
            PartyStyle = cfg.Bind("0 - General", "Party frame style", "Minimal 2",
                new ConfigDescription("Look of the party frames: Classic, Minimal or Minimal 2 (the same styles as the nameplates).", new AcceptableValueList<string>("Minimal", "Classic", "Minimal 2")));
            PartyPct = cfg.Bind("0 - General", "Party frame percentages", true, "Show the percentage on party members' bars.");
            PartyNums = cfg.Bind("0 - General", "Party frame numbers", true, "Show current / max on party members' bars.");
            PartyTitles = cfg.Bind("0 - General", "Party frame section titles", false, "Show the Buffs and Debuffs titles on party frames.");
            PartyBuffs = cfg.Bind("0 - General", "Party frame buffs", true, "Show party members' buffs with their time left.");
            PartyDebuffs = cfg.Bind("0 - General", "Party frame debuffs", true, "Show party members' debuffs with their time left.");
            PartyBuffAlways = cfg.Bind("0 - General", "Party frame buffs always show", false, "Keep the buffs panel even when it's empty, so the frame doesn't change shape.");
            PartyDebuffAlways = cfg.Bind("0 - General", "Party frame debuffs always show", false, "Keep the debuffs panel even when it's empty, so the frame doesn't change shape.");
            PartyBuffSize = cfg.Bind("0 - General", "Party frame buffs size", 1f, new ConfigDescription("Size of the buffs panel on party frames (1 = normal).", new AcceptableValueRange<float>(0.5f, 2f)));
            PartyDebuffSize = cfg.Bind("0 - General", "Party frame debuffs size", 1f, new ConfigDescription("Size of the debuffs panel on party frames (1 = normal).", new AcceptableValueRange<float>(0.5f, 2f)));
            PartyBuffRow = cfg.Bind("0 - General", "Party frame buffs row", 1, new ConfigDescription("Which row of the party frame the buffs panel sits on (1 = just under the bars, up to 5).", new AcceptableValueRange<int>(1, 5)));
            PartyDebuffRow = cfg.Bind("0 - General", "Party frame debuffs row", 1, new ConfigDescription("Which row of the party frame the debuffs panel sits on (1 = just under the bars, up to 5).", new AcceptableValueRange<int>(1, 5)));
            PartySpaceH = cfg.Bind("0 - General", "Party frame horizontal spacing", 1f, new ConfigDescription(
                "Space between a party frame's panels side by side (1 = the artist's layout).", new AcceptableValueRange<float>(0f, 3f)));
            PartySpaceV = cfg.Bind("0 - General", "Party frame vertical spacing", 1f, new ConfigDescription(
                "Space between a party frame's rows: banner, bars and panels (1 = the artist's layout).", new AcceptableValueRange<float>(0f, 3f)));
            PartyFont = cfg.Bind("0 - General", "Party frame font", "Averia Sans Bold",
                new ConfigDescription("Font of the party frames (the same fonts as the nameplates).", new AcceptableValueList<string>(UI.ZallarexFonts.Names)));
            PartyGap = cfg.Bind("0 - General", "Party member spacing", 10f, new ConfigDescription("Space between one party member's frame and the next, in pixels at 1080p.", new AcceptableValueRange<float>(0f, 80f)));
            PartyX = cfg.Bind("0 - General", "Party frames X", 40f, "Where the party frames sit: distance from the left edge of the screen (at 1080p). Drag the first sample in Customize Party Frames to move them.");
            PartyY = cfg.Bind("0 - General", "Party frames Y", 238f, "Where the party frames sit: distance from the top edge of the screen (at 1080p).");
            UiTextScale = cfg.Bind("0 - General", "Einherjar settings size", 1f, new ConfigDescription("Zoom of the Einherjar settings tab: text, checkboxes, buttons and rows (1 = normal).", new AcceptableValueRange<float>(0.6f, 1.6f)));
            ScrollSpeed = cfg.Bind("0 - General", "Scroll speed", 1f, new ConfigDescription("How far one notch of the mouse wheel scrolls the book and Einherjar settings lists (1 = about a quarter of the list box).", new AcceptableValueRange<float>(0.25f, 4f)));
            MapRings = cfg.Bind("0 - General", "Show level rings on map", true,
                "Draw the monster level rings on the minimap and the large map (M), with each ring's level range and a legend on the large map. " +
                "Also switched by \"Show zone levels\" on the large map.");
            BookScale = cfg.Bind("0 - General", "Book size", 0.93f, new ConfigDescription("Size of the book window (K). 1 = full size (860 x 860 at 1080p).", new AcceptableValueRange<float>(0.5f, 1.5f)));

            // Binds the "6 - Monsters" entries first, then hands the same file to Affixes.
            BindMonsters(cfg);
            Affixes.Bind(cfg);
            // Defaults to 60 and accepts 10 to 200.
            MaxLevel = cfg.Bind("1 - EXP and levels", "Max level", 60, new ConfigDescription("Highest class level. Every ability reaches its top rank here.", new AcceptableValueRange<int>(10, 200)));
            XpStart = cfg.Bind("1 - EXP and levels", "EXP for level 2", 20f, "EXP needed to go from level 1 to level 2.");
            XpGrowth = cfg.Bind("1 - EXP and levels", "EXP growth per level", 1.09f, "Each level costs this much more than the one before (1.09 = 9% more), until a level costs \"EXP switch cost\".");
            XpSwitch = cfg.Bind("1 - EXP and levels", "EXP switch cost", 2000f, "Once a single level costs this much, levels stop growing by a percentage...");
            XpIncrease = cfg.Bind("1 - EXP and levels", "EXP increase per level after the switch", 30f, "...and each level costs only this much more than the one before.");
            XpMultiplier = cfg.Bind("1 - EXP and levels", "EXP multiplier", 1f, "Multiplies all class EXP gained (0.5 = half).");
            KillsBase = cfg.Bind("1 - EXP and levels", "Kills per level (base)", 5f,
                "Kills of a monster at your level (with the reference health) for one level: this many...");
            KillsDivisor = cfg.Bind("1 - EXP and levels", "Kills per level (level squared divided by)", 6f,
                "...plus your level x your level divided by this. 5 + level²/6: 5 at level 1, 9 at 5, 22 at 10, 72 at 20, 272 at 40, 605 at 60.");
            // At 80, a monster with 600 base health gives 7.5 times the EXP and one with 40 gives
            // half.
            XpRefHealth = cfg.Bind("1 - EXP and levels", "Reference monster health", 80f,
                "Base health of the monster the kills above are counted for. A monster with twice this health gives twice the EXP (a Troll, 600, gives 7.5x), " +
                "one with half gives half (a Greydwarf, 40). Health from stars doesn't count.");
            BossXpShare = cfg.Bind("1 - EXP and levels", "Boss EXP share", 0.6f, "Bosses give this share of what a monster with the same health and level would.");
            // With the boss share at 0.6, the default 3 gives 1.8 times what a normal monster of
            // the same health and level would give.
            FirstBossKillMultiplier = cfg.Bind("1 - EXP and levels", "First boss kill multiplier", 3f, "The first time each class kills each boss it gets this many times the EXP (3 = 180% of the normal rate). 1 = no bonus.");
            AnimalXp = cfg.Bind("1 - EXP and levels", "EXP per animal", 1, "Flat EXP for killing a small animal (deer, boar, neck, hare, chickens...). 0 = none.");
            AnimalHealthLimit = cfg.Bind("1 - EXP and levels", "Animal health limit", 150f,
                "Animals with more base health than this (lox, moose, seals) are dangerous and give EXP like monsters instead (a lox counts its 1,000 health).");
            ShareRange = cfg.Bind("1 - EXP and levels", "EXP share range (m)", 60f,
                "Players this close to a kill get its EXP too, even if they didn't land the killing blow (turret kills count this way).");
            // Two players at 20% get 100 − 20 = 80% each; the minimum entry below holds larger
            // groups at 50%.
            ShareDropPerPlayer = cfg.Bind("1 - EXP and levels", "Group EXP drop per extra player (percent)", 20f,
                "Each extra player within the share range lowers everyone's EXP from a kill by this much: 1 player 100%, 2 players 80% each, 3 players 60%. Bosses aren't affected.");
            ShareMinimum = cfg.Bind("1 - EXP and levels", "Group EXP minimum (percent)", 50f,
                "Group EXP never drops below this (4 or more players: 50% each).");
            LevelUpMessages = cfg.Bind("1 - EXP and levels", "Level up messages", true, "Show a message on level up and when an ability unlocks.");
            PermanentClass = cfg.Bind("1 - EXP and levels", "Class choice is permanent", true, "Once a character has picked a class it can't change it. With devcommands on, the class menu still lets you switch (for testing).");

            // Accepts 1 to 200 and defaults to 10.
            TalentStartLevel = cfg.Bind("2 - Talents", "First talent point at level", 10, new ConfigDescription("Level that gives your first talent point. Every level after it gives more.", new AcceptableValueRange<int>(1, 200)));
            PointsPerLevel = cfg.Bind("2 - Talents", "Talent points per level", 1, "Talent points gained at the first talent level and each level after it.");
            // With 5, row 2 opens at 5 points spent in the rows above, row 3 at 10 and row 4 at
            // 15; 0 opens every row at once.
            PointsPerTier = cfg.Bind("2 - Talents", "Points per row", 5, new ConfigDescription(
                "Talent rows open by points spent in that tree (the class tree and every spec tree): the first row is always open, and each row after it needs this many more points in the rows above it " +
                "(5: row 2 needs 5, row 3 needs 10, row 4 needs 15...).", new AcceptableValueRange<int>(0, 20)));
            ClassTreePointsPerLevel = cfg.Bind("2 - Talents", "Class tree points per level", 1,
                "Points for the class's own tree (Mage, Paladin, Warrior): this many at level 1 and every level after. Separate from the spec trees' points.");
            ClassTreeRanks = cfg.Bind("2 - Talents", "Class tree ranks per talent", 3,
                new ConfigDescription("Ranks of a class tree passive that the class's tree doesn't place itself (upcoming classes). Their top values stay the same; fewer ranks reach them sooner. Needs a restart.", new AcceptableValueRange<int>(1, 20)));
            FreeRespec = cfg.Bind("2 - Talents", "Allow talent reset", true, "The Reset button in the Talents tab can return your points.");
            FreeRespecLevel = cfg.Bind("2 - Talents", "Free reset up to level", 20, "Resetting talents is free up to this level. Above it, points earned after this level cost coins to reset (points earned up to it stay free), in the spec trees and the class tree.");
            RespecCostPerPoint = cfg.Bind("2 - Talents", "Reset cost per point (coins)", 25, "Coins per spent talent point that isn't free, in the spec trees and the class tree alike. Unspent points never cost anything.");
            // The range keeps SlotCount between 1 and MaxSlots.
            SlotCount = cfg.Bind("3 - Hotbar", "Slots", 10, new ConfigDescription("Ability slots on the hotbar.", new AcceptableValueRange<int>(1, MaxSlots)));
            // Only two bars exist: BarX, BarY and BarScale cover slots 1-10 at index 0 and 11-20
            // at index 1.
            BarX[0] = cfg.Bind("3 - Hotbar position", "Bar 1 X", 0f, "First hotbar (slots 1-10): position from the bottom centre of the screen.");
            BarY[0] = cfg.Bind("3 - Hotbar position", "Bar 1 Y", 12f, "First hotbar: position from the bottom of the screen.");
            BarScale[0] = cfg.Bind("3 - Hotbar position", "Bar 1 scale", 1f, new ConfigDescription("First hotbar size.", new AcceptableValueRange<float>(0.4f, 2.5f)));
            BarX[1] = cfg.Bind("3 - Hotbar position", "Bar 2 X", 0f, "Second hotbar (slots 11-20): position from the bottom centre of the screen.");
            BarY[1] = cfg.Bind("3 - Hotbar position", "Bar 2 Y", 82f, "Second hotbar: position from the bottom of the screen (just above the first).");
            BarScale[1] = cfg.Bind("3 - Hotbar position", "Bar 2 scale", 1f, new ConfigDescription("Second hotbar size.", new AcceptableValueRange<float>(0.4f, 2.5f)));
            ConvictionX = cfg.Bind("3 - Hotbar position", "Conviction bar X", -32f, "The Paladin's Conviction bar: position from the bottom centre of the screen.");
            ConvictionY = cfg.Bind("3 - Hotbar position", "Conviction bar Y", 604f, "The Paladin's Conviction bar: position from the bottom of the screen.");
            ConvictionScale = cfg.Bind("3 - Hotbar position", "Conviction bar scale", 0.7f, new ConfigDescription("The Paladin's Conviction bar size.", new AcceptableValueRange<float>(0.3f, 3f)));

            // Defaults to K.
            BookKey = cfg.Bind("4 - Keybinds", "Open book", KeyCode.K, "Opens the book (Spellbook and Talents).");
            SlotKey = new ConfigEntry<KeyCode>[MaxSlots];
            SlotMod = new ConfigEntry<KeyCode>[MaxSlots];
            SlotUseMod = new ConfigEntry<bool>[MaxSlots];
            // Default keys for the first ten slots, 1 through 9 and then 0.
            KeyCode[] normal = { KeyCode.Alpha1, KeyCode.Alpha2, KeyCode.Alpha3, KeyCode.Alpha4, KeyCode.Alpha5,
                                 KeyCode.Alpha6, KeyCode.Alpha7, KeyCode.Alpha8, KeyCode.Alpha9, KeyCode.Alpha0 };
            // All 20 slots get three entries regardless of SlotCount: slots 1-10 default to keys
            // 1-9 and 0, slots 11-20 to no key, and every slot defaults to needing Left Alt, so
            // slot 1 reads Alt+1 out of the box and slots 11-20 do nothing until a key is set.
            for (int i = 0; i < MaxSlots; i++)
            {
                SlotKey[i] = cfg.Bind("4 - Keybinds", "Slot " + (i + 1) + " key", i < normal.Length ? normal[i] : KeyCode.None, "Key for hotbar slot " + (i + 1) + ".");
                SlotMod[i] = cfg.Bind("4 - Keybinds", "Slot " + (i + 1) + " modifier key", KeyCode.LeftAlt, "Key held together with the slot " + (i + 1) + " key.");
                SlotUseMod[i] = cfg.Bind("4 - Keybinds", "Slot " + (i + 1) + " use modifier", true, "Slot " + (i + 1) + " needs its modifier key held.");
            }
        }

        /// <summary>The "6 - Monsters" settings: what a ring and a biome add to a monster, and how that scales after stars and players.</summary>
        private static void BindMonsters(ConfigFile cfg)
        {
            // Binds the bonus and aggression entries of one biome and stores them under its key; a
            // second call for the same biome replaces the stored references.
            void Biome(Heightmap.Biome g, string name, string bonus, float aggression)
            {
                MonBiomeBonus[g] = cfg.Bind(MonSection, "Biome bonus " + name, bonus, "Extra stars in the " + name + ", on top of the ring: lowest-highest, then the chance of each (percent). 0 = none.");
                MonAggression[g] = cfg.Bind(MonSection, "Aggression " + name, aggression, new ConfigDescription("How aggressive " + name + " monsters are: 0 = like vanilla, 1 = relentless (little circling or backing off, no fleeing, spot you from farther, chase farther).", new AcceptableValueRange<float>(0f, 1f)));
            }
            MonEnabled = cfg.Bind(MonSection, "Enabled", true, "ZallaRex sets monster levels, health, damage, size, loot and aggression.");
            // Monsters past the last ring use its levels, so with 16 rings of 500 m everything
            // from 7500 m out shares ring 16.
            MonRingWidth = cfg.Bind(MonSection, "Ring width (m)", 500f, "Width of each level ring around the world centre. Past the last ring, monsters use the last ring's levels.");
            MonRings = new ConfigEntry<string>[RingCount];
            // Ring 1 defaults to 0-5 stars with six chances; ring i+1 for i ≥ 1 defaults to stars
            // i × 5 + 1 through i × 5 + 5 with five chances, so ring 2 is 6-10 and ring 16 is
            // 76-80.
            for (int i = 0; i < RingCount; i++)
            {
                // The metre ranges in the descriptions use a fixed 500 regardless of MonRingWidth.
                int from = i * 500, to = from + 500;
                string def = i == 0 ? "0-5 | 38,25,15,10,8,4" : (i * 5 + 1) + "-" + (i * 5 + 5) + " | 35,30,20,10,5";
                // Only the last ring's description is open-ended: "7500 m to the edge of the
                // world".
                string within = i == RingCount - 1 ? from + " m to the edge of the world" : from + " to " + to + " m";
                MonRings[i] = cfg.Bind(MonSection, "Ring " + (i + 1) + " levels", def, "Ring " + (i + 1) + " (" + within + " at the default 500 m width): lowest-highest stars, then the chance of each star from lowest to highest (percent).");
            }
            // Meadows and Ocean get no bonus stars; the others reach a top bonus that grows by two
            // per biome, from Black Forest's 3 to Deep North's 15. Aggression is 0 for Meadows,
            // 0.4 for Black Forest and 1 for the rest.
            Biome(Heightmap.Biome.Meadows, "Meadows", "0", 0f);
            Biome(Heightmap.Biome.BlackForest, "Black Forest", "0-3 | 25,25,25,25", 0.4f);
            Biome(Heightmap.Biome.Swamp, "Swamp", "0-5 | 17,17,17,17,16,16", 1f);
            Biome(Heightmap.Biome.Mountain, "Mountains", "0-7 | 13,13,13,13,12,12,12,12", 1f);
            Biome(Heightmap.Biome.Plains, "Plains", "0-9 | 10,10,10,10,10,10,10,10,10,10", 1f);
            Biome(Heightmap.Biome.Mistlands, "Mistlands", "0-11 | 9,9,9,9,8,8,8,8,8,8,8,8", 1f);
            Biome(Heightmap.Biome.AshLands, "Ashlands", "0-13 | 8,8,7,7,7,7,7,7,7,7,7,7,7,7", 1f);
            Biome(Heightmap.Biome.DeepNorth, "Deep North", "0-15 | 7,7,7,7,6,6,6,6,6,6,6,6,6,6,6,6", 1f);
            Biome(Heightmap.Biome.Ocean, "Ocean", "0", 1f);
            MonRaidArea = cfg.Bind(MonSection, "Raid monsters get the area level", true, "Raid monsters (wolves hunting you, Fuling attacks and so on) roll stars for where they spawn like other monsters, on top of the stars their raid gives them. Off = they keep only the raid's own stars.");
            // The default "0-4" range has five chances, one for each of stars 0 to 4.
            MonNight = cfg.Bind(MonSection, "Night bonus", "0-4 | 20,20,20,20,20", "Extra stars for monsters that spawn at night: lowest-highest, then the chance of each (percent).");
            MonBossNight = cfg.Bind(MonSection, "Bosses get the night bonus", false, "Bosses summoned at night get the night bonus too (they always get their ring and biome bonus).");
            // At 15%, 20 stars add 20 × 15% = 300% on top of the base, which is the 4x the
            // description quotes.
            MonHp = cfg.Bind(MonSection, "Health per star (percent)", 15f, "Extra health per star, as a share of the monster's own health (linear: at 15%, 20 stars = 4x its own health). This part keeps big monsters bigger than small ones at every level.");
            MonHpFlatSq = cfg.Bind(MonSection, "Flat health per star squared", 1f, "Extra health that grows with the square of the stars, the same for every monster (not bosses): stars x stars x this. " +
                                                                                   "1 = +9 at 3 stars, +100 at 10, +900 at 30, +3,600 at 60. Small early, it makes level matter more than species later (a 30 star Draugr outlasts a 10 star Troll). 0 = off.");
            MonHpFlat = cfg.Bind(MonSection, "Flat health per star", 0f, "Extra health per star added on top of the rest, the same for every monster (not bosses): at 15 a 5 star monster gets +75. 0 = off (the squared setting above does this job now).");
            MonDmg = cfg.Bind(MonSection, "Damage per star (percent)", 2.5f, "Extra damage per star, as a share of the attack's own damage (linear: 40 stars at 2.5% = double).");
            MonDmgFlatSq = cfg.Bind(MonSection, "Flat damage per star squared", 0f, "Extra damage on every attack that grows with the square of the stars (bosses too): stars x stars x this. " +
                                                                                   "0.02 = +2 at 10 stars, +18 at 30, +72 at 60, +145 at 85. Off by default: it adds the same to weak and strong attacks and outgrows everything past about 60 stars (the damage floor below keeps weak attacks growing instead). 0 = off.");
            MonHpFloor = cfg.Bind(MonSection, "Health floor for stars", 50f, "Stars add health as if the monster had at least this much base health, so small monsters (necks, boars) still get tougher with stars. " +
                                                                             "Monsters with more base health and bosses aren't affected. 0 = off.");
            MonDmgFloor = cfg.Bind(MonSection, "Damage floor for stars", 40f, "Stars add damage as if each attack did at least this much base damage, so weak attacks (a Greydwarf's) grow at a strong monster's pace without catching up to it (bosses' too). Stronger attacks aren't affected. 0 = off.");
            MonHealScale = cfg.Bind(MonSection, "Monster heals and barriers scale with stars", true, "Flat heals and barriers a monster gets (Greydwarf Shaman, Dvergr support mage, Fuling Shaman's barrier...) grow with its stars like health does. Heals that are a share of max health aren't changed.");
            MonHealPer = cfg.Bind(MonSection, "Monster heal per star (percent)", 5f, "Each star adds this share of the heal or barrier's own amount.");
            // At 0.35, 30 stars add 30 × 30 × 0.35 = 315.
            MonHealSq = cfg.Bind(MonSection, "Monster heal per star squared", 0.35f, "Plus stars x stars x this: 0.35 = +35 at 10 stars, +315 at 30, +1,020 at 54.");
            MonSize = cfg.Bind(MonSection, "Size per even star (percent)", 1f, "Monsters grow this much at every even star (2, 4, 6...).");
            MonSizeInDungeons = cfg.Bind(MonSection, "Size increase in dungeons", false, "Monsters in dungeons grow with their stars too (they can get stuck).");
            MonBossHp = cfg.Bind(MonSection, "Boss health per star (percent)", 5f, "Extra boss health per star, as a share of the boss's own health (the straight-line part).");
            // Traced at 90 stars with the defaults: 90 × 5% = 450% linear plus 90 × 90 × 0.25% =
            // 2025% squared gives 1 + 4.5 + 20.25 = 25.75, the "about 26x" of the description.
            MonBossHpSq = cfg.Bind(MonSection, "Boss health per star squared (percent)", 0.25f, "Plus this share of the boss's own health for every star squared: " +
                                                                                               "0.25 = +25% at 10 stars, +225% at 30, +2,025% at 90 (a level 90 boss has about 26x its own health). 0 = off (straight line only).");
            MonBossDmg = cfg.Bind(MonSection, "Boss damage per star (percent)", 4f, "Extra boss damage per star, as a share of the attack's own damage (linear). The flat damage per star squared and the damage floor above count for bosses too.");
            MonBossSize = cfg.Bind(MonSection, "Boss size per even star (percent)", 1f, "Bosses grow this much at every even star.");
            // Percent per extra player, default 40, applied after the star scaling by the
            // description.
            MonMpHp = cfg.Bind(MonSection, "Health per extra player (percent)", 40f, "Each extra player nearby adds this much health (multiplied after stars).");
            MonMpDmg = cfg.Bind(MonSection, "Damage per extra player (percent)", 4f, "Each extra player nearby adds this much damage (multiplied after stars).");
            MonMpRange = cfg.Bind(MonSection, "Player range (m)", 200f, "Players this close to a monster count for multiplayer scaling.");
            MonMpCap = cfg.Bind(MonSection, "Player cap", 10, "Most players counted for multiplayer scaling.");
            // At 5%, 20 stars add 100%, which is the doubling in the description.
            MonLoot = cfg.Bind(MonSection, "Extra loot per star (percent)", 5f, "Each star adds this much to drops that grow with level (linear: 20 stars = double). Replaces Valheim's own (a 2 star monster normally drops 3 times as much).");
        }

        /// <summary>Name colour in the book for a class (config "Class colours", seeded from the class's own colour).</summary>
        internal static Color ClassColor(ZallarexClass c)
        {
            // A null class gets white and binds no entry.
            if (c == null) return Color.white;
            // The first call for a class binds "5 - Class colours" / its Name into Main, seeded
            // with its own colour as "#RRGGBB" with alpha dropped, and caches the entry by Id;
            // later calls reuse the cached entry, so Main has to be set first.
            if (!_classColors.TryGetValue(c.Id, out ConfigEntry<string> entry))
                _classColors[c.Id] = entry = Main.Bind("5 - Class colours", c.Name, "#" + ColorUtility.ToHtmlStringRGB(c.Color), "Colour of the " + c.Name + " name in the book (hex).");
            // A value that does not parse as an HTML colour falls back to the class's built-in
            // colour, not white.
            return ColorUtility.TryParseHtmlString(entry.Value, out Color color) ? color : c.Color;
        }

        /// <summary>The bind key was pressed, with its modifier (if the slot uses one) held.</summary>
        internal static bool SlotDown(int i)
        {
            // An unbound slot (key None) never fires.
            KeyCode key = SlotKey[i].Value;
            // GetKeyDown is true only on the frame the key goes down, so a held key fires once.
            if (key == KeyCode.None || !BepInEx.UnityInput.Current.GetKeyDown(key)) return false;
            // The modifier only has to be held, not pressed this frame, and it is checked only
            // when the slot uses one and has one bound: by default slot 1 fires on the frame 1
            // goes down while Left Alt is held.
            return !SlotUseMod[i].Value || SlotMod[i].Value == KeyCode.None || BepInEx.UnityInput.Current.GetKey(SlotMod[i].Value);
        }

        /// <summary>The bind key is held, with its modifier (if the slot uses one) held too.</summary>
        internal static bool SlotHeld(int i)
        {
            KeyCode key = SlotKey[i].Value;
            // Same rules as SlotDown, but GetKey keeps it true on every frame the key and any
            // needed modifier stay held.
            if (key == KeyCode.None || !BepInEx.UnityInput.Current.GetKey(key)) return false;
            return !SlotUseMod[i].Value || SlotMod[i].Value == KeyCode.None || BepInEx.UnityInput.Current.GetKey(SlotMod[i].Value);
        }

        /// <summary>"Alt+5" style label for a slot.</summary>
        internal static string SlotLabel(int i)
        {
            // A slot that doesn't use its modifier passes None, so the label is the bare key:
            // default slot 1 gives "Alt+1", slot 10 "Alt+0", and slot 11 "" because it has no key.
            return KeyText(SlotKey[i].Value, SlotUseMod[i].Value ? SlotMod[i].Value : KeyCode.None);
        }

        /// <summary>"Alt+5" style label for a key and its modifier ("" when the key is unset).</summary>
        internal static string KeyText(KeyCode key, KeyCode mod = KeyCode.None)
        {
            // An unset key gives "" even when a modifier is passed.
            if (key == KeyCode.None) return "";
            return mod == KeyCode.None ? Short(key) : Short(mod) + "+" + Short(key);
        }

        /// <summary>
        /// Short display text for one key, used for both the key and the modifier in KeyText.
        /// </summary>
        internal static string Short(KeyCode k)
        {
            switch (k)
            {
                case KeyCode.None: return "";
                // Left and right variants collapse to one name.
                case KeyCode.LeftAlt: case KeyCode.RightAlt: return "Alt";
                case KeyCode.LeftShift: case KeyCode.RightShift: return "Shift";
                case KeyCode.LeftControl: case KeyCode.RightControl: return "Ctrl";
                // Mouse2 to Mouse4 are shown one number higher (M3 to M5); Mouse0 and Mouse1 are
                // not listed and fall through to the default branch.
                case KeyCode.Mouse2: return "M3";
                case KeyCode.Mouse3: return "M4";
                case KeyCode.Mouse4: return "M5";
                case KeyCode.Minus: return "-";
                case KeyCode.Equals: return "=";
                default:
                    // Other keys use the enum name: Alpha7 becomes "7", Keypad5 "Num5",
                    // KeypadEnter "NumEnter", while F1 or Mouse0 stay as named.
                    string s = k.ToString();
                    if (s.StartsWith("Alpha")) return s.Substring(5);
                    if (s.StartsWith("Keypad")) return "Num" + s.Substring(6);
                    return s;
            }
        }

        /// <summary>Any slot's modifier key is pressed.</summary>
        internal static bool ModifierHeld()
        {
            // The clamp keeps the loop inside the 20-entry arrays whatever SlotCount holds.
            int count = Mathf.Clamp(SlotCount.Value, 1, MaxSlots);
            // Only slots that need a modifier, have one bound and have their own key bound are
            // checked; the first held modifier returns true.
            for (int i = 0; i < count; i++)
                if (SlotUseMod[i].Value && SlotMod[i].Value != KeyCode.None && SlotKey[i].Value != KeyCode.None
                    && BepInEx.UnityInput.Current.GetKey(SlotMod[i].Value)) return true;
            return false;
        }

        /// <summary>EXP to finish a level: grows by a percentage, then by a fixed amount once a level costs the switch cost.</summary>
        internal static double LevelCost(int level)
        {
            // The three base values are floored at 1, so a zero or negative setting cannot make a
            // level cost less than 1 EXP or make the cost shrink.
            double cost = Mathf.Max(1f, XpStart.Value);
            double growth = Mathf.Max(1f, XpGrowth.Value);
            double switchCost = Mathf.Max(1f, XpSwitch.Value);
            // Level 1 or lower skips the loop and returns XpStart itself (20 by default).
            for (int i = 1; i < level; i++)
            {
                // Traced with the defaults: level 2 costs 20 × 1.09 = 21.8 and level 3 costs
                // 23.762; once growing would pass 2000, say from 1900 (× 1.09 = 2071), the cost
                // becomes max(1900, 2000) + 30 = 2030, then 2060, 2090 and so on.
                cost = cost * growth <= switchCost ? cost * growth : System.Math.Max(cost, switchCost) + Mathf.Max(0f, XpIncrease.Value);
            }
            return cost;
        }
    }
}
