/*
 * Builds and runs a tab in the game's settings menu that copies the mod's options into private
 * staged fields, lets the player change them through toggles, sliders, pickers and key capture,
 * and writes them back to the config entries when OK is pressed. Scroll speed is also written as
 * its slider moves, and the slot count is also written on entering Edit Mode. Initialize loads the
 * staged fields and then builds the main panel once; the HUD, nameplate and party frame
 * customizers and the affix glossary are built on first open and drawn above the tab. Each frame,
 * Update rescales the registered panels by the Text Size setting, redraws both previews from the
 * staged values by swapping NpOptions.Current for a staged copy, and, while a capture is armed,
 * reads the next key press into the chosen slot. The Reset buttons put staged fields back to their
 * config defaults and rebuild their overlay so every control shows them.
 */
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using ZallaRex.Paladin;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using Valheim.SettingsGui;

namespace ZallaRex.UI
{
    /// <summary>The ZallaRex tab on the game's settings menu.</summary>
    internal sealed class ZallarexSettingsTab : MonoBehaviour, ISettingsTab
    {
        #region Staged values

        /// <summary>
        /// Per ability slot, indexed 0 to 19 in the same order as the keybind rows: the main key,
        /// the modifier recorded with it, and whether that modifier is part of the binding. Load
        /// creates all three arrays with 20 entries before Build reads them, so SlotText, capture
        /// and OnOkAsync can index any slot without a length check.
        /// </summary>
        private KeyCode[] _key, _mod;
        /// <summary>
        /// A slot whose flag is false is bound to its key alone even if _mod still holds a
        /// modifier. Capture leaves the old modifier in place in that case, and SlotText shows a
        /// modifier only when this flag is set.
        /// </summary>
        private bool[] _use;
        /// <summary>
        /// Key that opens the book; KeyCode.None is shown as Unbound. Capture writes to it when
        /// _capSlot is -1.
        /// </summary>
        private KeyCode _book;
        /// <summary>
        /// Number of hotbar slots, kept between 1 and 20 by Load and SetSlots. Rows past this count
        /// are dimmed, not removed, and their bindings are still written on OK.
        /// </summary>
        private int _slots;
        private bool _hud, _hideBars, _xpPop, _tips, _levels, _procs, _costs, _splitDmg, _keyHints, _np, _npPlayers, _mapRings;
        private bool _npTames;
        /// <summary>
        /// Plate style names are checked against Plate.Styles in Load, and a stored name not found
        /// there is replaced with the same string used here. Each style picker therefore starts on
        /// a name it can find.
        /// </summary>
        private string _npTameStyle = "Minimal";
        private bool _glow, _glowLight; private float _glowBright, _glowSize;
        private string _npStyle = "Minimal";
        /// <summary>
        /// Font names are checked against ZallarexFonts.Names in Load and LoadParty, falling back
        /// to this same name when the stored one isn't in the list.
        /// </summary>
        private string _npFont = "Averia Sans Bold";
        private string _ptFont = "Averia Sans Bold";
        private string _ptStyle = "Minimal 2";
        private float _npSize, _npRange, _npSpaceH, _npSpaceV;
        private bool _npPct, _npNums, _npBuffs, _npDebuffs, _npWeak, _npResist, _npImmune, _npTitles;
        private float _npBuffSize, _npDebuffSize, _npWeakSize, _npResistSize, _npImmuneSize;
        private int _npBuffRow, _npDebuffRow, _npWeakRow, _npResistRow, _npImmuneRow;
        private bool _npBuffAlways, _npDebuffAlways, _npWeakAlways, _npResistAlways, _npImmuneAlways;
        /// <summary>
        /// _uiScale drives ApplyTextScale and is clamped to 0.6 to 1.6 in Load and again where it
        /// is used. _scrollSpeed is clamped to 0.25 to 4 in Load.
        /// </summary>
        private float _uiScale, _scrollSpeed;
        private bool _partyFrames;
        private bool _npFixed, _convHide;
        /// <summary>
        /// The fixed nameplate spot, in the screen coordinates the mini screen drags. UpdatePreview
        /// multiplies it by MiniScreen.Fit(), so the stored values don't depend on the preview's
        /// size.
        /// </summary>
        private float _npFixX, _npFixY;
        /// <summary>
        /// Top-left position of the party frames, in the same coordinates; the party mini screen
        /// writes it while its handle is dragged.
        /// </summary>
        private float _ptX, _ptY;
        private bool _ptPct, _ptNums, _ptTitles, _ptBuffs, _ptDebuffs;
        private bool _ptBuffAlways, _ptDebuffAlways;
        private float _ptBuffSize, _ptDebuffSize, _partySize, _ptSpaceH, _ptSpaceV, _ptGap;
        private int _ptBuffRow, _ptDebuffRow;

        /// <summary>
        /// Set by the first Build. A later Initialize reloads the staged values but adds no second
        /// set of controls.
        /// </summary>
        private bool _built;
        private int _capSlot = -2;                    // -2 idle, -1 book, else ability index
        private TextMeshProUGUI _capLabel;
        /// <summary>
        /// Time.frameCount when capture started. Update ignores input on that frame and on the next
        /// one.
        /// </summary>
        private int _capFrame;
        /// <summary>
        /// The book key label and the hotbar slot count label, rewritten in place when their values
        /// change. _slotsText stays null until the HUD customizer is built, and SetSlots checks for
        /// that.
        /// </summary>
        private TextMeshProUGUI _bookPlate, _slotsText;
        /// <summary>
        /// Vertical step, in unscaled units, that most row helpers move the layout cursor down by.
        /// AnchorRow makes each row 10 shorter than this, so neighbouring rows keep a gap.
        /// </summary>
        private const float RowH = 50f;
        /// <summary>
        /// Key label of each ability row, indexed by slot and filled in by Build.
        /// </summary>
        private readonly TextMeshProUGUI[] _plates = new TextMeshProUGUI[20];
        /// <summary>
        /// One CanvasGroup per ability row, added in slot order so that index i is slot i.
        /// RefreshRows sets their alpha.
        /// </summary>
        private readonly List<CanvasGroup> _rows = new List<CanvasGroup>();
        /// <summary>Scrolled content and its viewport, scaled with the text size.</summary>
        private readonly List<KeyValuePair<RectTransform, RectTransform>> _scaledLists = new List<KeyValuePair<RectTransform, RectTransform>>();
        /// <summary>Boxes and the rect they fill, scaled the same way.</summary>
        private readonly List<KeyValuePair<RectTransform, RectTransform>> _scaledBoxes = new List<KeyValuePair<RectTransform, RectTransform>>();
        /// <summary>
        /// Option sets that each preview refills from the staged fields on every redraw. The
        /// previews therefore never read the saved config, and nothing is allocated per tick.
        /// </summary>
        private readonly NpOptions _staged = new NpOptions();
        private readonly NpOptions _ptStaged = new NpOptions();

        #endregion

        #region ISettingsTab

        /// <summary>
        /// Loads before building, because each control reads its starting state from the staged
        /// fields through its get delegate. The skin and the font are loaded first, and only when
        /// not already present, because the controls are drawn with them.
        /// </summary>
        public void Initialize()
        {
            if (Skin.White == null) Skin.Load();
            if (ZallarexUI.Font == null) ZallarexUI.Font = ZallarexUI.FindFont();
            Load();
            Build();
        }

        public void Terminate() { }

        public void OnTabOpen(Button left, Button right) { }

        /// <summary>
        /// Leaving the tab drops an armed key capture and restores its label, calls HudEdit.Stop
        /// with false, and hides the three customizers. The staged values are left as they are.
        /// </summary>
        public void OnBack()
        {
            CancelCapture();
            HudEdit.Stop(false);
            CloseCustomizer();
            ClosePartyCustomizer();
            CloseHudCustomizer();
        }

        public event System.Action<string, int> SharedSettingChanged;

        public void OnSharedSettingChanged(string name, int value) { }

        /// <summary>Writes the staged values to config, which the game saves right after.</summary>
        public void OnOkAsync(OkActionCompletedHandler done)
        {
            // An exception from any config write is logged as a warning and swallowed. done is
            // invoked after the try either way, so the settings menu's OK flow goes on even when a
            // write fails.
            try
            {
                // An armed capture is cancelled first, so its label is restored and menu
                // navigation is unblocked before anything is written.
                CancelCapture();

                // Hold off the config file's own save across the writes below: one flush after them all.
                ZallarexConfig.Main.SaveOnConfigSet = false;
                ZallarexConfig.BookKey.Value = _book;
                ZallarexConfig.SlotCount.Value = _slots;
                ZallarexConfig.ShowHud.Value = _hud;
                ZallarexConfig.HideVanillaBars.Value = _hideBars;
                ZallarexConfig.ShowXpPopups.Value = _xpPop;
                ZallarexConfig.ShowTooltips.Value = _tips;
                ZallarexConfig.LevelUpMessages.Value = _levels;
                ZallarexConfig.ShowProcs.Value = _procs;
                ZallarexConfig.ShowCosts.Value = _costs;
                ZallarexConfig.SplitDamageNumbers.Value = _splitDmg;
                ZallarexConfig.MoveKeyHints.Value = _keyHints;
                ZallarexConfig.Nameplates.Value = _np;
                ZallarexConfig.NpPlayers.Value = _npPlayers;
                ZallarexConfig.MapRings.Value = _mapRings;
                ZallarexConfig.NpTames.Value = _npTames;
                ZallarexConfig.NpTameStyle.Value = _npTameStyle;
                ZallarexLoot.GroundGlow.Value = _glow;
                ZallarexLoot.GroundGlowBrightness.Value = _glowBright;
                ZallarexLoot.GroundGlowSize.Value = _glowSize;
                ZallarexLoot.GroundGlowLight.Value = _glowLight;
                ZallarexConfig.NpSize.Value = _npSize;
                ZallarexConfig.NpRange.Value = _npRange;
                ZallarexConfig.NpFixed.Value = _npFixed;
                ZallarexConfig.NpFixedX.Value = _npFixX;
                ZallarexConfig.NpFixedY.Value = _npFixY;
                ZallarexConfig.NpSpaceH.Value = _npSpaceH;
                ZallarexConfig.NpSpaceV.Value = _npSpaceV;
                ZallarexConfig.NpPercent.Value = _npPct;
                ZallarexConfig.NpNumbers.Value = _npNums;
                ZallarexConfig.NpBuffs.Value = _npBuffs;
                ZallarexConfig.NpDebuffs.Value = _npDebuffs;
                ZallarexConfig.NpWeak.Value = _npWeak;
                ZallarexConfig.NpResist.Value = _npResist;
                ZallarexConfig.NpImmune.Value = _npImmune;
                ZallarexConfig.NpTitles.Value = _npTitles;
                ZallarexConfig.NpBuffSize.Value = _npBuffSize;
                ZallarexConfig.NpDebuffSize.Value = _npDebuffSize;
                ZallarexConfig.NpWeakSize.Value = _npWeakSize;
                ZallarexConfig.NpResistSize.Value = _npResistSize;
                ZallarexConfig.NpImmuneSize.Value = _npImmuneSize;
                ZallarexConfig.UiTextScale.Value = _uiScale;
                ZallarexConfig.ScrollSpeed.Value = _scrollSpeed;
                ZallarexConfig.NpBuffRow.Value = _npBuffRow;
                ZallarexConfig.NpDebuffRow.Value = _npDebuffRow;
                ZallarexConfig.NpWeakRow.Value = _npWeakRow;
                ZallarexConfig.NpResistRow.Value = _npResistRow;
                ZallarexConfig.NpImmuneRow.Value = _npImmuneRow;
                ZallarexConfig.NpBuffAlways.Value = _npBuffAlways;
                ZallarexConfig.NpDebuffAlways.Value = _npDebuffAlways;
                ZallarexConfig.NpWeakAlways.Value = _npWeakAlways;
                ZallarexConfig.NpResistAlways.Value = _npResistAlways;
                ZallarexConfig.NpImmuneAlways.Value = _npImmuneAlways;
                ZallarexConfig.NpStyle.Value = _npStyle;
                ZallarexConfig.NpFont.Value = _npFont;
                ZallarexConfig.PartyFont.Value = _ptFont;
                ZallarexConfig.PartyFrames.Value = _partyFrames;
                ZallarexConfig.PartyFrameSize.Value = _partySize;
                ZallarexConfig.PartyStyle.Value = _ptStyle;
                ZallarexConfig.PartyPct.Value = _ptPct;
                ZallarexConfig.PartyNums.Value = _ptNums;
                ZallarexConfig.PartyTitles.Value = _ptTitles;
                ZallarexConfig.PartyBuffs.Value = _ptBuffs;
                ZallarexConfig.PartyDebuffs.Value = _ptDebuffs;
                ZallarexConfig.PartyBuffAlways.Value = _ptBuffAlways;
                ZallarexConfig.PartyDebuffAlways.Value = _ptDebuffAlways;
                ZallarexConfig.PartyBuffSize.Value = _ptBuffSize;
                ZallarexConfig.PartyDebuffSize.Value = _ptDebuffSize;
                ZallarexConfig.PartyBuffRow.Value = _ptBuffRow;
                ZallarexConfig.PartyDebuffRow.Value = _ptDebuffRow;
                ZallarexConfig.PartySpaceH.Value = _ptSpaceH;
                ZallarexConfig.PartySpaceV.Value = _ptSpaceV;
                ZallarexConfig.PartyGap.Value = _ptGap;
                ZallarexConfig.PartyX.Value = _ptX;
                ZallarexConfig.PartyY.Value = _ptY;
                // The Paladin entry is written only when it exists; Load stages it as false in the
                // same case.
                if (Paladin.PalConfig.ConvictionHideEmpty != null) Paladin.PalConfig.ConvictionHideEmpty.Value = _convHide;
                // All 20 slots are written, including those past the slot count, so bindings on
                // dimmed rows survive lowering and then raising the count.
                for (int i = 0; i < 20; i++)
                {
                    ZallarexConfig.SlotKey[i].Value = _key[i];
                    ZallarexConfig.SlotMod[i].Value = _mod[i];
                    ZallarexConfig.SlotUseMod[i].Value = _use[i];
                }
                // Automatic saving is switched back on, then the file is saved once with every
                // value set above.
                ZallarexConfig.Main.SaveOnConfigSet = true;
                ZallarexConfig.Main.Save();
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogWarning("Settings tab: " + ex.Message);
            }

            done?.Invoke();
        }

