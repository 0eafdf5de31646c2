/*
 * Builds and runs the HUD editor's bar: a panel at the top of the screen with Reset, Save Layout,
 * Load Layout and Return, plus one dropdown panel shared by saving and loading. Show builds the UI
 * lazily on first use. OpenDrop sets the mode, rebuilds the rows from HudLayouts.All and calls
 * Refresh. Refresh recolours the picked row, shows or hides the name field and enables the action
 * button from the shared _saving and _picked state. DoAction then saves or loads through
 * HudLayouts and closes the dropdown only when that succeeds.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ZallaRex.UI
{
    // The HUD editor's own bar.
    internal static class EditBar
    {
        /// <summary>
        /// All of these stay null until Build succeeds, so every method that touches them either
        /// checks for null or runs only after Build has run.
        /// </summary>
        private static RectTransform _root, _drop, _list;
        private static TextMeshProUGUI _dropTitle, _note, _actionLabel;
        private static TMP_InputField _name;
        private static Button _action;

        // Kept so Refresh can recolour the rows.
        private static readonly List<KeyValuePair<string, TextMeshProUGUI>> _rows =
            new List<KeyValuePair<string, TextMeshProUGUI>>();
        /// <summary>
        /// True while the dropdown is in Save mode, false in Load mode. FillList and Refresh both
        /// read it, so OpenDrop sets it before calling them.
        /// </summary>
        private static bool _saving;
        /// <summary>
        /// The layout name the user has picked. It is null when loading with nothing saved, and
        /// equal to New when saving to a new layout.
        /// </summary>
        private static string _picked;

        /// <summary>
        /// A sentinel that stays distinct from null, so "new layout picked" and "nothing picked"
        /// remain separate cases in Refresh and DoAction.
        /// </summary>
        private const string New = "";              // the "+ New Layout" row while saving

        /// <summary>
        /// This is false before Build has run, because _drop is still null then.
        /// </summary>
        internal static bool DropOpen => _drop != null && _drop.gameObject.activeSelf;

        internal static void Show()
        {
            // Build returns early while ZallarexUI.Root is missing, which leaves _root null; the
            // second check then skips this call, and the next Show tries Build again.
            if (_root == null) Build();
            if (_root == null) return;

            _root.gameObject.SetActive(true);
            // Raise the bar above its siblings first, and then raise the tooltip above the bar.
            _root.SetAsLastSibling();
            ZallarexUI.Tip?.transform.SetAsLastSibling();   // keep the tooltip above the bar, as on the book
            // Each Show starts with the dropdown shut, so a panel left open from a previous
            // session does not reappear.
            CloseDrop();
        }

        internal static void Hide()
        {
            if (_root != null) _root.gameObject.SetActive(false);
        }

        // ----- Construction ------------------------------------------------------

        private static void Build()
        {
            if (ZallarexUI.Root == null) return;

            _root = ZallarexUI.Fill(ZallarexUI.Rect("ZallaRex_HudEdit", ZallarexUI.Root));

            // The panel sits at the top of the screen.
            var panel = ZallarexUI.Img(_root, "Bar", Skin.White, new Color(0.04f, 0.05f, 0.07f, 0.94f), true);
            // The call is anchored and pivoted at the top centre, 12 units below the top edge,
            // with a size of 860 by 112.
            ZallarexUI.Place(panel.rectTransform, new Vector2(.5f, 1f), new Vector2(.5f, 1f), new Vector2(.5f, 1f),
                        new Vector2(0, -12), new Vector2(860, 112));
            BookWindow.Border(panel.rectTransform, new Color(.75f, .50f, .20f, 1f), 2f);

            var title = ZallarexUI.Text(panel.transform, "Title", "Edit HUD", 24, Skin.Gold, TextAlignmentOptions.Center);
            title.fontStyle = FontStyles.Bold;
            ZallarexUI.Place(title.rectTransform, new Vector2(0, 1f), new Vector2(1, 1f), new Vector2(.5f, 1f),
                        new Vector2(0, -6), new Vector2(-20, 30));

            var hint = ZallarexUI.Text(panel.transform, "Hint",
                "Drag a piece's MOVE handle to move it and its corner grip to resize it.",
                15, Skin.Dim, TextAlignmentOptions.Center);
            ZallarexUI.Place(hint.rectTransform, new Vector2(0, 1f), new Vector2(1, 1f), new Vector2(.5f, 1f),
                        new Vector2(0, -34), new Vector2(-20, 22));

            // The four controls, spread along the bottom edge.
            var btns = new[] { "Reset", "Save Layout", "Load Layout", "Return" };
            var acts = new Action[]
            {
                HudEdit.ResetAll,
                () => OpenDrop(true),
                () => OpenDrop(false),
                HudEdit.Return,
            };
            const float w = 190, gap = 14;
            // This is the centre x of the first button when the row is centred. For 4 buttons:
            // -(4*190 + 3*14)/2 + 95 = -401 + 95 = -306, which gives centres at -306, -102, 102
            // and 306.
            float start = -(btns.Length * w + (btns.Length - 1) * gap) / 2f + w / 2f;

            for (int i = 0; i < btns.Length; i++)
            {
                // The object name is the label with its spaces removed, for example "SaveLayout".
                var b = ZallarexUI.MakeButton(panel.transform, btns[i].Replace(" ", ""), btns[i], acts[i]);
                ZallarexUI.Place(b.transform as RectTransform, new Vector2(.5f, 0), new Vector2(.5f, 0), new Vector2(.5f, 0),
                            new Vector2(start + i * (w + gap), 10), new Vector2(w, 40));
            }

            // One shared panel: saving reuses it, so only one dropdown can ever be open.
            var drop = ZallarexUI.Img(_root, "Drop", Skin.White, new Color(0.04f, 0.05f, 0.07f, 0.97f), true);
            _drop = drop.rectTransform;
            ZallarexUI.Place(_drop, new Vector2(.5f, 1f), new Vector2(.5f, 1f), new Vector2(.5f, 1f),
                        new Vector2(0, -132), new Vector2(440, 420));
            BookWindow.Border(_drop, new Color(.75f, .50f, .20f, 1f), 2f);

            _dropTitle = ZallarexUI.Text(_drop, "Title", "", 22, Skin.Gold, TextAlignmentOptions.Center);
            ZallarexUI.Place(_dropTitle.rectTransform, new Vector2(0, 1f), new Vector2(1, 1f), new Vector2(.5f, 1f),
                        new Vector2(0, -10), new Vector2(-20, 30));

            // The list: a scroll view of full-width rows, one per saved layout.
            var listPanel = ZallarexUI.Rect("List", _drop);
            ZallarexUI.Place(listPanel, new Vector2(0, 1f), new Vector2(1, 1f), new Vector2(.5f, 1f),
                        new Vector2(0, -46), new Vector2(-40, 230));
            // Clips rows that have scrolled outside the list area.
            listPanel.gameObject.AddComponent<RectMask2D>();
            var listBg = listPanel.gameObject.AddComponent<Image>();
            listBg.color = new Color(0f, 0f, 0f, .35f);
            // The list background takes raycasts, so a drag in the gaps between rows still reaches
            // the ScrollRect.
            listBg.raycastTarget = true;
            var scroll = listPanel.gameObject.AddComponent<ScrollRect>();

            // The content is anchored across the top with a top pivot. When FillList sets its
            // height it grows downward, and rows placed at negative y count down from the top
            // edge.
            _list = ZallarexUI.Rect("Content", listPanel);
            _list.anchorMin = new Vector2(0, 1f);
            _list.anchorMax = new Vector2(1, 1f);
            _list.pivot = new Vector2(.5f, 1f);
            _list.anchoredPosition = Vector2.zero;
            _list.sizeDelta = new Vector2(0, 0);
            scroll.content = _list;
            scroll.viewport = listPanel;
            scroll.horizontal = false;
            scroll.vertical = true;
            // Clamped keeps the list from scrolling past either end of the content.
            scroll.movementType = ScrollRect.MovementType.Clamped;
            WheelScroll.Add(scroll);

            _note = ZallarexUI.Text(_drop, "Note", "", 15, Skin.Dim, TextAlignmentOptions.Center);
            ZallarexUI.Place(_note.rectTransform, new Vector2(0, 0), new Vector2(1, 0), new Vector2(.5f, 0),
                        new Vector2(0, 112), new Vector2(-40, 24));

            _name = MakeField(_drop);
            ZallarexUI.Place(_name.transform as RectTransform, new Vector2(0, 0), new Vector2(1, 0), new Vector2(.5f, 0),
                        new Vector2(0, 72), new Vector2(-40, 36));

            _action = ZallarexUI.MakeButton(_drop, "Action", "Save", DoAction);
            ZallarexUI.Place(_action.transform as RectTransform, new Vector2(.5f, 0), new Vector2(.5f, 0), new Vector2(.5f, 0),
                        new Vector2(-95, 16), new Vector2(170, 42));
            // Kept so that OpenDrop can switch the label between "Save" and "Load".
            _actionLabel = _action.GetComponentInChildren<TextMeshProUGUI>();

            var cancel = ZallarexUI.MakeButton(_drop, "Cancel", "Cancel", CloseDrop);
            ZallarexUI.Place(cancel.transform as RectTransform, new Vector2(.5f, 0), new Vector2(.5f, 0), new Vector2(.5f, 0),
                        new Vector2(95, 16), new Vector2(170, 42));

            // The whole bar starts hidden, and Show turns it on.
            _drop.gameObject.SetActive(false);
            _root.gameObject.SetActive(false);
        }

        private static TMP_InputField MakeField(RectTransform parent)
        {
            var box = ZallarexUI.Img(parent, "Name", Skin.White, new Color(0f, 0f, 0f, .65f), true);
            BookWindow.Border(box.rectTransform, new Color(.75f, .50f, .20f, .7f));
            var go = box.gameObject;

            // The field is built inactive and switched on once all its parts are in place.
            go.SetActive(false);

            var area = ZallarexUI.Fill(ZallarexUI.Rect("TextArea", go.transform), 6f);
            area.gameObject.AddComponent<RectMask2D>();

            var placeholder = ZallarexUI.Text(area, "Placeholder", "Name the new layout", 18, Skin.Dim, TextAlignmentOptions.MidlineLeft);
            ZallarexUI.Fill(placeholder.rectTransform);
            placeholder.enableWordWrapping = false;
            placeholder.fontStyle |= FontStyles.Italic;

            var text = ZallarexUI.Text(area, "Text", "", 18, Color.white, TextAlignmentOptions.MidlineLeft);
            ZallarexUI.Fill(text.rectTransform);
            text.enableWordWrapping = false;
            text.richText = false;

            var f = go.AddComponent<TMP_InputField>();
            f.textViewport = area;
            f.textComponent = text;
            f.placeholder = placeholder;
            f.targetGraphic = box;
            // Limits the input to HudLayouts.NameLimit characters.
            f.characterLimit = HudLayouts.NameLimit;
            f.lineType = TMP_InputField.LineType.SingleLine;
            f.richText = false;
            if (ZallarexUI.Font != null) f.fontAsset = ZallarexUI.Font;
            // Every keystroke reruns Refresh, so Save becomes clickable as soon as the cleaned
            // name is non-empty.
            f.onValueChanged.AddListener(_ => Refresh());

            go.SetActive(true);
            return f;
        }

        // ----- The dropdown ------------------------------------------------------

        // Load replaces the HUD, so it asks first.
        private static void OpenDrop(bool saving)
        {
            if (_drop == null) return;

            _saving = saving;
            var all = HudLayouts.All();
            // Saving starts on the new-layout row. Loading starts on the first saved layout, or on
            // null when there is none, which keeps Load disabled.
            _picked = saving ? New : (all.Count > 0 ? all[0].Key : null);

            // Clears the name left over from the last save.
            if (_name != null) _name.text = "";
            _dropTitle.text = saving ? "Save Layout" : "Load Layout";
            _actionLabel.text = saving ? "Save" : "Load";

            // FillList must rebuild _rows before Refresh colours them, and it needs _saving to
            // have been set already.
            FillList(all);
            _drop.gameObject.SetActive(true);
            _drop.SetAsLastSibling();
            Refresh();
        }

        internal static void CloseDrop()
        {
            if (_drop != null) _drop.gameObject.SetActive(false);
        }

        private static void FillList(List<KeyValuePair<string, float[]>> all)
        {
            // Destroy only takes effect at the end of the frame. Clearing _rows here means Refresh
            // never recolours the old labels.
            foreach (Transform child in _list) UnityEngine.Object.Destroy(child.gameObject);
            _rows.Clear();

            var rows = new List<string>();
            // Only Save mode adds this row, so the list can be empty only when loading.
            if (_saving) rows.Add(New);                          // the "+ New Layout" row leads
            foreach (var kv in all) rows.Add(kv.Key);

            float y = -4;
            foreach (var name in rows)
            {
                string row = name;
                // Each row's handler captures its own name, makes it the pick, and refreshes.
                var b = ZallarexUI.MakeButton(_list, "Row", row == "" ? "+ New Layout" : row, () => { _picked = row; Refresh(); });
                ZallarexUI.Place(b.transform as RectTransform, new Vector2(0, 1), new Vector2(1, 1), new Vector2(.5f, 1),
                            new Vector2(0, y), new Vector2(-12, 36));
                _rows.Add(new KeyValuePair<string, TextMeshProUGUI>(row, b.GetComponentInChildren<TextMeshProUGUI>()));
                // Rows are 36 high and placed every 40 units, which leaves a 4-unit gap between
                // them.
                y -= 40;
            }

            // Loading with none saved yet must say so instead of leaving a blank panel.
            if (rows.Count == 0)
            {
                var none = ZallarexUI.Text(_list, "None", "No saved layouts yet. Use Save Layout first.", 17, Skin.Dim, TextAlignmentOptions.Center);
                ZallarexUI.Place(none.rectTransform, new Vector2(0, 1), new Vector2(1, 1), new Vector2(.5f, 1),
                            new Vector2(0, -10), new Vector2(-20, 60));
                y -= 70;
            }

            // y has moved down past the last row, so its negation gives the content height. For
            // example, saving with two layouts saved gives 3 rows: y = -4 - 120 = -124, so the
            // height is 128. Loading with none saved gives y = -4 - 70 = -74, so the height is 78.
            _list.sizeDelta = new Vector2(0, -y + 4);
            // Resets the scroll position to the top each time the list is rebuilt.
            _list.anchoredPosition = Vector2.zero;
        }

        private static void Refresh()
        {
            foreach (var kv in _rows)
            {
                // Only the picked row is drawn in gold, and rows whose label is missing are
                // skipped.
                if (kv.Value != null) kv.Value.color = (kv.Key == _picked) ? Skin.Gold : Skin.TextColor;
            }

            bool nameField = _saving && _picked == New;
            // The name field is shown only when saving to a new layout.
            if (_name != null) _name.gameObject.SetActive(nameField);

            bool can;
            if (!_saving)
            {
                can = _picked != null;
                _note.text = can ? "Load \"" + _picked + "\"? Your current layout is replaced." : "";
            }
            else if (nameField)
            {
                // Save is enabled only when the name is still non-empty after HudLayouts.Clean.
                can = HudLayouts.Clean(_name != null ? _name.text : "").Length > 0;
                _note.text = "Type a name, then Save.";
            }
            else
            {
                can = _picked != null;
                _note.text = "Save over \"" + _picked + "\" with the HUD as it is now.";
            }

            // Refresh decides whether the button can be clicked: Load needs a pick, a new save
            // needs a usable name, and an overwrite needs a pick.
            if (_action != null) _action.interactable = can;
        }

        private static void DoAction()
        {
            if (_saving)
            {
                // A new layout takes its name from the field, while an overwrite reuses the picked
                // name.
                string name = _picked == New ? (_name != null ? _name.text : "") : _picked;
                // If the save fails, the dropdown stays open and no message is shown.
                if (!HudLayouts.Save(name)) return;
                // The message shows the cleaned name rather than the raw text that was typed.
                Player.m_localPlayer?.Message(MessageHud.MessageType.TopLeft, "HUD layout \"" + HudLayouts.Clean(name) + "\" saved.");
            }
            else
            {
                // If the load fails, or nothing is picked, the dropdown stays open.
                if (_picked == null || !HudLayouts.Load(_picked)) return;
                Player.m_localPlayer?.Message(MessageHud.MessageType.TopLeft, "HUD layout \"" + _picked + "\" loaded.");
            }
            CloseDrop();
        }
    }
}
