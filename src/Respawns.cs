/*
 * Lets config entries override how long a CreatureSpawner waits before it spawns again.
 * RespawnsPatch calls Apply after every spawner's Awake, and Apply picks the boss, dungeon or camp
 * setting from the spawner's prefab and position.
 */
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ZallaRex
{
    // -----------------------------------------------------------------
    // Monsters standing at a spot they were spawned at (dungeon rooms,
    // camps, towers, villages, boss spots) respawn on their own. These
    // settings choose how long that takes, in minutes.
    // -----------------------------------------------------------------
    internal static class Respawns
    {
        /// <summary>
        /// Null until Bind has run; Apply checks Dungeon to tell.
        /// </summary>
        internal static ConfigEntry<float> Dungeon, Camp, Boss;

        internal static void Bind(ConfigFile cfg)
        {
            Dungeon = cfg.Bind("9 - Respawns", "Dungeon monsters (minutes)", 30f,
                "Monsters at fixed spots inside dungeons come back this long after they die. 0 = Valheim's own (most never come back).");
            Camp = cfg.Bind("9 - Respawns", "Camp monsters (minutes)", 30f,
                "Monsters at fixed spots outdoors (villages, camps, towers, ruins) come back this long after they die. 0 = Valheim's own.");
            Boss = cfg.Bind("9 - Respawns", "Boss monsters at fixed spots (minutes)", 150f,
                "Boss-type monsters standing at fixed spots (for example Hildir's bosses) come back this long after they die. 0 = Valheim's own.");
        }

        internal static void Apply(CreatureSpawner sp)
        {
            if (sp == null || Dungeon == null || !MonsterControl.Enabled) return;
            Character prefab = sp.m_creaturePrefab != null ? sp.m_creaturePrefab.GetComponent<Character>() : null;
            if (prefab == null) return;
            // Boss prefabs take the boss setting wherever they stand; other prefabs are split by
            // whether the spawner sits in a dungeon.
            float m = prefab.IsBoss() ? Boss.Value
                : (MonsterControl.InDungeon(sp.transform.position) ? Dungeon.Value : Camp.Value);
            // A value of 0 or less leaves the spawner's own time untouched.
            if (m > 0f) sp.m_respawnTimeMinuts = m;
        }
    }

    [HarmonyPatch(typeof(CreatureSpawner), "Awake")]
    internal static class RespawnsPatch
    {
        static void Postfix(CreatureSpawner __instance)
        {
            // Exceptions from Apply are caught and dropped here.
            try { Respawns.Apply(__instance); } catch { }
        }
    }
}
