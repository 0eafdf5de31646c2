/*
 * Replaces the game's subtracted armor with a percent share for hits on the local player, and adds
 * Agility and gear armor to the body armor the game reports. A prefix on Character.RPC_Damage
 * records which character is being hit in a thread-static field. The ApplyArmor prefix reads that
 * field and acts only for the local player, multiplying each damage type by the share kept, capped
 * together with the reduction Balance recorded for the same hit. The config entries bound here
 * feed Share, which the tooltip text also uses. ArmorTraining works out how much of an item's
 * movement penalty is given back, by class, level and item type.
 */
using System;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ZallaRex
{
    // Percent armor: for the local player, armor takes a share off every hit instead of being subtracted from it. Off, it is Valheim's own armor.
    // Each level of the attacker (its stars) needs a little more armor to reach the same share, share = armor / (armor + constant + per level x its level) up to a cap.
    internal static class ZallarexArmor
    {
        /// <summary>
        /// ArmorTraining binds its entries under this same section, so all armor settings sit
        /// together in the config file.
        /// </summary>
        internal const string Section = "19 - Armor";
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<float> Constant;
        internal static ConfigEntry<float> PerLevel;
        internal static ConfigEntry<float> Cap;
        internal static ConfigEntry<float> TotalCap;
        internal static ConfigEntry<float> MagicCap;
        internal static ConfigEntry<float> PhysicalCap;
        internal static ConfigEntry<int> LevelCap;

        internal static void Bind(ConfigFile cfg)
        {
            Enabled = cfg.Bind(Section, "Percent armor (TBC style)", true,
                "On: armor takes a share off every hit you take, set by your armor and the attacker's level. Off: Valheim's own armor (subtracted from each hit).");
            Constant = cfg.Bind(Section, "Armor constant", 20f,
                "Share blocked = armor / (armor + this + per level x attacker's level). Lower it to make armor block more, mostly against low-level monsters (5 softens the early game).");
            PerLevel = cfg.Bind(Section, "Armor needed per attacker level", 2f,
                "How much harder each level of the attacker (its stars) makes it for armor to block.");
            Cap = cfg.Bind(Section, "Most armor can block (percent)", 75f, "Armor never blocks more than this share of a hit.");
            LevelCap = cfg.Bind(Section, "Highest attacker level for armor", 0,
                "Monsters above this many stars count as this level when working out how much your armor blocks (they keep their own health and damage). 0 = the highest class level (\"Max level\", 60 by default).");
            TotalCap = cfg.Bind(Section, "Most damage reduction in total (percent)", 85f,
                "Talent and ability reductions (Iron Skin, Arcane Barrier, talents) plus armor together never take more than this share of a hit.");
            MagicCap = cfg.Bind(Section, "Most magic resistance (percent)", 75f,
                "Magic Resistance on gear plus the talents' elemental resistance never take more than this share off fire, frost, lightning and poison damage.");
            PhysicalCap = cfg.Bind(Section, "Most physical resistance (percent)", 50f,
                "Blunt, slash and pierce resistance on gear (each with Physical Resistance added) never take more than this share off that damage. It also counts toward the total cap with armor and the other reductions.");
        }

        internal static float MagicResistCap()
        {
            // Falls back to 75 before Bind has run, and clamps a configured value outside 0 to
            // 100.
            return Mathf.Clamp(MagicCap?.Value ?? 75f, 0f, 100f);
        }
        
        internal static float PhysicalResistCap()
        {
            return Mathf.Clamp(PhysicalCap?.Value ?? 50f, 0f, 100f);
        }

        internal static bool On
        {
            // Counts as on until Bind has run, matching the entry's default.
            get { return Enabled == null || Enabled.Value; }
        }

        // Your body armor as shown (also the TBC variant):
        internal static float Current()
        {
            // Reads through GetBodyArmor, so the Agility and gear armor added by AgilityArmorPatch
            // is included.
            return Player.m_localPlayer != null ? Player.m_localPlayer.GetBodyArmor() : 0f;
        }

        /// <summary>
        /// Returns the fraction of a hit blocked; zero or negative armor blocks nothing.
        /// </summary>
        internal static float Share(float armor, int level)
        {
            if (armor <= 0f) return 0f;
            // Example with defaults: armor 60 against a level 10 attacker gives c = 20 + 2 x 10 =
            // 40. The level is clamped to 0..MaxAttackerLevel, so stars above that stop raising c,
            // and c never drops below 0.
            float c = Mathf.Max(0f, (Constant?.Value ?? 20f) + (PerLevel?.Value ?? 2f) * Mathf.Clamp(level, 0, MaxAttackerLevel()));
            // Continuing the example, 60 / (60 + 40) = 0.6, under the 0.75 cap, so 60% is blocked;
            // Clamp01 keeps the result in 0..1 even if Cap is set above 100.
            return Mathf.Clamp01(Mathf.Min(armor / (armor + c), (Cap?.Value ?? 75f) / 100f));
        }

        internal static int MaxAttackerLevel()
        {
            int v = LevelCap?.Value ?? 0;
            // A positive LevelCap wins; otherwise the class max level setting is used (60 if
            // unbound), at least 1 so the clamp in Share always has a valid range.
            return v > 0 ? v : Mathf.Max(1, ZallarexConfig.MaxLevel?.Value ?? 60);
        }

        // The level a monster counts as (its stars); anything else counts as your own level (at least one).
        internal static int LevelOf(Character attacker)
        {
            // A null attacker or a player attacker falls back to the local player's level.
            return attacker != null && !attacker.IsPlayer() ? MonsterControl.Stars(attacker) : Mathf.Max(1, Progress.Level());
        }
        
        internal static string Tip()
        {
            float armor = Current();
            // The tooltip uses your own level as the reference monster level.
            int level = Mathf.Max(1, Progress.Level());
            // When percent armor is off, only the raw armor figure and the game's rule are shown.
            if (!On)
                return $"<color=#ffd56a>Armor {armor:0.#}</color>\n" +
                       "<color=#bfb59e>Valheim's own armor: subtracted from each hit, so it stops most of a small hit and little of a big one.</color>";
            // The Agility and Bonus Armor lines appear only when positive, matching the flat
            // amounts AgilityArmorPatch adds.
            string bonus = Talents.Stat("armor") > 0f
                ? $"\n<color=#bfb59e>{Talents.Stat("armor"):0.#} of it from Agility.</color>"
                : "";
            if (Talents.Stat("bonusarmor") > 0f)
                bonus += $"\n<color=#bfb59e>{Talents.Stat("bonusarmor"):0.#} of it from Bonus Armor on your gear.</color>";
            // Samples your level, +20 and +40; Share clamps these to MaxAttackerLevel, so near
            // that cap two or all three percentages can come out equal.
            return $"<color=#ffd56a>Armor {armor:0.#}</color>{bonus}\n\n" +
                   $"Blocks {Share(armor, level) * 100f:0.#}% of every hit from a level {level} monster\n" +
                   $"{Share(armor, level + 20) * 100f:0.#}% from level {level + 20}, {Share(armor, level + 40) * 100f:0.#}% from level {level + 40}\n" +
                   $"<color=#bfb59e>Higher-level monsters get through more of it, up to level {MaxAttackerLevel()}. Never more than {Cap?.Value ?? 75f:0}%.</color>";
        }

        // Which character is being hit, so the percent armor below can watch only the local player:
        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        private static class DamagePatch
        {
            /// <summary>
            /// __state carries the previous Victim so nested damage calls on the same thread unwind
            /// correctly. Setting LastReductionKeep to 1 clears what the last hit left, so the
            /// armor prefix caps only against reductions recorded during this hit.
            /// </summary>
            private static void Prefix(Character __instance, out Character __state)
            {
                __state = Victim;
                Victim = __instance;
                Balance.LastReductionKeep = 1f;
            }
            
            /// <summary>
            /// A Harmony finalizer runs even when RPC_Damage throws, so Victim is restored instead
            /// of staying on this character.
            /// </summary>
            private static void Finalizer(Character __state)
            {
                Victim = __state;
            }
        }

        /// <summary>
        /// Each thread has its own Victim, so a hit processed on another thread does not see this
        /// one's target.
        /// </summary>
        [ThreadStatic]
        internal static Character Victim;
        
        [HarmonyPatch(typeof(HitData), "ApplyArmor")]
        private static class ApplyArmorPatch
        {
            /// <summary>
            /// __0 is the armor value passed to ApplyArmor. Returning true lets the game's own
            /// subtraction run; returning false skips it once the share has been applied.
            /// </summary>
            private static bool Prefix(HitData __instance, float __0)
            {
                float armor = __0;
                if (!On || armor <= 0f || __instance == null)
                    return true;
                // Hits on other players and on creatures keep the game's armor.
                if (!(Victim is Player local) || local == null || local != Player.m_localPlayer)
                    return true;
                try
                {
                    float keep = 1f - Share(armor, LevelOf(__instance.GetAttacker()));
                    // others is the fraction left by the other reductions, treated as 1 when not
                    // positive; floor is the least fraction of the hit that must get through.
                    float others = Balance.LastReductionKeep > 0f ? Balance.LastReductionKeep : 1f;
                    float floor = 1f - Mathf.Clamp01((TotalCap?.Value ?? 85f) / 100f);
                    
                    // Example: others 0.5, armor keep 0.25, TotalCap 85 gives floor 0.15; 0.5 x
                    // 0.25 = 0.125 is below it, so keep becomes 0.3 and the hit keeps 0.5 x 0.3 =
                    // 0.15.
                    if (others * keep < floor)
                        keep = Mathf.Min(1f, floor / others);
                    // Each listed type is scaled by the same keep; chop and pickaxe damage are
                    // left as they are.
                    __instance.m_damage.m_blunt *= keep;
                    __instance.m_damage.m_slash *= keep;
                    __instance.m_damage.m_pierce *= keep;
                    __instance.m_damage.m_fire *= keep;
                    __instance.m_damage.m_frost *= keep;
                    __instance.m_damage.m_lightning *= keep;
                    __instance.m_damage.m_poison *= keep;
                    __instance.m_damage.m_spirit *= keep;
                    __instance.m_damage.m_nonPlayer *= keep;
                    return false;
                }
                catch
                {
                    // Any exception falls back to the game's own armor.
                    return true;
                }
            }
        }
    }

    // Agility: armor from Agility (and bonus armor from gear) adds to the armor the game adds up, as real armor so it works for set bonuses, damage fraction and whatever else reads it. Written elsewhere it would be undone on the next equip.
    [HarmonyPatch(typeof(Player), "GetBodyArmor")]
    internal static class AgilityArmorPatch
    {
        /// <summary>
        /// High priority makes this postfix run before lower-priority postfixes on GetBodyArmor.
        /// </summary>
        [HarmonyPriority(Priority.High)]
        private static void Postfix(Player __instance, ref float __result)
        {
            // Other players, and the time before a class is loaded, get the unmodified result.
            if (__instance == null || __instance != Player.m_localPlayer || Progress.Current == null)
                return;
            float flat = Talents.Stat("armor") + Talents.Stat("bonusarmor");
            if (flat > 0f)
                __result += flat;
            // The percent is applied after the flat bonus, so it scales that too: base 40, flat
            // 10, armorpct 20 gives (40 + 10) x 1.2 = 60. A negative percent lowers armor.
            float pct = Talents.Stat("armorpct");
            if (pct != 0f)
                __result *= 1f + pct / 100f;
        }
    }

    internal static class ArmorTraining
    {
        internal static ConfigEntry<float> Share;
        internal static ConfigEntry<int> Level;
        internal static ConfigEntry<bool> FreeUtility;
        
        internal static void Bind(ConfigFile cfg)
        {
            Share = cfg.Bind(ZallarexArmor.Section, "Heavy armor training: movement penalty removed (percent)", 100f,
                "Warriors and Paladins take away this share of the movement penalty from their armor pieces (100 = armor never slows them). Other classes are unchanged.");
            Level = cfg.Bind(ZallarexArmor.Section, "Heavy armor training: class level", 10,
                "The Warrior or Paladin class level that brings heavy armor training.");
            FreeUtility = cfg.Bind(ZallarexArmor.Section, "Utility items never slow you", true,
                "Backpacks, quivers and other utility items (other mods' too) have no movement penalty, for every class.");
        }
        
        /// <summary>
        /// Gives the share of an armor piece's movement penalty removed: only the local player,
        /// only as warrior or paladin, only at or above the configured level (treated as at least
        /// 1); everyone else gets 0.
        /// </summary>
        internal static float Removed(Player p)
        {
            if (p == null || p != Player.m_localPlayer)
                return 0f;
            ZallarexClass c = Progress.Current;
            if (c == null || (c.Id != "warrior" && c.Id != "paladin"))
                return 0f;
            if (Progress.Level(c) < Mathf.Max(1, Level?.Value ?? 10))
                return 0f;
            return Mathf.Clamp01((Share?.Value ?? 100f) / 100f);
        }

        // Share of the movement penalty an item gives back for its wearer.
        internal static float RemovedFor(Player p, ItemDrop.ItemData i)
        {
            // Utility items give back all of the penalty unless FreeUtility is explicitly off; an
            // unbound entry counts as on.
            if (IsUtility(i))
                return FreeUtility != null && !FreeUtility.Value ? 0f : 1f;
            // Items that are neither utility nor armor pieces, such as weapons and shields, keep
            // their whole penalty.
            return !IsArmor(i) ? 0f : Removed(p);
        }
        
        internal static bool IsArmor(ItemDrop.ItemData i)
        {
            // Compares enum names as text; a null item or missing shared data gives null and
            // matches no type.
            string type = i?.m_shared?.m_itemType.ToString();
            return type == "Helmet" || type == "Chest" || type == "Legs" || type == "Shoulder";
        }

        // Backpacks and other utility gear: no movement penalty at all, whoever wears it.
        internal static bool IsUtility(ItemDrop.ItemData i)
        {
            string type = i?.m_shared?.m_itemType.ToString();
            return type == "Utility" || type == "Trinket";
        }
    }
}
