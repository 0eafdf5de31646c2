/*
 * Paladin status effect base: icons come from PalIcons by each subclass's skill id, only while
 * unset; tooltips return stored text.
 */
using UnityEngine;

namespace ZallaRex.Paladin
{
    public abstract class PalEffect : StatusEffect
    {
        protected abstract string SkillId { get; }
        protected void EnsureIcon()
        {
            if (m_icon == null) m_icon = PalIcons.Get(SkillId);
        }
        internal void FillIcon() => EnsureIcon();

        public override string GetTooltipString() { return m_tooltip; }
    }
}
