/*
 * Gives an elite a roll on the Epic Loot table for its name, using Epic Loot methods found by
 * reflection. Ready looks them up once and caches whether that worked. Drop resolves the
 * creature's name, fetches its table and rolls it until something spawns, then scatters the
 * spawned objects around the creature. ItemLevel.Context is set from the creature's level during
 * the roll and reset to 0 afterwards.
 */
namespace ZallaRex;

using BepInEx.Bootstrap;
using HarmonyLib;
using System;
using System.Collections;
using System.Linq;
using System.Reflection;
using UnityEngine;

/// Elites get Epic Loot's "guaranteedDrop" table, the same one named bosses get,
/// through Epic Loot's own RollLootTableAndSpawnObjects,
/// so their pieces are rolled exactly like a boss's.
/// That's what we can do without a copy of Epic Loot's source.
internal static class EliteLoot
{

    internal static void Drop(Character c)
    {
        // Returns when there is no creature, the setting is off, or the Epic Loot methods weren't
        // found.
        if (c == null || !Affixes.GuaranteedLoot.Value || !Ready()) {
            return;
        }
        string boss = null;
        try {
            // Epic Loot's clean name is preferred; if it throws, returns nothing or isn't
            // available, the prefab name is used.
            boss = _cleanName?.Invoke(null, new object[] { c }) as string;
        } catch {
        }
        if (string.IsNullOrEmpty(boss)) {
            boss = Utils.GetPrefabName(c.gameObject);
        }
        var table = _getTable.Invoke(null, new object[] { boss });
        // A missing, non-list or empty table means no drop, logged only with debug logging on.
        if (table is not IList list || list.Count == 0) {
            if (Plugin.DebugLog.Value) {
                Plugin.Log.LogInfo($"Elite loot: no Epic Loot table for {boss}.");
            }
            return;
        }

        var at = c.GetCenterPoint();
        var level = Mathf.Max(1, c.GetLevel());
        // Context is one below the level but never under 1: level 3 gives 2, level 1 gives 1.
        ItemLevel.Context = Mathf.Max(1, level - 1);
        try {
            // A roll can come back empty, so it is retried up to 25 times and the first non-empty
            // result ends the loop.
            for (var tries = 0; tries < 25; tries++) {
                if (_roll.Invoke(null, new object[] { table, level, boss, at }) is not IList spawned || spawned.Count == 0) {
                    continue;
                }
                foreach (var o in spawned) {
                    if (o is not GameObject go) {
                        continue;
                    }
                    var off = UnityEngine.Random.insideUnitSphere * 0.5f;
                    // The offset lies within half a metre of the centre, with y made non-negative
                    // so nothing starts below it.
                    off.y = Mathf.Abs(off.y);
                    go.transform.position = at + off;
                    go.transform.rotation = Quaternion.Euler(0f, UnityEngine.Random.Range(0, 360), 0f);
                }

                break;
            }
        } finally {
            // Reset even if a reflected call throws, so the level context never outlives this
            // drop.
            ItemLevel.Context = 0;
        }
    }

    /// <summary>
    /// _looked makes the lookup happen once; _ok is its cached result for every later call.
    /// </summary>
    private static bool _looked, _ok;
    private static MethodInfo _getTable, _roll, _cleanName;

    private static bool Ready()
    {
        if (_looked) {
            return _ok;
        }
        _looked = true;
        // Without the Epic Loot plugin loaded, no reflection is tried at all.
        if (!Chainloader.PluginInfos.ContainsKey("randyknapp.mods.epicloot")) {
            return _ok = false;
        }
        try {
            var loot = AccessTools.TypeByName("EpicLoot.LootRoller");
            var epic = AccessTools.TypeByName("EpicLoot.EpicLoot");
            if (loot == null) {
                Plugin.Log.LogWarning("Elite loot: Epic Loot's LootRoller not found.");
                // _looked is already set and _ok is still false, so later calls return false too.
                return false;
            }
            _getTable = AccessTools.Method(loot, "GetLootTable", new[] { typeof(string) });
            // Among the overloads, only the one taking a list, int, string and Vector3 matches the
            // arguments Drop passes.
            foreach (var m in loot.GetMethods(BindingFlags.Public | BindingFlags.Static)) {
                if (m.Name != "RollLootTableAndSpawnObjects") {
                    continue;
                }
                var ps = m.GetParameters();
                if (ps.Length == 4 && typeof(IList).IsAssignableFrom(ps[0].ParameterType) && ps[1].ParameterType == typeof(int) &&
                    ps[2].ParameterType == typeof(string) && ps[3].ParameterType == typeof(Vector3)) {
                    _roll = m;
                    break;
                }
            }
            // The clean-name method is optional; only the table lookup and the roll are required
            // for _ok.
            _cleanName = epic != null ? AccessTools.Method(epic, "GetCharacterCleanName", new[] { typeof(Character) }) : null;
            _ok = _getTable != null && _roll != null;
            if (!_ok) {
                Plugin.Log.LogWarning("Elite loot: couldn't find Epic Loot's loot rolling; Elites won't get their guaranteed drop.");
            }
        } catch (Exception e) {
            Plugin.Log.LogWarning($"Elite loot: {e.Message}");
            _ok = false;
        }
        return _ok;
    }
}
