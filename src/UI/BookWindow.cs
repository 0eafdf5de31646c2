/*
 * Builds and drives the character book window: a fixed-size square panel made once by Create, kept
 * hidden until Open, with four tab pages drawn into one shared content rect. BuildFrame makes the
 * header once: title, level, experience bar, class name, close button and tabs. Rebuild refreshes
 * that header, destroys every child of the content rect and redraws the current page, whether
 * ability list and detail, class or spec talent tree, or combat stats. Tick is called from
 * outside. It closes the window when no class is current, rebuilds when Progress.Version moves on
 * (but not during a drag), and refreshes the stats readout every half second. The selected
 * ability, the chosen spec tree and each list's scroll position live in fields and a static
 * dictionary, so they survive rebuilds.
 */
using System;
using System.Collections.Generic;
using System.Text;
using ZallaRex.Paladin;
using ZallaRex.Warrior;
using UnityEngine;
using UnityEngine.UI;

namespace ZallaRex.UI
{
    /// <summary>
    /// The character book. Pages of progress - the spellbook, the class tree, the talents and
    /// the combat stats - on a sheet styled like Valheim's own skill book.
    /// </summary>
    internal sealed class BookWindow : MonoBehaviour
    {
        /// <summary>
        /// Tab i shows page (Page)i, and Rebuild matches tabs by comparing (int)_page with the tab
        /// index, so the order of these members is the order of the tabs.
        /// </summary>
        enum Page { Active, Passive, Talents, Stats }
        Page _page;

        /// <summary>
        /// Width and height of the window, and also of the content rect, so every page position
        /// below falls inside an 860 by 860 square.
        /// </summary>
        internal const float Size = 860f;

        internal const float RowW = 300f;
        internal const float RowH = 64f;
        internal const float RowGap = 6f;
        /// <summary>
        /// The talent node footprint; BuildTree centers the grid with NodeW, and Link attaches
        /// lines to a node's bottom and top middle using both.
        /// </summary>
        internal const float NodeW = 52f;
        internal const float NodeH = 70f;
        /// <summary>
        /// ColStep and RowStep are the pitch between node columns and tiers, and GridTop is the gap
        /// above tier 1; a tier 3 node's top sits at 14 + 2 * 86 = 186 inside the tree's scroll
        /// content.
        /// </summary>
        const float ColStep = 60f;
        const float RowStep = 86f;
        const float GridTop = 14f;

        RectTransform _rt;
        /// <summary>
        /// Parent of everything that belongs to a page; Rebuild destroys all of its children before
        /// drawing the next page.
        /// </summary>
        RectTransform _content;
        TMPro.TextMeshProUGUI _sub;
        TMPro.TextMeshProUGUI _level;
        TMPro.TextMeshProUGUI _xpText;
        TMPro.TextMeshProUGUI _xpPct;
        TMPro.TextMeshProUGUI _class;
        Image _xpFill;
        /// <summary>
        /// Indexed by Page, filled in BuildFrame and restyled on every Rebuild.
        /// </summary>
        readonly Button[] _tabs = new Button[4];

        /// <summary>
        /// Key of the selected skill in each list; when no skill in the list has this key,
        /// BuildSpellbook falls back to the list's first entry and stores that key.
        /// </summary>
        string _selActive;
        string _selPassive;
        /// <summary>
        /// Index of the spec tree shown on the Talents page; BuildTalents clamps it into range
        /// before each use.
        /// </summary>
        int _tree;

        static readonly string[] Roman = { "I", "II", "III", "IV", "V", "VI", "VII", "VIII", "IX", "X" };

        internal bool IsOpen
        {
            // Open state is just whether the window's GameObject is active, so Open and Close are
            // what change it.
            get { return gameObject.activeSelf; }
        }

        /// <summary>
        /// Makes the window image centered under root, 20 units above center and Size square, adds
        /// this component, builds the frame and leaves it hidden; nothing shows until Open is
        /// called.
        /// </summary>
        internal static BookWindow Create(RectTransform root)
        {
            Image window = ZallarexUI.Img(root, "ZallaRex_Book", Skin.White, Color.clear, true);
            ZallarexUI.Place(window.rectTransform,
                new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                new Vector2(0f, 20f), new Vector2(Size, Size));

            BookWindow book = window.gameObject.AddComponent<BookWindow>();
            book._rt = window.rectTransform;
            // _rt has to be set first because BuildFrame uses it as the parent of every header
            // element.
            book.BuildFrame();
            // Deactivated only after building, so the whole frame exists when Open activates it,
            // and IsOpen starts out false.
            window.gameObject.SetActive(false);
            return book;
        }

        void BuildFrame()
        {
            RectTransform root = _rt;

            // The dark backing is created before the frame art, and later siblings draw over
            // earlier ones, so the frame sits on top of it.
            ZallarexUI.Fill(ZallarexUI.Img(root,
                "Backing", Skin.White, new Color(0.047f, 0.059f, 0.078f, 0.98f)).rectTransform,
                60f);

            // Uses the plain window art when no separate frame sprite is loaded.
            ZallarexUI.Fill(ZallarexUI.Img(root,
                "Frame", Skin.WindowFrame ?? Skin.Window, Color.white).rectTransform);

            TMPro.TextMeshProUGUI title = ZallarexUI.Text(root, "Title", "LEGACY OF THE EINHERJAR",
                29f, Skin.Gold, TMPro.TextAlignmentOptions.Center);
            ZallarexUI.At(title.rectTransform, 130f, 90f, 600f, 38f);
            title.fontStyle = TMPro.FontStyles.Bold;
            title.enableWordWrapping = false;

            _sub = ZallarexUI.Text(root, "Subtitle", "SPELLBOOK", 15f, Skin.Dim,
                TMPro.TextAlignmentOptions.Center);
            ZallarexUI.At(_sub.rectTransform, 330f, 124f, 200f, 22f);
            _sub.fontStyle = TMPro.FontStyles.Bold;

            _level = ZallarexUI.Text(root, "Level", "", 15f, Skin.Gold, TMPro.TextAlignmentOptions.Left);
            ZallarexUI.At(_level.rectTransform, 100f, 124f, 80f, 22f);
            _level.fontStyle = TMPro.FontStyles.Bold;
            _level.enableWordWrapping = false;

            // The experience bar, with its exact total over it.
            Image bar = ZallarexUI.Img(root, "XpBar", Skin.Bar, Color.white, true);
            ZallarexUI.At(bar.rectTransform, 176f, 126f, 132f, 17f);
            // The tooltip gets XpTip itself rather than a string, so its text is worked out from
            // current progress and not fixed when the frame is built.
            bar.gameObject.AddComponent<HoverTip>().Text = XpTip;

            // Revealed left to right as a fraction.
            _xpFill = ZallarexUI.Img(bar.transform, "Fill", Skin.BarFill, Color.white);
            // Anchored at the left edge with a left pivot, so the fill grows rightward as Rebuild
            // sets its width to the track width times the progress fraction.
            _xpFill.rectTransform.anchorMin = new Vector2(0f, 0f);
            _xpFill.rectTransform.anchorMax = new Vector2(0f, 1f);
            _xpFill.rectTransform.pivot = new Vector2(0f, 0.5f);
            _xpFill.rectTransform.offsetMin = new Vector2(2f, 2f);
            _xpFill.rectTransform.offsetMax = new Vector2(2f, -2f);

            _xpText = ZallarexUI.Text(bar.transform, "Numbers", "", 11f,
                new Color(1f, 0.96f, 0.88f), TMPro.TextAlignmentOptions.Center);
            ZallarexUI.Fill(_xpText.rectTransform);
            _xpText.fontStyle = TMPro.FontStyles.Bold;
            _xpText.enableWordWrapping = false;

            _xpPct = ZallarexUI.Text(root, "Percent", "", 14f, Skin.Gold,
                TMPro.TextAlignmentOptions.Left);
            ZallarexUI.At(_xpPct.rectTransform, 314f, 124f, 60f, 22f);
            _xpPct.fontStyle = TMPro.FontStyles.Bold;

            _class = ZallarexUI.Text(root, "Class", "", 17f, Color.white,
                TMPro.TextAlignmentOptions.Right);
            ZallarexUI.At(_class.rectTransform, 554f, 122f, 206f, 24f);
            _class.fontStyle = TMPro.FontStyles.Bold;
            _class.enableWordWrapping = false;

            // With no close art loaded the button falls back to an "X" label; with art the label
            // is null and the art stands on its own.
            Button close = ZallarexUI.MakeButton(root, "Close",
                Skin.CloseArt[0] == null ? "X" : null, Close, 20f);
            ZallarexUI.At((RectTransform)close.transform, 736f, 76f, 36f, 38f);
            ZallarexUI.ApplyStates(close, Skin.CloseArt, false);

            string[] labels = { "ACTIVE", "PASSIVE", "TALENTS", "STATS" };
            for (int i = 0; i < 4; i++)
            {
                // Copied into a local on each pass so every tab's click handler captures its own
                // page; capturing i would give every handler the value 4 left when the loop ends.
                Page p = (Page)i;
                Button t = ZallarexUI.MakeButton(root, "Tab_" + labels[i], labels[i], () => Show(p), 18f);
                // Tabs are 160 wide on a 166 pitch: x = 100, 266, 432 and 598, the last ending at
                // 758.
                ZallarexUI.At((RectTransform)t.transform, 100f + i * 166f, 156f, 160f, 52f);
                t.GetComponentInChildren<TMPro.TextMeshProUGUI>().fontStyle = TMPro.FontStyles.Bold;
                ZallarexUI.FitBorder((Image)t.targetGraphic, 52f);
                _tabs[i] = t;
            }

            // Created last, so page content draws above the header, and it spans the whole window
            // so pages use the same coordinates as the header.
            _content = ZallarexUI.At(ZallarexUI.Rect("Content", root), 0f, 0f, Size, Size);
        }

