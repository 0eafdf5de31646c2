/*
 * Turns skill levels into gathering, farming, fishing, crafting, cooking, forging and alchemy
 * bonuses by hooking game methods with Harmony prefixes and postfixes. Register creates the buff
 * ids and unlock descriptions, and Patch installs the hooks; both return at once when
 * ZallarexSkills.On is false. Bonuses on items are written as string tags in the item's customData
 * when it is crafted or picked up, and the stat postfixes read them back. Bonuses on plants,
 * fermenters and built pieces are stored on their ZDO so every client reads the same value.
 * Several prefix and postfix pairs briefly change shared data, such as status effects,
 * fermentation duration and conversion counts, and put it back afterwards. Tick adds up
 * Time.deltaTime, so it relies on being called once per frame.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace ZallaRex
{
    internal static class ProfessionBonuses
    {
        // Item tags (customData) stamped by the profession bonuses.
        internal const string KDurability = "zallarex_dur";
        /// <summary>
        /// Value 1 when set; DamagePost, ArmorPost and BlockPowerPost multiply the item's result by
        /// 1.2 while it is present.
        /// </summary>
        internal const string KMasterwork = "zallarex_mw";
        /// <summary>
        /// Value 1 when set; WeightPost halves the weight and MovementPost halves the item's
        /// slowdown.
        /// </summary>
        internal const string KLight = "zallarex_lw";
        /// <summary>
        /// Holds floor(Cooking / 10) at stamping time; each step adds 5% to food stats in
        /// UpdateFoodPost, so level 47 gives 4 steps and +20%.
        /// </summary>
        internal const string KCooked = "zallarex_ct";
        /// <summary>
        /// Holds the same floor(Cooking / 10), but is only written from level 25; EatFoodPost
        /// stretches burn time by 5% per step.
        /// </summary>
        internal const string KHearty = "zallarex_cd";
        /// <summary>
        /// Value 1 on a Perfect roll: +25% food stats in UpdateFoodPost and the Well Fed buff when
        /// the food is eaten.
        /// </summary>
        internal const string KPerfect = "zallarex_pf";
        /// <summary>
        /// Value 1 when the Perfect roll happened at Cooking 100; UpdateFoodPost heals while any
        /// eaten food carries it.
        /// </summary>
        internal const string KMasterChef = "zallarex_mc";
        /// <summary>
        /// Holds floor(Alchemy / 10); ConsumePre scales the drink's effect by 5% per step.
        /// </summary>
        internal const string KBrewed = "zallarex_pt";

        /// <summary>
        /// Buff ids returned by SkillEffects.Buff. They keep their default 0 when Register returns
        /// early, and every SkillEffects call in this class passes them through.
        /// </summary>
        private static int Earthsplitter;
        private static int WellFed;
        private static int MasterChef;
        private static int Warmth;

        // Bonus drop rolls, one per felled tree or mined rock.
        private static readonly ConditionalWeakTable<object, Roll> _rolls = new ConditionalWeakTable<object, Roll>();

        private static Player Me => Player.m_localPlayer;
        private static float L(Skills.SkillType t) => ZallarexSkills.Level(t);
        /// <summary>
        /// True only when the skill system is on, a local player exists, the skill is not None, and
        /// the player's level reaches the threshold. The None test keeps Forging and Alchemy
        /// bonuses off when CraftingSkills gives None for them.
        /// </summary>
        private static bool At(Skills.SkillType t, int level) => ZallarexSkills.On && Me != null && t != Skills.SkillType.None && L(t) >= level;
        /// <summary>
        /// Rounds randomly so the average equals v: 2.25 gives 2 three times in four and 3 once in
        /// four, and 0.75 gives 1 with 75% chance and 0 otherwise.
        /// </summary>
        private static int RoundRandom(float v) => Mathf.FloorToInt(v) + (UnityEngine.Random.value < v - Mathf.Floor(v) ? 1 : 0);

        private static Skills.SkillType Wood => Skills.SkillType.WoodCutting;
        private static Skills.SkillType Mine => Skills.SkillType.Pickaxes;
        private static Skills.SkillType Fish => Skills.SkillType.Fishing;
        private static Skills.SkillType Farm => Skills.SkillType.Farming;
        private static Skills.SkillType Crafting => Skills.SkillType.Crafting;
        private static Skills.SkillType Cooking => Skills.SkillType.Cooking;
        /// <summary>
        /// Forging and Alchemy come from CraftingSkills and can be None, so Register only lists
        /// their unlocks when they are set.
        /// </summary>
        private static Skills.SkillType Forging => CraftingSkills.Forging;
        private static Skills.SkillType Alchemy => CraftingSkills.Alchemy;

        /// <summary>
        /// Creates the four buffs, lists every unlock with SkillUnlocks and adds the falling-tree
        /// handler. The unlock thresholds are display text only; the At checks and level tests
        /// further down are separate, so changing a number in one place does not change the other.
        /// </summary>
        internal static void Register()
        {
            // With the skill system off, no buff, unlock or hit handler is registered, and Patch
            // also installs no hooks.
            if (!ZallarexSkills.On) return;
            Earthsplitter = SkillEffects.Buff("earthsplitter", "Earthsplitter", "dmg_earth");
            WellFed = SkillEffects.Buff("wellfed", "Well Fed", "dmg_nature");
            MasterChef = SkillEffects.Buff("masterchef", "Master Chef", "dmg_nature");
            Warmth = SkillEffects.Buff("liquidwarmth", "Liquid Warmth", "dmg_fire");
            // Each call passes a skill, the level it unlocks at, a display name and a description.
            SkillUnlocks.Add(Wood, 25, "Steady Swing", "Chopping wears your axe 0.5% less per Woodcutting level.");
            SkillUnlocks.Add(Wood, 50, "Sweet Spot", "Each hit on a tree has a 50% chance to deal double chop damage.");
            SkillUnlocks.Add(Wood, 75, "Clean Cuts", "Trees you fell have a 25% chance to drop 25% to 50% more wood.");
            SkillUnlocks.Add(Wood, 100, "Deforester", "Felled trees hit other trees 4x as hard; trees falling on you hurt 90% less.");
            SkillUnlocks.Add(Mine, 25, "Steady Strike", "Mining wears your pickaxe 0.5% less per Mining level.");
            SkillUnlocks.Add(Mine, 50, "Weak Point", "Each hit on rock or ore has a 10% chance to deal triple damage.");
            SkillUnlocks.Add(Mine, 75, "Motherlode", "Rocks and veins have a 25% chance to drop 25% to 50% more ore.");
            SkillUnlocks.Add(Mine, 100, "Earthsplitter", "Every fifth pickaxe hit deals five times the damage.");
            SkillUnlocks.Add(Fish, 25, "Irresistible Bait", "Fish are 25% more likely to go for your float.");
            SkillUnlocks.Add(Fish, 50, "Fast Reel", "You reel fish in 25% faster.");
            SkillUnlocks.Add(Fish, 75, "Double Catch", "10% chance to land a second fish.");
            SkillUnlocks.Add(Fish, 100, "Golden Hook", "A catch that comes up a quality higher can come up two higher (20%).");
            SkillUnlocks.Add(Farm, 10, "Harvest Insight", "Looking at a plant shows how long it has left to grow.");
            SkillUnlocks.Add(Farm, 25, "Green Thumb", "Crops you plant grow 0.5% faster per Farming level.");
            SkillUnlocks.Add(Farm, 40, "Adaptive Farming", "Crops you plant grow in any biome.");
            SkillUnlocks.Add(Farm, 50, "Row Planter", "Plant a grid of seeds at once (2x2, growing to 5x5 at 100).");
            SkillUnlocks.Add(Farm, 75, "Bountiful Harvest", "Each crop has a 0.5% chance per level for one more.");
            SkillUnlocks.Add(Farm, 100, "Prosperous Fields", "Every crop you harvest gives one more.");
            SkillUnlocks.Add(Crafting, 25, "Craftsman", "Gear you craft lasts longer and pieces you build are sturdier.");
            SkillUnlocks.Add(Crafting, 50, "Bulk Crafter", "Crafting stacked items gives 25% more.");
            SkillUnlocks.Add(Crafting, 75, "Efficient Work", "Material refunds give back 50% instead of 30%.");
            SkillUnlocks.Add(Crafting, 100, "Masterwork", "Gear you craft gets +20% damage and armor, and sometimes a quality level more.");
            if (Forging != Skills.SkillType.None)
            {
                SkillUnlocks.Add(CraftingSkills.Forging, 25, "Tempered", "Gear you forge has 0.5% more durability per Forging level.");
                SkillUnlocks.Add(CraftingSkills.Forging, 50, "Master Smith", "Your forge and black forge count as one level higher.");
                SkillUnlocks.Add(CraftingSkills.Forging, 75, "Lightweight", "Gear you forge weighs 50% less and slows you half as much.");
                SkillUnlocks.Add(CraftingSkills.Forging, 100, "Masterwork Smithing", "Gear you forge gets +20% damage, armor or block power, and sometimes a quality level more.");
            }
            SkillUnlocks.Add(Skills.SkillType.Cooking, 10, "Quality Catch", "Recipes with a whole fish make one more per quality level above 1.");
            SkillUnlocks.Add(Skills.SkillType.Cooking, 25, "Hearty Meals", "Food you cook lasts 5% longer per 10 Cooking levels.");
            SkillUnlocks.Add(Skills.SkillType.Cooking, 50, "Perfect Meal", "Food you cook can come out Perfect: +25% stats and Well Fed.");
            SkillUnlocks.Add(Skills.SkillType.Cooking, 75, "Resourceful Chef", "Cauldron food uses half the ingredients.");
            SkillUnlocks.Add(Skills.SkillType.Cooking, 100, "Master Chef", "Perfect food is more common and heals 1 health per second.");
            if (Alchemy != Skills.SkillType.None)
            {
                SkillUnlocks.Add(CraftingSkills.Alchemy, 25, "Lasting Infusion", "Meads and potions you drink last 0.5% longer per Alchemy level, and weapon coatings you apply last 1 more hit per 25 levels.");
                SkillUnlocks.Add(CraftingSkills.Alchemy, 50, "Liquid Warmth", "Drinking a mead or potion keeps the cold off for 5 minutes.");
                SkillUnlocks.Add(CraftingSkills.Alchemy, 75, "Master Distiller", "Fermenters you fill give 2 more meads.");
                SkillUnlocks.Add(CraftingSkills.Alchemy, 100, "Concentrated Essence", "Weapon oils you apply and ammo you infuse get +25% coating damage, on top of the oil's Potion strength.");
            }

            // Runs for hits aimed at the local player; only tree-type hits at Woodcutting 100 are
            // changed, to 10% damage and no stagger.
            SkillEffects.BeforeHitOnMe.Add(h =>
            {
                if (At(Wood, 100) && h.m_hitType == HitData.HitType.Tree)
                {
                    // Trees falling on you hurt little, and can't knock you down.
                    h.ApplyModifier(0.1f);
                    h.m_staggerMultiplier = 0f;
                }
            });
        }

        /// <summary>
        /// Called with the attacker's Woodcutting level; from 50 a coin flip doubles only the chop
        /// part of the damage and leaves other damage types alone.
        /// </summary>
        internal static void OnWoodHit(HitData hit, float lvl)
        {
            if (lvl >= 50f && UnityEngine.Random.value < 0.5f) hit.m_damage.m_chop *= 2f;
        }

        /// <summary>
        /// One counter and timestamp shared by all rocks, so Earthsplitter's every-fifth count runs
        /// across targets and only resets after a 10 second pause.
        /// </summary>
        private static int _mineHits;
        private static float _lastMineHit;

        /// <summary>
        /// Weak Point and Earthsplitter stack by multiplication: a fifth hit that also wins the 10%
        /// roll deals 3 × 5 = 15 times pickaxe damage. Below level 100 only the triple roll applies
        /// and the counter is left alone.
        /// </summary>
        internal static void OnMineHit(HitData hit, float lvl)
        {
            if (lvl >= 50f && UnityEngine.Random.value < 0.1f) hit.m_damage.m_pickaxe *= 3f;
            if (lvl < 100f) return;
            // A gap of more than 10 seconds since the last hit sets the count to 0, so the hit
            // being handled becomes hit 1.
            if (UnityEngine.Time.time - _lastMineHit > 10f) _mineHits = 0;
            _lastMineHit = UnityEngine.Time.time;
            _mineHits++;
            // Hits 5, 10, 15 and so on get ×5. After hit 1 the buff shows 5 - 1 = 4 hits to go,
            // after hit 4 it shows 1, and after the fifth hit 5 % 5 = 0, so it shows 5 again.
            if (_mineHits % 5 == 0) hit.m_damage.m_pickaxe *= 5f;
            // The 10 second duration matches the reset window, so the buff fades about when the
            // counter would reset. Apply can return null, so the stack count is only set on a
            // returned effect.
            var s = SkillEffects.Apply(Earthsplitter, 10f, 0, 5, "Hits until a 5x strike", 0f);
            if (s != null) s.Stacks = Mathf.Max(1, 5 - _mineHits % 5);
        }

        /// <summary>
        /// Returns a drop multiplier for a felled tree or broken rock, kept for each source object.
        /// Hits with no data, no source, a hit skill level below 75, or a skill other than
        /// Woodcutting or Pickaxes get 1.
        /// </summary>
        internal static float LuckyDrops(HitData hit, object source)
        {
            // The level comes from the hit's own m_skillLevel, not from the local player's skill.
            if (hit == null || source == null || hit.m_skillLevel < 75f) return 1f;
            if (hit.m_skill != Wood && hit.m_skill != Mine) return 1f;
            Roll r;
            // The first query for a source rolls once and caches the result, so later queries
            // about the same tree or rock agree. The weak table drops entries once the source
            // object is collected.
            if (!_rolls.TryGetValue(source, out r))
            {
                // 25% of sources get 1 plus a random 0.25 to 0.5, so between 1.25 and 1.5; the
                // rest get exactly 1.
                r = new Roll { Mult = UnityEngine.Random.value < 0.25f ? 1f + UnityEngine.Random.Range(0.25f, 0.5f) : 1f };
                _rolls.Add(source, r);
            }
            return r.Mult;
        }

        /// <summary>
        /// A class wrapper around the multiplier, because ConditionalWeakTable only holds
        /// reference-type values.
        /// </summary>
        private sealed class Roll
        {
            public float Mult;
        }

        /// <summary>
        /// Reads a numeric tag. A null item, no customData, a missing key or an unparsable value
        /// all give 0, and every caller treats 0 or less as "no bonus".
        /// </summary>
        internal static float Tag(ItemDrop.ItemData item, string key)
        {
            string raw;
            if (item?.m_customData == null || !item.m_customData.TryGetValue(key, out raw)) return 0f;
            // Invariant culture: a "1,05" written on a German locale must not read back 0 on an English one.
            float v;
            return float.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : 0f;
        }

        /// <summary>
        /// Creates customData on first use and overwrites any earlier value for the key. The write
        /// uses invariant culture so Tag parses it the same way on any locale.
        /// </summary>
        internal static void SetTag(ItemDrop.ItemData item, string key, float value)
        {
            if (item == null) return;
            if (item.m_customData == null) item.m_customData = new Dictionary<string, string>();
            item.m_customData[key] = value.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Empty marker stored in a weak table so each fishing float and fish is boosted only once,
        /// while destroyed objects can still be collected.
        /// </summary>
        private sealed class Marked { }
        private static readonly ConditionalWeakTable<object, Marked> _marked = new ConditionalWeakTable<object, Marked>();

        /// <summary>
        /// Reflection handles to members these hooks need. Any of them can be null if lookup fails,
        /// so every use is guarded by ?. or a null test before calling.
        /// </summary>
        private static readonly FieldInfo FRecipe = AccessTools.Field(typeof(InventoryGui), "m_craftRecipe");
        private static readonly FieldInfo FUpgrade = AccessTools.Field(typeof(InventoryGui), "m_craftUpgradeItem");
        private static readonly FieldInfo FFoods = AccessTools.Field(typeof(Player), "m_foods");
        private static readonly FieldInfo FFermView = AccessTools.Field(typeof(Fermenter), "m_nview");
        private static readonly MethodInfo MFloatOwner = AccessTools.Method(typeof(FishingFloat), "GetOwner");
        private static readonly FieldInfo FPlantView = AccessTools.Field(typeof(Plant), "m_nview");
        private static readonly FieldInfo FPlantStatus = AccessTools.Field(typeof(Plant), "m_status");
        private static readonly MethodInfo MGrowTime = AccessTools.Method(typeof(Plant), "GetGrowTime");
        private static readonly MethodInfo MSincePlanted = AccessTools.Method(typeof(Plant), "TimeSincePlanted");
        private static readonly MethodInfo MBuildStamina = AccessTools.Method(typeof(Player), "GetBuildStamina");
        private static readonly FieldInfo FWntView = AccessTools.Field(typeof(WearNTear), "m_nview");
        /// <summary>
        /// ZDO key on a built piece holding its health multiplier, written by PlacePost and read by
        /// WearAwakePost.
        /// </summary>
        private const string KSturdy = "zallarex_hp";

        internal static bool IsCauldronPublicGuard => false;

        /// <summary>
        /// A station counts as a cauldron only by its m_name token; a null station is never one.
        /// </summary>
        private static bool IsCauldron(CraftingStation s) => s != null && s.m_name == "$piece_cauldron";

        // What the crafting window had selected before the game crafted it.
        private struct CraftSnap
        {
            /// <summary>
            /// False when CraftPre bailed out or threw, which makes CraftPost do nothing.
            /// </summary>
            public bool Active;
            public Recipe Recipe;
            public CraftingStation Station;
            public ItemDrop.ItemData Upgrade;
            /// <summary>
            /// Quality of the item being upgraded before crafting, so CraftPost can tell whether
            /// the upgrade went through.
            /// </summary>
            public int UpgradeQuality;
            /// <summary>
            /// Item objects present before crafting; any item not in this set afterwards counts as
            /// newly made.
            /// </summary>
            public HashSet<ItemDrop.ItemData> Before;
            /// <summary>
            /// Fish counts by quality before crafting, compared by QualityCatch afterwards to see
            /// which fish were used.
            /// </summary>
            public Dictionary<int, int> FishBefore;
        }

        /// <summary>
        /// Harmony prefix on InventoryGui.DoCrafting. The out __state hands the snapshot to
        /// CraftPost; if anything throws, the state stays default and CraftPost skips all bonuses.
        /// </summary>
        private static void CraftPre(InventoryGui __instance, out CraftSnap __state)
        {
            __state = default(CraftSnap);
            try
            {
                var p = Me;
                var r = FRecipe?.GetValue(__instance) as Recipe;
                // No local player or no selected recipe item means nothing to snapshot, and the
                // state stays inactive.
                if (p == null || r?.m_item == null) return;
                var upgrade = FUpgrade?.GetValue(__instance) as ItemDrop.ItemData;
                __state = new CraftSnap
                {
                    Active = true,
                    Recipe = r,
                    Station = p.GetCurrentCraftingStation(),
                    Upgrade = upgrade,
                    UpgradeQuality = upgrade != null ? upgrade.m_quality : 0,
                    Before = new HashSet<ItemDrop.ItemData>(p.GetInventory().GetAllItems()),
                    FishBefore = FishCounts(p.GetInventory(), r)
                };
            }
            catch { }
        }

        // Snapshot the inventory's fish amounts so a crafted food's quality
        // result yields the extra fish.
        private static Dictionary<int, int> FishCounts(Inventory inv, Recipe r)
        {
            // Maps fish quality to total stack count for every inventory stack whose name matches
            // a fish the recipe needs. Counts from different fish kinds add up under the same
            // quality key.
            var d = new Dictionary<int, int>();
            if (r?.m_resources == null) return d;
            // Count every fish of every quality the recipe uses.
            foreach (var req in r.m_resources)
            {
                // Only requirements whose item type is Fish count; other ingredients and null
                // entries are skipped.
                if (req?.m_resItem == null || req.m_resItem.m_itemData.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Fish) continue;
                string name = req.m_resItem.m_itemData.m_shared.m_name;
                foreach (var item in inv.GetAllItems())
                    if (item.m_shared.m_name == name)
                    {
                        int cur;
                        // Adds the stack to whatever that quality already holds, so two stacks of
                        // quality 3 fish with 2 and 1 give {3: 3}.
                        d[item.m_quality] = (d.TryGetValue(item.m_quality, out cur) ? cur : 0) + item.m_stack;
                    }
            }
            return d;
        }

        // Crafted gear: 0.5% more durability per Crafting (or Forging at a forge)
        // level from 25, Masterwork at 100 with a chance for one more quality level,
        // Lightweight for forged gear at Forging 75. Stacked items, cauldron food
        // and cauldron brews get their own bonuses.
        private static void CraftPost(CraftSnap __state)
        {
            // Nothing was snapshot, so there are no crafted items to find.
            if (!__state.Active) return;
            try
            {
                var p = Me;
                var inv = p.GetInventory();
                var r = __state.Recipe;
                var station = __state.Station;
                // Forge and black forge crafts use Forging for the durability and Masterwork tags;
                // all other stations use Crafting. If Forging is None, At fails and forged gear
                // gets neither.
                bool forged = station != null && (station.m_name == "$piece_forge" || station.m_name == "$piece_blackforge");
                var skill = forged ? Forging : Crafting;
                string name = r.m_item.m_itemData.m_shared.m_name;
                var crafted = new List<ItemDrop.ItemData>();
                // An upgrade counts as crafted only if its quality actually rose.
                if (__state.Upgrade != null && __state.Upgrade.m_quality > __state.UpgradeQuality) crafted.Add(__state.Upgrade);
                // New item objects with the recipe's name that cannot stack count as crafted gear;
                // stackable results are handled by the bulk, food and brew branches below.
                foreach (var item in inv.GetAllItems())
                    if (!__state.Before.Contains(item) && item.m_shared.m_name == name && item.m_shared.m_maxStackSize <= 1) crafted.Add(item);
                foreach (var item in crafted)
                {
                    // Tag value is 0.005 per level: at level 60 it is 0.3, and MaxDurabilityPost
                    // turns that into +30% max durability.
                    if (At(skill, 25)) SetTag(item, KDurability, 0.005f * L(skill));
                    if (At(skill, 100))
                    {
                        SetTag(item, KMasterwork, 1f);
                        // 5% chance of one extra quality level, never above the item's max
                        // quality.
                        if (UnityEngine.Random.value < 0.05f && item.m_quality < item.m_shared.m_maxQuality)
                        {
                            item.m_quality++;
                            p.Message(MessageHud.MessageType.Center, "<color=#ffd56a>Masterwork! +1 quality</color>", 0, null, false);
                        }
                    }
                    if (forged && At(Forging, 75)) SetTag(item, KLight, 1f);
                    // Refills durability to the new maximum, which already includes the durability
                    // tag, so fresh gear starts full.
                    item.m_durability = item.GetMaxDurability();
                }
                // Bulk, food and brew bonuses only apply to new crafts at a station, never to
                // upgrades or crafting without a station.
                if (__state.Upgrade == null && station != null)
                {
                    // Cauldron recipes with any health, stamina or eitr count as food; every other
                    // cauldron recipe counts as a brew.
                    bool food = IsCauldron(station) && FoodStats(r.m_item.m_itemData.m_shared) > 0f;
                    bool brew = IsCauldron(station) && !food;
                    if (!IsCauldron(station) && !forged && r.m_item.m_itemData.m_shared.m_maxStackSize > 1 && At(Crafting, 50))
                    {
                        // 25% of the crafted amount times the multi-craft count, rounded randomly:
                        // 20 arrows once gives 5 more, and 3 items give 0.75, so 1 extra three
                        // times in four.
                        int extra = RoundRandom(r.m_amount * Mathf.Max(1, InventoryGui.instance.m_multiCraftAmount) * 0.25f);
                        if (extra > 0) inv.AddItem(r.m_item.gameObject, extra);
                    }
                    if (food)
                    {
                        // Stamps every stack with the food's name, including older ones; StampFood
                        // only writes a tag that is still unset, so tagged stacks keep their
                        // values. No Perfect roll here, which only happens on pickup.
                        foreach (var item in inv.GetAllItems())
                            if (item.m_shared.m_name == name) StampFood(item, false);
                        // Quality Catch compares the fish counts before and after crafting to add
                        // extra portions.
                        if (At(Cooking, 10)) QualityCatch(inv, r, __state.FishBefore);
                    }
                    if (brew)
                    {
                        // Only stacks without a brew tag are stamped, so older brews keep the
                        // level they got first.
                        foreach (var item in inv.GetAllItems())
                            if (item.m_shared.m_name == name && Tag(item, KBrewed) <= 0f) StampBrew(item);
                    }
                }
            }
            catch (Exception e)
            {
                // Craft errors are swallowed and only logged when debug logging is on; the craft
                // itself has already happened.
                if (Plugin.DebugLog.Value)
                    Plugin.Log.LogWarning("Craft bonuses: " + e.Message);
            }
        }

        /// <summary>
        /// Sum of health, stamina and eitr; a value above 0 is the test for "food" throughout this
        /// class.
        /// </summary>
        private static float FoodStats(ItemDrop.ItemData.SharedData s) => s == null ? 0f : s.m_food + s.m_foodStamina + s.m_foodEitr;

        // Quality Catch: each fish of quality 2+ used up yields one extra
        // cooked item per quality level above 1.
        private static void QualityCatch(Inventory inv, Recipe r, Dictionary<int, int> before)
        {
            // No fish of any quality before crafting means no fish could have been used.
            if (before == null || before.Count == 0) return;
            var after = FishCounts(inv, r);
            int fish = 0;
            foreach (var kv in before)
            {
                int now;
                int gone = kv.Value - (after.TryGetValue(kv.Key, out now) ? now : 0);
                // Each used fish of quality q adds (q - 1) × recipe amount items. With before {1:
                // 5, 3: 2}, after {1: 5, 3: 1} and amount 1, one quality 3 fish is gone and 2
                // extra items are added; quality 1 fish never add.
                if (gone > 0 && kv.Key > 1) fish += gone * (kv.Key - 1) * Mathf.Max(1, r.m_amount);
            }
            if (fish > 0) inv.AddItem(r.m_item.gameObject, fish);
        }

        // Hearty Meals: cooked food burns longer (+5% per 10 lvls).
        // Perfect Meal: a chance for 25% extra stats and Well Fed.
        private static void StampFood(ItemDrop.ItemData item, bool rollPerfect)
        {
            // Needs the local player because the tags come from that player's Cooking level.
            if (item == null || Me == null) return;
            float lvl = L(Skills.SkillType.Cooking);
            // Level 37 writes 3 into the cooked tag. A stack that already has the tag keeps its
            // first value.
            if (Tag(item, KCooked) <= 0f && lvl >= 10f) SetTag(item, KCooked, Mathf.Floor(lvl / 10f));
            // Hearty uses the same floor(level / 10) but only from level 25, so level 25 writes 2
            // and level 70 writes 7.
            if (Tag(item, KHearty) <= 0f && lvl >= 25f) SetTag(item, KHearty, Mathf.Floor(lvl / 10f));
            if (rollPerfect) RollPerfect(item, lvl);
        }

        /// <summary>
        /// Below 50 there is no roll. From 50 the chance is 10%, and at 100 it is 25% and also adds
        /// the Master Chef tag.
        /// </summary>
        private static void RollPerfect(ItemDrop.ItemData item, float lvl)
        {
            if (lvl < 50f) return;
            float chance = lvl >= 100f ? 0.25f : 0.1f;
            if (UnityEngine.Random.value >= chance) return;
            SetTag(item, KPerfect, 1f);
            if (lvl >= 100f) SetTag(item, KMasterChef, 1f);
            // Perfect food is raised to at least quality 2; higher qualities are left as they are.
            item.m_quality = Mathf.Max(item.m_quality, 2);
        }

        // Cooking boost is live: each tick recompute the food stats from
        // the original values, so it applies to food already being eaten
        // and fades if the level drops (healing stops at full health).
        private static void UpdateFoodPost(Player __instance)
        {
            try
            {
                // Harmony postfix on Player.UpdateFood. It only touches the local player and reads
                // the private food list by reflection as an IList.
                if (__instance != Me || !(FFoods?.GetValue(__instance) is System.Collections.IList foods)) return;
                // Cooking level gives a floor on food strength: 0.005 per level, so 0.25 at level
                // 50 and 0.5 at level 100.
                float per = 0.005f * L(Skills.SkillType.Cooking);
                bool masterChef = false;
                foreach (object o in foods)
                {
                    if (!(o is Player.Food f) || f.m_item == null) continue;
                    var s = f.m_item.m_shared;
                    // Burn time is at least 1 second, so the division below never divides by zero.
                    float burn = Mathf.Max(1f, s.m_foodBurnTime);
                    // Fraction of burn time left, clamped to 1; extra time added by Hearty Meals
                    // keeps this at 1 until the time drops back below the base burn time.
                    float pct = Mathf.Clamp01(f.m_time / burn);
                    // With half the time left and level 50: 0.5 + 0.25 × 0.5 = 0.625, raised to
                    // 0.3 gives about 0.87, where plain 0.5 would give about 0.81. From level 200
                    // the value is always 1.
                    float eff = Mathf.Pow(Mathf.Clamp01(pct + per * (1f - pct)), 0.3f);
                    // A cooked tag of 4 on Perfect food gives 1 + 0.2 + 0.25 = 1.45.
                    float mult = 1f + 0.05f * Tag(f.m_item, KCooked) + (Tag(f.m_item, KPerfect) > 0f ? 0.25f : 0f);
                    // Stats are rebuilt each tick from the item's base values, so they replace
                    // what the game computed and follow the current Cooking level.
                    f.m_health = s.m_food * eff * mult;
                    f.m_stamina = s.m_foodStamina * eff * mult;
                    f.m_eitr = s.m_foodEitr * eff * mult;
                    if (Tag(f.m_item, KMasterChef) > 0f) masterChef = true;
                }
                if (masterChef)
                {
                    // The 2 second buff is renewed on every tick while Master Chef food is eaten;
                    // healing is 1 × deltaTime per tick, so 1 health per second, and it stops at
                    // full health.
                    SkillEffects.Apply(MasterChef, 2f, 1, 1, "Healing 1 health per second", 0f);
                    if (__instance.GetHealth() < __instance.GetMaxHealth())
                        __instance.Heal(1f * Time.deltaTime, false);
                }
            }
            catch { }
        }

        private static void EatFoodPost(Player __instance, ItemDrop.ItemData __0, bool __result)
        {
            try
            {
                // Harmony postfix on Player.EatFood. It only acts when eating succeeded for the
                // local player.
                if (!__result || __instance != Me || __0 == null || !(FFoods?.GetValue(__instance) is System.Collections.IList foods)) return;
                float heartyTag = Tag(__0, KHearty);
                foreach (object o in foods)
                {
                    // Matches eaten food by shared data, so any entry of the same food gets the
                    // longer time: 1800 seconds with a Hearty tag of 3 becomes 1800 × 1.15 = 2070.
                    if (o is Player.Food f && f.m_item != null && f.m_item.m_shared == __0.m_shared && heartyTag > 0f)
                        f.m_time = f.m_item.m_shared.m_foodBurnTime * (1f + 0.05f * heartyTag);
                }
                // Perfect food gives Well Fed for 600 seconds, whether or not it carries a Hearty
                // tag.
                if (Tag(__0, KPerfect) > 0f)
                    SkillEffects.Apply(WellFed, 600f, 1, 1, "+10% movement speed", 10f);
            }
            catch { }
        }

        /// <summary>
        /// Carries the status effect and its 13 original values from ConsumePre to ConsumePost,
        /// which restores them by index in the same order.
        /// </summary>
        private struct Brew
        {
            public SE_Stats Se;
            public float[] Saved;
        }

        private static void StampBrew(ItemDrop.ItemData item)
        {
            // Alchemy below 10 writes no tag; otherwise floor(level / 10), so 45 gives 4.
            if (item != null && Me != null && L(Alchemy) >= 10f)
                SetTag(item, KBrewed, Mathf.Floor(L(Alchemy) / 10f));
        }

        // Boost for mead and potion effects while they are consumed: +5%
        // per brewed step on the item, and 0.5% longer per Alchemy level.
        private static void ConsumePre(Player __instance, ItemDrop.ItemData __1, out Brew __state)
        {
            __state = default(Brew);
            try
            {
                // The consume effect belongs to the item's shared data, so it is changed in place
                // just for this call; only SE_Stats effects drunk by the local player qualify.
                if (__instance != Me || __1 == null || __1.m_shared == null || !(__1.m_shared.m_consumeStatusEffect is SE_Stats se)) return;
                // Five brew steps give 1.25.
                float tag = 1f + 0.05f * Tag(__1, KBrewed);
                // Alchemy 60 gives 1.3; below 25 the skill factor stays 1.
                float skill = At(CraftingSkills.Alchemy, 25) ? 1f + 0.005f * L(CraftingSkills.Alchemy) : 1f;
                // With both factors at 1 nothing is changed or saved, and ConsumePost sees a null
                // Se.
                if (tag == 1f && skill == 1f) return;
                // The saved order must match the indexes ConsumePost restores from.
                __state = new Brew { Se = se, Saved = new[] { se.m_healthUpFront, se.m_healthOverTime, se.m_healthOverTimeDuration,
                se.m_staminaUpFront, se.m_staminaOverTime, se.m_staminaOverTimeDuration, se.m_eitrUpFront, se.m_eitrOverTime,
                se.m_eitrOverTimeDuration, se.m_healthRegenMultiplier, se.m_staminaRegenMultiplier, se.m_eitrRegenMultiplier,
                se.m_ttl } };
                // Up-front amounts use only the brew factor, over-time amounts use both factors,
                // and durations use only the skill factor: 50 health over 10 seconds with 1.25 and
                // 1.3 becomes 81.25 over 13 seconds.
                se.m_healthUpFront *= tag; se.m_healthOverTime *= tag * skill; se.m_healthOverTimeDuration *= skill;
                se.m_staminaUpFront *= tag; se.m_staminaOverTime *= tag * skill; se.m_staminaOverTimeDuration *= skill;
                se.m_eitrUpFront *= tag; se.m_eitrOverTime *= tag * skill; se.m_eitrOverTimeDuration *= skill;
                // Only the part away from 1 is scaled: a 1.5 regen multiplier with factor 1.25
                // becomes 1.625, and a 0.8 penalty becomes 0.75.
                se.m_healthRegenMultiplier = 1f + (se.m_healthRegenMultiplier - 1f) * tag;
                se.m_staminaRegenMultiplier = 1f + (se.m_staminaRegenMultiplier - 1f) * tag;
                se.m_eitrRegenMultiplier = 1f + (se.m_eitrRegenMultiplier - 1f) * tag;
                // Total effect duration uses the skill factor only.
                se.m_ttl *= skill;
            }
            catch { }
        }

        private static void ConsumePost(Player __instance, ItemDrop.ItemData __1, bool __result, Brew __state)
        {
            try
            {
                // Values are put back whether or not consuming succeeded, so the shared effect
                // never keeps the boost.
                if (__state.Se != null)
                {
                    var v = __state.Saved;
                    var se = __state.Se;
                    se.m_healthUpFront = v[0]; se.m_healthOverTime = v[1]; se.m_healthOverTimeDuration = v[2];
                    se.m_staminaUpFront = v[3]; se.m_staminaOverTime = v[4]; se.m_staminaOverTimeDuration = v[5];
                    se.m_eitrUpFront = v[6]; se.m_eitrOverTime = v[7]; se.m_eitrOverTimeDuration = v[8];
                    se.m_healthRegenMultiplier = v[9]; se.m_staminaRegenMultiplier = v[10]; se.m_eitrRegenMultiplier = v[11];
                    se.m_ttl = v[12];
                }
                if (__result && __instance == Me)
                {
                    // Liquid Warmth is only for consumables with a status effect and no food
                    // stats, at Alchemy 50, for a successful use by the local player.
                    if (__1?.m_shared?.m_consumeStatusEffect != null
                        && FoodStats(__1.m_shared) <= 0f && At(CraftingSkills.Alchemy, 50))
                        SkillEffects.Apply(Warmth, 300f, 1, 1, "Protected from Cold and Freezing", 0f);
                }
            }
            catch { }
        }

        /// <summary>
        /// ZDO key holding the Alchemy level of whoever last filled the fermenter, and the RPC name
        /// used when the local client does not own the fermenter.
        /// </summary>
        private const string KFiller = "zallarex_alch";
        private const string RpcFerm = "ZallaRex_FermAlch";

        /// <summary>
        /// Gives null on any failure, and callers treat that as level 0.
        /// </summary>
        private static ZDO FermZdo(Fermenter f)
        {
            try { return (FFermView?.GetValue(f) as ZNetView)?.GetZDO(); } catch { return null; }
        }

        // The filler's Alchemy level is stored on the fermenter's ZDO, so
        // every client runs the same duration.
        private static void SendFermLevel(Fermenter f, float level)
        {
            var nv = FFermView?.GetValue(f) as ZNetView;
            if (nv == null || !nv.IsValid()) return;
            // The owner writes the ZDO directly; other clients ask the owner through the RPC.
            if (nv.IsOwner()) nv.GetZDO().Set(KFiller, level);
            else nv.InvokeRPC(RpcFerm, level);
        }

        /// <summary>
        /// Must run for each fermenter so its owner can accept the level RPC; without it levels
        /// sent from other clients are not stored.
        /// </summary>
        internal static void RegisterFermenter(Fermenter f)
        {
            var nv = FFermView?.GetValue(f) as ZNetView;
            if (nv == null || !nv.IsValid()) return;
            nv.Register<float>(RpcFerm, (long sender, float level) =>
            {
                try
                {
                    // Only the owner stores the level, and values outside 0 to 200 are dropped.
                    if (nv != null && nv.IsValid() && nv.IsOwner() && level >= 0f && level <= 200f)
                        nv.GetZDO().Set(KFiller, level);
                }
                catch { }
            });
        }

        /// <summary>
        /// Fermenters filled by the local player, each with the time its filler level should be
        /// sent, one second after filling.
        /// </summary>
        private static readonly List<KeyValuePair<Fermenter, float>> _fermQueue =
            new List<KeyValuePair<Fermenter, float>>();

        private static void FermAddPost(Fermenter __instance, Humanoid __0, bool __result)
        {
            try
            {
                // Only successful fills by the local player are queued.
                if (__result && __0 == Me)
                    _fermQueue.Add(new KeyValuePair<Fermenter, float>(__instance, Time.time + 1f));
            }
            catch { }
        }

        /// <summary>
        /// Set while a fermenter's duration is scaled, so a hooked method running inside another
        /// hooked one does not scale it twice; only the outer postfix restores it.
        /// </summary>
        private static bool _fermScaled;

        private static void FlushFermenters()
        {
            // Walks backwards so RemoveAt does not skip entries.
            for (int i = _fermQueue.Count - 1; i >= 0; i--)
            {
                var e = _fermQueue[i];
                // Destroyed fermenters are dropped without sending; due ones are sent and dropped.
                if (e.Key == null || Time.time >= e.Value)
                {
                    _fermQueue.RemoveAt(i);
                    // Sends the player's level at send time, one second after the fill.
                    try { if (e.Key != null) SendFermLevel(e.Key, L(CraftingSkills.Alchemy)); } catch { }
                }
            }
        }

        private static void FermTimePre(Fermenter __instance, out float __state)
        {
            // -1 tells FermTimePost there is nothing to restore.
            __state = -1f;
            if (_fermScaled) return;
            try
            {
                var z = FermZdo(__instance);
                // A fermenter with no stored level keeps its normal duration.
                float lvl = z != null ? z.GetFloat(KFiller, 0f) : 0f;
                if (lvl <= 0f) return;
                __state = __instance.m_fermentationDuration;
                _fermScaled = true;
                // Duration shrinks 0.5% per level, never below 5%: level 80 gives × 0.6, and 190
                // or more gives × 0.05.
                __instance.m_fermentationDuration *= Mathf.Max(0.05f, 1f - 0.005f * lvl);
            }
            catch { }
        }

        private static void FermTimePost(Fermenter __instance, float __state)
        {
            if (__state >= 0f)
            {
                // Restores the original duration, because the field belongs to the fermenter and
                // would otherwise stay shortened.
                __instance.m_fermentationDuration = __state;
                _fermScaled = false;
            }
        }

        /// <summary>
        /// Names of the last cooked item and tapped drink, with the time each was noted; PickupPre
        /// stamps matching pickups within 10 seconds for food and 15 for drinks.
        /// </summary>
        private static string _pendingCook;
        private static string _pendingBrew;
        private static float _pendingCookTime;
        private static float _pendingBrewTime;

        /// <summary>
        /// Takes a prefab name, which PickupPre turns into a display name with ItemName.
        /// </summary>
        internal static void CookedOff(string item)
        {
            _pendingCook = item;
            _pendingCookTime = Time.time;
        }

        /// <summary>
        /// Takes a display name, which PickupPre compares directly.
        /// </summary>
        internal static void Tapped(string itemName)
        {
            _pendingBrew = itemName;
            _pendingBrewTime = Time.time;
        }

        // Master Distiller: a fermenter filled at Alchemy 75+ taps 2 more.
        private static void DelayedTapPre(Fermenter __instance, out bool __state)
        {
            // False means nothing was added and DelayedTapPost leaves the conversions alone.
            __state = false;
            try
            {
                var z = FermZdo(__instance);
                // Reads the filler's level from the ZDO, so Master Distiller depends on who
                // filled, not on who taps.
                if (z == null || z.GetFloat(KFiller, 0f) < 75f || __instance.m_conversion == null) return;
                // Every conversion of this fermenter gets 2 more items for this tap only;
                // DelayedTapPost takes them away again.
                foreach (var conv in __instance.m_conversion)
                    if (conv != null) conv.m_producedItems += 2;
                __state = true;
            }
            catch { }
        }

        private static void DelayedTapPost(Fermenter __instance, bool __state)
        {
            // Only undoes the +2 if the prefix added it.
            if (!__state) return;
            try
            {
                foreach (var conv in __instance.m_conversion)
                    if (conv != null) conv.m_producedItems -= 2;
            }
            catch { }
        }

        // Food just cooked and drinks just tapped are stamped when you pick them up.
        private static void PickupPre(Humanoid __instance, GameObject __0)
        {
            try
            {
                // Harmony prefix on Humanoid.Pickup; only the local player's pickups are stamped.
                if (__instance != Me || __0 == null) return;
                var item = __0.GetComponent<ItemDrop>()?.m_itemData;
                if (item?.m_shared == null) return;
                // Cooked food within 10 seconds gets the cooking tags and a Perfect roll; clearing
                // the pending name means only the first matching pickup rolls.
                if (_pendingCook != null && Time.time - _pendingCookTime < 10f && item.m_shared.m_name == ItemName(_pendingCook))
                {
                    StampFood(item, true);
                    _pendingCook = null;
                }
                else if (_pendingBrew != null && Time.time - _pendingBrewTime < 15f
                    && item.m_shared.m_name == _pendingBrew && Tag(item, KBrewed) <= 0f)
                {
                    // The brew name is not cleared, so every untagged matching drink picked up in
                    // the 15 seconds gets stamped.
                    StampBrew(item);
                }
            }
            catch { }
        }

        /// <summary>
        /// Falls back to the given string when ObjectDB or the prefab is missing.
        /// </summary>
        private static string ItemName(string prefab)
        {
            var go = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            var d = go != null ? go.GetComponent<ItemDrop>() : null;
            return d != null ? d.m_itemData.m_shared.m_name : prefab;
        }

        // Cooking 75: cauldron food recipes need half the ingredients.
        private static HashSet<Piece.Requirement> _halvable;

        private static void AmountPost(Piece.Requirement __instance, ref int __result)
        {
            try
            {
                // Amounts of 0 or 1 are never halved.
                if (__result <= 1 || ObjectDB.instance == null) return;
                // The set of cauldron food requirements is built once, on the first call that gets
                // here, and never rebuilt.
                if (_halvable == null)
                {
                    _halvable = new HashSet<Piece.Requirement>();
                    foreach (var r in ObjectDB.instance.m_recipes)
                    {
                        if (r?.m_resources == null || r.m_item == null || r.m_craftingStation == null
                            || r.m_craftingStation.m_name != "$piece_cauldron" || FoodStats(r.m_item.m_itemData.m_shared) <= 0f) continue;
                        foreach (var req in r.m_resources) if (req != null) _halvable.Add(req);
                    }
                }
                // Halves and rounds up, at least 1: 2 gives 1, 3 gives 2, 5 gives 3.
                if (_halvable.Contains(__instance) && At(Cooking, 75))
                    __result = Mathf.Max(1, Mathf.CeilToInt(__result / 2f));
            }
            catch { }
        }

        // Crafted gear: the durability tag raises max durability.
        private static void MaxDurabilityPost(ItemDrop.ItemData __instance, ref float __result)
        {
            // A durability tag of 0.3 turns a 200 maximum into 260.
            float t = Tag(__instance, KDurability);
            if (t > 0f) __result *= 1f + t;
        }

        private static void DamagePost(ItemDrop.ItemData __instance, ref HitData.DamageTypes __result)
        {
            // Modify scales every damage type of the result by 1.2.
            if (Tag(__instance, KMasterwork) > 0f) __result.Modify(1.2f);
        }
        private static void ArmorPost(ItemDrop.ItemData __instance, ref float __result)
        {
            if (Tag(__instance, KMasterwork) > 0f) __result *= 1.2f;
        }
        private static void BlockPowerPost(ItemDrop.ItemData __instance, ref float __result)
        {
            if (Tag(__instance, KMasterwork) > 0f) __result *= 1.2f;
        }
        // Light gear weighs half.
        private static void WeightPost(ItemDrop.ItemData __instance, ref float __result)
        {
            if (Tag(__instance, KLight) > 0f) __result *= 0.5f;
        }

        // Light gear slows you half as much, and armor training takes off
        // part of what is left.
        private static void MovementPost(Player __instance, ref float __result)
        {
            try
            {
                // Sum of movement penalty taken back across equipped items; only negative
                // modifiers count.
                float add = 0f;
                foreach (var item in __instance.GetInventory().GetEquippedItems())
                {
                    float mod = item.m_shared.m_movementModifier;
                    if (mod >= 0f) continue;
                    // What is left of the penalty after Lightweight: a -0.1 item keeps 0.05 if
                    // light, 0.1 if not.
                    float left = Tag(item, KLight) > 0f ? -mod * 0.5f : -mod;
                    add += -mod - left;
                    // Armor training takes its fraction off what is left: light -0.1 with 0.4
                    // removed gives 0.05 + 0.02 = 0.07, leaving -0.03.
                    add += left * ArmorTraining.RemovedFor(__instance, item);
                }
                __result += add;
            }
            catch { }
        }

        // Show what armor training and an item's crafting-bonus tags give it.
        private static void TooltipPost(ItemDrop.ItemData __0, ref string __result)
        {
            try
            {
                // Fraction of this item's slowdown removed by armor training, only for items that
                // slow you.
                float removed = __0?.m_shared != null && __0.m_shared.m_movementModifier < 0f ? ArmorTraining.RemovedFor(Player.m_localPlayer, __0) : 0f;
                if (removed > 0f)
                {
                    string what = ArmorTraining.IsUtility(__0) ? "Utility item" : "Heavy armor training";
                    // 0.999 or more counts as fully removed; otherwise the share is shown as a
                    // whole percent.
                    __result += removed >= 0.999f
                        ? "\n<color=#9fe39f>" + what + ": doesn't slow you</color>"
                        : $"\n<color=#9fe39f>{what}: slows you {removed * 100f:0}% less</color>";
                }
                // Items without customData carry no tags, so nothing more is added.
                if (__0?.m_customData == null || __0.m_customData.Count == 0) return;
                var sb = new System.Text.StringBuilder(__result);
                float ct = Tag(__0, KCooked), ch = Tag(__0, KHearty);
                float br = Tag(__0, KBrewed), dur = Tag(__0, KDurability);
                if (Tag(__0, KPerfect) > 0f) sb.Append("\n<color=#ffd56a>Perfect: +25% stats, Well Fed</color>");
                if (Tag(__0, KMasterChef) > 0f) sb.Append("\n<color=#ffd56a>Master Chef: heals 1 health per second</color>");
                // Tag steps are shown as 5% each: a cooked tag of 3 shows +15%.
                if (ct > 0f) sb.Append($"\n<color=#9fe39f>Cooked +{ct * 5f:0}%</color>");
                if (ch > 0f) sb.Append($"\n<color=#9fe39f>Lasts +{ch * 5f:0}%</color>");
                if (br > 0f) sb.Append($"\n<color=#9fc7ff>Brewed +{br * 5f:0}%</color>");
                // The durability fraction is shown as a percent: 0.3 shows +30%.
                if (dur > 0f) sb.Append($"\n<color=#d8c49a>Crafted: +{dur * 100f:0}% durability</color>");
                if (Tag(__0, KMasterwork) > 0f) sb.Append("\n<color=#ffd56a>Masterwork: +20% damage, armor and block</color>");
                if (Tag(__0, KLight) > 0f) sb.Append("\n<color=#d8c49a>Lightweight: half weight, half movement penalty</color>");
                __result = sb.ToString();
            }
            catch { }
        }

        // Master Smith: the forge and black forge you use count one level higher.
        private static void StationLevelPost(CraftingStation __instance, ref int __result)
        {
            try
            {
                if (Me == null) return;
                if (!At(Forging, 50)) return;
                // Only forge and black forge stations are raised.
                if (__instance.m_name != "$piece_forge" && __instance.m_name != "$piece_blackforge") return;
                // Only the station the local player is crafting at counts one higher; other calls
                // to GetLevel are left alone.
                if (Me.GetCurrentCraftingStation() == __instance) __result += 1;
            }
            catch { }
        }

        private static ZDO PlantZdo(Plant p)
        {
            try { return (FPlantView?.GetValue(p) as ZNetView)?.GetZDO(); } catch { return null; }
        }

        /// <summary>
        /// ZDO key holding the planter's Farming level, written at placement from 25.
        /// </summary>
        private const string KGreen = "zallarex_gt";

        // Green Thumb: crops you plant grow 0.5% faster per level,
        // measured against the crop's own grow time.
        private static void GrowTimePost(Plant __instance, ref float __result)
        {
            var z = PlantZdo(__instance);
            float lvl = z != null ? z.GetFloat(KGreen, 0f) : 0f;
            // Level 60 divides grow time by 1.3, so 3000 seconds becomes about 2308. Below 25
            // nothing changes.
            if (lvl >= 25f) __result /= 1f + 0.005f * lvl;
        }

        // Adaptive Farming: crops you planted grow anywhere. The flag sits on
        // the plant's ZDO, so it works for other players too.
        private const string KAdaptive = "zallarex_ab";

        private static bool Adaptive(Plant p)
        {
            var z = PlantZdo(p);
            return z != null && z.GetBool(KAdaptive, false);
        }

        /// <summary>
        /// Matches status names by substring, so the test depends on the enum member names
        /// containing these words.
        /// </summary>
        private static bool Fixable(string status) =>
            status.Contains("Biome") || status.Contains("Hot") || status.Contains("Cold") || status.Contains("Freez");

        private static void StatusPost(Plant __instance, ref Plant.Status __result)
        {
            try
            {
                // Problem statuses become Healthy on adaptive plants; if Enum.Parse fails, the
                // catch leaves the result as it was.
                if (Fixable(__result.ToString()) && Adaptive(__instance))
                    __result = (Plant.Status)Enum.Parse(typeof(Plant.Status), "Healthy");
            }
            catch { }
        }

        private static void HealthPost(Plant __instance)
        {
            try
            {
                // After UpdateHealth, also writes Healthy into the private status field, so the
                // stored status agrees with StatusPost.
                if (FPlantStatus == null || !Adaptive(__instance)) return;
                object status = FPlantStatus.GetValue(__instance);
                if (status != null && Fixable(status.ToString()))
                    FPlantStatus.SetValue(__instance, Enum.Parse(status.GetType(), "Healthy"));
            }
            catch { }
        }

        // Harvest Insight: the hover text shows how long the plant has left.
        private static void PlantHoverPost(Plant __instance, ref string __result)
        {
            try
            {
                if (!At(Farm, 10) || MGrowTime == null || MSincePlanted == null) return;
                float grow = (float)MGrowTime.Invoke(__instance, null);
                // GetGrowTime is patched by GrowTimePost, so this countdown already includes Green
                // Thumb.
                double since = (double)MSincePlanted.Invoke(__instance, null);
                double left = grow - since;
                if (left <= 0d) return;
                // Over 90 seconds the time is shown in minutes rounded up, so 125 seconds shows 3
                // minutes; 90 seconds or less shows seconds.
                __result += left > 90d
                    ? $"\n<color=#9fe39f>About {Mathf.CeilToInt((float)(left / 60d))} min to grow</color>"
                    : $"\n<color=#9fe39f>About {Mathf.CeilToInt((float)left)} s to grow</color>";
            }
            catch { }
        }

        /// <summary>
        /// True while RowPlant places its extra seeds, so the PlacePost run for each of them tags
        /// the plant but does not start another grid.
        /// </summary>
        private static bool _placingExtra;

        private static void PlacePost(Player __instance, Piece __0, Vector3 __1, Quaternion __2)
        {
            try
            {
                if (__instance != Me || __0 == null) return;
                // PlacePiece gives no instance here, so the new piece is found by name near the
                // placement point.
                var placed = FindPlaced(__0, __1);
                var plant = placed != null ? placed.GetComponent<Plant>() : null;
                if (plant != null)
                {
                    var z = PlantZdo(plant);
                    if (z != null)
                    {
                        // The level at placement is stored, so later level changes do not affect
                        // plants already in the ground.
                        if (At(Farm, 25)) z.Set(KGreen, L(Farm));
                        if (At(Farm, 40)) z.Set(KAdaptive, true);
                    }
                    // Only the seed the player placed starts a grid; seeds placed by RowPlant do
                    // not.
                    if (!_placingExtra && At(Farm, 50)) RowPlant(__instance, __0, plant, __1, __2);
                    return;
                }
                // Non-plant pieces get sturdier from Crafting 25.
                if (placed != null && At(Crafting, 25))
                {
                    var wnt = placed.GetComponent<WearNTear>();
                    var nv = placed.GetComponent<ZNetView>();
                    if (wnt != null && nv != null && nv.IsValid())
                    {
                        // 1% per level, so Crafting 40 gives 1.4 times health; the value is stored
                        // so WearAwakePost can apply it when the piece loads again.
                        float mult = 1f + 0.01f * L(Crafting);
                        nv.GetZDO().Set(KSturdy, mult);
                        wnt.m_health *= mult;
                    }
                }
            }
            catch { }
        }

        private static void WearAwakePost(WearNTear __instance)
        {
            try
            {
                var z = (FWntView?.GetValue(__instance) as ZNetView)?.GetZDO();
                float mult = z != null ? z.GetFloat(KSturdy, 0f) : 0f;
                // Values of 1 or less, including a missing key, leave health unchanged.
                if (mult > 1f) __instance.m_health *= mult;
            }
            catch { }
        }

        /// <summary>
        /// Returns the nearest piece with the same name within 0.6 units of the point, or null.
        /// </summary>
        private static Piece FindPlaced(Piece prefab, Vector3 at)
        {
            Piece best = null;
            float bestDist = 0.6f;
            foreach (var c in Physics.OverlapSphere(at, 0.6f))
            {
                var piece = c.GetComponentInParent<Piece>();
                if (piece == null || piece.m_name != prefab.m_name) continue;
                float d = Vector3.Distance(piece.transform.position, at);
                // Uses less-or-equal, so with equal distances the later collider's piece wins.
                if (d <= bestDist)
                {
                    bestDist = d;
                    best = piece;
                }
            }
            return best;
        }

        // Row Planter: plant a grid of the same seed, 2x2 at 50 up to 5x5 at 100.
        private static void RowPlant(Player p, Piece prefab, Plant plant, Vector3 origin, Quaternion rot)
        {
            float lvl = L(Farm);
            // Grid side starts at 2 from level 50 and grows by 1 every 17 levels: 67 gives 3, 84
            // gives 4, clamped to between 2 and 5.
            int size = Mathf.Clamp(2 + Mathf.FloorToInt((lvl - 50f) / 17f), 2, 5);
            // Spacing is at least 0.8; a grow radius of 0.5 gives 1.05.
            float spacing = Mathf.Max(0.8f, plant.m_growRadius * 2f + 0.05f);
            // The grid runs to the right and forward of the placement rotation, starting at the
            // seed just placed.
            Vector3 right = rot * Vector3.right;
            Vector3 forward = rot * Vector3.forward;
            var inv = p.GetInventory();
            _placingExtra = true;
            try
            {
                for (int x = 0; x < size; x++)
                {
                    for (int z = 0; z < size; z++)
                    {
                        // Cell (0, 0) is the seed the player placed.
                        if (x == 0 && z == 0) continue;
                        // The whole grid stops as soon as seeds run out.
                        if (!HaveSeeds(inv, prefab)) return;
                        Vector3 pos = origin + right * (x * spacing) + forward * (z * spacing);
                        RaycastHit hit;
                        // Drops each cell onto the ground below within 10 units; with no hit it
                        // keeps the first seed's height.
                        if (Physics.Raycast(pos + Vector3.up * 5f, Vector3.down, out hit, 10f)) pos.y = hit.point.y;
                        // Cells with a plant already close by are skipped.
                        if (Physics.OverlapSphere(pos, spacing * 0.45f).Length != 0 && OverlapsPlant(pos, spacing * 0.45f)) continue;
                        float stamina = MBuildStamina != null ? (float)MBuildStamina.Invoke(p, null) : 0f;
                        // Running out of stamina also stops the grid.
                        if (!p.HaveStamina(stamina)) return;
                        // Calls PlacePiece, which runs PlacePost for the new plant, so each extra
                        // seed also gets the Green Thumb and Adaptive tags.
                        p.PlacePiece(prefab, pos, rot, false, false);
                        TakeSeeds(inv, prefab);
                        p.UseStamina(stamina);
                        // Each extra seed gives 0.5 Farming experience.
                        ZallarexSkills.Grant(p, Farm, 0.5f);
                    }
                }
            }
            finally
            {
                // Always clears the flag, even after an early return or an exception.
                _placingExtra = false;
            }
        }

        private static bool OverlapsPlant(Vector3 at, float r)
        {
            foreach (var c in Physics.OverlapSphere(at, r))
                if (c.GetComponentInParent<Plant>() != null) return true;
            return false;
        }

        private static bool HaveSeeds(Inventory inv, Piece piece)
        {
            // With no requirements every check passes; otherwise each requirement with a positive
            // amount must be met.
            if (piece.m_resources == null) return true;
            foreach (var req in piece.m_resources)
                if (req?.m_resItem != null && req.m_amount > 0 && inv.CountItems(req.m_resItem.m_itemData.m_shared.m_name, -1, true) < req.m_amount)
                    return false;
            return true;
        }

        private static void TakeSeeds(Inventory inv, Piece piece)
        {
            if (piece.m_resources == null) return;
            foreach (var req in piece.m_resources)
                if (req?.m_resItem != null && req.m_amount > 0)
                    inv.RemoveItem(req.m_resItem.m_itemData.m_shared.m_name, req.m_amount, -1, true);
        }

        // Double Catch: a copy of the caught fish, 10% of the time.
        private static ItemDrop.ItemData _catchClone;

        private static void CatchPre(global::Fish __0, Character __1)
        {
            // Cleared first, so a stale copy from an earlier catch never carries over.
            _catchClone = null;
            try
            {
                // The copy is taken in the prefix, before Catch runs, and only for the local
                // player at Fishing 75.
                if (__1 == Me && At(Fish, 75))
                    _catchClone = __0?.GetComponent<ItemDrop>()?.m_itemData?.Clone();
            }
            catch { }
        }

        private static void CatchPost(Character __1)
        {
            try
            {
                // 10% chance; if the inventory cannot take the copy, AddItem fails and no message
                // shows.
                if (__1 == Me && _catchClone != null && UnityEngine.Random.value < 0.1f && Me.GetInventory().AddItem(_catchClone))
                    Me.Message(MessageHud.MessageType.TopLeft, "Double Catch!", 0, null, false);
            }
            catch { }
            // Cleared again after every catch, whether or not the copy was given.
            _catchClone = null;
        }

        /// <summary>
        /// Time added up since the last once-a-second fishing pass.
        /// </summary>
        private static float _second;

        internal static void Tick()
        {
            if (!ZallarexSkills.On || Me == null || Me.IsDead()) return;
            // While Liquid Warmth is on, Cold and Freezing are removed every tick, not just once a
            // second.
            if (SkillEffects.Mine(Warmth))
            {
                var seman = Me.GetSEMan();
                foreach (string name in new[] { "Cold", "Freezing" })
                {
                    int hash = name.GetStableHashCode();
                    if (seman.HaveStatusEffect(hash)) seman.RemoveStatusEffect(hash, true);
                }
            }
            // Pending fermenter levels are checked every frame.
            if (_fermQueue.Count > 0) FlushFermenters();
            // The fishing boosts below only run once a second.
            if ((_second += Time.deltaTime) < 1f) return;
            _second = 0f;
            // Below Fishing 25 no float or fish is marked, so marking starts once the level is
            // reached.
            if (!At(Fish, 25)) return;
            try
            {
                foreach (var fishingFloat in FishingFloat.GetAllInstances())
                {
                    // Only floats owned by the local player that have not been marked yet.
                    if (fishingFloat == null || _marked.TryGetValue(fishingFloat, out _) || MFloatOwner == null
                        || MFloatOwner.Invoke(fishingFloat, null) != (object)Me) continue;
                    _marked.Add(fishingFloat, new Marked());
                    // A float marked between level 25 and 49 is never sped up later.
                    if (At(Fish, 50)) fishingFloat.m_pullLineSpeed *= 1.25f;
                }
                Vector3 pos = Me.transform.position;
                foreach (var updater in global::Fish.Instances)
                {
                    var fish = (global::Fish)updater;
                    if (fish == null) continue;
                    // Only fish within 40 units, since 1600 is 40 squared, and only those not yet
                    // marked.
                    if ((fish.transform.position - pos).sqrMagnitude > 1600f || _marked.TryGetValue(fish, out _)) continue;
                    _marked.Add(fish, new Marked());
                    // Hook chance rises 25% but never above 1.
                    fish.m_baseHookChance = Mathf.Min(1f, fish.m_baseHookChance * 1.25f);
                }
            }
            catch { }
        }

        internal static void Patch(Harmony h)
        {
            // Resolves a method by name, using argument types when overloads must be told apart,
            // and attaches the named prefix and postfix from this class. A missing method or a
            // failed patch is logged and skipped, so the other hooks still install.
            void Hook(Type t, string method, Type[] args, string prefix = null, string postfix = null)
            {
                try
                {
                    var target = args != null ? AccessTools.Method(t, method, args) : AccessTools.Method(t, method);
                    if (target == null)
                    {
                        Plugin.Log.LogWarning("Profession bonuses: " + t.Name + "." + method + " not found (game update?)");
                        return;
                    }
                    var pre = prefix != null ? new HarmonyMethod(typeof(ProfessionBonuses), prefix) : null;
                    HarmonyMethod post = null;
                    if (postfix != null)
                    {
                        post = new HarmonyMethod(typeof(ProfessionBonuses), postfix);
                        // Priority 200 is below Harmony's normal 400, so these postfixes run after
                        // default-priority postfixes and see their results.
                        post.priority = 200;
                    }
                    h.Patch(target, pre, post);
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("Profession bonuses (" + t.Name + "." + method + "): " + e.Message);
                }
            }

            // With skills off, no hook is installed and every bonus in this class stays inactive.
            if (!ZallarexSkills.On) return;
            Hook(typeof(InventoryGui), "DoCrafting", null, "CraftPre", "CraftPost");
            Hook(typeof(Player), "UpdateFood", null, null, "UpdateFoodPost");
            Hook(typeof(Player), "EatFood", null, null, "EatFoodPost");
            Hook(typeof(Player), "ConsumeItem", null, "ConsumePre", "ConsumePost");
            Hook(typeof(Fermenter), "AddItem", null, null, "FermAddPost");
            // The same prefix and postfix guard both methods; _fermScaled keeps the duration from
            // being scaled twice if one runs inside the other.
            Hook(typeof(Fermenter), "GetStatus", null, "FermTimePre", "FermTimePost");
            Hook(typeof(Fermenter), "GetHoverText", null, "FermTimePre", "FermTimePost");
            Hook(typeof(Fermenter), "DelayedTap", null, "DelayedTapPre", "DelayedTapPost");
            Hook(typeof(Humanoid), "Pickup", null, "PickupPre", null);
            Hook(typeof(Piece.Requirement), "GetAmount", null, null, "AmountPost");
            Hook(typeof(ItemDrop.ItemData), "GetMaxDurability", new[] { typeof(int) }, null, "MaxDurabilityPost");
            Hook(typeof(ItemDrop.ItemData), "GetDamage", new[] { typeof(int), typeof(float) }, null, "DamagePost");
            Hook(typeof(ItemDrop.ItemData), "GetArmor", new[] { typeof(int), typeof(float) }, null, "ArmorPost");
            Hook(typeof(ItemDrop.ItemData), "GetBlockPower", new[] { typeof(int), typeof(float) }, null, "BlockPowerPost");
            Hook(typeof(ItemDrop.ItemData), "GetWeight", new[] { typeof(int) }, null, "WeightPost");
            Hook(typeof(Player), "GetEquipmentMovementModifier", null, null, "MovementPost");
            Hook(typeof(ItemDrop.ItemData), "GetTooltip", new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) }, null, "TooltipPost");
            Hook(typeof(CraftingStation), "GetLevel", null, null, "StationLevelPost");
            Hook(typeof(Plant), "GetGrowTime", null, null, "GrowTimePost");
            Hook(typeof(Plant), "GetStatus", null, null, "StatusPost");
            Hook(typeof(Plant), "UpdateHealth", null, null, "HealthPost");
            Hook(typeof(Plant), "GetHoverText", null, null, "PlantHoverPost");
            Hook(typeof(Player), "PlacePiece", null, null, "PlacePost");
            Hook(typeof(WearNTear), "Awake", null, null, "WearAwakePost");
            Hook(typeof(FishingFloat), "Catch", null, "CatchPre", "CatchPost");
            // Patches both standing trees and logs, matching the (long, HitData) RPC so __1 is the
            // hit.
            Hook(typeof(TreeBase), "RPC_Damage", new[] { typeof(long), typeof(HitData) }, "DeforesterPre", null);
            Hook(typeof(TreeLog), "RPC_Damage", new[] { typeof(long), typeof(HitData) }, "DeforesterPre", null);
        }

        // Deforester: falling trees near you hit other trees 4x as hard.
        private static void DeforesterPre(MonoBehaviour __instance, HitData __1)
        {
            try
            {
                // Only tree-type hits count, at Woodcutting 100; At also makes sure a local player
                // exists before the distance check.
                if (__1 == null || __1.m_hitType != HitData.HitType.Tree || !At(Wood, 100)) return;
                // Only trees within 60 units of the local player take the extra damage.
                if (Vector3.Distance(__instance.transform.position, Me.transform.position) > 60f) return;
                // Chop, generic and blunt damage are each multiplied by 4; other damage types are
                // left alone.
                __1.m_damage.m_chop *= 4f;
                __1.m_damage.m_damage *= 4f;
                __1.m_damage.m_blunt *= 4f;
            }
            catch { }
        }
    }
}
