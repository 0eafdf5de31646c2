/*
 * Builds the clickable nodes of a talent tree and turns clicks into learning or taking back points
 * through Talents. StateOf sorts a talent into an art index: 2 once it has any rank, then 5 while
 * its tier is closed, then 4 while its parents are unmet or a rival choice is taken, and 0
 * otherwise. The same number picks the frame sprite and icon tint, and decides whether the icon
 * and rank appear. Create and CreateChoice build frames and bind a TalentNode to each clickable
 * area. The pointer handlers swap the frame to index 1 on hover and back on exit.
 */
using System.Collections.Generic;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ZallaRex.UI
{
    /// <summary>One node in the specialization tree: a frame with the talent's
    /// icon in it and the rank across its foot.
    ///
    /// Left-click learns a point, right-click takes one back while it is still
    /// unsubmitted. A choice node shares one frame between its exclusive
    /// options, each with its own strip of the frame until one is taken.</summary>
    internal sealed class TalentNode : MonoBehaviour, IPointerClickHandler, IPointerEnterHandler, IPointerExitHandler
    {
        ZallarexClass _class;
        TalentDef _talent;
        Image _frame;
        Sprite[] _art;
        /// <summary>
        /// _state is set only in Bind and nothing in this class updates it, so a node's resting art
        /// is the art it was built with.
        /// </summary>
        int _state;
        /// <summary>
        /// True for every node built by CreateChoice, both a taken option's frame and each untaken
        /// strip.
        /// </summary>
        bool _choice;

        internal static int StateOf(ZallarexClass c, TalentDef t)
        {
            // Rank is checked first, so a learned talent reads 2 even if its tier is closed.
            if (Talents.Rank(c, t.Id) > 0) return 2;
            if (!Talents.TierOpen(c, t.Tier, t.Tree)) return 5;
            if (!Talents.ParentsMet(c, t) || Talents.ChoiceTaken(c, t) != null) return 4;
            return 0;
        }

        static Image Frame(RectTransform parent, string name, Sprite[] art, int state, Vector2 topLeft, bool raycast)
        {
            // A missing sprite for the state falls back to index 0, then to the plain node sprite.
            Image bg = ZallarexUI.Img(parent, name, art[state] ?? art[0] ?? Skin.Node, Color.white, raycast);
            ZallarexUI.At(bg.rectTransform, topLeft.x, topLeft.y, 52, 70);
            return bg;
        }

        /// <summary>Pass `frame` through when building a choice, so every talent
        /// that shares it scores against the one frame.</summary>
        void Bind(ZallarexClass c, TalentDef t, Image frame, Sprite[] art, int state, bool choice)
        {
            _class = c; _talent = t; _frame = frame; _art = art; _state = state; _choice = choice;
            // The skill's icon is written back onto the TalentDef, so later builds and AddIcon
            // find it already set.
            if (t.Icon == null && t.Skill != null) t.Icon = t.Skill.Icon;
        }

        /// <summary>A passive or an active ability at a tree position. Abilities
        /// use the round frame art when the skin has it.</summary>
        internal static void Create(RectTransform parent, ZallarexClass c, TalentDef t, Vector2 topLeft)
        {
            NodeShape sh = t.ShapeOrDefault;
            Sprite[] art = sh == NodeShape.Ability && Skin.RoundArt != null && Skin.RoundArt[0] != null
                ? Skin.RoundArt : Skin.NodeArt;
            int state = StateOf(c, t);
            Image frame = Frame(parent, t.Id, art, state, topLeft, true);
            frame.gameObject.AddComponent<TalentNode>().Bind(c, t, frame, art, state, false);
            AddIcon(frame.transform, t, state, sh, 0);
            AddRank(frame.transform, c, t, state);
        }

        /// <summary>Mutually exclusive options sharing one frame. Once one is
        /// taken the frame is that talent's node; until then the frame is split
        /// into one clickable strip per option.</summary>
        internal static void CreateChoice(RectTransform parent, ZallarexClass c, List<TalentDef> opts, Vector2 topLeft)
        {
            Sprite[] art = Skin.OctArt != null && Skin.OctArt[0] != null ? Skin.OctArt : Skin.NodeArt;
            TalentDef taken = null;
            // Only the first option with a rank counts as taken.
            foreach (TalentDef o in opts) if (Talents.Rank(c, o.Id) > 0) { taken = o; break; }
            int state;
            if (taken != null)
                state = StateOf(c, taken);
            else
            {
                // While nothing is taken, the frame shows the best option: 0 if any option is
                // open, else 4 if any is blocked, else 5.
                state = 5;
                foreach (TalentDef o in opts)
                {
                    int s = StateOf(c, o);
                    if (s == 0) { state = 0; break; }
                    if (s == 4) state = 4;
                }
            }

            if (taken != null)
            {
                Image f = Frame(parent, "choice_" + taken.Choice, art, state, topLeft, true);
                f.gameObject.AddComponent<TalentNode>().Bind(c, taken, f, art, state, true);
                AddIcon(f.transform, taken, state, NodeShape.Choice, 0);
                AddRank(f.transform, c, taken, state);
                return;
            }

            // The frame is built with raycast off so the transparent strips on top of it take the
            // clicks. Having no TalentNode on its own GameObject is also how OnPointerExit
            // recognises a strip.
            Image frame = Frame(parent, "choice_" + opts[0].Choice, art, state, topLeft, false);

            int count = Mathf.Max(1, opts.Count);
            // The 38-unit icon window is cut into equal strips; with two options, each strip is 19
            // wide, starting at x 7 and 26.
            float w = 38f / count;
            for (int i = 0; i < count; i++)
            {
                TalentDef o = opts[i];
                RectTransform strip = ZallarexUI.At(ZallarexUI.Rect("Option" + i, frame.transform), 7 + i * w, 16, w, 38);
                // RectMask2D clips each option's icon to its strip. The negative offset passed to
                // AddIcon cancels the strip's position, so each icon is placed as if centred in
                // the frame and its strip shows only its own slice.
                strip.gameObject.AddComponent<RectMask2D>();
                Image hit = strip.gameObject.AddComponent<Image>();
                hit.color = Color.clear;
                hit.raycastTarget = true;
                strip.gameObject.AddComponent<TalentNode>().Bind(c, o, frame, art, StateOf(c, o), true);
                AddIcon(strip, o, StateOf(c, o), NodeShape.Choice, -(7 + i * w), -16);
            }
            for (int i = 1; i < count; i++)
            {
                // Adds one divider per inner boundary, 1 unit wide and centred on it.
                Image div = ZallarexUI.Img(frame.transform, "Divider", Skin.White, new Color(0.85f, 0.65f, 0.35f, 0.9f), false);
                ZallarexUI.At(div.rectTransform, 7 + i * w - 0.5f, 16, 1, 38);
            }
        }

        /// <summary>The node's own icon in the centre of its frame, masked to the
        /// frame's shape where the skin has a mask for it. A node whose tier is
        /// still closed shows no icon.</summary>
        static void AddIcon(Transform parent, TalentDef t, int state, NodeShape shape, float dx, float dy = 0)
        {
            if (t.Icon == null && t.Skill != null) t.Icon = t.Skill.Icon;
            if (t.Icon == null) return;
            if (state == 5) return;
            bool needed = state == 4;

            Transform iconParent = parent;
            // Choice nodes use MaskOct and abilities use MaskRound. Passives, or a skin without
            // the mask, get a 32-unit icon inset 3 units inside the 38-unit window.
            Sprite mask = shape == NodeShape.Choice ? Skin.MaskOct : shape == NodeShape.Ability ? Skin.MaskRound : null;
            if (mask != null)
            {
                Image win = ZallarexUI.Img(parent, "Mask", mask, Color.white, false);
                ZallarexUI.At(win.rectTransform, 7 + dx, 16 + dy, 38, 38);
                win.gameObject.AddComponent<Mask>().showMaskGraphic = false;
                iconParent = win.transform;
            }
            Image img = ZallarexUI.Img(iconParent, "Icon", t.Icon, Color.white, false);
            if (mask != null) ZallarexUI.At(img.rectTransform, 0, 0, 38, 38);
            else ZallarexUI.At(img.rectTransform, 7 + dx + 3, 16 + dy + 3, 32, 32);
            img.preserveAspect = true;

            // Blocked icons are dimmed, open ones slightly greyed, and learned ones keep full
            // colour.
            if (needed) img.color = new Color(0.40f, 0.40f, 0.40f, 0.80f);
            else if (state == 0) img.color = new Color(0.85f, 0.85f, 0.85f);
        }

        static void AddRank(Transform parent, ZallarexClass c, TalentDef t, int state)
        {
            if (state == 5) return;
            int now = Talents.Rank(c, t.Id), saved = Talents.SavedRank(c, t.Id);
            // Unsubmitted points take precedence, so a maxed talent with a point not yet submitted
            // shows the lighter green. Partial ranks are gold and zero ranks use the plain text
            // colour.
            Color col = now > saved ? new Color(0.6f, 1f, 0.6f)
                      : now >= t.MaxRank ? new Color(0.47f, 0.85f, 0.43f)
                      : now > 0 ? Skin.Gold : Skin.TextColor;
            var rank = ZallarexUI.Text(parent, "Rank", string.Format("{0}/{1}", now, t.MaxRank), 11f, col, TextAlignmentOptions.Right);
            ZallarexUI.At(rank.rectTransform, 0, 54, 56, 16);
            rank.fontStyle = FontStyles.Bold;
            rank.enableWordWrapping = false;
            rank.outlineWidth = .25f; rank.outlineColor = new Color32(0, 0, 0, 255);
        }

        public void OnPointerClick(PointerEventData e)
        {
            if (e.button == PointerEventData.InputButton.Left)
            {
                string why;
                // Learn and Unlearn run only when allowed. Otherwise the reason, if one is given,
                // appears in the centre of the screen.
                if (Talents.CanLearn(_class, _talent, out why)) Talents.Learn(_class, _talent);
                else if (why != null) Player.m_localPlayer?.Message(MessageHud.MessageType.Center, why);
            }
            else if (e.button == PointerEventData.InputButton.Right)
            {
                string why;
                if (Talents.CanUnlearn(_class, _talent, out why)) Talents.Unlearn(_class, _talent);
                else if (why != null) Player.m_localPlayer?.Message(MessageHud.MessageType.Center, why);
            }
        }

        public void OnPointerEnter(PointerEventData e)
        {
            // Closed and learned nodes keep their art on hover.
            if (_state != 5 && _state != 2 && _art[1] != null) _frame.sprite = _art[1];
            ZallarexUI.Tip?.Show(this, Tip());
        }

        public void OnPointerExit(PointerEventData e)
        {
            // A choice frame's own state is derived from all its options, so
            // leaving one option must not repaint it as that option's own state.
            int back = _choice && _frame != null && _frame.gameObject.GetComponent<TalentNode>() == null
                ? FrameState() : _state;
            // A strip's frame has no TalentNode on its own GameObject, while a taken choice's
            // frame does, so only strips recompute the combined state. If the sprite for that
            // state is missing, the hover art stays.
            if (_art[back] != null) _frame.sprite = _art[back];
            ZallarexUI.Tip?.Hide(this);
        }

        int FrameState()
        {
            // This follows the same rule as CreateChoice's untaken state, except that any taken
            // option in the same choice and tree returns 2 at once.
            int worst = 5;
            foreach (TalentDef o in _class.Talents)
            {
                if (o.Choice != _talent.Choice || o.Tree != _talent.Tree) continue;
                int s = StateOf(_class, o);
                if (s == 2) return 2;
                if (s == 0) worst = 0;
                else if (s == 4 && worst != 0) worst = 4;
            }
            return worst;
        }

        string Tip()
        {
            var sb = new StringBuilder();
            int now = Talents.Rank(_class, _talent.Id), saved = Talents.SavedRank(_class, _talent.Id);
            // For example, rank 3 with 1 saved adds "(2 not submitted)".
            string unsaved = now > saved ? string.Format("  <color=#9aff9a>({0} not submitted)</color>", now - saved) : "";
            string shape = _talent.ShapeOrDefault == NodeShape.Choice ? "Choice" : _talent.ShapeOrDefault == NodeShape.Ability ? "Ability" : "Passive";
            sb.Append(string.Format("<size=21><color=#ffd56a>{0}</color></size>\n<color=#bfb59e>Rank {1}/{2}   ·   Row {3}   ·   {4}</color>{5}\n\n",
                _talent.Name, now, _talent.MaxRank, _talent.Tier, shape, unsaved));
            sb.Append(_talent.Describe(now).TrimEnd());

            if (!string.IsNullOrEmpty(_talent.Choice))
            {
                // Rivals are the other talents with this choice key in the same tree. Once one is
                // taken, the tip names it instead of listing them.
                var other = new List<string>();
                foreach (TalentDef t in _class.Talents)
                    if (t != _talent && t.Choice == _talent.Choice && t.Tree == _talent.Tree) other.Add(t.Name);
                TalentDef taken = Talents.ChoiceTaken(_class, _talent);
                if (taken != null)
                    sb.Append("\n\n<color=#ff8a6a>You chose " + taken.Name + " instead (a Reset can change it)</color>");
                else if (other.Count > 0)
                    sb.Append("\n\n<color=#c9a8ff>Choice: this or " + string.Join(" / ", other.ToArray()) + "</color>");
            }
            if (_talent.HasParents)
            {
                var names = new List<string>();
                foreach (string id in _talent.ParentIds)
                {
                    TalentDef p = _class.GetTalent(id);
                    // Parent ids with no matching talent are dropped, and if none match, the line
                    // is left out.
                    if (p != null) names.Add(p.Name);
                }
                bool met = Talents.ParentsMet(_class, _talent);
                if (names.Count > 0)
                    sb.Append("\n\n<color=" + (met ? "#9aff9a" : "#ff8a6a") + ">Opens from "
                        + string.Join(" or ", names.ToArray()) + " at full rank</color>");
            }
            // The requirement text from Talents.TierNeed is added only while the tier is closed.
            if (!Talents.TierOpen(_class, _talent.Tier, _talent.Tree))
                sb.Append("\n<color=#ff8a6a>" + Talents.TierNeed(_class, _talent.Tier, _talent.Tree) + "</color>");
            sb.Append("\n\n<size=14><color=#9a9a9a>Left-click: add a point   Right-click: take back an unsubmitted point</color></size>");
            return sb.ToString();
        }
    }
}
