/*
 * Grants profession EXP and random rewards by wrapping stock game methods with Harmony
 * prefix/postfix pairs that Patch installs on crafting, repairs, building, cooking-station pickup
 * and fermenter tapping. Each prefix snapshots something (recipe and result count, durabilities,
 * the finished dish, the ready conversion), and the matching postfix compares it with the outcome
 * to decide how much EXP to grant through ZallarexSkills and which bonus rolls to make. SkillFor
 * picks which of the four skills a craft trains from the station and recipe. The cooking streak
 * and the repair snapshot are static state shared across calls, and Forging and Alchemy hold their
 * default value until Register assigns them.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using SkillType = Skills.SkillType;

namespace ZallaRex;

// Professions that earn EXP from everyday work:
//
//   Forging   (forge / black forge): crafting, upgrading and repairs there.
//   Crafting  (other stations, building): crafting, repairs and placing pieces.
//   Cooking   (the cooking station): EXP scales with how much food you made,
//             and a streak of cooks back-to-back earns more.
//   Alchemy   (fermenter, non-food at the cooking station, infusions).
//
// Every skill has a small chance per level to give a bonus item; Crafting
// and Forging can also refund part of a recipe's materials.
//
// None of these touch Valheim's recipe tables or asset files: everything is a
// harmony patch on stock behaviour.
internal static class CraftingSkills
{
    /// <summary>
    /// Assigned by Register; until then they keep the default value 0, which CraftPost treats as no
    /// skill.
    /// </summary>
    internal static SkillType Forging;
    internal static SkillType Alchemy;

    // Crafting and Cooking are Valheim's own skills.
    internal static SkillType Crafting => SkillType.Crafting;
    internal static SkillType Cooking => SkillType.Cooking;

    /// <summary>
    /// Time of the last cook and the number of back-to-back cooks, shared by every CookExp call;
    /// starting far in the past makes the very first cook reset the streak.
    /// </summary>
    private static float _lastCook = -1000f;
    private static int _streak;

    internal static void Register()
    {
        // With the skill system off, Forging and Alchemy stay unassigned.
        if (!ZallarexSkills.On) return;
        Forging = ZallarexSkills.Register("forging", "Forging", "Metal gear at the forge and black forge: crafting, upgrading, refining and repairs.", SkillType.Crafting);
        Alchemy = ZallarexSkills.Register("alchemy", "Alchemy", "Potions, meads, mead bases, poisons and weapon oils.", SkillType.Cooking);
        // All four skills, including the game's own two, are handed to ZallarexSkills.Manage.
        foreach (SkillType t in new[] { Crafting, Cooking, Forging, Alchemy })
            ZallarexSkills.Manage(t);
    }

    private static Player Me => Player.m_localPlayer;

    // The two forges, matched by name.
    private static bool IsForge(CraftingStation s) =>
        s != null && (s.m_name == "$piece_forge" || s.m_name == "$piece_blackforge");

    // What a food item restores in one shot.
    private static float FoodStats(ItemDrop.ItemData.SharedData s)
        => s == null ? 0f : s.m_food + s.m_foodStamina + s.m_foodEitr;

    /// <summary>
    /// Looks the item up by prefab name in ObjectDB; returns 0 when the database isn't loaded or
    /// the prefab has no ItemDrop.
    /// </summary>
    private static float FoodStats(string prefab)
    {
        GameObject prefabGo = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
        ItemDrop drop = prefabGo != null ? prefabGo.GetComponent<ItemDrop>() : null;
        return drop == null ? 0f : FoodStats(drop.m_itemData.m_shared);
    }

    /// <summary>
    /// Private InventoryGui fields read by reflection in CraftPre to learn which recipe is being
    /// crafted and which item, if any, is being upgraded; if a field isn't found its reflection
    /// handle is null and CraftPre records nothing.
    /// </summary>
    private static readonly FieldInfo FRecipe = AccessTools.Field(typeof(InventoryGui), "m_craftRecipe");
    private static readonly FieldInfo FUpgrade = AccessTools.Field(typeof(InventoryGui), "m_craftUpgradeItem");

    /// <summary>
    /// Returns 0 for no skill, which makes CraftPost stop. Without a station only infused coatings
    /// or poisons count, as Alchemy; forges give Forging; at a station using Cooking, a result that
    /// restores food gives Cooking and anything else Alchemy; a station with no skill gives
    /// nothing; every other station gives Crafting.
    /// </summary>
    private static SkillType SkillFor(CraftingStation station, Recipe recipe)
    {
        if (station == null) // held in hand: small stuff only
            return recipe?.m_item != null
                && (Coatings.IsInfused(recipe.m_item.gameObject.name) || Poisons.IsInfused(recipe.m_item.gameObject.name))
                ? Alchemy : 0;
        if (IsForge(station)) return Forging;
        if (station.m_craftingSkill == Cooking)
            return recipe?.m_item != null && FoodStats(recipe.m_item.m_itemData.m_shared) > 0f
                ? Cooking : Alchemy; // non-food at the fire still fits alchemy
        if (station.m_craftingSkill == SkillType.None) return 0;
        return Crafting;
    }

    // A chance per skill level, as 0..1.
    private static float Chance(SkillType t, float perLevel) => perLevel * ZallarexSkills.Level(Me, t);

    /// <summary>
    /// Rounds down, then adds 1 with probability equal to the fractional part, so the average
    /// equals v: 2.3 gives 2 seventy percent of the time and 3 thirty percent.
    /// </summary>
    private static int RoundRandom(float v) => Mathf.FloorToInt(v) + (UnityEngine.Random.value < v - Mathf.Floor(v) ? 1 : 0);

    private static void Popup(Vector3 at, string text)
    {
        // Any failure showing the text is swallowed so a popup can't break the EXP logic around
        // it.
        try { if (DamageText.instance != null) Exp.LocalText(at + Vector3.up, text, DamageText.TextType.Bonus); } catch { }
    }

    // EXP for one cook: the food it yields, plus a streak bonus for cooking
    // several items back-to-back. A two-minute gap resets the streak.
    private static float CookExp(float foodStats)
    {
        // Over 120 seconds since the last cook resets the count. The multiplier is read before the
        // increment, so the first cook gets 1.0, the second 1.1, and it caps at 2.0 from the
        // eleventh on. A dish restoring 100 in total at the second step yields (0.6 + 1.0) × 1.1 =
        // 1.76 EXP.
        if (Time.time - _lastCook > 120f) _streak = 0;
        _lastCook = Time.time;
        float mult = 1f + 0.10f * Mathf.Min(10, _streak);
        _streak++;
        // After the increment, so the popup shows only from the second cook of a streak.
        if (_streak > 1 && Me != null)
            Popup(Me.transform.position, "Cooking streak +" + Mathf.RoundToInt((mult - 1f) * 100f) + "%");
        return (0.6f + 0.01f * foodStats) * mult;
    }

    /// <summary>
    /// Sums the stack sizes of every item whose shared name matches; CraftPre and CraftPost call it
    /// before and after a craft to find how many were made.
    /// </summary>
    private static int CountOf(Inventory inv, string name)
    {
        int count = 0;
        foreach (ItemDrop.ItemData item in inv.GetAllItems())
            if (item?.m_shared != null && item.m_shared.m_name == name)
                count += item.m_stack;
        return count;
    }

    // ------------------------- Crafting / Forging -------------------------

    private struct CraftState
    {
        /// <summary>
        /// False when CraftPre bailed out, telling CraftPost to do nothing.
        /// </summary>
        public bool Active;
        public Recipe Recipe;
        public CraftingStation Station;
        public ItemDrop.ItemData Upgrade;
        /// <summary>
        /// Quality before the craft; CraftPost compares the same item object's quality afterwards
        /// against this number.
        /// </summary>
        public int UpgradeQuality;
        public int Count;
        /// <summary>
        /// Multi-craft amount, at least 1.
        /// </summary>
        public int Multi;
    }

    /// <summary>
    /// Harmony prefix on DoCrafting: captures recipe, station, upgrade target and the current count
    /// of the result item into __state, which Harmony hands to CraftPost. Any failure leaves the
    /// default state, whose Active is false.
    /// </summary>
    private static void CraftPre(InventoryGui __instance, out CraftState __state)
    {
        __state = default;
        try
        {
            Player p = Me;
            if (p == null) return;
            Recipe recipe = FRecipe?.GetValue(__instance) as Recipe;
            if (recipe?.m_item == null) return;
            ItemDrop.ItemData upgrade = FUpgrade?.GetValue(__instance) as ItemDrop.ItemData;
            __state = new CraftState
            {
                Active = true,
                Recipe = recipe,
                Station = p.GetCurrentCraftingStation(),
                Upgrade = upgrade,
                UpgradeQuality = upgrade != null ? upgrade.m_quality : 0,
                Count = CountOf(p.GetInventory(), recipe.m_item.m_itemData.m_shared.m_name),
                Multi = Mathf.Max(1, __instance.m_multiCraftAmount),
            };
        }
        catch { }
    }

    /// <summary>
    /// Harmony postfix on DoCrafting: grants EXP, then rolls the bonus item and the material
    /// refund, all from the state CraftPre saved.
    /// </summary>
    private static void CraftPost(CraftState __state)
    {
        if (!__state.Active) return;
        try
        {
            Player p = Me;
            if (p == null) return;
            Recipe recipe = __state.Recipe;
            SkillType t = SkillFor(__state.Station, recipe);
            if (t == 0) return;
            Inventory inv = p.GetInventory();

            // An upgrade grants only when the quality actually rose, and skips the bonus and
            // refund rolls.
            if (__state.Upgrade != null)
            {
                // Upgrade: EXP equals the new quality level.
                if (__state.Upgrade.m_quality > __state.UpgradeQuality) ZallarexSkills.Grant(p, t, __state.Upgrade.m_quality);
                return;
            }

            // Items made is the count gained since CraftPre; if the count did not rise, nothing is
            // granted or rolled.
            int made = CountOf(inv, recipe.m_item.m_itemData.m_shared.m_name) - __state.Count;
            if (made <= 0) return;
            int mult = Mathf.Max(1, __state.Multi);

            if (t == Cooking)
            {
                float food = FoodStats(recipe.m_item.m_itemData.m_shared);
                // One CookExp call per multi-craft unit, so each unit advances the streak.
                for (int i = 0; i < mult; i++) ZallarexSkills.Grant(p, Cooking, CookExp(food));
            }
            else
            {
                // 1 + a fifth of the total materials, per item crafted
                int total = 0;
                if (recipe.m_resources != null)
                    foreach (Piece.Requirement r in recipe.m_resources)
                        if (r != null) total += Mathf.Max(0, r.m_amount);
                // A recipe needing 10 materials in total, crafted with multi 2, gives (1 + 10/5) ×
                // 2 = 6 EXP.
                ZallarexSkills.Grant(p, t, (1f + total / 5f) * mult);
            }

            // The bonus chance is 0.3% per skill level, so a level-50 skill rolls a bonus 15% of
            // the time; it needs a station, so hand crafting never gets one.
            GameObject prefab = recipe.m_item.gameObject;

            // Bonus items: a small chance per skill level at a station.
            if (__state.Station != null && UnityEngine.Random.value < Chance(t, 0.003f))
            {
                // Stackable results give about a quarter of the amount made, at least 1: made 8
                // gives 2, made 2 rounds 0.5 randomly but the floor lifts it to 1; unstackable
                // results give one.
                int extra = recipe.m_item.m_itemData.m_shared.m_maxStackSize > 1
                    ? Mathf.Max(1, RoundRandom(made * 0.25f)) : 1;
                // The popup appears only if the inventory accepted the items.
                if (inv.AddItem(prefab, extra)) Popup(p.transform.position, "+" + extra);
            }

            // Cost refund: 30% of the materials back (half at Crafting 75).
            if ((t == Crafting || t == Forging) && recipe.m_resources != null
                && UnityEngine.Random.value < Chance(t, 0.0015f))
            {
                // Refund chance is 0.15% per level. Each material returns a randomly rounded share
                // of amount × multi: 5 of one material with multi 2 at 30% gives 3.
                foreach (Piece.Requirement r in recipe.m_resources)
                {
                    if (r?.m_resItem == null || r.m_amount <= 0) continue;
                    // The rate follows the Crafting level even when t is Forging.
                    int back = RoundRandom(r.m_amount * mult * (ZallarexSkills.Level(Crafting) >= 75 ? 0.5f : 0.3f));
                    if (back > 0) inv.AddItem(r.m_resItem.gameObject, back);
                }
                p.Message(MessageHud.MessageType.TopLeft, "Materials refunded");
            }
        }
        catch (Exception e)
        {
            // Errors are logged only with debug logging on.
            if (Plugin.DebugLog.Value) Plugin.Log.LogWarning("Crafting EXP: " + e.Message);
        }
    }

    // ------------------------------ Repairs ------------------------------

    private static readonly Dictionary<ItemDrop.ItemData, float> _before = new Dictionary<ItemDrop.ItemData, float>();

    /// <summary>
    /// Harmony prefix on RepairOneItem: snapshots the durability of every durable item in the
    /// inventory, keyed by the item object, so RepairPost can see which one changed. The map is
    /// cleared first so entries from an earlier pass can't carry over.
    /// </summary>
    private static void RepairPre()
    {
        _before.Clear();
        try
        {
            Player p = Me;
            if (p == null) return;
            foreach (ItemDrop.ItemData item in p.GetInventory().GetAllItems())
                if (item?.m_shared != null && item.m_shared.m_useDurability)
                    _before[item] = item.m_durability;
        }
        catch { }
    }

    /// <summary>
    /// Harmony postfix: adds up the durability each item gained as a percent of its maximum and
    /// grants 0.05 EXP per percent, to Forging at a forge and Crafting elsewhere. Raising a 200-max
    /// item from 40 to 100 is 30%, worth 1.5 EXP; items whose durability didn't rise, or with no
    /// maximum, add nothing.
    /// </summary>
    private static void RepairPost()
    {
        try
        {
            Player p = Me;
            if (p == null || _before.Count == 0) return;
            float percent = 0f;
            foreach (KeyValuePair<ItemDrop.ItemData, float> kv in _before)
            {
                float max = kv.Key.GetMaxDurability();
                if (max > 0f && kv.Key.m_durability > kv.Value)
                    percent += (kv.Key.m_durability - kv.Value) / max * 100f;
            }
            // Cleared here too so the snapshot doesn't hold item references between repairs.
            _before.Clear();
            if (percent <= 0f) return;
            SkillType t = IsForge(p.GetCurrentCraftingStation()) ? Forging : Crafting;
            ZallarexSkills.Grant(p, t, 0.05f * percent);
        }
        catch { }
    }

    // ------------------------------ Building -----------------------------

    private static void PlacePost(Player __instance, Piece __0)
    {
        // Harmony postfix on PlacePiece: only the local player's placements count, plants are
        // skipped, and EXP is a fifth of the total material cost, so a piece costing 10 gives 2
        // Crafting EXP.
        try
        {
            if (__instance != Me || __0 == null || __0.GetComponent<Plant>() != null || __0.m_resources == null) return;
            int cost = 0;
            foreach (Piece.Requirement r in __0.m_resources)
                if (r != null) cost += Mathf.Max(0, r.m_amount);
            if (cost > 0) ZallarexSkills.Grant(__instance, Crafting, cost / 5f);
        }
        catch { }
    }

    // --------------------------- Cooking & Alchemy ---------------------------

    private static readonly MethodInfo MGetSlot = AccessTools.Method(typeof(CookingStation), "GetSlot");
    /// <summary>
    /// Private game methods looked up by name; each may be null, and the callers check before
    /// invoking.
    /// </summary>
    private static readonly MethodInfo MIsDone = AccessTools.Method(typeof(CookingStation), "IsItemDone");
    private static readonly MethodInfo MHaveDone = AccessTools.Method(typeof(CookingStation), "HaveDoneItem");
    private static readonly MethodInfo MStatus = AccessTools.Method(typeof(Fermenter), "GetStatus");
    private static readonly MethodInfo MContent = AccessTools.Method(typeof(Fermenter), "GetContentName");

    /// <summary>
    /// Returns the name of the first slot item the station reports as done, or null. GetSlot is
    /// invoked only when it takes five parameters; its fourth is by-ref, so a fresh instance of its
    /// element type fills that argument, and the item name is read back from index 1 after the
    /// call.
    /// </summary>
    private static string DoneItem(CookingStation s)
    {
        if (MGetSlot == null || MIsDone == null) return null;
        int n = s.m_slots != null ? s.m_slots.Length : 0;
        for (int i = 0; i < n; i++)
        {
            object[] args = MGetSlot.GetParameters().Length == 5
                ? new object[] { i, "", 0f, null, false } : null;
            if (args == null) return null;
            args[3] = Activator.CreateInstance(MGetSlot.GetParameters()[3].ParameterType.GetElementType());
            MGetSlot.Invoke(s, args);
            string item = args[1] as string;
            if (!string.IsNullOrEmpty(item) && (bool)MIsDone.Invoke(s, new object[] { item })) return item;
        }
        return null;
    }

    /// <summary>
    /// Harmony prefix on OnInteract: only when the local player interacts and the station has a
    /// finished item does it record that item's name for CookPost; null means no EXP.
    /// </summary>
    private static void CookPre(CookingStation __instance, Humanoid __0, out string __state)
    {
        __state = null;
        try
        {
            if (__0 != Me || MHaveDone == null || !(bool)MHaveDone.Invoke(__instance, null)) return;
            __state = DoneItem(__instance);
        }
        catch { }
    }

    /// <summary>
    /// Harmony postfix: grants Cooking EXP from the dish's food stats through the streak, reports
    /// the dish to ProfessionBonuses, and at 0.3% per Cooking level drops one more of it.
    /// </summary>
    private static void CookPost(CookingStation __instance, string __state)
    {
        if (string.IsNullOrEmpty(__state) || Me == null) return;
        try
        {
            ZallarexSkills.Grant(Me, Cooking, CookExp(FoodStats(__state)));
            ProfessionBonuses.CookedOff(__state);
            if (UnityEngine.Random.value < Chance(Cooking, 0.003f))
            {
                GameObject prefab = ObjectDB.instance?.GetItemPrefab(__state);
                if (prefab != null)
                {
                    Vector3 at = __instance.transform.position + Vector3.up;
                    // The bonus is spawned in the world above the station, not added to the
                    // inventory.
                    UnityEngine.Object.Instantiate(prefab, at, Quaternion.identity);
                    Popup(__instance.transform.position, "+1");
                }
            }
        }
        catch { }
    }

    /// <summary>
    /// Harmony prefix on Fermenter.Interact: when the local player uses a fermenter whose status
    /// reads "Ready", finds the conversion whose source prefab name matches the content and passes
    /// it to TapPost.
    /// </summary>
    private static void TapPre(Fermenter __instance, Humanoid __0, out Fermenter.ItemConversion __state)
    {
        __state = null;
        try
        {
            if (__0 != Me || MStatus == null || MContent == null) return;
            if (MStatus.Invoke(__instance, null)?.ToString() != "Ready") return;
            string name = MContent.Invoke(__instance, null) as string;
            if (string.IsNullOrEmpty(name) || __instance.m_conversion == null) return;
            foreach (Fermenter.ItemConversion c in __instance.m_conversion)
                if (c?.m_from != null && c.m_from.gameObject.name == name) { __state = c; break; }
        }
        catch { }
    }

    /// <summary>
    /// Harmony postfix: acts only if Interact returned true; grants 0.5 Alchemy EXP per produced
    /// item, counting at least 1, so a conversion producing 6 gives 3 EXP, and may spawn one extra
    /// output at the output point.
    /// </summary>
    private static void TapPost(Fermenter __instance, bool __result, Fermenter.ItemConversion __state)
    {
        if (!__result || __state == null || Me == null) return;
        try
        {
            ZallarexSkills.Grant(Me, Alchemy, 0.5f * Mathf.Max(1, __state.m_producedItems));
            if (__state.m_to != null) ProfessionBonuses.Tapped(__state.m_to.m_itemData.m_shared.m_name);
            if (__state.m_to != null && UnityEngine.Random.value < Chance(Alchemy, 0.003f))
            {
                Transform outp = __instance.m_outputPoint != null ? __instance.m_outputPoint : __instance.transform;
                UnityEngine.Object.Instantiate(__state.m_to.gameObject,
                    outp.position + Vector3.up * 0.3f, Quaternion.identity);
                Popup(__instance.transform.position, "+1");
            }
        }
        catch { }
    }

    // Hooks installed only if the target methods exist (names moved a
    // little across game updates).
    internal static void Patch(Harmony h)
    {
        // Each hook is patched on its own, so a missing method or a failed patch logs a warning
        // and the rest still go in.
        if (!ZallarexSkills.On) return;
        Hook(typeof(InventoryGui), "DoCrafting", null, "CraftPre", "CraftPost");
        Hook(typeof(InventoryGui), "RepairOneItem", null, "RepairPre", "RepairPost");
        Hook(typeof(InventoryGui), "Awake", null, null, "GuiAwakePost");
        Hook(typeof(Player), "PlacePiece", null, null, "PlacePost");
        Hook(typeof(CookingStation), "OnInteract", null, "CookPre", "CookPost");
        Hook(typeof(Fermenter), "Interact", null, "TapPre", "TapPost");
        Hook(typeof(CraftingStation), "Start", null, null, "StationStartPost");

        // Resolves the method by name, or by argument types when given, and attaches the named
        // CraftingSkills methods as prefix and postfix; every call here passes null for the types.
        void Hook(Type t, string method, Type[] args, string prefix = null, string postfix = null)
        {
            try
            {
                MethodInfo m = args != null ? AccessTools.Method(t, method, args) : AccessTools.Method(t, method);
                if (m == null) { Plugin.Log.LogWarning("Crafting skills: " + t.Name + "." + method + " not found (game update?)"); return; }
                h.Patch(m,
                    prefix != null ? new HarmonyMethod(typeof(CraftingSkills), prefix) : null,
                    postfix != null ? new HarmonyMethod(typeof(CraftingSkills), postfix) : null);
            }
            catch (Exception e) { Plugin.Log.LogWarning("Crafting skills (" + t.Name + "." + method + "): " + e.Message); }
        }
    }

    /// <summary>
    /// Zeroes the game's own crafting bonus chance when the inventory GUI starts, leaving bonus
    /// items to the roll in CraftPost.
    /// </summary>
    private static void GuiAwakePost(InventoryGui __instance)
    {
        try { __instance.m_craftBonusChance = 0f; } catch { }
    }

    /// <summary>
    /// Switches each forge's crafting skill to Forging as the station starts.
    /// </summary>
    private static void StationStartPost(CraftingStation __instance)
    {
        try { if (IsForge(__instance)) __instance.m_craftingSkill = Forging; } catch { }
    }
}
