/*
 * When a hit on a non-player character mixes two or more damage types, the hit is shown as one
 * colored number per type, built in two Harmony prefixes that share the Marker string format. The
 * ApplyDamage prefix sums the hit into six parts and encodes the total and the parts into a marked
 * string. It passes that string to DamageText.ShowText, then clears the bool argument that let it
 * run. When the marked text reaches AddInworldText, the second prefix parses it and adds one
 * colored entry per part through reflection. SetupLast then moves each newest entry to a staggered
 * position.
 */
using System;
using System.Globalization;
using System.Reflection;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace ZallaRex.UI
{
    /// A hit that mixes damage types shows one floating number per type, each in its own color,
    /// set close together so they read as one group.
    internal static class SplitDamageText
    {
        /// <summary>
        /// The encoded text is Marker, the total, '|', then "index:value" pairs joined by ';'. For
        /// example, 30 physical and 12 fire encode as Marker + "42|0:30;1:12".
        /// </summary>
        private const string Marker = "LOEDMG|";

        /// "rrggbb", indexed by damage type.
        private static readonly string[] Colors =
        {
            "ffffff",   // physical
            "ff7a2e",   // fire
            "8fd8ff",   // frost
            "ffe14a",   // lightning
            "7ee35a",   // poison
            "c9a6ff",   // spirit
        };

        /// <summary>
        /// If the field is not found this is null, and SetupLast then returns without moving
        /// anything.
        /// </summary>
        private static readonly FieldInfo FTexts = AccessTools.Field(typeof(DamageText), "m_worldTexts");

        private static readonly System.Reflection.MethodInfo MAdd = AccessTools.Method(typeof(DamageText), "AddInworldText");
        private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

        [HarmonyPatch(typeof(Character), "ApplyDamage")]
        private static class ApplyDamagePatch
        {
            private static void Prefix(Character __instance, HitData __0, ref bool __1, HitData.DamageModifier __3)
            {
                // Instead of the plain total, show a marked text that carries the per-type breakdown.
                try
                {
                    // The prefix does nothing unless the bool argument is already true, a hit and
                    // a DamageText instance exist, and the target is not the player.
                    if (!__1 || __0 == null || DamageText.instance == null || __instance.IsPlayer()) return;

                    var d = __0.m_damage;
                    // Index 0 folds six physical fields into one part, so every index here lines
                    // up with the Colors table.
                    var parts = new[] { d.m_damage + d.m_blunt + d.m_slash + d.m_pierce + d.m_chop + d.m_pickaxe,
                                        d.m_fire, d.m_frost, d.m_lightning, d.m_poison, d.m_spirit };
                    float total = 0f;
                    int lines = 0;
                    var sb = new StringBuilder();
                    for (int i = 0; i < parts.Length; i++)
                    {
                        // Parts under 0.05 are skipped entirely, so they add neither a line nor
                        // anything to the total.
                        if (parts[i] < 0.05f) continue;
                        total += parts[i];
                        lines++;
                        if (sb.Length > 0) sb.Append(';');
                        // Values use invariant "0.#" formatting, so the decimal mark is always '.'
                        // and never collides with the ':', ';' or '|' separators.
                        sb.Append(i).Append(':').Append(parts[i].ToString("0.#", Inv));
                    }
                    // A hit of a single type, such as 15 fire alone, gives lines = 1 and returns
                    // here with the flag untouched, so the plain number is shown.
                    if (lines < 2 || total <= 0.1f) return;

                    string text = Marker + total.ToString("0.#", Inv) + "|" + sb;
                    DamageText.instance.ShowText(TypeOf(__3), __0.m_point, text, __instance.IsTamed());
                    // This is set only after the marked text has been shown; any exception above
                    // leaves the flag as it was.
                    __1 = false;
                }
                catch (Exception e)
                {
                    if (Plugin.DebugLog.Value) Plugin.Log.LogWarning("Split damage numbers: " + e.Message);
                }
            }

            /// <summary>
            /// All three resistant grades share one text style, as do all three weak grades; every
            /// other modifier falls through to Normal.
            /// </summary>
            private static DamageText.TextType TypeOf(HitData.DamageModifier m)
            {
                switch (m)
                {
                    case HitData.DamageModifier.Resistant:
                    case HitData.DamageModifier.VeryResistant:
                    case HitData.DamageModifier.SlightlyResistant: return DamageText.TextType.Resistant;
                    case HitData.DamageModifier.Weak:
                    case HitData.DamageModifier.VeryWeak:
                    case HitData.DamageModifier.SlightlyWeak: return DamageText.TextType.Weak;
                    case HitData.DamageModifier.Immune: return DamageText.TextType.Immune;
                    default: return DamageText.TextType.Normal;
                }
            }
        }

        [HarmonyPatch(typeof(DamageText), "AddInworldText")]
        private static class AddTextPatch
        {
            private static bool Prefix(DamageText __instance, DamageText.TextType __0, Vector3 __1, float __2, ref string __3, bool __4)
            {
                if (__3 == null || !__3.StartsWith(Marker, StringComparison.Ordinal)) return true;   // normal single-color number
                try
                {
                    // payload[0] is always the total, because Split returns at least one element.
                    var payload = __3.Substring(Marker.Length).Split('|');
                    // If the feature is off, the breakdown is missing, or AddInworldText could not
                    // be found, the text becomes just the total and the original method runs.
                    if ((ZallarexConfig.SplitDamageNumbers != null && !ZallarexConfig.SplitDamageNumbers.Value) || payload.Length < 2 || MAdd == null)
                    {
                        __3 = payload[0];
                        return true;
                    }

                    // Parse first, so a malformed string falls back to the total instead of
                    // a blank number.
                    var parts = new System.Collections.Generic.List<(int type, string text)>();
                    foreach (var part in payload[1].Split(';'))
                    {
                        int colon = part.IndexOf(':');
                        if (colon <= 0) continue;
                        if (!int.TryParse(part.Substring(0, colon), out int type)) continue;
                        if (type < 0 || type >= Colors.Length) continue;
                        parts.Add((type, part.Substring(colon + 1)));
                    }
                    if (parts.Count == 0) { __3 = payload[0]; return true; }
                    var cam = Utils.GetMainCamera();
                    var right = cam != null ? cam.transform.right : Vector3.right;
                    // A single random jitter is shared by all parts, so the group moves as one and
                    // stays together.
                    var origin = __1 + UnityEngine.Random.insideUnitSphere * 0.25f;

                    for (int p = 0; p < parts.Count; p++)
                    {
                        string colored = "<color=#" + Colors[parts[p].type] + ">" + parts[p].text + "</color>";
                        // The colored text does not start with Marker, so this same prefix lets
                        // the reflected call through to the original method.
                        MAdd.Invoke(__instance, new object[] { __0, __1, __2, colored, __4 });

                        // Each part is its own DamageText entity, so it rises independently.
                        // Offset them so the characters do not sit on top of one another.
                        var at = origin
                               + Vector3.up * (0.32f * p)
                               + right * (p % 2 == 0 ? -0.18f : 0.18f);
                        SetupLast(__instance, at);
                    }
                    // Returning false keeps the raw marked string from ever being drawn.
                    return false;
                }
                catch (Exception e)
                {
                    if (Plugin.DebugLog.Value) Plugin.Log.LogWarning("Split damage numbers: " + e.Message);
                    try { __3 = __3.Substring(Marker.Length).Split('|')[0]; }
                    catch { __3 = ""; }
                    return true;
                }
            }
        }

        private static FieldInfo _fPos, _fField;

        /// <summary>
        /// This relies on AddInworldText having just appended its entry to the end of m_worldTexts.
        /// </summary>
        private static void SetupLast(DamageText dt, Vector3 at)
        {
            var bucket = FTexts?.GetValue(dt) as System.Collections.IList;
            if (bucket == null || bucket.Count == 0) return;
            object entry = bucket[bucket.Count - 1];
            if (entry == null) return;

            // The field lookups are cached from the first entry's type and reused for all later
            // entries.
            if (_fPos == null) _fPos = AccessTools.Field(entry.GetType(), "m_worldPos");
            _fPos?.SetValue(entry, at);

            if (_fField == null) _fField = AccessTools.Field(entry.GetType(), "m_textField");
            if (_fField?.GetValue(entry) is TMPro.TMP_Text label && label != null)
            {
                label.richText = true;
                label.ForceMeshUpdate();
            }
        }
    }
}
