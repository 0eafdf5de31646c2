/*
 * Shows a line near the top of the screen with the time left for the closest boss within 300 units
 * that BossLimits times, plus a healing note when BossLimits reports that boss healing. Update
 * polls at most four times a second, and each Refresh rescans every character. Any exception
 * clears the text so it does not escape Update.
 */
using TMPro;
using UnityEngine;

namespace ZallaRex.UI
{
    /// <summary>Shows how long the nearest timed boss within range has left,
    /// and whether it is healing while nobody is near it.</summary>
    internal sealed class BossTimer : MonoBehaviour
    {
        const float ShowRange = 300f;

        TextMeshProUGUI _text;
        float _next;

        internal static void Create(RectTransform root)
        {
            RectTransform rt = ZallarexUI.Place(ZallarexUI.Rect("ZallaRex_BossTimer", root),
                new Vector2(.5f, 1), new Vector2(.5f, 1), new Vector2(.5f, 1), new Vector2(0, -195), new Vector2(900, 80));
            var t = rt.gameObject.AddComponent<BossTimer>();
            t._text = ZallarexUI.Text(rt, "Text", "", 26, Skin.TextColor, TextAlignmentOptions.Top);
            ZallarexUI.Fill(t._text.rectTransform, 0);
            t._text.enableWordWrapping = false;
            try { t._text.outlineWidth = .25f; t._text.outlineColor = new Color32(0, 0, 0, 255); } catch { }
        }

        void Update()
        {
            if (Time.time < _next) return;
            _next = Time.time + .25f;
            try { Refresh(); } catch { if (_text != null) _text.text = ""; }
        }

        void Refresh()
        {
            if (_text == null) return;
            Player me = Player.m_localPlayer;
            if (me == null || Hud.instance == null || Hud.IsUserHidden()) { _text.text = ""; return; }

            Character nearest = null;
            // range starts at ShowRange and shrinks to each accepted boss's distance, so a later
            // boss replaces the pick only if it is closer, and the loop ends on the nearest.
            float range = ShowRange, left = 0f;
            foreach (Character ch in Character.GetAllCharacters())
            {
                if (ch == null || !ch.IsBoss() || ch.IsDead()) continue;
                float d = Vector3.Distance(me.transform.position, ch.transform.position);
                if (d > range) continue;
                float s = BossLimits.SecondsLeft(ch);
                // A negative SecondsLeft marks a boss with no timer; it is skipped without
                // narrowing range.
                if (s < 0) continue;
                nearest = ch; range = d; left = s;
            }
            if (nearest == null)
            {
                _text.text = "";
                return;
            }
            // Seconds are rounded up and split into minutes and seconds, so 125.2 left becomes 126
            // and shows as 2:06. The line turns red once 60 or fewer remain.
            int secs = Mathf.CeilToInt(left);
            string colour = secs <= 60 ? "#ff6a5a" : "#ffd56a";
            string line = string.Format("<color={0}>{1} leaves in {2}:{3:00}</color>",
                colour, nearest.GetHoverName(), secs / 60, secs % 60);
            if (BossLimits.Healing(nearest))
            {
                // When these settings are null, the line falls back to 10% and 100 m.
                float pct = BossLimits.HealPct?.Value ?? 10f;
                float alone = BossLimits.AloneRange?.Value ?? 100f;
                line += string.Format("\n<size=20><color=#7fd77a>Healing {0:0.#}% a second: nobody within {1:0} m</color></size>", pct, alone);
            }
            _text.text = line;
        }
    }
}
