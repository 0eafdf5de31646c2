/*
 * Startup and class-change hooks: registers the talents status effect and then the three classes,
 * applies the Paladin's Harmony patches, and on a class change plays an effect, announces the new
 * class with its level and refreshes the UI.
 */
using System;
using HarmonyLib;
using ZallaRex.Mage;
using ZallaRex.Paladin;
using ZallaRex.UI;
using ZallaRex.Warrior;
using UnityEngine;

namespace ZallaRex;

/// <summary>Class registration entry points</summary>
internal static class ClassSetup
{
    /// <summary>Registers the talents status effect, then each class; one failing class doesn't stop the others</summary>
    internal static void RegisterAll()
    {
        // Sits outside any try block, so an exception here stops the class registrations below.
        GameData.AddStatusEffect<SE_ZallaRex_Talents>("ZallaRex_Talents", "Talents", () => null);

        // Each class registers in its own try, so a failure is logged as an error and the
        // remaining classes still load.
        try { WarriorClass.Register(); } catch (Exception e) { Plugin.Log.LogError($"Warrior failed to load: {e}"); }
        try { PaladinSetup.Register(); } catch (Exception e) { Plugin.Log.LogError($"Paladin failed to load: {e}"); }
        try { MageClass.Register(); } catch (Exception e) { Plugin.Log.LogError($"Mage failed to load: {e}"); }
    }

    internal static void Patch(Harmony h)
    {
        // Only the Paladin applies patches here; a failure is logged and does not propagate.
        try { PaladinSetup.Patch(h); } catch (Exception e) { Plugin.Log.LogError($"Paladin patches failed: {e}"); }
    }

    /// <summary>Greeting feedback and window refresh after a class change</summary>
    internal static void OnClassChanged(ZallarexClass from, ZallarexClass to)
    {
        var p = Player.m_localPlayer;
        // Without a local player, neither the feedback nor the UI refresh happens.
        if (p == null) return;
        // A null target class skips the effect and message but still refreshes the UI.
        if (to != null)
        {
            Fx.Play(p.transform.position, "fx_GP_Activation");
            p.Message(MessageHud.MessageType.Center, $"<color=#ffd56a>You walk the path of the {to.Name}</color>\nLevel {Progress.Level(to)}");
        }
        ZallarexUI.Refresh();
    }
}