        #endregion

        #region Staging

        /// <summary>
        /// Copies every config value this tab edits into the staged fields. Some values are clamped
        /// to the ranges their controls allow: slot count 1 to 20, glow brightness 0.25 to 3, glow
        /// size 0.5 to 3, text size 0.6 to 1.6 and scroll speed 0.25 to 4. Style and font names not
        /// found in their lists are replaced with a fallback. The rest are taken as stored, and
        /// sliders clamp those only for display.
        /// </summary>
        private void Load()
        {
            int n = 20;
            _key = new KeyCode[n]; _mod = new KeyCode[n]; _use = new bool[n];
            for (int i = 0; i < n; i++)
            {
                _key[i] = ZallarexConfig.SlotKey[i].Value;
                _mod[i] = ZallarexConfig.SlotMod[i].Value;
                _use[i] = ZallarexConfig.SlotUseMod[i].Value;
            }
            _book = ZallarexConfig.BookKey.Value;
            // For example, a stored 0 stages as 1 and a stored 25 stages as 20.
            _slots = Mathf.Clamp(ZallarexConfig.SlotCount.Value, 1, 20);
            _hud = ZallarexConfig.ShowHud.Value;
            _hideBars = ZallarexConfig.HideVanillaBars.Value;
            _xpPop = ZallarexConfig.ShowXpPopups.Value;
            _tips = ZallarexConfig.ShowTooltips.Value;
            _levels = ZallarexConfig.LevelUpMessages.Value;
            _procs = ZallarexConfig.ShowProcs.Value;
            _costs = ZallarexConfig.ShowCosts.Value;
            _splitDmg = ZallarexConfig.SplitDamageNumbers.Value;
            _keyHints = ZallarexConfig.MoveKeyHints.Value;
            _np = ZallarexConfig.Nameplates.Value;
            _npPlayers = ZallarexConfig.NpPlayers.Value;
            _mapRings = ZallarexConfig.MapRings.Value;
            _npTames = ZallarexConfig.NpTames.Value;
            // Array.IndexOf returns -1 for a name that isn't in Plate.Styles, so an unknown stored
            // style stages as "Minimal".
            _npTameStyle = System.Array.IndexOf(ZallaRex.UI.Plate.Styles, ZallarexConfig.NpTameStyle.Value) >= 0 ? ZallarexConfig.NpTameStyle.Value : "Minimal";
            _glow = ZallarexLoot.GroundGlow.Value;
            _glowBright = Mathf.Clamp(ZallarexLoot.GroundGlowBrightness.Value, 0.25f, 3f);
            _glowSize = Mathf.Clamp(ZallarexLoot.GroundGlowSize.Value, 0.5f, 3f);
            _glowLight = ZallarexLoot.GroundGlowLight.Value;
            _npSize = ZallarexConfig.NpSize.Value;
            _npRange = ZallarexConfig.NpRange.Value;
            _npFixed = ZallarexConfig.NpFixed.Value;
            _npFixX = ZallarexConfig.NpFixedX.Value;
            _npFixY = ZallarexConfig.NpFixedY.Value;
            _npSpaceH = ZallarexConfig.NpSpaceH.Value;
            _npSpaceV = ZallarexConfig.NpSpaceV.Value;
            _npPct = ZallarexConfig.NpPercent.Value;
            _npNums = ZallarexConfig.NpNumbers.Value;
            _npBuffs = ZallarexConfig.NpBuffs.Value;
            _npDebuffs = ZallarexConfig.NpDebuffs.Value;
            _npWeak = ZallarexConfig.NpWeak.Value;
            _npResist = ZallarexConfig.NpResist.Value;
            _npImmune = ZallarexConfig.NpImmune.Value;
            _npTitles = ZallarexConfig.NpTitles.Value;
            _npBuffSize = ZallarexConfig.NpBuffSize.Value;
            _npDebuffSize = ZallarexConfig.NpDebuffSize.Value;
            _npWeakSize = ZallarexConfig.NpWeakSize.Value;
            _npResistSize = ZallarexConfig.NpResistSize.Value;
            _npImmuneSize = ZallarexConfig.NpImmuneSize.Value;
            _uiScale = Mathf.Clamp(ZallarexConfig.UiTextScale.Value, 0.6f, 1.6f);
            _scrollSpeed = Mathf.Clamp(ZallarexConfig.ScrollSpeed.Value, 0.25f, 4f);
            _npBuffRow = ZallarexConfig.NpBuffRow.Value;
            _npDebuffRow = ZallarexConfig.NpDebuffRow.Value;
            _npWeakRow = ZallarexConfig.NpWeakRow.Value;
            _npResistRow = ZallarexConfig.NpResistRow.Value;
            _npImmuneRow = ZallarexConfig.NpImmuneRow.Value;
            _npBuffAlways = ZallarexConfig.NpBuffAlways.Value;
            _npDebuffAlways = ZallarexConfig.NpDebuffAlways.Value;
            _npWeakAlways = ZallarexConfig.NpWeakAlways.Value;
            _npResistAlways = ZallarexConfig.NpResistAlways.Value;
            _npImmuneAlways = ZallarexConfig.NpImmuneAlways.Value;
            _partyFrames = ZallarexConfig.PartyFrames.Value;
            _partySize = ZallarexConfig.PartyFrameSize.Value;
            // The Paladin entry may be null, in which case the option stages as false.
            _convHide = Paladin.PalConfig.ConvictionHideEmpty?.Value ?? false;
            LoadParty();
            _npStyle = System.Array.IndexOf(ZallaRex.UI.Plate.Styles, ZallarexConfig.NpStyle.Value) >= 0 ? ZallarexConfig.NpStyle.Value : "Minimal";
            _npFont = System.Array.IndexOf(ZallarexFonts.Names, ZallarexConfig.NpFont.Value) >= 0 ? ZallarexConfig.NpFont.Value : "Averia Sans Bold";
        }

        #endregion

        #region Menu

        /// <summary>
        /// Label for an ability slot. When no key is set it shows Unbound in grey. Otherwise it
        /// shows the short key name, with the modifier and " + " in front only when the modifier
        /// flag is set and the modifier isn't None. For example, LeftShift with Alpha3 and the flag
        /// on gives Short(LeftShift) + " + " + Short(Alpha3).
        /// </summary>
        private string SlotText(int i)
        {
            if (_key[i] == KeyCode.None) return "<color=#9a9a9a>Unbound</color>";
            return _use[i] && _mod[i] != KeyCode.None ? ZallarexConfig.Short(_mod[i]) + " + " + ZallarexConfig.Short(_key[i]) : ZallarexConfig.Short(_key[i]);
        }

        private string BookText()
        {
            return _book == KeyCode.None ? "<color=#9a9a9a>Unbound</color>" : ZallarexConfig.Short(_book);
        }

        /// <summary>
        /// Builds the main tab once. It places a scrolled General column in the left third, a
        /// divider, a two-column grid of 20 ability keybind rows on the right, and a hint along the
        /// bottom. Rows are stacked with a float cursor y that starts below the heading and is
        /// moved down by each helper. The column's content height is then set from the final
        /// cursor, so the scroll range covers every row.
        /// </summary>
        private void Build()
        {
            if (_built) return;
            _built = true;
            RectTransform root = (RectTransform)transform;

            // The general options, in their own scrolled column.
            RectTransform leftBox = ZallarexUI.Rect("General", root);
            leftBox.anchorMin = new Vector2(0f, 0f);
            leftBox.anchorMax = new Vector2(0.33f, 1f);
            leftBox.offsetMin = new Vector2(30f, 40f);
            leftBox.offsetMax = new Vector2(-20f, -20f);
            // The box serves as both the viewport and the mask: RectMask2D clips rows that are
            // scrolled outside it.
            ScrollRect leftScroll = leftBox.gameObject.AddComponent<ScrollRect>();
            leftBox.gameObject.AddComponent<RectMask2D>();
            Image leftBack = leftBox.gameObject.AddComponent<Image>();
            leftBack.color = Color.clear;                                 // a viewport needs something to take the scroll wheel's hits
            leftBack.raycastTarget = true;
            RectTransform leftContent = ZallarexUI.Rect("Content", leftBox);
            // Content is anchored to the top with a top pivot, so it grows down from the top edge.
            // The 14 unit right inset leaves room for the 8 wide scrollbar. ApplyTextScale later
            // re-anchors it to a top-left point.
            leftContent.anchorMin = new Vector2(0f, 1f);
            leftContent.anchorMax = new Vector2(1f, 1f);
            leftContent.pivot = new Vector2(0.5f, 1f);
            leftContent.anchoredPosition = Vector2.zero;
            leftContent.offsetMin = new Vector2(0f, leftContent.offsetMin.y);
            leftContent.offsetMax = new Vector2(-14f, 0f);
            leftScroll.content = leftContent;
            leftScroll.viewport = leftBox;
            // Registering the pair lets ApplyTextScale scale this column's content every frame and
            // keep it as wide as the box.
            _scaledLists.Add(new KeyValuePair<RectTransform, RectTransform>(leftContent, leftBox));
            leftScroll.horizontal = false;
            leftScroll.vertical = true;
            // Clamped stops the content at its ends instead of letting it spring past them.
            leftScroll.movementType = ScrollRect.MovementType.Clamped;
            WheelScroll.Add(leftScroll);
            Heading(leftContent, "General");
            // -64 puts the first row below the heading, which takes the top 38 units and has its
            // line at -42.
            float y = -64f;
            // Text Size changes only the staged value. ApplyTextScale reads that value every
            // frame, so the tab rescales as the slider moves while the config keeps the old value
            // until OK.
            Slider(leftContent, "Text Size", ref y, 0.6f, 1.6f, () => _uiScale, v => { _uiScale = v; }, 0.05f);
            Slider(leftContent, "Scroll Speed", ref y, 0.25f, 4f, () => _scrollSpeed,
                v => { _scrollSpeed = v; ZallarexConfig.ScrollSpeed.Value = v; }, 0.05f);          // live, so the result is felt as it's set
            y -= 6f;
            Toggle(leftContent, "Show EXP Popups", ref y, () => _xpPop, v => _xpPop = v);
            Toggle(leftContent, "Show Ability Tooltips", ref y, () => _tips, v => _tips = v);
            Toggle(leftContent, "Show Level Up Notifications", ref y, () => _levels, v => _levels = v);
            Toggle(leftContent, "Show Proc Notifications", ref y, () => _procs, v => _procs = v);
            Toggle(leftContent, "Split Damage Numbers by Type", ref y, () => _splitDmg, v => _splitDmg = v);
            y -= 16f;
            RowLabel(leftContent, "Open Book", y, 0f, 0.5f);
            // The plate label is kept so StartCapture can rewrite it while waiting for a key and
            // ShowCurrent can restore it.
            _bookPlate = Plate(leftContent, BookText(), y, 0.5f, 0.75f);
            // -1 marks the book in the capture state; ability slots use their indices 0 to 19.
            ChangeButton(leftContent, y, 0.77f, 1f, () => StartCapture(-1, _bookPlate));
            // Button rows and plate rows don't step the cursor themselves, so it is moved here by
            // hand.
            y -= 60f;
            SubHeading(leftContent, "HUD", ref y);
            AnchorRow((RectTransform)ZallarexUI.MakeButton(leftContent, "CustomizeHud", "Customize HUD", OpenHudCustomizer, 18f).transform, y, 0f, 1f);
            y -= 60f;
            SubHeading(leftContent, "Monster Nameplates", ref y);
            AnchorRow((RectTransform)ZallarexUI.MakeButton(leftContent, "CustomizeNameplate", "Customize Nameplate", OpenCustomizer, 18f).transform, y, 0f, 1f);
            y -= 50f;
            SubHeading(leftContent, "Tame and Summon Nameplates", ref y);
            Toggle(leftContent, "Show Tame and Summon Nameplates", ref y, () => _npTames, v => _npTames = v);
            ChoiceRow(leftContent, "Style", ref y, ZallaRex.UI.Plate.Styles, () => _npTameStyle, v => _npTameStyle = v);
            SubHeading(leftContent, "Party", ref y);
            Toggle(leftContent, "Show Party Frames", ref y, () => _partyFrames, v => _partyFrames = v);
            AnchorRow((RectTransform)ZallarexUI.MakeButton(leftContent, "CustomizePartyFrames", "Customize Party Frames", OpenPartyCustomizer, 18f).transform, y, 0f, 1f);
            y -= 50f;
            SubHeading(leftContent, "Elites", ref y);
            AnchorRow((RectTransform)ZallarexUI.MakeButton(leftContent, "AffixGlossary", "Affix Glossary", OpenGlossary, 18f).transform, y, 0f, 1f);
            y -= 50f;
            y -= 10f;
            SubHeading(leftContent, "Map", ref y);
            Toggle(leftContent, "Monster Level Rings (M map)", ref y, () => _mapRings, v => _mapRings = v);
            y -= 10f;
            SubHeading(leftContent, "Loot", ref y);
            Toggle(leftContent, "Loot Glows Its Rarity on the Ground", ref y, () => _glow, v => _glow = v);
            Slider(leftContent, "Glow Brightness", ref y, 0.25f, 3f, () => _glowBright, v => _glowBright = v, 0.05f);
            Slider(leftContent, "Glow Size", ref y, 0.5f, 3f, () => _glowSize, v => _glowSize = v, 0.05f);
            Toggle(leftContent, "Glow Lights the Ground at Night", ref y, () => _glowLight, v => _glowLight = v);
            // Sets the content height. The cursor ends at a negative y, so -y plus 10 covers every
            // row: a cursor at -1200 gives content 1210 tall.
            leftContent.sizeDelta = new Vector2(leftContent.sizeDelta.x, -y + 10f);

            // An 8 wide scrollbar pinned to the box's right edge. BottomToTop matches the
            // ScrollRect's vertical position, where 1 is the top, and AutoHide hides the bar when
            // the content fits.
            RectTransform bar = ZallarexUI.Rect("ScrollBar", leftBox);
            bar.anchorMin = new Vector2(1f, 0f);
            bar.anchorMax = new Vector2(1f, 1f);
            bar.pivot = new Vector2(1f, 0.5f);
            bar.sizeDelta = new Vector2(8f, 0f);
            bar.anchoredPosition = Vector2.zero;
            Image barTrack = bar.gameObject.AddComponent<Image>();
            barTrack.color = new Color(0f, 0f, 0f, 0.5f);
            RectTransform slideArea = ZallarexUI.Fill(ZallarexUI.Rect("Sliding", bar), 0f);
            RectTransform handleSlide = ZallarexUI.Rect("Handle", slideArea);
            handleSlide.anchorMin = Vector2.zero;
            handleSlide.anchorMax = Vector2.one;
            handleSlide.sizeDelta = Vector2.zero;
            Image handle = handleSlide.gameObject.AddComponent<Image>();
            handle.color = Skin.Gold;
            Scrollbar scrollbar = bar.gameObject.AddComponent<Scrollbar>();
            scrollbar.handleRect = handleSlide;
            scrollbar.targetGraphic = handle;
            scrollbar.direction = Scrollbar.Direction.BottomToTop;
            leftScroll.verticalScrollbar = scrollbar;
            leftScroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;

            // A 2 unit gold line just right of the General column. The -1 and +1 offsets around
            // the 0.335 anchor give its width, and 30 units are left clear at the top and bottom.
            Image divider = ZallarexUI.Img(root, "Divider", Skin.White, ZallarexUI.Alpha(Skin.Gold, 0.6f));
            divider.rectTransform.anchorMin = new Vector2(0.335f, 0f);
            divider.rectTransform.anchorMax = new Vector2(0.335f, 1f);
            divider.rectTransform.offsetMin = new Vector2(-1f, 30f);
            divider.rectTransform.offsetMax = new Vector2(1f, -30f);

            RectTransform side = ZallarexUI.Rect("Keybinds", root);
            side.anchorMin = new Vector2(0.35f, 0f);
            side.anchorMax = new Vector2(1f, 1f);
            side.offsetMin = new Vector2(10f, 20f);
            side.offsetMax = new Vector2(-30f, -20f);

            // Everything else scales by the same transform, so the whole panel grows and its rows stay in step.
            RectTransform scaled = ZallarexUI.Rect("Scaled", side);
            // The keybind panel is registered as a box, so ApplyTextScale keeps this inner rect
            // the size of side at any scale.
            _scaledBoxes.Add(new KeyValuePair<RectTransform, RectTransform>(scaled, side));
            Heading(scaled, "Ability Keybinds (1-" + 20 + ")", TextAlignmentOptions.Center);

            // Two columns of ten rows each, with slot = col * 10 + row. Slot 13 is in the second
            // column, fourth row, at y = -64 - 3 * 50 = -214.
            for (int col = 0; col < 2; col++)
            {
                RectTransform column = ZallarexUI.Rect("Column" + (col + 1), scaled);
                column.anchorMin = new Vector2(col * 0.5f, 0f);
                column.anchorMax = new Vector2(col * 0.5f + 0.5f, 1f);
                column.offsetMin = new Vector2(col == 0 ? 0f : 14f, 0f);
                column.offsetMax = new Vector2(col == 0 ? -14f : 0f, 0f);

                for (int row = 0; row < 10; row++)
                {
                    // slot is declared inside the loop, so each Change button's delegate captures
                    // its own index rather than the loop's final value.
                    int slot = col * 10 + row;
                    RectTransform line = ZallarexUI.Rect("Ability" + (slot + 1), column);
                    line.anchorMin = new Vector2(0f, 1f);
                    line.anchorMax = new Vector2(1f, 1f);
                    line.pivot = new Vector2(0.5f, 1f);
                    line.anchoredPosition = new Vector2(0f, -64f - row * RowH);
                    line.sizeDelta = new Vector2(0f, 44f);
                    // The CanvasGroup lets RefreshRows dim a whole row, including its label, plate
                    // and button, with one alpha value.
                    _rows.Add(line.gameObject.AddComponent<CanvasGroup>());

                    TextMeshProUGUI label = ZallarexUI.Text(line, "Label", "Ability " + (slot + 1) + ":", 19f, Skin.Gold, TextAlignmentOptions.Right);
                    Span(label.rectTransform, 0f, 0.3f);
                    label.enableWordWrapping = false;

                    Image plate = ZallarexUI.Img(line, "Plate", Skin.Slot, Color.white);
                    Span(plate.rectTransform, 0.33f, 0.68f);
                    // Starts from SlotText; capture rewrites the text later through the reference
                    // kept in the delegate below.
                    TextMeshProUGUI key = ZallarexUI.Text(plate.transform, "Key", SlotText(slot), 19f, Color.white, TextAlignmentOptions.Center);
                    ZallarexUI.Fill(key.rectTransform, 2f);
                    key.enableWordWrapping = false;
                    _plates[slot] = key;

                    Span((RectTransform)ZallarexUI.MakeButton(line, "Change", "Change", delegate { StartCapture(slot, key); }, 16f).transform, 0.71f, 1f);
                }
            }

            // Dims the rows beyond the staged slot count once now; SetSlots calls this again on
            // each change.
            RefreshRows();

            ZallarexUI.Place(ZallarexUI.Text(root, "Hint",
                "Change: press the new key, holding Alt, Shift or Ctrl for a combination. Escape cancels, Backspace unbinds. While a slot's modifier is held, the number keys don't use your item hotbar.",
                14f, Skin.Dim, TextAlignmentOptions.Center).rectTransform, new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0.5f, 0f), new Vector2(0f, 0f), new Vector2(-40f, 24f));

