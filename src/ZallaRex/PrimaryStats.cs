using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using HarmonyLib;
using ZallaRex.Paladin;
using UnityEngine;

namespace ZallaRex;

/// <summary>
/// Primary stats: every class starts at a configurable value (20) per stat, plus per-class
/// bonuses at level 1 and per level. Points above the starting value convert into derived
/// stats at rates editable per class.
/// </summary>
internal static class PrimaryStats
{
    internal const string Section = "16 - Primary stats";
    internal const string Str = "str";
    internal const string Agi = "agi";
    internal const string Con = "con";
    internal const string Int = "int";
    internal const string Wis = "wis";
    internal const string EitrPerSecond = "eitrps";
    /// <summary>
    /// The order is fixed. Conversion StatIndex values 0–4 point into it, and Tip treats index 4 as
    /// Wisdom.
    /// </summary>
    internal static readonly string[] Keys = { "str", "agi", "con", "int", "wis" };
    internal static readonly string[] Names = { "Strength", "Agility", "Constitution", "Intellect", "Wisdom" };
    internal static readonly string[] Short = { "STR", "AGI", "CON", "INT", "WIS" };
    /// <summary>
    /// These two arrays run in parallel, in the same order as the default rows and the rate
    /// columns.
    /// </summary>
    private static readonly string[] ClassIds = { "warrior", "paladin", "mage" };
    private static readonly string[] ClassNames = { "Warrior", "Paladin", "Mage" };

    // per class: stat at character creation, and stat per own level
    private static readonly Dictionary<string, ConfigEntry<float>[]> _bonus = new();
    private static readonly Dictionary<string, ConfigEntry<float>[]> _perLevel = new();
    // per stat: target, label, percent, and per class how much each point above the start is worth
    private static readonly List<Conversion> _conv = new();

    internal static void Bind(ConfigFile cfg)
    {
        // per class: STR AGI CON INT WIS at level 1, on top of the starting value
        float[][] bonusDefaults =
        {
            new[] { 3f, 0f, 2f, 0f, 0f }, // Warrior
            new[] { 2f, 0f, 1f, 2f, 0f }, // Paladin
            new[] { 0f, 0f, 0f, 3f, 2f }  // Mage
        };
        // per class: STR AGI CON INT WIS per class level
        float[][] perLevelDefaults =
        {
            new[] { 1.5f, 1f, 1.5f, 0f, 0f },    // Warrior
            new[] { 1f, .5f, 1f, .5f, .25f },    // Paladin
            new[] { 0f, .25f, .5f, 1f, .5f }     // Mage
        };

        _start = cfg.Bind(Section, "Starting value", 20f,
            "Every primary stat starts here for every class. Only points above it count toward what the stats give (like WoW's first 20 points), so this is mostly what the book shows."
        );
        // Config keys come from class and stat names, so renaming either starts a fresh entry at
        // its default.
        for (int c = 0; c < ClassIds.Length; c++)
        {
            string who = ClassNames[c];
            var bonus = new ConfigEntry<float>[Keys.Length];
            var per = new ConfigEntry<float>[Keys.Length];
            for (int s = 0; s < Keys.Length; s++)
            {
                bonus[s] = cfg.Bind(Section, $"{who} {Names[s]} at level 1", bonusDefaults[c][s],
                    $"Extra {Names[s]} a {who} starts with, on top of the starting value.");
                per[s] = cfg.Bind(Section, $"{who} {Names[s]} per level", perLevelDefaults[c][s],
                    $"{Names[s]} a {who} gains for every class level (level 60 = 60 times this).");
            }
            // Lookups go by class id, and a class missing here gets no primary stats at all.
            _bonus[ClassIds[c]] = bonus;
            _perLevel[ClassIds[c]] = per;
        }
        // what each point of a stat above the starting value gives, per class
        static (int, string, string, string, float, float, float) C(int s, string t, string l, string u,
            float w, float p, float m) => (s, t, l, u, w, p, m);
        var convDefaults = new[]
        {
            //stat  target       label             unit   warrior paladin mage  (per point above start)
            C(0, "attackpower", "attack power",  "",    0.5f,  0.5f,    0f),
            C(0, "blockpower",  "block power",   "%",   0f,    .25f,    0f),
            C(0, "maxstamina",  "max stamina",   "",    .5f ,  .5f ,    .5f),
            C(0, "staminaregen","stamina regen", "%",   .125f, .125f,   .125f),
            C(1, "maxstamina",  "max stamina",   "",    1f,    1f,      1f),
            C(1, "staminaregen","stamina regen", "%",   .25f,  .25f,    .25f),
            C(1, "armor",       "armor",         "",    .25f,  .25f,    .25f),
            C(1, "critchance",  "crit chance",   "%",   0f,    0f,      0f),
            C(2, "maxhp",       "max health",    "",    2f,    2f,      2f),
            C(3, "maxeitr",     "max Eitr",      "",    2f,    2f,      2f),
            C(3, "spellpower",  "spell power",   "",    0f,    1f,      1f),
            C(3, "spellcrit",   "spell crit chance","%",  0f,    0f,      0f),
            C(4, "eitrps",      "Eitr per second","/s", 0.05f, 0.05f,   0.05f)
        };
        // The config key is built from the class, label and stat, so two rows with the same label
        // for the same stat would share one entry.
        foreach (var (si, target, label, unit, w, p, m) in convDefaults)
        {
            var conv = new Conversion { StatIndex = si, Target = target, Label = label, Unit = unit };
            float[] defs = { w, p, m };
            for (int c = 0; c < ClassIds.Length; c++)
                conv.PerClass[ClassIds[c]] = cfg.Bind(Section, $"{ClassNames[c]} {label} per {Names[si]}", defs[c],
                    $"What each point of {Names[si]} above the starting value gives a {ClassNames[c]} in {label}"
                    + (unit == "%" ? " (percent)" : unit == "/s"
                        ? " (flat, once the Eitr pause is over)" : "") + ". 0 = none.");
            _conv.Add(conv);
        }
    }

