using UnityEngine;
using UnityEngine.UI;

namespace ZallaRex
{
    /// <summary>
    /// Icon-slot rarity frames: a tinted glow layer behind the slot, the tier frame in front of the icon (Mythic and
    /// Artifact have their own frame art), and a sweeping shine for Legendary and above and for sets.
    /// </summary>
    internal static class RaritySlots
    {
        private const string BackName = "ZallaRex_Rarity";
        private const string FrontName = "ZallaRex_RarityFrame";
        private static Sprite _bg;
        private static Sprite _frame;
        private static Sprite _mythic;
        private static Sprite _artifact;
        private static Sprite _shine;
        private static bool _loaded;

        private static void Load()
        {
            if (_loaded)
            {
                return;
            }
            // The flag is set before loading, so missing art is never retried and its sprite
            // simply stays null.
            _loaded = true;
            _bg = Art("slot_rarity_bg.png");
            _frame = Art("slot_rarity_frame.png");
            _mythic = Art("slot_rarity_frame_mythic.png");
            _artifact = Art("slot_rarity_frame_artifact.png");
            _shine = Art("slot_rarity_shine.png");
        }

        private static Sprite Art(string file)
        {
            var tex = GameData.EmbeddedTexture("UI." + file);
            if (tex == null)
                return null;

            // The pixels are copied into a new RGBA32 texture that has mipmaps. Apply(true, true)
            // builds the mip chain and then drops the CPU-side copy.
            var t = new Texture2D(tex.width, tex.height, TextureFormat.RGBA32, true) { name = file };
            t.filterMode = FilterMode.Bilinear;
            t.wrapMode = TextureWrapMode.Clamp;
            t.anisoLevel = 1;
            t.SetPixels32(tex.GetPixels32());
            t.Apply(true, true);
            return GameData.MakeSprite(t, file);
        }

        /// <summary>Show (or hide) the tier frame for a slot's icon image; the slot is the icon's parent.</summary>
        internal static void Show(Image icon, ZallarexLoot.Rarity r)
        {
            if (r == ZallarexLoot.Rarity.Common) { Hide(icon); return; }
            var slot = icon != null ? icon.transform.parent : null;
            if (slot == null)
                return;

            Load();
            // The index is clamped, so a rarity beyond the color table uses the last color.
            Color c = ZallarexLoot.RarityColors[Mathf.Clamp((int)r, 0, ZallarexLoot.RarityColors.Length - 1)];

            // 1) the soft glow behind the icon
            Image back = Part(slot, BackName, icon.transform.GetSiblingIndex(), 2f, out _);
            back.sprite = _bg;
            // Without glow art the Image draws a plain rectangle, so a lower alpha keeps it faint.
            back.color = _bg != null ? new Color(c.r, c.g, c.b, 0.9f) : new Color(c.r, c.g, c.b, 0.35f);
            back.enabled = true;

            // 2) the tier frame in front of the icon; a newly made front layer gets a mask that clips the shine to it
            Sprite frame = r == ZallarexLoot.Rarity.Artifact ? (_artifact ?? _frame) : r == ZallarexLoot.Rarity.Mythic ? (_mythic ?? _frame) : _frame;
            // The sibling index is read after the back layer is inserted, so +1 lands just after
            // the icon and the frame draws over it.
            var front = Part(slot, FrontName, icon.transform.GetSiblingIndex() + 1, 0f, out bool made);
            // The mask is added only on creation, so repeated calls never stack a second
            // RectMask2D.
            if (made)
                front.gameObject.AddComponent<RectMask2D>();
            front.sprite = frame;
            front.color = new Color(c.r, c.g, c.b, 1f);
            front.enabled = frame != null;
            // The layer stays active when there is no frame art but there is shine art, because
            // the shine is its child.
            front.gameObject.SetActive(frame != null || _shine != null);

            // 3) shine sweep for the top tiers and all sets
            float strength = ShineStrength(r);
            // This also finds inactive children, so a shine hidden by an earlier call is reused
            // rather than duplicated.
            var sh = front.GetComponentInChildren<RarityShine>(true);
            if (sh == null && strength > 0f && _shine != null)
                sh = RarityShine.Make(front.transform, _shine);
            if (sh != null)
            {
                sh.gameObject.SetActive(strength > 0f);
                // Mythic and above, apart from Set, cycle every 3 s. Everything else cycles every
                // 4.5 s.
                sh.Set(Color.Lerp(c, Color.white, 0.5f), strength, r >= ZallarexLoot.Rarity.Mythic && r != ZallarexLoot.Rarity.Set ? 3f : 4.5f);
            }
        }

