// ZallaRex items: new items cloned from prefabs the game already has, the recipes
// that craft them, and helpers that swap, fit and tint their models and icons.
using HarmonyLib;
using ZallaRex.Paladin;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace ZallaRex
{
    internal static class ZallarexItems
    {
        /// <summary>
        /// One item to make: its name, the prefabs it may be cloned from, and the code that shapes
        /// the clone.
        /// </summary>
        internal sealed class Def
        {
            public string Name;
            /// prefabs to take stats, model and icon from, in order
            public string[] From;
            /// <summary>
            /// Called once on the new clone, with the SharedData copy that belongs to that clone
            /// alone, so changes made here don't reach the source prefab.
            /// </summary>
            public Action<GameObject, ItemDrop.ItemData.SharedData> Setup;
            /// <summary>
            /// Stays null until Build makes the clone; Build skips any Def whose Prefab is set, so
            /// each item is made at most once.
            /// </summary>
            public GameObject Prefab;
        }

        internal sealed class RecipeDef
        {
            /// <summary>
            /// Prefab name of the crafted item; the recipe is named "Recipe_" plus this, and the
            /// item can be a game prefab as well as one made here.
            /// </summary>
            public string Item;
            /// "$piece_workbench", "$piece_forge" or a bench's name
            public string Station;
            /// <summary>
            /// How many items one craft gives.
            /// </summary>
            public int Amount = 1;
            /// <summary>
            /// Minimum station level, clamped in AddToObjectDB to between 1 and the highest level
            /// the game's own recipes ask of that station.
            /// </summary>
            public int Level = 1;
            /// any one of each inner list of prefabs, times its amount
            public (string[] Any, int Amount)[] Needs;
            /// the amount changes with the quality the item is crafted at:
            /// element i is the requirement at quality i+1, nothing past the
            /// last element
            public (string[] Any, int[] ByQuality)[] ByQuality;
        }

        /// per-quality amounts of the requirements made here, read by the
        /// GetAmount patch below
        private static readonly Dictionary<Piece.Requirement, int[]> _reqAmounts =
            new Dictionary<Piece.Requirement, int[]>();

        [HarmonyPatch(typeof(Piece.Requirement), nameof(Piece.Requirement.GetAmount))]
        private static class RequirementAmountPatch
        {
            /// <summary>
            /// Returning false skips the game's GetAmount and uses __result; returning true lets
            /// the game work out the amount for any requirement not made in AddToObjectDB.
            /// </summary>
            private static bool Prefix(Piece.Requirement __instance, int __0,
                ref int __result)
            {
                if (__instance == null || !_reqAmounts.TryGetValue(__instance,
                        out int[] a) || a == null || a.Length == 0) return true;
                // For amounts {4, 2}: quality 1 gives 4, quality 2 gives 2, quality 3 is past the
                // end and gives 0, and quality 0 or less is clamped to 1 and gives 4.
                int q = Mathf.Clamp(__0, 1, a.Length);
                __result = __0 > a.Length ? 0 : a[q - 1];
                return false;
            }
        }

        /// <summary>
        /// Items in the order they were added; Build makes them in this order.
        /// </summary>
        private static readonly List<Def> _defs = new List<Def>();
        private static readonly List<RecipeDef> _recipes = new List<RecipeDef>();
        /// <summary>
        /// A repeated name points here to the later Def, while both Defs stay in _defs.
        /// </summary>
        private static readonly Dictionary<string, Def> _byName = new Dictionary<string, Def>();

        /// prefabs of this mod's own that are registered with ZNetScene as they are
        private static readonly List<GameObject> _extra = new List<GameObject>();

        /// builders run once against the scene's prefabs, with the container
        /// to put what they make under
        internal static readonly List<Action<Func<string, GameObject>, Transform>> SceneBuilders =
            new List<Action<Func<string, GameObject>, Transform>>();

        /// <summary>
        /// Builders that have run without throwing; one that throws is tried again at the next
        /// ZNetScene Awake.
        /// </summary>
        private static readonly HashSet<Action<Func<string, GameObject>, Transform>> _built =
            new HashSet<Action<Func<string, GameObject>, Transform>>();

        /// <summary>
        /// Greyed copies keyed by the source texture; a null result is stored too, so a texture
        /// that can't be read isn't tried again.
        /// </summary>
        private static readonly Dictionary<Texture, Texture2D> _grey = new Dictionary<Texture, Texture2D>();
        private static readonly Dictionary<Texture, Texture2D> _readable = new Dictionary<Texture, Texture2D>();

        /// <summary>
        /// Index 0 is never read, because Roman turns anything below 1 into digits.
        /// </summary>
        private static readonly string[] Numerals =
            { "", "I", "II", "III", "IV", "V", "VI", "VII", "VIII", "IX", "X" };

        /// <summary>
        /// Inactive parent that outlives scene loads; clones put under it are inactive in the
        /// hierarchy and stay loaded between scenes.
        /// </summary>
        private static GameObject _container;

        internal static void Add(string name, string[] from,
            Action<GameObject, ItemDrop.ItemData.SharedData> setup)
        {
            // Only records the item; nothing is cloned until Build runs with a big enough prefab
            // list.
            var d = new Def { Name = name, From = from, Setup = setup };
            _defs.Add(d);
            _byName[name] = d;
        }

        /// a recipe for one of these items, added to the database with them
        internal static void AddRecipe(RecipeDef r) => _recipes.Add(r);

        /// another prefab of this mod's, registered with ZNetScene alongside
        /// the items
        internal static void AddExtraPrefab(GameObject go)
        {
            // Null and repeated prefabs are ignored, so each one is registered once.
            if (go != null && !_extra.Contains(go)) _extra.Add(go);
        }

        /// whether a name is one of the items defined here
        internal static bool IsZallarex(string prefab) =>
            prefab != null && _byName.ContainsKey(prefab);

        /// an item made here, by name
        internal static GameObject Prefab(string name) =>
            _byName.TryGetValue(name, out Def d) ? d.Prefab : null;

        /// <summary>
        /// Clones every item not yet made from the first of its From prefabs that find returns;
        /// called from both AddToObjectDB and the ZNetScene patch, whichever runs first does the
        /// work.
        /// </summary>
        private static void Build(Func<string, GameObject> find,
            int lookupSize)
        {
            // A lookup of fewer than 200 prefabs is treated as incomplete and nothing is built
            // from it.
            if (find == null || lookupSize < 200) return;

            if (_container == null)
            {
                _container = new GameObject("ZallaRex_ItemPrefabs");
                _container.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(_container);
            }

            // nothing to do unless some item still to be made has a source here
            if (!_defs.Exists(d => d.Prefab == null && Array.Exists(d.From, f => find(f) != null)))
                return;

            // built and skipped only feed the summary log line.
            int built = 0, skipped = 0;
            foreach (var d in _defs)
            {
                if (d.Prefab != null) continue;
                GameObject src = null;
                // From is tried in order; the first name that resolves is the source.
                foreach (var f in d.From) { src = find(f); if (src != null) break; }
                // The Def keeps a null Prefab, so a later call with a fuller list tries it again.
                if (src == null) { skipped++; Plugin.Log.LogWarning("Items: can't make " + d.Name + ": none of " + string.Join(", ", d.From) + " exist in this game."); continue; }
                try
                {
                    // Parented under the inactive container with worldPositionStays false, so the
                    // clone keeps its local transform.
                    var go = UnityEngine.Object.Instantiate(src, _container.transform, false);
                    go.name = d.Name;
                    var item = go.GetComponent<ItemDrop>();
                    // A source without ItemDrop can't be an item; the clone is destroyed and the
                    // Def is left for a later call, counted neither as built nor as skipped.
                    if (item == null) { UnityEngine.Object.Destroy(go); continue; }

                    // SharedData is shared by every clone: copy it for this item alone
                    var s = (ItemDrop.ItemData.SharedData)_mClone.Invoke(item.m_itemData.m_shared, null);
                    // MemberwiseClone makes a shallow copy: the fields are copied, but arrays and
                    // objects they point to are still those of the source. The clone's ItemData is
                    // then replaced and pointed at that copy.
                    item.m_itemData = item.m_itemData.Clone();
                    item.m_itemData.m_shared = s;
                    // The item data now refers back to this clone rather than to the prefab it was
                    // copied from.
                    item.m_itemData.m_dropPrefab = go;
                    // If Setup throws, the catch below logs it and Prefab stays null, so the item
                    // is tried again on the next call.
                    d.Setup?.Invoke(go, s);
                    d.Prefab = go;
                    built++;
                }
                catch (Exception e) { Plugin.Log.LogWarning("Items: " + d.Name + ": " + e.Message); }
            }
            // Nothing is logged on calls that found every item already made.
            if (built > 0 || skipped > 0)
                Plugin.Log.LogInfo($"Items: made {built} ZallaRex items" + (skipped > 0 ? $" ({skipped} couldn't be made)" : "") + ".");
        }

        /// <summary>
        /// MemberwiseClone is protected on object, so it is reached through reflection and invoked
        /// on the SharedData instance.
        /// </summary>
        private static readonly MethodInfo _mClone = AccessTools.Method(typeof(object), "MemberwiseClone");

        /// rebuilds ObjectDB's lookups after items were added to its list
        private static readonly MethodInfo _mUpdateRegisters =
            AccessTools.Method(typeof(ObjectDB), "UpdateRegisters");

        /// <summary>
        /// Adds the items to a freshly built ObjectDB, then their recipes.
        /// </summary>
        internal static void AddToObjectDB(ObjectDB db)
        {
            // An empty ObjectDB gives Build nothing to clone from, so the call ends here.
            if (db == null || db.m_items == null || db.m_items.Count == 0) return;

            // Name to prefab for the database's items; if two share a name, the first one wins.
            var taken = new Dictionary<string, GameObject>();
            foreach (var p in db.m_items)
                if (p != null && !taken.ContainsKey(p.name)) taken[p.name] = p;

            // The database's own items are the sources; the distinct-name count is what Build
            // checks against its threshold.
            Build(n => taken.TryGetValue(n, out var p) ? p : null, taken.Count);

            // An item is added only once it has been built and only if no prefab of that name is
            // already listed, so repeated calls don't add it twice.
            foreach (var d in _defs)
                if (d.Prefab != null && !taken.ContainsKey(d.Name))
                {
                    db.m_items.Add(d.Prefab);
                    taken[d.Name] = d.Prefab;            // m_items holds each one once
                }

            // The null-conditional skips the call if the method wasn't found; a failure is only
            // logged, and the recipes below are still added.
            try { _mUpdateRegisters?.Invoke(db, null); }
            catch (Exception e) { Plugin.Log.LogWarning("Items: registers: " + e.Message); }

            // the stations the game's recipes use, the highest level any of
            // them asks of each, and the recipes already there
            var stations = new Dictionary<string, CraftingStation>();
            // Stations are keyed by m_name and the first object seen for a name is kept; topLevel
            // starts at 1 and keeps the largest m_minStationLevel seen.
            var topLevel = new Dictionary<string, int>();
            var recipeNames = new HashSet<string>();
            foreach (var r in db.m_recipes)
            {
                if (r == null) continue;
                recipeNames.Add(r.name);
                if (r.m_craftingStation == null) continue;
                string st = r.m_craftingStation.m_name;
                if (!stations.ContainsKey(st)) stations[st] = r.m_craftingStation;
                topLevel[st] = Mathf.Max(topLevel.TryGetValue(st, out int lv) ? lv : 1, r.m_minStationLevel);
            }

            // Without a workbench recipe or ArrowWood, the list is treated as partial and no
            // recipes are added; a later call with the full list adds them.
            if (!stations.ContainsKey("$piece_workbench") || !taken.ContainsKey("ArrowWood"))
            {
                if (Plugin.DebugLog.Value)
                    Plugin.Log.LogInfo($"Items: skipped recipes for a partial item list ({taken.Count} items, {db.m_recipes.Count} recipes).");
                return;
            }

            int added = 0;
            foreach (var rd in _recipes)
            {
                string recipeName = "Recipe_" + rd.Item;
                // Skipping names already present keeps repeated calls, and game recipes of the
                // same name, from being doubled.
                if (recipeNames.Contains(recipeName)) continue;
                GameObject item = taken.TryGetValue(rd.Item, out var found) ? found : null;
                if (item == null) continue;

                CraftingStation station = null;
                // A null Station leaves station null, which gives a recipe with no station; a
                // named station that no game recipe uses drops the recipe with a warning.
                if (rd.Station != null && !stations.TryGetValue(rd.Station, out station))
                {
                    Plugin.Log.LogWarning("Items: no " + rd.Station + " for " + rd.Item + ".");
                    continue;
                }

                var reqs = new List<Piece.Requirement>();
                bool ok = true;
                // When ByQuality is set it is used and Needs is ignored.
                if (rd.ByQuality != null)
                {
                    foreach (var need in rd.ByQuality)
                    {
                        GameObject res = null;
                        // TryGetValue sets res to null on every miss, so after the loop res is
                        // either the first name in Any that exists or null.
                        foreach (var n in need.Any)
                            if (taken.TryGetValue(n, out res)) break;
                        var resItem = res != null ? res.GetComponent<ItemDrop>() : null;
                        if (resItem == null)
                        {
                            ok = false;
                            Plugin.Log.LogWarning("Items: " + rd.Item + " needs " + string.Join("/", need.Any) + ", which isn't in this game: recipe left out.");
                            break;
                        }
                        // For amounts {10, 5, 0}: index 1 is 5, so upgrades is true and
                        // m_amountPerLevel becomes 1, while m_amount is 10. The amounts handed out
                        // at each quality come from _reqAmounts through the GetAmount patch.
                        bool upgrades = false;
                        for (int q = 1; q < need.ByQuality.Length; q++)
                            if (need.ByQuality[q] > 0) upgrades = true;
                        var req = new Piece.Requirement
                        {
                            m_resItem = resItem,
                            m_amount = need.ByQuality.Length != 0 ? need.ByQuality[0] : 0,
                            m_amountPerLevel = upgrades ? 1 : 0,
                            m_recover = true
                        };
                        // The array is stored under this exact requirement object, which is how
                        // the patch recognises it later.
                        _reqAmounts[req] = need.ByQuality;
                        reqs.Add(req);
                    }
                }
                else
                {
                    // Fixed amounts with no cost per level, so GetAmount is left to the game for
                    // these.
                    foreach (var need in rd.Needs)
                    {
                        GameObject res = null;
                        foreach (var n in need.Any)
                            if (taken.TryGetValue(n, out res)) break;
                        var resItem = res != null ? res.GetComponent<ItemDrop>() : null;
                        if (resItem == null)
                        {
                            ok = false;
                            Plugin.Log.LogWarning("Items: " + rd.Item + " needs " + string.Join("/", need.Any) + ", which isn't in this game: recipe left out.");
                            break;
                        }
                        reqs.Add(new Piece.Requirement
                        {
                            m_resItem = resItem,
                            m_amount = need.Amount,
                            m_amountPerLevel = 0,
                            m_recover = true
                        });
                    }
                }
                // A single missing resource drops the whole recipe.
                if (!ok) continue;

                var recipe = ScriptableObject.CreateInstance<Recipe>();
                recipe.name = recipeName;
                recipe.m_item = item.GetComponent<ItemDrop>();
                recipe.m_amount = rd.Amount;
                recipe.m_enabled = true;
                recipe.m_craftingStation = station;
                recipe.m_repairStation = null;
                // With no station the level is 1. Otherwise, for example, Level 3 at a station
                // whose game recipes top out at 2 gives 2, and Level 0 gives 1; any station found
                // in stations also has an entry in topLevel.
                recipe.m_minStationLevel = station != null
                    ? Mathf.Clamp(rd.Level, 1, topLevel.TryGetValue(rd.Station, out int top) ? Mathf.Max(top, 1) : rd.Level)
                    : 1;
                // Only requirements whose resource was found are listed here, because any missing
                // one ends the loop above.
                recipe.m_resources = reqs.ToArray();
                db.m_recipes.Add(recipe);
                added++;
            }
            if (added > 0)
                Plugin.Log.LogInfo($"Items: added {added} ZallaRex recipes.");
        }

        /// <summary>
        /// Inserted at the front of GameData.OnObjectDB, ahead of the handlers already in the list.
        /// </summary>
        internal static void Register() => GameData.OnObjectDB.Insert(0, AddToObjectDB);

        /// Puts a model in place of every mesh on a prefab, scaled and centred
        /// to the one it replaces, and fits the colliders to the result.
        internal static void SwapModel(GameObject go, string objFile, string texFile, string emissionFile = null)
        {
            // A failed load or a null prefab leaves the prefab as it was.
            Mesh mesh = PalModel.Load(objFile);
            if (mesh == null || go == null) return;
            Texture2D tex = texFile != null ? GameData.EmbeddedTexture(texFile) : null;
            Texture2D emission = emissionFile != null ? GameData.EmbeddedTexture(emissionFile) : null;
            bool haveBounds = false;
            Bounds total = default(Bounds);
            // Includes inactive children. Each MeshFilter gets the same loaded mesh unless it has
            // to be shifted.
            foreach (var mf in go.GetComponentsInChildren<MeshFilter>(true))
            {
                Mesh old = mf.sharedMesh;
                Mesh use = mesh;
                if (old != null)
                {
                    // Scale is the ratio of the bounds diagonals: an old diagonal of 2 and a new
                    // one of 0.5 give 4. It multiplies the existing localScale, and if either size
                    // is 0 the scale is 1.
                    float oldSize = old.bounds.size.magnitude;
                    float newSize = mesh.bounds.size.magnitude;
                    float scale = oldSize > 0f && newSize > 0f ? oldSize / newSize : 1f;
                    mf.transform.localScale *= scale;
                    // Worked out in the new mesh's units so that, once scaled, its centre lands on
                    // the old one: an old centre of (0,1,0) with scale 4 and a new centre at the
                    // origin gives a shift of (0,0.25,0), which becomes (0,1,0) after scaling.
                    Vector3 shift = old.bounds.center / scale - mesh.bounds.center;
                    // Shifts too small to matter reuse the loaded mesh as it is.
                    if (shift.sqrMagnitude > 1e-08f)
                    {
                        // The shift is applied to a copy, so the loaded mesh, which other filters
                        // may share, isn't moved.
                        use = UnityEngine.Object.Instantiate(mesh);
                        use.name = mesh.name + "_centred";
                        var verts = use.vertices;
                        for (int i = 0; i < verts.Length; i++) verts[i] += shift;
                        use.vertices = verts;
                        use.RecalculateBounds();
                    }
                }
                mf.sharedMesh = use;
                var mc = mf.GetComponent<MeshCollider>();
                // A MeshCollider on the same object gets the same mesh, so its shape follows the
                // model.
                if (mc != null) mc.sharedMesh = use;

                // Each of the eight corners of the mesh bounds is taken into the root's local
                // space and added to total, giving one box around every swapped mesh.
                Bounds b = use.bounds;
                Matrix4x4 toRoot = go.transform.worldToLocalMatrix * mf.transform.localToWorldMatrix;
                for (int c = 0; c < 8; c++)
                {
                    Vector3 corner = b.center + Vector3.Scale(b.extents,
                        new Vector3((c & 1) == 0 ? -1 : 1, (c & 2) == 0 ? -1 : 1, (c & 4) == 0 ? -1 : 1));
                    Vector3 p = toRoot.MultiplyPoint3x4(corner);
                    if (!haveBounds) { total = new Bounds(p, Vector3.zero); haveBounds = true; }
                    else total.Encapsulate(p);
                }

                // Objects without a renderer still count towards the bounds above.
                var rend = mf.GetComponent<Renderer>();
                if (rend == null) continue;
                var mats = rend.sharedMaterials;
                for (int i = 0; i < mats.Length; i++)
                {
                    if (mats[i] == null) continue;
                    // Each material is copied so the source prefab's materials stay untouched.
                    var m = new Material(mats[i]);
                    if (tex != null && m.HasProperty("_MainTex")) m.mainTexture = tex;
                    // These textures are cleared, leaving only the main texture and the emission
                    // map set below.
                    foreach (var prop in new[] { "_BumpMap", "_MetallicGlossMap", "_OcclusionMap", "_ParallaxMap", "_DetailAlbedoMap", "_DetailNormalMap" })
                        if (m.HasProperty(prop)) m.SetTexture(prop, null);
                    // Set even when emission is null, which clears any emission map the old
                    // material had.
                    if (m.HasProperty("_EmissionMap")) m.SetTexture("_EmissionMap", emission);
                    mats[i] = m;
                }
                // Only the first material slot is kept; a renderer with no materials is left as it
                // was.
                rend.sharedMaterials = mats.Length != 0 ? new[] { mats[0] } : mats;
            }

            // Disabling the LOD groups stops them from switching or hiding the renderers changed
            // above.
            foreach (var lod in go.GetComponentsInChildren<LODGroup>(true)) lod.enabled = false;

            // With no MeshFilter there are no bounds, and the colliders are left alone.
            if (!haveBounds) return;
            foreach (var col in go.GetComponentsInChildren<Collider>(true))
            {
                // Triggers and mesh colliders are left as they are; mesh colliders were already
                // given the new mesh.
                if (col == null || col.isTrigger || col is MeshCollider) continue;
                // The root-space box is turned into the collider's own space, where center and
                // size are measured.
                Bounds local = InSpace(total, go.transform, col.transform);
                if (col is BoxCollider box)
                {
                    box.center = local.center;
                    box.size = local.size;
                }
                else
                {
                    // Any other collider type is replaced by a box, keeping its physics material
                    // and its enabled state.
                    GameObject holder = col.gameObject;
                    bool enabled = col.enabled;
                    PhysicsMaterial physics = col.sharedMaterial;
                    // DestroyImmediate removes the old collider at once rather than at the end of
                    // the frame.
                    UnityEngine.Object.DestroyImmediate(col);
                    var added = holder.AddComponent<BoxCollider>();
                    added.center = local.center;
                    added.size = local.size;
                    added.sharedMaterial = physics;
                    added.enabled = enabled;
                }
            }
        }

        /// bounds given in one transform's space, as seen from another's
        private static Bounds InSpace(Bounds b, Transform from, Transform to)
        {
            // Each corner of the box is mapped from one space to the other and a new axis-aligned
            // box is built around the results; if the spaces are rotated against each other, the
            // result is larger than the original.
            if (from == to) return b;
            Bounds result = default(Bounds);
            bool first = true;
            for (int c = 0; c < 8; c++)
            {
                Vector3 corner = b.center + Vector3.Scale(b.extents,
                    new Vector3((c & 1) == 0 ? -1 : 1, (c & 2) == 0 ? -1 : 1, (c & 4) == 0 ? -1 : 1));
                Vector3 p = to.InverseTransformPoint(from.TransformPoint(corner));
                if (first) { result = new Bounds(p, Vector3.zero); first = false; }
                else result.Encapsulate(p);
            }
            return result;
        }

        /// Puts a model in place of a prefab's largest mesh only, laid along
        /// that mesh's long axis, as long as it and gripped at "attach"; the
        /// other meshes are hidden.
        internal static void SwapMainModel(GameObject go, string objFile, string texFile, string emissionFile = null, Color glow = default)
        {
            Mesh mesh = PalModel.Load(objFile);
            if (mesh == null || go == null) return;

            MeshFilter main = null;
            float best = 0f;
            foreach (var mf in go.GetComponentsInChildren<MeshFilter>(true))
            {
                if (mf.sharedMesh == null) continue;
                // Sizes are measured in world scale so that filters with different transforms can
                // be compared.
                Vector3 size = Vector3.Scale(mf.sharedMesh.bounds.size, mf.transform.lossyScale);
                // The tiny diagonal term lets flat meshes rank by size too: a 1×1×0 quad scores
                // about 0.00014 instead of 0, which still beats the starting best of 0.
                float volume = size.x * size.y * size.z + size.magnitude * 0.0001f;
                if (volume > best) { best = volume; main = mf; }
            }
            if (main == null) return;

            Bounds old = main.sharedMesh.bounds;
            // Longest axis of the old mesh; on a tie x is chosen before y and y before z.
            int axis = old.size.x >= old.size.y && old.size.x >= old.size.z ? 0 : old.size.y >= old.size.z ? 1 : 2;
            // The side of the origin the old mesh's centre lies on decides which way along that
            // axis the new model points.
            float sign = old.center[axis] >= 0f ? 1f : -1f;
            float length = old.size[axis];
            Bounds nb = mesh.bounds;
            // The new model's height along its y axis is matched to the old length: a length of
            // 1.2 with a model 0.6 high gives a scale of 2; a model of zero height keeps scale 1.
            float scale = nb.size.y > 0f ? length / nb.size.y : 1f;
            Vector3[] verts = mesh.vertices;
            Vector3[] normals = mesh.normals;

            Quaternion rot;
            switch (axis)
            {
                case 2:
                    rot = Quaternion.FromToRotation(Vector3.up, Vector3.forward * sign);
                    break;
                case 1:
                    // Along y, a negative side flips the model 180 degrees about x, and a positive
                    // side needs no turn.
                    rot = sign > 0f ? Quaternion.identity : Quaternion.Euler(180f, 0f, 0f);
                    break;
                default:
                    // Any other axis index lands here, which here is only x.
                    rot = Quaternion.FromToRotation(Vector3.up, Vector3.right * sign);
                    break;
            }

            // Transform.Find with a plain name looks only at direct children; without an "attach"
            // child the root is used.
            Transform attach = go.transform.Find("attach") ?? go.transform;
            // Grip point in the main mesh's own space; the model's origin is placed there.
            Vector3 grip = main.transform.InverseTransformPoint(attach.position);
            // Each vertex is scaled, turned, then moved to the grip; the normals are only turned.
            for (int i = 0; i < verts.Length; i++) verts[i] = rot * (verts[i] * scale) + grip;
            for (int i = 0; i < normals.Length; i++) normals[i] = rot * normals[i];

            // The edited arrays go on a copy, so the loaded mesh keeps its own vertices.
            Mesh fitted = UnityEngine.Object.Instantiate(mesh);
            fitted.name = mesh.name + "_fit";
            fitted.vertices = verts;
            fitted.normals = normals;
            fitted.RecalculateBounds();
            main.sharedMesh = fitted;

            Texture2D tex = texFile != null ? GameData.EmbeddedTexture(texFile) : null;
            var rend = main.GetComponent<Renderer>();
            // Only the renderer's first material is used, and it becomes the only one.
            if (rend != null && rend.sharedMaterials.Length != 0 && rend.sharedMaterials[0] != null)
            {
                var m = new Material(rend.sharedMaterials[0]);
                if (tex != null && m.HasProperty("_MainTex")) m.mainTexture = tex;
                foreach (var prop in new[] { "_BumpMap", "_MetallicGlossMap", "_OcclusionMap", "_EmissionMap" })
                    if (m.HasProperty(prop)) m.SetTexture(prop, null);

                Texture2D emission = emissionFile != null ? GameData.EmbeddedTexture(emissionFile) : null;
                if (m.HasProperty("_EmissionColor"))
                {
                    // Glow needs both an emission texture and a non-default colour; default(Color)
                    // is all zeros, so leaving glow out turns emission off.
                    if (emission != null && glow != default(Color))
                    {
                        m.EnableKeyword("_EMISSION");
                        if (m.HasProperty("_EmissionMap")) m.SetTexture("_EmissionMap", emission);
                        m.SetColor("_EmissionColor", glow);
                    }
                    else
                    {
                        m.SetColor("_EmissionColor", Color.black);
                        m.DisableKeyword("_EMISSION");
                    }
                }
                rend.sharedMaterials = new[] { m };
            }

            // The other meshes' renderers are only disabled; their objects and colliders are kept.
            foreach (var mf in go.GetComponentsInChildren<MeshFilter>(true))
            {
                if (mf == main) continue;
                var other = mf.GetComponent<Renderer>();
                if (other != null) other.enabled = false;
            }
            foreach (var lod in go.GetComponentsInChildren<LODGroup>(true)) lod.enabled = false;

            if (Plugin.DebugLog.Value)
                Plugin.Log.LogInfo(string.Format("Items: {0} model on {1}, axis {2} sign {3}, length {4:0.00}, grip {5}",
                    go.name, main.name, axis, sign, length, grip));
        }

        /// Recolours every material on a prefab over a greyed copy of its
        /// texture, optionally glowing, and its lights with it.
        internal static void Tint(GameObject go, Color color, float glow = 0f)
        {
            // Every renderer, inactive ones included, gets its own copies of its materials.
            foreach (var rend in go.GetComponentsInChildren<Renderer>(true))
            {
                var mats = rend.sharedMaterials;
                for (int i = 0; i < mats.Length; i++)
                {
                    if (mats[i] == null) continue;
                    var m = new Material(mats[i]);
                    if (m.HasProperty("_MainTex"))
                    {
                        Texture t = m.mainTexture;
                        if (t != null)
                        {
                            // If the texture can't be read, Grey returns null and the original
                            // texture stays.
                            Texture2D grey = Grey(t);
                            if (grey != null) m.mainTexture = grey;
                        }
                    }
                    if (m.HasProperty("_Color"))
                        m.color = new Color(color.r, color.g, color.b, m.color.a);
                    // A glow of 0 or less leaves the emission as it was.
                    if (glow > 0f && m.HasProperty("_EmissionColor"))
                    {
                        m.EnableKeyword("_EMISSION");
                        m.SetColor("_EmissionColor", color * glow);
                    }
                    mats[i] = m;
                }
                rend.sharedMaterials = mats;
            }
            // Lights on the prefab take the same colour, without the glow factor.
            foreach (var light in go.GetComponentsInChildren<Light>(true))
                light.color = color;
        }

        private static Texture2D Grey(Texture t)
        {
            // Cached by source texture, so a texture shared by many materials is greyed once.
            if (_grey.TryGetValue(t, out Texture2D cached)) return cached;
            Texture2D readable = Readable(t);
            // The readable copy is copied again before greying, because Readable's cache is also
            // used, unchanged, by TintIcon.
            Texture2D grey = readable != null ? Copy(readable) : null;
            if (grey != null)
            {
                Color[] px = grey.GetPixels();
                for (int i = 0; i < px.Length; i++)
                {
                    // Brightened by 1.35 and clamped: a grey value of 0.5 becomes 0.675, and 0.8
                    // becomes 1. Alpha is kept.
                    float v = Mathf.Clamp01(px[i].grayscale * 1.35f);
                    px[i] = new Color(v, v, v, px[i].a);
                }
                grey.SetPixels(px);
                grey.Apply();
                grey.name = t.name + "_loegrey";
            }
            _grey[t] = grey;
            return grey;
        }

        /// a CPU-readable copy of a texture, made once per texture
        internal static Texture2D Readable(Texture t)
        {
            // A null cache entry is never returned; only copies that were made are stored.
            if (t == null) return null;
            if (_readable.TryGetValue(t, out Texture2D cached) && cached != null) return cached;
            try
            {
                // The texture is blitted into a temporary render texture and read back, so it can
                // be copied even when the texture itself isn't CPU-readable.
                RenderTexture rt = RenderTexture.GetTemporary(t.width, t.height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
                Graphics.Blit(t, rt);
                // ReadPixels reads from the active render texture, so rt is made active for the
                // read and the previous one is put back afterwards.
                RenderTexture previous = RenderTexture.active;
                RenderTexture.active = rt;
                var copy = new Texture2D(t.width, t.height, TextureFormat.RGBA32, false);
                copy.ReadPixels(new Rect(0f, 0f, t.width, t.height), 0, 0);
                copy.Apply();
                RenderTexture.active = previous;
                RenderTexture.ReleaseTemporary(rt);
                _readable[t] = copy;
                return copy;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Items: couldn't read a texture: " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// A full-size RGBA32 copy made through GetPixels and SetPixels.
        /// </summary>
        private static Texture2D Copy(Texture2D src)
        {
            var copy = new Texture2D(src.width, src.height, TextureFormat.RGBA32, false);
            copy.SetPixels(src.GetPixels());
            copy.Apply();
            return copy;
        }

        /// An icon recoloured towards a colour by the given amount, with an
        /// optional coloured ring around it.
        internal static Sprite TintIcon(Sprite icon, Color color, float amount = 1f, bool ring = false, string name = null)
        {
            if (icon == null) return null;
            try
            {
                // The whole texture behind the sprite is made readable, then the sprite's own
                // rectangle is cut out below.
                Texture2D src = Readable(icon.texture);
                if (src == null) return icon;
                Rect rect = icon.textureRect;
                int x = Mathf.FloorToInt(rect.x);
                int y = Mathf.FloorToInt(rect.y);
                // Width and height are at least 1, so a degenerate rect still gives a texture.
                int w = Mathf.Max(1, Mathf.FloorToInt(rect.width));
                int h = Mathf.Max(1, Mathf.FloorToInt(rect.height));
                Color[] px = src.GetPixels(x, y, w, h);
                for (int i = 0; i < px.Length; i++)
                {
                    Color orig = px[i];
                    // Lightness is brightened by 1.3 and clamped, then multiplied into the colour,
                    // so light areas take the colour fully and dark ones stay dark.
                    float v = Mathf.Clamp01(orig.grayscale * 1.3f);
                    var tinted = new Color(color.r * v, color.g * v, color.b * v, orig.a);
                    // amount 0 keeps the original and 1 gives the full tint; Color.Lerp clamps
                    // amount to that range.
                    Color result = Color.Lerp(orig, tinted, amount);
                    result.a = orig.a;
                    if (ring)
                    {
                        // GetPixels returns the block row by row, so the index splits into a
                        // column and a row.
                        int col = i % w;
                        int row = i / w;
                        // dx and dy run from -1 to 1 across the icon, so dist is 1 at the middle
                        // of each edge.
                        float dx = (col - w / 2f) / (w / 2f);
                        float dy = (row - h / 2f) / (h / 2f);
                        float dist = Mathf.Sqrt(dx * dx + dy * dy);
                        // The ring peaks at a distance of 0.86 and fades out at 0.78 and 0.94: a
                        // distance of 0.90 gives an edge of 0.5.
                        float edge = Mathf.Clamp01(1f - Mathf.Abs(dist - 0.86f) / 0.08f);
                        if (edge > 0f)
                            result = Color.Lerp(result, new Color(color.r, color.g, color.b, Mathf.Max(result.a, edge * 0.9f)), edge * 0.85f);
                    }
                    px[i] = result;
                }
                var tex = new Texture2D(w, h, TextureFormat.RGBA32, false) { name = name ?? icon.name + "_zallarex" };
                tex.SetPixels(px);
                tex.Apply();
                return GameData.MakeSprite(tex, tex.name, default(Vector4));
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Items: icon: " + e.Message);
                // On any failure the original icon is returned unchanged.
                return icon;
            }
        }

        /// 1 to 10 as Roman numerals, anything else as digits
        internal static string Roman(int n) =>
            n < 1 || n > 10 ? n.ToString() : Numerals[n];

        /// Adds the items, the scene builders' prefabs and the extra prefabs
        /// to the scene's prefab list before ZNetScene reads it.
        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        private static class ZNetScenePatch
        {
            /// <summary>
            /// Runs before other prefixes on ZNetScene.Awake, so the prefabs are in the list before
            /// the scene reads it.
            /// </summary>
            [HarmonyPriority(Priority.First)]
            private static void Prefix(ZNetScene __instance)
            {
                try
                {
                    // Only the game's own prefabs are in this lookup, so find doesn't return the
                    // items added below; Prefab(name) does.
                    var byName = new Dictionary<string, GameObject>();
                    foreach (var p in __instance.m_prefabs)
                        if (p != null && !byName.ContainsKey(p.name)) byName[p.name] = p;
                    Func<string, GameObject> find = n => byName.TryGetValue(n, out var found) ? found : null;

                    // Makes the items here if AddToObjectDB hasn't already; items made earlier are
                    // skipped inside Build.
                    Build(find, byName.Count);

                    // Items are added to the scene's list once each, and not over a prefab that
                    // already has the same name.
                    foreach (var d in _defs)
                        if (d.Prefab != null && !byName.ContainsKey(d.Name))
                            __instance.m_prefabs.Add(d.Prefab);

                    // Builders run only when the container exists and the list looks complete,
                    // with the same 200 threshold Build uses.
                    if (_container != null && byName.Count >= 200)
                    {
                        foreach (var builder in SceneBuilders)
                        {
                            if (_built.Contains(builder)) continue;
                            try
                            {
                                // A builder that throws isn't marked as done, so it runs again at
                                // the next Awake.
                                builder(find, _container.transform);
                                _built.Add(builder);
                            }
                            catch (Exception e) { Plugin.Log.LogWarning("Items (scene build): " + e.Message); }
                        }
                    }

                    // Extra prefabs are added after the builders, so prefabs a builder registers
                    // through AddExtraPrefab are added in this same pass.
                    foreach (var go in _extra)
                        if (go != null && !byName.ContainsKey(go.name))
                            __instance.m_prefabs.Add(go);
                }
                catch (Exception e) { Plugin.Log.LogError("Items (ZNetScene): " + e); }
            }
        }
    }
}