    /// <summary>
    /// Until Bind has run, this is 20.
    /// </summary>
    internal static float StartValue => _start == null ? 20f : _start.Value;
    // and every primary stat starts at this number, so only points above it count
    private static ConfigEntry<float> _start;

    // Eitr a class gets from its own table: Intellect from the level-1 bonus and the
    // per-level gain, times the Eitr per Intellect point, plus the base Eitr settings
    // (Paladin adds its own).
    internal static float NakedEitr(string classId, int level)
    {
        // A null or unknown class gives 0.
        if (classId == null || !_bonus.TryGetValue(classId, out var bonus)
            || !_perLevel.TryGetValue(classId, out var per)) return 0f;
        int iInt = System.Array.IndexOf(Keys, Int);
        // Only the bonus and the per-level gain count here, never below 0; gear and talent points
        // do not. A Mage at level 10 has 3 + 1 × 10 = 13 points, × 2 = 26 Eitr on top of the base.
        float intOver = Mathf.Max(0f, bonus[iInt].Value + per[iInt].Value * Mathf.Max(0, level));
        // Without a maxeitr row or a rate for the class, each point is worth 0.
        float perPoint = _conv.Find(x => x.Target == "maxeitr")?.PerClass.TryGetValue(classId, out var c2) == true ? c2.Value : 0f;
        float baseEitr = ZallarexSkills.On && ZallarexSkills.BaseEitr != null ? Mathf.Max(0f, ZallarexSkills.BaseEitr.Value) : 0f;
        if (classId == "paladin" && PalConfig.BaseEitr != null) baseEitr += Mathf.Max(0f, PalConfig.BaseEitr.Value);
        return baseEitr + intOver * perPoint;
    }

    internal static void AddTo(Dictionary<string, float> stats, ZallarexClass c, int level)
    {
        if (c == null || !_bonus.TryGetValue(c.Id, out var bonus) || !_perLevel.TryGetValue(c.Id, out var per)) return;
        // only points above the starting value count toward what the stats give
        float start = StartValue;
        var over = new float[Keys.Length];
        for (int s = 0; s < Keys.Length; s++)
        {
            // root stat from the pool, plus percentage modifiers (never below zero)
            float flat = stats.TryGetValue(Keys[s], out var f) ? f : 0f;
            float pct = stats.TryGetValue(Keys[s] + "pct", out var pp) ? pp : 0f;
            // Flat pool points add before the percent. A Warrior's Strength at level 10 with 2
            // flat and 10%: (20 + 3 + 1.5 × 10 + 2) × 1.1 = 44, which is 24 over.
            float total = (start + bonus[s].Value + per[s].Value * Mathf.Max(0, level) + flat) * (1f + pct / 100f);
            // The pool value under this key is replaced by the total.
            stats[Keys[s]] = total;
            // A total below the start converts to 0, never to a negative amount.
            over[s] = Mathf.Max(0f, total - start);
        }
        // per-class conversions: what each point above the starting value gives
        foreach (var conv in _conv)
            if (conv.PerClass.TryGetValue(c.Id, out var rate))
            {
                float add = over[conv.StatIndex] * rate.Value;
                // A zero amount adds nothing and leaves the target key absent.
                if (add != 0f) stats[conv.Target] = (stats.TryGetValue(conv.Target, out var cur) ? cur : 0f) + add;
            }
    }

