/*
 * Marks some monsters as Elites by storing comma-separated affix and infusion names on their ZDO,
 * then reads those strings back (parsed once per distinct string and cached) to drive every
 * effect. Roll picks affixes and infusions at spawn. Tick runs the owner's recurring effects such
 * as regeneration, auras, summons and heals. OnIncoming and AfterIncoming wrap each hit: the first
 * scales damage, adds infusions and applies debuffs, and the second heals, reflects or triggers
 * Second Wind from the health lost. OnDeath splits copies and drops loot, and several static
 * dictionaries keep per-monster clocks between calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ZallaRex;

/// <summary>
/// Elite monsters: affixes and damage infusions.
///
/// An Elite is a normal monster marked with one or more affix ids (a comma-separated string on its ZDO) plus the
/// damage types it's infused with.
/// </summary>
internal static class Affixes
{
    /// <summary>
    /// ZDO key holding the affix names joined by commas, e.g. "Quick,Thorned". An empty string
    /// means the monster is not an Elite, and Roll treats a non-empty one as already rolled.
    /// </summary>
    internal const string Key = "zallarex_affixes";
    /// <summary>
    /// ZDO key for the infusion names, in the same comma-joined format as the affix key.
    /// </summary>
    internal const string InfKey = "zallarex_infusions";
    /// <summary>
    /// Set to true on every monster made by SpawnCopy (Splitting bursts and Summoner allies). Roll
    /// returns early for it, and OnDeath neither splits it nor drops Elite loot for it.
    /// </summary>
    internal const string ChildKey = "zallarex_split_child"; // children of splitting: no rolls, no bursting
    internal const string Section = "7 - Elites";

    internal static ConfigEntry<bool> Enabled, OnBosses, GuaranteedLoot;
    /// <summary>
    /// Filled by Bind. Active, HealthFactor, SizeFactor, GlossaryText and ThornLimit check for
    /// unbound entries; the other readers assume Bind has already run.
    /// </summary>
    internal static ConfigEntry<float> Chance, RareChance, ExtraChance, XpBonus, EliteHealth, EliteSize, InfChance, InfShare, ChaosMin, ChaosMax;
    internal static ConfigEntry<int> MaxAffixes;
    internal static ConfigEntry<float> QuickMove, QuickAttack, RegenPct, RegenLowAt, RegenLowPct, ArmoredReduction, ShieldedReduction,
        BerserkMax, BerserkAt, VampiricPct, IgniteFlat, IgnitePct, IgniteTime, CursedHeal, CursedTime, FortifiedCap,
        LeechPct, LeechRange, LeechAllyAt, LeechAllyPct, LeechAllyRange, ResilientPct, ThornedPct, ThornedCap, SummonEvery, CommanderRange,
        CommanderTaken, CommanderDealt, CrippleSlow, CrippleMax, CrippleTime, SunderPct, SunderMax, SunderTime, SpellbreakerPct,
        SecondWindAt, SecondWindHeal, SecondWindHot, SecondWindHotTime, SecondWindLock, HunterSpeed, HunterTime, HunterRange, DotTime, BleedTime,
        HealerPct, HealerEvery, HealerRange, RejuvPct, RejuvTime, RejuvEvery, RejuvRange;
    internal static ConfigEntry<int> SplitCount, SplitStarDrop, SummonCount, SummonMax, SummonStarDrop, HunterMaxStacks, RejuvTargets;

    /// <summary>
    /// One on/off entry per affix, filled for every AffixId in Bind, so Roll can index it directly.
    /// </summary>
    internal static readonly Dictionary<AffixId, ConfigEntry<bool>> Allowed = new Dictionary<AffixId, ConfigEntry<bool>>();
    /// <summary>
    /// Only infusable types get an entry, so every lookup goes through TryGetValue.
    /// </summary>
    internal static readonly Dictionary<DmgType, ConfigEntry<bool>> InfAllowed = new Dictionary<DmgType, ConfigEntry<bool>>();
    /// <summary>
    /// All enum values in declaration order; Bind, Roll, the glossary and the console list iterate
    /// these.
    /// </summary>
    internal static readonly AffixId[] All = (AffixId[])Enum.GetValues(typeof(AffixId));
    internal static readonly DmgType[] AllTypes = (DmgType[])Enum.GetValues(typeof(DmgType));

    /// <summary>
    /// Caches from a raw ZDO string to its parsed array, shared by every monster that carries the
    /// same string. Entries are never removed, so the caches grow with the number of distinct
    /// combinations seen, and callers must not modify the shared arrays they get back.
    /// </summary>
    private static readonly Dictionary<string, AffixId[]> _parsed = new Dictionary<string, AffixId[]>();
    private static readonly Dictionary<string, DmgType[]> _parsedInf = new Dictionary<string, DmgType[]>();
    /// <summary>
    /// Shared empty results returned for monsters with no affixes or infusions.
    /// </summary>
    private static readonly AffixId[] None = new AffixId[0];
    private static readonly DmgType[] NoInf = new DmgType[0];

    /// <summary>
    /// Creates every config entry of the Elites section and registers the status effects the
    /// affixes apply. It must run before Roll, Tick or the hit hooks read any entry. Percent
    /// entries made through F carry no range limit, unlike those given an AcceptableValueRange.
    /// </summary>
    internal static void Bind(ConfigFile cfg)
    {
        // Shorthand for a float entry in this section with a plain description and no allowed
        // range.
        ConfigEntry<float> F(string key, float def, string desc) => cfg.Bind(Section, key, def, desc);
        Enabled = cfg.Bind(Section, "Enabled", true,
            "Some monsters spawn as Elites with affixes and infusions (needs ZallaRex's monster controller on).");
        Chance = cfg.Bind(Section, "Elite chance (percent)", 10f,
            new ConfigDescription("Chance for a monster to spawn as an Elite with an affix.", new AcceptableValueRange<float>(0f, 100f)));
        RareChance = cfg.Bind(Section, "Rare Elite chance (percent)", 10f,
            new ConfigDescription("Chance for an Elite to be rare: it starts with 2 affixes and can get more (see Extra affix chance).", new AcceptableValueRange<float>(0f, 100f)));
        ExtraChance = cfg.Bind(Section, "Extra affix chance (percent)", 25f,
            new ConfigDescription("Rare Elites and raid monsters: after their first 2 affixes, the chance of each more one, up to Most affixes.", new AcceptableValueRange<float>(0f, 100f)));
        MaxAffixes = cfg.Bind(Section, "Most affixes", 3,
            new ConfigDescription("Most affixes one monster can have.", new AcceptableValueRange<int>(1, 10)));
        OnBosses = cfg.Bind(Section, "Boss affixes", true,
            "Bosses can be Elites too, with the same chances as other monsters and any affix (except Splitting and Summoner, which would copy the boss).");
        XpBonus = F("Elite EXP bonus (percent)", 25f,
            "Extra class EXP for killing an Elite (rounded up).");
        EliteHealth = F("Elite health bonus (percent)", 25f,
            "Elites have this much more max health, on top of what their stars and the players nearby give (25 = x1.25). 0 = none.");
        EliteSize = F("Elite size bonus (percent)", 25f,
            "Elites are this much bigger on top of their stars' size (25 = x1.25), so they stand out. Not in dungeons, like stars' size, unless \"Size increase in dungeons\" (6 - Monsters) is on. 0 = none.");
        GuaranteedLoot = cfg.Bind(Section, "Guaranteed Epic Loot drop", true,
            "Only with Epic Loot installed: Elites always drop at least one Epic Loot magic item from their own loot table (any rarity), on top of Epic Loot's usual drop chance. Copies from Splitting don't. (Without Epic Loot, Elites always drop ZallaRex gear instead: 20 - Loot.)");
        // One toggle per affix. The key uses the enum name, e.g. "Affix SplitFocus", while the
        // description uses Label's spaced name.
        foreach (AffixId a in All)
            Allowed[a] = cfg.Bind(Section, $"Affix {a}", true, $"Monsters can roll the {Label(a)} affix.");

        InfChance = cfg.Bind(Section, "Infusion chance (percent)", 100f,
            new ConfigDescription("Chance for an Elite to be infused with a damage type (Split Focus Elites get two). Only Elites are infused.",
                new AcceptableValueRange<float>(0f, 100f)));
        InfShare = F("Infusion damage (percent of the hit)", 20f,
            "An infusion adds this share of each hit as its damage type. Fire burns, Poison poisons, Shadow withers and Blood bleeds over a few seconds; the rest hit at once. Chaos works differently (see below).");
        ChaosMin = F("Chaos infusion: lowest hit (percent)", 80f,
            "Chaos-infused hits don't add damage: each hit deals a random share of its damage between the lowest and highest.");
        ChaosMax = F("Chaos infusion: highest hit (percent)", 140f,
            "The top of the Chaos range (80 to 140 averages about 10% more, with big swings).");
        // Only infusable types get a toggle; physical, True and retired types are skipped.
        foreach (DmgType d in AllTypes)
            if (!NotInfusable(d))
                InfAllowed[d] = cfg.Bind(Section, $"Infusion {d}", true, $"Elites can be {d}-infused (never Holy for Undead or Frost for Surtlings).");
        DotTime = F("Shadow infusion: seconds", 5f,
            "Shadow-infused hits deal their extra damage over this many seconds.");
        BleedTime = F("Blood infusion: seconds", 5f,
            "Blood-infused hits make you bleed: their extra damage over this many seconds.");

        QuickMove = F("Quick: move speed (percent)", 50f,
            "Quick monsters move this much faster.");
        QuickAttack = F("Quick: attack speed (percent)", 25f,
            "Quick monsters attack this much faster.");
        RegenPct = F("Regenerating: health per second (percent)", 2f,
            "Regenerating monsters heal this share of their max health every second.");
        RegenLowAt = F("Regenerating: low health (percent)", 30f,
            "Below this much health they heal faster...");
        RegenLowPct = F("Regenerating: low health per second (percent)", 4f,
            "...this share of their max health every second.");
        SplitCount = cfg.Bind(Section, "Splitting: monsters", 5,
            new ConfigDescription("Splitting monsters burst into this many copies of themselves when they die (the copies don't split again).",
                new AcceptableValueRange<int>(1, 10)));
        SplitStarDrop = cfg.Bind(Section, "Splitting: stars lower", 1,
            new ConfigDescription("The copies have this many fewer stars.", new AcceptableValueRange<int>(0, 10)));
        ArmoredReduction = cfg.Bind(Section, "Armored: damage reduction (percent)", 33f,
            new ConfigDescription("Armored monsters take this much less damage.", new AcceptableValueRange<float>(0f, 95f)));
        ShieldedReduction = F("Shielded: arrow damage reduction (percent)", 50f,
            "Shielded monsters take this much less damage from arrows, bolts and thrown weapons.");
        BerserkMax = F("Berserking: most extra damage (percent)", 40f,
            "Berserking monsters deal more damage the more hurt they are: none at full health, this much at the low health below.");
        BerserkAt = F("Berserking: full bonus at health (percent)", 10f,
            "...reached at this much health.");
        VampiricPct = F("Vampiric: healing (percent of damage dealt)", 20f,
            "Vampiric monsters heal for this share of the damage they deal.");
        IgniteFlat = F("Eitr Ignition: Eitr per second", 5f,
            "Hits from Eitr Ignition monsters burn this much of your Eitr every second...");
        IgnitePct = F("Eitr Ignition: max Eitr per second (percent)", 2f,
            "...plus this share of your max Eitr every second...");
        IgniteTime = F("Eitr Ignition: seconds", 10f,
            "...for this long (each hit starts it over).");
        CursedHeal = F("Cursed: less healing (percent)", 50f,
            "Hits from Cursed monsters cut the healing you receive by this much...");
        CursedTime = F("Cursed: seconds", 8f,
            "...for this long.");
        FortifiedCap = F("Fortified: most damage per hit (percent of max health)", 15f,
            "No single hit takes more than this share of a Fortified monster's max health (before its armor and resistances).");
        LeechPct = F("Leeching Aura: drain per second (percent of player max health)", 1f,
            "Leeching Aura monsters drain this share of each nearby player's own max health every second, and heal for what they take.");
        LeechRange = F("Leeching Aura: range (m)", 15f,
            "How close players must be to be drained.");
        LeechAllyAt = F("Leeching Aura: drains allies below health (percent)", 50f,
            "Below this much health it also drains its own allies...");
        LeechAllyPct = F("Leeching Aura: ally drain per second (percent of ally max health)", 2f,
            "...this share of each ally's max health every second...");
        LeechAllyRange = F("Leeching Aura: ally range (m)", 25f,
            "...within this range, and heals for it.");
        ResilientPct = F("Resilient: shorter debuffs (percent)", 50f,
            "Debuffs on Resilient monsters last this much shorter.");
        ThornedPct = F("Thorned: damage reflected (percent)", 15f,
            "Thorned monsters reflect this share of the damage they take back at the attacker.");
        ThornedCap = F("Thorned: most reflected per second (percent of max health)", 20f,
            "However hard you hit a Thorned monster, it reflects at most this share of your own max health back at you per second, so bouncing or rapid spells can't kill you in one go. 0 = no limit.");
        SummonEvery = F("Summoner: seconds between summons", 30f,
            "While fighting, Summoners call in allies this often...");
        SummonCount = cfg.Bind(Section, "Summoner: allies per summon", 2,
            new ConfigDescription("...this many at a time...", new AcceptableValueRange<int>(1, 10)));
        SummonMax = cfg.Bind(Section, "Summoner: most allies", 4,
            new ConfigDescription("...with at most this many alive at once...", new AcceptableValueRange<int>(1, 20)));
        SummonStarDrop = cfg.Bind(Section, "Summoner: stars lower", 2,
            new ConfigDescription("...each with this many fewer stars than the Summoner.", new AcceptableValueRange<int>(0, 20)));
        CommanderRange = F("Commander: aura range (m)", 20f,
            "Monsters within this range of a Commander (not the Commander itself)...");
        CommanderTaken = F("Commander: allies take less damage (percent)", 20f,
            "...take this much less damage...");
        CommanderDealt = F("Commander: allies deal more damage (percent)", 20f,
            "...and deal this much more.");
        CrippleSlow = F("Crippling: slow per hit (percent)", 25f,
            "Hits from Crippling monsters slow you by this much...");
        CrippleMax = F("Crippling: most slow (percent)", 50f,
            "...stacking up to this much...");
        CrippleTime = F("Crippling: seconds", 5f,
            "...for this long after the last hit.");
        SunderPct = F("Sundering: armor lost per hit (percent)", 10f,
            "Hits from Sundering monsters lower your armor by this much...");
        SunderMax = F("Sundering: most armor lost (percent)", 100f,
            "...stacking up to this much...");
        SunderTime = F("Sundering: seconds", 20f,
            "...for this long after the last hit.");
        SpellbreakerPct = F("Spellbreaker: magic damage reduction (percent)", 50f,
            "Spellbreakers take this much less damage from spells and staffs.");
        SecondWindAt = F("Second Wind: at health (percent)", 25f,
            "The first time a Second Wind monster drops to this much health...");
        SecondWindHeal = F("Second Wind: instant heal (percent)", 30f,
            "...it heals this share of its max health at once...");
        SecondWindHot = F("Second Wind: heal over time (percent)", 20f,
            "...and this share more over a few seconds...");
        SecondWindHotTime = F("Second Wind: heal over time seconds", 5f,
            "...this many seconds...");
        SecondWindLock = F("Second Wind: lockout (seconds)", 180f,
            "...and can't do it again for this long.");
        HunterSpeed = F("Mage Hunter: speed per spell (percent)", 10f,
            "Every spell cast within range of a Mage Hunter makes it this much faster...");
        HunterTime = F("Mage Hunter: seconds", 10f,
            "...for this long (each spell starts it over)...");
        HunterMaxStacks = cfg.Bind(Section, "Mage Hunter: most stacks", 10,
            new ConfigDescription("...stacking up to this many times.", new AcceptableValueRange<int>(1, 50)));
        HunterRange = F("Mage Hunter: range (m)", 50f,
            "How close a spell has to be cast for a Mage Hunter to notice.");
        HealerPct = F("Healer: heal (percent of ally max health)", 40f,
            "Healers heal the most hurt ally nearby for this share of its max health (never themselves)...");
        HealerEvery = F("Healer: seconds between heals", 8f,
            "...this often...");
        HealerRange = F("Healer: range (m)", 30f,
            "...within this range.");
        RejuvPct = F("Rejuvenator: heal over time (percent of max health)", 20f,
            "Rejuvenators give allies a heal over time of this share of their max health...");
        RejuvTime = F("Rejuvenator: heal over time seconds", 10f,
            "...over this many seconds...");
        RejuvEvery = F("Rejuvenator: seconds between casts", 8f,
            "...casting it this often...");
        RejuvTargets = cfg.Bind(Section, "Rejuvenator: allies per cast", 3,
            new ConfigDescription("...on this many allies at a time (allies without it first, then refreshing it on others; never themselves)...",
                new AcceptableValueRange<int>(1, 10)));
        RejuvRange = F("Rejuvenator: range (m)", 30f,
            "...within this range.");

        // Registers the status effects added below by hash, each with a display name and an icon
        // from the UI skin.
        GameData.AddStatusEffect<SE_ZallaRex_Crippled>("ZallaRex_Crippled", "Crippled", () => ZallaRex.UI.Skin.Np("dmg_earth"));
        GameData.AddStatusEffect<SE_ZallaRex_Sundered>("ZallaRex_Sundered", "Sundered", () => ZallaRex.UI.Skin.Np("dmg_pierce"));
        GameData.AddStatusEffect<SE_ZallaRex_Cursed>("ZallaRex_Cursed", "Cursed", () => ZallaRex.UI.Skin.Np("dmg_necrotic"));
        GameData.AddStatusEffect<SE_ZallaRex_EitrBurn>("ZallaRex_EitrBurn", "Eitr Ignition", () => ZallaRex.UI.Skin.Np("dmg_arcane"));
        GameData.AddStatusEffect<SE_ZallaRex_Wither>("ZallaRex_Wither", "Withering", () => ZallaRex.UI.Skin.Np("dmg_shadow"));
        GameData.AddStatusEffect<SE_ZallaRex_Bleeding>("ZallaRex_Bleeding", "Bleeding", () => ZallaRex.UI.Skin.Np("dmg_blood"));
        GameData.AddStatusEffect<SE_ZallaRex_SecondWind>(SE_ZallaRex_SecondWind.SEName, "Second Wind", () => ZallaRex.UI.Skin.Np("dmg_nature"));
        GameData.AddStatusEffect<SE_ZallaRex_Winded>("ZallaRex_Winded", "Second Wind spent", () => ZallaRex.UI.Skin.Np("dmg_wind"));
        GameData.AddStatusEffect<SE_ZallaRex_Hunting>("ZallaRex_Hunting", "Hunting Mages", () => ZallaRex.UI.Skin.Np("dmg_psychic"));
        GameData.AddStatusEffect<SE_ZallaRex_Commanded>("ZallaRex_Commanded", "Commanded", () => ZallaRex.UI.Skin.Np("dmg_sonic"));
        GameData.AddStatusEffect<SE_ZallaRex_Leeched>("ZallaRex_Leeched", "Leeching Aura", () => ZallaRex.UI.Skin.Np("dmg_necrotic"));
        GameData.AddStatusEffect<SE_ZallaRex_Quick>("ZallaRex_Quick", "Quick", () => ZallaRex.UI.Skin.Np("dmg_wind"));
        GameData.AddStatusEffect<SE_ZallaRex_Berserk>(SE_ZallaRex_Berserk.SEName, "Berserk", () => ZallaRex.UI.Skin.Np("dmg_chaos"));
        GameData.AddStatusEffect<SE_ZallaRex_Rejuvenation>("ZallaRex_Rejuvenation", "Rejuvenation", () => ZallaRex.UI.Skin.Np("dmg_nature"));
    }

    /// <summary>
    /// Elites work only when this section is enabled and the monster controller is on. It is false
    /// before Bind, while Enabled is still null.
    /// </summary>
    internal static bool Active => Enabled != null && Enabled.Value && MonsterControl.Enabled;

    /// <summary>
    /// Returns null for players and for missing or invalid net views, so Of and InfusionsOf treat
    /// players and unsynced objects as having nothing.
    /// </summary>
    private static ZDO Zdo(Character c)
    {
        if (c == null || c.IsPlayer()) return null;
        ZNetView v = c.GetComponent<ZNetView>();
        return v != null && v.IsValid() ? v.GetZDO() : null;
    }

    /// <summary>
    /// Trims each name and skips unknown names and duplicates, e.g. "Quick, Bogus,Quick" gives
    /// [Quick]. The result is cached under the raw string, so repeat calls cost one dictionary
    /// lookup.
    /// </summary>
    internal static AffixId[] Of(Character c)
    {
        ZDO zdo = Zdo(c);
        string s = zdo != null ? zdo.GetString(Key) : "";
        if (s.Length == 0) return None;
        if (_parsed.TryGetValue(s, out AffixId[] cached)) return cached;
        List<AffixId> list = new List<AffixId>();
        foreach (string part in s.Split(','))
            if (Enum.TryParse(part.Trim(), out AffixId a) && !list.Contains(a)) list.Add(a);
        return _parsed[s] = list.ToArray();
    }

    /// <summary>
    /// Parses the same way as Of, with two extra rules. A stored "Bleed" is read as Blood, and
    /// types NotInfusable rejects are dropped. A stored retired type such as Wind therefore
    /// vanishes from the result while staying in the ZDO string.
    /// </summary>
    internal static DmgType[] InfusionsOf(Character c)
    {
        ZDO zdo = Zdo(c);
        string s = zdo != null ? zdo.GetString(InfKey) : "";
        if (s.Length == 0) return NoInf;
        if (_parsedInf.TryGetValue(s, out DmgType[] cached)) return cached;
        List<DmgType> list = new List<DmgType>();
        foreach (string part in s.Split(','))
        {
            string t = part.Trim() == "Bleed" ? "Blood" : part.Trim(); // old ZDOs used Bleed
            if (Enum.TryParse(t, out DmgType d) && !NotInfusable(d) && !list.Contains(d)) list.Add(d);
        }
        return _parsedInf[s] = list.ToArray();
    }

    internal static bool Has(Character c, AffixId a) => Array.IndexOf(Of(c), a) >= 0;

    /// <summary>
    /// Any parsed affix makes a monster an Elite. Infusions alone don't, since only Of is checked.
    /// </summary>
    internal static bool IsElite(Character c) => Of(c).Length > 0;

    /// <summary>
    /// Spaced names for multi-word affixes; every other affix shows its enum name.
    /// </summary>
    internal static string Label(AffixId a) => a switch
    {
        AffixId.SplitFocus => "Split Focus",
        AffixId.EitrIgnition => "Eitr Ignition",
        AffixId.LeechingAura => "Leeching Aura",
        AffixId.SecondWind => "Second Wind",
        AffixId.MageHunter => "Mage Hunter",
        _ => a.ToString()
    };

    /// <summary>
    /// Per-affix text colors; GlossaryText turns them into hex for rich-text color tags.
    /// </summary>
    internal static Color ColorOf(AffixId a) => a switch
    {
        AffixId.Quick => new Color(1f, 0.45f, 1f),
        AffixId.Regenerating => new Color(0.45f, 1f, 0.45f),
        AffixId.Splitting => new Color(0.92f, 0.92f, 0.92f),
        AffixId.Armored => new Color(0.5f, 0.7f, 1f),
        AffixId.SplitFocus => new Color(1f, 0.85f, 0.4f),
        AffixId.Shielded => new Color(0.7f, 0.8f, 0.9f),
        AffixId.Berserking => new Color(1f, 0.3f, 0.2f),
        AffixId.Vampiric => new Color(0.85f, 0.1f, 0.25f),
        AffixId.EitrIgnition => new Color(0.3f, 0.75f, 1f),
        AffixId.Cursed => new Color(0.6f, 0.4f, 0.75f),
        AffixId.Fortified => new Color(0.75f, 0.65f, 0.5f),
        AffixId.LeechingAura => new Color(0.55f, 0.25f, 0.65f),
        AffixId.Resilient => new Color(0.9f, 0.75f, 0.5f),
        AffixId.Thorned => new Color(0.55f, 0.75f, 0.3f),
        AffixId.Summoner => new Color(0.75f, 0.55f, 1f),
        AffixId.Commander => new Color(1f, 0.65f, 0.2f),
        AffixId.Crippling => new Color(0.65f, 0.5f, 0.35f),
        AffixId.Sundering => new Color(0.85f, 0.55f, 0.45f),
        AffixId.Spellbreaker => new Color(0.5f, 0.9f, 0.95f),
        AffixId.SecondWind => new Color(0.6f, 1f, 0.8f),
        AffixId.MageHunter => new Color(0.95f, 0.45f, 0.55f),
        AffixId.Healer => new Color(0.4f, 1f, 0.55f),
        AffixId.Rejuvenator => new Color(0.6f, 0.95f, 0.35f),
        _ => Color.white
    };

    /// <summary>
    /// Colors per damage type. Anything not listed, such as the physical types or True, falls back
    /// to light grey.
    /// </summary>
    internal static Color ColorOf(DmgType t) => t switch
    {
        DmgType.Fire => new Color(1f, 0.5f, 0.15f),
        DmgType.Frost => new Color(0.55f, 0.9f, 1f),
        DmgType.Lightning => new Color(0.75f, 0.7f, 1f),
        DmgType.Poison => new Color(0.55f, 0.85f, 0.25f),
        DmgType.Spirit => new Color(0.85f, 0.95f, 1f),
        DmgType.Holy => new Color(1f, 0.92f, 0.55f),
        DmgType.Shadow => new Color(0.6f, 0.45f, 0.8f),
        DmgType.Arcane => new Color(0.45f, 0.65f, 1f),
        DmgType.Nature => new Color(0.45f, 0.85f, 0.4f),
        DmgType.Chaos => new Color(0.95f, 0.3f, 0.6f),
        DmgType.Blood => new Color(0.9f, 0.15f, 0.15f),
        DmgType.Necrotic => new Color(0.55f, 0.7f, 0.5f),
        DmgType.Water => new Color(0.35f, 0.6f, 0.95f),
        DmgType.Wind => new Color(0.8f, 0.95f, 0.9f),
        DmgType.Earth => new Color(0.7f, 0.55f, 0.35f),
        DmgType.Sonic => new Color(0.95f, 0.85f, 0.95f),
        DmgType.Psychic => new Color(0.9f, 0.5f, 0.95f),
        _ => new Color(0.85f, 0.85f, 0.85f)
    };

    // ------------------------------------------------------------------ rolling

    internal static void Roll(Character c, ZDO zdo, bool raid)
    {
        // A chain of early exits, checked in this order: section off, split copies, tamed or
        // passive monsters, monsters already carrying affixes, bosses when boss affixes are off,
        // then the Elite chance itself. With Chance 10, a Random.value of 0.12 gives 12 >= 10, so
        // the monster stays normal.
        if (!Active) return;
        if (zdo.GetBool(ChildKey)) return;                 // split copies get no rolls of their own
        if (c.IsTamed() || IsPassive(c)) return;
        if (zdo.GetString(Key).Length > 0) return;         // already rolled (or loaded with traits)
        if (c.IsBoss() && !OnBosses.Value) return;
        if (UnityEngine.Random.value * 100f >= Chance.Value) return;

        // A normal Elite gets one affix. Raid monsters and rare Elites start at 2 and add one more
        // each time an ExtraChance roll passes, stopping at MaxAffixes. With MaxAffixes 3 and
        // ExtraChance 25, a rare Elite has a 25% chance of a third affix.
        int count = 1;
        if (raid || UnityEngine.Random.value * 100f < RareChance.Value)
        {
            count = 2;
            while (count < MaxAffixes.Value && UnityEngine.Random.value * 100f < ExtraChance.Value) count++;
        }
        // The pool holds affixes turned on in config that this monster may carry, so bosses never
        // draw Splitting or Summoner.
        List<AffixId> pool = new List<AffixId>();
        foreach (AffixId a in All)
            if (Allowed[a].Value && CanHave(c, a)) pool.Add(a);
        List<AffixId> chosen = new List<AffixId>();
        // Draws without replacement, so affixes never repeat. The Min keeps a rare count of 2 down
        // to 1 when MaxAffixes is 1. The loop stops early if the pool runs out, so with only one
        // affix allowed even a rare Elite gets just one.
        for (int i = 0; i < Mathf.Min(count, MaxAffixes.Value) && pool.Count > 0; i++)
        {
            int j = UnityEngine.Random.Range(0, pool.Count);
            chosen.Add(pool[j]);
            pool.RemoveAt(j);
        }
        // If every affix is turned off, the monster stays normal and gets no infusion either.
        if (chosen.Count == 0) return;

        // Affixes are written before infusions. Infusions are rolled only if none are stored yet,
        // and Split Focus asks for two.
        zdo.Set(Key, Join(chosen));
        if (zdo.GetString(InfKey).Length == 0 && UnityEngine.Random.value * 100f < InfChance.Value)
            RollInfusions(c, zdo, chosen.Contains(AffixId.SplitFocus) ? 2 : 1);
    }

    // Passive spawns (animals with an AnimalAI): no affixes, no infusions.
    internal static bool IsPassive(Character c) => c != null && c.GetComponent<AnimalAI>() != null;

    /// <summary>
    /// Keeps any stored infusions and adds up to count new ones, drawn without replacement from the
    /// allowed types minus those already stored. Example: stored Fire with count 1 gives Fire plus
    /// one other allowed type. With an empty pool and nothing stored, the ZDO is left untouched.
    /// </summary>
    internal static void RollInfusions(Character c, ZDO zdo, int count)
    {
        List<DmgType> pool = new List<DmgType>(InfusionsAllowed(c));
        foreach (DmgType d in InfusionsOf(c)) pool.Remove(d);
        List<DmgType> chosen = new List<DmgType>(InfusionsOf(c));
        for (int i = 0; i < count && pool.Count > 0; i++)
        {
            int j = UnityEngine.Random.Range(0, pool.Count);
            chosen.Add(pool[j]);
            pool.RemoveAt(j);
        }
        if (chosen.Count > 0) zdo.Set(InfKey, Join(chosen));
    }

    // Damage types that can't be infused: the physical ones and True.
    // Wind/Water/Sonic/Psychic are retired.
    internal static bool IsPhysical(DmgType t) => t == DmgType.Slash || t == DmgType.Pierce || t == DmgType.Blunt;
    /// <summary>
    /// This is the filter parsing, config binding, rolling, the console command and AddInfusions
    /// all share.
    /// </summary>
    internal static bool NotInfusable(DmgType t) => IsPhysical(t) || t == DmgType.True || Retired(t);
    internal static bool Retired(DmgType t) => t == DmgType.Wind || t == DmgType.Water || t == DmgType.Sonic || t == DmgType.Psychic;

    /// <summary>
    /// Lists infusable types whose toggle is on. It then drops Holy for monsters whose family is
    /// Undead, and Frost for prefabs whose name starts with "Surtling", ignoring case. A null
    /// character gets an empty prefab name, so the Surtling check can't match it.
    /// </summary>
    internal static List<DmgType> InfusionsAllowed(Character c)
    {
        List<DmgType> list = new List<DmgType>();
        string family = MonsterInfo.FamilyOf(c);
        string prefab = c != null ? Utils.GetPrefabName(c.gameObject) : "";
        foreach (DmgType d in AllTypes)
        {
            if (NotInfusable(d)) continue;
            if (!InfAllowed.TryGetValue(d, out ConfigEntry<bool> e) || !e.Value) continue;
            if (d == DmgType.Holy && family == "Undead") continue;
            if (d == DmgType.Frost && prefab.StartsWith("Surtling", StringComparison.OrdinalIgnoreCase)) continue;
            list.Add(d);
        }
        return list;
    }

    /// <summary>
    /// Joins with bare commas and no spaces, the format Of and InfusionsOf split and trim.
    /// </summary>
    private static string Join<T>(IEnumerable<T> list)
    {
        List<string> parts = new List<string>();
        foreach (T t in list) parts.Add(t.ToString());
        return string.Join(",", parts);
    }

    // Splitting and Summoner would copy a boss.
    private static bool CanHave(Character c, AffixId a) => (a != AffixId.Splitting && a != AffixId.Summoner) || !c.IsBoss();

    // ------------------------------------------------------------------ glossary

    /// <summary>Text for the glossary dialog, with the current config values.</summary>
    internal static string GlossaryText()
    {
        // Floats print with at most one decimal in the invariant culture, e.g. 33.333 as "33.3"
        // and 25 as "25". Entries not yet bound print "?".
        string N(ConfigEntry<float> e) => e == null ? "?" : e.Value.ToString("0.#", CultureInfo.InvariantCulture);
        string I(ConfigEntry<int> e) => e == null ? "?" : e.Value.ToString();
        StringBuilder t = new StringBuilder();
        t.Append("<size=115%><color=#e8c870><b>Elites</b></color></size>\n");
        t.Append(N(Chance) + "% of monsters spawn as Elites with an affix. " + N(RareChance) + "% of Elites are rare and start with 2 affixes, sometimes more (up to " + I(MaxAffixes) + "). ");
        t.Append("Elites are " + N(EliteSize) + "% bigger, have " + N(EliteHealth) + "% more health, give " + N(XpBonus) + "% more class EXP and drop better loot. Their nameplate shows their affixes.");
        // The text is still built when Elites are off, with a note appended, so the glossary
        // always shows the configured values.
        if (!Active) t.Append(" <color=#d07060>Elites are turned off on this server.</color>");
        t.Append("\n\n<size=115%><color=#e8c870><b>Affixes</b></color></size>\n");
        foreach (AffixId a in All)
        {
            string hex = ColorUtility.ToHtmlStringRGB(ColorOf(a));
            t.Append("<color=#" + hex + "><b>" + Label(a) + "</b></color>");
            // Affixes turned off are still listed, marked as such, so players can read what they
            // would do.
            if (Allowed.TryGetValue(a, out ConfigEntry<bool> on) && !on.Value) t.Append(" <color=#a09080>(turned off)</color>");
            t.Append(": ").Append(Describe(a, N, I)).Append("\n\n");
        }
        t.Append("<size=115%><color=#e8c870><b>Infusions</b></color></size>\n");
        t.Append(N(InfChance) + "% of Elites are infused with a damage type (Split Focus Elites with two), shown on their nameplate. Each of their hits adds " + N(InfShare) + "% of its damage as that type:\n");
        // Every infusable type except the five with their own lines goes into the "hit at once"
        // line. This list ignores the per-type infusion toggles.
        List<string> simple = new List<string>(); // Fire/Poison/Shadow/Blood/Chaos are described on their own lines below
        foreach (DmgType d in AllTypes)
            if (!NotInfusable(d) && d != DmgType.Fire && d != DmgType.Poison && d != DmgType.Shadow && d != DmgType.Blood && d != DmgType.Chaos) simple.Add(d.ToString());
        t.Append("- <b>Fire</b> burns and <b>Poison</b> poisons you over a few seconds.\n");
        t.Append("- <b>Shadow</b> withers you over " + N(DotTime) + " s and <b>Blood</b> makes you bleed over " + N(BleedTime) + " s.\n");
        t.Append("- " + string.Join(", ", simple) + " hit at once.\n");
        t.Append("- <b>Chaos</b> adds nothing: instead each hit deals a random " + N(ChaosMin) + "% to " + N(ChaosMax) + "% of its damage.\n");
        t.Append("Undead are never Holy-infused and Surtlings never Frost-infused.");
        return t.ToString();
    }

    /// <summary>
    /// Builds one affix's sentence with the glossary's formatters. The Thorned text mentions the
    /// per-second cap only when the cap is above zero, matching ThornLimit, which applies no cap at
    /// zero or below.
    /// </summary>
    private static string Describe(AffixId a, Func<ConfigEntry<float>, string> N, Func<ConfigEntry<int>, string> I)
    {
        return a switch
        {
            AffixId.Quick => "moves " + N(QuickMove) + "% faster and attacks " + N(QuickAttack) + "% faster.",
            AffixId.Regenerating => "heals " + N(RegenPct) + "% of its max health every second, " + N(RegenLowPct) + "% below " + N(RegenLowAt) + "% health.",
            AffixId.Splitting => "bursts into " + I(SplitCount) + " copies of itself when it dies, each " + I(SplitStarDrop) + " star(s) lower. The copies don't split again.",
            AffixId.Armored => "takes " + N(ArmoredReduction) + "% less damage.",
            AffixId.SplitFocus => "is infused with two damage types instead of one.",
            AffixId.Shielded => "takes " + N(ShieldedReduction) + "% less damage from arrows, bolts and thrown weapons.",
            AffixId.Berserking => "deals more damage the more hurt it is, up to " + N(BerserkMax) + "% more at " + N(BerserkAt) + "% health.",
            AffixId.Vampiric => "heals for " + N(VampiricPct) + "% of the damage it deals.",
            AffixId.EitrIgnition => "its hits burn " + N(IgniteFlat) + " of your Eitr plus " + N(IgnitePct) + "% of your max Eitr every second for " + N(IgniteTime) + " s (each hit starts it over).",
            AffixId.Cursed => "its hits cut the healing you receive by " + N(CursedHeal) + "% for " + N(CursedTime) + " s.",
            AffixId.Fortified => "no single hit takes more than " + N(FortifiedCap) + "% of its max health.",
            AffixId.LeechingAura => "drains " + N(LeechPct) + "% of the max health of every player within " + N(LeechRange) + " m each second and heals for it. Below " + N(LeechAllyAt) + "% health it also drains its allies within " + N(LeechAllyRange) + " m (" + N(LeechAllyPct) + "% of their max health a second).",
            AffixId.Resilient => "debuffs on it last " + N(ResilientPct) + "% shorter.",
            AffixId.Thorned => "reflects " + N(ThornedPct) + "% of the damage it takes back at the attacker" + (ThornedCap != null && ThornedCap.Value > 0f ? ", at most " + N(ThornedCap) + "% of your max health per second from all Thorned monsters together." : "."),
            AffixId.Summoner => "while fighting, calls in " + I(SummonCount) + " allies every " + N(SummonEvery) + " s (at most " + I(SummonMax) + " alive), each " + I(SummonStarDrop) + " star(s) lower.",
            AffixId.Commander => "monsters within " + N(CommanderRange) + " m of it take " + N(CommanderTaken) + "% less damage and deal " + N(CommanderDealt) + "% more.",
            AffixId.Crippling => "each hit slows you " + N(CrippleSlow) + "%, stacking up to " + N(CrippleMax) + "%, until " + N(CrippleTime) + " s after the last hit.",
            AffixId.Sundering => "each hit lowers your armor " + N(SunderPct) + "%, stacking up to " + N(SunderMax) + "%, until " + N(SunderTime) + " s after the last hit.",
            AffixId.Spellbreaker => "takes " + N(SpellbreakerPct) + "% less damage from spells and staffs.",
            AffixId.SecondWind => "the first time it drops to " + N(SecondWindAt) + "% health, it heals " + N(SecondWindHeal) + "% of its max health at once and " + N(SecondWindHot) + "% more over " + N(SecondWindHotTime) + " s. It can't do it again for " + N(SecondWindLock) + " s.",
            AffixId.MageHunter => "every spell cast within " + N(HunterRange) + " m makes it " + N(HunterSpeed) + "% faster for " + N(HunterTime) + " s, stacking up to " + I(HunterMaxStacks) + " times.",
            AffixId.Healer => "every " + N(HealerEvery) + " s, heals the most hurt ally within " + N(HealerRange) + " m for " + N(HealerPct) + "% of its max health (never itself).",
            AffixId.Rejuvenator => "every " + N(RejuvEvery) + " s, gives " + I(RejuvTargets) + " allies within " + N(RejuvRange) + " m a heal over time of " + N(RejuvPct) + "% of their max health over " + N(RejuvTime) + " s (never itself).",
            _ => ""
        };
    }

    // ------------------------------------------------------------------ debug spawn

    // zallarex_elite <monster> <affix> [more affixes] [stars] [infusions]: spawns a monster as an Elite with the
    // named affixes and infusions (no random roll), e.g. "zallarex_elite Greydwarf Thorned 20", optionally with stars.
    internal static void SpawnCommand(Terminal.ConsoleEventArgs args)
    {
        Terminal term = args.Context;
        // "list" is handled before the player and scene checks, so names can be listed even
        // without a local player.
        if (args.Args.Length >= 2 && args.Args[1].ToLowerInvariant() == "list")
        {
            term?.AddString("Affixes: " + string.Join(", ", Names(All)));
            List<string> dmg = new List<string>();
            foreach (DmgType d in AllTypes) if (!NotInfusable(d)) dmg.Add(d.ToString());
            term?.AddString("Infusions: " + string.Join(", ", dmg));
            return;
        }
        Player p = Player.m_localPlayer;
        if (p == null || ZNetScene.instance == null) return;
        if (args.Args.Length < 3)
        {
            term?.AddString("Usage: zallarex_elite <monster> <affix> [more affixes] [stars] [infusions] (zallarex_elite list for names), e.g. zallarex_elite Greydwarf Thorned 20");
            return;
        }
        // The monster name must be an exact prefab name known to ZNetScene, and that prefab must
        // have a Character component.
        GameObject prefab = ZNetScene.instance.GetPrefab(args.Args[1]);
        if (prefab == null || prefab.GetComponent<Character>() == null)
        {
            term?.AddString("No monster called \"" + args.Args[1] + "\" (use the spawn name, e.g. Greydwarf, Troll, Draugr_Elite).");
            return;
        }
        List<AffixId> affixes = new List<AffixId>();
        List<DmgType> infusions = new List<DmgType>();
        int stars = -1;
        // Tokens after the monster name are read in order, with commas stripped. A whole number
        // sets the stars: negatives become 0 and the last number wins. Otherwise the token is
        // tried as an affix, then as an infusable damage type, both case-insensitive, so a name
        // matching both counts as an affix. Example: "Greydwarf Thorned, quick 2 fire" gives
        // affixes Thorned and Quick, 2 stars and a Fire infusion.
        for (int i = 2; i < args.Args.Length; i++)
        {
            string a = args.Args[i].Replace(",", "").Trim();
            if (a.Length == 0) continue;
            if (int.TryParse(a, out int n)) { stars = Mathf.Max(0, n); continue; }
            // TryParse alone can yield values outside the enum; IsDefined keeps only named
            // members.
            if (Enum.TryParse(a, true, out AffixId id) && Enum.IsDefined(typeof(AffixId), id))
            {
                if (!affixes.Contains(id)) affixes.Add(id);
            }
            else if (Enum.TryParse(a, true, out DmgType d) && Enum.IsDefined(typeof(DmgType), d) && !NotInfusable(d))
            {
                if (!infusions.Contains(d)) infusions.Add(d);
            }
            else
            {
                term?.AddString("\"" + a + "\" isn't an affix, an infusion or a star count; skipped (zallarex_elite list for names).");
            }
        }
        if (affixes.Count == 0)
        {
            term?.AddString("Name at least one affix (zallarex_elite list for names).");
            return;
        }
        // Spawns 5 m in front of the player and 1 m up, turned to face the player.
        Vector3 pos = p.transform.position + p.transform.forward * 5f + Vector3.up;
        GameObject obj = UnityEngine.Object.Instantiate(prefab, pos, Quaternion.LookRotation(-p.transform.forward));
        Character c = obj.GetComponent<Character>();
        ZNetView nv = obj.GetComponent<ZNetView>();
        if (nv != null && nv.IsValid())
        {
            // Writing the affixes immediately makes Roll's "already rolled" check skip this
            // monster, so no random affixes are added on top.
            nv.GetZDO().Set(Key, Join(affixes));
            if (infusions.Count > 0) nv.GetZDO().Set(InfKey, Join(infusions));
        }
        Plugin.Instance.StartCoroutine(FinishSpawn(c, affixes, infusions, stars));
        term?.AddString("Spawned " + prefab.name + " as an Elite: " + string.Join(", ", Names(affixes.ToArray()))
            + (infusions.Count > 0 ? ", infused with " + string.Join(", ", Names(infusions.ToArray())) : "")
            + (stars >= 0 ? $", {stars} stars." : "."));
    }

    private static string[] Names<T>(T[] list)
    {
        string[] names = new string[list.Length];
        for (int i = 0; i < list.Length; i++) names[i] = list[i].ToString();
        return names;
    }

    /// <summary>
    /// Waits one frame plus 0.3 s. Then, only if this client owns the monster, it writes the
    /// affixes and infusions again, clearing any stored infusions when none were named. It also
    /// sets the level and fills health so the new max health applies. Stars 2 means level 3, and
    /// with no stars given the current level is kept. If the monster is gone or owned elsewhere by
    /// then, nothing more happens.
    /// </summary>
    private static System.Collections.IEnumerator FinishSpawn(Character c, List<AffixId> affixes, List<DmgType> infusions, int stars)
    {
        // Wait for the monster to finish spawning, then set our own data.
        yield return null;
        yield return new WaitForSeconds(0.3f);
        if (c == null) yield break;
        ZNetView nv = c.GetComponent<ZNetView>();
        if (nv == null || !nv.IsValid() || !nv.IsOwner()) yield break;
        nv.GetZDO().Set(Key, Join(affixes));
        nv.GetZDO().Set(InfKey, infusions.Count > 0 ? Join(infusions) : "");
        // Stars are level - 1.
        c.SetLevel(stars >= 0 ? stars + 1 : c.GetLevel());
        c.SetHealth(c.GetMaxHealth());
    }

    // Adds affixes to a monster (owner only) and returns its affixes.
    internal static AffixId[] Add(Character c, IEnumerable<AffixId> add)
    {
        // On a non-owner or a missing view, nothing is written and the current affixes come back.
        // New affixes go after the existing ones with duplicates skipped, e.g. [Quick] plus
        // [Thorned, Quick] stores "Quick,Thorned". Reading back through Of parses and caches the
        // new string.
        ZNetView nv = c != null ? c.GetComponent<ZNetView>() : null;
        if (nv == null || !nv.IsValid() || !nv.IsOwner()) return Of(c);
        List<AffixId> list = new List<AffixId>(Of(c));
        foreach (AffixId a in add) if (!list.Contains(a)) list.Add(a);
        nv.GetZDO().Set(Key, Join(list));
        return Of(c);
    }

    // Adds infusions to a monster (owner only) and returns its infusions.
    internal static DmgType[] AddInfusions(Character c, IEnumerable<DmgType> add)
    {
        // Follows the same owner and ordering rules as Add, and drops types NotInfusable rejects
        // before writing.
        ZNetView nv = c != null ? c.GetComponent<ZNetView>() : null;
        if (nv == null || !nv.IsValid() || !nv.IsOwner()) return InfusionsOf(c);
        List<DmgType> list = new List<DmgType>(InfusionsOf(c));
        foreach (DmgType d in add) if (!NotInfusable(d) && !list.Contains(d)) list.Add(d);
        nv.GetZDO().Set(InfKey, Join(list));
        return InfusionsOf(c);
    }

    // ------------------------------------------------------------------ ticking (owner)

    internal static void Tick(Character c)
    {
        // Runs only on the owner, and exits for dead monsters or when Elites are off.
        if (!Active || c == null || c.IsDead()) return;
        ZNetView nv = c.GetComponent<ZNetView>();
        if (nv == null || !nv.IsValid() || !nv.IsOwner()) return;
        // The Commanded icon goes on any monster near a Commander, Elite or not, so it is checked
        // before the no-affix exit.
        if (!c.IsPlayer() && NearCommander(c)) ShowCommanded(c);
        AffixId[] a = Of(c);
        if (a.Length == 0) return;
        if (Array.IndexOf(a, AffixId.Regenerating) >= 0)
        {
            // Each call heals a share of max health, using the larger share below RegenLowAt.
            // Example: max 500 at 120 health is 24%, below 30, so the 4% rate heals 20. At 300
            // health the 2% rate heals 10. Nothing is healed at full health.
            float max = c.GetMaxHealth();
            float hp = c.GetHealth();
            if (hp < max)
            {
                float pct = hp / max * 100f < RegenLowAt.Value ? RegenLowPct.Value : RegenPct.Value;
                c.Heal(max * pct / 100f, false);
            }
        }
        // Quick's status effect is re-added whenever it is missing, so it stays on for the
        // monster's whole life.
        if (Array.IndexOf(a, AffixId.Quick) >= 0) Keep(c, SE_ZallaRex_Quick.Hash);
        if (Array.IndexOf(a, AffixId.Berserking) >= 0) UpdateBerserk(c);
        if (Array.IndexOf(a, AffixId.LeechingAura) >= 0) Leech(c);
        if (Array.IndexOf(a, AffixId.Summoner) >= 0) Summon(c);
        if (Array.IndexOf(a, AffixId.Healer) >= 0) HealAlly(c);
        if (Array.IndexOf(a, AffixId.Rejuvenator) >= 0) Rejuvenate(c);
    }

    /// <summary>Monsters within range that aren't enemies of the caster (no players, tamed, bosses or passive ones).</summary>
    private static List<Character> AlliesNear(Character c, float range)
    {
        // Compares squared distances to avoid a square root per monster. If BaseAI.IsEnemy throws,
        // the monster counts as an ally because enemy stays false.
        List<Character> list = new List<Character>();
        float r2 = range * range;
        Vector3 p = c.transform.position;
        foreach (Character o in Character.GetAllCharacters())
        {
            if (o == null || o == c || o.IsPlayer() || o.IsDead() || o.IsTamed() || o.IsBoss() || IsPassive(o)) continue;
            if ((o.transform.position - p).sqrMagnitude > r2) continue;
            bool enemy = false;
            try { enemy = BaseAI.IsEnemy(c, o); } catch { }
            if (!enemy) list.Add(o);
        }
        return list;
    }

    /// <summary>
    /// A monster with no max health counts as full, which keeps it out of the Healer's pick.
    /// </summary>
    private static float HealthFrac(Character o) => o.GetMaxHealth() > 0f ? o.GetHealth() / o.GetMaxHealth() : 1f;

    /// <summary>Keeps the per-monster heal clocks from leaking when the monsters go.</summary>
    private static void TidyTimers(Dictionary<Character, float> d)
    {
        // Sweeps only once the dictionary reaches 64 entries. It then drops keys whose Unity
        // object has been destroyed, since those compare equal to null.
        if (d.Count < 64) return;
        List<Character> dead = new List<Character>();
        foreach (KeyValuePair<Character, float> kv in d) if (kv.Key == null) dead.Add(kv.Key);
        foreach (Character c in dead) d.Remove(c);
    }

    /// <summary>Healer: heals the most hurt ally in range on a clock (never itself, full health skipped).</summary>
    private static void HealAlly(Character c)
    {
        // Skips until this Healer's clock has run out. Starting frac at 0.99 excludes allies at
        // 99% or more; after that the lowest fraction wins, so with allies at 80% and 40% the 40%
        // one is picked.
        if (_nextHeal.TryGetValue(c, out float next) && Time.time < next) return;
        Character pick = null;
        float frac = 0.99f;
        foreach (Character o in AlliesNear(c, HealerRange.Value))
        {
            float f = HealthFrac(o);
            if (f >= frac) continue;
            frac = f;
            pick = o;
        }
        if (pick == null) return; // no clock when there's no one to heal, so it does when someone shows up
        TidyTimers(_nextHeal);
        // The wait is at least 1 s even if HealerEvery is set lower. Example: HealerPct 40 on an
        // ally with 300 max health heals 120.
        _nextHeal[c] = Time.time + Mathf.Max(1f, HealerEvery.Value);
        pick.Heal(pick.GetMaxHealth() * HealerPct.Value / 100f, true);
        Fx.PlayEveryone(pick.transform.position, "vfx_HealthUpgrade", "vfx_Potion_health_medium");
        Fx.PlayEveryone(c.transform.position + Vector3.up, "vfx_Potion_health_minor", "vfx_Potion_health_medium");
    }

    /// <summary>Rejuvenator: heal-over-time on allies (without it first, then refreshed on the rest; never itself).</summary>
    private static void Rejuvenate(Character c)
    {
        // Casts whenever its clock has run out and any ally is near. Unlike HealAlly, allies at
        // full health still count as targets.
        if (_nextRejuv.TryGetValue(c, out float next) && Time.time < next) return;
        List<Character> list = AlliesNear(c, RejuvRange.Value);
        if (list.Count == 0) return;
        // Allies without Rejuvenation sort first, then those with the lowest health fraction.
        // Example: A (has it, 30%), B (none, 90%), C (none, 50%) sort as C, B, A, so with 2
        // targets C and B get it.
        list.Sort((a, b) =>
        {
            bool ra = a.GetSEMan().HaveStatusEffect(SE_ZallaRex_Rejuvenation.Hash), rb = b.GetSEMan().HaveStatusEffect(SE_ZallaRex_Rejuvenation.Hash);
            if (ra != rb) return ra ? 1 : -1; // without it first
            return HealthFrac(a).CompareTo(HealthFrac(b)); // then the hurtest
        });
        TidyTimers(_nextRejuv);
        _nextRejuv[c] = Time.time + Mathf.Max(1f, RejuvEvery.Value);
        // The target count is at least 1 and at most the number of allies found, and the effect
        // lasts at least 1 s.
        int n = Mathf.Min(Mathf.Max(1, RejuvTargets.Value), list.Count);
        for (int i = 0; i < n; i++)
        {
            list[i].GetSEMan().AddStatusEffect(SE_ZallaRex_Rejuvenation.Hash, true, 0, Mathf.Max(1f, RejuvTime.Value), -1);
            Fx.PlayEveryone(list[i].transform.position, "vfx_Potion_health_minor", "vfx_HealthUpgrade");
        }
    }

    /// <summary>Shows the Commanded effect on a monster near a Commander, refreshing it while it stays near.</summary>
    private static void ShowCommanded(Character c)
    {
        // Resetting the timer instead of adding again keeps a single icon that lasts as long as
        // Tick keeps finding a Commander near.
        SEMan se = c.GetSEMan();
        if (se == null) return;
        StatusEffect cur = se.GetStatusEffect(SE_ZallaRex_Commanded.Hash);
        if (cur != null) cur.ResetTime();
        else se.AddStatusEffect(SE_ZallaRex_Commanded.Hash, true, 0, 0f, -1);
    }

    /// <summary>Re-adds a status effect when the monster no longer has it.</summary>
    private static void Keep(Character c, int hash)
    {
        SEMan se = c.GetSEMan();
        // Adds with no duration argument and only when absent, so an existing instance is never
        // replaced.
        if (se == null || se.HaveStatusEffect(hash)) return;
        se.AddStatusEffect(hash, false, 0, 0f, -1);
    }

    /// <summary>Extra damage percent for Berserking monsters' attacks, from how hurt they are.</summary>
    internal static float BerserkBonus(Character c)
    {
        // InverseLerp maps health from 100% down to BerserkAt onto 0..1, clamped at both ends.
        // Example: BerserkAt 10 and BerserkMax 40 at 55% health give (0.55 − 1)/(0.1 − 1) = 0.5,
        // so 20% extra. At 5% health the bonus stays at 40.
        float frac = c.GetMaxHealth() > 0f ? c.GetHealth() / c.GetMaxHealth() : 1f;
        float low = Mathf.Clamp01(BerserkAt.Value / 100f);
        float hurt = Mathf.InverseLerp(1f, low, frac); // 0 at full health, 1 at the low health and below
        return BerserkMax.Value * hurt;
    }

    /// <summary>Keeps the Berserk status effect and its bonus in step with the monster's health.</summary>
    private static void UpdateBerserk(Character c)
    {
        // Removes the effect under a 1% bonus. Otherwise it adds the effect once and sets Bonus on
        // every call, so the shown value follows the monster's health.
        SEMan se = c.GetSEMan();
        if (se == null) return;
        float bonus = BerserkBonus(c);
        StatusEffect cur = se.GetStatusEffect(SE_ZallaRex_Berserk.Hash);
        if (bonus < 1f) // under 1% counts as none
        {
            if (cur != null) se.RemoveStatusEffect(SE_ZallaRex_Berserk.Hash, true);
            return;
        }
        if (cur == null) cur = se.AddStatusEffect(SE_ZallaRex_Berserk.Hash, false, 0, 0f, -1);
        if (cur is SE_ZallaRex_Berserk berserk) berserk.Bonus = bonus;
    }

    // ------------------------------------------------------------------ procs outside the hit handler

    /// <summary>Leeching Aura: drains nearby players (and, below the ally threshold, nearby allies) a share of their max health and heals for what it drains.</summary>
    private static void Leech(Character c)
    {
        // Each call drains every living player within LeechRange by LeechPct of that player's own
        // max health, e.g. 1% of 150 is 1.5. The full amount is added to the heal, whatever armor
        // or resistances do to the hit inside Hurt.
        float max = c.GetMaxHealth();
        float healed = 0f;
        Vector3 at = c.transform.position;
        List<Player> players = new List<Player>();
        Player.GetPlayersInRange(at, LeechRange.Value, players);
        foreach (Player pl in players)
        {
            if (pl == null || pl.IsDead()) continue;
            float drain = pl.GetMaxHealth() * LeechPct.Value / 100f;
            Hurt(pl, drain);
            pl.GetSEMan()?.AddStatusEffect(SE_ZallaRex_Leeched.Hash, true, 0, 0f, -1); // the "being drained" icon
            healed += drain;
        }
        // Below LeechAllyAt health it also drains living, untamed, non-boss monsters within the
        // ally range. This loop doesn't ask BaseAI who is an enemy.
        if (c.GetHealth() / max * 100f < LeechAllyAt.Value)
        {
            float r2 = LeechAllyRange.Value * LeechAllyRange.Value;
            foreach (Character o in Character.GetAllCharacters())
            {
                if (o == null || o == c || o.IsPlayer() || o.IsDead() || o.IsTamed() || o.IsBoss()) continue;
                if ((o.transform.position - at).sqrMagnitude > r2) continue;
                float drain = o.GetMaxHealth() * LeechAllyPct.Value / 100f;
                Hurt(o, drain);
                healed += drain;
            }
        }
        // All drains are summed and healed in one call, and only when something was drained and
        // the monster is hurt.
        if (healed > 0f && c.GetHealth() < max) c.Heal(healed);
    }

    /// <summary>A direct hit of plain damage with no attacker.</summary>
    internal static void Hurt(Character target, float amount)
    {
        // Sends a generic-damage hit with no attacker that can't be dodged or blocked and causes
        // no push or stagger. Because the hit has no attacker, OnIncoming makes no attacker-side
        // changes. AfterIncoming then neither heals a Vampiric source nor reflects Thorned damage,
        // so reflections can't bounce back and forth.
        if (target == null || amount <= 0f) return;
        HitData hit = new HitData();
        hit.m_damage.m_damage = amount;
        hit.m_point = target.GetCenterPoint();
        hit.m_dodgeable = false;
        hit.m_blockable = false;
        hit.m_pushForce = 0f;
        hit.m_staggerMultiplier = 0f;
        target.Damage(hit);
    }

    /// <summary>
    /// Per-monster state keyed by Character: each Summoner's living allies, its next summon time,
    /// and the Healer and Rejuvenator clocks. Forget clears the summon entries; TidyTimers sweeps
    /// the heal clocks.
    /// </summary>
    private static readonly Dictionary<Character, List<Character>> _summons = new Dictionary<Character, List<Character>>();
    private static readonly Dictionary<Character, float> _nextSummon = new Dictionary<Character, float>();
    private static readonly Dictionary<Character, float> _nextHeal = new Dictionary<Character, float>();
    private static readonly Dictionary<Character, float> _nextRejuv = new Dictionary<Character, float>();

    /// <summary>While fighting (alerted or has a target), Summoners call in allies on a timer, up to a few alive at once.</summary>
    private static void Summon(Character c)
    {
        // The ally list is pruned of dead or destroyed allies on every call, even out of combat,
        // so SummonMax counts only living ones.
        if (!_summons.TryGetValue(c, out List<Character> mine)) _summons[c] = mine = new List<Character>();
        mine.RemoveAll(x => x == null || x.IsDead());
        BaseAI ai = c.GetComponent<BaseAI>();
        bool fighting = ai != null && (ai.IsAlerted() || ai.HaveTarget());
        if (!fighting) return;
        // No clock yet means this is the first call in combat; the clock stays set afterwards,
        // even between fights.
        if (!_nextSummon.TryGetValue(c, out float next))
        {
            // First engagement: summon after a short wait, then settle into the summoning interval.
            _nextSummon[c] = Time.time + 3f;
            return;
        }
        if (Time.time < next) return;
        _nextSummon[c] = Time.time + SummonEvery.Value;
        // room is how many more allies fit under SummonMax, capped by SummonCount; with 3 alive, a
        // max of 4 and a count of 2 it is 1. A negative room, after SummonMax is lowered, spawns
        // nothing and plays no effect. The allies' level is the Summoner's level minus
        // SummonStarDrop, never below 1, e.g. 4 − 2 = 2.
        int room = Mathf.Min(SummonMax.Value - mine.Count, SummonCount.Value);
        int stars = Mathf.Max(1, c.GetLevel() - SummonStarDrop.Value);
        for (int i = 0; i < room; i++)
        {
            // Allies spread in a ring 2.5 m beyond the Summoner's radius, and only those actually
            // created are tracked.
            Character spawned = SpawnCopy(c, stars, i, room, 2.5f);
            if (spawned != null) mine.Add(spawned);
        }
        if (room > 0) Fx.PlayFirst(c.transform.position, "vfx_spawn_small", "vfx_spawn", "fx_summon_start");
    }

    /// <summary>
    /// Clears a monster's summon list and summon clock; OnDeath calls this for every dying monster.
    /// </summary>
    internal static void Forget(Character c)
    {
        _summons.Remove(c);
        _nextSummon.Remove(c);
    }

    /// <summary>A copy of the monster's prefab around it, marked as a child (no rolls, no splitting), at the given level.</summary>
    private static Character SpawnCopy(Character c, int level, int i, int n, float dist)
    {
        // Copies come from the source's own prefab, looked up by name. Without a scene or a
        // matching prefab nothing spawns.
        GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(Utils.GetPrefabName(c.gameObject)) : null;
        if (prefab == null) return null;
        // The i-th of n copies is placed at 360·i/n degrees, plus or minus 20, around the source,
        // dist plus the source's radius away. Example: copy 2 of 5 sits near 144 degrees.
        Vector3 at = c.transform.position + Quaternion.Euler(0f, 360f * i / Mathf.Max(1, n) + UnityEngine.Random.Range(-20f, 20f), 0f)
            * Vector3.forward * (dist + c.GetRadius());
        // Outside dungeons the spot is raised to at least ground height plus 0.2 m, so copies
        // don't appear under the terrain. In dungeons the spot keeps the source's height.
        if (ZoneSystem.instance != null && !MonsterControl.InDungeon(at))
            at.y = Mathf.Max(at.y, ZoneSystem.instance.GetGroundHeight(at)) + 0.2f;
        GameObject obj = UnityEngine.Object.Instantiate(prefab, at, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
        Character child = obj.GetComponent<Character>();
        ZNetView nv = obj.GetComponent<ZNetView>();
        // A copy without a valid net view is returned without the child marks or the level.
        if (child == null || nv == null || !nv.IsValid()) return child;
        ZDO zdo = nv.GetZDO();
        // The child mark stops the copy's own rolls, splitting and Elite loot, and SetLevel gives
        // it the level passed in.
        zdo.Set(ChildKey, true);
        zdo.Set("zallarex_rolled", true);
        child.SetLevel(level);
        if (obj.GetComponent<BaseAI>() is MonsterAI ai)
        {
            // Copies of event creatures are event creatures too.
            ZNetView src = c.GetComponent<ZNetView>();
            if (src != null && src.IsValid() && src.GetZDO().GetBool("EventCreature")) ai.SetEventCreature(true);
            // Copies start alerted, so they join the fight at once.
            ai.Alert();
        }
        return child;
    }

    /// <summary>Attack-speed multiplier for Quick monsters.</summary>
    internal static float AttackSpeed(Character c)
    {
        // Players and non-Quick monsters get 1. Quick with 25 gives 1.25.
        if (!Active || c == null || c.IsPlayer()) return 1f;
        return Has(c, AffixId.Quick) ? 1f + QuickAttack.Value / 100f : 1f;
    }

    // ------------------------------------------------------------------ Commander aura

    private static List<Character> _commanders = new List<Character>();
    /// <summary>
    /// Starts well in the past so the first NearCommander call builds the list.
    /// </summary>
    private static float _commandersAt = -10f;

    /// <summary>True when the monster is within the Commander aura range of any Commander (cheap list, rebuilt every second).</summary>
    private static bool NearCommander(Character c)
    {
        // The Commander list is shared by all callers and rebuilt at most once a second, so a new
        // Commander can take up to a second to count. A Commander never counts for itself, and
        // distances are compared squared.
        if (c == null || c.IsPlayer()) return false;
        if (Time.time - _commandersAt > 1f)
        {
            _commandersAt = Time.time;
            _commanders = new List<Character>();
            foreach (Character o in Character.GetAllCharacters())
                if (o != null && !o.IsPlayer() && !o.IsDead() && Has(o, AffixId.Commander)) _commanders.Add(o);
        }
        if (_commanders.Count == 0) return false;
        float r2 = CommanderRange.Value * CommanderRange.Value;
        foreach (Character cm in _commanders)
            if (cm != null && cm != c && !cm.IsDead() && (cm.transform.position - c.transform.position).sqrMagnitude <= r2) return true;
        return false;
    }

    private static bool IsMagic(HitData hit)
    {
        return MagicSchools.IsMagic(hit.m_skill); // staffs and school spells
    }

    /// <summary>
    /// Magic is ruled out first, so a ranged spell counts only toward Spellbreaker, never Shielded.
    /// </summary>
    private static bool IsArrow(HitData hit)
    {
        // ranged hits, bows and crossbows
        return !IsMagic(hit) && (hit.m_ranged || hit.m_skill == Skills.SkillType.Bows || hit.m_skill == Skills.SkillType.Crossbows);
    }

    /// <summary>
    /// Per attacker: when its current one-second Thorned window began and how much has been
    /// reflected at it in that window.
    /// </summary>
    private static readonly Dictionary<Character, float> _thornFrom = new Dictionary<Character, float>();
    private static readonly Dictionary<Character, float> _thornUsed = new Dictionary<Character, float>();
    /// <summary>
    /// Status effects Resilient has already shortened; the weak table lets finished effects be
    /// collected without any cleanup here.
    /// </summary>
    private static readonly ConditionalWeakTable<StatusEffect, object> _shortened = new ConditionalWeakTable<StatusEffect, object>();

    /// <summary>
    /// Caps reflections at ThornedCap percent of the attacker's max health per one-second window,
    /// shared across all Thorned monsters. Example: max 200 with cap 20 allows 40 per window, so
    /// reflections of 30 then 25 come out as 30 then 10, and later ones as 0 until the second has
    /// passed. A cap of 0 or less lets everything through.
    /// </summary>
    private static float ThornLimit(Character attacker, float amount)
    {
        float cap = ThornedCap != null ? ThornedCap.Value : 0f;
        if (cap <= 0f || amount <= 0f) return amount;
        float now = Time.time;
        if (_thornFrom.Count > 64) { _thornFrom.Clear(); _thornUsed.Clear(); } // stale attackers' counters; they restart when they hit again
        if (!_thornFrom.TryGetValue(attacker, out float from) || now - from >= 1f) { _thornFrom[attacker] = now; _thornUsed[attacker] = 0f; }
        float used = _thornUsed.TryGetValue(attacker, out float stored) ? stored : 0f;
        float left = Mathf.Max(0f, attacker.GetMaxHealth() * cap / 100f - used);
        float take = Mathf.Min(amount, left);
        _thornUsed[attacker] = used + take;
        return take;
    }

    /// <summary>First time this monster drops to the Second Wind threshold (and off cooldown): heal, a short heal over time and a lockout, on its owner.</summary>
    private static void SecondWind(Character c)
    {
        // Checks in order: health at or below the threshold, no Winded icon, ownership, then the
        // ZDO lockout time. The timestamp uses network time when available and is stored on the
        // ZDO, so it stays with the monster if another peer becomes owner.
        float max = c.GetMaxHealth();
        if (max <= 0f || c.GetHealth() / max * 100f > SecondWindAt.Value) return;
        SEMan se = c.GetSEMan();
        if (se == null || se.HaveStatusEffect(SE_ZallaRex_Winded.Hash)) return; // the lockout icon: already spent
        ZNetView nv = c.GetComponent<ZNetView>();
        if (nv == null || !nv.IsValid() || !nv.IsOwner()) return;
        ZDO zdo = nv.GetZDO();
        double now = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time;
        if (now < zdo.GetFloat("zallarex_sw_until")) return;
        // Example with the defaults: max 1000 heals 300 at once and 200 more over 5 s, followed by
        // 180 s of lockout.
        zdo.Set("zallarex_sw_until", (float)(now + SecondWindLock.Value));
        c.Heal(max * SecondWindHeal.Value / 100f, true);
        if (se.AddStatusEffect(SE_ZallaRex_SecondWind.Hash, true) is SE_ZallaRex_SecondWind hot)
            hot.Begin(max * SecondWindHot.Value / 100f, SecondWindHotTime.Value);
        StatusEffect spent = se.AddStatusEffect(SE_ZallaRex_Winded.Hash, true);
        // The Winded icon's duration is set to the lockout, so the icon and the ZDO time run out
        // together.
        if (spent != null) spent.m_ttl = SecondWindLock.Value;
        Fx.PlayFirst(c.transform.position, "vfx_HealthUpgrade", "vfx_Potion_health_medium");
    }

    // Resilient: debuffs on the monster last shorter (each one shortened once).
    internal static void OnStatusAdded(Character c, StatusEffect se)
    {
        // Only timed effects on Resilient monsters that the nameplate code counts as debuffs are
        // shortened. Example: ResilientPct 50 turns a 10 s debuff into 5 s, and 100 or more gives
        // 0.
        if (!Active || c == null || se == null || c.IsPlayer() || se.m_ttl <= 0f) return;
        if (!Has(c, AffixId.Resilient) || !ZallaRex.UI.Plate.IsDebuff(se)) return;
        // Marks each effect instance once, so adding or refreshing the same instance again doesn't
        // shorten it a second time.
        if (_shortened.TryGetValue(se, out _)) return;
        _shortened.Add(se, null);
        se.m_ttl *= Mathf.Clamp01(1f - ResilientPct.Value / 100f);
    }

    /// <summary>A spell was cast at this spot: every Mage Hunter monster in range counts it (on its owner).</summary>
    internal static void OnSpellCast(Vector3 at)
    {
        // Each Mage Hunter within range either adds its stack here, when this client owns it, or
        // asks its owner through the RPC. Stacks are therefore only ever added on the owner.
        if (!Active) return;
        float r2 = HunterRange.Value * HunterRange.Value;
        foreach (Character c in Character.GetAllCharacters())
        {
            if (c == null || c.IsPlayer() || c.IsDead() || (c.transform.position - at).sqrMagnitude > r2 || !Has(c, AffixId.MageHunter)) continue;
            ZNetView nv = c.GetComponent<ZNetView>();
            if (nv == null || !nv.IsValid()) continue;
            if (nv.IsOwner()) AddHunterStack(c);
            else nv.InvokeRPC(HunterRpc); // the owner adds its own stacks
        }
    }

    /// <summary>Owner side of Mage Hunter's spell-cast RPC.</summary>
    internal static void OnHunterRpc(Character c)
    {
        // Repeats the ownership and affix checks, since the RPC can arrive after the monster
        // changed hands or lost the affix.
        if (!Active || c == null || c.IsDead()) return;
        ZNetView nv = c.GetComponent<ZNetView>();
        if (nv == null || !nv.IsValid() || !nv.IsOwner() || !Has(c, AffixId.MageHunter)) return;
        AddHunterStack(c);
    }

    private static void AddHunterStack(Character c)
    {
        // Stacks Hunting on the monster with HunterTime as the duration and HunterMaxStacks as the
        // cap.
        SE_ZallaRex_EliteDebuff.Stack(c.GetSEMan(), SE_ZallaRex_Hunting.Hash, HunterTime.Value, HunterMaxStacks.Value);
    }

    /// <summary>
    /// RPC name the owner must have registered for OnHunterRpc to run.
    /// </summary>
    internal const string HunterRpc = "ZallaRex_MageHunter";

    // ------------------------------------------------------------------ hit time (patch calls these around the hit code)

    internal struct HitState
    {
        /// <summary>
        /// Target health just before the hit, which AfterIncoming subtracts from to find the damage
        /// dealt.
        /// </summary>
        public float Health;
        public Character Attacker;
        /// <summary>
        /// False means nothing Elite-related touched this hit, and AfterIncoming returns at once.
        /// </summary>
        public bool Active;
    }

    /// <summary>
    /// Call this before the hit is applied and pass its result to AfterIncoming afterwards. It
    /// returns an inactive state when neither side has affixes, the attacker has no infusions and
    /// no Commander is near either side.
    /// </summary>
    internal static HitState OnIncoming(Character target, HitData hit)
    {
        HitState st = new HitState();
        if (!Active || target == null || hit == null) return st;
        Character src = hit.GetAttacker();
        AffixId[] ours = Of(target);
        AffixId[] theirs = src != null ? Of(src) : None;
        DmgType[] inf = src != null ? InfusionsOf(src) : NoInf;
        bool auraAttacker = src != null && NearCommander(src);
        bool auraTarget = !target.IsPlayer() && NearCommander(target);
        if (ours.Length == 0 && theirs.Length == 0 && inf.Length == 0 && !auraAttacker && !auraTarget) return st;
        st.Active = true;
        st.Health = target.GetHealth();
        st.Attacker = src;

        // The attacking monster's changes
        if (src != null && !src.IsPlayer())
        {
            // Attacker boosts come before Infuse, so the infused share is taken from the boosted
            // hit. Target reductions come after and shrink the infused part too. Example: 100
            // damage, Berserk 20% → 120, a 20% Fire infusion adds 24 → 144, Armored 33% → about
            // 96.5.
            if (Array.IndexOf(theirs, AffixId.Berserking) >= 0)
                hit.m_damage.Modify(1f + BerserkBonus(src) / 100f);
            if (auraAttacker) hit.m_damage.Modify(1f + CommanderDealt.Value / 100f);
            if (inf.Length > 0) Infuse(target, hit, inf);
            // Debuffs go only on this client's own player, so each client applies them to itself.
            if (target is Player pl && pl == Player.m_localPlayer)
                OnHitPlayer(pl, theirs);
        }

        // The target monster's changes
        if (!target.IsPlayer())
        {
            // Reductions multiply rather than add: Armored 33 and Commander 20 give 0.67 × 0.8 =
            // 0.536, not 0.47. Each factor is clamped to 0..1, so a value above 100% gives 0
            // damage.
            float reduce = 1f;
            if (Array.IndexOf(ours, AffixId.Armored) >= 0) reduce *= Mathf.Clamp01(1f - ArmoredReduction.Value / 100f);
            if (Array.IndexOf(ours, AffixId.Shielded) >= 0 && IsArrow(hit)) reduce *= Mathf.Clamp01(1f - ShieldedReduction.Value / 100f);
            if (Array.IndexOf(ours, AffixId.Spellbreaker) >= 0 && IsMagic(hit)) reduce *= Mathf.Clamp01(1f - SpellbreakerPct.Value / 100f);
            if (auraTarget) reduce *= Mathf.Clamp01(1f - CommanderTaken.Value / 100f);
            if (reduce != 1f) hit.m_damage.Modify(reduce);
            // Applied last so the cap sees the final damage. Example: max health 1000 with cap 15
            // allows 150, so a 400 hit is scaled by 0.375 across every damage type.
            if (Array.IndexOf(ours, AffixId.Fortified) >= 0)
            {
                float max = target.GetMaxHealth() * FortifiedCap.Value / 100f;
                float total = hit.GetTotalDamage();
                if (total > max && total > 0f) hit.m_damage.Modify(max / total);
            }
        }
        return st;
    }

    private static void Infuse(Character target, HitData hit, DmgType[] inf)
    {
        // The share is computed once from the total on entry, so every infusion adds the same
        // amount. Example: 100 damage with Fire and Frost at 20% adds 20 of each for 140.
        float portion = hit.GetTotalDamage() * InfShare.Value / 100f;
        if (portion <= 0f) return;
        bool chaos = false;
        foreach (DmgType t in inf)
        {
            switch (t)
            {
                case DmgType.Chaos: chaos = true; break;
                case DmgType.Slash: hit.m_damage.m_slash += portion; break;
                case DmgType.Pierce: hit.m_damage.m_pierce += portion; break;
                case DmgType.Blunt: hit.m_damage.m_blunt += portion; break;
                case DmgType.Fire: hit.m_damage.m_fire += portion; break;
                case DmgType.Poison: hit.m_damage.m_poison += portion; break;
                case DmgType.Frost: hit.m_damage.m_frost += portion; break;
                case DmgType.Lightning: hit.m_damage.m_lightning += portion; break;
                case DmgType.Spirit: hit.m_damage.m_spirit += portion; break;
                // Shadow and Blood add nothing to this hit; their share goes to a damage-over-time
                // effect on the target instead.
                case DmgType.Shadow:
                    SE_ZallaRex_Wither.Apply(target, portion); // over a few seconds instead of in this hit
                    break;
                case DmgType.Blood:
                    SE_ZallaRex_Bleeding.Apply(target, portion); // "Bleeding": you bleed over a few seconds
                    break;
                default: hit.m_damage.m_damage += portion; break; // the rest: the generic "all at once" type
            }
        }
        // Chaos infusion: no added damage of its own; instead the whole hit is scaled by a random share, with big swings
        if (chaos)
        {
            // Chaos multiplies the whole hit, including the shares other infusions just added, by
            // a value drawn between ChaosMin and ChaosMax. A highest set below the lowest is
            // raised to it. Example: a range of 80..140 with a draw of 120 gives ×1.2.
            float lo = Mathf.Max(0f, ChaosMin.Value), hi = Mathf.Max(lo, ChaosMax.Value);
            float mult = UnityEngine.Random.Range(lo, hi) / 100f;
            if (!Mathf.Approximately(mult, 1f)) hit.m_damage.Modify(mult);
        }
    }

    /// <summary>
    /// Each affix refreshes its debuff for the configured time. Crippling and Sundering allow as
    /// many stacks as the max divided by the per-hit value, rounded down and at least 1. Example:
    /// slow 25 with max 50 gives 2 stacks; armor 10 with max 100 gives 10.
    /// </summary>
    private static void OnHitPlayer(Player p, AffixId[] theirs)
    {
        SEMan se = p.GetSEMan();
        if (se == null) return;
        foreach (AffixId a in theirs)
        {
            switch (a)
            {
                case AffixId.EitrIgnition: SE_ZallaRex_EliteDebuff.Stack(se, SE_ZallaRex_EitrBurn.Hash, IgniteTime.Value, 1); break;
                case AffixId.Cursed: SE_ZallaRex_EliteDebuff.Stack(se, SE_ZallaRex_Cursed.Hash, CursedTime.Value, 1); break;
                case AffixId.Crippling: SE_ZallaRex_EliteDebuff.Stack(se, SE_ZallaRex_Crippled.Hash,
                    CrippleTime.Value, Mathf.Max(1, Mathf.FloorToInt(CrippleMax.Value / Mathf.Max(1f, CrippleSlow.Value)))); break;
                case AffixId.Sundering: SE_ZallaRex_EliteDebuff.Stack(se, SE_ZallaRex_Sundered.Hash,
                    SunderTime.Value, Mathf.Max(1, Mathf.FloorToInt(SunderMax.Value / Mathf.Max(1f, SunderPct.Value)))); break;
            }
        }
    }

    internal static void AfterIncoming(Character target, HitState st)
    {
        if (!st.Active || target == null) return;
        // Damage dealt is the health drop since OnIncoming and is never negative, so a blocked or
        // healed hit counts as 0.
        float dealt = Mathf.Max(0f, st.Health - target.GetHealth());
        Character src = st.Attacker;
        if (dealt > 0f && src != null && !src.IsDead())
        {
            // Vampiric heals the attacker for its share of the health actually lost, e.g. 20% of
            // 50 is 10, and only while the attacker is hurt.
            if (!src.IsPlayer() && Has(src, AffixId.Vampiric) && src.GetHealth() < src.GetMaxHealth())
                src.Heal(dealt * VampiricPct.Value / 100f);
            // Thorned sends its share back through Hurt, capped per attacker by ThornLimit. Since
            // Hurt carries no attacker, a reflection never triggers another one.
            if (!target.IsPlayer() && Has(target, AffixId.Thorned))
                Hurt(src, ThornLimit(src, dealt * ThornedPct.Value / 100f));
        }
        // Checked after every hit on a living Second Wind monster, including attacker-less hits
        // from Hurt, because the monster's own affixes keep the state active.
        if (!target.IsPlayer() && !target.IsDead() && Has(target, AffixId.SecondWind))
            SecondWind(target);
    }

    // ------------------------------------------------------------------ death and scaling

    internal static void OnDeath(Character c)
    {
        // Forget runs before the Active check, so summon bookkeeping is cleared for every dying
        // monster even with Elites off.
        if (c == null || c.IsPlayer()) return;
        Forget(c);
        if (!Active) return;
        ZNetView nv = c.GetComponent<ZNetView>();
        if (nv == null || !nv.IsValid() || !nv.IsOwner()) return;
        // Only the owner splits, so each death makes one set of copies. The copies get the level
        // minus SplitStarDrop, never below 1, e.g. level 3 with a drop of 1 gives level 2.
        if (Has(c, AffixId.Splitting) && !nv.GetZDO().GetBool(ChildKey))
        {
            int stars = Mathf.Max(1, c.GetLevel() - SplitStarDrop.Value);
            for (int i = 0; i < SplitCount.Value; i++) SpawnCopy(c, stars, i, SplitCount.Value, 0.8f);
        }
        if (IsElite(c) && !nv.GetZDO().GetBool(ChildKey))
        {
            // Loot errors are logged instead of thrown, so they can't interrupt the rest of the
            // death handling.
            try { EliteLoot.Drop(c); } catch (Exception e) { Plugin.Log.LogWarning("Elite loot: " + e.Message); }
        }
    }

    internal static float XpMultiplier(Character c)
    {
        // XpBonus 25 gives ×1.25, and a negative value counts as 0.
        return Active && IsElite(c) ? 1f + Mathf.Max(0f, XpBonus.Value) / 100f : 1f;
    }

    /// <summary>Max health multiplier for Elites.</summary>
    internal static float HealthFactor(Character c)
    {
        // Tolerates an unbound entry by treating it as 0, giving ×1. Negative values also count as
        // 0.
        return Active && IsElite(c) ? 1f + Mathf.Max(0f, EliteHealth?.Value ?? 0f) / 100f : 1f;
    }

    internal static float SizeFactor(Character c)
    {
        // Same rule as HealthFactor, applied to EliteSize.
        return Active && IsElite(c) ? 1f + Mathf.Max(0f, EliteSize?.Value ?? 0f) / 100f : 1f;
    }
}
