using System;
using System.Text;
using UnityEngine;

namespace ZallaRex.UI;

// Publishes local player state onto the ZDO so nameplate observers can read it.
internal static class PlayerSync
{
    /// <summary>
    /// These keys are shared by this writer and by Plate.Show, so changing one here alone leaves
    /// the plates reading defaults.
    /// </summary>
    internal const string Stamina = "zallarex_st";
    internal const string StaminaMax = "zallarex_stm";
    internal const string Eitr = "zallarex_e";
    internal const string EitrMax = "zallarex_em";
    internal const string ClassName = "zallarex_cls";
    internal const string Level = "zallarex_lvl";
    internal const string Shield = "zallarex_sh";       // absorb shield amount
    internal const string Effects = "zallarex_se";      // shared status-effect summary (player + monsters)
    static float _next;
    static readonly StringBuilder _sb = new StringBuilder();

    internal static void Publish(Player me)
    {
        // Static, so there is one half-second timer on game time for the local player's
        // publishing.
        if (Time.time < _next) return;
        _next = Time.time + 0.5f;
        var zn = me.GetComponent<ZNetView>();
        // Only the owner writes. Any other client just reads these values.
        if (zn == null || !zn.IsValid() || !zn.IsOwner()) return;
        var z = zn.GetZDO();
        // Values go out rounded to whole points, the form remote plates then show.
        z.Set(Stamina, Mathf.Round(me.GetStamina()));
        z.Set(StaminaMax, Mathf.Round(me.GetMaxStamina()));
        z.Set(Eitr, Mathf.Round(me.GetEitr()));
        z.Set(EitrMax, Mathf.Round(me.GetMaxEitr()));
        var cls = Progress.Current;
        z.Set(ClassName, cls != null ? cls.Name : "");
        z.Set(Level, cls != null ? Progress.Level(cls) : 0);
        z.Set(Shield, Mathf.Round(Plate.ShieldOn(me)));
        z.Set(Effects, EffectsOf(me));
    }

