/*
 * Draws a stacked column of HP plates anchored to the top-left of the UI, one for each party
 * member other than the local player. Create builds the root rect and attaches the single
 * component. Its Update ticks Party every frame and redraws at most five times a second. Each draw
 * swaps NpOptions.Current to the frame settings from LiveLook so the shared Plate code renders in
 * the frame style, then restores it. Plates and their CanvasGroups are kept per member id and
 * destroyed once that id is no longer drawn.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace ZallaRex.UI;

/// The party's HP bars, stacked in the top-left corner.
internal sealed class PartyFrames : MonoBehaviour
{
        /// <summary>
        /// The one component instance, set by Create.
        /// </summary>
        static PartyFrames _inst;
        RectTransform _root;
        /// <summary>
        /// Unscaled time before which Update skips redrawing.
        /// </summary>
        float _next;

        /// The look we always use - the same NpOptions the nameplates draw with, minus the
        /// "weak/resist/immune" lines under the bar.
        static readonly NpOptions Look = new() { Weak = false, Resist = false, Immune = false };

        /// What the frames' HP bars should draw with right now. Defaults when the
        /// frame settings aren't inited; otherwise our own 'frame hp ...' rows.
        internal static NpOptions LiveLook()
        {
            // Starts from the fixed Look and overrides its fields from config. When PartyStyle
            // isn't set up, only Style and Titles are changed and everything else comes from Look.
            var o = Look;
            if (ZallarexConfig.PartyStyle == null) { o.Style = "Minimal 2"; o.Titles = false; return o; }
            o.Style = ZallarexConfig.PartyStyle.Value;
            o.Pct = ZallarexConfig.PartyPct.Value;
            o.Nums = ZallarexConfig.PartyNums.Value;
            o.Font = ZallarexConfig.PartyFont != null ? ZallarexConfig.PartyFont.Value : "Averia Sans Bold";
            o.Titles = ZallarexConfig.PartyTitles.Value;
            o.Buffs = ZallarexConfig.PartyBuffs.Value;
            o.Debuffs = ZallarexConfig.PartyDebuffs.Value;
            o.BuffsAlways = ZallarexConfig.PartyBuffAlways.Value;
            o.DebuffsAlways = ZallarexConfig.PartyDebuffAlways.Value;
            o.BuffSize = ZallarexConfig.PartyBuffSize.Value;
            o.DebuffSize = ZallarexConfig.PartyDebuffSize.Value;
            o.BuffRow = ZallarexConfig.PartyBuffRow.Value;
            o.DebuffRow = ZallarexConfig.PartyDebuffRow.Value;
            o.SpaceH = ZallarexConfig.PartySpaceH.Value;
            o.SpaceV = ZallarexConfig.PartySpaceV.Value;
            o.Weak = o.Resist = o.Immune = false;   // frames are for fighting
            return o;
        }

        const float Left = 40f, Top = 238f, BaseScale = 0.17f, Gap = 10f;
        /// <summary>
        /// Vertical pixels between plates; the constant 10 until the config entry exists.
        /// </summary>
        internal static float GapPx => ZallarexConfig.PartyGap == null ? Gap : ZallarexConfig.PartyGap.Value;
        internal const float FrameBaseScale = BaseScale;

        internal static void Create(RectTransform parent)
        {
            var go = new GameObject("ZallaRex_PartyFrames", typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var rt = (RectTransform)go.transform;
            // Top-left anchor and pivot, so X moves right and the negated Top moves down from the
            // top edge; with the defaults the root sits at (40, -238).
            rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0f, 1f);
            rt.anchoredPosition = new Vector2(Left, -Top);
            rt.sizeDelta = Vector2.zero;
            _inst = go.AddComponent<PartyFrames>();
            _inst._root = rt;
        }

        void Update()
        {
            try { Party.Tick(); }
            catch (System.Exception e) { if (Plugin.DebugLog.Value) Plugin.Log.LogWarning("Party: " + e.Message); }
            // The throttle uses unscaled time, so redraws continue while the game's time scale is
            // zero; Party.Tick above still runs every frame.
            if (Time.unscaledTime < _next) return;
            _next = Time.unscaledTime + 0.2f;
            try { Draw(); }
            catch (System.Exception e) { if (Plugin.DebugLog.Value) Plugin.Log.LogWarning("Party frames: " + e.Message); }
        }

        readonly Dictionary<long, Plate> _plates = new();
        readonly Dictionary<long, CanvasGroup> _fade = new();

        void Draw()
        {
            _root.anchoredPosition = new Vector2(
                ZallarexConfig.PartyX != null ? ZallarexConfig.PartyX.Value : Left,
                -(ZallarexConfig.PartyY != null ? ZallarexConfig.PartyY.Value : Top));
            var want = new HashSet<long>();
            if ((ZallarexConfig.PartyFrames == null || ZallarexConfig.PartyFrames.Value) && Party.InParty && Player.m_localPlayer != null)
            {
                // Plate scale, e.g. a frame size of 1.5 gives 0.17 × 1.5 = 0.255.
                float s = BaseScale * (ZallarexConfig.PartyFrameSize != null ? ZallarexConfig.PartyFrameSize.Value : 1f);
                float y = 0f;
                // Plates draw with NpOptions.Current, so the frames' look is swapped in while drawing.
                var savedLook = NpOptions.Current; NpOptions.Current = LiveLook();
                float gap = GapPx;
                try
                {
                foreach (var m in Party.Members)
                {
                    if (m.Id == Party.MyId) continue;
                    // A plate is made once per member id and reused on later draws; each gets a
                    // CanvasGroup so the whole plate can be faded.
                    if (!_plates.TryGetValue(m.Id, out var pl)) { _plates[m.Id] = pl = new Plate(_root); pl.Rt.anchorMin = pl.Rt.anchorMax = new Vector2(0f, 1f);
                        _fade[m.Id] = pl.Rt.gameObject.AddComponent<CanvasGroup>(); }
                    pl.ShowMember(m, Vector2.zero, s);
                    // Each plate goes below the ones before it, since y accumulates height plus
                    // gap: two plates of scaled height 30 with gap 10 sit at -30 and -70, and the
                    // third at -(80 + h).
                    float h = pl.ArtHeight * s;
                    pl.Rt.anchoredPosition = new Vector2(1599f * s / 2f, -(y + h));   // left edge: the frame's x
                    // Dims to 45% once nothing has been heard from the member for over 5 seconds
                    // of game time, and blocksRaycasts is off so the frames never take mouse
                    // clicks.
                    _fade[m.Id].alpha = Time.time - m.LastHeard > 5f ? 0.45f : 1f;
                    _fade[m.Id].blocksRaycasts = false;
                    y += h + gap; want.Add(m.Id);
                }
                }
                finally { NpOptions.Current = savedLook; }
            }
            // Ids not drawn this pass are removed, gathered first because the dictionary can't
            // change while it's enumerated. When the frames are off, the player isn't in a party
            // or there is no local player, want is empty and every plate goes.
            var stale = new List<long>();
            foreach (var kv in _plates) if (!want.Contains(kv.Key)) stale.Add(kv.Key);
            foreach (var id in stale) { _plates[id].Destroy(); _plates.Remove(id); _fade.Remove(id); }
        }
}
