/*
 * Builds one specialization tab for a class's talent tree at a given position. The tab can be
 * clicked, highlighted and hovered for details. Create lays out the background, an icon borrowed
 * from the tree's talents, the tree name and a subtitle. It then attaches this component and a
 * HoverTip whose text is rebuilt on each hover. The selected tab keeps its selected art, while
 * other tabs swap between SpecArt 1 and 0 on enter and exit.
 */
using System;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ZallaRex.UI
{
    /// <summary>One talent tree tab in the Specializations list. Hovering shows
    /// the tree's name, role, focus and the points spent in it.</summary>
    internal sealed class SpecRow : MonoBehaviour, IPointerClickHandler, IPointerEnterHandler, IPointerExitHandler
    {
        Image _bg;
        bool _selected;
        Action _onClick;

        internal static void Create(RectTransform parent, ZallarexClass c, int tree, bool selected,
                                    float x, float y, Action onClick)
        {
            Image bg = ZallarexUI.Img(parent, "Spec" + (tree + 1),
                Skin.SpecArt[selected ? 2 : 0] ?? Skin.Panel, Color.white);
            ZallarexUI.At(bg.rectTransform, x, y, 250, 66);
            ZallarexUI.FitBorder(bg, 66);
            SpecRow row = bg.gameObject.AddComponent<SpecRow>();
            row._bg = bg; row._selected = selected; row._onClick = onClick;

            // A tab has no icon of its own, so it wears the icon of a tier-1
            // talent in its tree, else the first talent in the tree that has one.
            Sprite icon = null;
            foreach (TalentDef t in c.Talents)
                if (t.Tree == tree && t.Icon != null && (icon == null || t.Tier == 1)) { icon = t.Icon; if (t.Tier == 1) break; }
            if (icon != null)
            {
                Image iconImg = ZallarexUI.Img(bg.transform, "Icon", icon, Color.white, false);
                ZallarexUI.At(iconImg.rectTransform, 24, 14, 38, 38);
                iconImg.preserveAspect = true;
            }

            var name = ZallarexUI.Text(bg.transform, "Name", c.TreeNames[tree], 16f, Skin.TextColor);
            ZallarexUI.At(name.rectTransform, 72, 12, 160, 22);
            name.fontStyle = FontStyles.Bold;

            int spent = Talents.SpentInTree(c, tree);
            string role = c.TreeRoles[tree];
            var sub = ZallarexUI.Text(bg.transform, "Sub",
                string.IsNullOrEmpty(role) ? string.Format("{0} point{1} spent", spent, spent == 1 ? "" : "s") : role,
                12f, Skin.Dim);
            ZallarexUI.At(sub.rectTransform, 72, 36, 160, 18);
            sub.enableWordWrapping = false;
            // The spec has no fixed width to fit, so shrink rather than fold.
            sub.enableAutoSizing = true; sub.fontSizeMin = 9f; sub.fontSizeMax = 12f;

            bg.gameObject.AddComponent<HoverTip>().Text = () =>
            {
                var sb = new StringBuilder("<size=21><color=#ffd56a>" + c.TreeNames[tree] + "</color></size>");
                if (!string.IsNullOrEmpty(c.TreeRoles[tree])) sb.Append("\n<color=#bfb59e>" + c.TreeRoles[tree] + "</color>");
                if (!string.IsNullOrEmpty(c.TreeFocus[tree])) sb.Append("\n\n" + c.TreeFocus[tree]);
                // The count is taken again here, so the tooltip includes points learned after the
                // tab was built, unlike the subtitle.
                int s = Talents.SpentInTree(c, tree);
                sb.Append(string.Format("\n\n<color=#9a9a9a>{0} point{1} spent</color>", s, s == 1 ? "" : "s"));
                return sb.ToString();
            };
        }

        public void OnPointerClick(PointerEventData e)
        {
            if (e.button == PointerEventData.InputButton.Left) _onClick?.Invoke();
        }

        public void OnPointerEnter(PointerEventData e)
        { if (!_selected && Skin.SpecArt[1] != null) _bg.sprite = Skin.SpecArt[1]; }

        public void OnPointerExit(PointerEventData e)
        { if (!_selected && Skin.SpecArt[0] != null) _bg.sprite = Skin.SpecArt[0]; }
    }
}
