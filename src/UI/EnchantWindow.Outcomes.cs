using System.Text;
using TMPro;

namespace ZallaRex.UI
{
    internal sealed partial class EnchantWindow
    {
        private const float OutcomeLine = 16f;

        /// <summary>What the picked stat line could become on a reforge, most likely first, with the chance
        /// each is among the three fresh rolls; as many as fit above the cost.</summary>
        private void Outcomes(ref float y)
        {
            var outcomes = ZallarexLoot.ReforgeOutcomes(_picked, _line);
            float room = 420f - 8f - 24f - CostHeight - 4f - y;
            int fit = (int)(room / OutcomeLine) - 1;
            if (fit < 1) return;
            var sb = new StringBuilder();
            if (outcomes.Count == 0) sb.Append("<color=#bfb59e>There's nothing else that stat could become.</color>");
            else sb.Append("<color=#bfb59e>Besides keeping it, a reforge offers three of:</color>");
            int shown = outcomes.Count <= fit ? outcomes.Count : fit - 1;
            for (var i = 0; i < shown; i++)
            {
                var o = outcomes[i];
                sb.Append('\n').Append($"<color=#ffd56a>{o.Chance * 100f:0}%</color>  ").Append(o.Text);
                if (o.Current) sb.Append(" <color=#bfb59e>(rerolled)</color>");
            }
            if (shown < outcomes.Count) sb.Append($"\n<color=#bfb59e>and {outcomes.Count - shown} less likely</color>");
            int lines = 1 + (shown < outcomes.Count ? shown + 1 : shown);
            var t = ZallarexUI.Text(_detail, "Outcomes", sb.ToString(), 13, Skin.TextColor, TextAlignmentOptions.TopLeft);
            t.enableWordWrapping = false;
            t.overflowMode = TextOverflowModes.Ellipsis;
            ZallarexUI.At(t.rectTransform, 18, y, 444, lines * OutcomeLine + 4f);
            y += lines * OutcomeLine + 4f;
        }
    }
}
