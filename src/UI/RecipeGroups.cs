/*
 * Rebuilds the crafting list that InventoryGui.UpdateRecipeList makes into foldable groups when
 * crafting by hand or at the cauldron. The prefix destroys the header rows from the previous pass.
 * The postfix sorts each recipe row into a tree by the path PathOf returns and orders it with
 * SortGroups. It then lays out ungrouped rows first and the groups after them. Rows inside folded
 * groups are destroyed and dropped from the game's own list, and the list root is resized to the
 * rows left. Clicking a header toggles its key in _open and invokes the game's
 * UpdateCraftingPanel.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ZallaRex.UI;

/// Groups the cauldron's and the hand-crafting recipe lists: food, oils, potions,
/// poisons and infused ammo, split by tier.
/// Food is open by default; everything else starts folded away.
[HarmonyPatch(typeof(InventoryGui), "UpdateRecipeList")]
internal static class RecipeGroups
{
        /// <summary>
        /// Horizontal offset per nesting level, in pixels.
        /// </summary>
        const float Indent = 22f;

        // InventoryGui's own private list, row parent and element prefab.
        static readonly FieldInfo FList = AccessTools.Field(typeof(InventoryGui), "m_availableRecipes");
        static readonly FieldInfo FRoot = AccessTools.Field(typeof(InventoryGui), "m_recipeListRoot");
        static readonly FieldInfo FSpace = AccessTools.Field(typeof(InventoryGui), "m_recipeListSpace");
        static readonly FieldInfo FBase = AccessTools.Field(typeof(InventoryGui), "m_recipeListBaseSize");
        static readonly FieldInfo FPrefab = AccessTools.Field(typeof(InventoryGui), "m_recipeElementPrefab");
        static readonly MethodInfo MRefresh = AccessTools.Method(typeof(InventoryGui), "UpdateCraftingPanel");
        /// <summary>
        /// RecipeDataPair is looked up by name; if its Recipe or InterfaceElement property can't be
        /// found, Postfix leaves the list alone.
        /// </summary>
        static readonly System.Type PairType = AccessTools.TypeByName("RecipeDataPair");
        static readonly PropertyInfo PRecipe = PairType?.GetProperty("Recipe");
        static readonly PropertyInfo PElement = PairType?.GetProperty("InterfaceElement");
        /// <summary>
        /// Header rows made by the last pass, destroyed by Prefix before the next rebuild.
        /// </summary>
        static readonly List<GameObject> _headers = new();

        /// <summary>
        /// Keys of unfolded groups: the station, then each label, joined by '/', e.g. 'hand/Infused
        /// Ammo/Tier II'. It is static, so fold state lasts across rebuilds.
        /// </summary>
        static readonly HashSet<string> _open = new() { "cauldron/Food" };
        static readonly string[] Order = { "Food", "Oils", "Potions", "Poisons", "Infused Ammo" };

        /// <summary>
        /// One group in the tree. Child finds a child by label or adds one. Count tallies the
        /// recipes anywhere below the node, because every node on a recipe's path is incremented.
        /// </summary>
        sealed class Node { public string Key, Label; public int Count; public readonly List<Node> Children = new(); public readonly List<object> Items = new(); public Node Child(string label, string key) { foreach (var c in Children) if (c.Label == label) return c; var n = new Node { Label = label, Key = key }; Children.Add(n); return n; } }

        static void Prefix()
        {
            foreach (var h in _headers) if (h != null) Object.Destroy(h);
            _headers.Clear();
        }

        static void Postfix(InventoryGui __instance)
        {
            try
            {
                var pl = Player.m_localPlayer;
                // Runs only on the craft tab, only with ZallarexSkills.On, and only with no
                // station or a cauldron; other stations keep the game's layout.
                if (pl == null || !ZallarexSkills.On || !__instance.InCraftTab()) return;
                if (PRecipe == null || PElement == null) return;
                var st = pl.GetCurrentCraftingStation();
                string where = st == null ? "hand" : st.m_name == "$piece_cauldron" ? "cauldron" : null;
                if (where == null) return;
                if (FList.GetValue(__instance) is not System.Collections.IList all || all.Count == 0) return;

                // Bucket the rows.
                var root = new Node { Key = where };
                var other = new List<object>();
                foreach (var pair in all)
                {
                    var r = PRecipe.GetValue(pair) as Recipe;
                    var path = PathOf(where, r);
                    // Rows PathOf doesn't group are set aside and shown first, unindented.
                    if (path == null) { other.Add(pair); continue; }
                    var n = root;
                    string key = where;
                    // Finds or creates each level and counts the recipe there, and the leaf holds
                    // the row. E.g. the path [Oils, Tier II] at the cauldron counts under Oils and
                    // 'cauldron/Oils/Tier II' and stores the row in the latter.
                    foreach (var seg in path) { key += "/" + seg; n = n.Child(seg, key); n.Count++; }
                    n.Items.Add(pair);
                }
                // With nothing grouped, the game's own layout is left as it is.
                if (root.Children.Count == 0) return;
                SortGroups(root);

                var rt = (RectTransform)FRoot.GetValue(__instance);
                float space = (float)FSpace.GetValue(__instance);
                var shown = new List<object>();
                int row = 0;
                // row counts every placed line, headers included, and fixes each one's Y.
                foreach (var pair in other) { Place(pair, row++, 0, space); shown.Add(pair); }
                foreach (var n in root.Children) Lay(__instance, rt, n, 0, ref row, space, shown);

                // Anything not shown is destroyed.
                foreach (var pair in all)
                    if (!shown.Contains(pair))
                    {
                        // Rows hidden inside a folded group have their element destroyed.
                        var el = PElement.GetValue(pair) as GameObject;
                        if (el != null) Object.Destroy(el);
                    }
                // The game's list is refilled with just the shown rows, in display order.
                all.Clear();
                foreach (var pair in shown) all.Add(pair);

                float baseSize = FBase != null ? (float)FBase.GetValue(__instance) : 0f;
                // Height is row × space, but never below the base size. E.g. 2 ungrouped rows, an
                // open Food header with 3 recipes and a folded Oils header make 7 rows, so 7 ×
                // space.
                rt.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, Mathf.Max(baseSize, row * space));
            }
            catch (System.Exception e)
            {
                if (Plugin.DebugLog.Value) Plugin.Log.LogWarning("Recipe groups: " + e.Message);
            }
        }

        static void Lay(InventoryGui gui, RectTransform rt, Node n, int depth, ref int row, float space, List<object> shown)
        {
            // A header is always drawn; its subgroups and then its own recipes follow only when
            // its key is in _open.
            bool open = _open.Contains(n.Key);
            MakeHeader(gui, rt, n, depth, row++, space, open);
            if (!open) return;
            foreach (var c in n.Children) Lay(gui, rt, c, depth + 1, ref row, space, shown);
            foreach (var pair in n.Items) { Place(pair, row++, depth + 1, space); shown.Add(pair); }
        }

        static void Place(object pair, int row, int depth, float space)
        {
            var el = PElement.GetValue(pair) as GameObject;
            if (el == null) return;
            var rt = (RectTransform)el.transform;
            // Indented by depth and stacked downward by row, replacing the element's own position.
            rt.anchoredPosition = new Vector2(depth * Indent, -row * space);
        }

        static void MakeHeader(InventoryGui gui, RectTransform rt, Node n, int depth, int row, float space, bool open)
        {
            var prefab = FPrefab.GetValue(gui) as GameObject;
            if (prefab == null) return;
            // Headers are copies of the game's recipe element prefab, so they match the list's
            // look.
            var g = Object.Instantiate(prefab, rt);
            g.name = "ZallaRex_RecipeGroup";
            g.SetActive(true);
            _headers.Add(g);
            var el = (RectTransform)g.transform;
            el.anchoredPosition = new Vector2(depth * Indent, -row * space);

            // Keep the vanilla element's name, highlight and background; hide the rest.
            foreach (Transform t in g.transform)
                if (t.name != "name" && t.name != "selected" && t.name != "bkg" && t.name != "Background")
                    t.gameObject.SetActive(false);
            // The highlight child survives the loop above but is switched off here.
            var hi = g.transform.Find("selected");
            if (hi != null) hi.gameObject.SetActive(false);

            var txt = g.transform.Find("name")?.GetComponent<TMP_Text>();
            if (txt != null)
            {
                // Shows '-' when open and '+' when folded, then the label and its recipe count,
                // e.g. '+ Oils (6)'.
                txt.text = $"<color=#ffd56a>{(open ? "-" : "+")} {n.Label}</color> <color=#bdb6a6>({n.Count})</color>";
                txt.fontStyle = FontStyles.Bold;
                var rtx = txt.rectTransform;
                rtx.offsetMin = new Vector2(8f, rtx.offsetMin.y);
            }
            // The row's button may sit on the root or on a child.
            var button = g.GetComponent<Button>() ?? g.GetComponentInChildren<Button>();
            if (button == null) button = g.AddComponent<Button>();
            // Listeners that came with the prefab are dropped, so a click only toggles the group.
            button.onClick.RemoveAllListeners();
            var key = n.Key;
            button.onClick.AddListener(() =>
            {
                // Remove returns false when the key wasn't there, so each click flips between open
                // and closed. UpdateCraftingPanel is then invoked with false, and any exception it
                // throws is ignored.
                if (!_open.Remove(key)) _open.Add(key);
                try { MRefresh?.Invoke(gui, new object[] { false }); } catch { }
            });
        }

        /// Top-level groups follow Order, tiers climb (I up), and the rest sort by
        /// element, then by poison type.
        static void SortGroups(Node n)
        {
            n.Children.Sort((a, b) =>
            {
                // Labels in Order sort by their index, and a label missing from Order counts as 99
                // and sorts after them: Food before Potions, Potions before Infused Ammo.
                int ia = System.Array.IndexOf(Order, a.Label), ib = System.Array.IndexOf(Order, b.Label);
                if (ia >= 0 || ib >= 0) return (ia < 0 ? 99 : ia).CompareTo(ib < 0 ? 99 : ib);
                // Otherwise two tier labels compare by number, e.g. Tier II before Tier IV; every
                // other pair goes by ElementOrder.
                int ta = TierOf(a.Label), tb = TierOf(b.Label);
                if (ta > 0 && tb > 0) return ta.CompareTo(tb);
                return ElementOrder(a.Label).CompareTo(ElementOrder(b.Label));
            });
            // Every level of the tree is sorted the same way.
            foreach (var c in n.Children) SortGroups(c);
        }

        static int TierOf(string label)
        {
            if (!label.StartsWith("Tier ")) return 0;
            // Matches tiers 1 to 7 through ZallarexItems.Roman; any other label, including a
            // higher tier, gives 0.
            for (int i = 1; i <= 7; i++) if (label == "Tier " + ZallarexItems.Roman(i)) return i;
            return 0;
        }

        /// Gem elements first, in their own order, then the poison types.
        static int ElementOrder(string label)
        {
            // A label that begins with a gem's name ranks by that gem's index in Gems.All, a
            // poison type name ranks 10 plus its index, and anything else ranks 99.
            for (int i = 0; i < Gems.All.Length; i++)
                if (label.StartsWith(Gems.All[i].ToString())) return i;
            for (int i = 0; i < Poisons.All.Length; i++)
                if (label == Poisons.TypeName(Poisons.All[i])) return 10 + i;
            return 99;
        }

        /// The group path for a recipe row, or null to leave it ungrouped.
        static string[] PathOf(string where, Recipe r)
        {
            // Recipes without an item stay ungrouped.
            if (r?.m_item == null) return null;
            string name = r.m_item.gameObject.name;
            var s = r.m_item.m_itemData.m_shared;
            if (where == "hand")
            {
                // By hand, only infused ammo is grouped: by tier, then by gem oil or poison type.
                if (Coatings.InfusedInfo(name, out _, out var g, out int gl)) return new[] { "Infused Ammo", "Tier " + ZallarexItems.Roman(gl), $"{g} Oil" };
                if (Poisons.InfusedInfo(name, out _, out var p, out int pl)) return new[] { "Infused Ammo", "Tier " + ZallarexItems.Roman(pl), Poisons.TypeName(p) };
                return null;
            }
            // At the cauldron the checks run in this order. An oil or vial is never counted as
            // food, and anything with food values goes to Food even if it also has a consume
            // status effect.
            if (Coatings.IsOil(name, out var el, out int ol)) return new[] { "Oils", "Tier " + ZallarexItems.Roman(ol) };
            if (Poisons.IsVial(name, out _, out int vl)) return new[] { "Poisons", "Tier " + ZallarexItems.Roman(vl) };
            if (s.m_food + s.m_foodStamina + s.m_foodEitr > 0f) return new[] { "Food" };
            if (name.StartsWith("MeadBase", System.StringComparison.OrdinalIgnoreCase) || s.m_consumeStatusEffect != null) return new[] { "Potions" };
            return null;
        }
}
