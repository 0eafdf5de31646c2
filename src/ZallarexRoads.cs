/*
 * Gives the local player a speed and sprint-stamina bonus on paths and built floors, and keeps
 * some cooldowns across saves. Bind creates one pair of config entries for each surface and
 * registers the status effect. Tick then reads the surface under the player every half second and
 * adds, refreshes or removes SE_ZallaRex_Path, whose Set turns the multipliers into stat offsets.
 * SavedCooldowns stores each kept cooldown as an absolute end time in Unix seconds in the player's
 * custom data, which SavedCooldownsPatch writes before every Player.Save. When a player appears,
 * it subtracts the current time, so time spent offline still counts.
 */
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using ZallaRex.UI;
using UnityEngine;

namespace ZallaRex;

// Paths and built floors make you faster and cheaper to sprint on, like the dedicated road mods. Detection and
// the bonus are ZallaRex's own (so it works standalone); Speedy Paths (same detection, different numbers) stays off
// while it's installed, so the two never stack — and then its config decides instead.
internal static class Roads
{
    /// <summary>
    /// Stays null until Bind runs, and Active treats null as off.
    /// </summary>
    internal static ConfigEntry<bool> Enabled;

    internal enum Surface { None, DirtPath, StonePath, Cultivated, Wood, CoreWood, Stone, Ironwood, Marble, Grausten }

    /// <summary>
    /// Key is the speed entry and Value the stamina entry. Surface.None has no entry, so Speed and
    /// Stamina return 1 for it.
    /// </summary>
    private static readonly Dictionary<Surface, KeyValuePair<ConfigEntry<float>, ConfigEntry<float>>> _mods = new();
    private static readonly Dictionary<Surface, string> _names = new();

    internal static void Bind(ConfigFile cfg)
    {
        const string S = "14 - Paths";
        Enabled = cfg.Bind(S, "Enabled", true, "Paths and built floors make you move faster and sprint for "
                                              + "less stamina. Stays off while the Speedy Paths mod is installed, so the bonuses never stack.");
        // Cultivated defaults to 1.0 and 1.0, so Tick adds no effect there unless the config
        // changes.
        Add(cfg, S, Surface.DirtPath, "Dirt path", "Dirt paths", 1.15f, 0.8f);
        Add(cfg, S, Surface.StonePath, "Stone path", "Stone paths", 1.4f, 0.7f);
        Add(cfg, S, Surface.Cultivated, "Cultivated", "Cultivated land", 1.0f, 1.0f);
        Add(cfg, S, Surface.Wood, "Wood", "Wood floors", 1.15f, 0.8f);
        Add(cfg, S, Surface.CoreWood, "Core wood", "Core wood floors", 1.15f, 0.8f);
        Add(cfg, S, Surface.Stone, "Stone", "Stone floors", 1.4f, 0.7f);
        Add(cfg, S, Surface.Ironwood, "Ironwood", "Ironwood floors", 1.4f, 0.7f);
        Add(cfg, S, Surface.Marble, "Black marble", "Black marble floors", 1.4f, 0.7f);
        Add(cfg, S, Surface.Grausten, "Grausten", "Grausten floors", 1.4f, 0.7f);
        GameData.AddStatusEffect<SE_ZallaRex_Path>("ZallaRex_Path", "Path", () => Skin.Np("dmg_earth"));
    }

    /// <summary>
    /// The config keys come from the long name, for example "Stone paths: speed (multiplier)". The
    /// short name becomes the effect's display name.
    /// </summary>
    private static void Add(ConfigFile cfg, string s, Surface k, string shortName, string name,
                            float speed, float stamina)
    {
        _names[k] = shortName;
        _mods[k] = new KeyValuePair<ConfigEntry<float>, ConfigEntry<float>>(
            cfg.Bind(s, name + ": speed (multiplier)", speed, "How fast you move on " + name.ToLowerInvariant()
                     + " (1 = normal, 1.4 = 40% faster)."),
            cfg.Bind(s, name + ": sprint stamina (multiplier)", stamina,
                     "Sprint stamina on " + name.ToLowerInvariant() + " (1 = normal, 0.7 = 30% less)."));
    }

    internal static string IconKey(Surface s) => s switch
    {
        Surface.DirtPath => "dirt",
        Surface.StonePath => "paved",
        Surface.Cultivated => "cultivated",
        Surface.Wood => "wood",
        Surface.CoreWood => "corewood",
        Surface.Stone => "stone",
        Surface.Ironwood => "ironwood",
        Surface.Marble => "marble",
        Surface.Grausten => "grausten",
        _ => null,
    };

