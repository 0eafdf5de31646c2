/*
 * Lets only the local player open the enchanting window by interacting with this table, refusing
 * held presses and item use. The hover text is run through localization when an instance exists
 * and otherwise falls back to a fixed label showing the E key.
 */
using BepInEx.Configuration;
using ZallaRex.UI;
using UnityEngine;

namespace ZallaRex
{
    /// <summary>
    /// A hoverable table that opens the enchanting window for the local player.
    /// </summary>
    internal sealed class EnchantTable : MonoBehaviour, Hoverable, Interactable
    {
        public string GetHoverText() =>
            Localization.instance == null
                ? "Enchanting Table\n[<color=yellow><b>E</b></color>] Use"
                : Localization.instance.Localize("Enchanting Table\n[<color=yellow><b>$KEY_Use</b></color>] Use");

        public string GetHoverName() => "Enchanting Table";
        public float GetHoverOffset() => 0f;

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // A held press or a press by anyone other than the local player returns false without
            // opening the window.
            if (hold || user != Player.m_localPlayer) return false;
            ZallarexUI.OpenEnchanting(this);
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    }
}