        /// <summary>
        /// Text for the bar's tooltip: empty with no class, a gold "Max level" at the configured
        /// cap, otherwise progress within the level. For example, at level 3 with from = 100, to =
        /// 250 and exact = 175.5 it reads "75.5 / 150 EXP to level 4" and then "175.5 EXP in
        /// total".
        /// </summary>
        string XpTip()
        {
            ZallarexClass c = Progress.Current;
            if (c == null)
            {
                return "";
            }

            int level = Progress.Level(c);
            if (level >= ZallarexConfig.MaxLevel.Value)
            {
                return "<color=#ffd56a>Max level</color>";
            }

            double exact = Progress.XpExact(c);
            long from = Progress.XpToReach(level);
            long to = Progress.XpToReach(level + 1);
            return
                "<color=#ffd56a>Level " + level + "</color>\n" +
                (exact - from).ToString("N1") + " / " + (to - from).ToString("N0") +
                " EXP to level " + (level + 1) + "\n" +
                "<color=#bfb59e>" + exact.ToString("N1") + " EXP in total</color>";
        }

        /// <summary>
        /// Sets the scale, shows the window, brings it in front and draws the current page. The
        /// configured scale is clamped, so a setting of 2 gives 1.5 and 0.2 gives 0.5.
        /// </summary>
        internal void Open()
        {
            // The scale belongs to the window, not to the holder around it.
            float scale = Mathf.Clamp(ZallarexConfig.BookScale.Value, 0.5f, 1.5f);
            _rt.localScale = new Vector3(scale, scale, 1f);

            gameObject.SetActive(true);
            // Moving the book to the last sibling draws it over everything else under the same
            // parent. The tooltip is then moved after it so tips still appear above the book.
            transform.SetAsLastSibling();
            ZallarexUI.Tip?.transform.SetAsLastSibling();
            Rebuild();
        }

        /// <summary>
        /// Also closes a confirmation dialog, for example one for submitting or resetting talents,
        /// and hides the tooltip and ends any spell drag, so nothing from the book is left behind
        /// once it is hidden.
        /// </summary>
        internal void Close()
        {
            ZallarexUI.Confirm?.Close();
            gameObject.SetActive(false);
            ZallarexUI.Tip?.Hide();
            DragGhost.End();
        }

        /// <summary>
        /// Tab click handler: switches page and redraws at once.
        /// </summary>
        void Show(Page p)
        {
            _page = p;
            Rebuild();
        }

        /// <summary>
        /// Meant to be called every frame from outside; it does nothing while the window is hidden.
        /// </summary>
        internal void Tick()
        {
            if (!IsOpen)
            {
                return;
            }

            if (Progress.Current == null)
            {
                Close();
                return;
            }

            // A rebuild destroys the content, including a spell icon being dragged out of it, so
            // it waits while a drag is active; the version still differs afterwards, so a later
            // tick rebuilds.
            if (_builtVersion != Progress.Version && !DragGhost.Active)
            {
                Rebuild();
            }

            // Uses unscaled time so the readout keeps refreshing when game time is slowed or
            // paused. BuildStats sets _nextStats to 0, so the first tick after it refreshes at
            // once.
            if (_page == Page.Stats && Time.unscaledTime >= _nextStats)
            {
                _nextStats = Time.unscaledTime + 0.5f;
                foreach (KeyValuePair<TMPro.TextMeshProUGUI, Func<string>> stat in _statValues)
                {
                    // Unity's overloaded null check also skips labels whose objects have been
                    // destroyed.
                    if (stat.Key != null)
                    {
                        stat.Key.text = stat.Value();
                    }
                }
            }
        }

        // The class tree's tab carries the class's own name.
        internal void Rebuild()
        {
            // Without a current class the view is left as it is; Tick closes the window in that
            // case.
            ZallarexClass c = Progress.Current;
            if (c == null)
            {
                return;
            }

            // Recorded before drawing so Tick does not start another rebuild for the same version.
            _builtVersion = Progress.Version;

            // The tabs are a selector, so the page you're on reads as such.
            for (int i = 0; i < 4; i++)
            {
                // The selected tab gets the selected art state and gold text; the others get dim
                // text.
                bool sel = (int)_page == i;
                ZallarexUI.ApplyStates(_tabs[i], Skin.TabArt, sel);
                TMPro.TextMeshProUGUI tl = _tabs[i].GetComponentInChildren<TMPro.TextMeshProUGUI>();
                if (tl != null)
                {
                    tl.color = sel ? Skin.Gold : Skin.Dim;
                }
            }

            _sub.text =
                _page == Page.Talents ? "TALENTS" :
                _page == Page.Stats ? "COMBAT STATS" :
                _page == Page.Passive ? "CLASS TREE" :
                "SPELLBOOK";

            // Tab 1 is the Passive page, which shows the class's talent tree, so its label is
            // replaced by the class name in capitals.
            TMPro.TextMeshProUGUI tree = _tabs[1].GetComponentInChildren<TMPro.TextMeshProUGUI>();
            if (tree != null)
            {
                tree.text = c.Name.ToUpperInvariant();
            }

            int level = Progress.Level(c);
            int max = ZallarexConfig.MaxLevel.Value;

            _level.text = "LEVEL " + level;

            double exact = Progress.XpExact(c);
            long from = Progress.XpToReach(level);
            long to = Progress.XpToReach(level + 1);
            // Also counts as max when the next level's threshold is not above the current one,
            // which keeps the division below from running on a zero or negative span.
            bool atMax = level >= max || to <= from;

            // For example, exact = 175.5, from = 100 and to = 250 give 75.5 / 150 = 0.503; the
            // clamp keeps the fraction between 0 and 1 even if exact falls outside the level's
            // span.
            float fill = atMax ? 1f :
                Mathf.Clamp01((float)((exact - from) / (to - from)));

            // The track's width less the 2-unit inset on each side. Before layout has run the rect
            // can be 0 wide, so it falls back to 128, which is the bar's 132 less those insets.
            float trackWidth = ((RectTransform)_xpFill.transform.parent).rect.width - 4f;
            if (trackWidth <= 0f)
            {
                trackWidth = 128f;
            }

            // With a 128 track and a 0.503 fraction the fill is about 64.4 wide; Max keeps the
            // width from going negative.
            _xpFill.rectTransform.sizeDelta = new Vector2(
                Mathf.Max(0f, trackWidth * fill), _xpFill.rectTransform.sizeDelta.y);

            _xpText.text = atMax
                ? "MAX"
                : (exact - from).ToString("N1") + " / " + (to - from).ToString("N0");
            // Rounded down, so 99.9% reads 99% and never shows 100% before the level is actually
            // reached.
            _xpPct.text = atMax
                ? ""
                : Mathf.FloorToInt(fill * 100f) + "%";

            _class.text = c.Name.ToUpperInvariant();
            _class.color = ZallarexConfig.ClassColor(c);

            // Unity defers Destroy until the end of the frame, so the old children stay in the
            // hierarchy while the new page is built next to them for the rest of this frame.
            for (int i = _content.childCount - 1; i >= 0; i--)
            {
                Destroy(_content.GetChild(i).gameObject);
            }

            // Hidden because the element the tip belongs to may be one of those being destroyed.
            ZallarexUI.Tip?.Hide();

            // The Passive page shows the class talent tree rather than a list of passive skills.
            switch (_page)
            {
                case Page.Active:
                    BuildSpellbook(c, passives: false);
                    break;
                case Page.Passive:
                    BuildTalents(c, classTree: true);
                    break;
                case Page.Talents:
                    BuildTalents(c);
                    break;
                case Page.Stats:
                    BuildStats();
                    break;
            }
        }

