/*
 * Registers twelve gem items: six elements, each in a small and a pure form. Each element also
 * gets a workbench recipe that fuses ten small gems into one pure gem. When skills are on,
 * prefix/postfix pairs on the rock and destructible damage methods mark a "rock hit under way"
 * context. The prefix saves the previous context in Harmony's __state, and End restores it
 * afterwards. A postfix on both DropTable.GetDropList overloads reads that context. If the drops
 * include stone or ore, it adds randomly rolled gems to the list.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ZallaRex;

// Gems turn up while mining: small ones from any stone or ore, pure ones from rock in the later
// biomes and, far more often, from silver. Five elements, plus Nature.
internal static class Gems
{
    /// <summary>
    /// All holds only the first five elements. Nature is added in Mined.
    /// </summary>
    internal enum Element { Fire, Frost, Lightning, Spirit, Holy, Nature }

    internal static readonly Element[] All =
    {
        Element.Fire, Element.Frost, Element.Lightning, Element.Spirit, Element.Holy
    };

    // Mining turns up the nature gem as well.
    internal static readonly Element[] Mined = { All[0], All[1], All[2], All[3], All[4], Element.Nature };

    internal static string GemName(Element e)
    {
        switch (e)
        {
            case Element.Fire: return "Garnet";
            case Element.Frost: return "Sapphire";
            case Element.Lightning: return "Topaz";
            case Element.Spirit: return "Amethyst";
            case Element.Nature: return "Emerald";
            // The default branch covers Holy.
            default: return "Moonstone";
        }
    }

    // The element's own word, for Oil names.
    internal static string ElementName(Element e)
    {
        return e.ToString();
    }

    internal static Color ColorOf(Element e)
    {
        switch (e)
        {
            case Element.Fire: return new Color(0.95f, 0.22f, 0.15f);
            case Element.Frost: return new Color(0.25f, 0.55f, 1f);
            case Element.Lightning: return new Color(1f, 0.82f, 0.2f);
            case Element.Spirit: return new Color(0.66f, 0.36f, 1f);
            case Element.Nature: return new Color(0.2f, 0.85f, 0.35f);
            default: return new Color(0.95f, 0.95f, 0.88f);
        }
    }

    /// <summary>
    /// For example, Fire gives "ZallaRex_Garnet" for the small gem and "ZallaRex_PureGarnet" for
    /// the pure one.
    /// </summary>
    internal static string Prefab(Element e, bool pure)
    {
        return (pure ? "ZallaRex_Pure" : "ZallaRex_") + GemName(e);
    }

    internal static void Register()
    {
        foreach (Element e in Mined)
        {
            // The lambda captures these per-iteration copies of the element and purity.
            Element el = e;
            string gem = GemName(el);
            foreach (bool p in new[] { false, true })
            {
                bool pure = p;
                ZallarexItems.Add(Prefab(el, pure), new[] { "Amber" }, (go, s) =>
                {
                    s.m_name = pure ? "Pure " + gem : gem;
                    s.m_description = el == Element.Nature
                        ? (pure
                            ? "A flawless emerald, found deep in rock and silver. Used for the strongest Nature staffs."
                            : "A small emerald, found now and then while mining. Used to make Nature staffs. " +
                              "Ten of them can be fused into a Pure Emerald at the workbench.")
                        : (pure
                            ? "A flawless " + gem.ToLowerInvariant() + ", found deep in rock and silver. Used to brew the strongest " + ElementName(el)
                              + " Oils" + (el == Element.Spirit ? " and for the strongest Summoning staffs" : "") + "."
                            : "A small " + gem.ToLowerInvariant() + ", found now and then while mining. Used to brew " + ElementName(el) + " Oil"
                              + (el == Element.Spirit ? " and to make Summoning staffs" : "") + "." +
                              " Ten of them can be fused into a Pure " + gem + " at the workbench.");
                    s.m_itemType = ItemDrop.ItemData.ItemType.Material;
                    // Small gems stack to 50 and pure gems to 20.
                    s.m_maxStackSize = pure ? 20 : 50;
                    s.m_weight = 0.1f;
                    s.m_value = 0;
                    s.m_teleportable = true;
                    ZallarexItems.SwapModel(go, "zallarex_gem.obj", "zallarex_gem_basecolor.png", "zallarex_gem_emission.png");
                    Color c = ColorOf(el);
                    if (pure)
                    {
                        // Pure gems are shifted 20% toward white and get a stronger tint value
                        // (1.6 against 0.4).
                        c = Color.Lerp(c, Color.white, 0.2f);
                    }
                    ZallarexItems.Tint(go, c, pure ? 1.6f : 0.4f);
                    Sprite icon = GameData.EmbeddedIcon("icon_" + Prefab(el, pure) + ".png");
                    if (icon == null && s.m_icons != null && s.m_icons.Length > 0)
                    {
                        // No hand-made icon: tint the base item's own icon instead.
                        icon = ZallarexItems.TintIcon(s.m_icons[0], c, 1f, pure, (pure ? "pure_" : "") + gem);
                    }
                    if (icon != null)
                    {
                        s.m_icons = new[] { icon };
                    }
                    // GemSettle is attached only once, even if this setup runs more than once on
                    // the same object.
                    if (go.GetComponent<GemSettle>() == null)
                    {
                        go.AddComponent<GemSettle>();
                    }
                });
            }
            // One recipe per element: 10 small gems make 1 pure gem at a level 1 workbench.
            ZallarexItems.AddRecipe(new ZallarexItems.RecipeDef
            {
                Item = Prefab(el, true), Station = "$piece_workbench", Level = 1,
                Needs = new[] { (new[] { Prefab(el, false) }, 10) }
            });
        }
    }

    /// <summary>
    /// Context for the current hit. On says a marked hit is in progress, At is the rock's position,
    /// and Rock is the hit object.
    /// </summary>
    private struct Ctx
    {
        public bool On;
        public Vector3 At;

        // The rock that was hit.
        public MonoBehaviour Rock;
    }

    private static bool _announced;
    private static Ctx _ctx;

    private static void Begin(MonoBehaviour rock, HitData hit, out Ctx old)
    {
        old = _ctx;
        // A hit is marked only if it carries pickaxe damage or comes from a player. Otherwise the
        // context stays as it was, while old still holds it so End can restore it.
        if (rock == null || hit == null || (hit.m_damage.m_pickaxe <= 0f && !(hit.GetAttacker() is Player)))
        {
            return;
        }
        // Only pickaxe damage or a player's hit marks the rock; the previous mark comes back
        // once the call is done.
        _ctx = new Ctx { On = true, At = rock.transform.position, Rock = rock };
    }

    /// <summary>
    /// Each prefix passes on the method's HitData argument: __1 for the RPC and DamageArea methods,
    /// __0 for Destroy.
    /// </summary>
    private static void Rock5Pre(MineRock5 __instance, HitData __1, out Ctx __state)
    {
        Begin(__instance, __1, out __state);
    }

    private static void RockPre(MineRock __instance, HitData __1, out Ctx __state)
    {
        Begin(__instance, __1, out __state);
    }

    private static void DestPre(Destructible __instance, HitData __1, out Ctx __state)
    {
        Begin(__instance, __1, out __state);
    }

    private static void AreaPre(MineRock5 __instance, HitData __1, out Ctx __state)
    {
        Begin(__instance, __1, out __state);
    }

    private static void DestroyPre(Destructible __instance, HitData __0, out Ctx __state)
    {
        Begin(__instance, __0, out __state);
    }

    private static void End(Ctx __state)
    {
        _ctx = __state;
    }

    internal static void Patch(Harmony h)
    {
        // With skills off, no hooks are installed at all, so gems never drop.
        if (!ZallarexSkills.On)
        {
            return;
        }
        Hook(typeof(MineRock5), "RPC_Damage", new[] { typeof(long), typeof(HitData), typeof(int) },
            "Rock5Pre", "End");
        Hook(typeof(MineRock), "RPC_Hit", new[] { typeof(long), typeof(HitData), typeof(int) },
            "RockPre", "End");
        Hook(typeof(Destructible), "RPC_Damage", new[] { typeof(long), typeof(HitData) },
            "DestPre", "End");
        Hook(typeof(MineRock5), "DamageArea", new[] { typeof(int), typeof(HitData) },
            "AreaPre", "End");
        Hook(typeof(Destructible), "Destroy", new[] { typeof(HitData) },
            "DestroyPre", "End");
        // Both GetDropList overloads are patched so drops are caught whichever one the game calls.
        Hook(typeof(DropTable), "GetDropList", new System.Type[0], null, "DropsPost");
        Hook(typeof(DropTable), "GetDropList", new[] { typeof(int) }, null, "DropsPost");

        // A method that is missing or fails to patch only logs a warning, and the other hooks
        // still go in.
        void Hook(System.Type t, string method, System.Type[] args, string prefix = null, string postfix = null)
        {
            try
            {
                System.Reflection.MethodInfo m = AccessTools.Method(t, method, args);
                if (m == null)
                {
                    Plugin.Log.LogWarning("Gems: " + t.Name + "." + method + " not found (game update?)");
                    return;
                }
                h.Patch(m, prefix != null ? new HarmonyMethod(typeof(Gems), prefix) : null, postfix != null ? new HarmonyMethod(typeof(Gems), postfix) : null);
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogWarning("Gems (" + t.Name + "." + method + "): " + ex.Message);
            }
        }
    }

    // Stone only -- never wood, or chopping a tree would turn up a pile of Garnet.
    private static readonly HashSet<string> RockMaterials = new HashSet<string>
    {
        "Stone", "CopperOre", "TinOre", "IronScrap", "CopperScrap", "SilverOre", "Obsidian",
        "FlametalOre", "FlametalOreNew", "Grausten", "BlackMarble", "GoldOre", "Ice"
    };

    // Runs after any drop table is rolled; it only counts while a marked rock hit is under way.
    private static void DropsPost(List<GameObject> __result)
    {
        if (!_ctx.On || __result == null || __result.Count == 0 || !ZallarexSkills.On)
        {
            return;
        }
        try
        {
            int rockDrops = 0;
            int silver = 0;
            foreach (GameObject go in __result)
            {
                if (go == null)
                {
                    continue;
                }
                // Silver ore is counted apart from the other rock materials because it uses its
                // own pure-gem chance.
                if (go.name == "SilverOre")
                {
                    silver++;
                }
                else if (RockMaterials.Contains(go.name))
                {
                    rockDrops++;
                }
            }
            if (rockDrops + silver == 0)
            {
                return; // wood, charcoal, enemies
            }
            if (!_announced)
            {
                _announced = true;
                Plugin.Log.LogInfo("Gems: mining drops hooked.");
            }
            // Clearing On stops any further drop tables rolled during the same hit from adding
            // more gems. At keeps its position for the biome check below.
            _ctx.On = false;                      // once per hit
            // Each silver or rock piece gets its own roll for a small gem, 5% each by default.
            // Four stone pieces give four 5% rolls.
            Roll(__result, rockDrops + silver, Per100(ZallarexSkills.GemsPer100, 5f), false);
            // Pure gems from rock in the later biomes, and far more often from silver.
            Heightmap.Biome b = Heightmap.FindBiome(_ctx.At);
            if (rockDrops > 0 && (b == Heightmap.Biome.Mountain || b == Heightmap.Biome.Plains ||
                                  b == Heightmap.Biome.Mistlands || b == Heightmap.Biome.AshLands ||
                                  b == Heightmap.Biome.DeepNorth))
            {
                // Pure gems from ordinary rock drop only in the listed biomes, at 1% per piece by
                // default.
                Roll(__result, rockDrops, Per100(ZallarexSkills.PureGemsPer100, 1f), true);
            }
            // Silver gets its pure-gem roll in any biome, at 50% per piece by default.
            Roll(__result, silver, Per100(ZallarexSkills.PureGemsPer100Silver, 50f), true);
        }
        catch (System.Exception ex)
        {
            if (Plugin.DebugLog.Value)
            {
                Plugin.Log.LogWarning("Gems: " + ex.Message);
            }
        }
    }

    private static float Per100(ConfigEntry<float> e, float fallback)
    {
        // Converts a percentage config value into a probability, for example 5 into 0.05. A
        // missing entry falls back to the given default.
        return (e != null ? e.Value : fallback) / 100f;
    }

    private static void Roll(List<GameObject> list, int pieces, float chance, bool pure)
    {
        if (pieces <= 0 || chance <= 0f)
        {
            return;
        }
        for (int i = 0; i < pieces; i++)
        {
            // Each piece rolls on its own, so several gems can drop from one hit. A chance of 1 or
            // more always succeeds.
            if (UnityEngine.Random.value < chance)
            {
                AddRandom(list, pure);
            }
        }
    }

    // Any of the six mined elements, each as likely as the others.
    private static void AddRandom(List<GameObject> list, bool pure)
    {
        // Random.Range with ints excludes the upper bound, so the index runs from 0 to 5 and
        // covers all six elements.
        Element e = Mined[UnityEngine.Random.Range(0, Mined.Length)];
        GameObject p = ZallarexItems.Prefab(Prefab(e, pure));
        if (p != null)
        {
            // If no prefab is found, nothing is added to the drop list.
            list.Add(p);
        }
        if (Plugin.DebugLog.Value)
        {
            Plugin.Log.LogInfo("Gems: " + Prefab(e, pure) + " dropped" + (p == null ? " (but the item doesn't exist!)" : ""));
        }
    }
}
