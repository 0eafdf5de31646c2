/*
 * Upgrade and HUD display code for classed, rarity-bearing items. UpgradeInfo.Preview builds a
 * before-and-after tooltip by briefly raising the item's quality and reading its stats again.
 * UpgradeInfo.Row, called by a postfix on AddRecipeToList, tints the newest recipe row by rarity.
 * VanillaBars hides or restores the game's resource bars on each Hud.Update, remembering whether
 * it hid them. XpGlobe is a HUD element that Create builds once and Tick drives every frame
 * through a small phase machine of rise, flash hold and drain, sharing static procedurally
 * generated sprites.
 */
using System.Text;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace ZallaRex.UI
{
    /// Shows what an upgrade changes: rarity, item level, stats and secondary effects before and after.
    internal static class UpgradeInfo
    {
        /// Tooltip text for the item at newQuality; null when the item has no rarity.
        internal static string Preview(ItemDrop.ItemData item, int newQuality)
        {
            if (item?.m_shared == null || ZallarexLoot.RarityOf(item) == ZallarexLoot.Rarity.None) return null;
            int oldQ = item.m_quality;
            // When the new quality is not above the current one, only the header is returned, with
            // no comparison lines.
            if (newQuality <= oldQ) return ZallarexLoot.Header(item);

            // These are read before m_quality is changed, so they describe the item as it is now.
            var oldStats = ZallarexLoot.StatsOf(item);
            var oldSecs = ZallarexLoot.SecondaryOf(item);
            int oldIlvl = ZallarexLoot.LevelOf(item);

            var sb = new StringBuilder();
            try
            {
                // The live item's quality is changed in place; the finally block restores it even
                // if a lookup throws.
                item.m_quality = newQuality;
                var rarity = ZallarexLoot.RarityOf(item);
                sb.Append($"<color={ZallarexLoot.RarityHex[(int)rarity]}>{ZallarexLoot.RarityNames[(int)rarity]}</color>  " +
                          $"<color=#bfb59e>Item Level {oldIlvl} → {ZallarexLoot.LevelOf(item)}</color>");

                var newStats = ZallarexLoot.StatsOf(item);
                for (int i = 0; i < newStats.Count; i++)
                {
                    // Stats are paired by index. If the old list is shorter or the key differs at
                    // that index, old equals new and no arrow is drawn. For example, old +4 and
                    // new +6 of the same key give "+4 → +6".
                    int old = i < oldStats.Count && oldStats[i].Key == newStats[i].Key ? oldStats[i].Value : newStats[i].Value;
                    string from = old != newStats[i].Value ? $"+{old} → " : "";
                    sb.Append($"\n<color=#ffffff>{from}+{newStats[i].Value} {ZallarexLoot.StatName(newStats[i].Key)}</color>{ZallarexLoot.RangeText(item, newStats[i].Key)}");
                }

                var newSecs = ZallarexLoot.SecondaryOf(item);
                for (int i = 0; i < newSecs.Count; i++)
                {
                    string val = ZallarexLoot.SecondaryText(newSecs[i]);
                    // A secondary line counts as changed only when the same effect's value moved
                    // by more than 0.001.
                    if (i < oldSecs.Count && oldSecs[i].Item1 == newSecs[i].Item1 && Mathf.Abs(oldSecs[i].Item3 - newSecs[i].Item3) > 0.001f)
                    {
                        string oldText = ZallarexLoot.SecondaryText(oldSecs[i]);
                        int sp = oldText.IndexOf(' ');
                        // The old text up to its first space is taken as the old value, so "+5% X"
                        // before "+7% X" becomes "+5% → +7% X".
                        if (sp > 0) val = oldText.Substring(0, sp) + " → " + val;
                    }
                    sb.Append("\n<color=#7ec8ff>" + val + "</color>" + ZallarexLoot.RangeText(item, newSecs[i].Item1));
                }
            }
            finally { item.m_quality = oldQ; }
            return sb.ToString();
        }

        /// Colors the name of the recipe just added to the list by rarity and appends the item level.
        internal static void Row(ItemDrop.ItemData item)
        {
            if (item == null || ZallarexLoot.RarityOf(item) == ZallarexLoot.Rarity.None) return;
            if (InventoryGui.instance == null) return;
            var root = InventoryGui.instance.m_recipeListRoot;
            if (root == null || root.childCount == 0) return;

            // AddRecipeToList has just appended the row, so the last child of the list root is the
            // one for this item.
            var name = root.GetChild(root.childCount - 1).Find("name");
            var label = name != null ? name.GetComponent<TMP_Text>() : null;
            // A row whose text already has a color tag is left alone, so it is never wrapped
            // twice.
            if (label == null || label.text.Contains("<color=")) return;

            var rarity = ZallarexLoot.RarityOf(item);
            label.text = $"<color={ZallarexLoot.RarityHex[(int)rarity]}>{label.text}</color> <size=75%><color=#bfb59e>Lvl {ZallarexLoot.LevelOf(item)}</color></size>";
        }
    }

    [HarmonyPatch(typeof(InventoryGui), "AddRecipeToList")]
    internal static class UpgradeInfoRowPatch
    {
        /// <summary>
        /// Exceptions are swallowed so a failure here cannot break the building of the recipe list.
        /// </summary>
        private static void Postfix(ItemDrop.ItemData __2) { try { UpgradeInfo.Row(__2); } catch { } }
    }

    /// Hides Valheim's own health, stamina and eitr bars while the hotbar art is shown, and brings
    /// them back once it is not.
    [HarmonyPatch(typeof(Hud), "Update")]
    internal static class VanillaBars
    {
        /// <summary>
        /// The order matters, because Postfix treats index 2, the eitr bar, differently from the
        /// others.
        /// </summary>
        private static readonly string[] Fields = { "m_healthBarRoot", "m_staminaBar2Root", "m_eitrBarRoot" };
        private static System.Reflection.FieldInfo[] _fields;
        private static bool _hidden;

        /// <summary>
        /// The FieldInfos are looked up once; a field's value may be a GameObject or a Component,
        /// and either resolves to its GameObject.
        /// </summary>
        private static GameObject Get(Hud hud, int i)
        {
            if (_fields == null)
            {
                _fields = new System.Reflection.FieldInfo[Fields.Length];
                for (int k = 0; k < Fields.Length; k++) _fields[k] = AccessTools.Field(typeof(Hud), Fields[k]);
            }
            object v = _fields[i]?.GetValue(hud);
            return v is GameObject go ? go : (v as Component)?.gameObject;
        }

        private static void Postfix(Hud __instance)
        {
            try
            {
                bool hide = ZallarexConfig.HideVanillaBars.Value && Hotbar.ArtShown;
                // When nothing needs hiding and nothing was hidden last frame, the bars are left
                // for the game to manage.
                if (!hide && !_hidden) return;
                for (int i = 0; i < Fields.Length; i++)
                {
                    var go = Get(__instance, i);
                    if (go == null) continue;
                    if (hide) { if (go.activeSelf) go.SetActive(false); }
                    // Eitr keeps its own rule: only with Eitr, as in vanilla.
                    else if (i >= 2 ? Player.m_localPlayer != null && Player.m_localPlayer.GetMaxEitr() > 0 : true) go.SetActive(true);
                }
                // After one restoring pass this becomes false, so later frames take the early
                // return above.
                _hidden = hide;
            }
            catch (System.Exception e)
            {
                if (Plugin.DebugLog.Value) Plugin.Log.LogWarning("Hide Valheim bars: " + e.Message);
            }
        }
    }

    /// The HUD experience globe: a dark sphere that fills with liquid as the level progresses, with a
    /// glowing surface line. On level-up it fills, flashes, then drains.
    internal sealed class XpGlobe
    {
        private UnityEngine.UI.Image _glass, _fill, _line, _glint, _glow;
        private UnityEngine.UI.Image _flash;       // a tinted copy of the emblem, shown during the level-up flash
        /// <summary>
        /// This is the globe's centre in the parent's layout space; PlaceLine positions the surface
        /// line from it.
        /// </summary>
        private float _cx, _cy;

        private float _shown = -1f;     // fill currently on screen, 0..1
        private float _flashT = -1f;    // seconds into the level-up flash, <0 = idle
        private int _phase;             // 0 idle, 1 rising to full, 2 holding, 3 draining
        /// <summary>
        /// _t is the time spent in the current phase, reset on each phase change.
        /// </summary>
        private float _t;
        private int _lastLevel;
        private ZallarexClass _lastClass;
        /// <summary>
        /// The config string is cached so the color is parsed again only when the setting changes.
        /// </summary>
        private string _colorText;
        private Color _color;
        private bool _hover;

        private const float Radius = 112f;
        private const float RiseSeconds = 0.35f;
        private const float FlashSeconds = 0.5f;
        private const float DrainSeconds = 1.15f;

        internal static XpGlobe Create(RectTransform parent, float cx, float cy)
        {
            MakeSprites();
            var g = new XpGlobe { _cx = cx, _cy = cy };
            // l and b are the corner passed to ZallarexUI.At along with width and height d, which
            // is 224 for a Radius of 112.
            float l = cx - Radius, b = cy - Radius, d = Radius * 2f;

            g._glass = ZallarexUI.Img(parent, "XpGlass", _disc, new Color(0.05f, 0.05f, 0.06f, 1f));
            ZallarexUI.At(g._glass.rectTransform, l, b, d, d);

            g._fill = ZallarexUI.Img(parent, "XpFill", _liquid, Color.white);
            ZallarexUI.At(g._fill.rectTransform, l, b, d, d);
            // A vertical fill from the bottom makes fillAmount act as the liquid level, from 0 to
            // 1.
            g._fill.type = UnityEngine.UI.Image.Type.Filled;
            g._fill.fillMethod = UnityEngine.UI.Image.FillMethod.Vertical;
            g._fill.fillOrigin = (int)UnityEngine.UI.Image.OriginVertical.Bottom;

            g._line = ZallarexUI.Img(parent, "XpSurface", _lineSprite, Color.white);
            g._line.enabled = false;

            g._glint = ZallarexUI.Img(parent, "XpGlint", _soft, new Color(1f, 1f, 1f, 0.55f));
            ZallarexUI.At(g._glint.rectTransform, cx + 31.36f, cy - 69.44f, 34, 22);

            g._glow = ZallarexUI.Img(parent, "XpGlow", _soft, Color.clear);
            // The glow is 5% wider than the globe, so it shows around the rim.
            ZallarexUI.At(g._glow.rectTransform, cx - Radius * 1.05f, cy - Radius * 1.05f, Radius * 1.05f * 2f, Radius * 1.05f * 2f);

            return g;
        }

        /// Created after the badge so the flashing emblem draws on top of the badge's own during the flash.
        internal void CreateFlash(RectTransform parent, UnityEngine.UI.Image emblem)
        {
            _flash = ZallarexUI.Img(parent, "XpFlash", null, Color.clear);
            var e = emblem.rectTransform;
            _flash.rectTransform.anchorMin = e.anchorMin;
            _flash.rectTransform.anchorMax = e.anchorMax;
            _flash.rectTransform.pivot = new Vector2(0.5f, 0.5f);
            _flash.rectTransform.sizeDelta = e.sizeDelta;
            // The pivot is moved to the centre, so the position is shifted half the emblem's size
            // right and down to stay over the emblem.
            _flash.rectTransform.anchoredPosition = e.anchoredPosition + new Vector2(e.sizeDelta.x * 0.5f, -e.sizeDelta.y * 0.5f);
            _flash.preserveAspect = true;
            _flash.enabled = false;
        }

        internal void Tick(Player p, ZallarexClass c, Sprite emblem)
        {
            // Hiding goes through SetShown, which also resets the animation state.
            bool show = c != null && ZallarexConfig.XpGlobe.Value;
            SetShown(show);
            if (!show) return;

            if (_colorText != ZallarexConfig.XpGlobeColor.Value)
            {
                _colorText = ZallarexConfig.XpGlobeColor.Value;
                // An unparsable color string falls back to a fixed color instead of leaving the
                // fill unset.
                _color = ColorUtility.TryParseHtmlString(_colorText, out var col) ? col : (Color)new Color32(120, 40, 190, 255);
                _fill.color = _color;
                _line.color = Color.Lerp(_color, Color.white, 0.55f);
            }

            int max = ZallarexConfig.MaxLevel.Value;
            int lvl = Progress.Level(c);
            float target = Fraction(c, lvl, max);

            // A new class, or a refund that takes the level back down, is not a badge level-up.
            if (!ReferenceEquals(c, _lastClass) || lvl < _lastLevel || _shown < 0)
            {
                // On a class change, a lower level, or the first frame after being shown, the fill
                // snaps to its target with no animation.
                _lastClass = c; _lastLevel = lvl; _phase = 0; _shown = target; _flashT = -1f;
            }
            else if (lvl > _lastLevel)
            {
                // A jump of several levels at once still plays a single rise, flash and drain.
                _lastLevel = lvl;
                _phase = 1; _t = 0;
            }

            float dt = Time.deltaTime;
            switch (_phase)
            {
                case 1: // badge just flared; we catch up to 100% first
                    _t += dt;
                    // At 1/RiseSeconds per second a full 0-to-1 rise takes 0.35 s; whichever of
                    // the fill or the timer finishes first ends the phase and starts the flash.
                    _shown = Mathf.MoveTowards(_shown, 1f, dt / RiseSeconds);
                    if (_shown >= 1f || _t >= RiseSeconds) { _shown = 1f; _phase = 2; _t = 0; _flashT = 0; }
                    break;
                case 2: // hold full while the flash plays
                    _t += dt;
                    _shown = 1f;
                    // At max level the globe stays full in phase 0, because Fraction returns 1
                    // there.
                    if (_t >= FlashSeconds) { _phase = lvl >= max ? 0 : 3; _t = 0; }
                    break;
                case 3: { // drains out into the new level, in no more than DrainSeconds
                    _t += dt;
                    float f = Mathf.Clamp01(_t / DrainSeconds);
                    // This is smoothstep easing. At f = 0.25 the fill is 1 − 0.0625 × 2.5 ≈ 0.84,
                    // and at f = 0.5 it is 0.5.
                    _shown = 1f - f * f * (3f - 2f * f);
                    if (f >= 1f) { _shown = 0f; _phase = 0; }
                    break;
                }
                default:
                    // Normal fill while parked; it rises slower than it falls.
                    _shown = Mathf.MoveTowards(_shown, target, dt * (target > _shown ? 0.8f : 2f));
                    break;
            }

            _fill.fillAmount = _shown;
            PlaceLine(_shown);
            Flash(c, emblem, dt);
            UpdateHover(c, lvl, max);
        }

        /// 0..1 of the way through the current level; full at max level.
        private static float Fraction(ZallarexClass c, int level, int max)
        {
            if (level >= max) return 1f;
            double xp = Progress.XpExact(c);
            long lo = Progress.XpToReach(level);
            long hi = Progress.XpToReach(level + 1);
            // Guards against a zero or negative span. For example, with lo = 100, hi = 300 and xp
            // = 250, the fraction is 0.75.
            if (hi <= lo) return 0f;
            return Mathf.Clamp01((float)((xp - lo) / (hi - lo)));
        }

        /// The surface line, slightly narrower than the disc so it stays inside it at every height.
        private void PlaceLine(float f)
        {
            // Near empty or full, the chord is too short to look right, so the line is hidden.
            bool on = f > 0.02f && f < 0.98f;
            if (_line.enabled != on) _line.enabled = on;
            if (!on) return;
            // f = 0 puts y at _cy + Radius and f = 1 at _cy − Radius. rr is the chord half-width
            // at that height, trimmed to 96%. At f = 0.25, dy = 56 and rr ≈ 97 × 0.96 ≈ 93.
            float y = _cy + Radius - Radius * 2f * f;
            float dy = y - _cy;
            float rr = UnityEngine.Mathf.Sqrt(UnityEngine.Mathf.Max(0f, Radius * Radius - dy * dy)) * 0.96f;
            ZallarexUI.At(_line.rectTransform, _cx - rr, y - 5f, rr * 2f, 10f);
        }

        /// Emblem overlay with a glow behind it: both swell, then fade.
        private void Flash(ZallarexClass c, Sprite emblem, float dt)
        {
            if (_flashT < 0)
            {
                if (_flash != null && _flash.enabled) _flash.enabled = false;
                if (_glow.color.a > 0) _glow.color = Color.clear;
                return;
            }
            _flashT += dt;
            // The flash runs 0.9 s, longer than the 0.5 s hold in phase 2, so it fades out while
            // the drain starts.
            float f = Mathf.Clamp01(_flashT / 0.9f);
            // swell up to maximum by 15% of the way through, then shrink back out to nothing
            float env = f < 0.15f ? f / 0.15f : 1f - (f - 0.15f) / 0.85f;
            var cc = ZallarexConfig.ClassColor(c);
            _glow.color = new Color(cc.r, cc.g, cc.b, 0.75f * env);
            if (_flash != null)
            {
                _flash.sprite = emblem;
                _flash.enabled = emblem != null;
                // The emblem is tinted 35% toward white from the class color and grows from scale
                // 1 to 1.12 over the flash.
                _flash.color = new Color(Mathf.Lerp(cc.r, 1f, 0.35f), Mathf.Lerp(cc.g, 1f, 0.35f), Mathf.Lerp(cc.b, 1f, 0.35f), 0.9f * env);
                float s = 1f + 0.12f * f;
                _flash.rectTransform.localScale = new Vector3(s, s, 1f);
            }
            if (f >= 1f) _flashT = -1f;
        }

        private static string TipText(ZallarexClass c, int level, int max)
        {
            string head = $"<color=#ffd56a>Level {level} {c.Name}</color>\n";
            if (level >= max) return head + "Max level";
            double gained = Progress.XpExact(c);
            long lo = Progress.XpToReach(level), hi = Progress.XpToReach(level + 1);
            // Clamping keeps the tooltip from showing a negative amount or dividing by zero. For
            // example, with lo = 100, hi = 300 and 250.4 gained, it reads "150.4 / 200 EXP (75%)",
            // and Floor keeps 99.9% at 99.
            double into = System.Math.Max(0, gained - lo);
            long need = System.Math.Max(1, hi - lo);
            return head + $"{into:N1} / {need:N0} EXP ({System.Math.Floor(100 * into / need):0}%)";
        }

        private void SetShown(bool on)
        {
            // _glass.enabled stands for the shown state of the whole globe.
            if (_glass.enabled == on) return;
            _glass.enabled = _fill.enabled = _glint.enabled = _glow.enabled = on;
            if (!on)
            {
                _line.enabled = false;
                if (_flash != null) _flash.enabled = false;
                // _shown = −1 makes the next Tick after showing again snap to the target instead
                // of animating.
                _shown = -1; _flashT = -1; _phase = 0;
                if (_hover) { _hover = false; ZallarexUI.Tip?.Hide(this); }
            }
        }

        private void UpdateHover(ZallarexClass c, int level, int max)
        {
            bool inside = false;
            // The hover check runs only with tooltips enabled, an unlocked cursor and an active
            // globe. The hit area is a circle at 96% of the radius, not the square rect.
            if (ZallarexConfig.ShowTooltips.Value && Cursor.lockState != CursorLockMode.Locked && _glass.gameObject.activeInHierarchy)
            {
                var rt = _glass.rectTransform;
                if (RectTransformUtility.ScreenPointToLocalPointInRectangle(rt, (Vector2)BepInEx.UnityInput.Current.mousePosition, null, out var lp))
                    inside = (lp - rt.rect.center).magnitude <= rt.rect.width * 0.5f * 0.96f;
            }
            // Show is called every frame while hovered, so the EXP numbers in the tooltip stay
            // current.
            if (inside) { _hover = true; ZallarexUI.Tip?.Show(this, TipText(c, level, max)); }
            else if (_hover) { _hover = false; ZallarexUI.Tip?.Hide(this); }
        }


        private static Sprite _liquid, _disc, _soft, _lineSprite;

        private static void MakeSprites()
        {
            // The sprites are static and built once; every later Create reuses them.
            if (_liquid != null) return;
            const float R = 128f;   // disc radius, in pixels
            const int N = 256;      // texture size
            var tex = new Texture2D(N, N, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
            var alpha = new Texture2D(N, N, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
            var px = new Color32[N * N];
            var disc = new Color32[N * N];
            for (int y = 0; y < N; y++)
                for (int x = 0; x < N; x++)
                {
                    float dx = (x + 0.5f - R) / R, dy = (y + 0.5f - R) / R;
                    float rr = UnityEngine.Mathf.Sqrt(dx * dx + dy * dy);
                    // With R = 128, coverage drops from 1 to 0 over the outer 2 pixels of the
                    // disc, which gives an anti-aliased rim.
                    float edge = UnityEngine.Mathf.Clamp01((1f - rr) * R / 2f);     // soft coverage edge
                    // Shading is 1 at the centre and falls to 0.45 at the rim.
                    float lit = UnityEngine.Mathf.Clamp01(1f - 0.55f * rr * rr);
                    float cl = Clouds(x / 256f, y / 256f);

                    // Brighter toward the top.
                    float above = y / 256f;
                    float wall = UnityEngine.Mathf.Clamp01((0.25f + 0.95f * UnityEngine.Mathf.Pow(cl, 1.4f)) * lit * (0.75f + 0.35f * above));
                    byte w = (byte)(wall * 255f);
                    px[y * N + x] = new Color32(w, w, w, (byte)(edge * 255f));

                    byte c1 = (byte)(lit * 255f);
                    // The glass disc uses only the radial shading, without the cloud pattern.
                    disc[y * N + x] = new Color32(c1, c1, c1, (byte)(edge * 255f));
                }
            tex.SetPixels32(px); tex.Apply();
            alpha.SetPixels32(disc); alpha.Apply();
            _liquid = GameData.MakeSprite(tex, "zallarex_xp_liquid");
            _disc = GameData.MakeSprite(alpha, "zallarex_xp_disc");

            // A soft-edged blob for the level-up glow and the glint.
            var soft = new Texture2D(64, 64, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
            var spx = new Color32[64 * 64];
            for (int y = 0; y < 64; y++)
                for (int x = 0; x < 64; x++)
                {
                    float dx = (x + 0.5f - 32f) / 32f, dy = (y + 0.5f - 32f) / 32f;
                    float d = UnityEngine.Mathf.Sqrt(dx * dx + dy * dy);
                    // A Gaussian falloff times a fade over the outer quarter of the radius, so
                    // alpha reaches 0 at the edge of the texture.
                    float a = UnityEngine.Mathf.Exp(-3.5f * (dx * dx + dy * dy)) * UnityEngine.Mathf.Clamp01((1f - d) * 4f);
                    spx[y * 64 + x] = new Color32(255, 255, 255, (byte)(a * 255f));
                }
            soft.SetPixels32(spx); soft.Apply();
            _soft = GameData.MakeSprite(soft, "zallarex_xp_soft");

            // A soft horizontal stroke, for the line where the liquid meets the glass.
            var line = new Texture2D(128, 16, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
            var lpx = new Color32[128 * 16];
            for (int y = 0; y < 16; y++)
                for (int x = 0; x < 128; x++)
                {
                    float dy = (y + 0.5f - 8f) / 8f;
                    float d = UnityEngine.Mathf.Abs((x + 0.5f - 64f) / 64f);
                    // The stroke is Gaussian across its height and fades over the outer 20% of its
                    // length.
                    float a = UnityEngine.Mathf.Exp(-6f * dy * dy) * UnityEngine.Mathf.Clamp01((1f - d) * 5f);
                    lpx[y * 128 + x] = new Color32(255, 255, 255, (byte)(a * 255f));
                }
            line.SetPixels32(lpx); line.Apply();
            _lineSprite = GameData.MakeSprite(line, "zallarex_xp_line");
        }

        /// Soft noise in 0..1, thresholded so most of the liquid is clear and only the crests show.
        private static float Clouds(float u, float v)
        {
            // Five octaves of Perlin noise, each at double the frequency and half the amplitude;
            // norm ends at 1.9375, which rescales the sum to 0..1.
            float n = 0, amp = 1f, norm = 0f, freq = 3f;
            for (int o = 0; o < 5; o++)
            {
                n += UnityEngine.Mathf.PerlinNoise(u * freq + 17.3f * o, v * freq + 9.1f * o) * amp;
                norm += amp; amp *= 0.5f; freq *= 2f;
            }
            // Averages below 0.3 become 0 and those above 0.75 become 1.
            return UnityEngine.Mathf.Clamp01((n / norm - 0.3f) / 0.45f);
        }
    }
}