        // The numbers that decide how a fight goes. There's no character sheet to read them
        // off, so the ones a player actually fiddles with live here - each with an account of
        // what it does.
        readonly List<KeyValuePair<TMPro.TextMeshProUGUI, Func<string>>> _statValues =
            new List<KeyValuePair<TMPro.TextMeshProUGUI, Func<string>>>();

        /// <summary>
        /// Next unscaled time at which Tick refreshes the stats readout.
        /// </summary>
        float _nextStats;

        /// <summary>
        /// The Progress.Version the current content was built from; Tick compares it with the live
        /// version to decide whether to rebuild.
        /// </summary>
        int _builtVersion = -1;

        /// <summary>
        /// Builds the Stats page: a row of six primary cells, then eleven named rows. Each value
        /// label is paired with a function that Tick calls again every half second. The list is
        /// cleared first because the labels it held were destroyed with the old content.
        /// </summary>
        void BuildStats()
        {
            _statValues.Clear();
            _nextStats = 0f;

            // A quiet backing behind the readout, so the list reads as one block rather than
            // labels floating over the middle of the screen.
            ZallarexUI.At(ZallarexUI.Img(_content,
                    "StatsPanel", Skin.White, new Color(0f, 0f, 0f, 0.28f)).rectTransform,
                80f, 222f, 700f, 566f);

            // The primary stats and armor, across the top.
            float w = 110f;
            // Five primary stats followed by armor, 110 apart from x = 100, so the last cell
            // starts at 650 and ends at 754.
            for (int i = 0; i < 6; i++)
            {
                // Copied so each cell's value and tip functions capture their own index instead of
                // the loop counter.
                int idx = i;

                Image cell = ZallarexUI.Img(_content, "Primary", Skin.White,
                    new Color(0f, 0f, 0f, 0.30f), true);
                ZallarexUI.At(cell.rectTransform, 100f + i * w, 232f, w - 6f, 46f);

                string label = i < 5 ? PrimaryStats.Short[i] : "ARMOR";

                TMPro.TextMeshProUGUI nameTxt = ZallarexUI.Text(cell.transform, "Label", label,
                    12.5f, Skin.Gold, TMPro.TextAlignmentOptions.Center);
                ZallarexUI.At(nameTxt.rectTransform, 0f, 3f, w - 6f, 16f);
                nameTxt.fontStyle = TMPro.FontStyles.Bold;

                // The cast gives the conditional a delegate type; without it the two lambdas have
                // no common type to resolve to.
                Func<string> value = i < 5
                    ? (Func<string>)(() => (PrimaryStats.Value(idx)).ToString("0.#"))
                    : () => ZallarexArmor.Current().ToString("0.#");

                // The first text comes from calling the function now; after that Tick updates it
                // through the entry added to _statValues.
                TMPro.TextMeshProUGUI v = ZallarexUI.Text(cell.transform, "Value", value(),
                    19f, Color.white, TMPro.TextAlignmentOptions.Center);
                ZallarexUI.At(v.rectTransform, 0f, 19f, w - 6f, 24f);
                v.fontStyle = TMPro.FontStyles.Bold;
                _statValues.Add(new KeyValuePair<TMPro.TextMeshProUGUI, Func<string>>(v, value));

                cell.gameObject.AddComponent<HoverTip>().Text = i < 5
                    ? (Func<string>)(() => PrimaryStats.Tip(idx))
                    : ZallarexArmor.Tip;
            }

            // Shared with Static, which moves it down 45 per row: the first row sits at 288 and
            // the eleventh at 738.
            float y = 288f;
            // Crits count as enabled when the setting is absent, so the readout only shows "off"
            // when the setting exists and is false.
            bool crits = Crits.Enabled == null || Crits.Enabled.Value;

            // Adds one stat row, with the gold name on the left, the right-aligned value and a dim
            // explanation 23 units below, and registers the value for refresh.
            void Static(string title, Func<string> value, string what)
            {
                TMPro.TextMeshProUGUI name = ZallarexUI.Text(_content, "Name", title,
                    19f, Skin.Gold, TMPro.TextAlignmentOptions.Left);
                ZallarexUI.At(name.rectTransform, 100f, y, 420f, 26f);
                name.fontStyle = TMPro.FontStyles.Bold;

                TMPro.TextMeshProUGUI v = ZallarexUI.Text(_content, "Value", value(),
                    20f, Color.white, TMPro.TextAlignmentOptions.Right);
                ZallarexUI.At(v.rectTransform, 520f, y, 240f, 26f);
                v.fontStyle = TMPro.FontStyles.Bold;

                ZallarexUI.At(ZallarexUI.Text(_content, "What", what, 13.5f, Skin.Dim,
                    TMPro.TextAlignmentOptions.Left).rectTransform, 100f, y + 23f, 660f, 22f);

                _statValues.Add(new KeyValuePair<TMPro.TextMeshProUGUI, Func<string>>(v, value));
                y += 45f;
            }

            // The returned functions read crits as captured when the page was built, so changing
            // the setting while the page is open keeps the old on/off state until the next
            // rebuild.
            Func<string> CritChance(bool spell)
            {
                return () => !crits ? "off" : Pct(Crits.Chance(spell));
            }

            Static("Crit Chance", CritChance(false),
                "Physical hits: melee, bows, crossbows, thrown. Every hit on a staggered enemy crits.");
            Static("Spell Crit Chance", CritChance(true),
                "Spells and staffs, and every tick of their burns and poisons.");
            Static("Crit Damage", () => !crits ? "off" : Pct(Crits.Damage()),
                "How hard a crit hits, compared with a normal hit.");
            Static("Spell Power", () => (ZallaRex.Mage.SpellPower.Current()).ToString("0.#"),
                "Each spell adds its share of this to every hit (shown in its description).");
            Static("Attack Power", () => (AttackPower.Current()).ToString("0.#"),
                "Each weapon hit adds a share of this to its physical or poison damage.");
            Static("True Damage", () => TrueDamageText(),
                "Extra damage on each of your hits that nothing can reduce: a share of the hit from talents, plus flat from gear. Never crits.");
            // Shows +0% when no Blessing of Conquest is found.
            Static("Melee Damage", () => "+" + (PalBlessings.MyConquest()?.MeleePercent ?? 0) + "%",
                "From Blessing of Conquest.");
            Static("Attack Speed", () => string.Format("+{0:0.#}%", AttackSpeed()),
                "From Berserk, Blessing of Conquest, Zeal and Attack Speed on your gear.");
            Static("Parry Window", () => ParryText(),
                "How long after raising your guard a block still counts as a parry. Shield of Faith and Epic Loot gear add to it, up to the cap (13 - Parry).");
            Static("Health / Stamina / Eitr", () => Pools(),
                "Your maximums right now, with food, talents, blessings and gear.");
            Static("Party", () => Party.InParty ? Party.Members.Count + " / " + Party.MaxSize : "none",
                "Invite with /inv or /invite. Party members share buffs like blessings and Arcane Brilliance.");
        }

        /// <summary>
        /// Turns a fraction into a percent string with at most one decimal: 0.255 gives "25.5%" and
        /// 1 gives "100%".
        /// </summary>
        internal static string Pct(float f)
        {
            return (f * 100f).ToString("0.#") + "%";
        }

        /// <summary>
        /// Formats the true-damage stat for four cases: neither part gives "0", both give for
        /// example "12.5% + 3", and only one gives "12.5% of hit" or "3 per hit". The percent is
        /// printed as it stands and not multiplied by 100 as Pct does.
        /// </summary>
        internal static string TrueDamageText()
        {
            float percent = TrueDamage.Percent();
            float flat = TrueDamage.PerHit();
            if (percent <= 0f && flat <= 0f)
            {
                return "0";
            }

            if (percent > 0f && flat > 0f)
            {
                return string.Format("{0:0.#}% + {1:0.#}", percent, flat);
            }

            return percent > 0f
                ? string.Format("{0:0.#}% of hit", percent)
                : string.Format("{0:0.#} per hit", flat);
        }

