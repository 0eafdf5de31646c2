using BepInEx.Logging;
using UnityEngine;

namespace ZallaRex.Paladin
{
    /// <summary>
    /// Entry point into the shared paladin layer: the bound host decides whether the local player is a
    /// paladin and what rank each paladin node has.
    /// </summary>
    public static class Pal
    {
        public static IPaladinHost Host;
        internal static ManualLogSource Log;

        /// <summary>True when the host reports a paladin and a local player exists.</summary>
        public static bool Active
        {
            // Unlike Rank, this also requires a local player to exist.
            get { return Host != null && Host.IsPaladin && Player.m_localPlayer != null; }
        }

        /// <summary>Rank of a paladin node; 0 when not a paladin.</summary>
        public static int Rank(string id)
        {
            if (Host == null || !Host.IsPaladin) return 0;
            // Negative ranks from the host read as 0.
            return Mathf.Max(0, Host.GetRank(id));
        }

        public static Player Me
        {
            get { return Player.m_localPlayer; }
        }

        internal static void Warn(string msg)
        {
            // With no log bound, warnings are silently dropped.
            Log?.LogWarning("Paladin: " + msg);
        }
    }
}
