/*
 * When Epic Loot is loaded, Patch finds its helper types and methods by reflection and puts a Skip
 * prefix on three of its effect hooks. While crits are on, that prefix stops those effects from
 * running. ExtraChance and ExtraDamage then read the same effect values through the found methods,
 * as extra crit chance and crit damage. Patch also registers Rename to run on each ObjectDB load,
 * which relabels the effect texts. Every reflected call is guarded, so a missing type or member
 * gives zero or a skipped step rather than an error.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace ZallaRex
{
    // Epic Loot's double damage, crit chance and stagger damage effects are skipped while
    // crits are on; their values are read here and feed ordinary crits instead.
    internal static class EpicLootCrits
    {
        /// <summary>
        /// Key looked up in the BepInEx chainloader's plugin list.
        /// </summary>
        private const string Guid = "randyknapp.mods.epicloot";
        /// <summary>
        /// True only once the player-total method is found; ExtraChance and ExtraDamage return 0
        /// until then.
        /// </summary>
        private static bool _ready;
        /// <summary>
        /// Each is null when its type or member is not found, and every use checks for that.
        /// </summary>
        private static MethodInfo _activeWeapon, _getMagicItem, _itemTotal, _playerTotal, _readStagger;
        private static FieldInfo _projStagger;

        internal static bool Present => _ready;

        internal static void Patch(Harmony h)
        {
            if (!Chainloader.PluginInfos.ContainsKey(Guid))
                return;
            try
            {
                // TypeByName gives null for a missing type, and each later lookup checks for that.
                Type effects = AccessTools.TypeByName("EpicLoot.src.Magic.MagicItemEffects.Helpers.MagicEffectsHelper");
                Type itemData = AccessTools.TypeByName("EpicLoot.ItemDataExtensions");
                Type magic = AccessTools.TypeByName("EpicLoot.MagicItem");
                Type player = AccessTools.TypeByName("EpicLoot.PlayerExtensions");
                Type stagger = AccessTools.TypeByName("EpicLoot.MagicItemEffects.ModifyStaggerDamage_Character_Damage_Patch");
                Type dbl = AccessTools.TypeByName("EpicLoot.MagicItemEffects.Shards.ChanceDoubleDamage");
                Type onHit = AccessTools.TypeByName("EpicLoot.MagicItemEffects.Shards.ChanceToCritOnHit");
                _activeWeapon = effects != null ? AccessTools.Method(effects, "GetActiveWeapon", new Type[] { typeof(Player) }) : null;
                _getMagicItem = itemData != null ? AccessTools.Method(itemData, "GetMagicItem", new Type[] { typeof(ItemDrop.ItemData) }) : null;
                _itemTotal = magic != null ? AccessTools.Method(magic, "GetTotalEffectValue", new Type[] { typeof(string), typeof(float), typeof(bool) }) : null;
                _playerTotal = player != null ? AccessTools.Method(player, "GetTotalActiveMagicEffectValue", new Type[] { typeof(Player), typeof(string), typeof(float), typeof(ItemDrop.ItemData) }) : null;
                _readStagger = stagger != null ? AccessTools.Method(stagger, "ReadStaggerDamageValue", new Type[] { typeof(Player) }) : null;
                _projStagger = stagger != null ? AccessTools.Field(stagger, "HandlingProjectileDamage") : null;
                HarmonyMethod skip = new HarmonyMethod(typeof(EpicLootCrits), nameof(Skip));
                // Counts hooks that were found and patched, out of three, for the log line.
                int hooked = 0;
                // Shared with the local patch function, which assigns it.
                MethodInfo m;
                // each hook gets the Skip prefix, which stops Epic Loot's own effect while crits are on.
                patch(dbl, "ModifyOutgoingHit"); patch(onHit, "ModifyOutgoingHit"); patch(stagger, "ApplyStaggerModifier");
                // Set after the hooks, so the Skip prefixes can be in place even when value
                // reading is unavailable.
                _ready = _playerTotal != null;
                // the texts are renamed every time ObjectDB loads.
                GameData.OnObjectDB.Add(_ => Rename());
                Plugin.Log.LogInfo("Epic Loot found: its double damage, crit and stagger damage effects now feed crits (" + hooked + "/3 hooked).");

                // Patches only when both the type and the method exist; otherwise it skips
                // quietly.
                void patch(Type t, string name)
                {
                    if (t != null && (m = AccessTools.Method(t, name)) != null)
                    {
                        h.Patch(m, prefix: skip);
                        hooked++;
                    }
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Epic Loot crits: " + e.Message);
            }
        }

        /// <summary>
        /// A Harmony prefix that returns false skips the original. So Epic Loot's effect runs only
        /// when the crit setting is off or missing.
        /// </summary>
        private static bool Skip() => Crits.Enabled == null || !Crits.Enabled.Value;

        private static float PlayerTotal(Player p, string effect)
        {
            try
            {
                // Passes 0.01 and no item. Any failure in the call gives 0.
                return _playerTotal != null ? (float)_playerTotal.Invoke(null, new object[] { p, effect, 0.01f, null }) : 0f;
            }
            catch { return 0f; }
        }

        // extra crit chance: the player's ChanceToCritOnHit total plus the active weapon's
        // own ChanceDoubleDamage.
        internal static float ExtraChance(Player p)
        {
            if (!_ready || p == null)
                return 0f;
            float c = PlayerTotal(p, "ChanceToCritOnHit");
            try
            {
                // The weapon's own ChanceDoubleDamage is added only when all three reflected
                // methods exist and a magic item is found.
                if (_activeWeapon != null && _getMagicItem != null && _itemTotal != null)
                {
                    object w = _activeWeapon.Invoke(null, new object[] { p });
                    object m = w != null ? _getMagicItem.Invoke(null, new object[] { w }) : null;
                    if (m != null)
                        c += (float)_itemTotal.Invoke(m, new object[] { "ChanceDoubleDamage", 0.01f, true });
                }
            }
            catch { }
            // Floored at zero, so negative totals give no crit chance.
            return Mathf.Max(0f, c);
        }

        // extra crit damage from the stagger damage effect, as the part above 1.
        internal static float ExtraDamage(Player p)
        {
            if (!_ready || p == null)
                return 0f;
            try
            {
                // A float currently in the projectile field is used first, as the part above 1;
                // for example, 1.25 gives 0.25. The reflected read method comes next.
                if (_projStagger != null && _projStagger.GetValue(null) is float f)
                    return Mathf.Max(0f, f - 1f);
                if (_readStagger != null)
                    return Mathf.Max(0f, (float)_readStagger.Invoke(null, new object[] { p }) - 1f);
            }
            catch { }
            // The fallback player total is used as it is, with no 1 subtracted.
            return Mathf.Max(0f, PlayerTotal(p, "ModifyStaggerDamage"));
        }

        // relabels Epic Loot's effect texts as crit texts, through AddWord where it exists,
        // else straight into the translation table.
        private static void Rename()
        {
            Localization loc = Localization.instance;
            if (loc == null)
                return;
            var add = new Dictionary<string, string>
            {
                { "mod_epicloot_me_modifystaggerdamage_display", "Crit Damage +{0:0.#}%" },
                { "mod_epicloot_me_modifystaggerdamage_desc", "Your critical hits deal +<b><color=yellow>X</color></b>% more damage. Hits on staggered enemies always crit." },
                { "mod_epicloot_offense_staggerdamage", "Crit damage" },
                { "mod_epicloot_me_chancedoubledamage_name", "Crit Chance" },
                { "mod_epicloot_me_chancedoubledamage_display", "+{0}% Crit Chance" },
                { "mod_epicloot_me_chancedoubledamage_desc", "+{0}% chance for this weapon's hits to crit." },
                { "mod_epicloot_me_chancetocritonhit_display", "+{0}% Crit Chance" },
                { "mod_epicloot_me_chancetocritonhit_desc", "+{0}% chance for your hits to crit." }
            };
            // AddWord is preferred. The raw m_translations table is written only when AddWord
            // cannot be found.
            MethodInfo addWord = AccessTools.Method(typeof(Localization), "AddWord", new Type[] { typeof(string), typeof(string) });
            Dictionary<string, string> tr = AccessTools.Field(typeof(Localization), "m_translations")?.GetValue(loc) as Dictionary<string, string>;
            foreach (KeyValuePair<string, string> kv in add)
            {
                // Each entry has its own guard, so one failed key does not stop the rest.
                try
                {
                    if (addWord != null)
                        addWord.Invoke(loc, new object[] { kv.Key, kv.Value });
                    else if (tr != null)
                        tr[kv.Key] = kv.Value;
                }
                catch { }
            }
        }
    }
}