        /// <summary>
        /// Shows the parry window in seconds and marks it "(cap)" when the uncapped window exceeds
        /// it by more than 0.001 or when it is within 0.001 of CapSeconds. For example, Window 0.5
        /// with Uncapped 0.6 gives "0.50 s (cap)".
        /// </summary>
        static string ParryText()
        {
            float w = Parry.Window();
            bool capped = Parry.Uncapped() > w + 0.001f || w >= Parry.CapSeconds - 0.001f;
            return string.Format("{0:0.00} s", w) + (capped ? " (cap)" : "");
        }

        /// <summary>
        /// Sums attack-speed percentages from Conquest, gear, an active Berserk effect and
        /// Conviction. Conviction returns a multiplier, so 1.1 adds 10; with no local player only
        /// Conquest and gear are counted.
        /// </summary>
        static float AttackSpeed()
        {
            Player p = Player.m_localPlayer;
            float pct = (PalBlessings.MyConquest()?.SpeedPercent ?? 0) + GearStats.AttackSpeedPct();

            if (p != null)
            {
                var bk = p.GetSEMan()?.GetStatusEffect(Warrior.SE_ZallaRex_Berserk.Hash) as Warrior.SE_ZallaRex_Berserk;
                if (bk != null)
                {
                    pct += bk.AttackSpeedPercent;
                }
            }

            return p == null
                ? pct
                : pct + (PalConviction.AttackSpeed(p) - 1f) * 100f;
        }

        /// <summary>
        /// Maximum health, stamina and eitr with no decimals, such as "250 / 180 / 40", or an empty
        /// string when there is no local player.
        /// </summary>
        static string Pools()
        {
            Player p = Player.m_localPlayer;
            return p == null
                ? ""
                : p.GetMaxHealth().ToString("0") + " / " + p.GetMaxStamina().ToString("0") + " / " + p.GetMaxEitr().ToString("0");
        }

        // The ability list on the left, the chosen ability's book entry on the right.
        void BuildSpellbook(ZallarexClass c, bool passives)
        {
            // Keeps only the class's skills whose IsPassive flag matches the list being built, in
            // the class's own order.
            var list = new List<ZallarexSkill>();
            foreach (ZallarexSkill s in c.Skills)
            {
                if (s.IsPassive == passives)
                {
                    list.Add(s);
                }
            }

            string sel = passives ? _selPassive : _selActive;
            // The remembered skill if it is still in the list, else the first, else null for an
            // empty list; it is written back so later rebuilds keep the same choice.
            ZallarexSkill selected = list.Find(s => s.Key == sel) ?? (list.Count > 0 ? list[0] : null);
            if (selected != null)
            {
                if (passives)
                {
                    _selPassive = selected.Key;
                }
                else
                {
                    _selActive = selected.Key;
                }
            }

            // The id becomes part of the scroll object's name, and that name keys ScrollPos, so
            // the ability and passive lists each remember their own scroll position.
            RectTransform listRt = ScrollList(_content, 76f, 218f, 312f, 556f, passives ? "passives" : "abilities");
            foreach (ZallarexSkill s in list)
            {
                // Clicking a row stores its key and rebuilds, so the new row is highlighted and
                // its detail pane drawn.
                AbilityRow.Create(listRt, s, s == selected, () =>
                {
                    if (passives)
                    {
                        _selPassive = s.Key;
                    }
                    else
                    {
                        _selActive = s.Key;
                    }

                    Rebuild();
                });
            }

            // Has to run after all rows exist, since the scroll position is applied to the
            // finished list height.
            RestoreScroll(listRt);

            if (selected != null)
            {
                BuildDetail(selected);
                return;
            }

            // An empty list gets a centered note in the space where the detail pane would be.
            ZallarexUI.At(ZallarexUI.Text(_content, "None", passives ? "This class has no passives."
                    : "This class has no abilities.", 16f, Skin.Dim,
                TMPro.TextAlignmentOptions.Center).rectTransform, 394f, 400f, 384f, 30f);
        }

        /// <summary>
        /// Puts a rebuilt list back at its remembered scroll position, or at the top (1) when it
        /// has none. The layout is forced first so the size fitter has given the list its height;
        /// otherwise the position would be set against a list of zero height.
        /// </summary>
        static void RestoreScroll(RectTransform content)
        {
            var scroll = content.GetComponentInParent<ScrollRect>();
            if (scroll == null)
            {
                return;
            }

            LayoutRebuilder.ForceRebuildLayoutImmediate(content);
            var key = scroll.gameObject.name;
            scroll.verticalNormalizedPosition = ScrollPos.TryGetValue(key, out float p) ? p : 1f;
        }

        /// <summary>
        /// Builds a vertical scroll area at the given place and returns the rect that rows are
        /// added to. Rows are stacked by a layout group at full width and their preferred height,
        /// and the content grows to fit them.
        /// </summary>
        static RectTransform ScrollList(RectTransform parent, float x, float y, float w, float h, string id = "list")
        {
            RectTransform holder = ZallarexUI.At(ZallarexUI.Rect("Scroll_" + id, parent), x, y, w, h);
            ScrollRect scroll = holder.gameObject.AddComponent<ScrollRect>();
            RectTransform viewport = ZallarexUI.Fill(ZallarexUI.Rect("Viewport", holder));
            viewport.gameObject.AddComponent<RectMask2D>();
            // A clear image that still takes raycasts, so drags and clicks land on the empty gaps
            // between rows and not only on the rows themselves.
            Image viewportImage = viewport.gameObject.AddComponent<Image>();
            viewportImage.color = Color.clear;
            viewportImage.raycastTarget = true;

            RectTransform content = ZallarexUI.Rect("List", viewport);
            content.anchorMin = new Vector2(0f, 1f);
            content.anchorMax = new Vector2(1f, 1f);
            content.pivot = new Vector2(0.5f, 1f);
            content.anchoredPosition = Vector2.zero;
            content.sizeDelta = Vector2.zero;

            VerticalLayoutGroup group = content.gameObject.AddComponent<VerticalLayoutGroup>();
            group.spacing = 6f;
            // The 18-unit right padding keeps rows clear of the 10-wide scrollbar on the right
            // edge.
            group.padding = new RectOffset(6, 18, 0, 0);
            group.childControlWidth = true;
            group.childControlHeight = true;
            group.childForceExpandWidth = true;
            group.childForceExpandHeight = false;
            content.gameObject.AddComponent<ContentSizeFitter>().verticalFit =
                ContentSizeFitter.FitMode.PreferredSize;

            scroll.viewport = viewport;
            scroll.content = content;
            scroll.horizontal = false;
            scroll.vertical = true;
            // Clamped scrolling stops at the ends with no elastic overshoot.
            scroll.movementType = ScrollRect.MovementType.Clamped;

            WheelScroll.Add(scroll);

            RectTransform barRect = ZallarexUI.Rect("ScrollBar", holder);
            barRect.anchorMin = new Vector2(1f, 0f);
            barRect.anchorMax = new Vector2(1f, 1f);
            barRect.pivot = new Vector2(1f, 0.5f);
            // 10 units wide and 8 shorter than the holder, set 2 in from the right edge.
            barRect.sizeDelta = new Vector2(10f, -8f);
            barRect.anchoredPosition = new Vector2(-2f, 0f);
            barRect.gameObject.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.55f);

            RectTransform handleArea = ZallarexUI.Fill(ZallarexUI.Rect("Sliding", barRect));
            RectTransform handle = ZallarexUI.Rect("Handle", handleArea);
            handle.anchorMin = Vector2.zero;
            handle.anchorMax = Vector2.one;
            handle.sizeDelta = Vector2.zero;
            Image handleImage = handle.gameObject.AddComponent<Image>();
            handleImage.color = new Color(0.85f, 0.65f, 0.3f, 0.95f);

            Scrollbar bar = barRect.gameObject.AddComponent<Scrollbar>();
            bar.handleRect = handle;
            bar.targetGraphic = handleImage;
            // Bottom to top matches the ScrollRect's vertical normalized position, where 1 is the
            // top.
            bar.direction = Scrollbar.Direction.BottomToTop;
            ColorBlock k = bar.colors;
            k.highlightedColor = new Color(1f, 0.85f, 0.5f);
            k.pressedColor = new Color(1f, 0.92f, 0.65f);
            bar.colors = k;