    internal static string Name(Surface s) => _names.TryGetValue(s, out var n) ? n : "";
    /// <summary>
    /// Speed has a floor of 0.1, so 0 or a negative value can't stop movement: -0.5 becomes 0.1, a
    /// speed offset of -0.9. Stamina is clamped at 0, which gives a drain offset of -1.
    /// </summary>
    internal static float Speed(Surface s) => _mods.TryGetValue(s, out var m) ? Mathf.Max(0.1f, m.Key.Value) : 1f;
    internal static float Stamina(Surface s) => _mods.TryGetValue(s, out var m) ? Mathf.Max(0f, m.Value.Value) : 1f;

    // Speedy Paths is the conflicting mod: while it's installed, ours stays off.
    private static bool? _speedyPaths;
    /// <summary>
    /// The result is cached in _speedyPaths, so the plugin scan and the warning happen only on the
    /// first call. A match is any GUID containing "speedypaths" in any case, or a plugin instance
    /// of type SpeedyPathsClientMod. An exception during the scan counts as not installed.
    /// </summary>
    private static bool SpeedyPathsInstalled()
    {
        if (_speedyPaths.HasValue) return _speedyPaths.Value;
        var installed = false;
        try
        {
            foreach (var kv in Chainloader.PluginInfos)
            {
                var g = kv.Key ?? ""; var t = kv.Value?.Instance != null ? kv.Value.Instance.GetType().Name : "";
                if (g.IndexOf("speedypaths", System.StringComparison.OrdinalIgnoreCase) >= 0
                    || t == "SpeedyPathsClientMod") { installed = true; break; }
            }
        }
        catch { }
        if (installed) Plugin.Log.LogWarning("Speedy Paths is installed, so ZallaRex's path bonuses stay off. Remove Speedy Paths to use ZallaRex's.");
        _speedyPaths = installed;
        return installed;
    }

    /// <summary>
    /// Because &amp;&amp; short-circuits, the plugin scan doesn't run while Enabled is off.
    /// </summary>
    internal static bool Active => Enabled != null && Enabled.Value && !SpeedyPathsInstalled();

    /// <summary>
    /// Keeps its value between ticks and changes only when on ground or when inactive or swimming,
    /// so a jump keeps the current bonus.
    /// </summary>
    internal static Surface Current = Surface.None;
    private static float _next;

    // Every ~0.5s: what floor is under the player, and apply/refresh the bonus effect.
    internal static void Tick()
    {
        var p = Player.m_localPlayer;
        // Returning before _next is set means a dead or missing player is checked again on the
        // next frame, not half a second later.
        if (p == null || p.IsDead() || Time.time < _next) return;
        _next = Time.time + 0.5f;
        var se = p.GetSEMan();
        if (se == null) return;

        if (!Active || p.IsSwimming()) Current = Surface.None;
        else if (p.IsOnGround()) Current = Detect(p);

        // Only a surface whose multipliers differ from 1 gets the effect. Any other case, such as
        // Cultivated at 1.0 and 1.0, removes an existing one.
        if (Current != Surface.None && (!Mathf.Approximately(Speed(Current), 1f)
                                        || !Mathf.Approximately(Stamina(Current), 1f)))
        {
            // An existing effect is reused and only updated by Set. If the add doesn't yield an
            // SE_ZallaRex_Path, e stays null and nothing is set.
            if (se.GetStatusEffect(SE_ZallaRex_Path.Hash) is not SE_ZallaRex_Path e)
                e = se.AddStatusEffect(SE_ZallaRex_Path.Hash, false, 0, 0f, -1) as SE_ZallaRex_Path;
            e?.Set(Current);
        }
        else if (se.HaveStatusEffect(SE_ZallaRex_Path.Hash))
            se.RemoveStatusEffect(SE_ZallaRex_Path.Hash, true);
    }

    // Ground collider → built floor (by material),
    // otherwise the terrain paint mask (stone path / dirt path / cultivated soil).
    private static Surface Detect(Player p)
    {
        try
        {
            var col = p.GetLastGroundCollider();
            if (col != null)
            {
                // A built piece settles the result by its material, even when Floor maps it to
                // None; terrain paint is not checked then.
                var floor = col.GetComponentInParent<WearNTear>();
                if (floor != null) return Floor(floor.m_materialType.ToString());
                // A collider that is neither a building nor terrain means no bonus. A null
                // collider falls through to the terrain lookup.
                if (col.GetComponentInParent<Heightmap>() == null) return Surface.None;
            }
            var pos = p.transform.position;
            var hm = Heightmap.FindHeightmap(pos);
            if (hm == null) return Surface.None;
            // The method is found by reflection and cached. If the lookup fails, the field stays
            // null and the lookup runs again on the next call.
            var mask = _paintMask ??= AccessTools.Method(typeof(Heightmap), "GetPaintMask",
                                                         new[] { typeof(Vector3) });
            if (mask == null) return Surface.None;
            var c = (Color)mask.Invoke(hm, new object[] { pos });
            // Blue is checked first, then red, then green, so a color of (0.6, 0, 0.7) counts as
            // StonePath.
            if (c.b > 0.5f) return Surface.StonePath;
            if (c.r > 0.5f) return Surface.DirtPath;
            if (c.g > 0.5f) return Surface.Cultivated;
        }
        catch { }
        return Surface.None;
    }

