using HarmonyLib;

namespace ZallaRex.UI;

// Records which item the inventory tooltip was just built for, so the compare box knows what is hovered.
[HarmonyPatch(typeof(InventoryGrid), "CreateItemTooltip")]
internal static class GearCompareHoverPatch
{
    private static void Postfix(ItemDrop.ItemData __0)
    {
        // A failure here must never stop the vanilla tooltip from being built.
        try { GearCompare.Hovered(__0); } catch { }
    }
}