            scroll.verticalScrollbar = bar;
            scroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;

            var key = holder.gameObject.name;
            // Every scroll change is saved under the holder's name, so the next rebuild of the
            // same list can restore it.
            scroll.onValueChanged.AddListener(_ => ScrollPos[key] = scroll.verticalNormalizedPosition);

            return content;
        }

        // The book's last scroll position per list, so rebuilding the page (spending a point,
        // anything that changes the view) doesn't bounce everything back to the top.
        static readonly Dictionary<string, float> ScrollPos = new Dictionary<string, float>();

        /// <summary>
        /// Draws the selected skill's entry in a 384 by 556 panel: name, tag pills, description,
        /// icon, the current and next rank columns, and a footer.
        /// </summary>
        void BuildDetail(ZallarexSkill s)
        {
            RectTransform pane = Panel(_content, "Detail", 394f, 218f, 384f, 556f);

            // A rank of 0 means the skill is not learned yet, which dims the icon and swaps the
            // rank header for the locked text.
            bool unlocked = s.Level > 0;
            int current = s.Level;
            int max = s.MaxLevel;

            TMPro.TextMeshProUGUI name = ZallarexUI.Text(pane, "Name", s.Name, 26f, Skin.Gold,
                TMPro.TextAlignmentOptions.Left);
            ZallarexUI.At(name.rectTransform, 20f, 14f, 344f, 34f);
            name.fontStyle = TMPro.FontStyles.Bold;
            name.enableWordWrapping = false;

            float tagX = 20f;
            foreach (string tag in SkillText.Tags(s))
            {
                // Pill width is 22 plus 7.2 per character, clamped to 60..150, so "Fire" gives
                // 50.8 and rounds up to 60. The loop stops at the first tag that would pass x =
                // 368, dropping it and every tag after it.
                float tagW = Mathf.Clamp(22f + tag.Length * 7.2f, 60f, 150f);
                if (tagX + tagW > 368f)
                {
                    break;
                }

                Image pill = ZallarexUI.Img(pane, "Tag", Skin.BtnArt[0] ?? Skin.Button, Color.white);
                ZallarexUI.At(pill.rectTransform, tagX, 54f, tagW, 26f);
                ZallarexUI.FitBorder(pill, 26f);

                Color tc = Skin.TextColor;
                // Only the pill that holds the skill's school label takes the school color, and
                // only when that color parses; otherwise it keeps the normal text color.
                if (tag == SkillText.SchoolLabel(s)
                    && ColorUtility.TryParseHtmlString(SkillText.SchoolColor(s.School), out var schoolColor))
                {
                    tc = schoolColor;
                }

                TMPro.TextMeshProUGUI lbl = ZallarexUI.Text(pill.transform, "Label", tag, 11.5f,
                    tc, TMPro.TextAlignmentOptions.Center);
                // Colored pills are also bold, which sets the school tag apart from the rest.
                if (tc != Skin.TextColor)
                {
                    lbl.fontStyle = TMPro.FontStyles.Bold;
                }

                ZallarexUI.Fill(lbl.rectTransform, 2f);
                lbl.enableWordWrapping = false;
                tagX += tagW + 6f;
            }

            // Splits the skill's text into its description, the lines for the current rank and the
            // lines for the next rank.
            SkillText.Split(s, out string description, out var currentLines, out var next);

            TMPro.TextMeshProUGUI desc = ZallarexUI.Text(pane, "Description", description, 14f,
                Skin.TextColor, TMPro.TextAlignmentOptions.Left);
            ZallarexUI.At(desc.rectTransform, 20f, 90f, 344f, 58f);
            // Auto-sizes between 10 and 14 so longer descriptions still fit the 58-unit box.
            desc.enableAutoSizing = true;
            desc.fontSizeMin = 10f;
            desc.fontSizeMax = 14f;

            // Frame art index 2 is used for a learned skill and 4 for an unlearned one, with the
            // plain slot frame as a fallback.
            ZallarexUI.At(ZallarexUI.Img(pane, "IconFrame",
                Skin.IconFrameArt[unlocked ? 2 : 4] ?? Skin.SlotFrame, Color.white).rectTransform,
                122f, 150f, 140f, 132f);
            Image icon = ZallarexUI.Img(pane, "Icon", s.Icon,
                unlocked ? Color.white : new Color(0.45f, 0.45f, 0.45f, 0.85f), true);
            ZallarexUI.At(icon.rectTransform, 140f, 164f, 104f, 104f);
            icon.preserveAspect = true;

            // A spell can go on a bar; a passive is just there, so dragging it would be
            // promising something the hotbar can't hold.
            if (!s.IsPassive)
            {
                // Only active skills get a drag handle, so only they can be dragged from the book
                // onto the hotbar.
                icon.gameObject.AddComponent<SpellDrag>().Skill = s;
            }

            ZallarexUI.At(ZallarexUI.Img(pane, "Divider", Skin.White, Skin.Bronze).rectTransform,
                16f, 298f, 352f, 1.5f);

            // Three cases: an unlearned skill heads its column with its locked text in red, a
            // maxed skill notes "max" and gets no next column, and any other skill also gets a
            // "Next Rank" header.
            string head;
            List<string> lines;
            string headNext = null;
            if (!unlocked)
            {
                head = "<color=#d07254>" + s.LockedText + "</color>";
                lines = currentLines;
            }
            else if (current >= max)
            {
                head = "Current Rank (" + current + ") - max";
                lines = currentLines;
            }
            else
            {
                head = "Current Rank (" + current + ")";
                headNext = "Next Rank (" + (current + 1) + ")";
                lines = currentLines;
            }

            Column(pane, 20f, 310f, 168f, head, lines);
            // The next-rank column only appears below max rank and when there are next-rank lines.
            // A level of zero or less from NextRankLevel leaves out the "Reached at level" line.
            if (headNext != null && next.Count > 0)
            {
                var nextWithReach = new List<string>(next);
                int reach = SkillText.NextRankLevel(s);
                if (reach > 0)
                {
                    nextWithReach.Add("<color=#7fd36b><b>Reached at level " + reach + "</b></color>");
                }

                Column(pane, 196f, 310f, 168f, headNext, nextWithReach);
            }

            string footer = s.IsPassive
                ? "Works on its own once learned. Grows stronger as you level."
                : "Ranks up as you level. Drag onto your hotbar.";

            ZallarexUI.At(ZallarexUI.Text(pane, "Footer", footer, 11.5f, Skin.Dim,
                TMPro.TextAlignmentOptions.Center).rectTransform, 10f, 526f, 364f, 20f);
        }

        /// <summary>
        /// Draws one text column with a gold auto-sized header and the lines below it in a 190-tall
        /// box, with line labels tinted.
        /// </summary>
        static void Column(RectTransform pane, float x, float y, float w, string head, List<string> lines)
        {
            TMPro.TextMeshProUGUI h = ZallarexUI.Text(pane, "Head", head, 14f, Skin.Gold,
                TMPro.TextAlignmentOptions.Left);
            ZallarexUI.At(h.rectTransform, x, y, w, 22f);
            h.fontStyle = TMPro.FontStyles.Bold;
            h.enableWordWrapping = false;
            h.enableAutoSizing = true;
            h.fontSizeMin = 10f;
            h.fontSizeMax = 14f;

            var body = new StringBuilder();
            foreach (string line in lines)
            {
                // "Cost: 48 Eitr" reads better with the label colored: labels are everything
                // that ends in a colon but isn't inside a tag.
                string clean = SkillText.Strip(line);
                // A line is treated as "label: value" only when the raw line has a colon after its
                // first character, the tag-stripped text does too, and the line does not start
                // with a tag. "Cost: 48 Eitr" becomes a grey "Cost:" before " 48 Eitr", while a
                // line opening with a color tag is kept as it is.
                int colon = line.IndexOf(':');
                if (colon > 0 && clean.IndexOf(':') > 0 && !line.StartsWith("<"))
                {
                    body.Append("<color=#968c7c>" + line.Substring(0, colon + 1) + "</color>" +
                                line.Substring(colon + 1) + "\n");
                }
                else
                {
                    body.Append(line).Append('\n');
                }
            }

            // TrimEnd drops the newline after the last line.
            TMPro.TextMeshProUGUI l = ZallarexUI.Text(pane, "Lines", body.ToString().TrimEnd(),
                12.5f, Skin.TextColor, TMPro.TextAlignmentOptions.Left);
            ZallarexUI.At(l.rectTransform, x, y + 26f, w, 190f);
            l.lineSpacing = 6f;
            l.enableAutoSizing = true;
            l.fontSizeMin = 9f;
            l.fontSizeMax = 12.5f;
        }

