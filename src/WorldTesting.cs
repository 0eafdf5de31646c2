/*
 * Console commands that force the weather or lock the time of day. Each one checks its argument,
 * writes a number and the value into a ZPackage, and sends it through PalVisuals.SendPackage.
 * ApplyWeather and ApplyTime change the local EnvMan directly; an empty name and a negative time
 * both mean back to normal.
 */
using System;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ZallaRex;

// Dev commands: force the weather or lock the time of day for everyone, for testing.
internal static class WorldTesting
{
    // zallarex_weather <name|reset> - sent to everyone.
    internal static void WeatherCommand(Terminal.ConsoleEventArgs args)
    {
        // Args[0] is the command itself, so the value is expected in Args[1].
        if (args.Args.Length < 2)
        {
            args.Context.AddString("Usage: zallarex_weather <name|reset>  e.g. zallarex_weather Clear");
            return;
        }
        string name = args.Args[1];
        // "reset" and "off" both become the empty name that is sent.
        if (name.Equals("reset", StringComparison.OrdinalIgnoreCase) || name.Equals("off", StringComparison.OrdinalIgnoreCase))
            name = "";
        else if (EnvMan.instance != null && EnvMan.instance.m_environments != null)
        {
            // A case-insensitive match is replaced by the environment's own spelling. If EnvMan or
            // its list is unavailable, the name is sent unchecked.
            string match = null;
            foreach (var env in EnvMan.instance.m_environments)
                if (env != null && env.m_name.Equals(name, StringComparison.OrdinalIgnoreCase)) { match = env.m_name; break; }
            if (match == null)
            {
                var names = new System.Collections.Generic.List<string>();
                foreach (var env in EnvMan.instance.m_environments) if (env != null) names.Add(env.m_name);
                args.Context.AddString("Unknown weather. Choose from: " + string.Join(", ", names));
                return;
            }
            name = match;
        }
        var pkg = new ZPackage();
        // The package holds a number followed by the weather name, which is empty for a reset.
        pkg.Write(53);
        pkg.Write(name);
        ZallaRex.Paladin.PalVisuals.SendPackage(pkg);
        args.Context.AddString(name.Length == 0 ? "Weather back to normal for everyone." : $"Weather set to {name} for everyone.");
    }

    // zallarex_time <0-1|reset> - 0 midnight, 0.25 morning, 0.5 noon, 0.75 evening, negative reset.
    internal static void TimeCommand(Terminal.ConsoleEventArgs args)
    {
        if (args.Args.Length < 2)
        {
            args.Context.AddString("Usage: zallarex_time <0-1|reset>  e.g. zallarex_time 0.5 (noon)");
            return;
        }
        float t;
        // Unparseable or out-of-range input is rejected. The invariant culture makes "0.5" parse
        // whatever the system locale.
        if (args.Args[1].Equals("reset", StringComparison.OrdinalIgnoreCase) || args.Args[1].Equals("off", StringComparison.OrdinalIgnoreCase))
            t = -1f;
        else if (!float.TryParse(args.Args[1], System.Globalization.NumberStyles.Float,
                 System.Globalization.CultureInfo.InvariantCulture, out t) || t < 0f || t > 1f)
        {
            args.Context.AddString("Give a number from 0 to 1 (0.5 = noon, 0.25 = morning, 0.75 = evening, 0 = midnight) or reset.");
            return;
        }
        var pkg = new ZPackage();
        pkg.Write(54);
        pkg.Write(t);
        // A reset sends -1, the same negative value that ApplyTime treats as unlock.
        ZallaRex.Paladin.PalVisuals.SendPackage(pkg);
        args.Context.AddString(t < 0f ? "Time of day back to normal for everyone." : $"Time of day locked at {t:0.##} for everyone.");
    }

    internal static void ApplyWeather(string name)
    {
        // A null name is passed on as the empty string.
        try { if (EnvMan.instance != null) EnvMan.instance.SetForceEnvironment(name ?? ""); }
        catch (Exception e) { Plugin.Log.LogWarning("zallarex_weather: " + e.Message); }
    }

    internal static void ApplyTime(float t)
    {
        try
        {
            if (EnvMan.instance == null) return;
            // EnvMan's debug fields are set by name through Traverse. A negative time only clears
            // the flag and leaves the old m_debugTime in place. Otherwise the time is written
            // before the flag is switched on.
            var tr = Traverse.Create(EnvMan.instance);
            if (t < 0f) tr.Field("m_debugTimeOfDay").SetValue(false);
            else { tr.Field("m_debugTime").SetValue(Mathf.Clamp01(t)); tr.Field("m_debugTimeOfDay").SetValue(true); }
        }
        catch (Exception e) { Plugin.Log.LogWarning("zallarex_time: " + e.Message); }
    }
}