    private static MethodInfo _paintMask;

    /// <summary>
    /// Maps the material enum's names; note Iron gives Ironwood, HardWood gives CoreWood and
    /// Ashstone gives Grausten.
    /// </summary>
    private static Surface Floor(string material) => material switch
    {
        "Wood" => Surface.Wood,
        "HardWood" => Surface.CoreWood,
        "Stone" => Surface.Stone,
        "Iron" => Surface.Ironwood,
        "Marble" => Surface.Marble,
        "Ashstone" => Surface.Grausten,
        _ => Surface.None,
    };
}

// ZallaRex's path effect: speed + sprint-stamina bonus, named after the surface, with the bonuses in the tooltip.
public class SE_ZallaRex_Path : SE_Stats
{
    public const string SEName = "ZallaRex_Path";
    /// <summary>
    /// Tick uses this hash to find, add and remove the effect.
    /// </summary>
    public static readonly int Hash = SEName.GetStableHashCode();

    /// <summary>
    /// Starts as None, so the first Set with a real surface fills in name, icon and tooltip.
    /// </summary>
    private Roads.Surface _surface;

    internal void Set(Roads.Surface s)
    {
        var speed = Roads.Speed(s);
        var stamina = Roads.Stamina(s);
        // The stats take offsets from 1: speed 1.4 gives 0.4, and stamina 0.7 gives -0.3. These
        // run on every Set, so config edits apply within one tick.
        m_speedModifier = speed - 1f;
        m_runStaminaDrainModifier = stamina - 1f;
        m_ttl = 0f;
        // Name, icon and tooltip are rebuilt only when the surface changes.
        if (s == _surface) return;
        _surface = s;
        m_name = Roads.Name(s);
        var icon = Skin.PathIcon(Roads.IconKey(s));
        m_icon = icon != null ? icon : Skin.Np("dmg_earth");
        var lines = new List<string>();
        // The "+0;-0" format gives a signed whole percent: speed 1.15 shows "Movement speed +15%",
        // and stamina 0.8 shows "Sprint stamina -20%".
        if (!Mathf.Approximately(speed, 1f)) lines.Add($"Movement speed {(speed - 1f) * 100f:+0;-0}%");
        if (!Mathf.Approximately(stamina, 1f)) lines.Add($"Sprint stamina {(stamina - 1f) * 100f:+0;-0}%");
        m_tooltip = string.Join("\n", lines);
    }

    public override string GetIconText()
    {
        var speed = Roads.Speed(_surface);
        // Only speed is shown, and it is blank when speed is 1.
        return Mathf.Approximately(speed, 1f) ? "" : $"{(speed - 1f) * 100f:+0;-0}%";
    }
}

// ZallaRex's cooldown memory, for the things that aren't skills: they're saved with the character and counted down
// while the player is offline, so reloading never hands them back.
internal static class SavedCooldowns
{
    /// <summary>
    /// The stored text looks like "skill:&lt;key&gt;=&lt;end&gt;;talent:&lt;id&gt;=&lt;end&gt;",
    /// with end times in whole Unix seconds.
    /// </summary>
    private const string Key = "ZallaRex_Cooldowns";
    internal const float MinSeconds = 60f;

    /// <summary>
    /// Write does nothing until this is set, so the zeroed state built at the start of Restore
    /// never overwrites saved data.
    /// </summary>
    private static bool _restored;
    // id -> (remaining, set).
    private static readonly Dictionary<string, (System.Func<float> left, System.Action<float> set)> Talents =
        new()
        {
            { "cauterize", (() => ZallaRex.Mage.Cauterize.CooldownLeft, s => ZallaRex.Mage.Cauterize.SetCooldown(s)) },
            { "thunderousrebirth", (() => ZallaRex.Mage.ThunderousRebirth.CooldownLeft, s => ZallaRex.Mage.ThunderousRebirth.SetCooldown(s)) },
        };

    /// <summary>
    /// Absolute end times against this clock are what let cooldowns count down while offline.
    /// </summary>
    private static double Now => (System.DateTime.UtcNow - new System.DateTime(1970, 1, 1,
                                                                              0, 0, 0, System.DateTimeKind.Utc))
        .TotalSeconds;

