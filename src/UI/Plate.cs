using System.Collections.Generic;
using System.Globalization;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using ZallaRex.Mage;

namespace ZallaRex.UI;

/// A nameplate or party frame: the name line (a banner in Classic and Minimal 2), the health bar with
/// any shield, the stagger bar (monsters) or stamina and Eitr bars (players), and the buff, debuff,
/// weakness, resistance and immunity panels on their rows. Laid out in art pixels, 1599 wide, then
/// scaled; its pivot is the bottom centre, so the position given is where it stands.
internal sealed class Plate
{
    /// <summary>
    /// Draw, Panels and Section.Gap compare the style by these exact strings, so renaming an entry
    /// changes which layout is used.
    /// </summary>
    internal static readonly string[] Styles = { "Minimal", "Classic", "Minimal 2" };
    internal const float Width = 1599f;
    /// <summary>
    /// The order is the index used everywhere: 0 buff, 1 debuff, 2 weakness, 3 resistance, 4
    /// immunity. It must match _lists, _sections, LabelColors and the option arrays in Panels.
    /// </summary>
    static readonly string[] Kinds = { "buff", "debuff", "weak", "resist", "immune" };
    static readonly Color[] LabelColors =
    {
        Skin.TextColor, new Color(1f, 0.62f, 0.55f), new Color(0.55f, 1f, 0.45f), new Color(1f, 0.5f, 0.4f), new Color(0.8f, 0.6f, 1f),
    };
    static readonly Color HpColor = new Color(0.78f, 0.16f, 0.12f), StaggerColor = new Color(0.95f, 0.75f, 0.2f),
        StaminaColor = new Color(1f, 0.78f, 0.25f), EitrColor = new Color(0.35f, 0.55f, 1f);

    readonly RectTransform _rt;
    readonly Image _banner;
    readonly TextMeshProUGUI _name, _sub;
    readonly Bar _hp, _second, _eitr;
    readonly Section[] _sections = new Section[5];
    /// <summary>
    /// One entry list per kind, filled anew on every Show and read by Panels in the same call.
    /// </summary>
    readonly List<Section.Entry>[] _lists = { new(), new(), new(), new(), new() };
    string _font;
    float _nextFont;
    bool _resists;          // the weakness, resistance and immunity panels apply (monsters, not players or tames)

    internal RectTransform Rt => _rt;
    internal float ArtHeight { get; private set; }

    internal Plate(RectTransform parent)
    {
        _rt = ZallarexUI.Rect("Plate", parent);
        _rt.pivot = new Vector2(0.5f, 0f);
        _banner = ZallarexUI.Img(_rt, "Banner", Skin.Panel, Color.white);
        _name = Label("Name", 64f);
        _sub = Label("Title", 44f);
        _hp = new Bar(_rt, "Health", HpColor);
        _second = new Bar(_rt, "Second", StaggerColor);
        _eitr = new Bar(_rt, "Eitr", EitrColor);
        // The plate starts hidden, and Draw activates it on first use.
        _rt.gameObject.SetActive(false);
    }

    TextMeshProUGUI Label(string name, float size)
    {
        var t = ZallarexUI.Text(_rt, name, "", size, Color.white, TextAlignmentOptions.Center);
        t.enableWordWrapping = false;
        t.overflowMode = TextOverflowModes.Overflow;
        t.outlineWidth = 0.25f;
        t.outlineColor = new Color32(0, 0, 0, 255);
        return t;
    }

    /// Top-left pixel placement inside the parent: x right from its left edge, y down from its top.
    internal static void Place(RectTransform r, float x, float y, float w, float h) => r.At(x, y, w, h);

