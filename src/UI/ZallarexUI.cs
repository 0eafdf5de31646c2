using BepInEx.Configuration;
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ZallaRex.UI
{
    internal static class ZallarexUI
    {
        internal static Canvas Canvas;
        internal static RectTransform Root;
        internal static TMP_FontAsset Font;
        internal static Hotbar[] Bars = new Hotbar[2];
        internal static ConvictionBar Conviction;
        internal static BookWindow Book;
        internal static ClassChoiceWindow ClassChoice;
        internal static EnchantWindow Enchant;
        internal static Tooltip Tip;
        internal static ConfirmDialog Confirm;
        internal static bool CapturingKey;          // true while binding a slot's key
        internal static bool FakeBold;              // no bold TMP font loaded - render text bold

        internal static bool AnyWindowOpen => (Book != null && Book.IsOpen) ||
                                              (ClassChoice != null && ClassChoice.IsOpen) ||
                                              (Confirm != null && Confirm.IsOpen) ||
                                              PartyPicker.IsOpen ||
                                              (Enchant != null && Enchant.IsOpen);

        /// <summary>
        /// Returns early while a canvas exists. A destroyed canvas compares equal to null in Unity,
        /// so the UI is rebuilt. If a step throws, the pieces built so far stay.
        /// </summary>
        internal static void Build(Hud hud)
        {
            if (Canvas != null) return;
            // Drops references left over from a previous, destroyed canvas before anything new is
            // created.
            Bars = new Hotbar[2]; Conviction = null; Book = null; ClassChoice = null; Enchant = null; Tip = null; Confirm = null; CapturingKey = false;
            try
            {
                Skin.Load();
                Font = FindFont();

                // One ScreenSpaceOverlay canvas for all of ZallaRex's UI.
                var go = new GameObject("ZallaRex_UI", typeof(RectTransform));
                Canvas = go.AddComponent<Canvas>();
                Canvas.renderMode = RenderMode.ScreenSpaceOverlay;
                Canvas.sortingOrder = 30;
                var scaler = go.AddComponent<CanvasScaler>();
                scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
                scaler.referenceResolution = new Vector2(1920f, 1080f);
                // Scales by height only. At 2560x1440 every element is 1440/1080 = 1.33 times its
                // reference size, whatever the width.
                scaler.matchWidthOrHeight = 1f;
                go.AddComponent<GraphicRaycaster>();
                Root = (RectTransform)go.transform;

                // Exactly two hotbars, matching the two-slot Bars array and the two config entries
                // reset in ResetBars.
                Bars[0] = Hotbar.Create(Root, 0);
                Bars[1] = Hotbar.Create(Root, 1);
                Book = BookWindow.Create(Root);
                ClassChoice = ClassChoiceWindow.Create(Root);
                Enchant = EnchantWindow.Create(Root);
                Confirm = ConfirmDialog.Create(Root);
                Tip = Tooltip.Create(Root);
                go.AddComponent<UiTicker>();
                PartyFrames.Create(Root);
                BossTimer.Create(Root);
                Conviction = ConvictionBar.Create(Root);
                Nameplates.Create();
            }
            catch (Exception e) { Plugin.Log.LogError("UI: " + e); }
        }

        internal static void ToggleBook()
        {
            if (Book == null) return;
            if (Book.IsOpen) { Book.Close(); return; }
            if (Progress.Current == null) { OpenClassChoice(); return; }   // no class yet -> pick one first
            if (ClassChoice != null && ClassChoice.IsOpen) ClassChoice.Close();
            Book.Open();
        }

        // True if the player's class can still change. "Permanent class path" settable in config, always allowed in devcommands
        internal static bool CanChangeClass()
        {
            // Always true with no class yet, so the first pick is never blocked. Cheat mode
            // overrides the permanent setting.
            return Progress.Current == null
                   || ZallarexConfig.PermanentClass == null || !ZallarexConfig.PermanentClass.Value
                   || Terminal.m_cheat;
        }

        // Open the class-choice window, unless the chosen class is permanent.
        internal static void OpenClassChoice()
        {
            if (ClassChoice == null) { Plugin.Log.LogWarning("The class menu isn't ready yet (load into a world first)."); return; }
            if (Book != null && Book.IsOpen) Book.Close();
            // Progress.Current is non-null here, because CanChangeClass returns true when it is
            // null.
            if (!CanChangeClass()) { Player.m_localPlayer?.Message(MessageHud.MessageType.Center, "Your path is chosen: " + Progress.Current.Name + ".", 0); return; }
            ClassChoice.Open();
        }

        internal static void CloseAll()
        {
            Confirm?.Close();
            PartyPicker.Close();
            if (Book != null && Book.IsOpen) Book.Close();
            if (ClassChoice != null && ClassChoice.IsOpen) ClassChoice.Close();
            if (Enchant != null && Enchant.IsOpen) Enchant.Close();
        }

        // Open the enchanting window for a table, closing the book and class choice first.
        internal static void OpenEnchanting(EnchantTable table)
        {
            if (Enchant == null) return;
            if (Book != null && Book.IsOpen) Book.Close();
            if (ClassChoice != null && ClassChoice.IsOpen) ClassChoice.Close();
            Enchant.Open(table);
        }

        internal static void Refresh()
        {
            // Entries can be null if Build threw before creating them.
            foreach (var b in Bars) b?.Rebuild();
            if (Book != null && Book.IsOpen) Book.Rebuild();
            if (ClassChoice != null && ClassChoice.IsOpen) ClassChoice.Rebuild();
        }

        // Text is rendered as an SDF (signed-distance-field) TextMeshPro font, so its
        // size is independent of the font file's size. Valheim uses the Averia
        // Sans/Serif Libre fonts for its UI (menus, buttons, tooltips), so ZallaRex
        // matching it is right.
        //
        // What's tricky: Valheim has MANY TMP fonts, some of which don't actually
        // draw text, so taking the first match can give you a font that renders blank.
        // So: look for Averia by name AND make sure the font really can draw
        // (HasCharacter). And if no bold TMP asset is found, build one at runtime
        // from the Bold .ttf.

        private static TMP_FontAsset _madeBold;

        internal static TMP_FontAsset FindFont()
        {
            // Reset on every call. Only the last-resort path below sets it again, so a found or
            // generated bold font renders without the style.
            FakeBold = false;
            // The generated bold asset is cached, so CreateFontAsset runs at most once per
            // successful build.
            if (_madeBold != null) return _madeBold;

            TMP_FontAsset bold = null, regular = null;
            foreach (var f in Resources.FindObjectsOfTypeAll<TMP_FontAsset>())
            {
                if (f == null) continue;
                var n = f.name;
                if (n.IndexOf("Averia", StringComparison.OrdinalIgnoreCase) < 0) continue;
                if (!Draws(f)) continue;                         // skip fonts that don't actually draw
                bool sans = n.IndexOf("Sans", StringComparison.OrdinalIgnoreCase) >= 0;
                // The first bold asset is kept unless a Sans one appears, and a later Sans match
                // replaces an earlier one. Regular follows the same rule but skips Outline and
                // Underlay variants.
                if (n.IndexOf("Bold", StringComparison.OrdinalIgnoreCase) >= 0)
                { if (bold == null || sans) bold = f; }          // prefer Sans Bold
                else if (n.IndexOf("Outline", StringComparison.OrdinalIgnoreCase) < 0
                         && n.IndexOf("Underlay", StringComparison.OrdinalIgnoreCase) < 0
                         && (regular == null || sans))
                { regular = f; }                                 // a plain regular font
            }
            if (bold != null) return bold;

            // No TMP bold - make a bold TMP font from the raw TrueType (.ttf) Bold font.
            try
            {
                Font src = null;
                foreach (var f in Resources.FindObjectsOfTypeAll<Font>())
                {
                    if (f == null) continue;
                    // Sans Bold ends the search. Serif Bold is only a placeholder until a Sans
                    // Bold turns up.
                    if (f.name == "AveriaSansLibre-Bold") { src = f; break; }
                    if (f.name == "AveriaSerifLibre-Bold" && src == null) src = f;
                }
                if (src != null)
                {
                    var made = TMP_FontAsset.CreateFontAsset(src);   // TMP's own SDF conversion
                    if (made != null)
                    {
                        made.name = "ZallaRex " + src.name + " SDF";
                        // Glyphs missing from the generated asset are looked up in the regular
                        // Averia font.
                        if (regular != null) made.fallbackFontAssetTable = new List<TMP_FontAsset> { regular };
                        _madeBold = made;
                        Plugin.Log.LogInfo("UI: made a bold font from Valheim's " + src.name + ".");
                        return made;
                    }
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("UI: couldn't make the bold font: " + e.Message); }

            // Last resort: regular Averia + a fake-bold style on every label.
            FakeBold = regular != null;
            if (FakeBold) Plugin.Log.LogInfo("UI: no bold font; drawing " + regular.name + " bold.");
            if (regular != null) return regular;
            // Couldn't find the SDF Averia (unusual): any other font that can actually draw.
            foreach (var f in Resources.FindObjectsOfTypeAll<TMP_FontAsset>())
                if (f != null && Draws(f)) return f;
            Plugin.Log.LogWarning("UI: no font that can draw letters was found; ZallaRex's text may be blank.");
            return null;
        }

        internal static bool Draws(TMP_FontAsset f)
        {
            if (f == null) return false;
            // With fallbacks off and glyph adding on, a font passes only if it has, or can add,
            // both 'A' and '1' by itself. Any exception counts as unable to draw.
            try { return f.HasCharacter('A', false, true) && f.HasCharacter('1', false, true); }
            catch { return false; }
        }

        // ============================== Builders ============================================

        internal static RectTransform Rect(string name, Transform parent)
        {
            var go = new GameObject(name, typeof(RectTransform));
            // With worldPositionStays false, the local layout values are not rewritten to preserve
            // the world position.
            go.transform.SetParent(parent, false);
            return (RectTransform)go.transform;
        }

        // Position/size a RectTransform with an anchor, pivot, anchored position and size.
        internal static RectTransform Place(this RectTransform rt, Vector2 anchorMin, Vector2 anchorMax,
                                            Vector2 pivot, Vector2 pos, Vector2 size)
        {
            rt.anchorMin = anchorMin; rt.anchorMax = anchorMax; rt.pivot = pivot;
            rt.anchoredPosition = pos; rt.sizeDelta = size;
            return rt;
        }

        // Make a RectTransform fill its parent, less an inset on every side.
        internal static RectTransform Fill(this RectTransform rt, float inset = 0f)
        {
            rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one; rt.pivot = new Vector2(0.5f, 0.5f);
            rt.offsetMin = new Vector2(inset, inset); rt.offsetMax = new Vector2(-inset, -inset);
            return rt;
        }

        internal static Image Img(Transform parent, string name, Sprite sprite, Color color, bool raycast = false)
        {
            var img = Rect(name, parent).gameObject.AddComponent<Image>();
            img.sprite = sprite; img.color = color; img.raycastTarget = raycast;
            // Sliced only when the sprite has borders; otherwise the image stays Simple.
            if (sprite != null && sprite.border != Vector4.zero) img.type = Image.Type.Sliced;
            return img;
        }

        internal static TextMeshProUGUI Text(Transform parent, string name, string text, float size,
                                             Color color, TextAlignmentOptions align = TextAlignmentOptions.MidlineLeft)
        {
            var rt = Rect(name, parent);
            if (Font == null) Font = FindFont();
            // set the font while the object is INACTIVE (avoids TMP's OnEnable trying to use font before its ready)
            // then re-enable
            bool wasActive = rt.gameObject.activeSelf;
            rt.gameObject.SetActive(false);
            var t = rt.gameObject.AddComponent<TextMeshProUGUI>();
            if (Font != null) t.font = Font;
            if (FakeBold) t.fontStyle |= FontStyles.Bold;    // no bold TMP font available - render this label bold
            rt.gameObject.SetActive(wasActive);
            // Text properties are set after the object is back in its original active state.
            t.text = text; t.fontSize = size; t.color = color; t.alignment = align;
            t.raycastTarget = false; t.enableWordWrapping = true; t.richText = true;
            return t;
        }

        internal static Button MakeButton(Transform parent, string name, string label, Action onClick, float fontSize = 20f)
        {
            var img = Img(parent, name, Skin.Button, Color.white, true);
            // The sprite sheet is the button states in one image; the Button's SpriteState swaps
            // them automatically (sliced borders preserved). The color block is a fallback tint.
            var btn = img.gameObject.AddComponent<Button>();
            btn.targetGraphic = img;
            var cb = btn.colors;
            cb.normalColor = Color.white;
            cb.highlightedColor = new Color(1f, 0.92f, 0.75f);
            cb.pressedColor = new Color(0.8f, 0.7f, 0.5f);
            cb.disabledColor = new Color(0.5f, 0.5f, 0.5f, 0.7f);
            btn.colors = cb;
            // Sprite swapping replaces the color tint only when the sheet's normal sprite exists.
            // Otherwise the color block above stays in effect.
            if (Skin.BtnArt != null && Skin.BtnArt[0] != null) ApplyStates(btn, Skin.BtnArt);
            if (onClick != null) btn.onClick.AddListener(delegate () { onClick(); });
            if (label != null)
            {
                var t = Text(img.transform, "Label", label, fontSize, Skin.TextColor, TextAlignmentOptions.Center);
                Fill(t.rectTransform, 4f);
                // Text turns wrapping on, so it is turned off here to keep button labels on one
                // line.
                t.enableWordWrapping = false;
            }
            return btn;
        }

        // Give a button the 5-state sprite-sheet art. For tabs/selectors pass
        // showSelected - the 'selected' (toggled) sprite is shown then; action buttons keep
        // their normal look. Nav locked so hovering the pointer doesn't steal the gamepad's focus.
        internal static void ApplyStates(Button b, Sprite[] st, bool showSelected = false)
        {
            if (st == null || st[0] == null) return;
            var img = (Image)b.targetGraphic;
            // Sheet order, as used here: 0 normal, 1 highlighted, 2 selected, 3 pressed, 4
            // disabled. At least five entries are read.
            var sp = showSelected && st[2] != null ? st[2] : st[0];
            img.sprite = sp;
            img.type = sp.border != Vector4.zero ? Image.Type.Sliced : Image.Type.Simple;
            img.color = Color.white;
            b.transition = Selectable.Transition.SpriteSwap;
            b.spriteState = new SpriteState
            {
                highlightedSprite = showSelected ? sp : st[1] ?? sp,
                pressedSprite = st[3] ?? st[2] ?? sp,
                selectedSprite = sp,
                disabledSprite = st[4] ?? sp,
            };
            var nav = b.navigation; nav.mode = Navigation.Mode.None; b.navigation = nav;
        }

        // Size an image's sliced border for its current on-screen height, keeping the
        // corners proportionate. Call again after the rect changes size.
        internal static void FitBorder(Image img, float shownHeight)
        {
            if (img == null || img.sprite == null || img.type != Image.Type.Sliced || shownHeight <= 0f) return;
            // Larger multipliers draw the borders thinner. A 64-high sprite shown 32 high gets 2,
            // so the corners keep their share of the height. The 0.01 floor caps enlargement at
            // 100 times.
            img.pixelsPerUnitMultiplier = Mathf.Max(0.01f, img.sprite.rect.height / shownHeight);
        }

        // ----- tiny point/color helpers -----

        internal static RectTransform At(this RectTransform rt, float x, float y, float w, float h)
        {
            // anchored at the parent's top-left;
            // x measured right from left edge, y measured down from the top
            return Place(rt, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(x, -y), new Vector2(w, h));
        }

        // Put the bars back to the default layout.
        internal static void ResetBars()
        {
            foreach (var b in Bars) b?.ResetPlacement();
            Conviction?.ResetPlacement();   // the Conviction bar
            for (int bp = 0; bp < 2; bp++)          // also the scale
            {
                // DefaultValue is typed as object, hence the cast. Writing the values stores the
                // default layout in the config as well.
                ZallarexConfig.BarX[bp].Value = (float)ZallarexConfig.BarX[bp].DefaultValue;
                ZallarexConfig.BarY[bp].Value = (float)ZallarexConfig.BarY[bp].DefaultValue;
                ZallarexConfig.BarScale[bp].Value = (float)ZallarexConfig.BarScale[bp].DefaultValue;
            }
        }

        /// <summary>
        /// Color is a struct, so this returns a modified copy and the caller's value is unchanged.
        /// </summary>
        internal static Color Alpha(this Color c, float a) { c.a = a; return c; }
    }
}
