using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace ZallaRex
{
    /// <summary>
    /// Magic schools: each staff and wand trains the school its element or name points to.
    /// Registers the school skills once at startup and moves the staffs and wands over
    /// whenever the object DB loads.
    /// </summary>
    internal static class MagicSchools
    {
        /// <summary>
        /// Each school field keeps its default value until Register runs with the feature on, and
        /// Register sets each one once.
        /// </summary>
        internal static Skills.SkillType Fire;
        internal static Skills.SkillType Frost;
        internal static Skills.SkillType Lightning;
        internal static Skills.SkillType Arcane;
        internal static Skills.SkillType Spatial;
        internal static Skills.SkillType Holy;
        internal static Skills.SkillType Spirit;
        internal static Skills.SkillType Nature;
        internal static Skills.SkillType Shadow;
        internal static Skills.SkillType Necrotic;
        internal static Skills.SkillType Summoning;
        internal static Skills.SkillType Earth;
        /// <summary>
        /// Blood is not registered here. It is the vanilla Blood Magic skill, so it reads the same
        /// whether the feature is on or off.
        /// </summary>
        internal static Skills.SkillType Blood { get { return Skills.SkillType.BloodMagic; } }

        internal static void Register()
        {
            // With the feature off nothing is registered and the school fields keep their
            // defaults. Of and IsSchool check the same switch, so callers see no schools.
            if (!ZallarexSkills.On) return;
            // These two are only the icons handed to Add: Shadow, Necrotic and Summoning show the
            // Blood Magic icon, and the rest show Elemental Magic.
            const Skills.SkillType CatSpell  = Skills.SkillType.ElementalMagic;
            const Skills.SkillType CatSchool = Skills.SkillType.BloodMagic;
            Fire = Add("Fire", "Fire magic: burning spells and fire staffs.", CatSpell);
            Frost = Add("Frost", "Frost magic: chilling spells and frost staffs.", CatSpell);
            Lightning = Add("Lightning", "Lightning magic: instant strikes and lightning staffs.", CatSpell);
            Arcane = Add("Arcane", "Arcane magic: Eitr itself, wards and raw magic.", CatSpell);
            Spatial = Add("Spatial", "Spatial magic: teleports, pulls and rifts.", CatSpell);
            Holy = Add("Holy", "Holy magic: holy damage, healing and shields.", CatSpell);
            Spirit = Add("Spirit", "Spirit magic: spirit damage that burns the dead.", CatSpell);
            Nature = Add("Nature", "Nature magic: poison and restoration.", CatSpell);
            Shadow = Add("Shadow", "Shadow magic: withering damage and dark mending.", CatSchool);
            Necrotic = Add("Necrotic", "Necrotic magic: curses and healing reduction.", CatSchool);
            Summoning = Add("Summoning", "Summoning: anything you call to fight for you.", CatSchool);
            Earth = Add("Earth", "Earth magic: stone, roots and tremors.", CatSpell);
            // The vanilla Blood Magic skill counts as a school of its own.
            _byName["Blood"] = CatSchool;
            // Blood Magic joins _schools, so IsSchool, PowerFactor and the crit bonuses treat it
            // as a school. It gets no _nameOf entry, so NameOf returns "" and it never reads
            // school talent stats.
            _schools.Add(CatSchool);
            ZallarexSkills.Manage(CatSchool);
            ZallarexSkills.SetArt(CatSchool, "dmg_blood");
            ZallarexSkills.Manage(CatSpell);
            // Hooked only after every school field is set, because AssignStaffs reads them through
            // SchoolOfStaff.
            GameData.OnObjectDB.Add(AssignStaffs);
        }

        internal static string NameOf(Skills.SkillType t)
        {
            string n;
            // Elemental Magic, Blood Magic and anything unregistered give an empty string.
            return _nameOf.TryGetValue(t, out n) ? n : "";
        }

        /// <summary>
        /// Registers a school under the given icon, with its element art.
        /// </summary>
        private static Skills.SkillType Add(string name, string description,
            Skills.SkillType icon)
        {
            // The skill id and the _nameOf entry are lowercased, so talent keys read
            // "school:fire:crit". _byName keeps the capitalised name but matches it
            // case-insensitively.
            var t = ZallarexSkills.Register(name.ToLowerInvariant(), name, description,
                icon, ArtFor(name));
            _byName[name] = t;
            _nameOf[t] = name.ToLowerInvariant();
            _schools.Add(t);
            ZallarexSkills.Manage(t);
            return t;
        }

        private static string ArtFor(string school)
        {
            // Summoning and Spatial have no element art; every other school uses dmg_<school>.
            if (school == "Spatial" || school == "Summoning") return null;
            return "dmg_" + school.ToLowerInvariant();
        }

        /// <summary>True for a registered school while the feature is on.</summary>
        internal static bool IsSchool(Skills.SkillType t) { return ZallarexSkills.On && _schools.Contains(t); }

        /// <summary>A school, or one of the two vanilla magic skills.</summary>
        internal static bool IsMagic(Skills.SkillType t)
        {
            return t == Skills.SkillType.ElementalMagic || t == Skills.SkillType.BloodMagic || IsSchool(t);
        }

        /// <summary>Resolves a SpellClasses SCHOOL name to its SkillType: None when inert or unknown.</summary>
        internal static Skills.SkillType Of(string school)
        {
            Skills.SkillType t;
            return (ZallarexSkills.On && !string.IsNullOrEmpty(school) && _byName.TryGetValue(school, out t))
                ? t : Skills.SkillType.None;
        }

        /// <summary>Dominant element of a hit's damage: Fire, Frost, Lightning, Spirit or
        /// Nature (poison), and Arcane when it carries none of them.</summary>
        internal static Skills.SkillType ByElement(HitData.DamageTypes d)
        {
            // Only a strictly larger value wins, so a tie goes to the earlier element below: 10
            // fire and 10 frost give Fire. With all five at zero or below, the hit counts as
            // Arcane.
            float best = 0f;
            var school = Arcane;
            void Try(float v, Skills.SkillType t) { if (v > best) { best = v; school = t; } }
            Try(d.m_fire, Fire);
            Try(d.m_frost, Frost);
            Try(d.m_lightning, Lightning);
            Try(d.m_spirit, Spirit);
            Try(d.m_poison, Nature);
            return school;
        }

        /// <summary>A spell's own school wins; otherwise the hit's dominant element.</summary>
        internal static Skills.SkillType ForSpell(string spellKey, HitData hit)
        {
            // With the feature off, every spell trains vanilla Elemental Magic.
            if (!ZallarexSkills.On) return Skills.SkillType.ElementalMagic;
            var spell = Of(spellKey != null ? Classes.SchoolOf(spellKey) : null);
            // hit is only read when the spell has no school of its own, so it must not be null in
            // that case.
            return spell != Skills.SkillType.None ? spell : ByElement(hit.m_damage);
        }

        /// <summary>Each point of school skill adds 0.3% power: 0-100 spans x1..x1.3.</summary>
        internal static float PowerFactor(Skills.SkillType t)
        {
            if (!IsSchool(t)) return 1f;
            // For example, level 50 gives 1 + 0.003 × 50 = 1.15.
            return 1f + 0.003f * ZallarexSkills.Level(t);
        }

        /// <summary>Cost multiplier for a school id: always 1.</summary>
        internal static float CostFactor(string school) { return 1f; }

        /// <summary>
        /// School crit growth: +0.1% crit chance and +0.5% crit damage per school level,
        /// plus the school's own branch stats, only on hits the school deals.
        /// </summary>
        internal static float CritChanceBonus(HitData hit)
        {
            // Example: a level-40 Shadow hit with a 5-point crit talent gives 40 × 0.001 + 5 / 100
            // = 0.09.
            return (hit == null || !IsSchool(hit.m_skill)) ? 0f
                : LevelCrit(hit.m_skill) * 0.001f + SchoolStat(hit.m_skill, "crit") / 100f;
        }

        internal static float CritDamageBonus(HitData hit)
        {
            // The same level-40 hit with no talent adds 40 × 0.005 = 0.2 crit damage.
            return (hit == null || !IsSchool(hit.m_skill)) ? 0f
                : LevelCrit(hit.m_skill) * 0.005f + SchoolStat(hit.m_skill, "critdamage") / 100f;
        }

        // Fire, Frost, Lightning, Arcane and Spatial get no per-level crits; every other
        // school counts its level.
        private static float LevelCrit(Skills.SkillType t)
        {
            // Blood Magic is not in this list, so it counts its level.
            return (t == Fire || t == Frost
                    || t == Lightning || t == Arcane
                    || t == Spatial)
                ? 0f : ZallarexSkills.Level(t);
        }

        // A "school:<id>:<stat>" stat from the talents, by school name.
        private static float SchoolStat(Skills.SkillType t, string stat)
        {
            string n = NameOf(t);
            return n.Length > 0 ? Talents.Stat("school:" + n + ":" + stat) : 0f;
        }

        /// <summary>
        /// A school's healing: scaled by the school's power factor and its healing bonuses.
        /// The health actually restored, capped at what the target is missing, is granted
        /// as experience to the school.
        /// </summary>
        internal static float HealAmount(Skills.SkillType school, Character target, float amount)
        {
            // Non-school heals, a null target and zero or negative amounts pass through unchanged.
            if (!IsSchool(school) || target == null || amount <= 0f) return amount;
            amount *= PowerFactor(school);
            // The power factor applies first, and the healing bonuses act on the scaled amount.
            amount = MagicBonuses.OnHeal(school, target, amount);
            // This is read before the heal lands. For example, a target at 70 of 100 health healed
            // for 50 grants experience for 30.
            float grant = Mathf.Min(amount, Mathf.Max(0f, target.GetMaxHealth() - target.GetHealth()));
            if (grant > 0f)
                ZallarexSkills.Grant(Player.m_localPlayer, school, WeaponSkills.DamageExp(grant));
            return amount;
        }

        /// <summary>Moves every staff and wand that uses a vanilla magic skill onto the
        /// school its name and damage point to.</summary>
        private static void AssignStaffs(ObjectDB db)
        {
            int done = 0;
            foreach (var go in db.m_items)
            {
                var id = go != null ? go.GetComponent<ItemDrop>() : null;
                var shared = id != null ? id.m_itemData?.m_shared : null;
                if (shared == null) continue;
                // Both vanilla magic skills are moved. The new school comes from SchoolOfStaff
                // alone, not from which vanilla skill the item had.
                bool staff = shared.m_skillType == Skills.SkillType.ElementalMagic;
                if (staff || shared.m_skillType == Skills.SkillType.BloodMagic)
                {
                    ZallarexSkills.Reassign(shared, SchoolOfStaff(go.name, shared));
                    done++;
                }
            }
            // This runs on every object DB load, so the message can repeat.
            if (done > 0 && Plugin.DebugLog.Value)
                Plugin.Log.LogInfo($"Skills: {done} staffs and wands moved to their magic schools.");
        }

        private static Skills.SkillType SchoolOfStaff(string name, ItemDrop.ItemData.SharedData shared)
        {
            string n = name ?? "";
            // The first match wins: the two exact names first, then any name containing "Heal",
            // then damage, then words in the name.
            if (n.Equals("StaffSkeleton", System.StringComparison.OrdinalIgnoreCase)) return Summoning;
            if (n.Equals("StaffShield", System.StringComparison.OrdinalIgnoreCase)) return Holy;
            if (n.IndexOf("Heal", System.StringComparison.OrdinalIgnoreCase) >= 0) return Nature;
            var d = shared.m_damages;
            // Any elemental damage decides by dominant element before the name is read, so a staff
            // named for fire but dealing mostly frost becomes Frost.
            if (d.m_fire + d.m_frost + d.m_lightning + d.m_spirit + d.m_poison > 0f)
                return ByElement(d);
            string s = n.ToLowerInvariant();
            if (s.Contains("fire") || s.Contains("ember") || s.Contains("flame")
                || s.Contains("surtling")) return Fire;
            // "ice" matches anywhere in the lowercased name and is only tested after the fire
            // words.
            if (s.Contains("frost") || s.Contains("ice") || s.Contains("arctic")) return Frost;
            if (s.Contains("lightning") || s.Contains("thunder") || s.Contains("dundr")
                || s.Contains("eikthyr")) return Lightning;
            if (s.Contains("poison")) return Nature;
            if (s.Contains("blood")) return Blood;
            if (s.Contains("totem") || s.Contains("summon")) return Summoning;
            return Arcane;
        }

        internal static void Patch(Harmony h)
        {
            // With the feature off nothing is patched, so costs stay vanilla.
            if (!ZallarexSkills.On) return;
            // School weapons don't get the vanilla skill discount on their Eitr and health costs.
            Hook(typeof(Attack), "GetAttackEitr", null, null, nameof(StaffCostPost), 400);
            Hook(typeof(Attack), "GetAttackHealth", null, null, nameof(StaffCostPost), 400);

            void Hook(Type t, string method, Type[] args, string prefix = null, string postfix = null,
                int priority = 400)
            {
                try
                {
                    MethodInfo m = args != null
                        ? AccessTools.Method(t, method, args)
                        : AccessTools.Method(t, method);
                    // A missing method is logged and skipped, so the other hook still goes in.
                    if (m == null)
                    {
                        Plugin.Log.LogWarning("Magic schools: " + t.Name + "." + method + " not found (game update?)");
                        return;
                    }
                    // Priority is only set on a prefix. The postfix passed here gets Harmony's
                    // default priority.
                    HarmonyMethod pre = null;
                    if (prefix != null)
                        pre = new HarmonyMethod(typeof(MagicSchools), prefix) { priority = priority };
                    h.Patch(m, pre,
                        postfix != null ? new HarmonyMethod(typeof(MagicSchools), postfix) : null);
                }
                catch (Exception e)
                {
                    // A failure in one hook is logged and does not stop the other.
                    Plugin.Log.LogWarning("Magic schools (" + t.Name + "." + method + "): " + e.Message);
                }
            }
        }

        // Only the local player's school weapons are touched; any reflection hiccup leaves
        // the cost as it was.
        private static readonly FieldInfo FChar = AccessTools.Field(typeof(Attack), "m_character");
        private static readonly FieldInfo FWeapon = AccessTools.Field(typeof(Attack), "m_weapon");

        private static void StaffCostPost(Attack __instance, ref float __result)
        {
            try
            {
                // Zero or negative costs, other characters, remote players and non-school weapons
                // keep the vanilla result.
                if (__result <= 0f
                    || !(FChar?.GetValue(__instance) is Player p) || p != Player.m_localPlayer
                    || !(FWeapon?.GetValue(__instance) is ItemDrop.ItemData w) || w.m_shared == null
                    || !IsSchool(w.m_shared.m_skillType)) return;
                float f = p.GetSkillFactor(w.m_shared.m_skillType);
                // With a skill factor in 0..1 this stays between 0.67 and 1. For example, factor
                // 0.5 gives 0.835, and a cost of 20 goes back up to about 23.95.
                float vanillaFactor = 1f - 0.33f * f; // vanilla skill discount
                // The guard keeps the division away from zero.
                if (vanillaFactor > 0.01f) __result /= vanillaFactor;
            }
            catch { }
        }

        /// <summary>
        /// Case-insensitive, so "fire", "Fire" and "FIRE" all resolve.
        /// </summary>
        private static readonly Dictionary<string, Skills.SkillType> _byName =
            new Dictionary<string, Skills.SkillType>(StringComparer.OrdinalIgnoreCase);
        private static readonly HashSet<Skills.SkillType> _schools = new HashSet<Skills.SkillType>();
        private static readonly Dictionary<Skills.SkillType, string> _nameOf =
            new Dictionary<Skills.SkillType, string>();

    }
}