    /// Harmful effects: the mod's debuffs, the elite and skill debuffs and damage over time, and
    /// the slows and curses monsters put on players.
    internal static bool IsDebuff(StatusEffect se) =>
        se is IZallarexDebuff || se is SE_ZallaRex_EliteDebuff || se is SE_ZallaRex_SkillDebuff || se is SE_ZallaRex_SkillDot
        || se is SE_Burning || se is SE_Poison || se is Warrior.SE_ZallaRex_Rend || se is SE_ZallaRex_Shaken || se is SE_ZallaRex_Sapped
        || se is SE_ZallaRex_IcyGround || se is SE_ZallaRex_TarGround || se is SE_ZallaRex_Itch || se is SE_ZallaRex_Swarmed
        || se is SE_ZallaRex_AshBlind || se is SE_ZallaRex_FrozenSolid || se != null && TickRate.Of(se) < 0f;

    /// Damage the player's absorb shields can still take: the Staff of Protection's, the Arcane Barrier
    /// (and Blink Surge) and the skill shields.
    internal static float ShieldOn(Player p) => Shield(p);

    // Monsters carry the same shields (an Elite's barrier); theirs show on the owner's screen.
    static float Shield(Character c)
    {
        float sum = 0f;
        if (c == null || c.GetSEMan() == null) return sum;
        foreach (var se in c.GetSEMan().GetStatusEffects())
        {
            // Only the part still left counts, and it never goes below zero. A shield of 100 that
            // has taken 130 adds 0, not -30.
            if (se is SE_Shield s) sum += Mathf.Max(0f, s.m_totalAbsorbDamage - s.m_damage);
            else if (se is SE_ZallaRex_ArcaneBarrier b) sum += Mathf.Max(0f, b.Absorb);
            else if (se is SE_ZallaRex_SkillShield k) sum += Mathf.Max(0f, k.Amount);
        }
        return sum;
    }

    internal void Show(Character c, Vector2 localPos, float scale)
    {
        if (c == null) { Hide(); return; }
        // This empties the last creature's entries and turns _resists off, which only the monster
        // branch and the sample turn back on.
        Clear();
        var nv = c.GetComponent<ZNetView>();
        var zdo = nv != null && nv.IsValid() ? nv.GetZDO() : null;
        // A character owned by another client is read from the effect string its owner publishes.
        // Otherwise the live status effects are read.
        bool remote = zdo != null && !nv.IsOwner();
        if (remote) Decode(zdo.GetString(PlayerSync.Effects, ""));
        else if (c.GetSEMan() != null)
            foreach (var se in c.GetSEMan().GetStatusEffects())
            {
                if (se == null || se.m_icon == null) continue;
                // -1 means no countdown, and Add shows it with an empty label. Ceil makes 0.2
                // seconds left show as "1s" instead of "0s".
                float rem = se.m_ttl > 0f && se is not IZallarexNoTimer ? Mathf.Ceil(se.GetRemaningTime()) : -1f;
                Add(se, rem, TickRate.Of(se), se is IZallarexLabel l ? l.Label : "");
            }

        float hp = c.GetHealth(), max = c.GetMaxHealth();
        if (c is Player p)
        {
            bool me = p == Player.m_localPlayer;
            var cls = Progress.Current;
            // The local player's class and level come from Progress. Anyone else's come from their
            // ZDO, and without a ZDO they show no class and level 0.
            string clsName = me ? cls != null ? cls.Name : "" : zdo != null ? zdo.GetString(PlayerSync.ClassName, "") : "";
            int level = me ? Progress.Level(cls) : zdo != null ? zdo.GetInt(PlayerSync.Level, 0) : 0;
            // The local player, or one without a ZDO, shows live values. Others show the
            // whole-number values PlayerSync last published.
            float shield = me || zdo == null ? ShieldOn(p) : zdo.GetFloat(PlayerSync.Shield, 0f);
            float st = me || zdo == null ? p.GetStamina() : zdo.GetFloat(PlayerSync.Stamina, 0f);
            float stMax = me || zdo == null ? p.GetMaxStamina() : zdo.GetFloat(PlayerSync.StaminaMax, 0f);
            float ei = me || zdo == null ? p.GetEitr() : zdo.GetFloat(PlayerSync.Eitr, 0f);
            float eiMax = me || zdo == null ? p.GetMaxEitr() : zdo.GetFloat(PlayerSync.EitrMax, 0f);
            Draw(p.GetPlayerName(), clsName, level, hp, max, shield, st, stMax, StaminaColor, ei, eiMax, localPos, scale);
            // Players return here, so they never get the stagger bar or the weakness, resistance
            // and immunity panels.
            return;
        }

        string sub;
        bool tame = c.IsTamed();
        if (tame)
        {
            sub = "<color=#8fd18a>Tame</color>";
            if (ZallarexSummons.IsSummon(c))
            {
                float until = zdo != null ? zdo.GetFloat(ZallarexSummons.KUntil, 0f) : 0f;
                // Seconds left on the network clock. At zero or below, and when there is no ZNet,
                // the count is left off and only "Summon" shows.
                double left = ZNet.instance != null ? until - ZNet.instance.GetTimeSeconds() : 0;
                sub = "<color=#c58fff>Summon</color>" + (left > 0 ? $" {Mathf.CeilToInt((float)left)}s" : "");
            }
        }
        else
        {
            sub = "";
            // Set only for untamed non-players, so Panels shows the resist panels for monsters
            // alone.
            _resists = true;
            foreach (var a in Affixes.Of(c))
                sub += (sub.Length > 0 ? " " : "") + "<color=#" + ColorUtility.ToHtmlStringRGB(Affixes.ColorOf(a)) + ">" + Affixes.Label(a) + "</color>";
            foreach (var kv in MonsterInfo.Resistances(c))
            {
                int cat = MonsterInfo.Category(kv.Value);
                // Category -1 goes to weaknesses (2), 1 to resistances (3) and 2 to immunities
                // (4). Any other category adds nothing.
                int k = cat == -1 ? 2 : cat == 1 ? 3 : cat == 2 ? 4 : -1;
                if (k >= 0) _lists[k].Add(new Section.Entry { Icon = DmgIcon(kv.Key), Label = MonsterInfo.Label(kv.Value) });
            }
        }
        // A tame's threshold of 0 gives the second bar a max of 0, so Bar.Draw hides it.
        float stagger = tame ? 0f : c.GetStaggerTreshold();
        // For a remote monster the shield is passed as 0, since it is only readable on the owner's
        // client.
        Draw(c.GetHoverName(), sub, MonsterControl.Stars(c), hp, max, remote ? 0f : Shield(c), stagger > 0f ? c.m_staggerDamage : 0f, stagger, StaggerColor, 0f, 0f, localPos, scale);
    }

