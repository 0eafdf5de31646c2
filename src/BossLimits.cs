using System;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ZallaRex
{
    /// <summary>
    /// What leaving a boss alone costs it. With this on, a boss with nobody
    /// living within a range of it, for a number of seconds, heals a slice
    /// of its health every second until someone comes back.
    ///
    /// A boss summoned at an altar also has a time limit, counted from when
    /// it appears: after that it leaves, without dropping anything.
    ///
    /// Tamed bosses get neither rule.
    ///
    /// Both rules act on the client that owns the boss's ZNetView, and a
    /// boss that leaves is announced to every player near it.
    /// </summary>
    internal static class BossLimits
    {
        internal const string Section = "23 - Boss rules";

        /// <summary>
        /// The value is in ZNet time ticks, so every client compares it against the same clock.
        /// </summary>
        internal const string KEnd = "zallarex_boss_end";      // the tick it leaves
        internal const string KHealing = "zallarex_boss_heal"; // healing now (for anyone near it)
        private const string RpcLeft = "ZallaRex_BossLeft";

        internal static ConfigEntry<bool> HealOn;
        internal static ConfigEntry<float> AloneRange;
        internal static ConfigEntry<float> AloneSeconds;
        internal static ConfigEntry<float> HealPct;
        internal static ConfigEntry<float> TimeLimit;

        internal static void Bind(ConfigFile cfg)
        {
            HealOn = cfg.Bind(Section, "Bosses heal when left alone", true,
                "A boss with no living player within the range below for the seconds below heals the share of its max health below every second," +
                " until someone comes back. A boss can't be worn down from far away, or by running off (or dying) between hits.");
            AloneRange = cfg.Bind(Section, "Alone range (m)", 100f,
                "No living player this close to the boss counts as leaving it alone.");
            AloneSeconds = cfg.Bind(Section, "Alone seconds", 15f,
                "How long the boss has to be left alone before it starts to heal.");
            HealPct = cfg.Bind(Section, "Healing per second (percent)", 10f,
                "Share of its max health the boss heals every second while it's left alone.");
            TimeLimit = cfg.Bind(Section, "Time limit (minutes)", 30f,
                "A boss summoned at an altar leaves this long after it appears. The time left shows at the" +
                " top of the screen near it; at 0 it vanishes with no loot, EXP, trophy or kill, as it was" +
                " never beaten. 0 = no limit.");
        }

        internal static void Register(ZRoutedRpc rpc)
        {
            // The handler is registered with ZRoutedRpc, which must exist before any boss leaves.
            rpc.Register<Vector3, string>(RpcLeft, OnLeft);
        }

        /// <summary>Sets the tick the boss leaves at, counted from now.</summary>
        internal static void Start(ZDO zdo)
        {
            float limit = TimeLimit?.Value ?? 0f;
            // With a limit of 0 or below, or no network, no deadline is written and the boss never
            // leaves.
            if (zdo == null || limit <= 0f || ZNet.instance == null) return;

            // 30 minutes adds 30 × 60 × 10,000,000 = 18,000,000,000 ticks.
            long tk = ZNet.instance.GetTime().Ticks + (long)(limit * 60.0 * TimeSpan.TicksPerSecond);
            zdo.Set(KEnd, tk);
        }

        /// <summary>Seconds left before the boss leaves, for the on-screen clock.</summary>
        internal static float SecondsLeft(Character c)
        {
            var nv = c != null ? c.GetComponent<ZNetView>() : null;
            if (nv == null || !nv.IsValid() || ZNet.instance == null) return -1f;

            long end = nv.GetZDO().GetLong(KEnd, 0L);
            // -1 means there is no deadline, so no clock is shown.
            if (end <= 0) return -1f;
            // Once the deadline has passed the clock stays at 0 rather than going negative.
            return Mathf.Max(0f, (float)((end - ZNet.instance.GetTime().Ticks) / (double)TimeSpan.TicksPerSecond));
        }

        internal static bool Healing(Character c)
        {
            var nv = c != null ? c.GetComponent<ZNetView>() : null;
            return nv != null && nv.IsValid() && nv.GetZDO().GetBool(KHealing, false);
        }

        internal static bool PlayerNear(Character c, float range)
        {
            Vector3 p = c.transform.position;
            // Dead players don't count as company.
            foreach (Player pl in Player.GetAllPlayers())
                if (pl != null && !pl.IsDead() && Vector3.Distance(pl.transform.position, p) <= range)
                    return true;
            return false;
        }

        internal static void Leave(Character c)
        {
            if (c == null) return;

            string name = c.GetHoverName();
            Vector3 at = c.GetCenterPoint();
            Plugin.Log.LogInfo("Boss rules: " + name + " ran out of time and left (no loot or EXP).");

            // A puff of magic where it stood: everyone near sees it go.
            try { Fx.PlayEveryone(at, new[] { "vfx_spawn", "fx_summon_start" }); } catch { }

            // Tell everyone, so anyone near this boss can say it has gone.
            try { ZRoutedRpc.instance?.InvokeRoutedRPC(0L, RpcLeft, at, name); } catch { }

            // Only the owner of the ZDO gets here, and only it may destroy it.
            var nv = c.GetComponent<ZNetView>();
            // The boss is removed without dying, so no drops or kill happen.
            if (nv != null && nv.IsValid() && ZNetScene.instance != null)
                ZNetScene.instance.Destroy(c.gameObject);
        }

        private static void OnLeft(long sender, Vector3 at, string name)
        {
            Player me = Player.m_localPlayer;
            // Only players within 300 m of where it stood are told.
            if (me == null || Vector3.Distance(me.transform.position, at) > 300f) return;
            me.Message(MessageHud.MessageType.Center, name + " has left: it was never beaten (no loot or EXP)");
        }
    }

    /// <summary>
    /// Runs on every boss, wherever it is loaded: acts only where its ZDO is
    /// owned by this client.
    /// </summary>
    internal sealed class BossLimiter : MonoBehaviour
    {
        private Character _c;
        private ZNetView _nv;

        private float _next;
        private float _alone;

        private void Awake()
        {
            _c = GetComponent<Character>();
            _nv = GetComponent<ZNetView>();
        }

        private void Update()
        {
            // Tick runs at most once per second, so each pass adds one second to _alone.
            if (Time.time < _next) return;
            _next = Time.time + 1f;

            try { Tick(); }
            catch (Exception e) { if (Plugin.DebugLog.Value) Plugin.Log.LogWarning("Boss rules: " + e.Message); }
        }

        private void Tick()
        {
            // Any client that isn't the owner keeps its count at zero. Regaining ownership
            // restarts the alone timer from zero.
            if (_c == null || _nv == null || !_nv.IsValid() || !_nv.IsOwner() || _c.IsDead() || _c.IsTamed())
            { _alone = 0f; return; }

            ZDO zdo = _nv.GetZDO();

            // The deadline is kept in the ZDO, so it is read back the same way everywhere.
            long end = zdo.GetLong(BossLimits.KEnd, 0L);
            if (end > 0 && ZNet.instance != null)
            {
                // An expired deadline wins over healing for that pass.
                if (ZNet.instance.GetTime().Ticks >= end)
                {
                    BossLimits.Leave(_c);
                    return;
                }
            }

            // Count the seconds nobody is near, while healing is on.
            bool heal = BossLimits.HealOn == null || BossLimits.HealOn.Value;
            // The range is floored at 1 m. Any living player within range resets the count.
            _alone = heal && !BossLimits.PlayerNear(_c,
                Mathf.Max(1f, BossLimits.AloneRange?.Value ?? 100f))
                ? _alone + 1f : 0f;

            // With the defaults, healing starts on the 15th lonely second. A boss with 2000 max
            // health then gains 200 per second.
            bool healing = heal && _alone >= Mathf.Max(1f, BossLimits.AloneSeconds?.Value ?? 15f);
            if (healing)
            {
                float max = _c.GetMaxHealth();
                if (_c.GetHealth() < max)
                    _c.Heal(max * Mathf.Max(0f, BossLimits.HealPct?.Value ?? 10f) / 100f, true);
            }

            // The flag is written only when it changes, so the ZDO isn't rewritten every second.
            if (zdo.GetBool(BossLimits.KHealing, false) != healing) zdo.Set(BossLimits.KHealing, healing);
        }
    }
}
