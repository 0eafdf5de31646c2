/*
 * Drives the mod's UI each frame and hooks the game so open windows own input. UiTicker.Update
 * runs HUD editing, Esc handling, the canvas order, the mouse probe, the hot bars, the conviction
 * display, the book and the class prompt in that order, catching exceptions so one failure skips
 * only the rest of that frame. Harmony patches build the UI when the HUD wakes, deny player and
 * controller input while a window is open, free the cursor, and keep the escape menu from reacting
 * to an Esc the UI has already used.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ZallaRex.UI
{
    /// <summary>One MonoBehaviour for the lot: Esc handling, canvas order, hot-bar refresh, conviction display.</summary>
    internal sealed class UiTicker : MonoBehaviour
    {
        // Canvas sorting order while a window is open or the HUD is being edited.
        internal const int WindowOrder = 5000;

        private void Update()
        {
            try
            {
                HudEdit.Tick();
                if (ZallarexUI.AnyWindowOpen && !ZallarexUI.CapturingKey && BepInEx.UnityInput.Current.GetKeyDown(KeyCode.Escape))
                {
                    // Esc closes the confirm veil first, not the whole book and the choice with it.
                    if (ZallarexUI.Confirm != null && ZallarexUI.Confirm.IsOpen) ZallarexUI.Confirm.Close();
                    else ZallarexUI.CloseAll();
                    // Records the frame in which Esc was used, so the Menu patch can ignore it.
                    UiInput.EscapeEaten = Time.frameCount;
                }
                // Windows are closed when there is no local player any more.
                if (ZallarexUI.AnyWindowOpen && !Player.m_localPlayer) ZallarexUI.CloseAll();

                if (ZallarexUI.Canvas != null)
                {
                    // 30 is the resting order; 5000 lifts the canvas above the game's UI while a
                    // window is open or the HUD is being edited.
                    int want = (ZallarexUI.AnyWindowOpen || HudEdit.Active) ? WindowOrder : 30;
                    if (ZallarexUI.Canvas.sortingOrder != want) ZallarexUI.Canvas.sortingOrder = want;
                }

                UiProbe.Tick();
                foreach (Hotbar bar in ZallarexUI.Bars) bar?.Tick();
                ZallarexUI.Conviction?.Tick();
                ZallarexUI.Book?.Tick();
                ClassPrompt.Tick();
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("UI tick: " + e.Message);
            }
        }
    }

    /// <summary>
    /// Logs the UI elements under the mouse for a set time after Start, as a layout aid.
    /// </summary>
    internal static class UiProbe
    {
        private static float _until;
        private static string _last;
        internal static void Start(float seconds) { _until = Time.unscaledTime + seconds; _last = null; }
        internal static void Tick()
        {
            // Does nothing once the time set by Start has passed, or with no event system.
            if (Time.unscaledTime > _until || EventSystem.current == null) return;
            PointerEventData ped = new PointerEventData(EventSystem.current) { position = BepInEx.UnityInput.Current.mousePosition };
            System.Collections.Generic.List<RaycastResult> hits = new System.Collections.Generic.List<RaycastResult>();
            EventSystem.current.RaycastAll(ped, hits);
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            // Lists at most six hits, each with its root canvas name and sorting order.
            for (int i = 0; i < hits.Count && i < 6; i++)
            {
                GameObject go = hits[i].gameObject;
                Canvas c = go.GetComponentInParent<Canvas>();
                sb.Append(i == 0 ? "" : " | ").Append(Path(go.transform))
                  .Append(" [canvas ").Append(c != null ? c.rootCanvas.name + " order " + c.rootCanvas.sortingOrder : "?").Append("]");
            }
            string s = hits.Count == 0 ? "(nothing)" : sb.ToString();
            // Logs only when the list of hits changes, not every frame.
            if (s == _last) return;
            _last = s;
            Plugin.Log.LogInfo("UI under mouse: " + s);
        }
        /// <summary>
        /// The object's name with up to three ancestors: Label under Button, Row and List gives
        /// List/Row/Button/Label.
        /// </summary>
        private static string Path(Transform t)
        {
            string s = t.name;
            for (int i = 0; i < 3 && t.parent != null; i++) { t = t.parent; s = t.name + "/" + s; }
            return s;
        }
    }

    internal static class UiInput
    {
        /// <summary>
        /// Frame number of the last Esc the UI used; -1 means none yet.
        /// </summary>
        internal static int EscapeEaten = -1;
    }

    [HarmonyLib.HarmonyPatch(typeof(Hud), "Awake")]
    internal static class HudAwakePatch
    {
        /// <summary>
        /// Builds the mod's UI each time the game's HUD wakes.
        /// </summary>
        private static void Postfix(Hud __instance) => ZallarexUI.Build(__instance);
    }
    [HarmonyLib.HarmonyPatch(typeof(Player), "TakeInput")]
    internal static class PlayerInputPatch
    {
        /// <summary>
        /// With a window open, the player and controller are told to take no input.
        /// </summary>
        private static void Postfix(ref bool __result) { if (ZallarexUI.AnyWindowOpen) __result = false; }
    }
    [HarmonyLib.HarmonyPatch(typeof(PlayerController), "TakeInput")]
    internal static class ControllerInputPatch
    {
        private static void Postfix(ref bool __result) { if (ZallarexUI.AnyWindowOpen) __result = false; }
    }
    [HarmonyLib.HarmonyPatch(typeof(GameCamera), "UpdateMouseCapture")]
    internal static class MouseCapturePatch
    {
        /// <summary>
        /// Runs after the game sets the cursor, so the cursor stays free and shown over windows and
        /// HUD editing.
        /// </summary>
        private static void Postfix()
        {
            if (!ZallarexUI.AnyWindowOpen && !HudEdit.Active) return;
            ZCursor.LockState = CursorLockMode.None;
            ZCursor.Show();
        }
    }
    /// <summary>
    /// Returning false skips Menu.Update for that frame. With Esc used at frame 100, the test 100
    /// &lt; frame - 1 fails at frames 100 and 101 and passes again from frame 102.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(Menu), "Update")]
    internal static class MenuEscapePatch
    {
        // Esc closed our class book AND opened the escape menu the same frame. With a window open
        // the menu stays out of it regardless, and also in the frame Esc closed one and the frame after.
        private static bool Prefix() => !ZallarexUI.AnyWindowOpen && !HudEdit.Active && UiInput.EscapeEaten < Time.frameCount - 1;
    }
}