        internal static void Hide(Image icon)
        {
            var slot = icon != null ? icon.transform.parent : null;
            if (slot == null)
                return;
            var b = slot.Find(BackName);
            var f = slot.Find(FrontName);
            if (b != null)
                b.gameObject.SetActive(false);
            if (f != null)
                f.gameObject.SetActive(false);
        }

        private static float ShineStrength(ZallarexLoot.Rarity r)
        {
            switch (r)
            {
                case ZallarexLoot.Rarity.Legendary: return 0.55f;
                case ZallarexLoot.Rarity.Mythic: return 0.75f;
                case ZallarexLoot.Rarity.Artifact: return 0.95f;
                case ZallarexLoot.Rarity.Set: return 0.6f;
                default: return 0f;
            }
        }

        /// <summary>Find or create a stretch frame layer in the slot and return its Image.</summary>
        private static Image Part(Transform slot, string name, int index, float pad, out bool made)
        {
            made = false;
            var t = slot.Find(name);
            if (t == null)
            {
                made = true;
                var go = new GameObject(name, typeof(RectTransform), typeof(Image));
                var rt = (RectTransform)go.transform;
                rt.SetParent(slot, false);
                rt.anchorMin = Vector2.zero;
                rt.anchorMax = Vector2.one;
                rt.offsetMin = new Vector2(pad, pad);
                rt.offsetMax = new Vector2(-pad, -pad);
                // The clamp keeps a stale or too-large index inside the child range.
                rt.SetSiblingIndex(Mathf.Clamp(index, 0, slot.childCount - 1));
                go.GetComponent<Image>().raycastTarget = false;
                t = go.transform;
            }
            // This re-activates a layer that Hide switched off.
            t.gameObject.SetActive(true);
            return t.GetComponent<Image>();
        }
    }

    /// <summary>
    /// The rarity shine: a band sweeping diagonally across the slot in a short burst, then waiting.
    /// </summary>
    internal class RarityShine : MonoBehaviour
    {
        private const float Sweep = 0.9f;
        private float _period = 4.5f;
        private float _alpha = 1f;
        private Color _color = Color.white;
        private Image _img;
        private RectTransform _rt;
        private float _phase;

        internal static RarityShine Make(Transform parent, Sprite sprite)
        {
            var go = new GameObject("ZallaRex_RarityShine", typeof(RectTransform), typeof(Image));
            var rt = (RectTransform)go.transform;
            rt.SetParent(parent, false);
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
            rt.SetAsFirstSibling();
            var img = go.GetComponent<Image>();
            img.sprite = sprite;
            img.raycastTarget = false;
            var s = go.AddComponent<RarityShine>();
            s._img = img;
            s._rt = rt;
            // A random offset of 0–10 s keeps neighbouring slots from flashing in unison.
            s._phase = Random.value * 10f;
            return s;
        }

        internal void Set(Color color, float alpha, float period)
        {
            _color = color;
            _alpha = alpha;
            // The floor is 0.9 + 0.5 = 1.4 s, so at least 0.5 s of pause always follows a sweep.
            _period = Mathf.Max(Sweep + 0.5f, period);
        }

        private void Update()
        {
            if (_img == null || _rt == null)
                return;
            // Unscaled time keeps the shine moving while timeScale is 0.
            float t = Mathf.Repeat(Time.unscaledTime + _phase, _period);
            if (t > Sweep)
            {
                _img.enabled = false;
                return;
            }
            float p = t / Sweep;
            var pr = ((RectTransform)_rt.parent).rect;
            // enter outside the corner, exit opposite, so the band crosses over the icon
            float x = Mathf.Lerp(-1f, 1f, p);
            // For a 64×64 slot the band moves from (-64,-64), fully outside one corner, through
            // (0,0) to (64,64).
            _rt.anchoredPosition = new Vector2(x * pr.width, x * pr.height);
            _img.enabled = true;
            // a sine fade: in at the corner, peak across the face, out at the far corner
            _img.color = new Color(_color.r, _color.g, _color.b, _alpha * Mathf.Sin(p * Mathf.PI));
        }
    }
}