    // the stat's current value as the talents report it
    internal static float Value(int index)
    {
        // An index out of range reads 0.
        if (index < 0 || index >= Keys.Length) return 0f;
        return Talents.Stat(Keys[index]);
    }

    // tooltip for those rows: the value, then what the class is getting from it
    internal static string Tip(int index)
    {
        var sb = new StringBuilder();
        float v = Value(index);
        float start = StartValue;
        float over = Mathf.Max(0f, v - start);
        sb.Append($"<color=#ffd56a>{Names[index]} {v:0.#}</color>\n");
        sb.Append($"<color=#bfb59e>{start:0} to start; points above that count: {over:0.#}</color>");
        var c = Progress.Current;
        if (c == null) return sb.ToString();
        bool any = false;
        foreach (var conv in _conv)
        {
            if (conv.StatIndex != index || !conv.PerClass.TryGetValue(c.Id, out var rate) || rate.Value == 0f) continue;
            if (!any) { sb.Append("\n"); any = true; }
            float amt = over * rate.Value;
            string u = conv.Unit == "%" ? "%" : ""; // only percentages show a unit
            // Per-second rates keep three decimals so small values still show.
            string rateShow = conv.Unit == "/s" ? $"{rate.Value:0.###}" : $"{rate.Value:0.##}";
            sb.Append("\n+" + (conv.Unit == "/s" ? amt.ToString("0.##") : amt.ToString("0.#"))
                      + u + " " + conv.Label
                      + $" <color=#bfb59e>({rateShow}{u} per point)</color>");
        }
        // Index 4 is Wisdom, per the Keys order.
        if (index == 4) sb.Append("\n<color=#bfb59e>Wisdom's Eitr comes once the pause after casting is over (Meditation lets part of it flow during the pause).</color>");
        if (!any) sb.Append($"\n\n<color=#bfb59e>Gives a {c.Name} nothing yet.</color>");
        return sb.ToString();
    }

    private sealed class Conversion
    {
        public int StatIndex;
        public string Target, Label, Unit;
        public readonly Dictionary<string, ConfigEntry<float>> PerClass = new();
    }
}

// block power stat: scales the game's block power (no change at 0%)
[HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetBlockPower), typeof(int), typeof(float))]
internal static class ClassLevelBlockPatch
{
    private static void Postfix(ItemDrop.ItemData __instance, ref float __result)
    {
        float pct = Talents.Stat("blockpower");
        // This applies only to items in the local player's inventory; anyone else's blocks are
        // unchanged.
        if (pct != 0f && Player.m_localPlayer?.GetInventory()?.ContainsItem(__instance) == true) __result *= 1f + pct / 100f;
    }
}

// Eitr per second: regenerates the stat's amount on top of the game's own Eitr refill
[HarmonyPatch(typeof(Player), "UpdateStats", typeof(float))]
internal static class WisdomRegenPatch
{
    private static readonly AccessTools.FieldRef<Player, float> Timer =
        AccessTools.FieldRefAccess<Player, float>("m_eitrRegenTimer");

    /// <summary>
    /// The prefix runs before the game's UpdateStats, so it sees the timer as it stood before this
    /// frame counted it down.
    /// </summary>
    [HarmonyPriority(Priority.First)]
    private static void Prefix(Player __instance, out bool __state)
    {
        // the game's Eitr regen timer still running means its refill is paused this frame
        __state = __instance != null && __instance == Player.m_localPlayer && Timer(__instance) > 0f;
    }

    private static void Postfix(Player __instance, float __0, bool __state)
    {
        if (__instance == null || __instance != Player.m_localPlayer || Progress.Current == null) return;
        // There is no extra regen while attacking, dodging or dead.
        if (__instance.InAttack() || __instance.InDodge() || __instance.IsDead()) return;
        float max = __instance.GetMaxEitr();
        if (max <= 0f || __instance.GetEitr() >= max) return;
        float rate = Talents.Stat("eitrps");
        if (rate <= 0f) return;
        // during the pause only the share EitrRegen allows flows
        float share = __state ? EitrRegen.PausedShare() : 1f;
        if (share <= 0f) return;
        // The amount scales with frame time: at 1 per second, half the share and a 0.02 s frame,
        // it adds 0.01.
        __instance.AddEitr(rate * share * __0);
    }
}
