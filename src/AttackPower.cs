/*
 * Adds the local player's attack power to their outgoing weapon hits on non-player characters. A
 * high-priority prefix on Character.Damage calls OnOutgoing, which filters the hit, multiplies
 * Current attack power by the per-skill share from ShareFor and adds the result to the largest of
 * blunt, slash, pierce and poison. Share entries are created in Bind from Defaults and looked up
 * by skill name, so before Bind every skill gets no bonus.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ZallaRex
{
    internal static class AttackPower
    {
        /// <summary>
        /// Keyed by the skill's name as text, while the config keys use the label.
        /// </summary>
        private static readonly Dictionary<string, ConfigEntry<float>> _share = new Dictionary<string, ConfigEntry<float>>();

        // skill name, what to call it in the config, default percent:
        private static readonly (string skill, string label, float share)[] Defaults =
        {
            ("Knives", "Knives", 60f), ("Unarmed", "Fists", 70f), ("Swords", "Swords", 100f),
            ("Axes", "Axes", 100f), ("Clubs", "Maces and sledges", 110f), ("Spears", "Spears", 100f),
            ("Polearms", "Polearms", 120f), ("Pickaxes", "Pickaxes", 80f), ("Bows", "Bows", 100f),
            ("Crossbows", "Crossbows", 140f)
        };

        internal static ConfigEntry<float> TwoHanded;

        internal static void Bind(ConfigFile cfg)
        {
            foreach (var d in Defaults)
                _share[d.skill] = cfg.Bind("10 - Spell and attack power", "Attack power share: " + d.label + " (percent)",
                    d.share, "How much of your attack power each " + d.label + " hit adds (100 = all of it).");
            TwoHanded = cfg.Bind("10 - Spell and attack power", "Attack power share: two-handed melee (percent)", 150f,
                "Two-handed melee weapons (sledges, battleaxes, greatswords, atgeirs) multiply their share by this much.");
        }

        // Your attack power:
        internal static float Current()
        {
            // Talent stat plus the EpicLootStats value, scaled by the Paladin vitality bonus; a
            // negative total becomes 0.
            float ap = Talents.Stat("attackpower") + EpicLootStats.Value("ZallaRex_AttackPower", 1f);
            ap *= 1f + Paladin.PalBlessings.VitalityBonus();
            return Mathf.Max(0f, ap);
        }

        // Fraction of your attack power to add for a skill:
        internal static float ShareFor(Player p, Skills.SkillType skill)
        {
            // The skill is mapped through WeaponSkills.OneHandedOf before lookup; a skill without
            // an entry gets no bonus.
            if (!_share.TryGetValue(WeaponSkills.OneHandedOf(skill).ToString(), out var entry))
                return 0f;
            float share = Mathf.Max(0f, entry.Value) / 100f;
            // Bows and crossbows skip the two-handed multiplier. Example: Clubs 110 with a
            // two-handed weapon and TwoHanded 150 gives 1.1 x 1.5 = 1.65, so 40 attack power adds
            // 66.
            if (skill != Skills.SkillType.Bows && skill != Skills.SkillType.Crossbows)
            {
                ItemDrop.ItemData weapon = p != null ? p.GetCurrentWeapon() : null;
                ItemDrop.ItemData.ItemType? type = weapon?.m_shared?.m_itemType;
                if (type == ItemDrop.ItemData.ItemType.TwoHandedWeapon || type == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft)
                    share *= Mathf.Max(0f, TwoHanded.Value) / 100f;
            }
            return share;
        }

        internal static void OnOutgoing(Character target, HitData hit)
        {
            Player local = Player.m_localPlayer;
            // Only the local player's hits on non-player targets count, never hits on themselves.
            if (local == null || target == null || hit == null || target == local || target.IsPlayer())
                return;
            if (hit.GetAttacker() != local)
                return;
            // Elemental and blood magic hits get no attack power.
            if (hit.m_skill == Skills.SkillType.ElementalMagic || hit.m_skill == Skills.SkillType.BloodMagic)
                return;
            // Hits that HitKinds.IsValheimTick flags are skipped.
            if (HitKinds.IsValheimTick(hit))
                return;
            float bonus = Current() * ShareFor(local, hit.m_skill);
            if (bonus <= 0f)
                return;
            // Works on hit.m_damage in place through a ref, so the bonus lands on the hit itself.
            ref var d = ref hit.m_damage;
            // Only blunt, slash, pierce and poison compete; a hit with none of them gets no bonus.
            float biggest = Mathf.Max(d.m_blunt, Mathf.Max(d.m_slash, Mathf.Max(d.m_pierce, d.m_poison)));
            if (biggest <= 0f)
                return;
            // Ties go to slash, then pierce, then blunt, then poison: slash 30 and pierce 30 puts
            // the bonus on slash.
            if (d.m_slash == biggest) d.m_slash += bonus;
            else if (d.m_pierce == biggest) d.m_pierce += bonus;
            else if (d.m_blunt == biggest) d.m_blunt += bonus;
            else d.m_poison += bonus;
        }
    }

    // Attack power: added to the biggest damage type of your outgoing weapon hits (never magic), scaled by a share per weapon skill, default here (each a config):
    // - Knives 60% | Fists 70% | Swords, axes, spears, bows 100% | Maces and sledges 110% | Polearms 120% | Pickaxes 80% | Crossbows 140% | two-handed melee multiplies its share by 150%
    internal static class AttackPowerPatch
    {
        [HarmonyPatch(typeof(Character), "Damage")]
        private static class DamagePatch
        {
            /// <summary>
            /// Runs before lower-priority prefixes on Damage; __instance is the character being
            /// hit.
            /// </summary>
            [HarmonyPriority(Priority.High)]
            private static void Prefix(Character __instance, HitData hit)
            {
                // Any exception is caught so the hit goes on, and is logged only with debug
                // logging on.
                try { AttackPower.OnOutgoing(__instance, hit); }
                catch (Exception e) { if (Plugin.DebugLog.Value) Plugin.Log.LogWarning("Attack power: " + e.Message); }
            }
        }
    }
}
