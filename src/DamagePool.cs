/*
 * Works out a damage multiplier for the local player's hits on other characters and registers a
 * set of cauldron-crafted eitr foods. DamagePool adds several talent and school bonuses into one
 * additive percent. It turns that percent into a factor and multiplies it by a separate spell-only
 * factor. DamagePoolPatch is a Harmony prefix on Character.Damage. It screens each hit, works out
 * whether it counts as a mage spell or a holy spell, and scales the hit's damage by that product.
 * EitrFoods hands each food definition to ZallarexItems.Add with its source item names. It then
 * fills in the item's food stats, model, glow and icon, and adds one cauldron recipe per food.
 */
using System;
using HarmonyLib;
using ZallaRex;
using ZallaRex.Mage;
using ZallaRex.Paladin;
using UnityEngine;

namespace ZallaRex
{
    // single additive pool of damage% for the local player's hostile hits
    internal static class DamagePool
    {
        /// <summary>
        /// Per-thread flag read by the patch alongside SpellProjectile.Hitting; when either is set,
        /// the hit is scaled as a mage spell.
        /// </summary>
        [ThreadStatic] internal static bool MageSpell;
        /// <summary>
        /// Sums the additive pool in percent. The general damage talent and conviction always
        /// count. Magic damage counts for mage spells, holy spells or magic skills. Spell damage
        /// and the legacy skill percent count only for mage spells. A school skill adds its power
        /// factor above 1 as a percent, so a factor of 1.2 adds 20.
        /// </summary>
        internal static float Percent(Skills.SkillType skill, bool mageSpell, bool holySpell = false) =>
            Talents.Stat("damage") + PalConviction.DamagePercent()
            + ((mageSpell || holySpell || MagicSchools.IsMagic(skill)) ? Talents.Stat("magicdamage") : 0f)
            + (mageSpell ? Talents.Stat("spelldamage") + MageSkill.LegacySkillPercent() : 0f)
            + (MagicSchools.IsSchool(skill) ? (MagicSchools.PowerFactor(skill) - 1f) * 100f : 0f);

        /// <summary>
        /// The additive part is floored at zero, so a pool below -100% gives no damage rather than
        /// negative damage. For example, a pool of 50 with More 1.1 gives 1.5 × 1.1 = 1.65.
        /// </summary>
        internal static float Multiplier(Skills.SkillType skill, bool mageSpell, bool holySpell = false) =>
            Mathf.Max(0f, 1f + Percent(skill, mageSpell, holySpell) / 100f) * More(mageSpell);
        /// <summary>
        /// Non-spells get 1. For spells, only the spell-more term is floored at zero. The overflow
        /// bonus multiplies in only while SkillEffects.Mine reports the overflow effect.
        /// </summary>
        internal static float More(bool mageSpell) =>
            !mageSpell ? 1f : Mathf.Max(0f, 1f + Talents.Stat("spellmore") / 100f)
                * (SkillEffects.Mine(TalentProcs.OverflowHash) ? 1f + Talents.Stat("overflow") / 100f : 1f);
    }

