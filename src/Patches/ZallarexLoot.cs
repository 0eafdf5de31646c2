/*
 * Harmony patches that hook into the game's death, equip, tooltip, hover-text, inventory-grid and
 * hotbar code so the loot system can act and show rarity. The death prefix filters out players and
 * characters without enabled drops before handing the character to ZallarexLoot.OnDeath. Equip
 * changes by the local player call Progress.Touch. The tooltip and hover postfixes prepend text to
 * the game's string. The grid and hotbar postfixes map each rarity item to its slot, show a border
 * there, then hide borders on every slot not touched in that pass. Every patch catches its own
 * exceptions, so a failure leaves the game's own result in place; only the death patch logs it.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ZallaRex;

/// <summary>
/// Kill loot: bonus drops on non-player kills whose drops are enabled.
/// </summary>
[HarmonyPatch(typeof(Character), "OnDeath")]
static class ZallarexLootDeathPatch
{
    /// <summary>
    /// Bound once when the class initialises, this reads the private m_dropsEnabled flag directly
    /// on each call.
    /// </summary>
    static readonly AccessTools.FieldRef<CharacterDrop, bool> DropsOn =
        AccessTools.FieldRefAccess<CharacterDrop, bool>("m_dropsEnabled");

    /// <summary>
    /// Low priority makes Harmony run this prefix after higher-priority prefixes on OnDeath.
    /// </summary>
    [HarmonyPriority(Priority.Low)]
    static void Prefix(Character __instance)
    {
        try
        {
            // Player deaths never produce bonus loot.
            if (__instance == null || __instance is Player) return;
            var drop = __instance.GetComponent<CharacterDrop>();
            // Characters with no CharacterDrop component, or with drops switched off, get no bonus
            // roll.
            if (drop == null || !DropsOn(drop)) return;
            ZallarexLoot.OnDeath(__instance);
        }
        catch (Exception ex) { Plugin.Log.LogWarning("ZallaRex loot: " + ex.Message); }
    }
}

/// <summary>Progress is refreshed when the local player equips or unequips
/// an item.</summary>
[HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipItem))]
static class ZallarexLootEquipPatch
{
    static void Postfix(Humanoid __instance)
    {
        // Equips by other humanoids are ignored; only the local player's changes refresh progress.
        if (__instance != null && __instance == Player.m_localPlayer) Progress.Touch();
    }
}

[HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UnequipItem))]
static class ZallarexLootUnequipPatch
{
    static void Postfix(Humanoid __instance)
    {
        if (__instance != null && __instance == Player.m_localPlayer) Progress.Touch();
    }
}

/// <summary>Item tooltips get the loot header on top; compare tooltips get
/// an upgrade preview instead.</summary>
[HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip),
    new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) })]
static class ZallarexLootTooltipPatch
{
    // Harmony passes the first three GetTooltip arguments by position; the third one picks between
    // the preview branch and the header branch.
    static void Postfix(ItemDrop.ItemData __0, int __1, bool __2, ref string __result)
    {
        try
        {
            if (__2) // compare — prepend an upgrade preview if it has one
            {
                // The preview receives the item and the second tooltip argument.
                string prev = UI.UpgradeInfo.Preview(__0, __1);
                if (!string.IsNullOrEmpty(prev)) __result = prev + "\n\n" + __result;
                // Returning here keeps the loot header off tooltips that already took the preview
                // branch.
                return;
            }
            string header = ZallarexLoot.Header(__0);
            if (!string.IsNullOrEmpty(header)) __result = header + "\n\n" + __result;
        }
        catch { }
    }
}

/// <summary>World-drop hover text: hidden where personal loot hides the
/// drop, else prefixed with the rarity tag.</summary>
[HarmonyPatch(typeof(ItemDrop), nameof(ItemDrop.GetHoverText))]
static class ZallarexLootHoverPatch
{
    static void Postfix(ItemDrop __instance, ref string __result)
    {
        try
        {
            // Hiding is done by blanking the whole hover string.
            if (PersonalLoot.HiddenHere(__instance)) { __result = ""; return; }
            // With a null drop, the null-conditional hands RarityOf a null item.
            var r = ZallarexLoot.RarityOf(__instance?.m_itemData);
            if (r == ZallarexLoot.Rarity.None) return;
            // The rarity's enum value indexes both the colour and name arrays, wrapping the name
            // in a rich-text colour tag before the game's text.
            __result = "<color=" + ZallarexLoot.RarityHex[(int)r] + ">[" + ZallarexLoot.RarityNames[(int)r] + "]</color> " + __result;
        }
        catch { }
    }
}

/// <summary>Inventory panel grid: rebuild the slot rarity borders after the
/// engine finished its UI pass.</summary>
[HarmonyPatch(typeof(InventoryGrid), nameof(InventoryGrid.UpdateGui))]
static class ZallarexLootGridPatch
{
    /// <summary>
    /// These field refs read the grid's private slot list, inventory and column count.
    /// </summary>
    static readonly AccessTools.FieldRef<InventoryGrid, List<InventoryElement>> Elements =
        AccessTools.FieldRefAccess<InventoryGrid, List<InventoryElement>>("m_elements");
    static readonly AccessTools.FieldRef<InventoryGrid, Inventory> Inv =
        AccessTools.FieldRefAccess<InventoryGrid, Inventory>("m_inventory");
    static readonly AccessTools.FieldRef<InventoryGrid, int> Width =
        AccessTools.FieldRefAccess<InventoryGrid, int>("m_width");

    static void Postfix(InventoryGrid __instance)
    {
        try
        {
            var elements = Elements(__instance);
            var inv = Inv(__instance);
            if (elements == null || inv == null) return;
            int width = Width(__instance);
            // This holds the indices that received a border, so the second loop can hide all the
            // others.
            var touched = new HashSet<int>();
            foreach (var it in inv.GetAllItems())
            {
                var r = ZallarexLoot.RarityOf(it);
                if (r == ZallarexLoot.Rarity.None) continue;
                // Slots are laid out row-major: grid position (2,1) in a grid 8 wide gives index
                // 1*8+2 = 10.
                int idx = it.m_gridPos.y * width + it.m_gridPos.x;
                // Positions that fall outside the element list are skipped rather than indexed.
                if (idx < 0 || idx >= elements.Count) continue;
                var img = elements[idx]?.m_icon;
                if (img == null) continue;
                RaritySlots.Show(img, r);
                touched.Add(idx);
            }
            // Clear borders on slots that no longer hold rarity items.
            for (int i = 0; i < elements.Count; i++)
                if (!touched.Contains(i) && elements[i]?.m_icon != null)
                    RaritySlots.Hide(elements[i].m_icon);
        }
        catch { }
    }
}

[HarmonyPatch(typeof(HotkeyBar), "UpdateIcons")]
static class ZallarexLootHotbarPatch
{
    /// <summary>
    /// Plain FieldInfo is used here; elements are read as a non-generic IList, and their icon field
    /// is resolved from the runtime element type.
    /// </summary>
    static readonly System.Reflection.FieldInfo FElements =
        AccessTools.Field(typeof(HotkeyBar), "m_elements");
    static readonly System.Reflection.FieldInfo FItems =
        AccessTools.Field(typeof(HotkeyBar), "m_items");
    static System.Reflection.FieldInfo _fIcon;

    static void Postfix(HotkeyBar __instance)
    {
        try
        {
            var elements = FElements?.GetValue(__instance) as System.Collections.IList;
            var items = FItems?.GetValue(__instance) as List<ItemDrop.ItemData>;
            if (elements == null || items == null || elements.Count == 0) return;
            // The m_icon field is looked up once, from the type of the first element, and cached
            // in the static.
            if (_fIcon == null) _fIcon = AccessTools.Field(elements[0].GetType(), "m_icon");
            if (_fIcon == null) return;
            var touched = new HashSet<int>();
            foreach (var it in items)
            {
                if (it == null) continue;
                // Only the x grid coordinate picks the hotbar slot.
                int x = it.m_gridPos.x;
                if (x < 0 || x >= elements.Count) continue;
                var r = ZallarexLoot.RarityOf(it);
                if (r == ZallarexLoot.Rarity.None) continue;
                var img = _fIcon.GetValue(elements[x]) as UnityEngine.UI.Image;
                RaritySlots.Show(img, r);
                touched.Add(x);
            }
            // Every slot that got no border this pass has its border hidden, including slots whose
            // item has no rarity.
            for (int i = 0; i < elements.Count; i++)
            {
                if (touched.Contains(i)) continue;
                var img = _fIcon.GetValue(elements[i]) as UnityEngine.UI.Image;
                RaritySlots.Hide(img);
            }
        }
        catch { }
    }
}