    /// A party member as the party messages carry them: class level, health with shield, stamina,
    /// Eitr and effects.
    internal void ShowMember(PartyMember m, Vector2 pos, float scale)
    {
        if (m == null) { Hide(); return; }
        Clear();
        // Party members carry no live character, so their effects come only from the encoded
        // string.
        Decode(m.Effects);
        Draw(m.Name, m.Class + (m.Leader ? " <color=#ffd56a>Leader</color>" : ""), m.Level, m.Hp, m.MaxHp, m.Shield, m.Stamina, m.MaxStamina, StaminaColor, m.Eitr, m.MaxEitr, pos, scale);
    }

    /// The settings preview: a made-up Elite with something in every panel.
    internal void ShowSample(Vector2 pos, float scale)
    {
        Clear();
        Sample(0, "dmg_earth", "12s", 0f); Sample(0, "dmg_nature", "", 8f);
        Sample(1, "dmg_fire", "6s", -14f); Sample(1, "dmg_frost", "4s", 0f);
        Sample(2, "dmg_fire", "+50%", 0f); Sample(2, "dmg_spirit", "+100%", 0f);
        Sample(3, "dmg_pierce", "-50%", 0f);
        Sample(4, "dmg_poison", "Immune", 0f);
        // The sample sets this by hand because Clear turned it off and no monster branch runs.
        _resists = true;
        string title = "<color=#" + ColorUtility.ToHtmlStringRGB(Affixes.ColorOf(AffixId.Berserking)) + ">" + Affixes.Label(AffixId.Berserking) + "</color>";
        Draw("Greydwarf Brute", title, 12, 1280f, 2000f, 0f, 35f, 100f, StaggerColor, 0f, 0f, pos, scale);
    }