    /// <summary>
    /// A null player clears the flag, so the next player restores again. A player swap with the
    /// flag already set doesn't restore; a first appearance after null always does.
    /// </summary>
    internal static void OnPlayerChanged(Player before, Player now)
    {
        if (now == null) { _restored = false; return; }
        if (before != null && _restored) return;
        try { Restore(now); }
        catch (System.Exception ex) { Plugin.Log.LogWarning($"Saved cooldowns: {ex.Message}"); }
        _restored = true;
    }

    // Start a fresh bag first: whatever's new goes from zero, and anything saved gets the time since it was.
    private static void Restore(Player p)
    {
        // Every class's skills and both talents are cleared first, so one character's cooldowns
        // never carry over to the next.
        foreach (var c in Classes.All)
            foreach (var s in c.Skills)
                if (s.CooldownLeft > 0f) s.ResetCooldown();
        foreach (var v in Talents.Values) v.set(0f);
        if (p.m_customData == null || !p.m_customData.TryGetValue(Key, out var raw) || string.IsNullOrEmpty(raw)) return;
        var now = Now;
        var cls = Progress.Current;
        var done = 0;
        foreach (var part in raw.Split(';'))
        {
            var eq = part.IndexOf('=');
            // Entries with no key, no '=' or an unreadable number are skipped. With end 1000 and
            // now 940, left is 60; an end at or before now is dropped.
            if (eq <= 0 || !double.TryParse(part.Substring(eq + 1),
                                            System.Globalization.NumberStyles.Float,
                                            System.Globalization.CultureInfo.InvariantCulture, out var end)) continue;
            var left = (float)(end - now);
            if (left <= 0f) continue;
            var id = part.Substring(0, eq);
            if (id.StartsWith("skill:"))
            {
                // Looked up only on the current class. With no class or no matching skill, the
                // entry is dropped.
                var s = cls?.GetSkill(id.Substring(6));
                if (s != null) { s.RestoreCooldown(left); done++; }
            }
            else if (id.StartsWith("talent:") && Talents.TryGetValue(id.Substring(7), out var t))
            {
                t.set(left); done++;
            }
        }
        if (done > 0) Plugin.Log.LogInfo($"Saved cooldowns: {done} restored");
    }

    internal static void Write(Player p)
    {
        // Only the local player is saved, and only after Restore has run for it.
        if (!_restored || p == null || p != Player.m_localPlayer || p.m_customData == null) return;
        var now = Now;
        var sb = new System.Text.StringBuilder();
        var cls = Progress.Current;
        if (cls != null)
            foreach (var s in cls.Skills)
            {
                // Single-use skills this short refresh right here: saving them would just be clock noise.
                if (s.IsPassive || s.MaxCharges > 1) continue;
                var left = s.CooldownLeft;
                if (left <= 1f) continue;
                // A skill is skipped when its cooldown and its remaining time are both 60 s or
                // less. A 45 s cooldown with 30 s left isn't saved, while a 300 s cooldown with 20
                // s left is.
                if (ZallarexUtils.CalculateSkillCooldown(s, -1, false) <= MinSeconds && left <= MinSeconds) continue;
                Add(sb, "skill:" + s.Key, now + left);
            }
        foreach (var kv in Talents)
        {
            var left = kv.Value.left();
            if (left > 1f) Add(sb, "talent:" + kv.Key, now + left);
        }
        // When nothing is worth keeping, the key is removed so an old list can't be restored
        // later.
        if (sb.Length == 0) { p.m_customData.Remove(Key); return; }
        p.m_customData[Key] = sb.ToString();
    }

    private static void Add(System.Text.StringBuilder sb, string id, double end)
    {
        if (sb.Length > 0) sb.Append(';');
        // The end time is rounded to whole seconds and written in invariant culture, which
        // Restore's invariant parse reads back: 5000.6 becomes "5001".
        sb.Append(id).Append('=').Append(System.Math.Round(end)
            .ToString(System.Globalization.CultureInfo.InvariantCulture));
    }
}

// Save the character as usual, plus the cooldowns worth keeping.
[HarmonyPatch(typeof(Player), nameof(Player.Save))]
internal static class SavedCooldownsPatch
{
    /// <summary>
    /// Running before Save puts the entry into m_customData in time. A failure is only logged, so
    /// the save still runs.
    /// </summary>
    private static void Prefix(Player __instance)
    {
        try { SavedCooldowns.Write(__instance); } catch (System.Exception ex) { Plugin.Log.LogWarning($"Saved cooldowns: {ex.Message}"); }
    }
}
