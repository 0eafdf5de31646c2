/*
 * Supplies the sprites and colours the mod's UI draws with, plus three small UI pieces built on
 * them: a yes/no dialog, a cursor tooltip and a one-time class prompt. Skin.Load fills the shared
 * sprite fields from loose files in an ArtOverride folder beside the plugin, from embedded
 * resources, or from boxes and gradients drawn in code. The on-demand getters cache each result by
 * file or name, including a null for art that is not found. ConfirmDialog and Tooltip are each
 * built once under a root transform, start hidden, and are then shown and hidden by callers.
 * ClassPrompt.Tick runs every frame from the UI ticker and opens the class choice once per
 * character.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ZallaRex.UI
{
    /// <summary>
    /// Static store of sprites and colours; the sprite fields stay null until Load runs.
    /// </summary>
    internal static class Skin
    {
        internal static Sprite White;
        internal static Sprite Panel;     // stone panel with a gold edge
        internal static Sprite Window;    // the large frame behind the class book
        internal static Sprite Button;
        internal static Sprite Slot;
        internal static Sprite SlotFrame; // gold frame around the selected slot
        internal static Sprite Tab;
        internal static Sprite TabActive;
        internal static Sprite Node;
        internal static Sprite NodeFrame;     // talent node selection frame

        internal static Sprite Grip, Handle;  // hot bar drag dots and its handle edge
        internal static Sprite Bar, BarFill;  // progress bar
        internal static Sprite Close, Gear;   // close and settings
        internal static Sprite WindowFrame, PointsPanel, ConnectorV, TalentBgDefault;
        internal static Sprite HudTop, HudBar2, ConvictionFrame, ConvictionPip, ConvictionPipEmpty;
        internal static Sprite HudHp, HudEitr, HudStam;

        private static readonly Dictionary<string, Sprite> _emblems = new Dictionary<string, Sprite>();
        /// <summary>
        /// For a class with Id "Ranger" this looks for hud_symbol_ranger.png. A missing file is
        /// stored as null, so it is searched for only once, and the class's own Icon is returned
        /// instead. Load clears this cache.
        /// </summary>
        internal static Sprite HudEmblem(ZallarexClass c)
        {
            if (c == null) return null;
            string f = "hud_symbol_" + c.Id.ToLowerInvariant() + ".png";
            if (!_emblems.TryGetValue(f, out Sprite s)) _emblems[f] = s = Art(f);
            return s ?? c.Icon;
        }
        // Per-class talent background. Falls back to the shared talent background when the
        // class has no art of its own.
        private static readonly Dictionary<string, Sprite> _bgs = new Dictionary<string, Sprite>();
        internal static Sprite TalentBackground(ZallarexClass c, int tree)
        {
            // Tree is zero-based but the file number is one-based: tree 0 of class "Ranger" reads
            // talent_bg_ranger_1.png. A null result is cached as well, and Load clears the cache.
            string f = $"talent_bg_{c.Id.ToLowerInvariant()}_{tree + 1}.png";
            if (!_bgs.TryGetValue(f, out Sprite s)) _bgs[f] = s = Art(f);
            return s ?? TalentBgDefault;
        }

        /// <summary>
        /// Shared text and accent colours as 0..1 RGB with full alpha.
        /// </summary>
        internal static readonly Color TextColor = new Color(0.96f, 0.90f, 0.78f);
        internal static readonly Color Gold = new Color(1f, 0.82f, 0.40f);
        internal static readonly Color Dim = new Color(0.62f, 0.58f, 0.50f);
        internal static readonly Color Bronze = new Color(0.47f, 0.31f, 0.14f);
        internal static readonly Color Good = new Color(0.47f, 0.78f, 0.43f);
        internal static readonly Color Bad = new Color(0.82f, 0.45f, 0.33f);

        /// <summary>
        /// Arrays of state art built by States, indexed by the N..Locked constants below; an entry
        /// is null when its art is not found.
        /// </summary>
        internal static Sprite[] TabArt, ListArt, SpecArt, BtnArt, CloseArt, SlotArt, IconFrameArt, NodeArt,
            RoundArt, OctArt;
        internal static Sprite MaskRound, MaskOct;
        private static readonly Dictionary<string, Sprite> _np = new Dictionary<string, Sprite>();

        /// <summary>
        /// Caches np_{name}.png by name, storing null for missing art so the folder and resources
        /// are searched only once.
        /// </summary>
        internal static Sprite Np(string name)
        {
            if (_np.TryGetValue(name, out Sprite s)) return s;
            s = Art("np_" + name + ".png");
            _np[name] = s;
            return s;
        }
        private static readonly Dictionary<string, Sprite> _skillIcons = new Dictionary<string, Sprite>();
        // A hand drawn icon for a talent, skill_{key}.png. Returns null when there is no art for it.
        internal static Sprite SkillIcon(string key)
        {
            // A null or empty key returns null without a lookup; a missing file is cached as null,
            // so it is searched for only once.
            if (string.IsNullOrEmpty(key)) return null;
            if (_skillIcons.TryGetValue(key, out Sprite s)) return s;
            s = Art("skill_" + key + ".png");
            _skillIcons[key] = s;
            return s;
        }

        private static readonly Dictionary<string, Sprite> _pathIcons = new Dictionary<string, Sprite>();
        // The icon for a weapon path, path_{key}.png. Returns null when there is no art.
        internal static Sprite PathIcon(string key)
        {
            // Same caching as SkillIcon: empty keys short-circuit and a missing file is remembered
            // as null.
            if (string.IsNullOrEmpty(key)) return null;
            if (_pathIcons.TryGetValue(key, out Sprite s)) return s;
            s = Art("path_" + key + ".png");
            _pathIcons[key] = s;
            return s;
        }

        /// <summary>
        /// Normal, hover, selected, pressed, disabled and locked, in the order States fills the
        /// arrays; only NodeArt, RoundArt and OctArt are long enough for Locked.
        /// </summary>
        internal const int N = 0, H = 1, S = 2, P = 3, D = 4, Locked = 5;
        /// <summary>Art from the override folder first, then from the embedded resources. A .png
        /// that is not found is also looked for as a .jpg of the same name.</summary>
        private static Sprite Art(string file, Vector4 border = default)
        {
            // For "tab_normal.png" the search order is ArtOverride/tab_normal.png,
            // ArtOverride/tab_normal.jpg, embedded UI.tab_normal.png, then embedded
            // UI.tab_normal.jpg. A file with any other extension gets no .jpg fallback.
            string jpg = file.EndsWith(".png", StringComparison.OrdinalIgnoreCase) ? Path.ChangeExtension(file, ".jpg") : null;
            Sprite disk = Load(file, border) ?? (jpg != null ? Load(jpg, border) : null);
            // Unity's object truth test, so a null sprite falls through to the embedded resources.
            if (disk) return disk;
            // Embedded resource names carry a "UI." prefix before the file name.
            Texture2D tex = GameData.EmbeddedTexture("UI." + file) ?? (jpg != null ? GameData.EmbeddedTexture("UI." + jpg) : null);
            if (tex == null) return null;
            tex.filterMode = FilterMode.Bilinear;
            return GameData.MakeSprite(tex, file, border);
        }
        /// <summary>
        /// Draws a vertical gradient from bottom to top, used as the fallback XP bar fill.
        /// </summary>
        private static Sprite MakeGradient(int w, int h, Color top, Color bottom)
        {
            Texture2D tex = new Texture2D(w, h, TextureFormat.RGBA32, false) { filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++) tex.SetPixel(x, y, Color.Lerp(bottom, top, (float)y / (h - 1)));
            tex.Apply();
            return GameData.MakeSprite(tex, "zallarex_gradient");
        }

        /// <summary>
        /// Rebuilds every shared sprite field, and clears the emblem and talent background caches
        /// so their later lookups read the art again.
        /// </summary>
        internal static void Load()
        {
            // Not art: decided in code.
            White = MakeBox(8, 8, Color.white, Color.white, 0);
            _bgs.Clear();
            // This order puts each state at its N, H, S, P and D index.
            string[] state = { "normal", "hover", "selected", "pressed", "disabled" };
            // Borders are left, bottom, right, top, so 56 pixels at each side stay unstretched
            // while the art stretches freely in height.
            ListArt = States("list_item_", new Vector4(56, 0, 56, 0), state);
            SpecArt = States("spec_row_", new Vector4(56, 0, 56, 0), state);
            BtnArt = States("button_", new Vector4(22, 0, 22, 0), state);
            SlotArt = States("slot_", default, state);
            IconFrameArt = States("icon_frame_", default, state);
            NodeArt = States("talent_node_", default, "normal", "hover", "selected", "pressed", "disabled", "locked");
            RoundArt = States("talent_round_", default, "normal", "hover", "selected", "pressed", "disabled", "locked");
            OctArt = States("talent_oct_", default, "normal", "hover", "selected", "pressed", "disabled", "locked");
            MaskRound = Art("talent_mask_round.png");
            MaskOct = Art("talent_mask_oct.png");
            // Selected art fills both the S and P slots, so a pressed tab shows as selected; close
            // buttons below likewise reuse their pressed art for S.
            TabArt = States("tab_", new Vector4(30, 0, 30, 0), "normal", "hover", "selected", "selected", "disabled");
            CloseArt = States("close_", default, "normal", "hover", "pressed", "pressed", "disabled");
            WindowFrame = Art("window_frame.png");
            PointsPanel = Art("talent_points_panel.png");
            ConnectorV = Art("connector_v.png");
            TalentBgDefault = Art("talent_bg.png");
            HudTop = Art("hud_top.png");
            HudBar2 = Art("hud_bar2.png");
            ConvictionFrame = Art("conviction_frame.png");
            ConvictionPip = Art("conviction_pip.png");
            ConvictionPipEmpty = Art("conviction_pip_empty.png");
            HudHp = Art("hud_hp_fill.png");
            HudEitr = Art("hud_eitr_fill.png");
            HudStam = Art("hud_stam_fill.png");
            _emblems.Clear();

            // Window and Panel come only from the override folder, never from embedded art, and
            // otherwise fall back to a box drawn in code.
            Window = Load("window.png", new Vector4(24, 24, 24, 24))
                     ?? MakeBox(64, 64, new Color(0.11f, 0.09f, 0.07f, 0.96f), new Color(0.55f, 0.43f, 0.24f), 3);
            Panel = Load("panel.png", new Vector4(12, 12, 12, 12))
                    ?? MakeBox(32, 32, new Color(0.17f, 0.14f, 0.11f, 0.95f), new Color(0.36f, 0.29f, 0.18f), 2);

            // The drawn fallbacks apply only when the normal state art is missing, so the other
            // state entries may still be null.
            Button = BtnArt[N] ?? MakeBox(32, 32, new Color(0.30f, 0.23f, 0.15f, 1f), new Color(0.65f, 0.50f, 0.28f), 2);

            Slot = SlotArt[N] ?? MakeBox(32, 32, new Color(0f, 0f, 0f, 0.55f), new Color(0.45f, 0.37f, 0.24f), 2);

            SlotFrame = Load("slot_frame.png", new Vector4(8, 8, 8, 8))
                        ?? MakeBox(32, 32, Color.clear, new Color(1f, 0.85f, 0.45f), 2);

            Tab = TabArt[N] ?? MakeBox(32, 32, new Color(0.18f, 0.14f, 0.10f, 1f), new Color(0.42f, 0.33f, 0.20f), 2);
            TabActive = TabArt[S] ?? MakeBox(32, 32, new Color(0.36f, 0.27f, 0.16f, 1f), new Color(0.85f, 0.66f, 0.34f), 2);

            // Node and NodeFrame are always drawn in code; the frame has a clear fill and a white
            // 3 pixel edge, so an Image colour decides its tint.
            Node = MakeBox(32, 32, new Color(0f, 0f, 0f, 0.6f), new Color(0.35f, 0.30f, 0.22f), 2);

            NodeFrame = MakeBox(32, 32, Color.clear, Color.white, 3);

            Grip = Load("hotbar_grip.png") ?? MakeBox(16, 16, new Color(0.85f, 0.66f, 0.34f, 0.9f), new Color(0.30f, 0.22f, 0.12f), 2);
            Handle = Load("hotbar_handle.png", new Vector4(8, 8, 8, 8)) ?? MakeBox(32, 16, new Color(0.30f, 0.23f, 0.15f, 0.9f), new Color(0.85f, 0.66f, 0.34f), 2);
            Bar = Load("xp_bar.png", new Vector4(6, 6, 6, 6)) ?? MakeBox(32, 12, new Color(0.06f, 0.05f, 0.04f, 1f), new Color(0.59f, 0.39f, 0.16f), 2);
            // The fallback fill is 4 by 16, lighter at the top and darker at the bottom.
            BarFill = Load("xp_fill.png", new Vector4(4, 4, 4, 4)) ?? MakeGradient(4, 16, new Color(0.98f, 0.67f, 0.24f), new Color(0.75f, 0.43f, 0.12f));
            // Gear has no drawn fallback and stays null without override art.
            Close = CloseArt[N] ?? Load("close.png");
            Gear = Load("gear.png");
        }

        /// <summary>
        /// The ArtOverride folder beside the plugin's own assembly; without a directory the path
        /// becomes relative.
        /// </summary>
        private static string Folder =>
            Path.Combine(Path.GetDirectoryName(typeof(Skin).Assembly.Location) ?? "", "ArtOverride");

        /// <summary>
        /// Reads only from the override folder. A missing file returns null, and any read or decode
        /// exception is logged as a warning and also returns null, so the callers' fallbacks take
        /// over.
        /// </summary>
        private static Sprite Load(string file, Vector4 border = default)
        {
            try
            {
                string path = Path.Combine(Folder, file);
                if (!File.Exists(path)) return null;
                Texture2D tex = GameData.LoadTexture(File.ReadAllBytes(path), file);
                if (tex == null) return null;
                tex.filterMode = FilterMode.Bilinear;
                return GameData.MakeSprite(tex, file, border);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("UI art " + file + ": " + e.Message);
                return null;
            }
        }
        /// <summary>
        /// Point filtering keeps the drawn edge sharp when scaled. With edgePx 2 in a 32 by 32 box,
        /// pixels in columns and rows 0-1 and 30-31 take the edge colour and the rest the fill.
        /// </summary>
        private static Sprite MakeBox(int w, int h, Color fill, Color edge, int edgePx)
        {
            Texture2D tex = new Texture2D(w, h, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp };
            Color[] px = new Color[w * h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    px[y * w + x] = (x < edgePx || y < edgePx || x >= w - edgePx || y >= h - edgePx) ? edge : fill;
            tex.SetPixels(px);
            tex.Apply();
            // The nine-slice border is one pixel wider than the edge, and at least 2: edgePx 2
            // gives 3, edgePx 0 gives 2.
            float slice = Mathf.Max(edgePx + 1, 2);
            return GameData.MakeSprite(tex, "zallarex_box", new Vector4(slice, slice, slice, slice));
        }
        private static Sprite[] States(string prefix, Vector4 border, params string[] names)
        {
            // One entry per name, in the order given, with each file looked up through Art with
            // the same border.
            Sprite[] a = new Sprite[names.Length];
            for (int i = 0; i < names.Length; i++) a[i] = Art(prefix + names[i] + ".png", border);
            return a;
        }
    }

    /// <summary>Yes/no popup over a dimming veil.</summary>
    internal sealed class ConfirmDialog : MonoBehaviour
    {
        private TextMeshProUGUI _title, _body, _yesLabel, _noLabel;
        private Action _onNo, _onYes;

        /// <summary>
        /// The component sits on the veil, so the veil's own active flag is the open state.
        /// </summary>
        internal bool IsOpen => gameObject.activeSelf;

        internal static ConfirmDialog Create(RectTransform root)
        {
            // A full-screen dimming image that holds the dialog; the panel, title, body and
            // buttons are all its children.
            Image veil = ZallarexUI.Img(root, "ZallaRex_Confirm", Skin.White, new Color(0f, 0f, 0f, 0.55f), true);
            ZallarexUI.Fill(veil.rectTransform, 0f);
            ConfirmDialog d = veil.gameObject.AddComponent<ConfirmDialog>();

            Image box = ZallarexUI.Img(veil.transform, "Panel", Skin.White, new Color(0.04f, 0.05f, 0.07f, 0.97f), true);
            // A 500 by 240 panel centred on screen and raised 40 units.
            ZallarexUI.Place(box.rectTransform, new Vector2(.5f, .5f), new Vector2(.5f, .5f), new Vector2(.5f, .5f), new Vector2(0f, 40f), new Vector2(500f, 240f));
            BookWindow.Border(box.rectTransform, new Color(.75f, .50f, .20f), 2f);
            d._title = ZallarexUI.Text(box.transform, "Title", "", 26, Skin.Gold, TextAlignmentOptions.Center);
            d._title.fontStyle = FontStyles.Bold;
            ZallarexUI.Place(d._title.rectTransform, new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(.5f, 1f), new Vector2(0f, -18f), new Vector2(-40f, 36f));
            d._body = ZallarexUI.Text(box.transform, "Body", "", 18, Skin.TextColor, TextAlignmentOptions.Center);
            ZallarexUI.Place(d._body.rectTransform, new Vector2(0f, 0f), new Vector2(1f, 1f), new Vector2(.5f, .5f), new Vector2(0f, 6f), new Vector2(-50f, -130f));

            // The two buttons sit 95 units either side of the centre, 22 above the panel's bottom
            // edge.
            Button yes = ZallarexUI.MakeButton(box.transform, "Confirm", "Confirm", () => d.Answer(true), 19f);
            ZallarexUI.Place((RectTransform)yes.transform, new Vector2(.5f, 0f), new Vector2(.5f, 0f), new Vector2(.5f, 0f), new Vector2(-95f, 22f), new Vector2(170f, 44f));
            // The labels are kept so Show can rename the buttons for each question.
            d._yesLabel = yes.GetComponentInChildren<TextMeshProUGUI>();
            Button no = ZallarexUI.MakeButton(box.transform, "Cancel", "Cancel", () => d.Answer(false), 19f);
            ZallarexUI.Place((RectTransform)no.transform, new Vector2(.5f, 0f), new Vector2(.5f, 0f), new Vector2(.5f, 0f), new Vector2(95f, 22f), new Vector2(170f, 44f));
            d._noLabel = no.GetComponentInChildren<TextMeshProUGUI>();

            // Built hidden; nothing shows until Show is called.
            veil.gameObject.SetActive(false);
            return d;
        }

        /// <summary>
        /// Replaces any callbacks from a previous question that was still open.
        /// </summary>
        internal void Show(string title, string body, string confirmLabel, Action onYes, string cancelLabel = "Cancel", Action onNo = null)
        {
            _title.text = title;
            _body.text = body;
            if (_yesLabel) _yesLabel.text = confirmLabel;
            if (_noLabel) _noLabel.text = cancelLabel;
            _onYes = onYes;
            _onNo = onNo;
            // Moves the veil to the end of its siblings so it draws above the other windows under
            // the same root.
            transform.SetAsLastSibling();
            // Hide with a null owner hides the tooltip whoever owns it, so no tooltip floats over
            // the veil.
            ZallarexUI.Tip?.Hide(null);
            gameObject.SetActive(true);
        }

        /// <summary>Closes as a cancel: runs the no callback, never the yes one.</summary>
        internal void Close()
        {
            // Callbacks are cleared and the dialog hidden before the no callback runs, so a
            // callback that calls Show again keeps its new callbacks and stays open.
            Action no = _onNo;
            _onYes = null;
            _onNo = null;
            gameObject.SetActive(false);
            if (no != null) no();
        }

        private void Answer(bool yes)
        {
            // Only one of the two callbacks runs, and both are cleared first for the same reason
            // as in Close.
            Action yesCb = _onYes, noCb = _onNo;
            _onYes = null;
            _onNo = null;
            gameObject.SetActive(false);
            if (yes) { if (yesCb != null) yesCb(); }
            else if (noCb != null) noCb();
        }
    }

    /// <summary>Follows the cursor and shows the text its owner gives it.</summary>
    internal sealed class Tooltip : MonoBehaviour
    {
        private RectTransform _rt;
        private TextMeshProUGUI _text;
        /// <summary>
        /// Whoever last called Show; Hide with a different owner leaves the tooltip up.
        /// </summary>
        private object _owner;

        internal static Tooltip Create(RectTransform root)
        {
            Image bg = ZallarexUI.Img(root, "Tooltip", Skin.Panel, Color.white, false);
            Tooltip t = bg.gameObject.AddComponent<Tooltip>();
            t._rt = bg.rectTransform;
            // Top-left pivot with a bottom-left anchor, so anchoredPosition is the top-left corner
            // measured from the root's bottom-left.
            t._rt.pivot = new Vector2(0f, 1f);
            t._rt.anchorMin = t._rt.anchorMax = new Vector2(0f, 0f);
            // Width stays at 380 while the size fitter sets the height to the text's preferred
            // height plus 20 units of padding.
            VerticalLayoutGroup vg = bg.gameObject.AddComponent<VerticalLayoutGroup>();
            vg.padding = new RectOffset(12, 12, 10, 10);
            vg.childControlWidth = vg.childControlHeight = vg.childForceExpandWidth = true;
            vg.childForceExpandHeight = false;
            ContentSizeFitter f = bg.gameObject.AddComponent<ContentSizeFitter>();
            f.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            t._rt.sizeDelta = new Vector2(380f, 100f);
            t._text = ZallarexUI.Text(bg.transform, "Text", "", 17, Skin.TextColor, TextAlignmentOptions.Left);
            bg.gameObject.SetActive(false);
            return t;
        }

        internal void Show(object owner, string text)
        {
            _owner = owner;
            _text.text = text;
            gameObject.SetActive(true);
            transform.SetAsLastSibling();
            Follow();
        }

        /// <summary>
        /// A hide from an element that no longer owns the tooltip is ignored, so moving from one
        /// hovered element to another does not close the new tip.
        /// </summary>
        internal void Hide(object owner = null) { if (owner == null || owner == _owner) { _owner = null; gameObject.SetActive(false); } }

        /// <summary>
        /// Runs only while the tooltip is active, so it tracks the cursor each frame it is shown.
        /// </summary>
        private void Update() { Follow(); }
        private void Follow()
        {
            if (!ZallarexUI.Root) return;
            Vector2 local;
            // A null camera suits a screen-space overlay canvas; the local point is relative to
            // the root's pivot.
            RectTransformUtility.ScreenPointToLocalPointInRectangle(ZallarexUI.Root, UnityInput.Current.mousePosition, null, out local);
            Vector2 size = ZallarexUI.Root.rect.size;
            // Half the root size moves the origin to the bottom-left for a centred root pivot,
            // then the tip sits 18 right of and 18 below the cursor.
            Vector2 target = local + size * 0.5f + new Vector2(18f, -18f);
            // Flips to the left of the cursor when it would run off the right. On a 1920 wide root
            // with the cursor at x 1800 and a 380 wide tip, 1818 + 380 overflows, so x becomes
            // 1818 - 380 - 36 = 1402 and the right edge ends 18 left of the cursor.
            if (target.x + _rt.rect.width > size.x) target.x = target.x - _rt.rect.width - 36f;
            // If the bottom would go below the screen, the tip is lifted so its bottom sits 4
            // units above the bottom edge.
            if (target.y - _rt.rect.height < 0f) target.y = _rt.rect.height + 4f;
            _rt.anchoredPosition = target;
        }
    }

    /// <summary>Opens the class choice once for a player without a class, after they have stood
    /// on the ground for a few seconds with no menu or text input in the way.</summary>
    internal static class ClassPrompt
    {
        /// <summary>
        /// The character the prompt is finished with, whether it was shown or the character already
        /// had a class.
        /// </summary>
        private static Player _shownFor;
        /// <summary>
        /// Negative means the grounded timer is not running.
        /// </summary>
        private static float _groundedSince = -1f;
        private const float Delay = 3f;

        internal static void Tick()
        {
            Player p = Player.m_localPlayer;
            // With no local player both fields reset, so the next character gets its own prompt.
            if (!p) { _shownFor = null; _groundedSince = -1f; return; }
            // Done with this character.
            if (p == _shownFor) return;
            // Already has a class: nothing to offer.
            if (Progress.Current != null) { _shownFor = p; return; }
            // Any blocker, including leaving the ground, restarts the timer, so the delay must
            // pass without a break.
            if (p.IsDead() || p.InIntro() || p.IsTeleporting() || p.InCutscene() ||
                !p.IsOnGround() || ZallarexUI.AnyWindowOpen ||
                Menu.IsVisible() || Minimap.IsOpen() || InventoryGui.IsVisible() ||
                (Chat.instance && Chat.instance.HasFocus()) || Console.IsVisible() || TextInput.IsVisible())
            { _groundedSince = -1f; return; }
            // The first clear frame only starts the timer; the window opens once Delay seconds
            // have passed since then.
            if (_groundedSince < 0f) { _groundedSince = Time.time; return; }
            if (Time.time - _groundedSince < Delay) return;
            _shownFor = p;
            ZallarexUI.OpenClassChoice();
            // Names the configured book key in the message, or "K" when the config entry does not
            // exist.
            string key = ZallarexConfig.BookKey != null ? ZallarexConfig.BookKey.Value.ToString() : "K";
            p.Message(MessageHud.MessageType.TopLeft, "Choose your class. If you close this menu, press " + key + " to open it again.");
        }
    }
}