            // Applies the scale once before the first Update, so the first frame already shows the
            // scaled layout.
            ApplyTextScale();
        }

        /// <summary>Scales each scrolled list and box by the Text Size setting, keeping each list as wide as its viewport and each box as large as the rect it fills.</summary>
        private void ApplyTextScale()
        {
            // k is 0.75 times the clamped Text Size. A Text Size of 1.0 draws at 0.75, and the
            // whole 0.6 to 1.6 range maps to 0.45 to 1.2.
            float k = 0.75f * Mathf.Clamp(_uiScale, 0.6f, 1.6f);
            Vector3 scale = Vector3.one * k;
            foreach (KeyValuePair<RectTransform, RectTransform> kv in _scaledLists)
            {
                RectTransform r = kv.Key;
                RectTransform viewport = kv.Value;
                if (r == null || viewport == null) continue;
                // With a stretched anchor, sizeDelta is relative to the parent. Pinning the list
                // to a top-left point makes sizeDelta an absolute width that can be divided by k.
                // This happens once per list, the first time the list is seen stretched.
                if (r.anchorMax != new Vector2(0f, 1f)) { r.anchorMin = r.anchorMax = new Vector2(0f, 1f); r.pivot = new Vector2(0f, 1f); }
                // Width in the scaled space. With a 400 wide viewport and k of 0.75, (400 - 14) /
                // 0.75 is about 515, which draws 386 wide after scaling and leaves the scrollbar's
                // margin. The 60 floor stops a viewport that hasn't been laid out yet from giving
                // a tiny or negative width.
                float width = Mathf.Max(60f, viewport.rect.width - 14f) / k;

                // Each property is written only when it differs, because this runs every frame
                // from Update and setting RectTransform values marks the layout for rebuilding.
                if (r.localScale != scale) r.localScale = scale;
                if (!Mathf.Approximately(r.sizeDelta.x, width)) r.sizeDelta = new Vector2(width, r.sizeDelta.y);
                // Keeps the list flush with the viewport's left edge and leaves y to the
                // ScrollRect.
                if (r.anchoredPosition.x != 0f) r.anchoredPosition = new Vector2(0f, r.anchoredPosition.y);
            }
            foreach (KeyValuePair<RectTransform, RectTransform> kv in _scaledBoxes)
            {
                RectTransform r = kv.Key;
                RectTransform area = kv.Value;
                if (r == null || area == null) continue;
                // Boxes are pinned the same way and placed at the top-left of the rect they fill.
                if (r.anchorMax != new Vector2(0f, 1f)) { r.anchorMin = r.anchorMax = new Vector2(0f, 1f); r.pivot = new Vector2(0f, 1f); r.anchoredPosition = Vector2.zero; }
                Vector2 size = area.rect.size / k;                        // the box's size, in the scaled space
                if (r.localScale != scale) r.localScale = scale;
                // With an 800 by 600 area and k of 0.75, the box is sized about 1067 by 800, which
                // scales back to exactly fill the area.
                if (r.sizeDelta != size) r.sizeDelta = size;
            }
        }

        #endregion

        #region HUD customizer

        private RectTransform _hudCustomizer, _hudArea;
        private TextMeshProUGUI _editNote;
        private Button _editButton;

        /// <summary>
        /// Built on first open and afterwards only shown and hidden, so its controls keep their
        /// state. SetAsLastSibling draws it above the tab and any other overlay. The Edit Mode
        /// button is refreshed on each open because HudEdit.CanStart can change between opens. The
        /// scale is applied at once so the list isn't drawn unscaled for a frame.
        /// </summary>
        private void OpenHudCustomizer()
        {
            if (_hudCustomizer == null) BuildHudCustomizer();
            _hudCustomizer.gameObject.SetActive(true);
            _hudCustomizer.SetAsLastSibling();
            RefreshEditButton();
            ApplyTextScale();
        }

        private void CloseHudCustomizer()
        {
            if (_hudCustomizer != null) _hudCustomizer.gameObject.SetActive(false);
        }