    // Damage% is one additive pool and more-spell% is its own separate pool applied after it.
    [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
    internal static class DamagePoolPatch
    {
        /// <summary>
        /// Runs after prefixes of normal priority on Character.Damage.
        /// </summary>
        [HarmonyPriority(Priority.LowerThanNormal)]
        private static void Prefix(Character __instance, HitData hit)
        {
            // Any exception is caught, so the game's damage call carries on.
            try
            {
                Player me = Player.m_localPlayer;
                // Only hits made by the local player count, and never hits on the player themself.
                if (me == null || hit == null || __instance == null || __instance == me || hit.GetAttacker() != me)
                    return;
                // paladin dot ticks and proc strikes are not scaled here.
                if (PalCombat.DealingDot || SkillEffects.InProc)
                    return;
                // nor are the game's own dot ticks.
                if (HitKinds.IsValheimTick(hit))
                    return;
                // A hit counts as a mage spell if either the thread flag or the projectile flag is
                // set.
                bool viaMagicProjectile = DamagePool.MageSpell || SpellProjectile.Hitting;
                // holy spells take the damage pool and magic damage, but not the more-spell pool.
                bool holySpell = PalCombat.DealingSpell;
                // Hits with no skill are left alone unless they are a mage or holy spell.
                if (hit.m_skill == Skills.SkillType.None && !viaMagicProjectile && !holySpell)
                    return;
                // Holy spells pass holySpell but not mageSpell, so More returns 1 for them.
                float mul = DamagePool.Multiplier(hit.m_skill, viaMagicProjectile, holySpell);
                // Damage is touched only when the factor really differs from 1.
                if (!Mathf.Approximately(mul, 1f))
                    hit.m_damage.Modify(mul);
            }
            catch (Exception e)
            {
                // Errors are logged only when debug logging is on; otherwise they are dropped
                // silently.
                if (ZallaRex.Plugin.DebugLog.Value)
                    ZallaRex.Plugin.Log.LogWarning("Damage pool: " + e.Message);
            }
        }
    }

    // Eitr regeneration foods, crafted at a cauldron. stacks of 10, 20 min burn, a
    // little health, stamina and eitr regen.
    internal static class EitrFoods
    {
        /// <summary>
        /// One food definition. Its fields are copied onto the item's shared data and recipe inside
        /// Register.
        /// </summary>
        private sealed class Food
        {
            /// <summary>
            /// From names the source item passed to ZallarexItems.Add. Model is the stem of the
            /// mesh and texture file names.
            /// </summary>
            public string Prefab, Name, Desc, From, Model;
            /// <summary>
            /// Emission colour set on the swapped model's materials.
            /// </summary>
            public Color Glow;
            /// <summary>
            /// Copied into m_food, m_foodStamina, m_foodEitr and m_foodRegen.
            /// </summary>
            public float Hp, Stam, Eitr, Regen;
            /// <summary>
            /// Cauldron level needed by the recipe.
            /// </summary>
            public int Level;
            /// <summary>
            /// Used only to tint the source icon when the food has no embedded icon of its own.
            /// </summary>
            public Color Tint;
            /// <summary>
            /// Each requirement is a names array with an amount. The Cloudberry Tart lists two
            /// names for one requirement.
            /// </summary>
            public (string[] names, int amount)[] Needs;
        }

        /// <summary>
        /// Five foods, with recipe levels from 1 to 4, and eitr rising with level.
        /// </summary>
        private static readonly Food[] Foods =
        {
            new Food { Prefab = "ZallaRex_ThistleTea", Name = "Thistle Tea", From = "ShocklateSmoothie", Model = "thistletea",
                Glow = new Color(0.45f, 0.7f, 1f) * 0.8f, Hp = 10, Stam = 20, Eitr = 20, Regen = 1, Level = 1, Tint = new Color(0.55f, 0.75f, 0.85f),
                Desc = "A bitter, tingling tea of thistle and mushroom, sweetened with honey. It sharpens the mind for magic.",
                Needs = new[] { (new[] { "Thistle" }, 2), (new[] { "Mushroom" }, 2), (new[] { "Honey" }, 1) } },

            new Food { Prefab = "ZallaRex_ForestMushroomStew", Name = "Forest Mushroom Stew", From = "CarrotSoup", Model = "forestmushroomstew",
                Glow = new Color(0.45f, 0.65f, 1f) * 0.6f, Hp = 15, Stam = 10, Eitr = 30, Regen = 1, Level = 1, Tint = new Color(0.85f, 0.75f, 0.35f),
                Desc = "Yellow mushrooms, blueberries and carrot. Light on the stomach, heavy on Eitr.",
                Needs = new[] { (new[] { "MushroomYellow" }, 2), (new[] { "Blueberries" }, 3), (new[] { "Carrot" }, 1) } },

            new Food { Prefab = "ZallaRex_BogRootSoup", Name = "Bog Root Soup", From = "TurnipStew", Model = "bogrootsoup",
                Glow = new Color(0.7f, 0.3f, 0.8f) * 0.5f, Hp = 20, Stam = 15, Eitr = 40, Regen = 2, Level = 2, Tint = new Color(0.6f, 0.4f, 0.45f),
                Desc = "Turnip and mushroom simmered with a little blood. The swamp's magic in a bowl.",
                Needs = new[] { (new[] { "Turnip" }, 2), (new[] { "MushroomYellow" }, 1), (new[] { "Bloodbag" }, 1) } },

            new Food { Prefab = "ZallaRex_FrostrootStew", Name = "Frostroot Stew", From = "OnionSoup", Model = "frostrootstew",
                Glow = new Color(0.5f, 0.8f, 1f) * 0.9f, Hp = 30, Stam = 20, Eitr = 55, Regen = 2, Level = 3, Tint = new Color(0.6f, 0.8f, 1f),
                Desc = "Onion and mushroom stew with a drake's freeze gland stirred in. Cold going down, clear-headed after.",
                Needs = new[] { (new[] { "Onion" }, 2), (new[] { "FreezeGland" }, 1), (new[] { "Mushroom" }, 2) } },

            new Food { Prefab = "ZallaRex_CloudberryTart", Name = "Cloudberry Tart", From = "LoxPie", Model = "cloudberrytart",
                Glow = new Color(1f, 0.8f, 0.4f) * 0.5f, Hp = 40, Stam = 30, Eitr = 70, Regen = 3, Level = 4, Tint = new Color(1f, 0.8f, 0.45f),
                Desc = "A barley tart filled with honeyed cloudberries. A favourite of Plains mages.",
                Needs = new[] { (new[] { "BarleyFlour" }, 2), (new[] { "Cloudberry", "Cloudberries" }, 4), (new[] { "Honey" }, 1) } },
        };

        /// <summary>
        /// Does nothing when ZallarexSkills.On is false, so no items or recipes are added.
        /// </summary>
        internal static void Register()
        {
            if (!ZallarexSkills.On)
                return;
            foreach (Food f in Foods)
            {
                // Each loop pass has its own f in C#, so every delegate sets up its own food.
                ZallarexItems.Add(f.Prefab, new[] { f.From, "CarrotSoup" }, delegate (GameObject go, ItemDrop.ItemData.SharedData s)
                {
                    s.m_name = f.Name; s.m_description = f.Desc; s.m_itemType = ItemDrop.ItemData.ItemType.Consumable;
                    s.m_food = f.Hp; s.m_foodStamina = f.Stam; s.m_foodEitr = f.Eitr; s.m_foodRegen = f.Regen;
                    // A burn time of 1200 seconds is the 20 minutes in the class comment. The
                    // consume status effect is set to null, so eating gives only the food stats.
                    s.m_foodBurnTime = 1200f; s.m_consumeStatusEffect = null; s.m_maxStackSize = 10; s.m_weight = 1f;
                    // Every food sets Model, but the model, glow and particle steps are skipped if
                    // it were null.
                    if (f.Model != null)
                    {
                        // File names come from Model; for example, "thistletea" gives
                        // zallarex_food_thistletea.obj, .png and _emission.png.
                        ZallarexItems.SwapModel(go, "zallarex_food_" + f.Model + ".obj", "zallarex_food_" + f.Model + ".png", "zallarex_food_" + f.Model + "_emission.png");
                        // Includes inactive children. Only materials that have an _EmissionColor
                        // property get the keyword and the glow.
                        foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true))
                            foreach (Material m in r.sharedMaterials)
                                if (m != null && m.HasProperty("_EmissionColor"))
                                {
                                    m.EnableKeyword("_EMISSION");
                                    m.SetColor("_EmissionColor", f.Glow);
                                }
                        // Every particle system under the item, active or not, is switched off.
                        foreach (ParticleSystem p in go.GetComponentsInChildren<ParticleSystem>(true))
                            p.gameObject.SetActive(false);
                    }
                    // own embedded icon when there is one, else a tinted copy of the source item's icon
                    Sprite own = GameData.EmbeddedIcon("icon_" + f.Prefab + ".png");
                    // If neither an own icon nor a source icon exists, m_icons is left as it is.
                    if (own != null)
                        s.m_icons = new[] { own };
                    else if (s.m_icons != null && s.m_icons.Length > 0)
                        s.m_icons = new[] { ZallarexItems.TintIcon(s.m_icons[0], f.Tint, 0.35f, name: f.Prefab) };
                });
                // One recipe per food at the cauldron, at the food's level, with its requirement
                // list.
                ZallarexItems.AddRecipe(new ZallarexItems.RecipeDef { Item = f.Prefab, Station = "$piece_cauldron", Level = f.Level, Needs = f.Needs });
            }
        }
    }

}
