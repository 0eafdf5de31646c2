/*
 * Shows a modal list of players to invite to the party or remove from it, using one lazily built
 * window for both modes. Open and OpenKick pick the mode, and Show sets the texts and refills the
 * rows. Clicking a row records its id in _selected and highlights it, and the confirm button
 * passes that id to Party.InviteId or Party.KickId. All state is static, so there is one picker,
 * and every refill clears the previous selection.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace ZallaRex.UI;

/// "Invite" / "Remove" list of the players on the server.
internal static class PartyPicker
{
        static RectTransform _win, _list;
        static TextMeshProUGUI _title, _hint, _okLabel;
        /// <summary>
        /// True while the window is in remove mode; read by Fill and Confirm.
        /// </summary>
        static bool _kick;
        /// <summary>
        /// Player id of the highlighted row; 0 means nothing is picked and Confirm does nothing.
        /// </summary>
        static long _selected;
        /// <summary>
        /// Each row's player id with its background image, so Select can recolor them.
        /// </summary>
        static readonly List<KeyValuePair<long, Image>> _rows = new();

        internal static bool IsOpen => _win != null && _win.gameObject.activeSelf;
        internal static void Open() => Show(false);
        internal static void OpenKick()
        {
            // Removing is refused with a center-screen message unless the local player is in a
            // party and is its leader.
            if (!Party.InParty) { Player.m_localPlayer?.Message(MessageHud.MessageType.Center, "You're not in a party."); return; }
            if (Party.LeaderId != Party.MyId) { Player.m_localPlayer?.Message(MessageHud.MessageType.Center, "Only the party leader can remove players."); return; }
            Show(true);
        }

        static void Show(bool kick)
        {
            // The window is parented to ZallarexUI.Root, so it can't open before that exists.
            if (ZallarexUI.Root == null) { Plugin.Log.LogWarning("Load into a world first."); return; }
            // Built once; later opens only refresh the labels and rows.
            if (_win == null) Build();
            _kick = kick;
            _title.text = kick ? "Remove from Party" : "Invite to Party";
            _hint.text = kick ? "Pick a party member, then press Remove." : "Pick a player, then press Invite.";
            if (_okLabel != null) _okLabel.text = kick ? "Remove" : "Invite";
            Fill();
            // Moved last among its siblings so it draws over the other UI under the root.
            _win.SetAsLastSibling();
            _win.gameObject.SetActive(true);
        }
        internal static void Close() { if (_win != null) _win.gameObject.SetActive(false); }

        static void Build()
        {
            // A full-screen translucent black layer behind the panel that covers the UI beneath
            // it.
            _win = ZallarexUI.Img(ZallarexUI.Root, "ZallaRex_PartyPicker", Skin.White, new Color(0, 0, 0, 0.45f)).rectTransform;
            ZallarexUI.Fill(_win, 0);
            var panel = ZallarexUI.Img(_win, "Panel", Skin.White, new Color(0.04f, 0.05f, 0.07f, 0.97f));
            ZallarexUI.Place(panel.rectTransform, new Vector2(.5f, .5f), new Vector2(.5f, .5f), new Vector2(.5f, .5f),
                new Vector2(0, 0), new Vector2(460, 560));
            BookWindow.Border(panel.rectTransform, new Color(0.75f, 0.5f, 0.2f), 2f);

            _title = ZallarexUI.Text(panel.transform, "Title", "Invite to Party", 26, Skin.Gold, TextAlignmentOptions.Center);
            _title.fontStyle = FontStyles.Bold;
            ZallarexUI.Place(_title.rectTransform, new Vector2(0, 1), new Vector2(1, 1), new Vector2(.5f, 1), new Vector2(0, -16), new Vector2(-40, 36));
            _hint = ZallarexUI.Text(panel.transform, "Hint", "Pick a player, then press Invite.", 16, Skin.Dim, TextAlignmentOptions.Center);
            ZallarexUI.Place(_hint.rectTransform, new Vector2(0, 1), new Vector2(1, 1), new Vector2(.5f, 1), new Vector2(0, -54), new Vector2(-40, 24));

            // The list: a scroll rect clipped to a dark well.
            var wellRt = ZallarexUI.Rect("List", panel.rectTransform);
            wellRt.anchorMin = new Vector2(0, 0); wellRt.anchorMax = new Vector2(1, 1);
            // The well is inset 24 px left and right, 80 px from the bottom to leave room for the
            // buttons, and 86 px from the top, below the title and hint.
            wellRt.offsetMin = new Vector2(24, 80); wellRt.offsetMax = new Vector2(-24, -86);
            wellRt.gameObject.AddComponent<Image>().color = new Color(0, 0, 0, 0.35f);
            // RectMask2D clips rows outside the well; the content rect hangs from the well's top
            // edge and gets its height from Fill, which the clamped, vertical-only scroll rect
            // scrolls over.
            wellRt.gameObject.AddComponent<RectMask2D>();
            var scroll = wellRt.gameObject.AddComponent<ScrollRect>();
            _list = ZallarexUI.Rect("Content", wellRt);
            _list.anchorMin = new Vector2(0, 1); _list.anchorMax = new Vector2(1, 1);
            _list.pivot = new Vector2(.5f, 1); _list.anchoredPosition = Vector2.zero; _list.sizeDelta = new Vector2(0, 0);
            scroll.content = _list; scroll.viewport = wellRt;
            scroll.horizontal = false; scroll.movementType = ScrollRect.MovementType.Clamped;
            WheelScroll.Add(scroll);

            // Confirm and Cancel sit side by side, 95 px either side of the bottom center; the
            // confirm label is kept so Show can switch it between Invite and Remove.
            var ok = ZallarexUI.MakeButton(panel.transform, "Invite", "Invite", Confirm, 19);
            ZallarexUI.Place(ok.transform as RectTransform, new Vector2(.5f, 0), new Vector2(.5f, 0), new Vector2(.5f, 0), new Vector2(-95, 22), new Vector2(170, 44));
            _okLabel = ok.GetComponentInChildren<TextMeshProUGUI>();
            var cancel = ZallarexUI.MakeButton(panel.transform, "Cancel", "Cancel", Close, 19);
            ZallarexUI.Place(cancel.transform as RectTransform, new Vector2(.5f, 0), new Vector2(.5f, 0), new Vector2(.5f, 0), new Vector2(95, 22), new Vector2(170, 44));
        }

        static void Fill()
        {
            // Old rows are destroyed and the selection is reset, so an id from a previous list
            // can't be confirmed.
            foreach (Transform t in _list) Object.Destroy(t.gameObject);
            _rows.Clear(); _selected = 0;
            float y = 0f;
            int n = 0;
            // Kicking reaches every member, online or off; inviting needs them here right now.
            var pool = new List<KeyValuePair<long, string>>();
            // Remove mode lists the party members except the local player; invite mode starts from
            // everyone online.
            if (_kick) { foreach (var m in Party.Members) if (m.Id != Party.MyId) pool.Add(new KeyValuePair<long, string>(m.Id, m.Name)); }
            else pool = Party.Online();
            foreach (var kv in pool)
            {
                if (kv.Key == Party.MyId) continue;
                // Invite mode skips anyone already in the party; the self check above also covers
                // the online list.
                if (!_kick && Party.Members.Exists(m => m.Id == kv.Key)) continue;
                // Copied into a local so each row's click handler selects its own id.
                var id = kv.Key;
                var row = ZallarexUI.Img(_list, "Player", Skin.White, new Color(1f, 1f, 1f, 0.04f));
                row.rectTransform.anchorMin = new Vector2(0, 1); row.rectTransform.anchorMax = new Vector2(1, 1);
                row.rectTransform.pivot = new Vector2(.5f, 1); row.rectTransform.anchoredPosition = new Vector2(0, -y);
                row.rectTransform.sizeDelta = new Vector2(-8, 42);
                var name = ZallarexUI.Text(row.transform, "Name", kv.Value, 20, Color.white, TextAlignmentOptions.Left);
                ZallarexUI.Fill(name.rectTransform, 0); name.rectTransform.offsetMin = new Vector2(14, 0);
                // The label ignores raycasts so clicks on the text reach the row's button.
                name.raycastTarget = false;
                var b = row.gameObject.AddComponent<Button>(); b.targetGraphic = row;
                b.onClick.AddListener(() => Select(id));
                _rows.Add(new KeyValuePair<long, Image>(id, row));
                // Rows are 42 px tall on a 46 px step, leaving 4 px between them; three rows make
                // the content 138 px tall.
                y += 46; n++;
            }
            // With no rows, a placeholder line is shown and the content is given 60 px.
            if (n == 0)
            {
                var none = ZallarexUI.Text(_list, "None",
                    _kick ? "No one else is in your party." : "No one else is on the server right now.",
                    18, Skin.Dim, TextAlignmentOptions.Center);
                none.rectTransform.anchorMin = new Vector2(0, 1); none.rectTransform.anchorMax = new Vector2(1, 1);
                none.rectTransform.pivot = new Vector2(.5f, 1); none.rectTransform.anchoredPosition = new Vector2(0, -10);
                none.rectTransform.sizeDelta = new Vector2(-20, 40);
                y = 60;
            }
            _list.sizeDelta = new Vector2(0, y);
        }

        static void Select(long id)
        {
            _selected = id;
            // The chosen row turns gold and all others go back to the faint default.
            foreach (var kv in _rows)
                kv.Value.color = kv.Key == id ? new Color(1f, 0.82f, 0.4f, 0.35f) : new Color(1f, 1f, 1f, 0.04f);
        }

        static void Confirm()
        {
            if (_selected == 0) return;
            // The id is copied before Close, and the window is closed before the party action
            // runs.
            var id = _selected; Close();
            // Invite looks the name up again in Party.Online(); if the player has left since the
            // list was filled, an empty name is passed.
            if (_kick) Party.KickId(id);
            else { string nm = ""; foreach (var kv in Party.Online()) if (kv.Key == id) nm = kv.Value; Party.InviteId(id, nm); }
        }
}
