using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ZallaRex.UI
{
    /// <summary>Lets an active ability be dragged out of its row with the
    /// drag ghost.</summary>
    internal sealed class SpellDrag : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler
    {
        internal ZallarexSkill Skill;

        public void OnBeginDrag(PointerEventData e)
        {
            // A passive or unset skill starts no drag, but Move and End still go to DragGhost.
            if (Skill != null && !Skill.IsPassive)
                DragGhost.Begin(Skill, null, e);
        }
        public void OnDrag(PointerEventData e) { DragGhost.Move(e); }
        public void OnEndDrag(PointerEventData e) { DragGhost.End(); }
    }

    /// <summary>Shows a tooltip whose text is built when the pointer enters.</summary>
    internal sealed class HoverTip : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        internal Func<string> Text;
        public void OnPointerEnter(PointerEventData e)
        { if (Text != null && !DragGhost.Active) ZallarexUI.Tip?.Show(this, Text()); }
        public void OnPointerExit(PointerEventData e) { ZallarexUI.Tip?.Hide(this); }
        /// <summary>
        /// Also hides on disable, so a tip shown for this object does not outlive it.
        /// </summary>
        void OnDisable() { ZallarexUI.Tip?.Hide(this); }
    }
}
