/*
 * Builds one clickable ability row for a list and keeps its background art in step with selection,
 * hover and lock. Create sizes the background to 64 units, attaches this component with the row's
 * flags and click callback, then layers the icon frame, icon, name, rank line and next-rank label
 * on top. The icon frame and icon are built with raycast off, and only active abilities get a
 * SpellDrag.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ZallaRex.UI
{
    /// <summary>One ability row in a list: icon, name, its rank or lock text,
    /// and the level its next rank opens at.</summary>
    internal sealed class AbilityRow : MonoBehaviour,
        IPointerClickHandler, IPointerEnterHandler, IPointerExitHandler
    {
        Image _bg;
        bool _selected, _locked;
        Action _onClick;

        internal static void Create(RectTransform list, ZallarexSkill s, bool selected, Action onClick)
        {
            // A level of zero counts as not learned, so the row is locked, its icon is greyed and
            // the lock text replaces the rank line.
            bool learned = s.Level > 0;
            Image bg = ZallarexUI.Img(list, s.Key, Skin.ListArt[0] ?? Skin.Panel, Color.white);
            LayoutElement le = bg.gameObject.AddComponent<LayoutElement>();
            le.preferredHeight = 64; le.minHeight = 64;
            AbilityRow row = bg.gameObject.AddComponent<AbilityRow>();
            row._bg = bg; row._selected = selected; row._locked = !learned; row._onClick = onClick;
            row.SetArt(false);
            ZallarexUI.FitBorder(bg, 64);
            if (!s.IsPassive)
                bg.gameObject.AddComponent<SpellDrag>().Skill = s;

            RectTransform bgRt = bg.rectTransform;
            Image slot = ZallarexUI.Img(bgRt, "IconFrame",
                (Skin.IconFrameArt[selected ? 2 : learned ? 0 : 4] ?? Skin.SlotFrame), Color.white, raycast: false);
            ZallarexUI.At(slot.rectTransform, 22, 8, 50, 48);
            Image icon = ZallarexUI.Img(bgRt, "Icon", s.Icon, Color.white, raycast: false);
            ZallarexUI.At(icon.rectTransform, 28, 13, 38, 38);
            icon.preserveAspect = true;
            if (!learned) icon.color = new Color(0.42f, 0.42f, 0.42f, 0.85f);

            var name = ZallarexUI.Text(bgRt, "Name", s.Name, 16.5f, learned ? Skin.TextColor : Skin.Dim);
            ZallarexUI.At(name.rectTransform, 82, 9, 200, 24);
            name.fontStyle = TMPro.FontStyles.Bold;
            name.enableWordWrapping = false;
            name.overflowMode = TMPro.TextOverflowModes.Ellipsis;

            // Once Level reaches MaxLevel this reads "Max rank"; otherwise Level 2 of 5 gives
            // "Rank 2 / 5".
            string sub = learned
                ? (s.Level >= s.MaxLevel ? "Max rank" : string.Format("Rank {0} / {1}", s.Level, s.MaxLevel))
                : s.LockedText;
            var subT = ZallarexUI.Text(bgRt, "Sub", sub, 12f, learned ? Skin.Dim : Skin.Bad);
            ZallarexUI.At(subT.rectTransform, 82, 34, 130, 20);
            subT.enableWordWrapping = false;

            int next = SkillText.NextRankLevel(s);
            // A result of zero or below means there is no next rank to show, so the label is left
            // out.
            if (next > 0)
            {
                var t = ZallarexUI.Text(bgRt, "Next", string.Format("next: Lv {0}", next), 11, Skin.Gold, TMPro.TextAlignmentOptions.Right);
                ZallarexUI.Place(t.rectTransform, new Vector2(1, 1), new Vector2(1, 1), new Vector2(1, 1),
                    new Vector2(-40, -35), new Vector2(90, 18));
                t.enableWordWrapping = false;
            }
        }

        void SetArt(bool hover)
        {
            // Selection outranks hover and hover outranks the lock, so a selected row never
            // changes art and a locked row still lights up while hovered.
            int i = _selected ? 2 : hover ? 1 : _locked ? 4 : 0;
            // Missing art falls back to index 0, and if that is missing too the current sprite
            // stays.
            var s = Skin.ListArt[i] ?? Skin.ListArt[0];
            if (s != null) _bg.sprite = s;
        }

        public void OnPointerClick(PointerEventData e)
        { if (e.button == PointerEventData.InputButton.Left) _onClick?.Invoke(); }
        /// <summary>
        /// While a drag ghost is active, rows are not highlighted as it passes over them, but
        /// leaving a row still restores its resting art.
        /// </summary>
        public void OnPointerEnter(PointerEventData e) { if (!DragGhost.Active) SetArt(true); }
        public void OnPointerExit(PointerEventData e) { SetArt(false); }
    }
}
