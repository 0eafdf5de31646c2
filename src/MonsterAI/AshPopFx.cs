/*
 * When a listed non-player monster dies, the client that owns it announces an ash burst of kind 6
 * at the body's centre through ElderPoolFx.Announce. Show draws such a burst at a given point and
 * radius as a ground-slam effect and a grey pool. SE_ZallaRex_AshBlind is a timed slow whose
 * length and strength come from config. On the local player it also puts up a full-screen dark
 * overlay that fades as the effect runs down.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ZallaRex
{
    internal static class AshPopFx
    {
        /// <summary>
        /// Built on the first qualifying death from the comma-separated AshPopMonsters setting,
        /// trimmed with blanks dropped, or from Charred_Twitcher when the setting is absent;
        /// nothing here resets it, so later edits to the list are not seen.
        /// </summary>
        private static HashSet<string> _who;

        internal static void Died(Character c)
        {
            if (c == null || c.IsPlayer() || MonsterAbilities.AshPop == null || !MonsterAbilities.AshPop.Value) return;
            if (_who == null)
            {
                _who = new HashSet<string>();
                foreach (string m in (MonsterAbilities.AshPopMonsters?.Value ?? "Charred_Twitcher").Split(','))
                    if (m.Trim().Length > 0) _who.Add(m.Trim());
            }
            // Matches on the prefab name, so spawned copies of a listed prefab qualify.
            if (!_who.Contains(Utils.GetPrefabName(c.gameObject))) return;

            ZNetView nv = c.GetComponent<ZNetView>();
            // Only the ZDO owner goes on, so clients that merely see the death do not each
            // announce their own burst.
            if (nv == null || !nv.IsValid() || !nv.IsOwner()) return;
            if (MonsterControl.Stars(c) < MonsterAbilities.AshPopLevel.Value) return;

            // The radius is floored at 0.5 so a zero or negative setting still gives a burst; the
            // 0f sits in the slot that the tornado and singularity shots fill with damage.
            ElderPoolFx.Announce(c.GetCenterPoint(), Mathf.Max(0.5f, MonsterAbilities.AshPopRadius.Value), 0.6f, 0f, c.GetZDOID(), 6);
        }

        internal static void Show(Vector3 at, float radius)
        {
            try
            {
                // Any failure in the effect call is swallowed so the pool below still spawns.
                using (Fx.Hush()) Fx.PlayFirst(at, "vfx_lox_groundslam", "vfx_GoblinBrute_GroundSlam", "vfx_stonegolem_hit");
            }
            catch { }
            ZallaRex.Paladin.PalVisuals.SpawnPool(at, radius, 1.2f, new Color(0.45f, 0.43f, 0.4f));
        }
    }

    public class SE_ZallaRex_AshBlind : SE_Stats
    {
        public const string SEName = "ZallaRex_AshBlind";
        public static readonly int Hash = StringExtensionMethods.GetStableHashCode(SEName);

        private GameObject _overlay;
        private UnityEngine.UI.Image _img;

        public override void Setup(Character character)
        {
            // The duration is floored at 0.3 s; it falls back to 2 s only when the config entry is
            // missing.
            m_ttl = MonsterAbilities.AshPopTime != null ? Mathf.Max(0.3f, MonsterAbilities.AshPopTime.Value) : 2f;
            // The slow is clamped to 0–90 percent; for example 30 gives m_speedModifier -0.3 and
            // the tooltip "30% slower".
            float slow = MonsterAbilities.AshPopSlow != null ? Mathf.Clamp(MonsterAbilities.AshPopSlow.Value, 0f, 90f) : 30f;
            m_speedModifier = -slow / 100f;
            m_tooltip = string.Format("Ash in your eyes: {0:0}% slower", slow);
            base.Setup(character);
            // The overlay is built only on the machine whose own player got the effect.
            if (character == Player.m_localPlayer) MakeOverlay();
        }

        /// <summary>
        /// Builds a screen-space canvas at sort order 50 with one image that is anchored 0–1 on
        /// both axes with zero offsets, so it covers the whole screen; raycastTarget is off so the
        /// image does not take clicks.
        /// </summary>
        private void MakeOverlay()
        {
            try
            {
                _overlay = new GameObject("ZallaRex_AshOverlay");
                Canvas c = _overlay.AddComponent<Canvas>();
                c.renderMode = RenderMode.ScreenSpaceOverlay;
                c.sortingOrder = 50;
                GameObject go = new GameObject("ash");
                UnityEngine.UI.Image img = go.AddComponent<UnityEngine.UI.Image>();
                go.transform.SetParent(_overlay.transform, false);
                img.raycastTarget = false;
                RectTransform rt = img.rectTransform;
                rt.anchorMin = Vector2.zero;
                rt.anchorMax = Vector2.one;
                rt.offsetMin = Vector2.zero;
                rt.offsetMax = Vector2.zero;
                _img = img;
                Shade();
            }
            catch { }
        }

        private void Shade()
        {
            if (_img == null) return;
            float dark = MonsterAbilities.AshPopDark != null ? Mathf.Clamp01(MonsterAbilities.AshPopDark.Value / 100f) : 0.75f;
            // The alpha is darkness times the fraction of time left; for example AshPopDark 75
            // with 1 s of a 2 s effect left gives 0.75 × 0.5 = 0.375.
            float remaining = m_ttl > 0f ? Mathf.Clamp01(GetRemaningTime() / m_ttl) : 0f;
            _img.color = new Color(0.12f, 0.11f, 0.1f, dark * remaining);
        }

        public override void ResetTime()
        {
            base.ResetTime();
            // The overlay is rebuilt only when none exists, so refreshing the effect does not
            // stack canvases.
            if (_overlay == null && m_character == Player.m_localPlayer) MakeOverlay();
        }

        public override void UpdateStatusEffect(float dt)
        {
            base.UpdateStatusEffect(dt);
            Shade();
        }

        public override void Stop()
        {
            base.Stop();
            // Destroys the canvas and clears both references, which makes any later Shade call do
            // nothing.
            if (_overlay != null) Object.Destroy(_overlay);
            _overlay = null;
            _img = null;
        }
    }
}
