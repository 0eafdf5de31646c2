/*
 * Scales the rolled values of Epic Loot enchants by an item level and keeps that level on the
 * item, and resets class ability state when the local character changes. Register hooks Epic
 * Loot's API by reflection, and Epic Loot then calls OnChanged on each magic item change.
 * OnChanged reads the item's JSON, picks a level from the reason, rewrites the Effects values and
 * writes the JSON back through Apply. The Ragdoll and CharacterDrop patches set the shared Context
 * field to the dying creature's level while loot spawns and clear it afterwards, so a LootRoll
 * inside that window takes that level. After crafting, CheckUpgrade rescales items whose quality
 * rose, and LocalReset.Tick hands character changes to saved cooldowns and the reset routines;
 * Bind must run before anything here reads the config entries.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using ZallaRex.Paladin;
using UnityEngine;

namespace ZallaRex
{
    // Enchanted gear grows with its item level. Epic Loot writes each rolled
    // enchant into the item's data, and this rewrites those values:
    //   rolled value x (1 + Rate% x (item level - 1)), clamped to [1, Cap],
    //   rounded to 0.1.
    // An item's level and the values it was derived at are recorded on the
    // item, so values already derived are not scaled a second time.
    internal static class ItemLevel
    {
        /// <summary>
        /// Percent added to the factor per item level above 1; Factor treats negative values as 0.
        /// </summary>
        internal static ConfigEntry<float> Rate;
        /// <summary>
        /// Upper clamp for Factor; values below 1 act as 1.
        /// </summary>
        internal static ConfigEntry<float> MaxFactor;
        /// <summary>
        /// Item levels per quality step; the product is rounded to a whole level in Of and Crafted,
        /// so 1.5 over two steps gives 3.
        /// </summary>
        internal static ConfigEntry<float> QualityStep;
        /// <summary>
        /// Raw name:level text; Parse turns it into _materials only when the text differs from the
        /// copy last parsed.
        /// </summary>
        internal static ConfigEntry<string> Materials;
        /// <summary>
        /// Comma list of effect types that Scalable refuses to scale.
        /// </summary>
        internal static ConfigEntry<string> NoScale;

        /// <summary>
        /// These three keys live in the item's m_customData, are written together by Save, and are
        /// read by Of, OnChanged and CheckUpgrade.
        /// </summary>
        const string KLevel = "zallarex_ilvl";        // item level
        const string KQuality = "zallarex_ilvl_q";    // quality it was computed at
        const string KSig = "zallarex_ilvl_sig";      // derived values, to tell fresh effects apart
        /// <summary>
        /// Reflected API calls set by Register; OnChanged is only subscribed once both of them
        /// resolved.
        /// </summary>
        static MethodInfo _getJson, _applyJson;
        /// <summary>
        /// True while Apply writes JSON back, so a change notification raised by that write is
        /// ignored by OnChanged instead of scaling the values again.
        /// </summary>
        static bool _busy;
        /// <summary>
        /// Config texts last parsed into _materials and _noScale; a mismatch triggers a re-parse,
        /// and _materialsParsed also takes part in invalidating the level memos.
        /// </summary>
        static string _materialsParsed, _noScaleParsed;
        /// <summary>
        /// Material prefab name to level, compared case-insensitively; a name listed twice keeps
        /// the last value.
        /// </summary>
        static readonly Dictionary<string, int> _materials = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        static readonly HashSet<string> _noScale = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // The level of whatever is dropping loot right now, 0 when unknown.
        internal static int Context;

        // Memoised item levels by item name.
        static readonly Dictionary<string, int> _base = new Dictionary<string, int>();
        /// <summary>
        /// Guess results by item name, including 0 for kinds without a ladder.
        /// </summary>
        static readonly Dictionary<string, int> _guessed = new Dictionary<string, int>();

        // Per kind strength ladder of items whose materials are all known.
        static Dictionary<string, List<KeyValuePair<float, int>>> _known;
        /// <summary>
        /// The ObjectDB, material text and loot list version the memos were built against. _knownDb
        /// starts null and BaseLevel checks ObjectDB.instance for null first, so its first call
        /// always resets the memos.
        /// </summary>
        static ObjectDB _knownDb;
        static string _knownMats;
        static int _knownListVersion = -1;

        /// <summary>
        /// Captures the text between "Effects":[ and the first ] after it, using a lazy match.
        /// </summary>
        static readonly Regex EffectsArray = new Regex(@"""Effects""\s*:\s*\[(.*?)\]", RegexOptions.Singleline);
        /// <summary>
        /// Matches innermost {...} spans with no nested braces, so each effect object is expected
        /// to be flat.
        /// </summary>
        static readonly Regex EffectObj = new Regex(@"\{[^{}]*\}", RegexOptions.Singleline);
        static readonly Regex TypeRx = new Regex(@"""EffectType""\s*:\s*""([^""]*)""");
        /// <summary>
        /// Captures a number literal with sign and exponent; Rewrite parses it with the invariant
        /// culture.
        /// </summary>
        static readonly Regex ValueRx = new Regex(@"""EffectValue""\s*:\s*(-?[0-9.eE+-]+)");
        /// <summary>
        /// Matches a whole flat effect object whose type starts with ZallaRex_Rank_ and captures
        /// the rank name after that prefix.
        /// </summary>
        static readonly Regex RankEffect = new Regex(@"\{[^{}]*""EffectType""\s*:\s*""ZallaRex_Rank_([^""]*)""[^{}]*\}", RegexOptions.Singleline);
        /// <summary>
        /// Captures a JSON string value with escaped characters left as they are.
        /// </summary>
        static readonly Regex TextRx = new Regex(@"""Text""\s*:\s*""((?:[^""\\]|\\.)*)""");

        /// <summary>
        /// Creates the config entries; must run before any method here reads Rate, MaxFactor,
        /// QualityStep, Materials or NoScale.
        /// </summary>
        internal static void Bind(ConfigFile cfg)
        {
            Rate = cfg.Bind("11 - Item level", "Enchant growth per item level (percent)", 1f,
                "Each item level makes an Epic Loot item's enchant values this much bigger than Epic Loot's own roll (item level 1 = Epic Loot's numbers; level 70 at 1% = x1.69).");
            MaxFactor = cfg.Bind("11 - Item level", "Most enchant growth (multiplier)", 3f,
                "Enchant values never grow past this many times Epic Loot's roll.");
            QualityStep = cfg.Bind("11 - Item level", "Item levels per quality upgrade", 3f,
                "Upgrading an item's quality at the workbench raises its item level this much per step.");
            // Parse skips any entry without exactly one colon or with a level that is not an
            // integer.
            Materials = cfg.Bind("11 - Item level", "Crafted item levels by material",
                "Wood:1,Stone:1,Flint:1,LeatherScraps:1,DeerHide:1,Resin:1,Feathers:1,Bronze:10,Copper:10,Tin:10,TrollHide:10,RoundLog:10,FineWood:10,GreydwarfEye:10,BoneFragments:10,SurtlingCore:10,AncientSeed:10,Iron:25,Chain:25,Guck:25,Root:25,ElderBark:25,Ooze:25,Bloodbag:25,WitheredBone:25,Silver:40,WolfPelt:40,WolfFang:40,Obsidian:40,FreezeGland:40,DragonTear:40,Crystal:40,WolfHairBundle:40,BlackMetal:55,LinenThread:55,Needle:55,LoxPelt:55,Tar:55,YmirRemains:55,Eitr:70,Carapace:70,BlackCore:70,Wisp:70,YggdrasilWood:70,ScaleHide:70,Mandible:70,BlackMarble:70,Bilebag:70,Sap:70,FlametalNew:85,Flametal:85,AskHide:85,CharredBone:85,MorgenSinew:85,MorgenHeart:85,CelestialFeather:85,Blackwood:85,GemstoneRed:85,GemstoneBlue:85,GemstoneGreen:85,ProustitePowder:85,MoltenCore:85,Gold:85,GoldOre:85,FrostCore:85,Ice:85,FrozenFuel:85,Frostwood:85,BarkaBranch:85,MooseHide:85,MooseSinew:85,SealHide:85,SealBlubber:85,ElakingHairBundle:85,MoleClaws:85,NornThread:85,Leatherstraps:85,WrithanRoots:85,Voidplasm:85,OozeMork:85,CrownJewel:85,FrozenKingDrop:85,AncientGemstoneBlack:85,AncientGemstoneGreen:85,AncientGemstoneOrange:85,AncientGemstonePurple:85",
                "A crafted item's item level is the highest level among its recipe's materials (item:level, comma separated). Items with none of these are level 1.");
            NoScale = cfg.Bind("11 - Item level", "Enchants that never grow", "Indestructible,Weightless,Throwable,Waterproof,Glowing,DoubleJump,FeatherFall,Immovable,RemoveSpeedPenalty",
                "Epic Loot effect types left at their rolled value (on/off effects). ZallaRex ability ranks never grow either.");
        }

        /// <summary>
        /// Does nothing unless the Epic Loot plugin is loaded. The get and apply calls and the
        /// change listener are required, and the tooltip editor is optional. Failures are logged,
        /// never thrown.
        /// </summary>
        internal static void Register()
        {
            if (!Chainloader.PluginInfos.ContainsKey("randyknapp.mods.epicloot")) return;
            try
            {
                Type api = AccessTools.TypeByName("EpicLoot.API");
                if (api == null) { Plugin.Log.LogWarning("Item level: Epic Loot API not found."); return; }
                _getJson = AccessTools.Method(api, "GetMagicItemJson", new[] { typeof(ItemDrop.ItemData) });
                _applyJson = AccessTools.Method(api, "ApplyMagicItemJson", new[] { typeof(ItemDrop.ItemData), typeof(string) });
                MethodInfo add = AccessTools.Method(api, "AddMagicItemChangedListener", new[] { typeof(Action<ItemDrop.ItemData, string>) });
                MethodInfo tip = AccessTools.Method(api, "AddTooltipEditor", new[] { typeof(string), typeof(Func<ItemDrop.ItemData, string, string>) });
                if (_getJson == null || _applyJson == null || add == null)
                {
                    Plugin.Log.LogWarning("Item level: Epic Loot API is missing the item calls; item levels are off.");
                    return;
                }
                // From here on Epic Loot calls OnChanged on magic item changes.
                add.Invoke(null, new object[] { (Action<ItemDrop.ItemData, string>)OnChanged });
                // Registered only when the API offers it; item levels work without it.
                tip?.Invoke(null, new object[] { "local.LegacyOfTheEinherjar.itemlevel", (Func<ItemDrop.ItemData, string, string>)Tooltip });
                Plugin.Log.LogInfo("Item level: hooked into Epic Loot.");
            }
            catch (Exception e) { Plugin.Log.LogWarning("Item level: " + e.Message); }
        }

        /// <summary>
        /// Linear growth, then clamped: with Rate 1 and MaxFactor 3, level 1 gives 1, level 41
        /// gives 1 + 0.01 x 40 = 1.4, and level 250 would give 3.49 and clamps to 3. Levels below 1
        /// give 1.
        /// </summary>
        internal static float Factor(int ilvl) =>
            Mathf.Clamp(1f + Mathf.Max(0f, Rate.Value) / 100f * Mathf.Max(0, ilvl - 1), 1f, Mathf.Max(1f, MaxFactor.Value));

        /// <summary>
        /// Returns 0 when no level is recorded or it does not parse. Otherwise it returns the
        /// recorded level plus QualityStep for each quality gained since recording. For example,
        /// level 40 recorded at quality 1, now quality 3, step 3 gives 40 + RoundToInt(3 x 2) = 46.
        /// With no recorded quality the current one is used, so there is no bonus.
        /// </summary>
        internal static int Of(ItemDrop.ItemData item)
        {
            if (item?.m_customData == null || !item.m_customData.TryGetValue(KLevel, out string s) || !int.TryParse(s, out int lvl)) return 0;
            // Quality upgrades at the workbench raise it, nothing lowers it.
            int q = item.m_customData.TryGetValue(KQuality, out string qs) && int.TryParse(qs, out int qv) ? qv : item.m_quality;
            return lvl + Mathf.RoundToInt(QualityStep.Value * Mathf.Max(0, item.m_quality - q));
        }

        /// <summary>
        /// Rebuilds each lookup table only when its config text differs from the copy last parsed;
        /// null text parses as empty.
        /// </summary>
        static void Parse()
        {
            if (_materialsParsed != Materials.Value)
            {
                _materialsParsed = Materials.Value;
                _materials.Clear();
                foreach (string e in (Materials.Value ?? "").Split(','))
                {
                    string[] kv = e.Split(':');
                    // Names and levels are trimmed before use.
                    if (kv.Length == 2 && int.TryParse(kv[1].Trim(), out int v)) _materials[kv[0].Trim()] = v;
                }
            }
            if (_noScaleParsed != NoScale.Value)
            {
                _noScaleParsed = NoScale.Value;
                _noScale.Clear();
                foreach (string e in (NoScale.Value ?? "").Split(',')) if (e.Trim().Length > 0) _noScale.Add(e.Trim());
            }
        }

        // What a crafted item is worth: its base level (at least 1), raised
        // through QualityStep for each quality above the first.
        internal static int Crafted(ItemDrop.ItemData item)
        {
            // Example with step 3: base 25 at quality 3 gives 25 + 6 = 31. A base of 0, or a null
            // item, counts as 1, so a null item gives 1.
            return Mathf.Max(1, BaseLevel(item))
                + Mathf.RoundToInt(QualityStep.Value * Mathf.Max(0, (item is null ? 1 : item.m_quality) - 1));
        }

        // The item's own level before any quality: its tier when one is known,
        // and otherwise the strongest material in the recipe that makes it.
        // Memoised by name.
        internal static int BaseLevel(ItemDrop.ItemData item)
        {
            // Returns 0 without shared data or before ObjectDB exists, and such results are not
            // memoised.
            if (item?.m_shared == null || ObjectDB.instance == null) return 0;
            Parse();
            // A new ObjectDB instance, a changed material list or a new loot list version makes
            // the memos and the strength ladder stale, so all of them are dropped together.
            if (_knownDb != ObjectDB.instance || _knownMats != _materialsParsed || _knownListVersion != LootList.Version)
            {
                _known = null; _guessed.Clear(); _base.Clear();
                _knownDb = ObjectDB.instance; _knownMats = _materialsParsed; _knownListVersion = LootList.Version;
            }
            // The memo key is the shared m_name, so every item of one name gets one base level
            // whatever its own quality.
            if (_base.TryGetValue(item.m_shared.m_name, out int b)) return b;
            int lvl;
            try
            {
                // A tier from the loot list wins outright and skips the material search.
                int tier = LootList.TierOfItem(item, ZallarexLoot.TierCount);
                if (tier >= 0) { lvl = ZallarexLoot.TierLevel(tier); _base[item.m_shared.m_name] = lvl; return lvl; }

                // A result of 0 means there is no recipe, or no listed material at any depth.
                lvl = MaterialLevel(item, 0, out bool unknown);
                // Where any material was unknown, the strength ladder gets a
                // vote and the stronger reading wins.
                if (unknown || lvl <= 0)
                {
                    int g = Guess(item);
                    if (g > lvl) { lvl = g; Plugin.Log.LogInfo($"Item level: {item.m_dropPrefab?.name ?? item.m_shared.m_name} has materials ZallaRex doesn't know; level {lvl} from its strength."); }
                }
            }
            catch { lvl = 0; }
            // Failures memoise 0 too, so they are not retried until the memos reset.
            _base[item.m_shared.m_name] = lvl;
            return lvl;
        }

        // The strongest material in an item's recipe. An ingredient that is not
        // listed is weighed by its own recipe, up to a few levels deep.
        static int MaterialLevel(ItemDrop.ItemData item, int depth, out bool unknown)
        {
            unknown = false;
            // The depth cap stops recursion through long or cyclic recipe chains; hitting it
            // counts as unknown.
            if (item?.m_shared == null || depth > 3 || ObjectDB.instance == null) { unknown = true; return 0; }
            Recipe recipe = ObjectDB.instance.GetRecipe(item);
            // An item with no recipe is unknown, which is what sends uncraftable drops to Guess.
            if (recipe?.m_resources == null) { unknown = true; return 0; }
            int best = 0;
            foreach (Piece.Requirement r in recipe.m_resources)
            {
                if (r?.m_resItem == null) continue;
                // Listed materials match by prefab name and end the search for that ingredient.
                // Unlisted ones recurse into their own recipe, and any unknown leaf marks the
                // whole item unknown. For example, an unlisted ingredient made from Iron (25) and
                // Wood (1) contributes 25.
                if (_materials.TryGetValue(r.m_resItem.gameObject.name, out int v)) { best = Mathf.Max(best, v); continue; }
                best = Mathf.Max(best, MaterialLevel(r.m_resItem.m_itemData, depth + 1, out bool u));
                if (u) unknown = true;
            }
            return best;
        }

        // Each kind's ladder only compares against items of its own kind.
        static string Kind(ItemDrop.ItemData.SharedData s)
        {
            // Armour is split by slot and weapons by skill, so a helmet never compares with a
            // chest piece nor a sword with a bow. Other item types return null and get no ladder.
            switch (s.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.Shield: return "shield";
                case ItemDrop.ItemData.ItemType.Chest:
                case ItemDrop.ItemData.ItemType.Legs:
                case ItemDrop.ItemData.ItemType.Helmet:
                case ItemDrop.ItemData.ItemType.Shoulder: return "armor:" + s.m_itemType;
                case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                case ItemDrop.ItemData.ItemType.Bow:
                case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft: return "weapon:" + s.m_skillType;
                default: return null;
            }
        }

        // The number that tiers compare on for each kind: armour for armour,
        // block power for shields, damage for everything else.
        static float Strength(ItemDrop.ItemData.SharedData s)
        {
            switch (s.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.Shield: return s.m_blockPower;
                case ItemDrop.ItemData.ItemType.Chest:
                case ItemDrop.ItemData.ItemType.Legs:
                case ItemDrop.ItemData.ItemType.Helmet:
                case ItemDrop.ItemData.ItemType.Shoulder: return s.m_armor;
                // Weapons and every other type compare on the sum of all damage types.
                default: return s.m_damages.GetTotalDamage();
            }
        }

        // The item's level read from its strength against the crafted items of
        // the same kind: the highest ladder level at or below it, level 1 when
        // it is weaker than them all. Only items whose materials all resolve
        // take part in the ladder. Zero when the ladder has nothing to say
        // about the kind.
        static int Guess(ItemDrop.ItemData item)
        {
            ItemDrop.ItemData.SharedData s = item.m_shared;
            string kind = Kind(s);
            if (kind == null || ObjectDB.instance == null) return 0;
            if (_guessed.TryGetValue(s.m_name, out int cached)) return cached;
            // The ladder is built once per memo reset from every ObjectDB item that has a kind and
            // a fully known, non-zero material level; equal strengths just add more entries.
            if (_known == null)
            {
                _known = new Dictionary<string, List<KeyValuePair<float, int>>>();
                foreach (GameObject prefab in ObjectDB.instance.m_items)
                {
                    ItemDrop d = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                    if (d?.m_itemData?.m_shared == null) continue;
                    string k = Kind(d.m_itemData.m_shared);
                    if (k == null) continue;
                    int lvl = MaterialLevel(d.m_itemData, 0, out bool unknown);
                    if (lvl <= 0 || unknown) continue;
                    if (!_known.TryGetValue(k, out List<KeyValuePair<float, int>> list)) _known[k] = list = new List<KeyValuePair<float, int>>();
                    list.Add(new KeyValuePair<float, int>(Strength(d.m_itemData.m_shared), lvl));
                }
            }
            int ilvl = 0;
            if (_known.TryGetValue(kind, out List<KeyValuePair<float, int>> ladder) && ladder.Count > 0)
            {
                float strength = Strength(s);
                ilvl = 1;
                // Example ladder (20,10), (35,25), (50,40): strength 40 gives 25, strength 15
                // gives 1, strength 60 gives 40.
                foreach (KeyValuePair<float, int> kv in ladder) if (strength >= kv.Key) ilvl = Mathf.Max(ilvl, kv.Value);
            }
            _guessed[s.m_name] = ilvl;
            return ilvl;
        }

        /// <summary>
        /// Rank effects and configured types never scale. Otherwise a value scales when it is above
        /// 1 or not a whole number: 0.5 and 2 scale, while 1, 0 and -3 stay as they are.
        /// </summary>
        static bool Scalable(string type, float value)
        {
            if (string.IsNullOrEmpty(type) || type.StartsWith("ZallaRex_Rank_", StringComparison.Ordinal) || _noScale.Contains(type)) return false;
            return value > 1.0001f || Mathf.Abs(value - Mathf.Round(value)) >= 0.0001f;
        }

        /// <summary>
        /// Applies f to each effect value in order and splices changed values back at their exact
        /// positions. The index passed to f counts every matched object, parsed or not, while
        /// sigOut only gets a type=value entry, holding the value after f, for each parsed one.
        /// </summary>
        static string Rewrite(string json, Func<string, int, float, float> f, List<string> sigOut)
        {
            Match block = EffectsArray.Match(json);
            // With no Effects array the JSON comes back unchanged and sigOut stays empty.
            if (!block.Success) return json;
            int i = 0;
            string inner = EffectObj.Replace(block.Groups[1].Value, m =>
            {
                string obj = m.Value;
                Match t = TypeRx.Match(obj), v = ValueRx.Match(obj);
                if (!t.Success || !v.Success || !float.TryParse(v.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out float s)) { i++; return obj; }
                float nv = f(t.Groups[1].Value, i, s);
                sigOut?.Add(t.Groups[1].Value + "=" + nv.ToString("0.###", CultureInfo.InvariantCulture)); i++;
                // Unchanged values keep their original text. Changed ones are written with at most
                // three decimals in the invariant culture, so 12.3456 becomes 12.346.
                return Mathf.Abs(nv - s) < 0.00001f ? obj : obj.Substring(0, v.Groups[1].Index) + nv.ToString("0.###", CultureInfo.InvariantCulture) + obj.Substring(v.Groups[1].Index + v.Groups[1].Length);
            });
            Group g = block.Groups[1];
            // Only the first Effects array is rewritten; the text around it is kept.
            return json.Substring(0, g.Index) + inner + json.Substring(g.Index + g.Length);
        }

        // One decimal rounding.
        static float Round(float v) => Mathf.Round(v * 10f) / 10f;

        /// <summary>
        /// Creates custom data when it is absent. The stored quality lets Of add later upgrade
        /// steps, and the signature lets OnChanged recognise values it already derived.
        /// </summary>
        static void Save(ItemDrop.ItemData item, int ilvl, List<string> sig)
        {
            if (item.m_customData == null) item.m_customData = new Dictionary<string, string>();
            item.m_customData[KLevel] = ilvl.ToString(CultureInfo.InvariantCulture);
            item.m_customData[KQuality] = item.m_quality.ToString(CultureInfo.InvariantCulture);
            item.m_customData[KSig] = string.Join("|", sig);
        }

        /// <summary>
        /// Reasons LootRoll, Enchant and Augment scale values; any other reason only refreshes the
        /// signature at the recorded level. Errors are logged only when debug logging is on.
        /// </summary>
        static void OnChanged(ItemDrop.ItemData item, string reason)
        {
            if (_busy || item == null) return;
            try
            {
                Parse();
                string json = _getJson.Invoke(null, new object[] { item }) as string;
                if (string.IsNullOrEmpty(json)) return;
                int have = Of(item);

                // A rolled loot item takes the level of what dropped it, or
                // keeps the level it already has.
                int ilvl;
                // Context is non-zero only while the drop patches have a creature's loot spawning.
                if (reason == "LootRoll")
                {
                    // With Context 0 and nothing recorded, have is 0 and the check below leaves
                    // the roll unscaled.
                    ilvl = Context > 0 ? Context : have;
                }
                else if (reason == "Enchant" || reason == "Augment")
                {
                    // An item with nothing recorded comes out at its own
                    // crafted level.
                    ilvl = have > 0 ? have : Crafted(item);
                }
                else
                {
                    // Anything else only re-records the current values at the
                    // level already recorded.
                    if (have <= 0) return;
                    // Rewriting with the identity only collects the signature, and the JSON is not
                    // applied. The present values stay as they are but count as already derived.
                    List<string> keep = new List<string>();
                    Rewrite(json, (t, i, v) => v, keep);
                    Save(item, have, keep);
                    return;
                }
                if (ilvl <= 0) return;
                // The old signature is used only when a level is recorded; without one every
                // effect is treated as fresh.
                string[] old = item.m_customData != null && item.m_customData.TryGetValue(KSig, out string s0) && have > 0 ? s0.Split('|') : new string[0];
                float after = Factor(ilvl);
                List<string> sig = new List<string>();
                string outJson = Rewrite(json, (t, i, v) =>
                {
                    if (!Scalable(t, v)) return v;
                    // Already derived at this value exactly: scaling it again
                    // would stack.
                    if (i < old.Length && old[i] == t + "=" + v.ToString("0.###", CultureInfo.InvariantCulture)) return v;
                    // Example at level 41 with Rate 1, a factor of 1.4: a rolled 7 becomes 9.8,
                    // and a rolled 3.33 gives 4.662, which rounds to 4.7.
                    return Round(v * after);
                }, sig);
                // The signature holds the scaled values, so a later notification at the same level
                // recognises them and leaves them.
                Save(item, ilvl, sig);
                Apply(item, outJson);
            }
            catch (Exception e) { if (Plugin.DebugLog.Value) Plugin.Log.LogWarning("Item level: " + e.Message); }
        }

        /// <summary>
        /// _busy is reset in finally, so an exception from the API cannot leave OnChanged switched
        /// off.
        /// </summary>
        static void Apply(ItemDrop.ItemData item, string json)
        {
            _busy = true;
            try { _applyJson.Invoke(null, new object[] { item, json }); }
            finally { _busy = false; }
        }

        // Makes an already scaled item match the level a quality step now gives
        // it, so upgrading at the workbench is visibly a step up.
        internal static void CheckUpgrade(ItemDrop.ItemData item)
        {
            // Only items with both level and quality recorded, and a quality now above the
            // recorded one, are touched.
            if (item?.m_customData == null || _getJson == null) return;
            if (!item.m_customData.TryGetValue(KLevel, out string s) || !int.TryParse(s, out int from)) return;
            if (!item.m_customData.TryGetValue(KQuality, out string qs) || !int.TryParse(qs, out int atQ)) return;
            if (item.m_quality <= atQ) return;
            try
            {
                Parse();
                int to = Of(item);
                // The rolled value is not kept, so values move by the ratio of the two factors.
                // With Rate 1, going from 40 (1.39) to 46 (1.45) gives a ratio of about 1.043, so
                // 9.8 becomes 10.2. When both factors sit at the cap the ratio is 1.
                float ratio = Factor(to) / Factor(from);
                string json = _getJson.Invoke(null, new object[] { item }) as string;
                if (string.IsNullOrEmpty(json)) return;
                List<string> sig = new List<string>();
                // Every scalable value is rescaled here, with no signature check as in OnChanged.
                string outJson = Rewrite(json, (t, i, v) => Scalable(t, v) ? Round(v * ratio) : v, sig);
                // Recording the current quality makes a repeat call at that quality return early.
                Save(item, to, sig);
                Apply(item, outJson);
            }
            catch (Exception e) { if (Plugin.DebugLog.Value) Plugin.Log.LogWarning("Item level upgrade: " + e.Message); }
        }

        // Rank effects that belong to another class than the character's own
        // are shown in red, and the item's level is added after the header.
        static string Tooltip(ItemDrop.ItemData item, string data)
        {
            // Returns null for empty data and whenever nothing changed.
            if (string.IsNullOrEmpty(data)) return null;
            string outJson = RankEffect.Replace(data, m =>
            {
                // Ranks with no known class are left alone, and so are ranks of the current
                // character's class.
                string group = EpicLootStats.ClassOfRank(m.Groups[1].Value);
                if (group == null || (Progress.Current != null && Progress.Current.Id == group)) return m.Value;
                // Only the first Text field in the effect is coloured.
                return TextRx.Replace(m.Value, x => "\"Text\":\"<color=#ff5050>" + x.Groups[1].Value + "</color>\"", 1);
            });
            int itemLevel = Of(item);
            if (itemLevel > 0)
            {
                string block = "{\"Anchor\":\"AfterHeader\",\"Text\":\"<color=#ffd56a>Item Level " + itemLevel + "</color>\"}";
                // The level line goes first in the first Extra array, and the comma is added only
                // when that array already has entries. With no Extra array no level line is added.
                int e = outJson.IndexOf("\"Extra\":[", StringComparison.Ordinal);
                if (e >= 0)
                {
                    // 9 is the length of "Extra":[, so after points just past the bracket.
                    int after = e + 9;
                    bool empty = after < outJson.Length && outJson[after] == ']';
                    outJson = outJson.Substring(0, after) + block + (empty ? "" : ",") + outJson.Substring(after);
                }
            }
            return outJson == data ? null : outJson;
        }
    }

    /// <summary>
    /// Priority 800 puts this prefix ahead of prefixes at default priority, and Priority.Last runs
    /// the clear after other postfixes.
    /// </summary>
    [HarmonyPatch(typeof(Ragdoll), "SpawnLoot")]
    internal static class ItemLevelRagdollPatch
    {
        [HarmonyPriority(800)]
        static void Prefix(Ragdoll __instance)
        {
            try
            {
                ZNetView view = __instance.GetComponent<ZNetView>();
                // Reads the networked object's "level" int, 0 when it is missing or the view is
                // invalid.
                int lvl = view != null && view.IsValid() ? view.GetZDO().GetInt("level", 0) : 0;
                // Example: level 3 gives Context 2 and level 1 gives 1, while 0 stays 0, meaning
                // unknown.
                ItemLevel.Context = lvl <= 0 ? 0 : Mathf.Max(1, lvl - 1);
            }
            catch { ItemLevel.Context = 0; }
        }

        [HarmonyPriority(Priority.Last)]
        static void Postfix() => ItemLevel.Context = 0;
    }

    [HarmonyPatch(typeof(CharacterDrop), "OnDeath")]
    internal static class ItemLevelDropPatch
    {
        /// <summary>
        /// Reads CharacterDrop's private m_character field.
        /// </summary>
        static readonly AccessTools.FieldRef<CharacterDrop, Character> Who =
            AccessTools.FieldRefAccess<CharacterDrop, Character>("m_character");

        // Character drops use the creature's own level, same as ragdolls do.
        [HarmonyPriority(800)]
        static void Prefix(CharacterDrop __instance)
        {
            // A missing character gives 0, and any present one gives at least 1.
            try { Character c = Who(__instance); ItemLevel.Context = c != null ? Mathf.Max(1, c.GetLevel() - 1) : 0; }
            catch { ItemLevel.Context = 0; }
        }

        [HarmonyPriority(Priority.Last)]
        static void Postfix() => ItemLevel.Context = 0;
    }

    [HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
    internal static class ItemLevelUpgradePatch
    {
        /// <summary>
        /// Checks every inventory item after each crafting action; CheckUpgrade returns early for
        /// items whose quality did not rise, and errors are swallowed.
        /// </summary>
        static void Postfix(Player player)
        {
            try
            {
                Inventory inv = player != null ? player.GetInventory() : null;
                if (inv == null) return;
                foreach (ItemDrop.ItemData i in inv.GetAllItems()) ItemLevel.CheckUpgrade(i);
            }
            catch { }
        }
    }

    // Per character cooldown state: ability cooldowns are reset whenever the
    // local character changes.
    internal static class LocalReset
    {
        /// <summary>
        /// Local player last seen by Tick, compared by reference.
        /// </summary>
        static Player _seen;

        /// <summary>
        /// Acts only when the local player reference changes. Saved cooldowns hear of the departing
        /// and arriving player first, and a reset follows only when a character was present before,
        /// so the first character after none triggers none.
        /// </summary>
        internal static void Tick()
        {
            Player current = Player.m_localPlayer;
            if (current == _seen) return;
            bool hadCharacter = _seen != null;
            Player departing = _seen;
            _seen = current;
            // A failure in saved cooldowns is logged and does not stop the reset.
            try { SavedCooldowns.OnPlayerChanged(departing, current); }
            catch (Exception e) { Plugin.Log.LogWarning("Saved cooldowns: " + e.Message); }
            if (hadCharacter) ResetAll();
        }

        /// <summary>
        /// Every reset goes through Run, so one failing ability does not stop the rest.
        /// </summary>
        internal static void ResetAll()
        {
            Run("Holy Lance", ZallaRex.Paladin.PalLance.Reset);
            Run("Light's Hammer", ZallaRex.Paladin.PalHammer.Reset);
            Run("Paladin zones and aura", ZallaRex.Paladin.PalActives.Reset);
            Run("Conviction", ZallaRex.Paladin.PalConviction.Clear);
            Run("Blizzard", ZallaRex.Mage.BlizzardController.Reset);
            Run("Fire Tornado", ZallaRex.Mage.FireTornadoController.Reset);
            Run("Charge", ZallaRex.Warrior.ChargeController.Reset);
            Run("Earthquake", ZallaRex.Warrior.EarthquakeController.Reset);
            Run("Thunderous Execution", ZallaRex.Warrior.ExecutionController.Reset);
            Run("Leap", ZallaRex.Warrior.LeapController.Reset);
            Run("Whirlwind", ZallaRex.Warrior.WhirlwindController.Reset);
        }

        /// <summary>
        /// Logs a failure with the ability's name instead of letting it propagate.
        /// </summary>
        static void Run(string what, Action reset)
        {
            try { reset(); }
            catch (Exception e) { Plugin.Log.LogWarning("Reset " + what + ": " + e.Message); }
        }
    }
}
