/*
 * Runs the enchanting table: parsing the cost tables from the config, registering the enchanting
 * materials, building the table piece and carrying out enchant, reforge, disenchant and trophy
 * salvage on a held item. Bind must run before anything reads a cost or builds the table, since
 * Parse and BuildTable read the ConfigEntry values it creates. Register adds one item prefab for
 * each material grade and queues BuildTable, which clones a stock station into the hammer's build
 * list. Each action checks the item, prices it through Parse (CanPay, then Pay) or yields through
 * Give, and changes the item through ZallarexLoot. The reforge count lives in the item's custom
 * data under KReforges and raises the next reforge's price.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using HarmonyLib;
using ZallaRex.Paladin;
using UnityEngine;

namespace ZallaRex
{
    // Enchanting: spend materials to turn Common gear into a rarity, pay for rerolls of single stats,
    // take gear apart for materials, and salvage trophies. All of it at the enchanting table.
    internal static class Enchanting
    {
        // Gold is the material for Legendary and better gear.
        internal enum Mat
        {
            /// <summary>
            /// Order matters: each value indexes MatKey, MatPrefix, MatName, MatModel, GradeNames,
            /// MatFrom and MatColor, and SalvageYieldOf maps a rarity's value minus one onto it,
            /// clamped to 0..3.
            /// </summary>
            Dust,
            Essence,
            Shard,
            Gold
        }

        /// <summary>
        /// One material line of a cost or yield. The amount is Min..Max inclusive (Give draws from
        /// that range), Pay takes Min, and Pct above 0 marks a weighted chance entry rather than a
        /// fixed one.
        /// </summary>
        internal struct Cost
        {
            public Mat Mat;
            public int Grade;
            public int Min;
            public int Max;
            public float Pct;
        }

        // .cfg section and prefab names as constants so they never drift apart.
        internal const string Section = "21 - Enchanting";
        internal const string TablePrefab = "ZallaRex_EnchantingTable";
        /// <summary>
        /// Custom-data key holding the number of reforges as an invariant-culture integer string;
        /// Enchant removes it, and Reforges reads a missing or unparsable value as 0.
        /// </summary>
        internal const string KReforges = "zallarex_reforges";
        /// <summary>
        /// Register loops this many times over the material arrays, so it has to equal the enum's
        /// length and each array's length.
        /// </summary>
        internal const int MatCount = 4;

        /// <summary>
        /// These are parsed again on every cost lookup, so an edited cost applies at the next
        /// lookup; TableRecipe is read only when BuildTable runs.
        /// </summary>
        internal static ConfigEntry<string> EnchantCost, ReforgeCost, DisenchantYield, TableRecipe;
        /// <summary>
        /// Format: comma-separated "Rarity:Material*amount" entries, with + joining several
        /// materials and "min-max" as the amount.
        /// </summary>
        internal const string ReforgeDefault = "Uncommon:Dust*2,Rare:Essence*2,Epic:Shard*2,Legendary:Gold*2,Mythic:Gold*3,Artifact:Gold*4";
        internal const string DisenchantDefault = "Uncommon:Dust*1,Rare:Essence*1,Epic:Shard*1,Legendary:Gold*1,Mythic:Gold*2,Artifact:Gold*3";
        internal static ConfigEntry<float> ReforgeGrowth;
        internal static ConfigEntry<int> TrophyAmount;

        // One grade now; the old grades stay registered so items from older saves still load.
        private static readonly string[] MatKey = { "Dust", "Essence", "Shard", "Gold" };
        /// <summary>
        /// Prefab adds grade + 1 to these, so current Dust is "ZallaRex_RuneDust1" and the two old
        /// Dust grades end in 2 and 3.
        /// </summary>
        private static readonly string[] MatPrefix = { "ZallaRex_RuneDust", "ZallaRex_SeidrEssence", "ZallaRex_BifrostShard", "ZallaRex_DraupnirGold" };
        private static readonly string[] MatName = { "Rune Dust", "Seidr Essence", "Bifrost Shard", "Draupnir Gold" };
        private static readonly string[] MatModel = { "runedust", "seidressence", "bifrostshard", "draupnirgold" };
        /// <summary>
        /// Name reads these only for grade 1 or 2, e.g. Essence grade 2 gives "Ancient Seidr
        /// Essence (old)"; Gold's row is empty because Register gives Gold grade 0 only.
        /// </summary>
        private static readonly string[][] GradeNames = new[]
        {
            new[] { "Faint", "Bright", "Glowing" },
            new[] { "Lesser", "Greater", "Ancient" },
            new[] { "Small", "Large", "Prismatic" },
            new[] { "", "", "" }
        };
        private static readonly string[][] MatFrom = new[]
        {
            new[] { "Resin" },
            new[] { "GreydwarfEye" },
            new[] { "Crystal" },
            new[] { "AmberPearl", "Amber" }
        };

        // Base colours; the old grades are grey.
        private static readonly Color[] MatColor = { new Color(0.12f, 1f, 0f),
                                                      new Color(0.1f, 0.5f, 1f),
                                                      new Color(0.7f, 0.3f, 1f),
                                                      new Color(1f, 0.55f, 0.05f) };
        private static readonly Color OldColor = new Color(0.55f, 0.55f, 0.55f);

        /// <summary>
        /// Creates the six settings. ReforgeCostOf treats a growth below 1 as 1, and SalvageYieldOf
        /// treats a trophy amount below 1 as 1.
        /// </summary>
        internal static void Bind(ConfigFile cfg)
        {
            EnchantCost = cfg.Bind(Section, "Enchant cost",
                "Uncommon:Dust*3,Rare:Essence*3,Epic:Shard*3,Legendary:Gold*3",
                "Materials to enchant a Common item as each rarity: 3 of that rarity's material " +
                "(Dust, Essence, Shard, Gold; *amount, + for more than one). A rarity left out can't be enchanted.");
            ReforgeCost = cfg.Bind(Section, "Reforge cost",
                ReforgeDefault,
                "Materials for each reroll of one stat, by the item's rarity.");
            ReforgeGrowth = cfg.Bind(Section, "Reforge cost growth", 1f,
                "Each reforge of the same item multiplies its next reforge's cost by this. 1 = every reroll costs the same.");
            DisenchantYield = cfg.Bind(Section, "Disenchant yield", DisenchantDefault,
                "Materials from disenchanting each rarity (amount or min-max): 1 of that rarity's material.");
            TrophyAmount = cfg.Bind(Section, "Trophy salvage: materials", 1,
                "Materials from salvaging one trophy. Their rarity is rolled with the boss drop chances " +
                "of the trophy's biome (\"Rarity weights, bosses\" in 20 - Loot: a Deer or Eikthyr trophy 80% " +
                "Rune Dust, 20% Seidr Essence; a Greydwarf or The Elder trophy 40% / 60%). With \"Gear capped " +
                "by bosses killed\" on, trophies from biomes past your strongest boss roll as that boss's biome.");
            TableRecipe = cfg.Bind(Section, "Table recipe", "Wood:10,Stone:10,Flint:5,GreydwarfEye:5",
                "What the enchanting table costs to build (built with the hammer, next to a workbench). Meadows materials, " +
                "so it's there from the first Uncommon drop. Takes effect when the game starts.");
        }

        /// <summary>
        /// The grade is clamped to 0..2 before adding 1, so any grade maps to suffix 1, 2 or 3.
        /// </summary>
        internal static string Prefab(Mat m, int grade) => MatPrefix[(int)m] + (Mathf.Clamp(grade, 0, 2) + 1);
        /// <summary>
        /// This display name is what Have counts and Pay removes by, so it has to match the m_name
        /// that Register gives the item.
        /// </summary>
        internal static string Name(Mat m, int grade) => grade > 0 ? GradeNames[(int)m][Mathf.Clamp(grade, 0, 2)] + " " + MatName[(int)m] + " (old)" : MatName[(int)m];

        // Every material is grade 0 now, whatever the item's level.
        internal static int GradeOf(int ilvl) => 0;

        // Registers each material, plus the old grades of all but Gold.
        internal static void Register()
        {
            // Gold gets grade 0 only and the other three get grades 0..2, so ten material prefabs
            // are added in all.
            for (int i = 0; i < MatCount; i++)
                for (int grade = 0; grade < (i == (int)Mat.Gold ? 1 : 3); grade++)
                {
                    // The delegate runs later, and a for loop's variables are shared by every
                    // pass, so these copies keep each item's own material and grade.
                    Mat m = (Mat)i;
                    int g = grade;
                    ZallarexItems.Add(Prefab(m, g), new List<string>(MatFrom[i]) { "Resin" }.ToArray(), delegate(GameObject go, ItemDrop.ItemData.SharedData s)
                    {
                        s.m_name = Name(m, g);
                        s.m_description = Describe(m, g);
                        s.m_itemType = ItemDrop.ItemData.ItemType.Material;
                        s.m_maxStackSize = 100;
                        s.m_weight = 0.1f;
                        s.m_value = 0;
                        s.m_teleportable = true;
                        Color c = g == 0 ? MatColor[(int)m] : OldColor;
                        string model = "zallarex_mat_" + MatModel[(int)m];
                        // Current-grade materials use the embedded model when it loads; otherwise
                        // the cloned item is tinted with a glow of 0.3 for Dust, 0.8 for Essence
                        // (0.6 + 0.2 × 1), 1.0 for Shard (0.6 + 0.2 × 2) and 0.9 for Gold.
                        if (g == 0 && PalModel.Load(model + ".obj") != null)
                            ZallarexItems.SwapModel(go, model + ".obj", model + "_basecolor.png", model + "_emission.png");
                        else
                            // glow, base dims: dust greenish, essence blue, shard violet, gold amber
                            ZallarexItems.Tint(go, c, m == Mat.Dust ? 0.3f : m == Mat.Gold ? 0.9f : 0.6f + 0.2f * (int)m);
                        // The embedded icon is looked up only for grade 0; without it the first
                        // existing icon is tinted instead, and if neither is there the icons are
                        // left alone.
                        Sprite icon = g == 0 ? GameData.EmbeddedIcon("icon_" + Prefab(m, g) + ".png") : null;
                        if (icon == null && s.m_icons != null && s.m_icons.Length > 0)
                            icon = ZallarexItems.TintIcon(s.m_icons[0], c, 1f, (m == Mat.Shard || m == Mat.Gold) && g == 0, Prefab(m, g));
                        if (icon != null) s.m_icons = new[] { icon };
                    });
                }
            // The table can't be built here; BuildTable is queued so it runs later with a prefab
            // lookup and a container to build into.
            ZallarexItems.SceneBuilders.Add(BuildTable);
        }

        private static string Describe(Mat m, int grade)
        {
            // Old grades get one fixed text; current ones combine where the material comes from
            // with what it enchants.
            if (grade > 0) return "No longer used: enchanting materials have one grade now. Safe to throw away.";
            string origin = m == Mat.Shard ? "Split from disenchanted Epic gear, and salvaged from Swamp and later trophies once Bonemass is dead."
                          : m == Mat.Essence ? "Drawn from disenchanted Rare gear, and salvaged from trophies."
                          : m == Mat.Dust ? "Left behind when Uncommon gear is disenchanted, and salvaged from trophies (most of all Meadows and Black Forest ones)."
                          : "Melted from disenchanted Legendary, Mythic and Artifact gear, and salvaged from Mountain and later trophies once Moder is dead.";
            // Indexed by the material's value. Gold is worded separately because it reforges three
            // rarities.
            string[] targets = { "Uncommon", "Rare", "Epic", "Legendary" };
            string what = m == Mat.Gold ? " Enchants gear as Legendary and reforges Legendary, Mythic and Artifact gear." : " Enchants gear as " + targets[(int)m] + " and reforges " + targets[(int)m] + " gear.";
            return origin + what + " Used at the enchanting table.";
        }

        // Clones the mage table (or the artisan station) into an enchanting table the hammer can build.
        private static void BuildTable(Func<string, GameObject> find, Transform container)
        {
            // Prefers the mage table and falls back to the artisan station; without the hammer the
            // piece couldn't be added to any build list, so nothing is built.
            GameObject station = find("piece_magetable") ?? find("piece_artisanstation");
            GameObject hammer = find("Hammer");
            if (station == null || hammer == null) { Plugin.Log.LogWarning("Enchanting: no table or hammer to copy; no enchanting table."); return; }

            GameObject clone = UnityEngine.Object.Instantiate(station, container, false);
            clone.name = TablePrefab;
            // Stripping the station components keeps the clone from acting as a crafting station.
            // A circle projector on a child takes its whole object with it, but on the root only
            // the component goes, so the clone itself survives.
            foreach (CraftingStation cs in clone.GetComponentsInChildren<CraftingStation>(true)) UnityEngine.Object.DestroyImmediate(cs);
            foreach (StationExtension se in clone.GetComponentsInChildren<StationExtension>(true)) UnityEngine.Object.DestroyImmediate(se);
            foreach (CircleProjector cp in clone.GetComponentsInChildren<CircleProjector>(true))
            {
                if (cp.gameObject != clone) UnityEngine.Object.DestroyImmediate(cp.gameObject);
                else UnityEngine.Object.DestroyImmediate(cp);
            }
            clone.AddComponent<EnchantTable>();
            RavenTalk(clone);
            Piece tablePiece = clone.GetComponent<Piece>();
            if (tablePiece != null)
            {
                tablePiece.m_name = "Enchanting Table";
                tablePiece.m_description = "Enchant, reforge and disenchant gear, and salvage trophies for enchanting materials.";
                GameObject wb = find("piece_workbench");
                // When no workbench prefab is found, the station requirement is set to null.
                tablePiece.m_craftingStation = wb != null ? wb.GetComponent<CraftingStation>() : null;
                List<Piece.Requirement> reqs = new List<Piece.Requirement>();
                // Entries are "Prefab:amount". Malformed entries, bad amounts and unknown prefabs
                // are skipped, and if none are valid the clone keeps the cloned station's own
                // resources.
                foreach (string part in (TableRecipe.Value ?? "").Split(','))
                {
                    string[] kv = part.Split(':');
                    if (kv.Length != 2 || !int.TryParse(kv[1].Trim(), out int amt)) continue;
                    ItemDrop res = find(kv[0].Trim())?.GetComponent<ItemDrop>();
                    if (res != null) reqs.Add(new Piece.Requirement { m_resItem = res, m_amount = amt, m_recover = true });
                }
                if (reqs.Count > 0) tablePiece.m_resources = reqs.ToArray();
                Sprite shared = GameData.EmbeddedIcon("icon_ZallaRex_EnchantingTable.png");
                // Uses the embedded icon when there is one, else tints the cloned station's icon
                // violet.
                if (shared != null) tablePiece.m_icon = shared;
                else if (tablePiece.m_icon != null) tablePiece.m_icon = ZallarexItems.TintIcon(tablePiece.m_icon, new Color(0.7f, 0.3f, 1f), 0.6f, false, "enchanting_table");
            }
            // The model swap comes after the piece setup and before the prefab is registered, so
            // the registered prefab already has the new look.
            UseArtistModel(clone);
            ZallarexItems.AddExtraPrefab(clone);

            PieceTable vanilla = hammer.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_buildPieces;
            // The Contains check keeps a second build run from listing the table twice.
            if (vanilla != null && !vanilla.m_pieces.Contains(clone)) vanilla.m_pieces.Add(clone);
            Plugin.Log.LogInfo("Enchanting: table built from " + station.name + ".");
        }

        // Hugin sits by the table and tells how it is used: the cloned station's GuidePoints get our text,
        // keeping their own spawn settings.
        private static void RavenTalk(GameObject table)
        {
            // Every guide point gets the same key and text. The flags and priority are copied from
            // the clone's own text, and a point with no text becomes a tutorial with priority 0.
            foreach (GuidePoint g in table.GetComponentsInChildren<GuidePoint>(true))
                g.m_text = new Raven.RavenText { m_alwaysSpawn = g.m_text != null && g.m_text.m_alwaysSpawn, m_munin = g.m_text != null && g.m_text.m_munin, m_priority = g.m_text != null ? g.m_text.m_priority : 0,
                                                  m_isTutorial = g.m_text == null || g.m_text.m_isTutorial, m_key = "zallarex_enchanting_table", m_topic = "Enchanting table", m_label = "Enchanting table",
                                                  m_text = "So, you have raised an enchanting table. Lay plain gear upon it and the runes will wake it, giving it a rarity and the " +
                                                    "strength that comes with one. Gear that displeases you can be reforged, one trait at a time, or broken down into the dust and essences it was made from. " +
                                                    "Trophies give up their power here too. The mightier the foe you have slain, the finer the materials." };
        }

        // Hugin's "seen" record is saved on the character, so a talk line he has already given
        // never comes back. This forgets the ones for the enchanting table and the mage table.
        internal static string ResetRaven()
        {
            Player me = Player.m_localPlayer;
            if (me == null) return "Load into a world first.";
            // The seen set is a private field of Player, read by reflection; if it isn't found
            // nothing is cleared.
            HashSet<string> seen = AccessTools.Field(typeof(Player), "m_shownTutorials")?.GetValue(me) as HashSet<string>;
            if (seen == null) return "Couldn't find Hugin's seen messages (game update?).";
            List<string> keys = new List<string> { "zallarex_enchanting_table" };
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("piece_magetable") : null;
            // Adds the key of every mage table guide point that has one. Duplicates still count
            // toward the total, and a key that wasn't in the set isn't counted as cleared, e.g.
            // "(1 of 2 messages were marked seen)".
            if (prefab != null) foreach (GuidePoint g in prefab.GetComponentsInChildren<GuidePoint>(true)) if (!string.IsNullOrEmpty(g.m_text?.m_key)) keys.Add(g.m_text.m_key);
            int cleared = 0;
            foreach (string key in keys) if (seen.Remove(key)) cleared++;
            return "Hugin will speak again at the enchanting table and the Galdr table (" + cleared + " of " + keys.Count + " messages were marked seen).";
        }

        // Swaps the cloned station's look for our own model, when that model is embedded.
        private static void UseArtistModel(GameObject table)
        {
            Mesh model = PalModel.Load("zallarex_enchanting_table.obj");
            // Without the embedded mesh the clone keeps the cloned station's look untouched.
            if (model == null) return;
            Texture2D albedo = GameData.EmbeddedTexture("zallarex_enchanting_table_basecolor.png");
            Texture2D emission = GameData.EmbeddedTexture("zallarex_enchanting_table_emission.png");

            Material sourceMat = null;
            int realLayer = table.layer;

            // Particles, lights and LOD groups of the old station are switched off so only the new
            // model and glow show.
            foreach (ParticleSystem p in table.GetComponentsInChildren<ParticleSystem>(true)) p.gameObject.SetActive(false);
            foreach (Light l in table.GetComponentsInChildren<Light>(true)) l.enabled = false; // only our glow stays
            foreach (LODGroup lod in table.GetComponentsInChildren<LODGroup>(true)) lod.enabled = false;

            // every other mesh on the piece; the first material found is the base for ours
            foreach (MeshRenderer mr in table.GetComponentsInChildren<MeshRenderer>(true))
            {
                if (sourceMat == null && mr.sharedMaterial != null) sourceMat = mr.sharedMaterial;
                UnityEngine.Object.DestroyImmediate(mr);
            }
            foreach (SkinnedMeshRenderer smr in table.GetComponentsInChildren<SkinnedMeshRenderer>(true)) UnityEngine.Object.DestroyImmediate(smr);

            // triggers and effect areas stay; the solid colliders go, and the first one's layer is the model's
            bool haveLayer = false;
            int triggerLayer = LayerMask.NameToLayer("character_trigger");
            foreach (Collider c in table.GetComponentsInChildren<Collider>(true))
            {
                // Triggers, effect areas and anything on the character_trigger layer are kept;
                // each other collider goes, and the first one gives the model its layer.
                if (c.isTrigger || c.GetComponent<EffectArea>() != null || c.gameObject.layer == triggerLayer) continue;
                if (!haveLayer) { realLayer = c.gameObject.layer; haveLayer = true; }
                UnityEngine.Object.DestroyImmediate(c);
            }
            // With no solid collider found, the "piece" layer is used if it exists, otherwise the
            // table's own layer stays.
            if (!haveLayer && LayerMask.NameToLayer("piece") >= 0) realLayer = LayerMask.NameToLayer("piece");

            GameObject meshObj = new GameObject("ZallaRex_Model");
            meshObj.layer = realLayer;
            meshObj.transform.SetParent(table.transform, false);
            meshObj.AddComponent<MeshFilter>().sharedMesh = model;
            MeshRenderer mesh = meshObj.AddComponent<MeshRenderer>();
            // A new Material (a copy of the station's, or a Standard one) is edited here, so the
            // station's shared material keeps its own settings.
            Material m = sourceMat != null ? new Material(sourceMat) : new Material(Shader.Find("Standard"));
            if (albedo != null && m.HasProperty("_MainTex")) m.mainTexture = albedo;
            if (m.HasProperty("_Color")) m.color = Color.white;
            // The old station's secondary maps are cleared so they don't lie over the new base
            // colour.
            foreach (string p in new[] { "_BumpMap", "_MetallicGlossMap", "_OcclusionMap", "_ParallaxMap", "_DetailAlbedoMap", "_DetailNormalMap" })
                if (m.HasProperty(p)) m.SetTexture(p, null);
            if (emission != null && m.HasProperty("_EmissionMap"))
            {
                m.SetTexture("_EmissionMap", emission);
                // A white emission colour at 1.4 brightens the emission texture, and the keyword
                // turns emission on in the shader.
                if (m.HasProperty("_EmissionColor")) m.SetColor("_EmissionColor", Color.white * 1.4f);
                m.EnableKeyword("_EMISSION");
            }
            mesh.sharedMaterial = m;
            BoxCollider col = meshObj.AddComponent<BoxCollider>();
            // The box spans x -1..1, y 0..1 and z -0.5..0.5 in the table's local space, replacing
            // the solid colliders removed above.
            col.center = new Vector3(0f, 0.5f, 0f); col.size = new Vector3(2f, 1f, 1f);

            GameObject gl = new GameObject("ZallaRex_Glow");
            gl.transform.SetParent(table.transform, false);
            // A violet point light 1.45 up with a 3.5 range and no shadows stands in for the
            // lights switched off above.
            gl.transform.localPosition = new Vector3(0f, 1.45f, 0f);
            Light lightC = gl.AddComponent<Light>();
            lightC.type = LightType.Point;
            lightC.color = new Color(0.75f, 0.4f, 1f);
            lightC.range = 3.5f;
            lightC.intensity = 1.1f;
            lightC.shadows = LightShadows.None;
        }

        // ---- costs -------------------------------------------------------------------------------

        internal static bool IsChance(List<Cost> costs) => costs != null && costs.Exists(c => c.Pct > 0);

        // Parses "Rare:Essence*2+Shard*1,Epic:Shard*2" into what converting one item of the rarity costs.
        // The multiplier scales both ends (how pricey rerolls get as an item is reforged).
        private static List<Cost> Parse(string table, ZallarexLoot.Rarity r, int grade, float mult = 1f)
        {
            // Entries for other rarities are skipped and matching ones add up. Each amount is
            // scaled by mult and rounded up with a floor of 1, e.g. "Rare:Essence*2+Shard*1" at
            // mult 1.5 gives Essence 3 and Shard 2. Grade comes from the caller (0 today), and Pct
            // stays 0, so every parsed cost is fixed.
            List<Cost> costs = new List<Cost>();
            foreach (string part in (table ?? "").Split(','))
            {
                int c = part.IndexOf(':');
                if (c < 0 || !part.Substring(0, c).Trim().Equals(ZallarexLoot.RarityNames[(int)r], StringComparison.OrdinalIgnoreCase)) continue;
                foreach (string costPart in part.Substring(c + 1).Split('+'))
                {
                    string[] kv = costPart.Split('*');
                    if (kv.Length != 2) continue;
                    int i = Array.FindIndex(MatKey, x => x.Equals(kv[0].Trim(), StringComparison.OrdinalIgnoreCase));
                    if (i < 0) continue;
                    string[] range = kv[1].Trim().Split('-');
                    // A leading minus splits off an empty first part that doesn't parse, so
                    // "Dust*-2" is skipped rather than read as negative.
                    if (!int.TryParse(range[0], out int min)) continue;
                    int max = range.Length > 1 && int.TryParse(range[1], out int hi) ? hi : min;
                    costs.Add(new Cost { Mat = (Mat)i, Grade = grade, Min = Mathf.Max(1, Mathf.CeilToInt(min * mult)), Max = Mathf.Max(1, Mathf.CeilToInt(max * mult)) });
                }
            }
            return costs;
        }

        /// <summary>
        /// Only Uncommon through Legendary are priced; any other target gets an empty list, which
        /// CanPay refuses.
        /// </summary>
        internal static List<Cost> EnchantCostOf(ItemDrop.ItemData item, ZallarexLoot.Rarity target)
            => target >= ZallarexLoot.Rarity.Uncommon && target <= ZallarexLoot.Rarity.Legendary ? Parse(EnchantCost.Value, target, GradeOf(ZallarexLoot.LevelOf(item)), 1f) : new List<Cost>();
        // How often this item has been reforged; scales the next reforge's price.
        internal static int Reforges(ItemDrop.ItemData item) => item?.m_customData != null && item.m_customData.TryGetValue(KReforges, out string n) && int.TryParse(n, out int v) ? v : 0;
        /// <summary>
        /// The multiplier is growth to the power of past reforges, e.g. growth 1.5 after two
        /// reforges gives 2.25, so "Gold*2" costs ceil(4.5) = 5.
        /// </summary>
        internal static List<Cost> ReforgeCostOf(ItemDrop.ItemData item) => Parse(ReforgeCost.Value, ZallarexLoot.RarityOf(item), GradeOf(ZallarexLoot.LevelOf(item)), Mathf.Pow(Mathf.Max(1f, ReforgeGrowth.Value), Reforges(item)));
        internal static List<Cost> DisenchantYieldOf(ItemDrop.ItemData item) => Parse(DisenchantYield.Value, ZallarexLoot.RarityOf(item), GradeOf(ZallarexLoot.LevelOf(item)), 1f);

        /// <summary>
        /// An empty name never matches TrophyLevels, so TrophyTier falls back to the player's
        /// level.
        /// </summary>
        internal static string PrefabName(ItemDrop.ItemData item) => item?.m_dropPrefab != null ? item.m_dropPrefab.name : "";

        // The level of the biome each trophy comes from.
        private static readonly Dictionary<string, int> TrophyLevels = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
        {
            {"TrophyBoar", 1}, {"TrophyDeer", 1}, {"TrophyNeck", 1}, {"TrophyEikthyr", 1}, {"TrophyGreydwarf", 10}, {"TrophyGreydwarfBrute", 10}, {"TrophyGreydwarfShaman", 10},
            {"TrophySkeleton", 10}, {"TrophySkeletonPoison", 10}, {"TrophyFrostTroll", 10}, {"TrophyBjorn", 10}, {"TrophyGhost", 10}, {"TrophyTheElder", 10},
            {"TrophyDraugr", 25}, {"TrophyDraugrElite", 25}, {"TrophyBlob", 25}, {"TrophyLeech", 25}, {"TrophySurtling", 25}, {"TrophyWraith", 25},
            {"TrophyAbomination", 25}, {"TrophyBonemass", 25}, {"TrophySerpent", 25},
            {"TrophyWolf", 40}, {"TrophyFenring", 40}, {"TrophyCultist", 40}, {"TrophyHatchling", 40}, {"TrophySGolem", 40}, {"TrophyUlv", 40}, {"TrophyDragonQueen", 40},
            {"TrophyDeathsquito", 55}, {"TrophyGoblin", 55}, {"TrophyGoblinBrute", 55}, {"TrophyGoblinShaman", 55}, {"TrophyLox", 55}, {"TrophyGrowth", 55}, {"TrophyBjornUndead", 55}, {"TrophyGoblinKing", 55},
            {"TrophySeeker", 70}, {"TrophySeekerBrute", 70}, {"TrophyTick", 70}, {"TrophyGjall", 70}, {"TrophyDvergr", 70}, {"TrophyHare", 70}, {"TrophySeekerQueen", 70},
            {"TrophyCharredArcher", 85}, {"TrophyCharredMage", 85}, {"TrophyCharredMelee", 85}, {"TrophyAsksvin", 85}, {"TrophyVolture", 85},
            {"TrophyFallenValkyrie", 85}, {"TrophyMorgen", 85}, {"TrophyBonemawSerpent", 85}, {"TrophyFader", 85}
        };

        // The trophy's biome tier (the player's level for unknown trophies), capped by the strongest boss
        // killed when that option is on.
        internal static int TrophyTier(ItemDrop.ItemData item)
        {
            // Known trophies use their biome level and others the player's level (at least 1); the
            // level is turned into a tier by ZallarexLoot.
            int tier = ZallarexLoot.TierOfLevel(TrophyLevels.TryGetValue(PrefabName(item), out int l) ? l : Mathf.Max(1, Progress.Level()));
            // With the boss cap on, the tier can't exceed the strongest boss's tier, floored at 0.
            if (ZallarexLoot.BossCap != null && ZallarexLoot.BossCap.Value) tier = Mathf.Min(tier, Mathf.Max(0, ZallarexLoot.MyBossTier()));
            return tier;
        }

        // Trophy salvage: one roll of the boss drop chances of the trophy's tier, each rarity giving its material.
        internal static List<Cost> SalvageYieldOf(ItemDrop.ItemData item)
        {
            int amt = Mathf.Max(1, TrophyAmount?.Value ?? 1);
            List<Cost> odds = new List<Cost>();
            // Each rarity of the tier's boss chances becomes a chance entry whose material is the
            // rarity's value minus one, clamped to Dust..Gold, and whose weight is its chance.
            foreach (KeyValuePair<ZallarexLoot.Rarity, float> kv in ZallarexLoot.BossChances(TrophyTier(item)))
                odds.Add(new Cost { Mat = (Mat)Mathf.Clamp((int)kv.Key - 1, 0, 3), Grade = 0, Min = amt, Max = amt, Pct = kv.Value });
            return odds;
        }

        // Holding of an enchanting material, in the player's inventory.
        internal static int Have(Mat m, int grade)
        {
            Inventory inv = Player.m_localPlayer?.GetInventory();
            // Counts by display name, and returns 0 when no local player is loaded.
            return inv == null ? 0 : inv.CountItems(Name(m, grade));
        }

        /// <summary>
        /// An empty list can never be paid, so a rarity left out of a cost table blocks that
        /// action; each entry is checked against its Min.
        /// </summary>
        internal static bool CanPay(List<Cost> costs) { foreach (Cost c in costs) if (Have(c.Mat, c.Grade) < c.Min) return false; return costs.Count > 0; }

        // Only ever called after CanPay, so there is enough of each.
        private static void Pay(List<Cost> costs)
        {
            Inventory inv = Player.m_localPlayer.GetInventory();
            // Removes Min of each entry, the same figure CanPay checked.
            foreach (Cost c in costs) inv.RemoveItem(Name(c.Mat, c.Grade), c.Min);
        }

        // Gives every fixed yield, plus one of the chance yields picked by weight; what doesn't fit is dropped.
        private static string Give(List<Cost> yields)
        {
            Player me = Player.m_localPlayer;
            List<string> yielded = new List<string>();
            // Fixed yields are always given; at most one chance entry is added to them.
            List<Cost> rolled = yields.FindAll(c => c.Pct <= 0);

            List<Cost> chance = yields.FindAll(c => c.Pct > 0);
            if (chance.Count > 0)
            {
                float total = 0; foreach (Cost w in chance) total += w.Pct;
                // Weighted pick: with weights 80 and 20, a roll of 85 fails 80, drops to 5 and
                // lands on the second. The last entry is the fallback in case the roll reaches the
                // total.
                float roll = UnityEngine.Random.value * total;
                Cost c = chance[chance.Count - 1];
                foreach (Cost x in chance) if (roll < x.Pct) { c = x; break; } else roll -= x.Pct;
                rolled.Add(c);
            }

            foreach (Cost c in rolled)
            {
                // Random.Range with an int upper bound excludes it, hence Max + 1 to make Max
                // reachable.
                int amount = UnityEngine.Random.Range(c.Min, c.Max + 1);
                GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(Prefab(c.Mat, c.Grade)) : null;
                if (prefab == null || amount <= 0) continue;
                // What won't fit in the inventory is dropped one unit forward and one up from the
                // player.
                if (!me.GetInventory().AddItem(prefab, amount))
                {
                    ItemDrop.ItemData d = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
                    d.m_dropPrefab = prefab;
                    ItemDrop.DropItem(d, amount, me.transform.position + me.transform.forward + Vector3.up, Quaternion.identity);
                }
                // Listed whether added or dropped; an entry whose prefab is missing is neither
                // given nor listed.
                yielded.Add(string.Format("{0} {1}", amount, Name(c.Mat, c.Grade)));
            }
            return string.Join(", ", yielded);
        }

        // A cost or yield as text: costs show what the player holds, green when enough and red when short;
        // chance yields show their chance.
        internal static string CostText(List<Cost> costs, bool yields = false)
        {
            // An empty list reads "Nothing" for yields and "Can't" for costs.
            if (costs.Count == 0) return yields ? "Nothing" : "Can't";
            List<string> lines = new List<string>();
            foreach (Cost c in costs)
            {
                string amt = c.Min == c.Max ? c.Min.ToString() : string.Format("{0}-{1}", c.Min, c.Max);
                // Chances show with at most one decimal in invariant culture, so 37.5 shows
                // "37.5%" and 40 shows "40%".
                if (yields) lines.Add(c.Pct > 0 ? amt + " " + Name(c.Mat, c.Grade) + " <color=#bfb59e>(" + c.Pct.ToString("0.#", CultureInfo.InvariantCulture) + "%)</color>" : amt + " " + Name(c.Mat, c.Grade));
                else { int have = Have(c.Mat, c.Grade); lines.Add(string.Format("<color={0}>{1} {2}</color> <color=#bfb59e>({3})</color>", have >= c.Min ? "#9be07a" : "#ff6b6b", amt, Name(c.Mat, c.Grade), have)); }
            }
            return string.Join("\n", lines);
        }

        // ---- the actions -------------------------------------------------------------------------

        // Returns a reply for the player's side of the screen.
        internal static string Enchant(ItemDrop.ItemData item, ZallarexLoot.Rarity target)
        {
            // All checks and the payment come before the roll, so a refused request costs nothing.
            if (item == null || !ZallarexLoot.CanHaveStats(item)) return "That can't be enchanted.";
            if (ZallarexLoot.RarityOf(item) != ZallarexLoot.Rarity.Common) return "Only Common gear can be enchanted (reforge gear that already has a rarity).";
            if (target < ZallarexLoot.Rarity.Uncommon || target > ZallarexLoot.Rarity.Legendary) return "Pick a rarity.";

            List<Cost> costs = EnchantCostOf(item, target);
            if (!CanPay(costs)) return "Not enough materials.";
            Pay(costs);

            // Rolls the item's stats for the new rarity at its own level.
            ZallarexLoot.Roll(item, target, ZallarexLoot.LevelOf(item));
            // a fresh rarity starts the reforge count over
            if (item.m_customData != null) { item.m_customData.Remove(KReforges); item.m_customData.Remove("zallarex_reforge"); }
            Changed(item);
            return "It's " + ZallarexLoot.RarityNames[(int)target] + " now.";
        }

        internal static string Reforge(ItemDrop.ItemData item, int line)
        {
            if (item == null || ZallarexLoot.RarityOf(item) == ZallarexLoot.Rarity.Common) return "Only Uncommon or better gear can be reforged.";
            // A reforge waiting on a choice must be settled by ReforgeChoose before another roll.
            if (ZallarexLoot.PendingReforge(item, out _, out _)) return "Pick one of the choices first.";
            List<Cost> costs = ReforgeCostOf(item);
            if (!CanPay(costs)) return "Not enough materials.";
            // Affordability is checked first, but payment happens only after ReforgeRoll succeeds,
            // so a refused roll costs nothing and its message is passed back.
            if (!ZallarexLoot.ReforgeRoll(item, line, out string result)) return result;
            Pay(costs);
            // Counted after paying, so the next ReforgeCostOf call prices one more reforge.
            item.m_customData[KReforges] = (Reforges(item) + 1).ToString(CultureInfo.InvariantCulture);
            Changed(item);
            return result;
        }

        /// <summary>
        /// Picking a reforge choice costs nothing; Changed runs only when the pick succeeds.
        /// </summary>
        internal static string ReforgeChoose(ItemDrop.ItemData item, int choice) { if (!ZallarexLoot.ReforgeChoose(item, choice, out string r)) return r; Changed(item); return r; }

        internal static string Disenchant(ItemDrop.ItemData item)
        {
            if (item == null || ZallarexLoot.RarityOf(item) == ZallarexLoot.Rarity.Common) return "Only Uncommon or better gear can be disenchanted.";
            if (item.m_equipped) return "Take it off first.";
            // The yield is worked out before the item is removed, since it depends on the item's
            // rarity.
            List<Cost> yields = DisenchantYieldOf(item);
            Player.m_localPlayer.GetInventory().RemoveItem(item);
            return "You get " + Give(yields) + ".";
        }

        internal static string Salvage(ItemDrop.ItemData item)
        {
            if (item?.m_shared == null || item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Trophy)
                return "Only trophies can be salvaged.";
            List<Cost> yields = SalvageYieldOf(item);
            // Takes one trophy off the stack, so a stack can be salvaged one at a time.
            Player.m_localPlayer.GetInventory().RemoveItem(item, 1);
            return "You get " + Give(yields) + ".";
        }

        private static void Changed(ItemDrop.ItemData item)
        {
            // Progress.Touch runs only for equipped items, whose stats the change affects.
            if (item != null && item.m_equipped) Progress.Touch();
        }
    }
}
