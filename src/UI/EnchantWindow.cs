/*
 * A single window for four item operations: Enchant, Reforge, Disenchant and Salvage. Create
 * builds it once and hides it. Open binds it to a table and shows it, and Update closes it again
 * if the player walks more than 6 units away. Each click handler sets the selection fields (_tab,
 * _page, _picked, _line, _choice, _target) and calls Rebuild. Rebuild wipes the list and detail
 * containers, refills the list from the player's inventory filtered by tab, and lets Detail draw
 * the chosen item with a cost and an action button. That button runs Do, which calls Enchanting,
 * stores its message and rebuilds again.
 */
using System.Collections.Generic;
using System.Linq;
using ZallaRex;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ZallaRex.UI
{
    /// <summary>Enchanting, reforging, disenchanting, and salvaging, in one window.</summary>
    internal sealed partial class EnchantWindow : MonoBehaviour
    {
        /// <summary>
        /// The order of these values must match TabNames, because Create casts each loop index to a
        /// Tab and Rebuild compares a button's index with (int)_tab.
        /// </summary>
        private enum Tab
        {
            Enchant,
            Reforge,
            Disenchant,
            Salvage
        }

        /// <summary>
        /// Indexed by (int)_tab for both the tab button labels and the default action text in
        /// Detail, so Disenchant and Salvage show their tab name on the action button.
        /// </summary>
        private static readonly string[] TabNames = { "Enchant", "Reforge", "Disenchant", "Salvage" };
        private Tab _tab;
        /// <summary>
        /// Zero-based page of the item list. Rebuild clamps it after the list is recomputed.
        /// </summary>
        private int _page;
        private const int PerPage = 9;
        /// <summary>
        /// The selected inventory item, matched by reference. Rebuild clears it once it no longer
        /// passes the current tab's filter.
        /// </summary>
        private ItemDrop.ItemData _picked;
        /// <summary>
        /// Index into the picked item's StatLines for Reforge. -1 means no stat is chosen, which
        /// disables the action button.
        /// </summary>
        private int _line = -1;
        /// <summary>
        /// Index into the pending reforge options, where 0 keeps the current stat. -1 means no
        /// option is chosen, and the action button stays disabled.
        /// </summary>
        private int _choice = -1;
        /// <summary>
        /// While this is set, Detail shows the enchant result view instead of anything else, until
        /// the Done button clears it.
        /// </summary>
        private ItemDrop.ItemData _result;
        /// <summary>
        /// Neither Open nor SetTab resets the target rarity, so the last pick carries over.
        /// </summary>
        private ZallarexLoot.Rarity _target = ZallarexLoot.Rarity.Uncommon;
        /// <summary>
        /// Feedback from the last action. An empty string means nothing is shown.
        /// </summary>
        private string _message = "";
        /// <summary>
        /// Set by Open and cleared by Close. Update measures the player's distance to it every
        /// frame.
        /// </summary>
        private EnchantTable _table;

        private RectTransform _list;
        private RectTransform _detail;
        private readonly List<Button> _tabs = new List<Button>();
        private const float W = 1000f;
        private const float H = 680f;

        internal bool IsOpen => gameObject.activeSelf;

        /// <summary>
        /// Builds the whole hierarchy under root once: a centred W by H panel with title, close
        /// button, four tab buttons, and list and detail areas. It leaves the panel inactive.
        /// </summary>
        internal static EnchantWindow Create(RectTransform root)
        {
            var panel = ZallarexUI.Img(root, "ZallaRex_Enchanting", Skin.Window, Color.white, true);
            ZallarexUI.Place(panel.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero,
                new Vector2(W, H));
            var self = panel.gameObject.AddComponent<EnchantWindow>();

            var title = ZallarexUI.Text(panel.transform, "Title", "Enchanting Table", 32, Skin.Gold);
            ZallarexUI.Place(title.rectTransform, new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(0.5f, 1f),
                new Vector2(0, -16), new Vector2(0, 42));

            // With a close sprite the button gets no label and an icon fills it instead. Without
            // one it falls back to the text X.
            var close = ZallarexUI.MakeButton(panel.transform, "Close", Skin.Close == null ? "X" : null, self.Close, 20);
            ZallarexUI.Place((RectTransform)close.transform, new Vector2(1f, 1f), new Vector2(1f, 1f), new Vector2(1f, 1f), new Vector2(-16, -16),
                new Vector2(46, 40));
            if (Skin.Close != null)
                ZallarexUI.Fill(ZallarexUI.Img(close.transform, "Icon", Skin.Close, Color.white, false).rectTransform, 5);

            for (var i = 0; i < TabNames.Length; i++)
            {
                // Copies the loop value into t so each button's lambda selects its own tab, not
                // the value i has after the loop.
                var t = (Tab)i;
                var b = ZallarexUI.MakeButton(panel.transform, "Tab" + i, TabNames[i], () => self.SetTab(t), 19);
                // Tabs step 180 across with width 170, giving x of 30, 210, 390 and 570 and a
                // 10-unit gap between them.
                ZallarexUI.At(b.GetComponent<RectTransform>(), 30 + i * 180, 70, 170, 40);
                self._tabs.Add(b);
            }

            // The tinted background is a sibling of the List container, not a child. Rebuild
            // destroys only the container's children, so the background survives every redraw. The
            // detail area below uses the same pattern.
            var listPanel = ZallarexUI.Img(panel.transform, "ListPanel", Skin.White, new Color(0f, 0f, 0f, 0.28f), false);
            ZallarexUI.At(listPanel.rectTransform, 30, 124, 440, 520);
            self._list = ZallarexUI.At(ZallarexUI.Rect("List", panel.transform), 30, 124, 440, 520);

            var detailPanel = ZallarexUI.Img(panel.transform, "DetailPanel", Skin.White, new Color(0f, 0f, 0f, 0.28f), false);
            ZallarexUI.At(detailPanel.rectTransform, 490, 124, 480, 520);
            self._detail = ZallarexUI.At(ZallarexUI.Rect("Detail", panel.transform), 490, 124, 480, 520);

            panel.gameObject.SetActive(false);
            return self;
        }

        /// <summary>
        /// Resets the item selection and page but keeps _tab, so reopening shows the tab last used.
        /// </summary>
        internal void Open(EnchantTable table)
        {
            _table = table;
            _picked = null;
            _result = null;
            _line = -1;
            _page = 0;
            _message = "";
            gameObject.SetActive(true);
            // Moves the window above its siblings, then moves the tooltip above the window so
            // tooltips still draw on top.
            transform.SetAsLastSibling();
            ZallarexUI.Tip?.transform.SetAsLastSibling();
            Rebuild();
        }

        internal void Close()
        {
            gameObject.SetActive(false);
            // Hides any tooltip the window left showing. Dropping _table afterwards makes Update
            // call Close again each frame until the window is inactive, which does no harm.
            ZallarexUI.Tip?.Hide(null);
            _table = null;
        }

        /// <summary>
        /// Unity only calls Update on an active object, so this check runs only while the window is
        /// open. It closes when there is no local player, no bound table, or the player is more
        /// than 6 units from the table.
        /// </summary>
        private void Update()
        {
            var player = Player.m_localPlayer;
            if (player == null || _table == null || Vector3.Distance(player.transform.position, _table.transform.position) > 6f)
                Close();
        }

        /// <summary>
        /// Switching tabs clears the selection and message, since a pick from one tab's filter may
        /// not belong to another's.
        /// </summary>
        private void SetTab(Tab t)
        {
            _tab = t;
            _page = 0;
            _picked = null;
            _result = null;
            _line = -1;
            _message = "";
            Rebuild();
        }

        /// <summary>
        /// Returns the inventory items usable on the current tab, sorted for display. With no local
        /// player or inventory it returns an empty list.
        /// </summary>
        private List<ItemDrop.ItemData> Items()
        {
            var list = new List<ItemDrop.ItemData>();
            var inv = Player.m_localPlayer?.GetInventory();
            if (inv == null) return list;
            foreach (var it in inv.GetAllItems())
            {
                var r = ZallarexLoot.RarityOf(it);
                bool keep;
                switch (_tab)
                {
                    case Tab.Enchant:
                        // Only Common gear that can carry stats can be enchanted. Gear with a
                        // rarity goes to Reforge instead.
                        keep = ZallarexLoot.CanHaveStats(it) && r == ZallarexLoot.Rarity.Common;
                        break;
                    case Tab.Reforge:
                        // Reroll one stat on gear that already has rarity.
                        keep = r >= ZallarexLoot.Rarity.Uncommon && ZallarexLoot.StatLines(it).Count > 0;
                        break;
                    case Tab.Disenchant:
                        // Not worn or on the quick-access hotbar. A stray click shouldn't take them.
                        keep = r >= ZallarexLoot.Rarity.Uncommon && !it.m_equipped && it.m_gridPos.y != 0;
                        break;
                    default:
                        // The default branch is the Salvage tab: any trophy qualifies, whatever
                        // its rarity.
                        keep = it.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Trophy;
                        break;
                }
                if (keep) list.Add(it);
            }
            // Sorts by rarity, highest first, then by localized name in ordinal order. A Rare
            // sword comes before an Uncommon axe, and two Uncommon items sort as "Axe" before
            // "Bow".
            list.Sort((a, b) =>
            {
                var c = ZallarexLoot.RarityOf(b).CompareTo(ZallarexLoot.RarityOf(a));
                return c != 0 ? c : string.Compare(Loc(a.m_shared.m_name), Loc(b.m_shared.m_name), System.StringComparison.Ordinal);
            });
            return list;
        }

        /// <summary>
        /// Falls back to the raw name token when no Localization instance exists yet.
        /// </summary>
        private static string Loc(string s) => Localization.instance != null ? Localization.instance.Localize(s) : s;

        private void Rebuild()
        {
            for (var i = 0; i < _tabs.Count; i++)
            {
                var lbl = _tabs[i].GetComponentInChildren<TextMeshProUGUI>();
                // The active tab's label turns gold and the rest use the normal text colour.
                if (lbl != null) lbl.color = i == (int)_tab ? Skin.Gold : Skin.TextColor;
            }

            // Unity's Destroy is deferred to the end of the frame, so the old rows may still exist
            // while the new ones are created below.
            foreach (Transform t in _list) Destroy(t.gameObject);
            foreach (Transform t in _detail) Destroy(t.gameObject);

            var items = Items();
            // Drops the pick when it left the filtered list, for example after it was disenchanted
            // or equipped. It also clears the stat line that belonged to it.
            if (_picked != null && !items.Contains(_picked)) { _picked = null; _line = -1; }

            // At least one page, even when empty. Ten items give ceil(10/9) = 2 pages. The clamp
            // pulls _page back if the list shrank, for example when the last item on page 2 is
            // consumed.
            var pages = Mathf.Max(1, Mathf.CeilToInt(items.Count / (float)PerPage));
            _page = Mathf.Clamp(_page, 0, pages - 1);

            if (items.Count == 0)
            {
                var none = _tab == Tab.Salvage ? "No trophies in your inventory."
                    : _tab == Tab.Enchant ? "No Common gear to enchant."
                    : _tab == Tab.Disenchant ? "No Uncommon or better gear off your hotbar."
                    : "No Uncommon or better gear.";
                ZallarexUI.At(ZallarexUI.Text(_list, "None", none, 17, Skin.Dim).rectTransform, 10, 20, 420, 40);
            }
            for (var i = 0; i < PerPage; i++)
            {
                // The item index counts from the start of the current page: on page 1
                // (zero-based), row 0 shows item 9.
                var idx = _page * PerPage + i;
                if (idx >= items.Count) break;
                ItemRow(items[idx], 10 + i * 54);
            }

            if (pages > 1)
            {
                // The lambdas move the page and redraw. Setting interactable keeps the buttons
                // from stepping past the first or last page.
                var prev = ZallarexUI.MakeButton(_list, "Prev", "<", () => { _page--; Rebuild(); });
                ZallarexUI.At(prev.GetComponent<RectTransform>(), 10, 480, 60, 32);
                prev.interactable = _page > 0;
                var next = ZallarexUI.MakeButton(_list, "Next", ">", () => { _page++; Rebuild(); });
                ZallarexUI.At(next.GetComponent<RectTransform>(), 370, 480, 60, 32);
                next.interactable = _page < pages - 1;
                ZallarexUI.At(ZallarexUI.Text(_list, "Page", $"{_page + 1} / {pages}", 16, Skin.Dim).rectTransform, 80, 484, 280, 26);
            }

            Detail();
        }

        /// <summary>
        /// Draws one clickable row at height y. Clicking it selects the item and clears the
        /// per-item state (result, stat line, choice, message).
        /// </summary>
        private void ItemRow(ItemDrop.ItemData item, float y)
        {
            var r = ZallarexLoot.RarityOf(item);
            // Compared by reference, because two stacks can share a name and stats.
            var selected = ReferenceEquals(item, _picked);
            var bg = ZallarexUI.Img(_list, "Row", Skin.White,
                selected ? new Color(1f, 0.82f, 0.4f, 0.25f) : new Color(0f, 0f, 0f, 0.35f), true);
            ZallarexUI.At(bg.rectTransform, 10, y, 420, 50);
            var b = bg.gameObject.AddComponent<Button>();
            b.targetGraphic = bg;
            b.onClick.AddListener(() => { _picked = item; _result = null; _line = -1; _choice = -1; _message = ""; Rebuild(); });

            var icon = ZallarexUI.Img(bg.transform, "Icon", item.GetIcon(), Color.white, false);
            ZallarexUI.At(icon.rectTransform, 4, 3, 44, 44);

            // Trophies show their stack count. Gear shows rarity name, item level, and an
            // "equipped" tag when worn.
            var sub = item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Trophy
                ? $"x{item.m_stack}"
                : $"{ZallarexLoot.RarityNames[(int)r]} · Item Level {ZallarexLoot.LevelOf(item)}{(item.m_equipped ? " · equipped" : "")}";
            var name = ZallarexUI.Text(bg.transform, "Name",
                $"<color={ZallarexLoot.RarityHex[(int)r]}>{Loc(item.m_shared.m_name)}</color>\n<size=13><color=#bfb59e>{sub}</color></size>",
                17, Color.white, TextAlignmentOptions.Left);
            ZallarexUI.At(name.rectTransform, 56, 3, 360, 44);
        }

        /// <summary>
        /// Draws one of three views: the result of a fresh enchant, a tab description when nothing
        /// is picked, or the picked item with its options, cost and action button.
        /// </summary>
        private void Detail()
        {
            var y = 14f;
            // Places text at the running y and advances y by h, so successive calls stack
            // downward. Option rows drawn directly also advance y by 34 each.
            TextMeshProUGUI T(string text, float size, Color color, float h)
            {
                var t = ZallarexUI.Text(_detail, "Text", text, size, color, TextAlignmentOptions.Left);
                ZallarexUI.At(t.rectTransform, 18, y, 444, h);
                y += h;
                return t;
            }

            // Just enchanted: show off the roll, then let it go.
            if (_result != null)
            {
                Result();
                return;
            }

            // Nothing picked yet.
            if (_picked == null)
            {
                var blurb = _tab == Tab.Enchant
                    ? "Give a piece of Common gear a rarity: Uncommon, Rare, Epic or Legendary. It rolls stats for that rarity and costs that rarity's material: Rune Dust, Seidr Essence, Bifrost Shard or Draupnir Gold. Gear that already has a rarity can be reforged instead."
                    : _tab == Tab.Reforge
                    ? "Reroll one stat on a piece of gear. You get four choices: the stat as it is, and three fresh rolls (another stat, or the same one rolled again anywhere in its range). Take the one you like. Each reroll costs the material of the item's rarity."
                    : _tab == Tab.Disenchant
                    ? "Break Uncommon or better gear into the material of its rarity. The item is destroyed. Gear you're wearing or have on your hotbar (the numbered top row) isn't listed, so it can't be broken by mistake."
                    : "Break a trophy into an enchanting material. Its rarity is rolled like the drops of the boss of the trophy's biome: a Deer trophy is mostly Rune Dust, sometimes Seidr Essence. Trophies from past your strongest boss roll as that boss's biome.";
                T(blurb + "\n\nPick an item on the left.", 17, Skin.TextColor, 200);
                if (_message.Length > 0) T(_message, 17, Skin.Gold, 60);
                return;
            }

            var header = ZallarexLoot.Header(_picked);
            var name = "<color=" + ZallarexLoot.RarityHex[(int)ZallarexLoot.RarityOf(_picked)] + ">"
                       + Loc(_picked.m_shared.m_name) + "</color>";
            T(name, 22, Color.white, 32);
            // Reforge lists the stats as buttons, so the header is skipped there. On Enchant the
            // item is Common and gets a short 30-unit slot.
            if (_tab != Tab.Reforge && !string.IsNullOrEmpty(header)) T(header, 16, Skin.TextColor, _tab == Tab.Enchant ? 30 : 140);

            // In Enchant and Reforge this holds what is paid. In Disenchant and Salvage, where
            // yields is true, it holds what is received.
            List<Enchanting.Cost> cost = null;
            var yields = false;
            var affordable = true;
            var action = TabNames[(int)_tab];
            switch (_tab)
            {
                case Tab.Enchant:
                    T("Pick the rarity:", 16, Skin.Dim, 26);
                    // One row per rarity from Uncommon to Legendary, each priced separately. A row
                    // the player can't afford is still clickable and only labelled as such.
                    for (var i = (int)ZallarexLoot.Rarity.Uncommon; i <= (int)ZallarexLoot.Rarity.Legendary; i++)
                    {
                        var rr = (ZallarexLoot.Rarity)i;
                        var c = Enchanting.EnchantCostOf(_picked, rr);
                        var can = Enchanting.CanPay(c);
                        var bg = ZallarexUI.Img(_detail, "Rarity", Skin.White,
                            rr == _target ? new Color(1f, 0.82f, 0.4f, 0.3f) : new Color(0f, 0f, 0f, 0.35f), true);
                        ZallarexUI.At(bg.rectTransform, 18, y, 444, 30);
                        var b = bg.gameObject.AddComponent<Button>();
                        b.targetGraphic = bg;
                        b.onClick.AddListener(() => { _target = rr; _message = ""; Rebuild(); });
                        var t = ZallarexUI.Text(bg.transform, "Label",
                            "<color=" + ZallarexLoot.RarityHex[i] + ">" + ZallarexLoot.RarityNames[i] + "</color>" + (can ? "" : " <color=#bfb59e>(not enough materials)</color>"),
                            16, Color.white, TextAlignmentOptions.Left);
                        ZallarexUI.At(t.rectTransform, 10, 3, 424, 24);
                        y += 34;
                    }
                    y += 6;
                    // Only the selected target rarity's cost decides whether the action button is
                    // enabled.
                    cost = Enchanting.EnchantCostOf(_picked, _target);
                    action = "Enchant as " + ZallarexLoot.RarityNames[(int)_target];
                    affordable = Enchanting.CanPay(cost);
                    break;
                case Tab.Reforge:
                    List<string> pending;
                    int roll;
                    // An item with rolled, untaken choices skips stat selection and payment and
                    // shows those choices instead.
                    if (ZallarexLoot.PendingReforge(_picked, out roll, out pending))
                    {
                        // The choices are already rolled and wait on the item; take one.
                        T("Choose one:", 16, Skin.Dim, 26);
                        var options = ZallarexLoot.PendingTexts(_picked);
                        for (var i = 0; i < options.Count; i++)
                        {
                            var ci = i;
                            var bg = ZallarexUI.Img(_detail, "Choice", Skin.White,
                                ci == _choice ? new Color(1f, 0.82f, 0.4f, 0.3f) : new Color(0f, 0f, 0f, 0.35f), true);
                            ZallarexUI.At(bg.rectTransform, 18, y, 444, 30);
                            var b = bg.gameObject.AddComponent<Button>();
                            b.targetGraphic = bg;
                            b.onClick.AddListener(() => { _choice = ci; _message = ""; Rebuild(); });
                            var txt = $"{i + 1}. " + options[i] + (i == 0 ? " <color=#bfb59e>(keep)</color>" : "");
                            var t = ZallarexUI.Text(bg.transform, "Label", txt, 16, Color.white, TextAlignmentOptions.Left);
                            ZallarexUI.At(t.rectTransform, 10, 3, 424, 24);
                            y += 34;
                        }
                        y += 6;
                        T("Already paid. The choices wait on the item until you take one.", 14, Skin.Dim, 22);
                        // Nothing further is charged, so the cost text shows an empty list.
                        cost = new List<Enchanting.Cost>();
                        action = _choice == 0 ? "Keep it" : "Take this one";
                        // Enabled only once a valid option is chosen. The default -1 leaves the
                        // button disabled.
                        affordable = _choice >= 0 && _choice < options.Count;
                        break;
                    }
                    T("Pick the stat to reforge:", 16, Skin.Dim, 26);
                    var lines = ZallarexLoot.StatLines(_picked);
                    for (var i = 0; i < lines.Count; i++)
                    {
                        var idx = i;
                        var bg = ZallarexUI.Img(_detail, "Stat", Skin.White,
                            idx == _line ? new Color(1f, 0.82f, 0.4f, 0.3f) : new Color(0f, 0f, 0f, 0.35f), true);
                        ZallarexUI.At(bg.rectTransform, 18, y, 444, 30);
                        var b = bg.gameObject.AddComponent<Button>();
                        b.targetGraphic = bg;
                        b.onClick.AddListener(() => { _line = idx; _message = ""; Rebuild(); });
                        var t = ZallarexUI.Text(bg.transform, "Label", lines[i], 16, Color.white, TextAlignmentOptions.Left);
                        ZallarexUI.At(t.rectTransform, 10, 3, 424, 24);
                        y += 34;
                    }
                    y += 6;
                    cost = Enchanting.ReforgeCostOf(_picked);
                    var times = Enchanting.Reforges(_picked);
                    if (times > 0) T($"Reforged {times} time{(times == 1 ? "" : "s")} already.", 14, Skin.Dim, 22);
                    // Receives y by reference, so the cost label below continues from wherever the
                    // outcome lines end.
                    if (_line >= 0) Outcomes(ref y);
                    // Needs both a chosen stat and enough materials for the item's reforge cost.
                    affordable = _line >= 0 && Enchanting.CanPay(cost);
                    break;
                case Tab.Disenchant:
                    cost = Enchanting.DisenchantYieldOf(_picked);
                    yields = true;
                    break;
                case Tab.Salvage:
                    cost = Enchanting.SalvageYieldOf(_picked);
                    yields = true;
                    break;
            }

            y += 8;
            // "Costs:" for Enchant and Reforge. For yields, "You get one of:" when the list is a
            // chance roll, otherwise "You get:".
            T(!yields ? "Costs:" : Enchanting.IsChance(cost) ? "You get one of:" : "You get:", 16, Skin.Gold, 24);
            T(Enchanting.CostText(cost ?? new List<Enchanting.Cost>(), yields), 16, Skin.TextColor, CostHeight);

            // The action button sits at a fixed height of 420, not at the running y.
            var doButton = ZallarexUI.MakeButton(_detail, "Do", action, Do, 19);
            ZallarexUI.At(doButton.GetComponent<RectTransform>(), 18, 420, 444, 44);
            // Disenchant and Salvage never set affordable false, so their button is always
            // enabled.
            doButton.interactable = affordable;
            if (_message.Length > 0) ZallarexUI.At(ZallarexUI.Text(_detail, "Message", _message, 16, Skin.Gold).rectTransform, 18, 472, 444, 40);
        }

        /// <summary>The thing you just made, shown big enough to take in.</summary>
        private void Result()
        {
            var r = ZallarexLoot.RarityOf(_result);
            var hex = ZallarexLoot.RarityHex[(int)r];
            ZallarexUI.At(ZallarexUI.Text(_detail, "Done", "<color=" + hex + ">Enchanted!</color>", 26, Color.white).rectTransform, 18, 10, 444, 36);

            // The frame uses the rarity's colour at 25% alpha.
            var glow = ZallarexUI.Img(_detail, "IconFrame", Skin.White,
                new Color(ZallarexLoot.RarityColors[(int)r].r, ZallarexLoot.RarityColors[(int)r].g, ZallarexLoot.RarityColors[(int)r].b, 0.25f), true);
            ZallarexUI.At(glow.rectTransform, 200, 52, 80, 80);
            var icon = ZallarexUI.Img(glow.transform, "Icon", _result.GetIcon(), Color.white, false);
            ZallarexUI.At(icon.rectTransform, 6, 6, 68, 68);

            var name = ZallarexUI.Text(_detail, "Name", "<color=" + hex + ">" + Loc(_result.m_shared.m_name) + "</color>", 22, Color.white);
            ZallarexUI.At(name.rectTransform, 18, 138, 444, 30);

            var body = ZallarexUI.Text(_detail, "Stats", ZallarexLoot.Header(_result) ?? "", 17, Skin.TextColor);
            ZallarexUI.At(body.rectTransform, 18, 174, 444, 236);

            // Clearing _result and rebuilding returns to the tab description, because Do already
            // cleared _picked.
            var done = ZallarexUI.MakeButton(_detail, "Ok", "Done", () => { _result = null; Rebuild(); });
            ZallarexUI.At(done.GetComponent<RectTransform>(), 18, 420, 444, 44);
        }

        /// <summary>
        /// Shrinks to 44 once a reforge stat is chosen, leaving room for the outcome lines drawn
        /// above.
        /// </summary>
        private float CostHeight => _tab == Tab.Reforge && _line >= 0 ? 44 : 80;

        /// <summary>
        /// Performs the current tab's action on the picked item, records Enchanting's message, and
        /// redraws. A disenchant that waits for confirmation redraws from the dialog's callback
        /// instead.
        /// </summary>
        private void Do()
        {
            var item = _picked;
            if (item == null || Player.m_localPlayer == null) return;
            switch (_tab)
            {
                case Tab.Enchant:
                    _message = Enchanting.Enchant(item, _target);
                    // Anything above Common is the prize, so show it off.
                    if (ZallarexLoot.RarityOf(item) != ZallarexLoot.Rarity.Common)
                    {
                        // Moves the item from the pick into the result view and clears the
                        // message, since the result view shows no message.
                        _result = item;
                        _picked = null;
                        _message = "";
                        try
                        {
                            Fx.PlayFirst(Player.m_localPlayer.transform.position + Vector3.up, "fx_GP_Activation", "vfx_HealthUpgrade");
                        }
                        catch
                        {
                            // The effect is a bonus.
                        }
                    }
                    break;
                case Tab.Reforge:
                    // Taking one of the choices the bench already rolled costs nothing new.
                    int roll;
                    List<string> more;
                    // Checks the pending state again at click time: pending choices resolve with
                    // _choice, otherwise the stat at _line is reforged.
                    if (ZallarexLoot.PendingReforge(item, out roll, out more))
                    {
                        _message = Enchanting.ReforgeChoose(item, _choice);
                        _choice = -1;
                    }
                    else
                    {
                        _message = Enchanting.Reforge(item, _line);
                        _choice = -1;
                    }
                    break;
                case Tab.Disenchant:
                    // Rare or better gear asks for confirmation when a Confirm dialog exists, and
                    // Do returns early. The dialog's callback disenchants and redraws. Uncommon
                    // gear, or no dialog, disenchants at once.
                    if (ZallarexLoot.RarityOf(item) >= ZallarexLoot.Rarity.Rare && ZallarexUI.Confirm != null)
                    {
                        ZallarexUI.Confirm.Show("Disenchant?",
                            "Destroy " + Loc(item.m_shared.m_name) + " for " + Enchanting.CostText(Enchanting.DisenchantYieldOf(item), true).Replace("\n", ", ") + "?",
                            "Disenchant",
                            () =>
                            {
                                _message = Enchanting.Disenchant(item);
                                _picked = null;
                                Rebuild();
                            });
                        return;
                    }
                    _message = Enchanting.Disenchant(item);
                    _picked = null;
                    break;
                case Tab.Salvage:
                    _message = Enchanting.Salvage(item);
                    // Keeps the pick while some of the stack remains: 3 trophies become 2 and stay
                    // selected. It clears the pick once the stack is empty or gone from the
                    // inventory.
                    if (item.m_stack <= 0 || !Player.m_localPlayer.GetInventory().ContainsItem(item)) _picked = null;
                    break;
            }
            // Redraws so the list, the detail view and the message reflect the action's outcome.
            Rebuild();
        }
    }
}