    // Compact "hash,remaining,rate,label;" encoding of a character's effects.
    internal static string EffectsOf(Character c)
    {
        // The shared builder is reset per call, so the returned string must be taken before the
        // next call.
        _sb.Length = 0;
        foreach (var se in c.GetSEMan().GetStatusEffects())
        {
            if (se == null || se.m_icon == null) continue;
            // The same remaining-time rule as the local path in Plate.Show: -1 for no countdown,
            // else rounded up.
            float rem = se.m_ttl > 0f && se is not IZallarexNoTimer ? Mathf.Ceil(se.GetRemaningTime()) : -1f;
            // The rate is rounded to one decimal: -2.34 goes out as -2.3.
            float rate = Mathf.Round(TickRate.Of(se) * 10f) / 10f;
            _sb.Append(se.NameHash()).Append(',')
               .Append(rem.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append(',')
               .Append(rate.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append(',')
               .Append(se is IZallarexLabel l ? l.Label.Replace(",", "").Replace(";", "") : "")
               .Append(';');
        }
        return _sb.ToString();
    }
}

// Publishes non-player characters' status effects to their ZDO so any observer can rebuild
// the status-effect bar. Only writes when the encoding changed.
internal static class MonsterSync
{
    static readonly StringBuilder _sb = new StringBuilder();

    // Compose and publish (remaining, rate, label) for each effect; same encoding as PlayerSync.
    internal static void Publish(Character c, ref string last)
    {
        // Players are skipped here and go through PlayerSync.Publish.
        if (c == null || c.IsPlayer()) return;
        var zn = c.GetComponent<ZNetView>();
        // Losing ownership forgets the cached string, so the next owned call re-reads the ZDO
        // before comparing.
        if (zn == null || !zn.IsValid() || !zn.IsOwner()) { last = null; return; }

        var se = c.GetSEMan();
        _sb.Length = 0;
        // A dead character publishes an empty string, which clears its effects on every observer.
        if (se != null && !c.IsDead())
            foreach (var s in se.GetStatusEffects())
            {
                if (s == null || s.m_icon == null) continue;
                float rem = s.m_ttl > 0f && s is not IZallarexNoTimer ? Mathf.Ceil(s.GetRemaningTime()) : -1f;
                float rate = Mathf.Round(TickRate.Of(s) * 10f) / 10f;
                _sb.Append(s.NameHash()).Append(',')
                   .Append(rem.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append(',')
                   .Append(rate.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append(',')
                   .Append(s is IZallarexLabel l ? l.Label.Replace(",", "").Replace(";", "") : "")
                   .Append(';');
            }
        string cur = _sb.ToString();
        // The first comparison is against what is already stored, so an unchanged summary is not
        // written again.
        if (last == null) last = zn.GetZDO().GetString(PlayerSync.Effects, "");
        if (cur == last) return;
        last = cur;
        zn.GetZDO().Set(PlayerSync.Effects, cur);
    }
}

// Estimated damage- or healing-over-time rate (per second) for the most common effect types,
// read off the SE instances via their stored fields. Approximate, for display only.
internal static class TickRate
{
    /// <summary>
    /// Fields are looked up by name once. A missing one stays null and its branch is skipped.
    /// </summary>
    static readonly System.Reflection.FieldInfo BurnFire = HarmonyLib.AccessTools.Field(typeof(SE_Burning), "m_fireDamagePerHit");
    static readonly System.Reflection.FieldInfo BurnSpirit = HarmonyLib.AccessTools.Field(typeof(SE_Burning), "m_spiritDamagePerHit");
    static readonly System.Reflection.FieldInfo BurnInterval = HarmonyLib.AccessTools.Field(typeof(SE_Burning), "m_damageInterval");
    static readonly System.Reflection.FieldInfo PoisonPerHit = HarmonyLib.AccessTools.Field(typeof(SE_Poison), "m_damagePerHit");
    static readonly System.Reflection.FieldInfo PoisonInterval = HarmonyLib.AccessTools.Field(typeof(SE_Poison), "m_damageInterval");
    static readonly System.Reflection.FieldInfo HotTotal = HarmonyLib.AccessTools.Field(typeof(SE_Stats), "m_healthOverTime");
    static readonly System.Reflection.FieldInfo HotDuration = HarmonyLib.AccessTools.Field(typeof(SE_Stats), "m_healthOverTimeDuration");

    internal static float Of(StatusEffect se)
    {
        // Any failure reading the fields falls through to 0, which shows no rate.
        try
        {
            // Our own effects report their per-second rate directly.
            if (se is IZallarexTickRate tr)
                return tr.RatePerSecond;
            // Burning: (fire + spirit) per tick, ticking every damageInterval seconds.
            if (se is SE_Burning && BurnFire != null && BurnInterval != null)
            {
                float perTick = (float)BurnFire.GetValue(se) + (BurnSpirit != null ? (float)BurnSpirit.GetValue(se) : 0f);
                // The interval is floored at 0.1 s so a zero interval cannot divide by zero. For
                // example, 10 fire plus 5 spirit every 1 s gives -15.
                float interval = Mathf.Max(0.1f, (float)BurnInterval.GetValue(se));
                // Damage is negative. Section shows negatives as red DPS and positives as green
                // HPS.
                return -perTick / interval;
            }
            // Poison: damage per tick, ticking every damageInterval seconds.
            if (se is SE_Poison && PoisonPerHit != null && PoisonInterval != null)
            {
                float interval = Mathf.Max(0.1f, (float)PoisonInterval.GetValue(se));
                return -(float)PoisonPerHit.GetValue(se) / interval;
            }
            // Healing-over-time: total over its duration.
            if (se is SE_Stats && HotTotal != null && HotDuration != null)
            {
                float total = (float)HotTotal.GetValue(se);
                float dur = (float)HotDuration.GetValue(se);
                // 50 health over 10 s gives 5 HPS. A zero total or a zero duration gives 0 here.
                if (total != 0f && dur > 0f) return total / dur;
            }
        }
        catch { }
        return 0f;
    }
}
