/*
 * A Harmony postfix on EnemyHud.LateUpdate that runs while Nameplates.Active and walks the HUD's
 * private m_huds dictionary each frame. It hides each character's vanilla GUI object, except for
 * bosses, players other than Nameplates.ShownPlayer, and tamed non-players when the NpTames
 * setting is off. Both reflected fields are cached in statics. Any exception is logged only when
 * DebugLog is on.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ZallaRex.UI;

// Hide vanilla enemy HUDs whenever ZallaRex nameplates are active.
[HarmonyLib.HarmonyPatch(typeof(EnemyHud), "LateUpdate")]
static class HideVanillaEnemyBars
{
    /// <summary>
    /// Each field is resolved on first use and cached. If the lookup fails it stays null and is
    /// tried again on the next frame.
    /// </summary>
    static System.Reflection.FieldInfo _huds;
    static System.Reflection.FieldInfo _gui;

    /// <summary>
    /// Priority.Last runs this after other postfixes on LateUpdate, so the deactivation comes after
    /// anything they re-enable.
    /// </summary>
    [HarmonyLib.HarmonyPriority(HarmonyLib.Priority.Last)]
    static void Postfix(EnemyHud __instance)
    {
        if (!Nameplates.Active) return;
        try
        {
            if (_huds == null) _huds = HarmonyLib.AccessTools.Field(typeof(EnemyHud), "m_huds");
            var dict = _huds?.GetValue(__instance) as System.Collections.IDictionary;
            if (dict == null) return;
            foreach (System.Collections.DictionaryEntry kv in dict)
            {
                // The pattern match also skips characters Unity reports as destroyed, and entries
                // that have no HUD value.
                if (kv.Key is not Character c || c == null || kv.Value == null) continue;
                // Bosses, players other than the shown one, and tames (when tame nameplates are off)
                // keep the game's own tracker.
                bool keepVanilla = c.IsBoss() || (c is Player && c != Nameplates.ShownPlayer)
                    || (!(c is Player) && c.IsTamed() && ZallarexConfig.NpTames != null && !ZallarexConfig.NpTames.Value);
                if (keepVanilla)
                    continue;
                // The field is resolved from the first non-skipped value's runtime type and then
                // reused for every entry.
                if (_gui == null) _gui = HarmonyLib.AccessTools.Field(kv.Value.GetType(), "m_gui");
                var go = _gui?.GetValue(kv.Value) as GameObject;
                // Checking activeSelf avoids calling SetActive on every frame for bars that are
                // already hidden.
                if (go != null && go.activeSelf)
                    go.SetActive(false);
            }
        }
        catch (System.Exception ex) { if (Plugin.DebugLog.Value) Plugin.Log.LogWarning($"Hide enemy bars: {ex.Message}"); }
    }
}
