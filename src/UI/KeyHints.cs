/*
 * Restacks the game's combat, fishing and building key hints into one column anchored at the
 * bottom-right of the screen. A Harmony postfix on KeyHints.Start runs when the setting is on. It
 * reads each hint object from a private field by name and hands it to Stack. Stack takes the
 * object out of its parent's layout, anchors it, and replaces any horizontal or grid group with a
 * self-sizing vertical one.
 */
using System;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace ZallaRex.UI
{
    // Restack the Combat / Fishing / Building hints in one bottom-right column.
    [HarmonyPatch(typeof(KeyHints), "Start")]
    internal static class KeyHintsLayout
    {
        private static void Postfix(KeyHints __instance)
        {
            // When the setting is missing or off, the game's layout is left untouched.
            if (ZallarexConfig.MoveKeyHints == null || !ZallarexConfig.MoveKeyHints.Value) return;

            foreach (var name in new[] { "m_combatHints", "m_fishingHints", "m_buildHints" })
            {
                // The fields are private, so they are looked up by name through reflection. A
                // field that is missing is skipped, and the other hint groups are still handled.
                var field = AccessTools.Field(typeof(KeyHints), name);
                if (field == null) continue;
                Stack(field.GetValue(__instance) as GameObject, name);
            }
        }

        private static void Stack(GameObject hints, string what)
        {
            RectTransform rt;
            try
            {
                if (hints == null || (rt = hints.transform as RectTransform) == null) return;
                if (Plugin.DebugLog.Value) Describe(rt, what);

                // ignoreLayout stops any layout group on the parent from moving the object, so the
                // anchor below decides where it goes.
                var le = hints.GetComponent<LayoutElement>() ?? hints.AddComponent<LayoutElement>();
                le.ignoreLayout = true;

                // Anchored at the bottom-right corner.
                rt.anchorMin = rt.anchorMax = new Vector2(1f, 0f);
                rt.pivot = new Vector2(1f, 0f);
                // The column sits 24 units in from the right edge and 150 up from the bottom, with
                // its bottom-right corner at that point.
                rt.anchoredPosition = new Vector2(-24f, 150f);

                var hlg = hints.GetComponent<HorizontalLayoutGroup>();
                // DestroyImmediate is used rather than Destroy because Destroy waits until the
                // frame's end, and the vertical group added below would still meet the old group
                // on the same object.
                if (hlg != null) UnityEngine.Object.DestroyImmediate(hlg);

                var grid = hints.GetComponent<GridLayoutGroup>();
                if (grid != null) UnityEngine.Object.DestroyImmediate(grid);

                // The hints are laid out as one column.
                var vlg = hints.GetComponent<VerticalLayoutGroup>() ?? hints.AddComponent<VerticalLayoutGroup>();
                vlg.childAlignment = TextAnchor.LowerRight;
                vlg.spacing = 4f;
                vlg.childControlWidth = true;
                vlg.childControlHeight = true;
                vlg.childForceExpandWidth = false;
                vlg.childForceExpandHeight = false;
                // Children stack in hierarchy order.
                vlg.reverseArrangement = false;

                // The stack sizes itself to its rows; the anchor does the placing.
                var fit = hints.GetComponent<ContentSizeFitter>() ?? hints.AddComponent<ContentSizeFitter>();
                fit.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
                fit.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

                LayoutRebuilder.ForceRebuildLayoutImmediate(rt);   // otherwise the first rebuild is a frame late
            }
            catch (Exception e)
            {
                // A failure is logged per hint group, and the loop in Postfix goes on to the rest.
                Plugin.Log.LogWarning("Key hints (" + what + "): " + e.Message);
            }
        }

        private static void Describe(RectTransform rt, string what)
        {
            var sb = new System.Text.StringBuilder(
                $"Key hints ({what}): {rt.name} anchors {rt.anchorMin}-{rt.anchorMax} pos {rt.anchoredPosition} size {rt.sizeDelta}");
            foreach (var c in rt.GetComponents<Component>()) sb.Append(" [" + c.GetType().Name + "]");
            foreach (Transform child in rt)
                sb.Append($"\n   - {child.name} active={child.gameObject.activeSelf}");
            Plugin.Log.LogInfo(sb.ToString());
        }
    }
}
