/*
 * Builds and registers the warrior class. Its active skills and passives are gathered into one
 * definition ordered by required level, its three talent trees are named, and the definition is
 * handed to Classes.Register. The six buff status effects are then registered with icon callbacks
 * that read skill icons lazily, because those icons are only filled in by SetIcons. SetIcons is
 * queued to run once an ObjectDB is available. It works through fallback chains so skills,
 * passives and talents get a sprite, with the class icon as the last resort.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ZallaRex.Warrior
{
    internal static class WarriorClass
    {
        public const string Id = "warrior";
        public static ZallarexClass Def;

        internal static void Register()
        {
            Def = new ZallarexClass(Id, "Warrior",
                "A frontline fighter who leads with steel and grit. Warriors rally their allies with war " +
                "cries, charge into the fray and push through exhaustion when others would fall. Uses Stamina.",
                "Stamina", new Color(0.85f, 0.25f, 0.15f), "warrior_silhouette.png");
            Def.Add(new Warrior_BattleCry());
            Def.Add(new Warrior_Charge());
            Def.Add(new Warrior_SecondWind());
            Def.Add(new Warrior_IronSkin());
            Def.Add(new Warrior_Berserk());
            Def.Add(new Warrior_GroundSlam());
            Def.Add(new Warrior_RallyingBanner());
            Def.Add(new Warrior_Whirlwind());
            Def.Add(new Warrior_RendingStrikes());
            Def.Add(new Warrior_Leap());
            Def.Add(new Warrior_ThunderousExecution());
            Def.Add(new Warrior_Earthquake());
            // Sorting here and again after the passives are added leaves the combined list ordered
            // by RequiredLevel.
            Def.Skills.Sort((a, b) => a.RequiredLevel.CompareTo(b.RequiredLevel));

            // CreateAll has to run before All is read, since the loop below and SetIcons both
            // enumerate it.
            WarriorPassives.CreateAll();
            foreach (var p in WarriorPassives.All)
                Def.Add(p);
            Def.Skills.Sort((a, b) => a.RequiredLevel.CompareTo(b.RequiredLevel));

            // Indices 0–2 are the three talent trees, and the names, roles and focus texts share
            // the same index.
            Def.TreeNames[0] = "Battlemaster";
            Def.TreeRoles[0] = "Weapon Versatility / Combos";
            Def.TreeFocus[0] = "A disciplined veteran who masters every strike.\n\n" +
                "<color=#bfb59e>Playstyle:</color> chains Charge, Ground Slam, Whirlwind, Leap, Thunderous Execution and Earthquake into combos, with crits and attack power behind them.";
            Def.TreeNames[1] = "Guardian";
            Def.TreeRoles[1] = "Party Tank / Protection";
            Def.TreeFocus[1] = "A stalwart defender who protects allies rather than simply surviving.\n\n" +
                "<color=#bfb59e>Playstyle:</color> Iron Skin, Battle Cry, Rallying Banner and Second Wind, blocks that heal, wider parries and a deep pool of Health.";
            Def.TreeNames[2] = "Bloodreaver";
            Def.TreeRoles[2] = "Bleed DPS / Lifesteal";
            Def.TreeFocus[2] = "A brutal warrior who specializes in inflicting bleeding wounds and recovering health through combat.\n\n" +
                "<color=#bfb59e>Playstyle:</color> Rending Strikes, Berserk and Thunderous Execution, melee hits that heal, crits and speed, and more damage the lower your Health runs.";
            Classes.Register(Def);

            // The icon is passed as a callback rather than a sprite, so it is looked up on use,
            // after SetIcons may have set it.
            GameData.AddStatusEffect<SE_ZallaRex_BattleCry>(SE_ZallaRex_BattleCry.SEName, "Battle Cry",
                () => SkillIcon("Warrior_BattleCry"));
            GameData.AddStatusEffect<SE_ZallaRex_SecondWind>(SE_ZallaRex_SecondWind.SEName, "Second Wind",
                () => SkillIcon("Warrior_SecondWind"));
            GameData.AddStatusEffect<SE_ZallaRex_IronSkin>(SE_ZallaRex_IronSkin.SEName, "Iron Skin",
                () => SkillIcon("Warrior_IronSkin"));
            GameData.AddStatusEffect<SE_ZallaRex_Berserk>(SE_ZallaRex_Berserk.SEName, "Berserk",
                () => SkillIcon("Warrior_Berserk"));
            GameData.AddStatusEffect<SE_ZallaRex_Rally>(SE_ZallaRex_Rally.SEName, "Rallying Cry",
                () => SkillIcon("Warrior_RallyingBanner"));
            GameData.AddStatusEffect<SE_ZallaRex_Rend>(SE_ZallaRex_Rend.SEName, "Rending Strikes",
                () => SkillIcon("Warrior_RendingStrikes"));

            GameData.OnObjectDB.Add(SetIcons);
        }

        /// <summary>
        /// Returns null when no skill has that key, leaving the caller to fall back.
        /// </summary>
        private static Sprite SkillIcon(string key) => Def.GetSkill(key)?.Definition.Icon;

        /// <summary>
        /// Maps active skill keys to embedded image files. Skills without an entry are not touched
        /// by the first loop in SetIcons.
        /// </summary>
        private static readonly Dictionary<string, string> IconFiles = new Dictionary<string, string>
        {
            { "Warrior_BattleCry", "warrior_battle_cry.png" },
            { "Warrior_SecondWind", "warrior_second_wind.png" },
            { "Warrior_Charge", "warrior_charge.png" },
            { "Warrior_IronSkin", "warrior_iron_skin.png" },
            { "Warrior_Berserk", "warrior_berserk.png" },
            { "Warrior_GroundSlam", "warrior_ground_slam.png" },
            { "Warrior_Whirlwind", "warrior_whirlwind.png" },
            { "Warrior_Leap", "warrior_leap.png" },
            { "Warrior_Earthquake", "warrior_earthquake.png" },
            { "Warrior_ThunderousExecution", "warrior_execution.png" },
            { "Warrior_RallyingBanner", "warrior_rally.png" },
            { "Warrior_RendingStrikes", "warrior_rend.png" },
        };

        private static void SetIcons(ObjectDB db)
        {
            // Keeps an existing class icon. Otherwise it loads the class's embedded file, and
            // failing that it uses an item icon looked up from the listed prefab names.
            Def.Icon = Def.Icon ?? GameData.EmbeddedIcon(Def.IconFile) ?? GameData.ItemIcon(db, new[] { "Battleaxe", "AxeIron" });
            foreach (var sk in Def.Skills)
            {
                // An embedded file that fails to load falls back to the class icon.
                if (sk.Definition.Icon == null && IconFiles.TryGetValue(sk.Key, out var f))
                    sk.Definition.Icon = GameData.EmbeddedIcon(f) ?? Def.Icon;
            }

            foreach (var p in WarriorPassives.All)
            {
                // Passives look for an embedded file named after their lowercased key, then an
                // item icon from IconNames, then the class icon.
                if (p.Definition.Icon == null)
                    p.Definition.Icon = GameData.EmbeddedIcon(p.Key.ToLowerInvariant() + ".png")
                        ?? GameData.ItemIcon(db, p.IconNames) ?? Def.Icon;
            }

            // Talents try these sources in order: their own art, the linked skill's icon, the
            // skill named in IconSkill, and the first modifier whose stat targets a warrior skill.
            // After that comes an item icon and finally the class icon.
            foreach (var t in Def.Talents)
            {
                if (t.Icon != null) continue;
                t.Icon = Talents.ArtIcon(t);
                if (t.Icon != null) continue;
                if (t.Skill != null) { t.Icon = t.Skill.Icon; continue; }
                if (!string.IsNullOrEmpty(t.IconSkill))
                {
                    t.Icon = SkillIcon(t.IconSkill);
                    if (t.Icon != null) continue;
                }
                foreach (var m in t.Mods)
                    if (m.Stat.StartsWith("skill:Warrior_"))
                    {
                        // A stat such as "skill:Warrior_Leap" splits at the colon into the skill
                        // key "Warrior_Leap".
                        t.Icon = SkillIcon(m.Stat.Split(':')[1]);
                        break;
                    }
                if (t.Icon == null)
                    t.Icon = GameData.ItemIcon(db, t.IconItems) ?? Def.Icon;
            }
        }
    }
}
