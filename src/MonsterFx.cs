/*
 * Two short status effects slow a character standing on frost or in tar. Each reads its slow
 * percentage at setup, clamps it to 0–90 and falls back to 30 when the setting is absent, and each
 * lasts one second.
 */
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ZallaRex
{
    /// <summary>Icy ground SE — a short slow while standing on frost.</summary>
    public class SE_ZallaRex_IcyGround : SE_Stats
    {
        public const string SEName = "ZallaRex_IcyGround";
        public static readonly int Hash = StringExtensionMethods.GetStableHashCode(SEName);
        public override void Setup(Character character)
        {
            float slow = MonsterAbilities.FrostPatchSlow != null ? Mathf.Clamp(MonsterAbilities.FrostPatchSlow.Value, 0f, 90f) : 30f;
            m_ttl = 1f;
            // A 30% slow becomes a speed modifier of -0.3.
            m_speedModifier = -slow / 100f;
            m_tooltip = string.Format("Icy ground: {0:0}% slower", slow);
            base.Setup(character);
        }
    }

    /// <summary>Tar SE — a short slow while standing in tar.</summary>
    public class SE_ZallaRex_TarGround : SE_Stats
    {
        public const string SEName = "ZallaRex_TarGround";
        public static readonly int Hash = StringExtensionMethods.GetStableHashCode(SEName);
        public override void Setup(Character character)
        {
            // Same as the icy ground effect, using the tar slow setting.
            float slow = MonsterAbilities.TarPuddleSlow != null ? Mathf.Clamp(MonsterAbilities.TarPuddleSlow.Value, 0f, 90f) : 30f;
            m_ttl = 1f;
            m_speedModifier = -slow / 100f;
            m_tooltip = string.Format("Sticky tar: {0:0}% slower", slow);
            base.Setup(character);
        }
    }
}
