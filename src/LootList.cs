/*
 * Turns a tiered loot text into per-tier lists of weighted prefab names, and reports the lowest
 * tier at which a prefab or an item is listed. The text is ServerText when it is set; otherwise it
 * is the local file, which is created from DefaultFile if it is missing. Tiers parses that text
 * once and caches the result until Reload drops it or a different tier count is asked for. Parsing
 * also refills _lowest, which is why TierOf calls Tiers before it reads that map. TierOfItem first
 * resolves an item to a prefab name, through its drop prefab or a name map built from ObjectDB,
 * and then defers to TierOf.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace ZallaRex
{
    /// <summary>
    /// Configurable lists of gear that can drop, per biome tier
    /// (config\LegacyOfTheEinherjar.Loot.txt). Written on first use; in multiplayer
    /// the host's text is used instead.
    /// </summary>
    internal static class LootList
    {
        /// <summary>
        /// When this is non-null, Tiers parses it instead of the local file. Setting it does not
        /// clear an already built cache; the new text only takes effect after Reload, or after a
        /// call with a different count.
        /// </summary>
        internal static string ServerText;

        /// <summary>
        /// Parsed cache indexed by tier number, or null when not yet parsed. Each list keeps names
        /// in file order, with each name appearing at most once per tier, compared
        /// case-insensitively.
        /// </summary>
        private static List<KeyValuePair<string, float>>[] _tiers;
        /// <summary>
        /// The ObjectDB that _prefabOf was built from, compared by reference to notice that a new
        /// one has replaced it.
        /// </summary>
        private static ObjectDB _prefabDb;

        /// <summary>Prefab name -> the LOWEST tier it's listed at.</summary>
        private static readonly Dictionary<string, int> _lowest =
            new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The file lives in the BepInEx config directory.
        /// </summary>
        internal static string FilePath => Path.Combine(BepInEx.Paths.ConfigPath, "LegacyOfTheEinherjar.Loot.txt");

        /// <summary>Bumps on every Reload, so callers can tell a fresh list from a cached one.</summary>
        internal static int Version { get; private set; }

        /// <summary>
        /// Always hands back some text: a missing file is first written with the defaults, and any
        /// exception from the write or the read is logged and answered with DefaultFile.
        /// </summary>
        internal static string OwnText()
        {
            try
            {
                if (!File.Exists(FilePath)) File.WriteAllText(FilePath, DefaultFile);
                return File.ReadAllText(FilePath);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Loot.txt: " + ex.Message);
                return DefaultFile;
            }
        }

        /// <summary>
        /// Only clears the cache; the next Tiers or TierOf call reparses from whatever ServerText
        /// or the file hold at that time. _lowest stays stale until that reparse, but TierOf always
        /// triggers the reparse first.
        /// </summary>
        internal static void Reload()
        {
            _tiers = null;
            Version++;
        }

        internal static List<KeyValuePair<string, float>>[] Tiers(int count)
        {
            // The cache is reused only for the same count, so callers that alternate between
            // counts cause a full reparse on every switch.
            if (_tiers != null && _tiers.Length == count) return _tiers;
            var tiers = new List<KeyValuePair<string, float>>[count];
            for (int i = 0; i < count; i++) tiers[i] = new List<KeyValuePair<string, float>>();

            // _lowest is rebuilt together with the tier lists, so it always matches the text of
            // the last parse.
            _lowest.Clear();
            // A value of -1 means no valid header has been seen yet, and item lines are skipped
            // until one is.
            int current = -1;
            int lineNo = 0;
            try
            {
                // Stripping "\r" lets CRLF files split cleanly on "\n".
                foreach (string raw in (ServerText ?? OwnText()).Replace("\r", "").Split('\n'))
                {
                    lineNo++;
                    string line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal)) continue;

                    if (line.StartsWith("[", StringComparison.Ordinal))
                    {
                        // Example: "[Tier 3: Mountain]" becomes "Tier 3: Mountain", then "Tier 3"
                        // before the colon, then "3" once "Tier" is removed, giving 3. Both the
                        // removal and the matching are case-sensitive.
                        string head = line.Trim('[', ']');
                        int colon = head.IndexOf(':');
                        int n;
                        // A number outside 0..count-1, or text that is not a number, sets -1. With
                        // count 7, "[Tier 7]" is rejected, and every line after it is ignored
                        // until the next valid header.
                        current = int.TryParse((colon >= 0 ? head.Substring(0, colon) : head).Replace("Tier", "").Trim(), out n)
                            && n >= 0 && n < count ? n : -1;
                        if (current < 0)
                            Plugin.Log.LogWarning(string.Format(
                                "Loot.txt line {0}: use [Tier 0: Meadows] up to [Tier {1}: ...]", lineNo, count - 1));
                        continue;
                    }

                    if (current < 0) continue;                           // items before the first valid [Tier header
                    // Only the text after the first '=' is read, so labels such as "Weapons" or
                    // "Armor" are dropped and all categories merge into one list for the tier. A
                    // line without '=' is read whole as a list.
                    int eq = line.IndexOf('=');
                    foreach (string item in (eq >= 0 ? line.Substring(eq + 1) : line).Split(','))
                    {
                        string entry = item.Trim();
                        if (entry.Length == 0) continue;
                        float weight = 1f;
                        // Example: "SwordSilver:5" gives the name SwordSilver with weight 5. The
                        // weight is parsed with the invariant culture, so "1.5" works under any
                        // locale. An unparseable weight, as in "Name:", falls back to 1.
                        int colon = entry.IndexOf(':');
                        if (colon > 0)                                   // "Name:3" = three times as often
                        {
                            if (!float.TryParse(entry.Substring(colon + 1).Trim(),
                                    System.Globalization.NumberStyles.Float,
                                    System.Globalization.CultureInfo.InvariantCulture, out weight))
                                weight = 1f;
                            entry = entry.Substring(0, colon).Trim();
                        }
                        // Entries with a zero or negative weight are dropped entirely rather than
                        // kept with no chance.
                        if (entry.Length == 0 || weight <= 0) continue;
                        // A repeat within the same tier is ignored and the first weight is kept,
                        // so "X, X:5" leaves X at weight 1. The same name may still appear in
                        // several tiers.
                        if (tiers[current].Exists(kv => kv.Key.Equals(entry, StringComparison.OrdinalIgnoreCase))) continue;
                        tiers[current].Add(new KeyValuePair<string, float>(entry, weight));
                        int prev;
                        // Headers may come in any order, so the minimum is taken. Example:
                        // ShieldBoneTower, listed in tiers 0 and 1 of the defaults, maps to 0.
                        if (!_lowest.TryGetValue(entry, out prev) || current < prev) _lowest[entry] = current;
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure mid-parse still returns and caches whatever was collected so far, with
                // later tiers possibly left empty.
                Plugin.Log.LogWarning("Loot.txt: " + ex.Message);
            }
            return _tiers = tiers;
        }

        // Item name -> prefab name, built once per ObjectDB; a new ObjectDB rebuilds it.
        private static readonly Dictionary<string, string> _prefabOf = new Dictionary<string, string>();

        /// <summary>The lowest tier this prefab is listed at, or -1 if it isn't listed.</summary>
        internal static int TierOf(string prefab, int count)
        {
            // A null or empty name answers -1 without parsing anything.
            if (string.IsNullOrEmpty(prefab)) return -1;
            // Called only to make sure _lowest is filled for this count; the returned lists are
            // not needed here.
            Tiers(count);
            int tier;
            return _lowest.TryGetValue(prefab, out tier) ? tier : -1;
        }

        internal static int TierOfItem(ItemDrop.ItemData item, int count)
        {
            // An item that is null or has no shared data counts as unlisted.
            if (item?.m_shared == null) return -1;
            // The item's own drop prefab name is preferred; the ObjectDB lookup below is used only
            // when there is none.
            string prefab = item.m_dropPrefab != null ? item.m_dropPrefab.name : null;
            if (prefab == null && ObjectDB.instance != null)
            {
                // The map is rebuilt whenever ObjectDB.instance is a different object from the one
                // it was built from.
                if (_prefabDb != ObjectDB.instance)
                {
                    _prefabDb = ObjectDB.instance;
                    _prefabOf.Clear();
                    foreach (var go in ObjectDB.instance.m_items)
                    {
                        var d = go != null ? go.GetComponent<ItemDrop>() : null;
                        string n = d?.m_itemData?.m_shared?.m_name;
                        // Entries with no ItemDrop or an empty name are skipped, and when two
                        // prefabs share one item name, the first in m_items wins.
                        if (!string.IsNullOrEmpty(n) && !_prefabOf.ContainsKey(n)) _prefabOf[n] = go.name;
                    }
                }
                // On a miss, TryGetValue sets prefab to null, so TierOf returns -1. A null m_name
                // is looked up as "", which never matches because empty names are never stored.
                _prefabOf.TryGetValue(item.m_shared.m_name ?? "", out prefab);
            }
            return TierOf(prefab, count);
        }

        /// <summary>
        /// Written to disk when the file is missing, and returned when reading fails. Its headers
        /// run from Tier 0 to Tier 6, so a count below 7 rejects the higher sections with a
        /// warning.
        /// </summary>
        internal const string DefaultFile = "# Legacy of the Einherjar: the gear monsters, Elites and bosses can drop, by biome tier.\n" +
"# Built from Epic Loot's item sets: its tiers 0 and 1 are the Meadows here, and its Deep North tier is listed\n" +
"# with the Ashlands. Comma separated prefab names; Name:3 is picked three times as often as a plain Name.\n" +
"# The list also names gear from other item mods (names starting BMP_, BMR_, BBH_ and the like). That gear only\n" +
"# drops if you have the mod; without it, it's skipped. That's normal.\n" +
"# Gear that isn't listed never drops. Items your game doesn't have are skipped, and DLC items, stackables and\n" +
"# consumables (bombs, throwables) never drop even when listed. In multiplayer the host's file is used.\n" +
"# Edit and restart (or rejoin the world) to apply.\n" +
"\n" +
"[Tier 0: Meadows]\n" +
"Weapons = Club, AxeStone, Torch, THSwordWood, SwordWood, AxeWood, BattleaxeWood, KnifeWood, MaceWood, SledgeWood, AtgeirWood, SpearWood, AxeFlint, SpearFlint, KnifeFlint, Bow, AxeEarly, BMP_LightningStaff, BMP_EikthyrsStaff, SledgeStagbreaker\n" +
"Armor = ArmorRagsLegs, ArmorRagsChest, ArmorLeatherLegs, ArmorLeatherChest, HelmetLeather, CapeDeerHide, BMR_TatteredChest, BMR_TatteredLegs, BMR_TatteredHelm, BMR_TatteredCape, BackpackMeadows\n" +
"Shields = ShieldWood, ShieldWoodTower, ShieldBoneTower\n" +
"\n" +
"[Tier 1: Black Forest]\n" +
"Weapons = KnifeCopper, SledgeStagbreaker, SwordBronze, AxeBronze, MaceBronze, AtgeirBronze, SpearBronze, BowFineWood, KnifeChitin, SpearChitin, FistBjornClaw, BMP_SurtlingStaff, BMP_EikthyrsStaff, BMP_LightningStaff, Odins_Alchemy_Wand, ZallaRex_StaffLightning, ZallaRex_StaffFrost, ZallaRex_StaffFire, BMP_BjornTotem, BBH_BlackForest_Bow\n" +
"Armor = ArmorBronzeLegs, ArmorBronzeChest, HelmetBronze, HelmetBerserkerHood, ArmorBerserkerChest, ArmorBerserkerLegs, ArmorTrollLeatherLegs, ArmorTrollLeatherChest, HelmetTrollLeather, CapeTrollHide, BMR_SorcerersHat, HelmetCelebration, BMR_SorcerersCape, BackpackBlackForest, BMP_TrollMagicHood, BMP_TrollMagicCape\n" +
"Shields = ShieldBronzeBuckler, ShieldBoneTower\n" +
"Trinkets = TrinketBronzeHealth, TrinketBronzeStamina, TrinketChitinSwim\n" +
"\n" +
"[Tier 2: Swamp]\n" +
"Weapons = Battleaxe, SwordIron, AxeIron, SledgeIron, MaceIron, AtgeirIron, SpearElderbark, BowHuntsman, BMP_HealStaff, BMP_PoisonStaff, OdinsLureBlade, KnifeChitin, Hellbroth_of_Frost, SpearChitin, BBH_Bonemaw_Bow\n" +
"Armor = ArmorRootChest, ArmorRootLegs, HelmetRoot, ArmorIronLegs, ArmorIronChest, HelmetIron, BMR_SorcerersTunic, BMR_SorcerersTrousers, BackpackSwamp\n" +
"Shields = ShieldBanded, ShieldIronTower, ShieldIronBuckler, ShieldRoots, ShieldSerpentscale, VAserpent_buckler, VAElderRoundShield\n" +
"Trinkets = TrinketIronHealth, TrinketIronStamina\n" +
"\n" +
"[Tier 3: Mountain]\n" +
"Weapons = SwordSilver:5, SpearWolfFang:5, MaceSilver, KnifeSilver:5, FistFenrirClaw, BowDraugrFang, BMP_WolfTotem, BattleaxeCrystal, BMP_ArcticStaff, BMP_DrakeTotem, BMP_ModersInheritence, Scythe, BBH_Frostbite_Bow\n" +
"Armor = ArmorFenringChest, ArmorFenringLegs, HelmetFenring, ArmorWolfLegs, ArmorWolfChest, HelmetDrake, CapeWolf, BMR_PolarWolfChest, BMR_PolarWolfLegs, BMR_PolarWolfHood, VDS_AtlantianCrown, BMR_PolarWolfCape, BackpackMountains, BMP_PolarWolfHood, BMP_CultistCape, BMP_PolarWolfChest, BMP_PolarWolfLegs\n" +
"Shields = ShieldSilver:5, ShieldSerpentscale\n" +
"Trinkets = TrinketSilverDamage:5, TrinketSilverResist\n" +
"\n" +
"[Tier 4: Plains]\n" +
"Weapons = AtgeirBlackmetal:3, AxeBlackMetal:3, KnifeBlackMetal:3, SwordBlackmetal:3, MaceNeedle, FistBjornUndeadClaw, BMP_ArcticStaff, BMP_CrystalTotem, BattleaxeBlackmetal, BMP_YagluthsInheritence, BMP_VileTotem, Odins_Dragon_Staff, BBH_Thunder_Bow\n" +
"Armor = ArmorPaddedGreaves, ArmorPaddedCuirass, HelmetPadded, ArmorBerserkerUndeadLegs, ArmorBerserkerUndeadChest, HelmetBerserkerUndead, CapeLinen, CapeLox, BMR_WarlocksVest, ArmorLoxChest, BMR_WarlocksPants, ArmorLoxLegs, BMR_WarlocksHood, Odins_Wizard_Hat, Odins_Warlock_Hat, HelmetLox, BMR_WarlocksCape, BackpackPlains\n" +
"Shields = ShieldBlackmetal, ShieldBlackmetalTower\n" +
"Trinkets = TrinketBlackDamageHealth, TrinketBlackStamina\n" +
"\n" +
"[Tier 5: Mistlands]\n" +
"Weapons = SwordMistwalker, THSwordKrom, StaffFireball, StaffIceShards, StaffShield, StaffSkeleton, AtgeirHimminAfl, KnifeSkollAndHati, AxeJotunBane, SpearCarapace, SledgeDemolisher, CrossbowArbalest:3, BowSpineSnap, BattleaxeSkullSplittur, BMP_FlameWand, BMP_ThunderStaff, BMP_FlameStaff, BMP_IceScepter, BMP_PoisonWand, BMP_SkullTotem, BMP_FlameScepter, BMP_SeekerBruteTotem, BMP_IceWand, BMP_LightningScepter, BMP_LightningWand, BBH_Seeker_Bow, BBH_Eitr_Bow\n" +
"Armor = ArmorCarapaceChest, ArmorCarapaceLegs, HelmetCarapace, ArmorMageChest, ArmorMageLegs, HelmetMage, CapeFeather, BMR_SeekerChest, BMR_SeekerLegs, BMR_SeekerHat, BMR_SeekerCape, BackpackMistlands\n" +
"Shields = ShieldCarapace, ShieldCarapaceBuckler\n" +
"Trinkets = TrinketCarapaceEitr, TrinketScaleStaminaDamage\n" +
"\n" +
"[Tier 6: Ashlands and Deep North]\n" +
"Weapons = SwordNiedhogg, THSwordSlayer, SwordDyrnwyn, AxeBerzerkr, StaffClusterbomb, StaffLightning, StaffRedTroll, StaffGreenRoots, MaceEldner, SpearSplitner, BowAshlands, VC_GoK, SwordNiedhoggNature, THSwordSlayerBlood, SwordNiedhoggBlood, SwordNiedhoggLightning, THSwordSlayerNature, THSwordSlayerLightning, AxeBerzerkrNature, AxeBerzerkrBlood, AxeBerzerkrLightning, BMP_BlazeArm, BMP_CharredTotem, BMP_ValkyrieTotem, BMP_FrostArm, BMP_VenomArm, BMP_AskvinTotem, MaceEldnerBlood, MaceEldnerLightning, MaceEldnerNature, Shovel, SpearSplitner_Lightning, SpearSplitner_Nature, SpearSplitner_Blood, BBH_Surtling_Bow, CrossbowRipper, CrossbowRipperBlood, BowAshlandsRoot, BowAshlandsBlood, BowAshlandsStorm, CrossbowRipperLightning, CrossbowRipperNature, SwordGold, SwordGold_FrostFire, SwordGold_BloodLightning, THSwordGold, THSwordGold_FrostFire, THSwordGold_BloodLightning, AxeGold, AxeGold_FrostFire, AxeGold_BloodLightning, BattleaxeGold, BattleaxeGold_FrostFire, BattleaxeGold_BloodLightning, KnifeGold, KnifeGold_FrostFire, KnifeGold_BloodLightning, FistGold, FistGold_FrostFire, FistGold_BloodLightning, StaffFrostOrbs, StaffOrbofAhri, StaffSpiritCaller, StaffThunderBlood, MaceGold, MaceGold_FrostFire, MaceGold_BloodLightning, SledgeGold, SledgeGold_FrostFire, SledgeGold_BloodLightning, AtgeirGold, AtgeirGold_FrostFire, AtgeirGold_BloodLightning, SpearGold, SpearGold_FrostFire, SpearGold_BloodLightning, BowGold, BowGold_FrostFire, BowGold_BloodLightning, CrossbowGold, CrossbowGold_FrostFire, CrossbowGold_BloodLightning\n" +
"Armor = ArmorFlametalChest, ArmorFlametalLegs, HelmetFlametal, ArmorAshlandsMediumChest, ArmorAshlandsMediumlegs, HelmetAshlandsMediumHood, ArmorMageChest_Ashlands, ArmorMageLegs_Ashlands, HelmetMage_Ashlands, CapeAsh, CapeAsksvin, BMR_CrimsonChest, BMR_CrimsonLegs, BMR_CrimsonHood, BMR_CrimsonCape, BackpackAshlands, ArmorDeepNorthHeavyChest, ArmorDeepNorthHeavylegs, HelmetDNHeavy, ArmorDeepNorthMediumChest, ArmorDeepNorthMediumlegs, HelmetDNMediumHood, ArmorDeepNorthMageChest, ArmorDeepNorthMagelegs, HelmetDNMage, CapeDeepNorth, CapeDeepNorthMage, BackpackDeepNorth\n" +
"Shields = ShieldFlametal, ShieldFlametalTower, ShieldGoldBuckler, ShieldGold, ShieldGoldTower\n" +
"Trinkets = TrinketFlametalEitr, TrinketFlametalStaminaHealth, TrinketBloodGoldHealth, TrinketBloodGoldStamina\n";
    }
}