        // A dark panel edged in bronze.
        internal static RectTransform Panel(RectTransform parent, string name,
            float x, float y, float w, float h)
        {
            Image panel = ZallarexUI.Img(parent, name, Skin.White, new Color(0.04f, 0.05f, 0.07f, 0.92f));
            ZallarexUI.At(panel.rectTransform, x, y, w, h);
            Border(panel.rectTransform, Skin.Bronze);
            return panel.rectTransform;
        }

        /// <summary>
        /// Adds four strips of thickness t along the edges of rt. Each strip's anchors stretch it
        /// along its edge, with a zero size on that axis, so the border follows rt's size.
        /// </summary>
        internal static void Border(RectTransform rt, Color color, float t = 2f)
        {
            ZallarexUI.Place(ZallarexUI.Img(rt, "EdgeT", Skin.White, color).rectTransform,
                new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(0.5f, 1f),
                Vector2.zero, new Vector2(0f, t));
            ZallarexUI.Place(ZallarexUI.Img(rt, "EdgeB", Skin.White, color).rectTransform,
                new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0.5f, 0f),
                Vector2.zero, new Vector2(0f, t));
            ZallarexUI.Place(ZallarexUI.Img(rt, "EdgeL", Skin.White, color).rectTransform,
                new Vector2(0f, 0f), new Vector2(0f, 1f), new Vector2(0f, 0.5f),
                Vector2.zero, new Vector2(t, 0f));
            ZallarexUI.Place(ZallarexUI.Img(rt, "EdgeR", Skin.White, color).rectTransform,
                new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(1f, 0.5f),
                Vector2.zero, new Vector2(t, 0f));
        }

        /// <summary>
        /// Draws a talents page: the header, tree chooser or rules text, the free-points board,
        /// Submit and two Reset buttons on the left, and the tree on the right. classTree switches
        /// every count and reset between the class tree and the spec trees.
        /// </summary>
        void BuildTalents(ZallarexClass c, bool classTree = false)
        {
            // Clamped on every build so a stale index never reaches TreeNames or the tree lookup.
            _tree = Mathf.Clamp(_tree, 0, Talents.TreeCount - 1);
            int total = classTree ? Talents.ClassTotalPoints(c) : Talents.TotalPoints(c);
            int spent = classTree ? Talents.ClassSpent(c) : Talents.Spent(c);
            int pending = Talents.PendingCount(c);

            TMPro.TextMeshProUGUI specHead = ZallarexUI.Text(_content, "SpecHead",
                classTree ? c.Name + " Tree" : "Specializations", 15f, Skin.Gold,
                TMPro.TextAlignmentOptions.Left);
            ZallarexUI.At(specHead.rectTransform, 86f, 214f, 240f, 22f);
            specHead.fontStyle = TMPro.FontStyles.Bold;

            // The spec trees to pick from; a class tree shows an account of its rules instead.
            if (classTree)
            {
                // The per-row requirement in the text is the figure for tier 2, the same
                // PointsForTier call BuildTree uses for its gate labels.
                TMPro.TextMeshProUGUI cap = ZallarexUI.Text(_content, "About",
                    "The " + c.Name + "'s own talents. You get a point at level 1 and another " +
                    "every level, separate from your spec talent points.\n\nRow 1 is open from " +
                    "the start; each row after it opens once you've spent " +
                    Talents.PointsForTier(2) + " more points in the rows above it. A node opens " +
                    "when one of the nodes linked above it is at full rank. Octagons are a " +
                    "choice: pick one of the two.", 13f,
                    Skin.TextColor, TMPro.TextAlignmentOptions.TopLeft);
                ZallarexUI.At(cap.rectTransform, 86f, 246f, 236f, 220f);
                cap.lineSpacing = 6f;
            }
            else
            {
                for (int i = 0; i < Talents.TreeCount; i++)
                {
                    int tree = i;
                    // One row per spec tree, 74 apart from y = 240; choosing one stores its index
                    // and rebuilds.
                    SpecRow.Create(_content, c, tree, tree == _tree, 78f, 240f + i * 74f,
                        () =>
                        {
                            _tree = tree;
                            Rebuild();
                        });
                }
            }

            // The free-point readout, done as a board.
            Image board = ZallarexUI.Img(_content, "PointsPanel", Skin.PointsPanel ?? Skin.Panel, Color.white);
            ZallarexUI.At(board.rectTransform, 88f, 486f, 230f, 96f);

            TMPro.TextMeshProUGUI boardLabel = ZallarexUI.Text(board.transform, "Label",
                classTree ? c.Name.ToUpperInvariant() + " POINTS" : "TALENT POINTS", 13f,
                Skin.Gold, TMPro.TextAlignmentOptions.Center);
            ZallarexUI.At(boardLabel.rectTransform, 0f, 8f, 230f, 18f);
            boardLabel.fontStyle = TMPro.FontStyles.Bold;

            // Free points are total minus spent, so a total of 12 with 9 spent shows 3.
            TMPro.TextMeshProUGUI pt = ZallarexUI.Text(board.transform, "Number",
                (total - spent).ToString(), 32f, Skin.Gold, TMPro.TextAlignmentOptions.Center);
            ZallarexUI.At(pt.rectTransform, 110f, 34f, 70f, 44f);
            pt.fontStyle = TMPro.FontStyles.Bold;

            var sb = new StringBuilder();
            if (classTree)
            {
                sb.Append("Spent in the " + c.Name + " tree: " + spent);
            }
            else if (total == 0)
            {
                sb.Append("Talent points start at level " + ZallarexConfig.TalentStartLevel.Value);
            }
            else
            {
                for (int i = 0; i < Talents.TreeCount; i++)
                {
                    // No separator before the first tree, a newline before the second and three
                    // spaces before later ones, giving for example "A: 3" and then "B: 0   C: 5".
                    sb.Append((i == 0 ? "" : i == 1 ? "\n" : "   ") +
                              c.TreeNames[i] + ": " + Talents.SpentInTree(c, i));
                }
            }

            if (pending > 0)
            {
                sb.Append("\n<color=#7fd36b><b>" + pending + " point" + (pending == 1 ? "" : "s") +
                          " not submitted</b></color>");
            }

            TMPro.TextMeshProUGUI spentTxt = ZallarexUI.Text(_content, "Spent", sb.ToString(),
                13f, Skin.Dim, TMPro.TextAlignmentOptions.Top);
            ZallarexUI.At(spentTxt.rectTransform, 78f, 594f, 250f, 76f);
            spentTxt.lineSpacing = 8f;

            // The handler reads the current class and pending count again at click time instead of
            // using the build-time values; with nothing pending it only shows a message, and
            // otherwise submission waits for the confirmation dialog.
            Button submit = ZallarexUI.MakeButton(_content, "Submit",
                pending > 0 ? "Submit (" + pending + ")" : "Submit", () =>
                {
                    ZallarexClass zallarexClass = Progress.Current;
                    int unsubmitted = Talents.PendingCount(zallarexClass);
                    if (unsubmitted <= 0)
                    {
                        Player.m_localPlayer?.Message(MessageHud.MessageType.Center,
                            "No new talent points to submit");
                        return;
                    }

                    ZallarexUI.Confirm?.Show("Submit talents?",
                        "Lock in " + unsubmitted + " talent point" + (unsubmitted == 1 ? "" : "s") + "?\n" +
                        "<size=15><color=#968c7c>Once submitted they can only be removed with a Reset.</color></size>",
                        "Submit", () => Talents.Submit(zallarexClass));
                }, 14f);
            ZallarexUI.At((RectTransform)submit.transform, 80f, 690f, 126f, 42f);
            // Without pending points the button is disabled, drawn in its unselected state and
            // labeled in dim text.
            ZallarexUI.ApplyStates(submit, Skin.BtnArt, pending > 0);
            submit.interactable = pending > 0;
            ZallarexUI.FitBorder((Image)submit.targetGraphic, 42f);
            TMPro.TextMeshProUGUI st = submit.GetComponentInChildren<TMPro.TextMeshProUGUI>();
            st.fontStyle = TMPro.FontStyles.Bold;
            st.color = pending > 0 ? Skin.Gold : Skin.Dim;

            // Adds one reset button for the given part at y = by, height h and the given font
            // size. On click: when nothing saved is in that part but points are pending, the
            // pending points are dropped at once without confirmation; when there is nothing at
            // all, a message is shown; otherwise a dialog states the cost and calls TryReset,
            // showing any failure text.
            void Reset(Talents.ResetPart part, float by, float h, float font)
            {
                int coins = Talents.ResetCost(Progress.Current, part);
                string label = part == Talents.ResetPart.All ? "Reset All" : "Reset";
                Button rst = ZallarexUI.MakeButton(_content,
                    part == Talents.ResetPart.All ? "ResetAll" : "Reset",
                    coins > 0 ? label + " (" + coins + ")" : label + " (free)",
                    () =>
                    {
                        ZallarexClass zallarexClass = Progress.Current;
                        // Counts points saved in this part, which is the condition for whether the
                        // click resets anything or only drops pending points.
                        int saved = Talents.SavedIn(zallarexClass, part);
                        if (saved == 0 && Talents.HasPending(zallarexClass))
                        {
                            // Nothing spent for real, only added since the last submit:
                            // undo that, for free, with no confirmation.
                            Talents.DiscardPending();
                            return;
                        }

                        if (saved == 0)
                        {
                            Player.m_localPlayer?.Message(MessageHud.MessageType.Center,
                                "No talent points spent");
                            return;
                        }

                        int cost = Talents.ResetCost(zallarexClass, part);
                        string what =
                            part == Talents.ResetPart.SpecTrees
                                ? "your spec tree points (" +
                                  string.Join(", ", zallarexClass.TreeNames, 0, Talents.TreeCount) + ")"
                                : part == Talents.ResetPart.ClassTree
                                    ? "your " + zallarexClass.Name + " tree points"
                                    : "all your talent points (spec trees and the " + zallarexClass.Name + " tree)";

                        string note = cost > 0
                            ? "Return " + what + " for <color=#ffd56a>" + cost + " coins</color>?"
                            : "Return " + what + "?\n" +
                              "<size=15><color=#968c7c>Free up to level " +
                              ZallarexConfig.FreeRespecLevel.Value + ".</color></size>";

                        if (Talents.HasPending(zallarexClass))
                        {
                            note += "\n<size=15><color=#968c7c>Points you haven't submitted are dropped too.</color></size>";
                        }

                        ZallarexUI.Confirm?.Show(
                            part == Talents.ResetPart.All ? "Reset all talents?" : "Reset talents?", note,
                            cost > 0 ? "Pay " + cost : "Reset", () =>
                            {
                                Talents.TryReset(zallarexClass, part, out string fail);
                                if (!string.IsNullOrEmpty(fail))
                                {
                                    Player.m_localPlayer?.Message(MessageHud.MessageType.Center, fail);
                                }
                            });
                    }, font);
                ZallarexUI.At((RectTransform)rst.transform, 210f, by, 126f, h);
                ZallarexUI.FitBorder((Image)rst.targetGraphic, h);
                rst.GetComponentInChildren<TMPro.TextMeshProUGUI>().fontStyle = TMPro.FontStyles.Bold;
                rst.gameObject.AddComponent<HoverTip>().Text = () =>
                {
                    string what = part == Talents.ResetPart.SpecTrees
                        ? "Resets your three spec trees. Your class tree stays."
                        : part == Talents.ResetPart.ClassTree
                            ? "Resets your class tree. Your spec trees stay."
                            : "Resets every talent: your class tree and all three spec " +
                              "trees.";
                    // The tip looks up the cost again each time it is built, so it follows level
                    // and spending changes without a rebuild.
                    int cost = Talents.ResetCost(Progress.Current, part);
                    return cost <= 0
                        ? what
                        : what + "\nCosts <color=#ffd56a>" + cost + " coins</color>.\n" +
                          "<color=#bfb59e>Points earned up to level " +
                          ZallarexConfig.FreeRespecLevel.Value +
                          " reset for free; each spent point after that costs " +
                          ZallarexConfig.RespecCostPerPoint.Value + ".</color>";
                };
            }

            // The first reset button covers the tree this page is about and sits beside Submit at
            // y = 690; Reset All sits below it, 34 tall with a smaller font.
            Reset(classTree ? Talents.ResetPart.ClassTree : Talents.ResetPart.SpecTrees, 690f, 42f, 13f);
            Reset(Talents.ResetPart.All, 738f, 34f, 12f);

            // The class tree is drawn from the Talents.ClassTree index, and the spec page from the
            // chosen _tree.
            BuildTree(c, classTree ? Talents.ClassTree : _tree);
        }

        void BuildTree(ZallarexClass c, int tree)
        {
            // The tree: this spec's full talent web, laid out on the tier grid it was authored
            // for, at a constant pace (ColStep/RowStep).
            RectTransform treePane = ZallarexUI.At(
                ZallarexUI.Rect("Tree", _content), 340f, 218f, 440f, 556f);
            // The mask clips the backdrop and the scroll content to the 440 by 556 pane.
            treePane.gameObject.AddComponent<RectMask2D>();
            // The fill goes in first so it draws behind the art rather than over it.
            ZallarexUI.Fill(ZallarexUI.Img(treePane, "Fill", Skin.White, new Color(0.030f, 0.030f, 0.040f), false).rectTransform);
            // Each tree has its own backdrop, scaled to the tree's width.
            Sprite bg = Skin.TalentBackground(c, tree);
            if (bg != null)
            {
                float w = 440f;
                // The backdrop is scaled to 440 wide with its aspect kept: a 1024 by 2048 image
                // becomes 880 tall. It is never shorter than 556 and is centered, so a taller
                // image is cropped top and bottom by the mask.
                float h = w * bg.rect.height / Mathf.Max(1f, bg.rect.width);
                ZallarexUI.Place(
                    ZallarexUI.Img(treePane, "Background", bg, new Color(0.45f, 0.45f, 0.45f)).rectTransform,
                    new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                    Vector2.zero, new Vector2(w, Mathf.Max(h, 556f)));
            }

            Border(treePane, Skin.Bronze);
            TMPro.TextMeshProUGUI treeTitle = ZallarexUI.Text(treePane, "Title",
                c.TreeNames[tree] + " Talent Tree", 18f, Skin.Gold,
                TMPro.TextAlignmentOptions.Center);
            ZallarexUI.At(treeTitle.rectTransform, 0f, 8f, 440f, 26f);
            treeTitle.fontStyle = TMPro.FontStyles.Bold;

            // Gathers this tree's nodes along with the deepest tier (at least 1) and the lowest
            // and highest column, which set the grid's height and horizontal centering.
            var nodes = new List<TalentDef>();
            int rows = 1;
            int minCol = int.MaxValue;
            int maxCol = 0;
            foreach (TalentDef t in c.Talents)
            {
                if (t.Tree == tree)
                {
                    nodes.Add(t);
                    rows = Mathf.Max(rows, t.Tier);
                    minCol = Mathf.Min(minCol, t.Column);
                    maxCol = Mathf.Max(maxCol, t.Column);
                }
            }

            // A tree with no nodes would leave minCol at int.MaxValue, which would wreck the
            // centering math, so it drops to 0.
            if (minCol == int.MaxValue)
            {
                minCol = 0;
            }

            // Each tree's grid is its own width, so it's centered on its own columns.
            const float gridWidth = 426f;
            // Offset that centers the used columns in the 426 grid. Columns 0..4 give (426 - 240 -
            // 52) / 2 = 67, and columns 1..3 give 127 - 60 = 67, so column 1 sits at 127 and the
            // block spans 127..299, centered on 213.
            float left = (gridWidth - (maxCol - minCol) * ColStep - NodeW) / 2f - minCol * ColStep;

            RectTransform holder = ZallarexUI.At(
                ZallarexUI.Rect("Scroll_tree" + tree, treePane), 2f, 38f, 436f, 516f);
            var scroll = holder.gameObject.AddComponent<ScrollRect>();

            RectTransform viewport = ZallarexUI.Fill(ZallarexUI.Rect("Viewport", holder));
            viewport.gameObject.AddComponent<RectMask2D>();
            Image viewportImage = viewport.gameObject.AddComponent<Image>();
            viewportImage.color = Color.clear;
            viewportImage.raycastTarget = true;

            RectTransform content = ZallarexUI.Rect("Nodes", viewport);
            content.anchorMin = new Vector2(0f, 1f);
            content.anchorMax = new Vector2(1f, 1f);
            content.pivot = new Vector2(0.5f, 1f);
            content.anchoredPosition = Vector2.zero;

            // Content is tall enough for the deepest tier plus 30 spare, and never shorter than
            // the 516 viewport: 6 tiers give 14 + 5 * 86 + 70 + 30 = 544.
            float treeHeight = GridTop + (rows - 1) * RowStep + NodeH + 30f;
            content.sizeDelta = new Vector2(0f, Mathf.Max(516f, treeHeight));

            scroll.viewport = viewport;
            scroll.content = content;
            scroll.horizontal = false;
            scroll.vertical = true;
            scroll.movementType = ScrollRect.MovementType.Clamped;

            WheelScroll.Add(scroll);

            // The same scrollbar the lists use, a little narrower.
            RectTransform barRect = ZallarexUI.Rect("ScrollBar", holder);
            barRect.anchorMin = new Vector2(1f, 0f);
            barRect.anchorMax = new Vector2(1f, 1f);
            barRect.pivot = new Vector2(1f, 0.5f);
            barRect.sizeDelta = new Vector2(8f, -8f);
            barRect.anchoredPosition = new Vector2(-2f, 0f);
            barRect.gameObject.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.55f);

            RectTransform handleArea = ZallarexUI.Fill(ZallarexUI.Rect("Sliding", barRect));
            RectTransform handle = ZallarexUI.Rect("Handle", handleArea);
            handle.anchorMin = Vector2.zero;
            handle.anchorMax = Vector2.one;
            handle.sizeDelta = Vector2.zero;
            Image handleImage = handle.gameObject.AddComponent<Image>();
            handleImage.color = new Color(0.85f, 0.65f, 0.3f, 0.95f);

            Scrollbar sbar = barRect.gameObject.AddComponent<Scrollbar>();
            sbar.handleRect = handle;
            sbar.targetGraphic = handleImage;
            sbar.direction = Scrollbar.Direction.BottomToTop;

            scroll.verticalScrollbar = sbar;
            scroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;
            var key = holder.gameObject.name;
            scroll.onValueChanged.AddListener(_ => ScrollPos[key] = scroll.verticalNormalizedPosition);

            // A gate line above each row past the first, with the points it takes to open.
            for (int tier = 2; tier <= rows; tier++)
            {
                int need = Talents.PointsForTier(tier);
                bool open = Talents.TierOpen(c, tier, tree);
                // The gate line sits 13 above the tier's node tops, and its label 15 above that;
                // tier 2's line is at 14 + 86 - 13 = 87.
                float gateY = GridTop + (tier - 1) * RowStep - 13f;
                ZallarexUI.At(ZallarexUI.Img(content, "Gate" + tier, Skin.White,
                        open ? new Color(0.75f, 0.6f, 0.3f, 0.35f) : new Color(0.6f, 0.3f, 0.25f, 0.45f)).rectTransform,
                    10f, gateY, gridWidth - 20f, 1f);
                TMPro.TextMeshProUGUI gate = ZallarexUI.Text(content, "GateText" + tier, need + " points", 11f,
                    open ? new Color(0.75f, 0.65f, 0.45f) : Skin.Bad, TMPro.TextAlignmentOptions.Right);
                ZallarexUI.At(gate.rectTransform, gridWidth - 70f, gateY - 15f, 58f, 14f);
                gate.fontStyle = TMPro.FontStyles.Bold;
            }

            // One link per prerequisite, drawn first so the nodes sit on top of them.
            var shown = Talents.Shown(c);
            var byId = new Dictionary<string, TalentDef>();
            foreach (TalentDef t in nodes)
            {
                // Only this tree's nodes are indexed, so a parent in another tree is skipped when
                // links are drawn.
                byId[t.Id] = t;
            }

            // Top-left corner of a node inside the scroll content, with y measured downward from
            // the top.
            Vector2 NodePos(TalentDef t) => new Vector2(left + t.Column * ColStep,
                GridTop + (t.Tier - 1) * RowStep);

            // Each link is drawn once per pair.
            var drawn = new HashSet<string>();
            foreach (TalentDef t in nodes)
            {
                // Both nodes of a choice map to the same key, so several links between the same
                // pair of choice or plain nodes collapse into one line.
                string to = t.Choice != null ? "choice:" + t.Choice : t.Id;
                foreach (string pid in t.ParentIds)
                {
                    if (!byId.TryGetValue(pid, out var parent))
                    {
                        continue;
                    }

                    string from = parent.Choice != null ? "choice:" + parent.Choice : parent.Id;
                    if (!drawn.Add(from + ">" + to))
                    {
                        continue;
                    }

                    // The line is bright once the node it hangs below is taken: a choice is
                    // one requirement, with its two nodes sharing the one line.
                    bool met = shown.TryGetValue(parent.Id, out int pr) && pr >= parent.MaxRank;
                    if (!met && parent.Choice != null)
                    {
                        foreach (TalentDef o in nodes)
                        {
                            if (o.Choice == parent.Choice && shown.TryGetValue(o.Id, out int r)
                                                          && r >= o.MaxRank)
                            {
                                met = true;
                                break;
                            }
                        }
                    }

                    Link(content, NodePos(parent), NodePos(t), met);
                }
            }

            // A choice's two nodes share one node on the tree.
            var seenChoice = new HashSet<string>();
            foreach (TalentDef t in nodes)
            {
                if (!string.IsNullOrEmpty(t.Choice))
                {
                    if (!seenChoice.Add(t.Choice))
                    {
                        continue;
                    }

                    var pair = new List<TalentDef>();
                    foreach (TalentDef o in nodes)
                    {
                        if (o.Choice == t.Choice)
                        {
                            pair.Add(o);
                        }
                    }

                    TalentNode.CreateChoice(content, c, pair, NodePos(t));
                }
                else
                {
                    TalentNode.Create(content, c, t, NodePos(t));
                }
            }

            // The layout is forced before the saved position is applied, in the same way
            // RestoreScroll does for the lists.
            LayoutRebuilder.ForceRebuildLayoutImmediate(content);
            scroll.verticalNormalizedPosition = ScrollPos.TryGetValue(key, out float p) ? p : 1f;
        }

        // A straight run of the game's connector when the two are in line, or a plain drawn
        // line for a diagonal.
        static void Link(RectTransform parent, Vector2 from, Vector2 to, bool met)
        {
            var metColor = new Color(1f, 0.85f, 0.45f);
            var idleColor = new Color(0.50f, 0.45f, 0.40f, 0.75f);
            Color color = met ? metColor : idleColor;

            // A vertical link uses the connector art when the two nodes are within one unit
            // horizontally and the art is loaded. It runs from 8 above the parent's bottom to 8
            // below the child's top, is 14 wide centered on the node, and is at least 4 tall. A
            // lit link keeps the art's own colors, while an idle one is tinted.
            if (Mathf.Abs(from.x - to.x) < 1f && Skin.ConnectorV != null)
            {
                float y0 = from.y + NodeH - 8f;
                float y1 = to.y + 8f;
                ZallarexUI.At(ZallarexUI.Img(parent, "Link", Skin.ConnectorV,
                    met ? Color.white : color).rectTransform,
                    from.x + NodeW / 2f - 7f, y0, 14f,
                    Mathf.Max(4f, y1 - y0));
                return;
            }

            // A diagonal line runs from 10 above the parent's bottom center to 10 below the
            // child's top center, with y negated because the line is anchored at the top-left
            // corner where y points up. Parent (67, 14) and child (127, 100) give a = (93, -74)
            // and b = (153, -110).
            var a = new Vector2(from.x + NodeW / 2f, -(from.y + NodeH - 10f));
            var b = new Vector2(to.x + NodeW / 2f, -(to.y + 10f));

            RectTransform seg = ZallarexUI.Img(parent, "Link", Skin.White, color).rectTransform;
            Vector2 corner = new Vector2(0f, 1f);
            seg.anchorMax = corner;
            seg.anchorMin = corner;
            // With the pivot at the left middle, the segment is set to the line's length and
            // rotated about its start: d = (60, -36) gives about 70 units long at about -31
            // degrees, and lit lines are 4 thick, idle ones 3.
            seg.pivot = new Vector2(0f, 0.5f);
            Vector2 d = b - a;
            seg.anchoredPosition = a;
            seg.sizeDelta = new Vector2(d.magnitude, met ? 4f : 3f);
            seg.localRotation = Quaternion.Euler(0f, 0f, Mathf.Atan2(d.y, d.x) * Mathf.Rad2Deg);
        }
    }
}