        /// <summary>
        /// A full-size, nearly opaque backdrop takes every raycast, so the tab underneath can't be
        /// clicked while this overlay is open. The options list sits in the middle half and is
        /// scrolled and scaled the same way as the General column, but it has no scrollbar.
        /// </summary>
        private void BuildHudCustomizer()
        {
            RectTransform root = (RectTransform)transform;

            _hudCustomizer = ZallarexUI.Fill(ZallarexUI.Rect("CustomizeHud", root), 0f);
            Image backdrop = _hudCustomizer.gameObject.AddComponent<Image>();
            backdrop.color = new Color(0.05f, 0.045f, 0.04f, 0.98f);
            backdrop.raycastTarget = true;

            RectTransform areaBox = ZallarexUI.Rect("Options", _hudCustomizer);
            _hudArea = areaBox;
            areaBox.anchorMin = new Vector2(0.25f, 0f);
            areaBox.anchorMax = new Vector2(0.75f, 1f);
            areaBox.offsetMin = new Vector2(20f, 40f);
            areaBox.offsetMax = new Vector2(-20f, -70f);
            ScrollRect scroll = areaBox.gameObject.AddComponent<ScrollRect>();
            areaBox.gameObject.AddComponent<RectMask2D>();
            Image back = areaBox.gameObject.AddComponent<Image>();
            back.color = Color.clear;
            back.raycastTarget = true;
            RectTransform content = ZallarexUI.Rect("Content", areaBox);
            content.anchorMin = new Vector2(0f, 1f);
            content.anchorMax = new Vector2(1f, 1f);
            content.pivot = new Vector2(0.5f, 1f);
            content.anchoredPosition = Vector2.zero;
            content.offsetMin = new Vector2(0f, content.offsetMin.y);
            content.offsetMax = new Vector2(-14f, 0f);
            scroll.content = content;
            scroll.viewport = areaBox;
            _scaledLists.Add(new KeyValuePair<RectTransform, RectTransform>(content, areaBox));
            scroll.horizontal = false;
            scroll.vertical = true;
            scroll.movementType = ScrollRect.MovementType.Clamped;
            WheelScroll.Add(scroll);

            Heading(content, "Customize HUD");
            float y = -64f;
            Toggle(content, "Show HUD", ref y, () => _hud, v => _hud = v);
            Toggle(content, "Hide Valheim Bars", ref y, () => _hideBars, v => _hideBars = v);
            Toggle(content, "Show Resource Costs", ref y, () => _costs, v => _costs = v);
            Toggle(content, "Key Hints on the Right (after restart)", ref y, () => _keyHints, v => _keyHints = v);
            Toggle(content, "Hide Conviction Bar When Empty (Paladin)", ref y, () => _convHide, v => _convHide = v);
            y -= 6f;
            RowLabel(content, "Hotbar Slots", y, 0f, 0.5f);
            // Both - and + go through SetSlots, which clamps to 1 to 20 and refreshes the count
            // label and the dimmed keybind rows.
            AnchorRow((RectTransform)ZallarexUI.MakeButton(content, "Minus", "-", () => SetSlots(_slots - 1), 22f).transform, y, 0.5f, 0.6f);
            _slotsText = ZallarexUI.Text(content, "Slots", _slots.ToString(), 22f, Skin.TextColor, TextAlignmentOptions.Center);
            AnchorRow(_slotsText.rectTransform, y, 0.62f, 0.75f);
            AnchorRow((RectTransform)ZallarexUI.MakeButton(content, "Plus", "+", () => SetSlots(_slots + 1), 22f).transform, y, 0.77f, 0.87f);

            y -= 60f;
            SubHeading(content, "Move and Resize", ref y);
            _editButton = ZallarexUI.MakeButton(content, "EditMode", "Edit Mode", StartEditMode, 20f);
            AnchorRow((RectTransform)_editButton.transform, y, 0f, 1f);
            y -= 50f;
            _editNote = ZallarexUI.Text(content, "EditNote", "", 16f, Skin.Dim, TextAlignmentOptions.Left);
            AnchorRow(_editNote.rectTransform, y, 0f, 1f);
            // The note gets a taller rect than a normal row so either of its texts can wrap over
            // several lines.
            _editNote.rectTransform.sizeDelta = new Vector2(_editNote.rectTransform.sizeDelta.x, 70f);
            y -= 80f;
            content.sizeDelta = new Vector2(content.sizeDelta.x, -y + 10f);

            // The Done button and the bottom note are children of the overlay, not of the scrolled
            // list, so they stay put while the list scrolls.
            Button done = ZallarexUI.MakeButton(_hudCustomizer, "Done", "Done", CloseHudCustomizer, 18f);
            ZallarexUI.Place((RectTransform)done.transform, new Vector2(1f, 1f), new Vector2(1f, 1f), new Vector2(1f, 1f), new Vector2(-30f, -20f), new Vector2(140f, 38f));
            ZallarexUI.Place(ZallarexUI.Text(_hudCustomizer, "Note",
                "Press OK in the Settings menu to keep the options. Moves and layouts from Edit Mode are kept as you make them.",
                15f, Skin.Dim, TextAlignmentOptions.Center).rectTransform,
                new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0.5f, 0f), new Vector2(0f, 8f), new Vector2(-40f, 26f));
        }

        /// <summary>
        /// Enables the Edit Mode button only while HudEdit.CanStart is true, and sets the note to
        /// say either what Edit Mode does or when it can be used. HudEdit.Start is also given this
        /// method as a callback.
        /// </summary>
        private void RefreshEditButton()
        {
            bool ok = HudEdit.CanStart;
            if (_editButton != null) _editButton.interactable = ok;
            if (_editNote != null)
                _editNote.text = ok
                    ? "Hides the menus so you see your character and the HUD, and lets you drag every piece. Reset, Save Layout, Load Layout and Return are along the top; Escape returns too."
                    : "Edit Mode works in a world, with a character that has a class.";
        }

        /// <summary>
        /// Hands this tab and RefreshEditButton to HudEdit.Start; OnBack stops the edit again.
        /// </summary>
        private void StartEditMode()
        {
            if (!HudEdit.CanStart)                                          // in case that changed while this was open
            {
                RefreshEditButton();
                return;
            }
            ZallarexConfig.SlotCount.Value = _slots;                             // the hotbar builds the slots it was given, so the layout editor gets the slot count that's been staged
            HudEdit.Start(this, RefreshEditButton);
        }

        #endregion

        #region Nameplate customizer

        private RectTransform _customizer, _previewRoot, _previewFrame, _custArea;
        private Plate _preview, _npMiniPlate;
        private MiniScreen _npMini, _ptMini;
        private float _nextPreview;
        private ConfirmDialog _confirm;

        /// <summary>
        /// Uses the same lazy build-then-show pattern as the HUD customizer. ResetNameplate also
        /// calls this after destroying the old overlay, which makes it build a fresh one.
        /// </summary>
        private void OpenCustomizer()
        {
            if (_customizer == null) BuildCustomizer();
            _customizer.gameObject.SetActive(true);
            _customizer.SetAsLastSibling();
            _nextPreview = 0f;                                              // draw the preview now rather than a tick from now
            ApplyTextScale();
        }

        private void CloseCustomizer()
        {
            if (_customizer != null) _customizer.gameObject.SetActive(false);
        }

        /// <summary>
        /// The left 38% holds the scrolled options with a scrollbar. The right side holds the
        /// preview frame, the Done and Reset buttons, and a note. The sample plate and the
        /// fixed-spot mini screen are created here, and UpdatePreview draws into them. The controls
        /// read their starting state from the staged fields, so the whole overlay has to be rebuilt
        /// for a reset to show.
        /// </summary>
        private void BuildCustomizer()
        {
            RectTransform root = (RectTransform)transform;

            _customizer = ZallarexUI.Fill(ZallarexUI.Rect("CustomizeNameplate", root), 0f);
            Image backdrop = _customizer.gameObject.AddComponent<Image>();
            backdrop.color = new Color(0.05f, 0.045f, 0.04f, 0.98f);
            backdrop.raycastTarget = true;

            RectTransform areaBox = ZallarexUI.Rect("Options", _customizer);
            _custArea = areaBox;
            areaBox.anchorMin = new Vector2(0f, 0f);
            areaBox.anchorMax = new Vector2(0.38f, 1f);
            areaBox.offsetMin = new Vector2(30f, 40f);
            areaBox.offsetMax = new Vector2(-20f, -20f);
            ScrollRect scroll = areaBox.gameObject.AddComponent<ScrollRect>();
            areaBox.gameObject.AddComponent<RectMask2D>();
            Image back = areaBox.gameObject.AddComponent<Image>();
            back.color = Color.clear;
            back.raycastTarget = true;
            RectTransform content = ZallarexUI.Rect("Content", areaBox);
            content.anchorMin = new Vector2(0f, 1f);
            content.anchorMax = new Vector2(1f, 1f);
            content.pivot = new Vector2(0.5f, 1f);
            content.anchoredPosition = Vector2.zero;
            content.offsetMin = new Vector2(0f, content.offsetMin.y);
            content.offsetMax = new Vector2(-14f, 0f);
            scroll.content = content;
            scroll.viewport = areaBox;
            _scaledLists.Add(new KeyValuePair<RectTransform, RectTransform>(content, areaBox));
            scroll.horizontal = false;
            scroll.vertical = true;
            scroll.movementType = ScrollRect.MovementType.Clamped;
            WheelScroll.Add(scroll);

            Heading(content, "Customize Nameplate");
            float y = -64f;

            RowLabel(content, "Style", y, 0f, 0.4f);
            // This label is rewritten by the local Step function below rather than read through a
            // get delegate.
            TextMeshProUGUI chosen = ZallarexUI.Text(content, "StyleName", _npStyle, 20f, Color.white, TextAlignmentOptions.Center);
            AnchorRow(chosen.rectTransform, y, 0.52f, 0.86f);
            chosen.enableWordWrapping = false;
            AnchorRow((RectTransform)ZallarexUI.MakeButton(content, "StylePrev", "<", () => { Step(-1); }, 22f).transform, y, 0.42f, 0.5f);
            AnchorRow((RectTransform)ZallarexUI.MakeButton(content, "StyleNext", ">", () => { Step(1); }, 22f).transform, y, 0.88f, 0.96f);
            y -= 56f;
            // Staged with the rest, so a new font shows in the preview before it reaches the game at OK.
            FontRow(content, ref y, () => _npFont, v => _npFont = v);
            // Moves through Plate.Styles with wraparound. With 4 styles and the current one at
            // index 3, Step(1) gives (3 + 1 + 4) % 4 = 0. A name not in the list counts as index
            // 0, so Step(-1) then lands on index 3. Adding the length keeps the left operand of %
            // non-negative.
            void Step(int d)
            {
                string[] all = ZallaRex.UI.Plate.Styles;
                int i = System.Array.IndexOf(all, _npStyle);
                _npStyle = all[((i < 0 ? 0 : i) + d + all.Length) % all.Length];
                chosen.text = _npStyle;
            }

            Toggle(content, "Show Nameplates", ref y, () => _np, v => _np = v);
            Toggle(content, "Player Nameplates (when looking at them)", ref y, () => _npPlayers, v => _npPlayers = v);
            Toggle(content, "Fixed Spot (only the one you look at)", ref y, () => _npFixed, v => _npFixed = v);
            Slider(content, "Nameplate Size", ref y, 0.4f, 2f, () => _npSize, v => _npSize = v, 0.05f);
            // View Distance steps by 1 and reads in metres instead of the default percent readout.
            Slider(content, "View Distance", ref y, 5f, 30f, () => _npRange, v => _npRange = v, 1f, r => Mathf.RoundToInt(r) + " m");
            Slider(content, "Horizontal Spacing", ref y, 0f, 3f, () => _npSpaceH, v => _npSpaceH = v, 0.05f);
            Slider(content, "Vertical Spacing", ref y, 0f, 3f, () => _npSpaceV, v => _npSpaceV = v, 0.05f);
            Toggle(content, "Bar Percentages", ref y, () => _npPct, v => _npPct = v);
            Toggle(content, "Health Numbers", ref y, () => _npNums, v => _npNums = v);
            Toggle(content, "Section Titles", ref y, () => _npTitles, v => _npTitles = v);
            y -= 6f;

            Toggle(content, "Buffs", ref y, () => _npBuffs, v => _npBuffs = v);
            Toggle(content, "Buffs Always Show", ref y, () => _npBuffAlways, v => _npBuffAlways = v);
            Slider(content, "Buffs Size", ref y, 0.5f, 2f, () => _npBuffSize, v => _npBuffSize = v, 0.05f);
            // Row sliders run from 1 to 5 in steps of 1, and the setter rounds again to store an
            // int, so a drag to 2.4 stores row 2.
            Slider(content, "Buffs Row", ref y, 1f, 5f, () => _npBuffRow, v => _npBuffRow = Mathf.RoundToInt(v), 1f, r => "Row " + Mathf.RoundToInt(r));
            Toggle(content, "Debuffs", ref y, () => _npDebuffs, v => _npDebuffs = v);
            Toggle(content, "Debuffs Always Show", ref y, () => _npDebuffAlways, v => _npDebuffAlways = v);
            Slider(content, "Debuffs Size", ref y, 0.5f, 2f, () => _npDebuffSize, v => _npDebuffSize = v, 0.05f);
            Slider(content, "Debuffs Row", ref y, 1f, 5f, () => _npDebuffRow, v => _npDebuffRow = Mathf.RoundToInt(v), 1f, r => "Row " + Mathf.RoundToInt(r));
            Toggle(content, "Weaknesses", ref y, () => _npWeak, v => _npWeak = v);
            Toggle(content, "Weaknesses Always Show", ref y, () => _npWeakAlways, v => _npWeakAlways = v);
            Slider(content, "Weaknesses Size", ref y, 0.5f, 2f, () => _npWeakSize, v => _npWeakSize = v, 0.05f);
            Slider(content, "Weaknesses Row", ref y, 1f, 5f, () => _npWeakRow, v => _npWeakRow = Mathf.RoundToInt(v), 1f, r => "Row " + Mathf.RoundToInt(r));
            Toggle(content, "Resistances", ref y, () => _npResist, v => _npResist = v);
            Toggle(content, "Resistances Always Show", ref y, () => _npResistAlways, v => _npResistAlways = v);
            Slider(content, "Resistances Size", ref y, 0.5f, 2f, () => _npResistSize, v => _npResistSize = v, 0.05f);
            Slider(content, "Resistances Row", ref y, 1f, 5f, () => _npResistRow, v => _npResistRow = Mathf.RoundToInt(v), 1f, r => "Row " + Mathf.RoundToInt(r));
            Toggle(content, "Immunities", ref y, () => _npImmune, v => _npImmune = v);
            Toggle(content, "Immunities Always Show", ref y, () => _npImmuneAlways, v => _npImmuneAlways = v);
            Slider(content, "Immunities Size", ref y, 0.5f, 2f, () => _npImmuneSize, v => _npImmuneSize = v, 0.05f);
            Slider(content, "Immunities Row", ref y, 1f, 5f, () => _npImmuneRow, v => _npImmuneRow = Mathf.RoundToInt(v), 1f, r => "Row " + Mathf.RoundToInt(r));
            // Sets the content height from the final cursor, as in the General column.
            content.sizeDelta = new Vector2(content.sizeDelta.x, -y + 10f);

            RectTransform bar = ZallarexUI.Rect("ScrollBar", areaBox);
            bar.anchorMin = new Vector2(1f, 0f);
            bar.anchorMax = new Vector2(1f, 1f);
            bar.pivot = new Vector2(1f, 0.5f);
            bar.sizeDelta = new Vector2(8f, 0f);
            bar.anchoredPosition = Vector2.zero;
            Image barTrack = bar.gameObject.AddComponent<Image>();
            barTrack.color = new Color(0f, 0f, 0f, 0.5f);
            RectTransform slideArea = ZallarexUI.Fill(ZallarexUI.Rect("Sliding", bar), 0f);
            RectTransform handleSlide = ZallarexUI.Rect("Handle", slideArea);
            handleSlide.anchorMin = Vector2.zero;
            handleSlide.anchorMax = Vector2.one;
            handleSlide.sizeDelta = Vector2.zero;
            Image handle = handleSlide.gameObject.AddComponent<Image>();
            handle.color = Skin.Gold;
            Scrollbar scrollbar = bar.gameObject.AddComponent<Scrollbar>();
            scrollbar.handleRect = handleSlide;
            scrollbar.targetGraphic = handle;
            scrollbar.direction = Scrollbar.Direction.BottomToTop;
            scroll.verticalScrollbar = scrollbar;
            scroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;

            Image divider = ZallarexUI.Img(_customizer, "Divider", Skin.White, ZallarexUI.Alpha(Skin.Gold, 0.6f));
            divider.rectTransform.anchorMin = new Vector2(0.385f, 0f);
            divider.rectTransform.anchorMax = new Vector2(0.385f, 1f);
            divider.rectTransform.offsetMin = new Vector2(-1f, 30f);
            divider.rectTransform.offsetMax = new Vector2(1f, -30f);

            // The preview: a sample nameplate shown as every toggle changes, without touching a world.
            RectTransform previewSide = ZallarexUI.Rect("PreviewSide", _customizer);
            previewSide.anchorMin = new Vector2(0.4f, 0f);
            previewSide.anchorMax = new Vector2(1f, 1f);
            previewSide.offsetMin = new Vector2(10f, 30f);
            previewSide.offsetMax = new Vector2(-30f, -20f);
            Heading(previewSide, "Preview", TextAlignmentOptions.Center);

            Button done = ZallarexUI.MakeButton(previewSide, "Done", "Done", CloseCustomizer, 18f);
            ZallarexUI.Place((RectTransform)done.transform, new Vector2(1f, 1f), new Vector2(1f, 1f), new Vector2(1f, 1f), new Vector2(0f, 0f), new Vector2(140f, 38f));
            // Reset asks for confirmation first, through the dialog created at the end of this
            // method.
            Button reset = ZallarexUI.MakeButton(previewSide, "ResetNameplate", "Reset to Default", AskReset, 16f);
            ZallarexUI.Place((RectTransform)reset.transform, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(0f, 0f), new Vector2(190f, 38f));
            ZallarexUI.Place(ZallarexUI.Text(previewSide, "Note",
                "Shows how a monster's nameplate will look as you change the options. Press OK in the Settings menu to keep them.",
                15f, Skin.Dim, TextAlignmentOptions.Center).rectTransform,
                new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0.5f, 0f), new Vector2(0f, 0f), new Vector2(0f, 40f));

            // The frame leaves 50 units clear at the bottom for the note and 56 at the top for the
            // heading and buttons. Its RectMask2D clips any plate drawn past its edges.
            _previewFrame = ZallarexUI.Rect("Frame", previewSide);
            _previewFrame.anchorMin = Vector2.zero;
            _previewFrame.anchorMax = Vector2.one;
            _previewFrame.offsetMin = new Vector2(0f, 50f);
            _previewFrame.offsetMax = new Vector2(0f, -56f);
            Image frameBack = _previewFrame.gameObject.AddComponent<Image>();
            frameBack.color = new Color(0.16f, 0.2f, 0.17f, 0.9f);
            _previewFrame.gameObject.AddComponent<RectMask2D>();

            // PreviewRoot fills the frame until UpdatePreview raises its lower anchor for fixed
            // mode.
            _previewRoot = ZallarexUI.Fill(ZallarexUI.Rect("PreviewRoot", _previewFrame), 0f);
            _preview = new Plate(_previewRoot);

            // Fixed mode's spot, draggable: a small screen under the sample, showing where the fixed nameplate goes.
            _npMini = new MiniScreen(_previewFrame, "Your screen: drag the nameplate to place it", () => new Vector2(_npFixX, _npFixY), v => { _npFixX = v.x; _npFixY = v.y; }, () => { _npFixX = Def(ZallarexConfig.NpFixedX); _npFixY = Def(ZallarexConfig.NpFixedY); });
            // The small plate is a child of the mini screen's box and is anchored at the box's top
            // centre, so positions given to it are offsets from that point.
            _npMiniPlate = new Plate(_npMini.Box);
            _npMiniPlate.Rt.anchorMin = _npMiniPlate.Rt.anchorMax = new Vector2(0.5f, 1f);

            // The dialog is a child of this overlay, so it is destroyed and recreated along with
            // the overlay on reset.
            _confirm = ConfirmDialog.Create(_customizer);
        }

        /// <summary>
        /// Returns early if the dialog was never made. Otherwise ResetNameplate runs only when
        /// Reset is pressed, and Cancel passes null as its action.
        /// </summary>
        private void AskReset()
        {
            if (_confirm == null) return;
            _confirm.Show("Reset nameplate?", "Put every nameplate option back to its default: style, what shows, sizes, rows, spacing and distance.\nPress OK in the Settings menu afterwards to keep it.",
                "Reset", ResetNameplate, "Cancel", null);
        }

        /// <summary>
        /// Reads an entry's default value, which ConfigEntryBase returns as object, and casts it
        /// back to the entry's own type.
        /// </summary>
        private static T Def<T>(ConfigEntry<T> e) { return (T)e.DefaultValue; }

        /// <summary>Back to the shipped defaults, in the staged values only: the preview follows it at once, and nothing is kept unless the Settings menu's OK is pressed.</summary>
        private void ResetNameplate()
        {
            _np = Def(ZallarexConfig.Nameplates);
            _npPlayers = Def(ZallarexConfig.NpPlayers);
            _npSize = Def(ZallarexConfig.NpSize);
            _npRange = Def(ZallarexConfig.NpRange);
            _npFixed = Def(ZallarexConfig.NpFixed);
            _npFixX = Def(ZallarexConfig.NpFixedX);
            _npFixY = Def(ZallarexConfig.NpFixedY);
            _npSpaceH = Def(ZallarexConfig.NpSpaceH);
            _npSpaceV = Def(ZallarexConfig.NpSpaceV);
            _npPct = Def(ZallarexConfig.NpPercent);
            _npNums = Def(ZallarexConfig.NpNumbers);
            _npTitles = Def(ZallarexConfig.NpTitles);
            _npBuffs = Def(ZallarexConfig.NpBuffs); _npDebuffs = Def(ZallarexConfig.NpDebuffs); _npWeak = Def(ZallarexConfig.NpWeak); _npResist = Def(ZallarexConfig.NpResist); _npImmune = Def(ZallarexConfig.NpImmune);
            _npBuffSize = Def(ZallarexConfig.NpBuffSize); _npDebuffSize = Def(ZallarexConfig.NpDebuffSize); _npWeakSize = Def(ZallarexConfig.NpWeakSize); _npResistSize = Def(ZallarexConfig.NpResistSize); _npImmuneSize = Def(ZallarexConfig.NpImmuneSize);
            _npBuffRow = Def(ZallarexConfig.NpBuffRow); _npDebuffRow = Def(ZallarexConfig.NpDebuffRow); _npWeakRow = Def(ZallarexConfig.NpWeakRow); _npResistRow = Def(ZallarexConfig.NpResistRow); _npImmuneRow = Def(ZallarexConfig.NpImmuneRow);
            _npBuffAlways = Def(ZallarexConfig.NpBuffAlways); _npDebuffAlways = Def(ZallarexConfig.NpDebuffAlways); _npWeakAlways = Def(ZallarexConfig.NpWeakAlways); _npResistAlways = Def(ZallarexConfig.NpResistAlways); _npImmuneAlways = Def(ZallarexConfig.NpImmuneAlways);
            _npStyle = Def(ZallarexConfig.NpStyle);
            _npFont = Def(ZallarexConfig.NpFont);
            // The old options list is removed from _scaledLists before its overlay is destroyed,
            // so ApplyTextScale keeps only lists that will still exist; the rebuild registers its
            // own pair.
            RectTransform oldArea = _custArea;
            _scaledLists.RemoveAll(kv => kv.Value == oldArea);
            // Destroy takes effect at the end of the frame, so every reference to the old
            // overlay's parts is cleared here. OpenCustomizer then sees _customizer as null and
            // builds a new overlay straight away.
            if (_customizer != null) Destroy(_customizer.gameObject);
            _customizer = null;
            _preview = null;
            _npMini = null;
            _npMiniPlate = null;
            _custArea = null;
            OpenCustomizer();                                             // rebuilt, so the options and the preview match the staged defaults
        }

        /// <summary>Draws the preview from the staged values (not the config): NpOptions.Current is swapped for them while it draws and restored in the finally.</summary>
        private void UpdatePreview()
        {
            // Skips the redraw when the overlay was never built, is hidden, or has no sample
            // plate.
            if (_customizer == null || !_customizer.gameObject.activeInHierarchy || _preview == null) return;
            if (Time.unscaledTime < _nextPreview) return;                    // the preview is a stand-in; it doesn't need every frame
            // Redraws at most every 0.1 s of unscaled time, which keeps advancing while the game
            // is paused.
            _nextPreview = Time.unscaledTime + 0.1f;

            // Copies the staged nameplate fields into the reused option set. Size, range, fixed
            // mode and the fixed position are not set on it here; they are used directly below.
            NpOptions o = _staged;
            o.Pct = _npPct; o.Nums = _npNums; o.Buffs = _npBuffs; o.Debuffs = _npDebuffs; o.Weak = _npWeak; o.Resist = _npResist; o.Immune = _npImmune; o.Titles = _npTitles;
            o.BuffRow = _npBuffRow; o.DebuffRow = _npDebuffRow; o.WeakRow = _npWeakRow; o.ResistRow = _npResistRow; o.ImmuneRow = _npImmuneRow;
            o.BuffsAlways = _npBuffAlways; o.DebuffsAlways = _npDebuffAlways; o.WeakAlways = _npWeakAlways; o.ResistAlways = _npResistAlways; o.ImmuneAlways = _npImmuneAlways;
            o.Style = _npStyle; o.Font = _npFont; o.SpaceH = _npSpaceH; o.SpaceV = _npSpaceV;
            o.BuffSize = _npBuffSize; o.DebuffSize = _npDebuffSize; o.WeakSize = _npWeakSize; o.ResistSize = _npResistSize; o.ImmuneSize = _npImmuneSize;
            // Plate drawing reads NpOptions.Current, so for the length of this call it sees the
            // staged options. The finally puts the previous object back even if drawing throws.
            NpOptions saved = NpOptions.Current;
            NpOptions.Current = o;
            try
            {
                bool fixedMode = _npFixed && _npMini != null;
                // In fixed mode the big sample plate keeps the top of the frame, and the small screen takes the bottom.
                _previewRoot.anchorMin = new Vector2(0f, fixedMode ? 0.45f : 0f);
                _previewRoot.offsetMin = Vector2.zero;
                _previewRoot.offsetMax = Vector2.zero;
                // SetShown hides the mini screen outside fixed mode.
                if (_npMini != null) _npMini.SetShown(fixedMode);
                Rect frame = _previewRoot.rect;
                // One size, measured before drawing: how tall the plate is depends on the options, and the group has to fit.
                _preview.ShowSample(Vector2.zero, 1f);
                float artH = Mathf.Max(200f, _preview.ArtHeight);              // never 0, so this can't divide by zero
                // Fits the sample to 92% of the frame, treating 1599 as the sample's width, the
                // same factor the handle width uses below. A 700 by 400 frame with art 300 tall
                // gives min(644 / 1599, 368 / 300) = min(0.40, 1.23) = 0.40.
                float fit = Mathf.Min(frame.width * 0.92f / 1599f, frame.height * 0.92f / artH);
                // Sizes up to 1.4 shrink the sample in proportion, and larger sizes are capped at
                // the fitted scale. Size 0.7 gives half the fit, and size 2 gives the fit itself.
                float scale = Mathf.Min(fit, fit * _npSize / 1.4f);            // scaled with the nameplate size
                // The second draw uses the measured height to offset the plate down by half its
                // scaled height.
                _preview.ShowSample(new Vector2(0f, -artH * scale / 2f), scale);
                if (fixedMode)
                {
                    // Fit() gives the mini screen's factor from screen coordinates to preview
                    // units. The fixed position and the small plate's scale both go through it,
                    // and y is negated because the stored position counts down from the top.
                    float fit2 = _npMini.Fit();
                    float s2 = 0.25f * _npSize * fit2;
                    Vector2 pos = new Vector2(_npFixX * fit2, -_npFixY * fit2);
                    _npMiniPlate.ShowSample(pos, s2);
                    float h = _npMiniPlate.ArtHeight * s2;
                    float w = 1599f * s2;
                    // The drag handle is sized to the small plate: 1599 times the small scale wide
                    // and the plate's drawn height tall.
                    _npMini.PlaceHandle(new Vector2(0.5f, 1f), new Vector2(0.5f, 0f), pos, new Vector2(w, h));
                }
            }
            catch (System.Exception e)
            {
                // Failures are logged only when DebugLog is set; the next tick draws again.
                if (Plugin.DebugLog.Value) Plugin.Log.LogWarning("Nameplate preview: " + e.Message);
            }
            finally { NpOptions.Current = saved; }
        }

        #endregion

        #region Affix glossary

        private RectTransform _glossary, _glossaryList, _glossaryArea;
        private TextMeshProUGUI _glossaryText;

        /// <summary>
        /// Refills the text from Affixes.GlossaryText on every open, then sizes the body and the
        /// list to fit it and scrolls back to the top.
        /// </summary>
        private void OpenGlossary()
        {
            if (_glossary == null) BuildGlossary();
            _glossary.gameObject.SetActive(true);
            _glossary.SetAsLastSibling();
            _glossaryText.text = Affixes.GlossaryText();
            // Size the body to its text, so the box scrolls over all of it.
            Canvas.ForceUpdateCanvases();
            float bodyWidth = _glossaryList.rect.width > 10f ? _glossaryList.rect.width : 900f;
            // Takes the preferred height of the text wrapped at that width, plus 20 of padding;
            // the list is 20 taller again. For text that needs 1500 units, the body is 1520 tall
            // and the list 1540.
            float bodyH = _glossaryText.GetPreferredValues(_glossaryText.text, bodyWidth, 0f).y + 20f;
            _glossaryText.rectTransform.sizeDelta = new Vector2(0f, bodyH);
            _glossaryList.sizeDelta = new Vector2(_glossaryList.sizeDelta.x, bodyH + 20f);
            _glossaryList.anchoredPosition = Vector2.zero;
        }

        private void CloseGlossary()
        {
            if (_glossary != null) _glossary.gameObject.SetActive(false);
        }

        /// <summary>
        /// Builds a full overlay with a heading row and Done button at the top and a scrolled body
        /// of wrapped rich text below. The list is not added to _scaledLists, so the glossary keeps
        /// its own size whatever the Text Size.
        /// </summary>
        private void BuildGlossary()
        {
            RectTransform root = (RectTransform)transform;
            _glossary = ZallarexUI.Fill(ZallarexUI.Rect("AffixGlossary", root), 0f);
            Image backdrop = _glossary.gameObject.AddComponent<Image>();
            backdrop.color = new Color(0.05f, 0.045f, 0.04f, 0.98f);
            backdrop.raycastTarget = true;

            RectTransform head = ZallarexUI.Rect("Head", _glossary);
            head.anchorMin = new Vector2(0f, 1f);
            head.anchorMax = new Vector2(1f, 1f);
            head.pivot = new Vector2(0.5f, 1f);
            head.anchoredPosition = new Vector2(0f, -20f);
            // The head row spans the width less 40 on each side, is 50 tall and sits 20 below the
            // top, with the Done button at its top right.
            head.sizeDelta = new Vector2(-80f, 50f);
            Heading(head, "Affix Glossary");
            ZallarexUI.Place((RectTransform)ZallarexUI.MakeButton(head, "Done", "Done", CloseGlossary, 18f).transform, new Vector2(1f, 1f), new Vector2(1f, 1f), new Vector2(1f, 1f), new Vector2(0f, 0f), new Vector2(140f, 38f));

            RectTransform box = ZallarexUI.Rect("Text", _glossary);
            _glossaryArea = box;
            box.anchorMin = Vector2.zero;
            box.anchorMax = Vector2.one;
            box.offsetMin = new Vector2(40f, 30f);
            // The 84 unit top offset leaves room for the head row above the text box.
            box.offsetMax = new Vector2(-40f, -84f);
            ScrollRect scroll = box.gameObject.AddComponent<ScrollRect>();
            box.gameObject.AddComponent<RectMask2D>();
            Image back = box.gameObject.AddComponent<Image>();
            back.color = Color.clear;
            back.raycastTarget = true;
            RectTransform list = ZallarexUI.Rect("Content", box);
            _glossaryList = list;
            list.anchorMin = new Vector2(0f, 1f);
            list.anchorMax = new Vector2(1f, 1f);
            list.pivot = new Vector2(0.5f, 1f);
            list.anchoredPosition = Vector2.zero;
            list.offsetMin = new Vector2(0f, list.offsetMin.y);
            // The 18 unit right inset keeps the text clear of the 8 wide scrollbar.
            list.offsetMax = new Vector2(-18f, 0f);
            scroll.content = list;
            scroll.viewport = box;
            scroll.horizontal = false;
            scroll.vertical = true;
            scroll.movementType = ScrollRect.MovementType.Clamped;
            WheelScroll.Add(scroll);

            _glossaryText = ZallarexUI.Text(list, "Body", "", 20f, Skin.TextColor, TextAlignmentOptions.TopLeft);
            RectTransform body = _glossaryText.rectTransform;
            body.anchorMin = new Vector2(0f, 1f);
            body.anchorMax = new Vector2(1f, 1f);
            body.pivot = new Vector2(0.5f, 1f);
            body.anchoredPosition = Vector2.zero;
            // A starting height only; OpenGlossary replaces it once the text is known.
            body.sizeDelta = new Vector2(0f, 100f);
            _glossaryText.enableWordWrapping = true;
            _glossaryText.richText = true;

            RectTransform bar = ZallarexUI.Rect("ScrollBar", box);
            bar.anchorMin = new Vector2(1f, 0f);
            bar.anchorMax = new Vector2(1f, 1f);
            bar.pivot = new Vector2(1f, 0.5f);
            bar.sizeDelta = new Vector2(8f, 0f);
            bar.anchoredPosition = Vector2.zero;
            Image barTrack = bar.gameObject.AddComponent<Image>();
            barTrack.color = new Color(0f, 0f, 0f, 0.5f);
            RectTransform slideArea = ZallarexUI.Fill(ZallarexUI.Rect("Sliding", bar), 0f);
            RectTransform handleSlide = ZallarexUI.Rect("Handle", slideArea);
            handleSlide.anchorMin = Vector2.zero;
            handleSlide.anchorMax = Vector2.one;
            handleSlide.sizeDelta = Vector2.zero;
            Image handle = handleSlide.gameObject.AddComponent<Image>();
            handle.color = Skin.Gold;
            Scrollbar scrollbar = bar.gameObject.AddComponent<Scrollbar>();
            scrollbar.handleRect = handleSlide;
            scrollbar.targetGraphic = handle;
            scrollbar.direction = Scrollbar.Direction.BottomToTop;
            scroll.verticalScrollbar = scrollbar;
            scroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;
        }

        #endregion

        #region Party frame customizer

        /// <summary>
        /// Stages the party frame options, called from Load. A style not in Plate.Styles falls back
        /// to "Minimal 2", and a font not in ZallarexFonts.Names falls back to "Averia Sans Bold".
        /// The remaining values are taken as stored.
        /// </summary>
        private void LoadParty()
        {
            _ptStyle = System.Array.IndexOf(ZallaRex.UI.Plate.Styles, ZallarexConfig.PartyStyle.Value) >= 0 ? ZallarexConfig.PartyStyle.Value : "Minimal 2";
            _ptPct = ZallarexConfig.PartyPct.Value; _ptNums = ZallarexConfig.PartyNums.Value; _ptTitles = ZallarexConfig.PartyTitles.Value;
            _ptBuffs = ZallarexConfig.PartyBuffs.Value; _ptDebuffs = ZallarexConfig.PartyDebuffs.Value;
            _ptBuffAlways = ZallarexConfig.PartyBuffAlways.Value; _ptDebuffAlways = ZallarexConfig.PartyDebuffAlways.Value;
            _ptBuffSize = ZallarexConfig.PartyBuffSize.Value; _ptDebuffSize = ZallarexConfig.PartyDebuffSize.Value;
            _ptBuffRow = ZallarexConfig.PartyBuffRow.Value; _ptDebuffRow = ZallarexConfig.PartyDebuffRow.Value;
            _ptSpaceH = ZallarexConfig.PartySpaceH.Value; _ptSpaceV = ZallarexConfig.PartySpaceV.Value; _ptGap = ZallarexConfig.PartyGap.Value;
            _ptX = ZallarexConfig.PartyX.Value; _ptY = ZallarexConfig.PartyY.Value;
            _ptFont = System.Array.IndexOf(ZallarexFonts.Names, ZallarexConfig.PartyFont.Value) >= 0 ? ZallarexConfig.PartyFont.Value : "Averia Sans Bold";
        }

        /// <summary>
        /// Uses the same lazy build-then-show pattern; zeroing _ptNext makes the next Update draw
        /// the preview at once.
        /// </summary>
        private void OpenPartyCustomizer()
        {
            if (_ptCustomizer == null) BuildPartyCustomizer();
            _ptCustomizer.gameObject.SetActive(true);
            _ptCustomizer.SetAsLastSibling();
            _ptNext = 0f;
            ApplyTextScale();
        }

        private void ClosePartyCustomizer()
        {
            if (_ptCustomizer != null) _ptCustomizer.gameObject.SetActive(false);
        }

        /// <summary>
        /// The party overlay, its preview frame, the upper root the large samples are drawn in, and
        /// its options list. The list is kept so ResetParty can remove it from the scale pass.
        /// </summary>
        private RectTransform _ptCustomizer, _ptFrame, _ptRoot, _ptArea;
        /// <summary>
        /// Two sample plates in the large preview and two in the mini screen, all drawn from
        /// SampleA and SampleB.
        /// </summary>
        private Plate _ptA, _ptB, _ptMiniA, _ptMiniB;
        private float _ptNext;
        private ConfirmDialog _ptConfirm;

        /// <summary>
        /// Laid out like the nameplate customizer, with options on the left 38% under a scrollbar
        /// and the preview on the right. Here, however, the mini screen is always shown and the
        /// root is always limited to the upper part. Four plates are made, all anchored at their
        /// parent's top-left, so the preview places them by offsets.
        /// </summary>
        private void BuildPartyCustomizer()
        {
            RectTransform root = (RectTransform)transform;

            _ptCustomizer = ZallarexUI.Fill(ZallarexUI.Rect("CustomizePartyFrames", root), 0f);
            Image backdrop = _ptCustomizer.gameObject.AddComponent<Image>();
            backdrop.color = new Color(0.05f, 0.045f, 0.04f, 0.98f);
            backdrop.raycastTarget = true;

            RectTransform areaBox = ZallarexUI.Rect("Options", _ptCustomizer);
            _ptArea = areaBox;
            areaBox.anchorMin = new Vector2(0f, 0f);
            areaBox.anchorMax = new Vector2(0.38f, 1f);
            areaBox.offsetMin = new Vector2(30f, 40f);
            areaBox.offsetMax = new Vector2(-20f, -20f);
            ScrollRect scroll = areaBox.gameObject.AddComponent<ScrollRect>();
            areaBox.gameObject.AddComponent<RectMask2D>();
            Image back = areaBox.gameObject.AddComponent<Image>();
            back.color = Color.clear;
            back.raycastTarget = true;
            RectTransform content = ZallarexUI.Rect("Content", areaBox);
            content.anchorMin = new Vector2(0f, 1f);
            content.anchorMax = new Vector2(1f, 1f);
            content.pivot = new Vector2(0.5f, 1f);
            content.anchoredPosition = Vector2.zero;
            content.offsetMin = new Vector2(0f, content.offsetMin.y);
            content.offsetMax = new Vector2(-14f, 0f);
            scroll.content = content;
            scroll.viewport = areaBox;
            _scaledLists.Add(new KeyValuePair<RectTransform, RectTransform>(content, areaBox));
            scroll.horizontal = false;
            scroll.vertical = true;
            scroll.movementType = ScrollRect.MovementType.Clamped;
            WheelScroll.Add(scroll);

            Heading(content, "Customize Party Frames");
            float y = -64f;

            RowLabel(content, "Style", y, 0f, 0.4f);
            TextMeshProUGUI chosen = ZallarexUI.Text(content, "StyleName", _ptStyle, 20f, Color.white, TextAlignmentOptions.Center);
            AnchorRow(chosen.rectTransform, y, 0.52f, 0.86f);
            chosen.enableWordWrapping = false;
            AnchorRow((RectTransform)ZallarexUI.MakeButton(content, "StylePrev", "<", () => { Step(-1); }, 22f).transform, y, 0.42f, 0.5f);
            AnchorRow((RectTransform)ZallarexUI.MakeButton(content, "StyleNext", ">", () => { Step(1); }, 22f).transform, y, 0.88f, 0.96f);
            y -= 56f;
            FontRow(content, ref y, () => _ptFont, v => _ptFont = v);
            void Step(int d)
            {
                string[] all = ZallaRex.UI.Plate.Styles;
                int i = System.Array.IndexOf(all, _ptStyle);
                _ptStyle = all[((i < 0 ? 0 : i) + d + all.Length) % all.Length];
                chosen.text = _ptStyle;
            }

            Toggle(content, "Show Party Frames", ref y, () => _partyFrames, v => _partyFrames = v);
            Slider(content, "Party Frame Size", ref y, 0.5f, 2f, () => _partySize, v => _partySize = v, 0.05f);
            // Member spacing runs from 0 to 80 in whole units and reads in px; the preview scales
            // it by the same fit as the plates.
            Slider(content, "Spacing Between Members", ref y, 0f, 80f, () => _ptGap, v => _ptGap = v, 1f, v => Mathf.RoundToInt(v) + " px");
            Slider(content, "Horizontal Spacing", ref y, 0f, 3f, () => _ptSpaceH, v => _ptSpaceH = v, 0.05f);
            Slider(content, "Vertical Spacing", ref y, 0f, 3f, () => _ptSpaceV, v => _ptSpaceV = v, 0.05f);
            Toggle(content, "Bar Percentages", ref y, () => _ptPct, v => _ptPct = v);
            Toggle(content, "Bar Numbers", ref y, () => _ptNums, v => _ptNums = v);
            Toggle(content, "Section Titles", ref y, () => _ptTitles, v => _ptTitles = v);
            y -= 6f;
            Toggle(content, "Buffs", ref y, () => _ptBuffs, v => _ptBuffs = v);
            Toggle(content, "Buffs Always Show", ref y, () => _ptBuffAlways, v => _ptBuffAlways = v);
            Slider(content, "Buffs Size", ref y, 0.5f, 2f, () => _ptBuffSize, v => _ptBuffSize = v, 0.05f);
            Slider(content, "Buffs Row", ref y, 1f, 5f, () => _ptBuffRow, v => _ptBuffRow = Mathf.RoundToInt(v), 1f, r => "Row " + Mathf.RoundToInt(r));
            Toggle(content, "Debuffs", ref y, () => _ptDebuffs, v => _ptDebuffs = v);
            Toggle(content, "Debuffs Always Show", ref y, () => _ptDebuffAlways, v => _ptDebuffAlways = v);
            Slider(content, "Debuffs Size", ref y, 0.5f, 2f, () => _ptDebuffSize, v => _ptDebuffSize = v, 0.05f);
            Slider(content, "Debuffs Row", ref y, 1f, 5f, () => _ptDebuffRow, v => _ptDebuffRow = Mathf.RoundToInt(v), 1f, r => "Row " + Mathf.RoundToInt(r));
            content.sizeDelta = new Vector2(content.sizeDelta.x, -y + 10f);

            RectTransform bar = ZallarexUI.Rect("ScrollBar", areaBox);
            bar.anchorMin = new Vector2(1f, 0f);
            bar.anchorMax = new Vector2(1f, 1f);
            bar.pivot = new Vector2(1f, 0.5f);
            bar.sizeDelta = new Vector2(8f, 0f);
            bar.anchoredPosition = Vector2.zero;
            Image barTrack = bar.gameObject.AddComponent<Image>();
            barTrack.color = new Color(0f, 0f, 0f, 0.5f);
            RectTransform slideArea = ZallarexUI.Fill(ZallarexUI.Rect("Sliding", bar), 0f);
            RectTransform handleSlide = ZallarexUI.Rect("Handle", slideArea);
            handleSlide.anchorMin = Vector2.zero;
            handleSlide.anchorMax = Vector2.one;
            handleSlide.sizeDelta = Vector2.zero;
            Image handle = handleSlide.gameObject.AddComponent<Image>();
            handle.color = Skin.Gold;
            Scrollbar scrollbar = bar.gameObject.AddComponent<Scrollbar>();
            scrollbar.handleRect = handleSlide;
            scrollbar.targetGraphic = handle;
            scrollbar.direction = Scrollbar.Direction.BottomToTop;
            scroll.verticalScrollbar = scrollbar;
            scroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;

            Image divider = ZallarexUI.Img(_ptCustomizer, "Divider", Skin.White, ZallarexUI.Alpha(Skin.Gold, 0.6f));
            divider.rectTransform.anchorMin = new Vector2(0.385f, 0f);
            divider.rectTransform.anchorMax = new Vector2(0.385f, 1f);
            divider.rectTransform.offsetMin = new Vector2(-1f, 30f);
            divider.rectTransform.offsetMax = new Vector2(1f, -30f);

            RectTransform previewSide = ZallarexUI.Rect("PreviewSide", _ptCustomizer);
            previewSide.anchorMin = new Vector2(0.4f, 0f);
            previewSide.anchorMax = new Vector2(1f, 1f);
            previewSide.offsetMin = new Vector2(10f, 30f);
            previewSide.offsetMax = new Vector2(-30f, -20f);
            Heading(previewSide, "Preview", TextAlignmentOptions.Center);

            ZallarexUI.Place((RectTransform)ZallarexUI.MakeButton(previewSide, "Done", "Done", ClosePartyCustomizer, 18f).transform, new Vector2(1f, 1f), new Vector2(1f, 1f), new Vector2(1f, 1f), new Vector2(0f, 0f), new Vector2(140f, 38f));
            ZallarexUI.Place((RectTransform)ZallarexUI.MakeButton(previewSide, "ResetPartyFrames", "Reset to Default", AskResetParty, 16f).transform, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(0f, 0f), new Vector2(190f, 38f));
            ZallarexUI.Place(ZallarexUI.Text(previewSide, "Note",
                "Two sample party members, as they'll look, and below, where they sit on your screen. Press OK in the Settings menu to keep the changes.",
                15f, Skin.Dim, TextAlignmentOptions.Center).rectTransform,
                new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0.5f, 0f), new Vector2(0f, 0f), new Vector2(0f, 40f));

            _ptFrame = ZallarexUI.Rect("Frame", previewSide);
            _ptFrame.anchorMin = Vector2.zero;
            _ptFrame.anchorMax = Vector2.one;
            _ptFrame.offsetMin = new Vector2(0f, 50f);
            _ptFrame.offsetMax = new Vector2(0f, -56f);
            Image frameBack = _ptFrame.gameObject.AddComponent<Image>();
            frameBack.color = new Color(0.16f, 0.2f, 0.17f, 0.9f);
            _ptFrame.gameObject.AddComponent<RectMask2D>();

            _ptRoot = ZallarexUI.Fill(ZallarexUI.Rect("PreviewRoot", _ptFrame), 0f);
            _ptRoot.anchorMin = new Vector2(0f, 0.45f);                      // the top part: the small screen below takes the rest, as in the fixed nameplate preview
            _ptRoot.offsetMin = Vector2.zero;
            _ptRoot.offsetMax = Vector2.zero;
            _ptA = new Plate(_ptRoot);
            _ptB = new Plate(_ptRoot);
            // The handle reads and writes the staged party position, and its reset delegate
            // restores the config defaults.
            _ptMini = new MiniScreen(_ptFrame, "Your screen: drag the first party member to move the frames", () => new Vector2(_ptX, _ptY), v => { _ptX = v.x; _ptY = v.y; }, () => { _ptX = Def(ZallarexConfig.PartyX); _ptY = Def(ZallarexConfig.PartyY); });
            _ptMini.SetShown(true);
            _ptMiniA = new Plate(_ptMini.Box);
            _ptMiniB = new Plate(_ptMini.Box);
            // Top-left anchors make each plate's position an offset from its parent's top-left
            // corner, which the negative y values in UpdatePartyPreview count down from.
            foreach (Plate m in new Plate[] { _ptA, _ptB, _ptMiniA, _ptMiniB }) m.Rt.anchorMin = m.Rt.anchorMax = new Vector2(0f, 1f);

            _ptConfirm = ConfirmDialog.Create(_ptCustomizer);
        }

        private void AskResetParty()
        {
            // Returns early if the dialog was never made; ResetParty runs only when Reset is
            // pressed.
            if (_ptConfirm == null) return;
            _ptConfirm.Show("Reset party frames?", "Put every party frame option back to its default: style, what shows, sizes, rows and spacing.\nPress OK in the Settings menu afterwards to keep it.",
                "Reset", ResetParty, "Cancel", null);
        }

        /// <summary>
        /// Puts the party fields back to their config defaults, including the show toggle, size and
        /// position. The old options list is removed from the scale pass, and the overlay is
        /// destroyed and built again so its controls and preview read the new values.
        /// </summary>
        private void ResetParty()
        {
            _partyFrames = Def(ZallarexConfig.PartyFrames); _partySize = Def(ZallarexConfig.PartyFrameSize);
            _ptStyle = Def(ZallarexConfig.PartyStyle);
            _ptPct = Def(ZallarexConfig.PartyPct); _ptNums = Def(ZallarexConfig.PartyNums); _ptTitles = Def(ZallarexConfig.PartyTitles);
            _ptBuffs = Def(ZallarexConfig.PartyBuffs); _ptDebuffs = Def(ZallarexConfig.PartyDebuffs);
            _ptBuffAlways = Def(ZallarexConfig.PartyBuffAlways); _ptDebuffAlways = Def(ZallarexConfig.PartyDebuffAlways);
            _ptBuffSize = Def(ZallarexConfig.PartyBuffSize); _ptDebuffSize = Def(ZallarexConfig.PartyDebuffSize);
            _ptBuffRow = Def(ZallarexConfig.PartyBuffRow); _ptDebuffRow = Def(ZallarexConfig.PartyDebuffRow);
            _ptSpaceH = Def(ZallarexConfig.PartySpaceH); _ptSpaceV = Def(ZallarexConfig.PartySpaceV); _ptGap = Def(ZallarexConfig.PartyGap);
            _ptX = Def(ZallarexConfig.PartyX); _ptY = Def(ZallarexConfig.PartyY);
            _ptFont = Def(ZallarexConfig.PartyFont);
            RectTransform oldArea = _ptArea;
            _scaledLists.RemoveAll(kv => kv.Value == oldArea);
            if (_ptCustomizer != null) Destroy(_ptCustomizer.gameObject);
            _ptCustomizer = null; _ptA = _ptB = _ptMiniA = _ptMiniB = null; _ptMini = null; _ptArea = null;
            OpenPartyCustomizer();
        }

        /// <summary>Same scheme as the nameplate preview, but drawn the way two party members will be.</summary>
        private void UpdatePartyPreview()
        {
            // Skips the redraw when the overlay was never built, is hidden, or has no sample
            // plate; it redraws at most every 0.1 s of unscaled time.
            if (_ptCustomizer == null || !_ptCustomizer.gameObject.activeInHierarchy || _ptA == null) return;
            if (Time.unscaledTime < _ptNext) return;
            _ptNext = Time.unscaledTime + 0.1f;
            // Only buffs and debuffs are staged for party frames; weaknesses, resistances and
            // immunities are switched off in the option set below.
            NpOptions o = _ptStaged;
            o.Style = _ptStyle; o.Pct = _ptPct; o.Nums = _ptNums; o.Titles = _ptTitles; o.Font = _ptFont;
            o.Buffs = _ptBuffs; o.Debuffs = _ptDebuffs; o.BuffsAlways = _ptBuffAlways; o.DebuffsAlways = _ptDebuffAlways;
            o.BuffSize = _ptBuffSize; o.DebuffSize = _ptDebuffSize; o.BuffRow = _ptBuffRow; o.DebuffRow = _ptDebuffRow;
            o.SpaceH = _ptSpaceH; o.SpaceV = _ptSpaceV; o.Weak = o.Resist = o.Immune = false;
            NpOptions saved = NpOptions.Current;
            NpOptions.Current = o;
            try
            {
                SampleA.LastHeard = SampleB.LastHeard = Time.time;         // so the frames don't fade in the preview
                // Both samples are drawn once at scale 1 to measure their art heights before the
                // pair is laid out.
                _ptA.ShowMember(SampleA, Vector2.zero, 1f);
                _ptB.ShowMember(SampleB, Vector2.zero, 1f);
                float h1 = _ptA.ArtHeight, h2 = _ptB.ArtHeight;
                Rect frame = _ptRoot.rect;
                // Both samples are fitted as a group. With unit 0.17 the group is 1599 * 0.17 * 2,
                // about 544, wide and (h1 + h2) * 0.34 + 80 tall. For a 600 by 300 frame with both
                // heights 200, fit = min(540 / 544, 270 / 216), about 0.99.
                float unit = 0.17f;
                float groupW = 1599f * unit * 2f;
                float groupH = (h1 + h2) * unit * 2f + 80f;
                float fit = Mathf.Min(frame.width * 0.9f / groupW, frame.height * 0.9f / groupH);
                // Scale and gap go through the same fit, so the gap grows and shrinks with the
                // plates. At size 1 with a fit of 0.99, the scale is about 0.169.
                float scale = unit * _partySize * fit;
                float gap = _ptGap * fit;
                // One above the other in the upper part of the frame (the lower one holds the small screen).
                float left = 20f + 1599f * scale / 2f;
                float top = 20f;
                // The first member's y is the top margin plus its scaled height; the second sits
                // one gap plus its own scaled height further down.
                _ptA.ShowMember(SampleA, new Vector2(left, -(top + h1 * scale)), scale);
                _ptB.ShowMember(SampleB, new Vector2(left, -(top + h1 * scale + gap + h2 * scale)), scale);
                if (_ptMini != null && _ptMiniA != null)
                {
                    // The mini screen uses its own fit to map the staged position and the gap into
                    // its box.
                    float fitM = _ptMini.Fit();
                    float scaleM = unit * _partySize * fitM;
                    float gapM = _ptGap * fitM;
                    float posX = _ptX * fitM + 1599f * scaleM / 2f;        // the plates are centred, so shift by half their width
                    float posY = _ptY * fitM;
                    _ptMiniA.ShowMember(SampleA, new Vector2(posX, -(posY + h1 * scaleM)), scaleM);
                    _ptMiniB.ShowMember(SampleB, new Vector2(posX, -(posY + h1 * scaleM + gapM + h2 * scaleM)), scaleM);
                    // The drag handle covers only the first member. It starts at the frames'
                    // unshifted left edge and is sized to that member's drawn width and height.
                    _ptMini.PlaceHandle(new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(_ptX * fitM, -posY), new Vector2(1599f * scaleM, h1 * scaleM));
                }
            }
            catch (System.Exception e)
            {
                if (Plugin.DebugLog.Value) Plugin.Log.LogWarning("Party frame preview: " + e.Message);
            }
            finally { NpOptions.Current = saved; }
        }

        #endregion

        #region Controls

        /// <summary>
        /// Puts a gold title of size 28 across the top 38 units of the parent, with a 2 unit line
        /// at -42; callers start their row cursor at -64, below both.
        /// </summary>
        private static void Heading(RectTransform parent, string text, TextAlignmentOptions align = TextAlignmentOptions.Left)
        {
            ZallarexUI.Place(ZallarexUI.Text(parent, "Heading", text, 28f, Skin.Gold, align).rectTransform,
                new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, 0f), new Vector2(0f, 38f));
            ZallarexUI.Place(ZallarexUI.Img(parent, "HeadingLine", Skin.White, ZallarexUI.Alpha(Skin.Gold, 0.6f)).rectTransform,
                new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, -42f), new Vector2(0f, 2f));
        }

        /// <summary>
        /// Stretches r over the horizontal fraction from..to of its parent at full height with no
        /// offsets. Span(r, 0.33, 0.68) covers 33% to 68% of the row.
        /// </summary>
        private static void Span(RectTransform r, float from, float to)
        {
            r.anchorMin = new Vector2(from, 0f);
            r.anchorMax = new Vector2(to, 1f);
            r.offsetMin = Vector2.zero;
            r.offsetMax = Vector2.zero;
        }

        /// <summary>
        /// Places r as a row at cursor y between the fractions from and to, with a top pivot and a
        /// height of RowH - 10 = 40. It doesn't move the cursor; the helpers that wrap it, or their
        /// callers, do that.
        /// </summary>
        private static void AnchorRow(RectTransform r, float y, float from, float to)
        {
            r.anchorMin = new Vector2(from, 1f);
            r.anchorMax = new Vector2(to, 1f);
            r.pivot = new Vector2(0.5f, 1f);
            r.anchoredPosition = new Vector2(0f, y);
            r.sizeDelta = new Vector2(0f, RowH - 10f);
        }

        /// <summary>
        /// A non-wrapping gold label placed with AnchorRow; it leaves the cursor where it is.
        /// </summary>
        private static void RowLabel(RectTransform parent, string text, float y, float from, float to)
        {
            TextMeshProUGUI label = ZallarexUI.Text(parent, "Label", text, 19f, Skin.Gold, TextAlignmentOptions.Left);
            AnchorRow(label.rectTransform, y, from, to);
            label.enableWordWrapping = false;
        }

        /// <summary>
        /// A slot-styled plate with a centred label. The label is returned so the caller can change
        /// its text later.
        /// </summary>
        private static TextMeshProUGUI Plate(RectTransform parent, string text, float y, float from, float to)
        {
            Image plate = ZallarexUI.Img(parent, "Plate", Skin.Slot, Color.white);
            AnchorRow(plate.rectTransform, y, from, to);
            TextMeshProUGUI label = ZallarexUI.Text(plate.transform, "Key", text, 19f, Color.white, TextAlignmentOptions.Center);
            ZallarexUI.Fill(label.rectTransform, 2f);
            label.enableWordWrapping = false;
            return label;
        }

        private static void ChangeButton(RectTransform parent, float y, float from, float to, System.Action onClick)
        {
            AnchorRow((RectTransform)ZallarexUI.MakeButton(parent, "Change", "Change", onClick, 16f).transform, y, from, to);
        }

        /// <summary>
        /// A bold title row of size 22 with a faint line under it at y - 38, after which the cursor
        /// moves down one RowH.
        /// </summary>
        private static void SubHeading(RectTransform parent, string text, ref float y)
        {
            TextMeshProUGUI label = ZallarexUI.Text(parent, "SubHeading", text, 22f, Skin.Gold, TextAlignmentOptions.Left);
            AnchorRow(label.rectTransform, y, 0f, 1f);
            label.fontStyle = FontStyles.Bold;
            Image line = ZallarexUI.Img(parent, "SubLine", Skin.White, ZallarexUI.Alpha(Skin.Gold, 0.4f));
            line.rectTransform.anchorMin = new Vector2(0f, 1f);
            line.rectTransform.anchorMax = new Vector2(1f, 1f);
            line.rectTransform.pivot = new Vector2(0.5f, 1f);
            line.rectTransform.anchoredPosition = new Vector2(0f, y - RowH + 12f);
            line.rectTransform.sizeDelta = new Vector2(0f, 1f);
            y -= RowH;
        }

        /// <summary>
        /// Builds a labelled horizontal slider between min and max with a readout on the right,
        /// then moves the cursor down one RowH. The start value is clamped to the range for display
        /// only, so the staged field changes only once the slider moves. Each change is snapped to
        /// step before it reaches set and the readout; the slider's own position is not snapped.
        /// The default readout shows percent, so 1.25 reads 125%.
        /// </summary>
        private static void Slider(RectTransform parent, string text, ref float y, float min, float max, System.Func<float> get, System.Action<float> set, float step = 0.05f, System.Func<float, string> show = null)
        {
            show = show ?? (v => Mathf.RoundToInt(v * 100f) + "%");
            RowLabel(parent, text, y, 0f, 0.45f);

            RectTransform area = ZallarexUI.Rect("Slider", parent);
            AnchorRow(area, y, 0.47f, 0.82f);
            Image back = ZallarexUI.Img(area, "Background", Skin.White, new Color(0f, 0f, 0f, 0.6f));
            back.rectTransform.anchorMin = new Vector2(0f, 0.5f);
            back.rectTransform.anchorMax = new Vector2(1f, 0.5f);
            back.rectTransform.sizeDelta = new Vector2(0f, 8f);
            back.rectTransform.anchoredPosition = Vector2.zero;
            RectTransform fillArea = ZallarexUI.Rect("FillArea", area);
            fillArea.anchorMin = new Vector2(0f, 0.5f);
            fillArea.anchorMax = new Vector2(1f, 0.5f);
            fillArea.sizeDelta = new Vector2(0f, 8f);
            fillArea.anchoredPosition = Vector2.zero;
            Image fill = ZallarexUI.Img(fillArea, "Fill", Skin.White, ZallarexUI.Alpha(Skin.Gold, 0.85f));
            fill.rectTransform.anchorMin = Vector2.zero;
            fill.rectTransform.anchorMax = new Vector2(0f, 1f);
            fill.rectTransform.sizeDelta = Vector2.zero;
            // The handle area is inset 10 on each side, about half the 22 wide handle, which keeps
            // the handle's travel within the track.
            RectTransform handleArea = ZallarexUI.Fill(ZallarexUI.Rect("HandleArea", area), 0f);
            handleArea.offsetMin = new Vector2(10f, 0f);
            handleArea.offsetMax = new Vector2(-10f, 0f);
            Image handle = ZallarexUI.Img(handleArea, "Handle", Skin.Slot, Color.white, true);
            handle.rectTransform.anchorMin = new Vector2(0f, 0f);
            handle.rectTransform.anchorMax = new Vector2(0f, 1f);
            handle.rectTransform.sizeDelta = new Vector2(22f, 0f);
            ZallarexUI.Fill(ZallarexUI.Img(handle.transform, "Knob", Skin.White, Skin.Gold).rectTransform, 6f);

            TextMeshProUGUI readout = ZallarexUI.Text(parent, "Value", "", 18f, Color.white, TextAlignmentOptions.Right);
            AnchorRow(readout.rectTransform, y, 0.84f, 1f);
            Slider slider = area.gameObject.AddComponent<Slider>();
            slider.fillRect = fill.rectTransform;
            slider.handleRect = handle.rectTransform;
            slider.targetGraphic = handle;
            slider.direction = UnityEngine.UI.Slider.Direction.LeftToRight;
            slider.minValue = min;
            slider.maxValue = max;
            slider.wholeNumbers = false;
            slider.value = Mathf.Clamp(get(), min, max);
            readout.text = show(slider.value);
            slider.onValueChanged.AddListener(delegate (float v)
            {
                // Snaps to the step. With step 0.05, 0.73 / 0.05 = 14.6 rounds to 15, which gives
                // 0.75; with step 1, 2.4 gives 2.
                v = Mathf.Round(v / step) * step;
                set(v);
                readout.text = show(v);
            });
            y -= RowH;
        }

        /// <summary>A picker that steps through an array of choices, used for the tame nameplate style.</summary>
        private static void ChoiceRow(RectTransform parent, string text, ref float y, string[] all, System.Func<string> get, System.Action<string> set)
        {
            RowLabel(parent, text, y, 0f, 0.4f);
            TextMeshProUGUI name = ZallarexUI.Text(parent, "Choice", get(), 20f, Color.white, TextAlignmentOptions.Center);
            AnchorRow(name.rectTransform, y, 0.52f, 0.86f);
            name.enableWordWrapping = false;
            AnchorRow((RectTransform)ZallarexUI.MakeButton(parent, "ChoicePrev", "<", () => { Step(-1); }, 22f).transform, y, 0.42f, 0.5f);
            AnchorRow((RectTransform)ZallarexUI.MakeButton(parent, "ChoiceNext", ">", () => { Step(1); }, 22f).transform, y, 0.88f, 0.96f);
            y -= RowH;
            // Same wraparound as the style pickers, but it reads the current choice through get,
            // so it follows the staged field.
            void Step(int d)
            {
                int i = System.Array.IndexOf(all, get());
                set(all[((i < 0 ? 0 : i) + d + all.Length) % all.Length]);
                name.text = get();
            }
        }

        /// <summary>A font picker: steps through ZallarexFonts.Names and shows the chosen font's label in that font.</summary>
        private static void FontRow(RectTransform parent, ref float y, System.Func<string> get, System.Action<string> set)
        {
            RowLabel(parent, "Font", y, 0f, 0.4f);
            TextMeshProUGUI name = ZallarexUI.Text(parent, "FontName", "", 20f, Color.white, TextAlignmentOptions.Center);
            AnchorRow(name.rectTransform, y, 0.52f, 0.86f);
            name.enableWordWrapping = false;
            // Show sets the label to the font's display label and switches the label to that font
            // when Resolve finds it. When Resolve returns null, the label keeps its current font.
            void Show() { string v = get(); name.text = ZallarexFonts.Label(v); TMP_FontAsset a = ZallarexFonts.Resolve(v); if (a != null) name.font = a; }
            AnchorRow((RectTransform)ZallarexUI.MakeButton(parent, "FontPrev", "<", () => { Step(-1); }, 22f).transform, y, 0.42f, 0.5f);
            AnchorRow((RectTransform)ZallarexUI.MakeButton(parent, "FontNext", ">", () => { Step(1); }, 22f).transform, y, 0.88f, 0.96f);
            Show();
            // Font rows take 56 units, 6 more than RowH.
            y -= 56f;
            void Step(int d)
            {
                string[] all = ZallarexFonts.Names;
                int i = System.Array.IndexOf(all, get());
                set(all[((i < 0 ? 0 : i) + d + all.Length) % all.Length]);
                Show();
            }
        }

        /// <summary>
        /// Places a label over 82% of the row and a 36 by 36 check box pinned to the right, whose
        /// gold mark shows while the value is true. A click sets the inverse of get and then reads
        /// get again for the mark, so the mark shows what the field holds after set.
        /// </summary>
        private static void Toggle(RectTransform parent, string text, ref float y, System.Func<bool> get, System.Action<bool> set)
        {
            RowLabel(parent, text, y, 0f, 0.82f);
            Image box = ZallarexUI.Img(parent, "Check", Skin.Slot, Color.white, true);
            box.rectTransform.anchorMin = new Vector2(1f, 1f);
            box.rectTransform.anchorMax = new Vector2(1f, 1f);
            box.rectTransform.pivot = new Vector2(1f, 1f);
            box.rectTransform.anchoredPosition = new Vector2(0f, y - 2f);
            box.rectTransform.sizeDelta = new Vector2(36f, 36f);
            Image mark = ZallarexUI.Img(box.transform, "Mark", Skin.White, Skin.Gold);
            ZallarexUI.Fill(mark.rectTransform, 8f);
            mark.enabled = get();
            Button button = box.gameObject.AddComponent<Button>();
            button.targetGraphic = box;
            button.onClick.AddListener(delegate
            {
                set(!get());
                mark.enabled = get();
            });
            y -= RowH;
        }

        #endregion

        #region Staged data

        /// <summary>
        /// Clamps to 1 to 20, so + at 20 and - at 1 change nothing. The label is updated only once
        /// the HUD customizer exists.
        /// </summary>
        private void SetSlots(int n)
        {
            _slots = Mathf.Clamp(n, 1, 20);
            if (_slotsText != null) _slotsText.text = _slots.ToString();
            RefreshRows();
        }

        private void RefreshRows()
        {
            // Slots below the count get full opacity and the rest get 0.4. With 6 slots, the rows
            // for abilities 7 to 20 are dimmed.
            for (int i = 0; i < _rows.Count; i++) _rows[i].alpha = i < _slots ? 1f : 0.4f;
        }

        #endregion

        #region Capture

        /// <summary>
        /// Any capture already armed is cancelled first, restoring its label, so only one target
        /// waits for a key at a time. The frame is recorded so Update skips it and the next.
        /// Settings navigation is blocked so keys go to the capture, and errors from that call are
        /// ignored.
        /// </summary>
        private void StartCapture(int slot, TextMeshProUGUI label)
        {
            CancelCapture();
            _capSlot = slot;
            _capLabel = label;
            _capFrame = Time.frameCount;
            if (label != null) label.text = "<color=#ffd56a>press a key...</color>";
            try { Settings.instance?.BlockNavigation(true); } catch { }
        }

        /// <summary>
        /// Does nothing when idle (-2). Otherwise it restores the label to the binding that is
        /// still staged, then clears the capture state.
        /// </summary>
        private void CancelCapture()
        {
            if (_capSlot == -2) return;
            ShowCurrent();
            EndCapture();
        }

        /// <summary>
        /// Returns to idle and unblocks navigation. Callers that changed a binding call ShowCurrent
        /// first, because the label reference is cleared here.
        /// </summary>
        private void EndCapture()
        {
            _capSlot = -2;
            _capLabel = null;
            try { Settings.instance?.BlockNavigation(false); } catch { }
        }

        /// <summary>
        /// Rewrites the capture label from the staged value: the book text for -1, otherwise the
        /// slot's text.
        /// </summary>
        private void ShowCurrent()
        {
            if (_capLabel == null) return;
            _capLabel.text = _capSlot == -1 ? BookText() : SlotText(_capSlot);
        }

        /// <summary>
        /// Keys that are used only as modifiers. They are never taken as the main key, and they are
        /// searched in this order for a held one, so holding Shift and Ctrl together records Shift.
        /// </summary>
        private static readonly KeyCode[] Modifiers =
        {
            KeyCode.LeftAlt, KeyCode.RightAlt, KeyCode.LeftShift, KeyCode.RightShift, KeyCode.LeftControl, KeyCode.RightControl
        };

        /// <summary>
        /// Runs every frame while the tab is active: first the rescale and both previews, then
        /// capture input. Capture ignores the frame it started on and the next, so a key still
        /// reported down from the press that opened it isn't read as the new binding.
        /// </summary>
        private void Update()
        {
            ApplyTextScale();
            UpdatePreview();
            UpdatePartyPreview();
            if (_capSlot == -2) return;
            if (Time.frameCount <= _capFrame + 1) return;

            var input = BepInEx.UnityInput.Current;
            // Escape cancels and leaves the binding unchanged.
            if (input.GetKeyDown(KeyCode.Escape)) { CancelCapture(); return; }
            // Backspace or Delete clears the main key. For an ability slot the stored modifier and
            // its flag stay as they were, and SlotText shows Unbound whenever the key is None.
            if (input.GetKeyDown(KeyCode.Backspace) || input.GetKeyDown(KeyCode.Delete))
            {
                if (_capSlot == -1) _book = KeyCode.None;
                else _key[_capSlot] = KeyCode.None;
                ShowCurrent();
                EndCapture();
                return;
            }

            // The first supported key pressed this frame wins. Left and right mouse buttons are
            // skipped so clicking the UI doesn't bind them, and modifier keys are skipped so
            // pressing Alt, Shift or Ctrl alone keeps the capture waiting.
            foreach (KeyCode key in input.SupportedKeyCodes)
            {
                if (key == KeyCode.None || key == KeyCode.Mouse0 || key == KeyCode.Mouse1) continue;
                if (System.Array.IndexOf(Modifiers, key) >= 0) continue;
                if (!input.GetKeyDown(key)) continue;

                // The book binding takes the key alone; no modifier is recorded for it.
                if (_capSlot == -1) _book = key;
                else
                {
                    // For an ability slot, the first modifier held at that moment joins the
                    // binding. If none is held, the flag goes false and the earlier modifier stays
                    // in _mod with the flag off.
                    KeyCode mod = KeyCode.None;
                    foreach (KeyCode m in Modifiers)
                    {
                        if (input.GetKey(m)) { mod = m; break; }
                    }
                    _key[_capSlot] = key;
                    _use[_capSlot] = mod != KeyCode.None;
                    if (mod != KeyCode.None) _mod[_capSlot] = mod;
                }
                ShowCurrent();
                EndCapture();
                break;
            }
        }

        private void OnDisable()
        {
            // Hiding the tab also cancels an armed capture, which unblocks settings navigation and
            // restores the label.
            CancelCapture();
        }

        #endregion

        // Samples drawn by the Customize Party Frames preview: a little bit of everything at once.
            private static readonly PartyMember SampleA = new PartyMember
            {
                Name = "Freya", Level = 24, Class = "Paladin", Leader = true,
                Hp = 180, MaxHp = 240, Shield = 30, Stamina = 90, MaxStamina = 140, Eitr = 60, MaxEitr = 100,
                Effects = "Rested".GetStableHashCode() + ",540,0,;" + "Potion_health_medium".GetStableHashCode() + ",12,8,;" + "Wet".GetStableHashCode() + ",45,0,;"
            };
            /// <summary>
            /// The second sample sets no Shield, Eitr or leader flag. Its effects list is built
            /// like the first one: entries separated by semicolons, each starting with an effect
            /// name's stable hash code and followed by comma-separated numbers. Both samples are
            /// static and shared by the large and mini party previews.
            /// </summary>
            private static readonly PartyMember SampleB = new PartyMember
            {
                Name = "Bjorn", Level = 31, Class = "Warrior",
                Hp = 95, MaxHp = 310, Stamina = 40, MaxStamina = 160,
                Effects = "Rested".GetStableHashCode() + ",300,0,;" + "Burning".GetStableHashCode() + ",4,-12,;"
            };
    }
}