    void Sample(int k, string icon, string label, float rate) => _lists[k].Add(new Section.Entry { Icon = Skin.Np(icon), Label = label, Rate = rate });

    internal void Hide()
    {
        if (_rt.gameObject.activeSelf) _rt.gameObject.SetActive(false);
    }

    /// The plate goes back to the pool: nothing of the last creature may show on the next one.
    internal void Forget()
    {
        Clear();
        // Set(null) hides each built section, so stale icons cannot flash on the plate's next use.
        foreach (var s in _sections) s?.Set(null, Color.white);
        _name.text = _sub.text = "";
    }

    internal void Destroy() => Object.Destroy(_rt.gameObject);

    void Clear()
    {
        foreach (var l in _lists) l.Clear();
        _resists = false;
    }

    static Sprite DmgIcon(DmgType t) => Skin.Np("dmg_" + t.ToString().ToLowerInvariant());

    // "hash,remaining,rate,label;" per effect, as PlayerSync and MonsterSync write it.
    void Decode(string s)
    {
        // An empty summary, or no ObjectDB to resolve hashes, adds nothing.
        if (string.IsNullOrEmpty(s) || ObjectDB.instance == null) return;
        foreach (var part in s.Split(';'))
        {
            var f = part.Split(',');
            // The trailing ";" leaves an empty last part, which has fewer than 4 fields and is
            // skipped like any malformed part.
            if (f.Length < 4 || !int.TryParse(f[0], out int hash)) continue;
            var se = ObjectDB.instance.GetStatusEffect(hash);
            // Unknown hashes and effects without an icon are dropped, the same as the local path
            // in Show.
            if (se == null || se.m_icon == null) continue;
            // These parse with the invariant culture the writers use. A failed parse leaves 0.
            float.TryParse(f[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float rem);
            float.TryParse(f[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float rate);
            Add(se, rem, rate, f[3]);
        }
    }

    void Add(StatusEffect se, float rem, float rate, string label)
    {
        // A label always wins. Otherwise 45 shows "45s", 61 shows "2m" (ceil of 61/60), 3700 shows
        // "2h", and a negative value shows nothing.
        string text = !string.IsNullOrEmpty(label) ? label : rem < 0f ? "" : rem < 60f ? $"{rem:0}s" : rem < 3600f ? $"{Mathf.Ceil(rem / 60f):0}m" : $"{Mathf.Ceil(rem / 3600f):0}h";
        _lists[IsDebuff(se) ? 1 : 0].Add(new Section.Entry { Icon = se.m_icon, Label = text, Rate = rate });
    }

    void Draw(string name, string sub, int level, float hp, float maxHp, float shield, float second, float secondMax, Color secondColor,
        float eitr, float eitrMax, Vector2 pos, float scale)
    {
        var o = NpOptions.Current;
        bool minimal = o.Style == "Minimal";
        // SpaceV is clamped to 0..3 and scales the bar gaps. At 1 they are 12 above health and 8
        // above each other bar.
        float v = Mathf.Clamp(o.SpaceV, 0f, 3f);
        if (!_rt.gameObject.activeSelf) _rt.gameObject.SetActive(true);

        float y;
        // Banner and subline show only in the framed styles. Minimal folds the level and subline
        // into the name line at 75% size.
        _banner.gameObject.SetActive(!minimal);
        _sub.gameObject.SetActive(!minimal);
        if (minimal)
        {
            _name.text = (level > 0 ? $"<color=#ffd56a>{level}</color>  " : "") + name + (sub.Length > 0 ? "  <size=75%>" + sub + "</size>" : "");
            Place(_name.rectTransform, 0f, 0f, Width, 76f);
            y = 76f;
        }
        else
        {
            float bh = 170f;
            Place(_banner.rectTransform, 250f, 0f, Width - 500f, bh);
            ZallarexUI.FitBorder(_banner, bh);
            _name.text = name;
            Place(_name.rectTransform, 280f, 18f, Width - 560f, 72f);
            _sub.text = (level > 0 ? $"<color=#ffd56a>Level {level}</color>  " : "") + sub;
            Place(_sub.rectTransform, 280f, 96f, Width - 560f, 50f);
            y = bh;
        }
        // Minimal bars are inset 300 on each side (999 wide) and framed bars 250 (1099 wide).
        float x = minimal ? 300f : 250f, w = Width - 2f * x;
        // Each bar returns the y below itself. A hidden bar (max 0) returns y unchanged and adds
        // no gap.
        y = _hp.Draw(!minimal, x, y, 12f * v, w, minimal ? 40f : 64f, hp, maxHp, shield, o);
        // Set on every draw because the same bar is stagger for monsters and stamina for players.
        _second.Color = secondColor;
        y = _second.Draw(!minimal, x, y, 8f * v, w, minimal ? 20f : 36f, second, secondMax, 0f, o);
        y = _eitr.Draw(!minimal, x, y, 8f * v, w, minimal ? 20f : 36f, eitr, eitrMax, 0f, o);
        y = Panels(y, o);
        // Panels grow labels as they fill, so the font is put on every label now and then, not only when it changes.
        if (_font != o.Font || Time.unscaledTime >= _nextFont)
        {
            _font = o.Font;
            _nextFont = Time.unscaledTime + 0.5f;
            ZallarexFonts.Apply(_rt, _font);
        }

        // The 8-pixel margin below the last element is counted in ArtHeight, so whatever places
        // the plate sees the full height.
        ArtHeight = y + 8f;
        _rt.sizeDelta = new Vector2(Width, ArtHeight);
        _rt.localScale = new Vector3(scale, scale, 1f);
        _rt.anchoredPosition = pos;
    }

    // Each panel on its row (1 under the bars, down to 5), the panels of a row side by side and centred.
    float Panels(float y, NpOptions o)
    {
        // The resist panels need both the option and _resists, so players and tames never show
        // them.
        bool[] on = { o.Buffs, o.Debuffs, o.Weak && _resists, o.Resist && _resists, o.Immune && _resists };
        bool[] always = { o.BuffsAlways, o.DebuffsAlways, o.WeakAlways, o.ResistAlways, o.ImmuneAlways };
        float[] size = { o.BuffSize, o.DebuffSize, o.WeakSize, o.ResistSize, o.ImmuneSize };
        int[] row = { o.BuffRow, o.DebuffRow, o.WeakRow, o.ResistRow, o.ImmuneRow };
        for (int k = 0; k < Kinds.Length; k++)
        {
            // A switched-off kind is hidden, not destroyed. Sections are built only the first time
            // they are on.
            if (!on[k]) { _sections[k]?.Set(null, Color.white); continue; }
            var s = _sections[k] ??= new Section(_rt, Kinds[k]);
            s.Minimal = o.Style == "Minimal";
            s.Compact = o.Style == "Minimal 2";
            s.ShowTitle = o.Titles;
            s.Scale = Mathf.Clamp(size[k], 0.3f, 3f);
            // Clamped to 1..5 so every visible section lands in one of the rows the loop below
            // lays out.
            s.Row = Mathf.Clamp(row[k], 1, 5);
            s.Set(_lists[k], LabelColors[k], always[k]);
        }
        // The row gap is added only above rows that hold a visible panel.
        float gap = 10f * Mathf.Clamp(o.SpaceV, 0f, 3f);
        for (int r = 1; r <= 5; r++)
        {
            float total = 0f, height = 0f;
            int n = 0;
            foreach (var s in _sections)
            {
                if (s == null || !s.Visible || s.Row != r) continue;
                // The gap goes only between neighbours. Panels of 400 and 300 with a gap of 14
                // total 714, and x starts at (1599-714)/2 = 442.5.
                total += s.Width + (n > 0 ? Section.Gap : 0f);
                height = Mathf.Max(height, s.Height);
                n++;
            }
            if (n == 0) continue;
            float x = (Width - total) / 2f;
            y += gap;
            bool first = true;
            foreach (var s in _sections)
            {
                if (s == null || !s.Visible || s.Row != r) continue;
                // The first flag keeps the Compact divider off the leftmost panel of each row.
                s.MoveTo(x, y, first);
                x += s.Width + Section.Gap;
                first = false;
            }
            y += height;
        }
        return y;
    }

    /// One bar: a backing (the skin's bar frame in the framed styles, flat in Minimal), the fill, a
    /// shield laid past the fill, and the percentage and numbers as the options ask.
    internal sealed class Bar
    {
        readonly Image _back, _fill;
        readonly RectTransform _track, _shield;
        readonly TextMeshProUGUI _text;
        internal Color Color { set => _fill.color = value; }

        internal Bar(RectTransform parent, string name, Color color)
        {
            _back = ZallarexUI.Img(parent, name, Skin.White, Color.black);
            _track = ZallarexUI.Rect("Track", _back.transform);
            _shield = ZallarexUI.Img(_track, "Shield", Skin.White, new Color(0.85f, 0.88f, 1f, 0.8f)).rectTransform;
            _fill = ZallarexUI.Img(_track, "Fill", Skin.White, color);
            _text = ZallarexUI.Text(_back.transform, "Text", "", 30f, Color.white, TextAlignmentOptions.Center);
            ZallarexUI.Fill(_text.rectTransform);
            _text.enableWordWrapping = false;
            _text.overflowMode = TextOverflowModes.Overflow;
            _text.outlineWidth = 0.25f;
            _text.outlineColor = new Color32(0, 0, 0, 255);
        }

        // Revealed left to right as a fraction of the track.
        internal static void Span(RectTransform r, float f)
        {
            r.anchorMin = Vector2.zero;
            r.anchorMax = new Vector2(Mathf.Clamp01(f), 1f);
            r.offsetMin = r.offsetMax = Vector2.zero;
        }

        internal float Draw(bool framed, float x, float y, float gap, float w, float h, float cur, float max, float shield, NpOptions o)
        {
            // A max of 0 or below hides the bar and takes no space, which also keeps the divisions
            // below from using max 0.
            bool on = max > 0f;
            if (_back.gameObject.activeSelf != on) _back.gameObject.SetActive(on);
            if (!on) return y;
            y += gap;
            _back.sprite = framed ? Skin.Bar : Skin.White;
            // Sliced only when the sprite has borders, so a borderless sprite is not stretched as
            // nine-sliced.
            _back.type = _back.sprite != null && _back.sprite.border != Vector4.zero ? Image.Type.Sliced : Image.Type.Simple;
            _back.color = framed ? Color.white : new Color(0f, 0f, 0f, 0.65f);
            Place(_back.rectTransform, x, y, w, h);
            ZallarexUI.FitBorder(_back, h);
            // The framed track is inset by 14% of the height, rounded (64 gives 9). The flat one
            // is inset by 2.
            ZallarexUI.Fill(_track, framed ? Mathf.Round(h * 0.14f) : 2f);
            cur = Mathf.Clamp(cur, 0f, max);
            Span(_fill.rectTransform, cur / max);
            _shield.gameObject.SetActive(shield > 0f);
            // The shield spans from 0 but is drawn beneath the fill, created after it, so only the
            // part past the fill shows. Clamp01 stops it at a full bar: cur 80, shield 40, max 100
            // shows the fill to 0.8 and the shield to 1.0.
            Span(_shield, (cur + shield) / max);
            string text = o.Pct ? Mathf.RoundToInt(100f * cur / max) + "%" : "";
            if (o.Nums) text += (text.Length > 0 ? "   " : "") + Num(cur) + " / " + Num(max) + (shield > 0f ? " <color=#dfe4ff>+" + Num(shield) + "</color>" : "");
            _text.text = text;
            // The font is 80% of the bar height with a floor of 16: a 64 bar gets 51.2, a 20 bar
            // gets 16.
            _text.fontSize = Mathf.Max(16f, h * 0.8f);
            return y + h;
        }

        /// <summary>
        /// Rounded, with invariant thousands separators: 12345.6 shows as "12,346".
        /// </summary>
        static string Num(float v) => Mathf.RoundToInt(v).ToString("N0", CultureInfo.InvariantCulture);
    }
}
