using UnityEngine;

namespace ZallaRex
{
    // A debuff with a lingering stack count, shown HUD-style as "x3" on its own top-bar
    // icon instead of a row of duplicate icons. Subclasses set the tooltip and apply the
    // per-stack effect in Refresh.
    public class SE_ZallaRex_EliteDebuff : SE_Stats
    {
        public int Stacks = 1;

        /// <summary>Add one stack (up to `maxStacks`) or refresh the existing stack's timer.</summary>
        internal static StatusEffect Stack(SEMan sem, int hash, float seconds, int maxStacks = 1)
        {
            if (sem == null) return null;
            SE_ZallaRex_EliteDebuff st = sem.GetStatusEffect(hash) as SE_ZallaRex_EliteDebuff;
            if (st != null)
            {
                // The stack count is capped at maxStacks, and the duration and timer are renewed.
                st.Stacks = Mathf.Min(maxStacks, st.Stacks + 1);
                st.m_ttl = seconds;
                st.ResetTime();
                st.Refresh();
                return st;
            }
            var added = sem.AddStatusEffect(hash, true);
            var fresh = added as SE_ZallaRex_EliteDebuff;
            // If the added effect is not this type, it is returned without any stack setup.
            if (fresh != null)
            {
                fresh.Stacks = 1;
                fresh.m_ttl = seconds;
                fresh.Refresh();
            }
            return added;
        }

        /// <summary>
        /// Called after every stack change and timer renewal.
        /// </summary>
        public virtual void Refresh() { }

        // Prefixes the stack count to the stock icon text once there is more than one stack.
        public override string GetIconText()
        {
            return Stacks > 1 ? $"x{Stacks}\n{base.GetIconText()}" : base.GetIconText();
        }
    }
}
