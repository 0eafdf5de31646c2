using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ZallaRex
{
    /// <summary>
    /// Class EXP from monster kills. The owner of the dying creature works out the EXP
    /// (health, level, boss share, modifiers, party share) and broadcasts it; the killer and
    /// every player near the kill get it.
    /// </summary>
    internal static class Exp
    {
        // Payload: kill position, EXP in hundredths, killer id, boss name and hit skill.
        private const string Rpc = "ZallaRex_Exp2";

        private static bool _registered;

        internal static void Register()
        {
            // Registration happens once per ZRoutedRpc instance. Reset clears the flag on each
            // world load.
            if (_registered || ZRoutedRpc.instance == null) return;
            _registered = true;
            // Only four values travel: the string carries the boss name and the hit skill joined
            // by '|'.
            ZRoutedRpc.instance.Register<Vector3, long, long, string>(Rpc, OnExp);
        }

        internal static void Reset() { _registered = false; }

        // Floating "+12.3 EXP" above your character: private, like damage numbers should be.
        internal static void Popup(Player p, double xp)
        {
            if (!ZallarexConfig.ShowXpPopups.Value) return;
            // Amounts under 0.05 would show as "+0" with the "0.#" format, so they are not shown.
            if (DamageText.instance == null || p == null || xp < 0.05) return;
            var pos = p.transform.position + p.transform.right * UnityEngine.Random.Range(-0.8f, 0.8f)
                      + Vector3.up * UnityEngine.Random.Range(1.6f, 2f);
            // Below 10 one decimal is kept (7.46 shows as "7.5"). From 10 up it is whole numbers
            // with the current culture's group separator.
            var amount = xp < 10 ? xp.ToString("0.#") : xp.ToString("N0");
            var text = $"<color=#ffd84a>+{amount}</color> <color=#5fe6ff>EXP</color>";
            // Colours are turned on only when a text was actually added, because AllowColours
            // edits the last element in the list.
            if (LocalText(pos, text, DamageText.TextType.Normal)) AllowColours();
        }

        // DamageText.AddInworldText is private: it is found by reflection and its parameters
        // are filled by type. When unavailable there's simply no text.
        private static MethodInfo _addText;
        private static bool _addLooked;

        internal static bool LocalText(Vector3 pos, string text, DamageText.TextType type)
        {
            try
            {
                if (!_addLooked)
                {
                    _addLooked = true;
                    foreach (var m in typeof(DamageText).GetMethods(
                                 BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                    {
                        if (m.Name != "AddInworldText") continue;
                        var ok = false;
                        foreach (var pi in m.GetParameters())
                        {
                            var pt = pi.ParameterType;
                            // A method qualifies only if it has a string parameter and every other
                            // parameter is TextType, Vector3, float or bool.
                            if (pt == typeof(string)) { ok = true; }
                            else if (pt == typeof(DamageText.TextType) || pt == typeof(Vector3)
                                     || pt == typeof(float) || pt == typeof(bool)) { }
                            else { ok = false; break; }
                        }
                        if (!ok) continue;
                        _addText = m;
                        break;
                    }
                    if (_addText == null)
                        Plugin.Log.LogWarning("Personal popups (EXP, crafting): DamageText.AddInworldText not found, they're off (to keep them off other players' screens).");
                }
                if (_addText == null) return false;
                var camera = Utils.GetMainCamera();
                var dist = camera != null ? Vector3.Distance(camera.transform.position, pos) : 0f;
                var ps = _addText.GetParameters();
                var args = new object[ps.Length];
                for (var i = 0; i < ps.Length; i++)
                {
                    var pt = ps[i].ParameterType;
                    // Filled by type: float gets the camera distance (0 without a camera), and any
                    // bool gets true.
                    args[i] = pt == typeof(DamageText.TextType) ? type
                            : pt == typeof(Vector3) ? pos
                            : pt == typeof(float) ? dist
                            : pt == typeof(string) ? text
                            : true;
                }
                _addText.Invoke(DamageText.instance, args);
                return true;
            }
            catch (Exception ex)
            {
                if (Plugin.DebugLog.Value) Plugin.Log.LogWarning("EXP popup: " + ex.Message);
                return false;
            }
        }

        private static FieldInfo _texts, _field;
        private static void AllowColours()
        {
            try
            {
                // Turn on rich text for the element we just added (the last one), so our
                // <color> markup isn't shown as literal text.
                if (_texts == null) _texts = AccessTools.Field(typeof(DamageText), "m_worldTexts");
                var list = _texts?.GetValue(DamageText.instance) as System.Collections.IList;
                if (list == null || list.Count == 0) return;
                // This assumes AddInworldText appends its new element at the end of m_worldTexts.
                var el = list[list.Count - 1];
                if (_field == null) _field = AccessTools.Field(el.GetType(), "m_textField");
                if (_field?.GetValue(el) is TMP_Text tmp && tmp != null)
                {
                    tmp.richText = true;
                    tmp.color = Color.white;
                    tmp.ForceMeshUpdate();
                }
            }
            catch { }
        }

        /// <summary>
        /// EXP for one kill (may be fractional): (hp / reference health) x level share x rate,
        /// times boss share and modifiers. 0 for players and tamed creatures; small wildlife
        /// within the configured health cap gives a fixed amount.
        /// </summary>
        internal static double ForKill(Character c)
        {
            if (c == null || c is Player || c.IsTamed()) return 0;
            // Small wildlife: a fixed amount (0 = none) instead of the curve.
            if (c.m_faction == Character.Faction.AnimalsVeg && c.m_health <= ZallarexConfig.AnimalHealthLimit.Value
            ) return Mathf.Max(0, ZallarexConfig.AnimalXp.Value);

            float rate = Mathf.Max(0f, ZallarexConfig.XpMultiplier.Value);
            if (rate <= 0f) return 0;
            // Star count from MonsterControl when it's on, otherwise from the level (1 star = level 2).
            int level = MonsterControl.Enabled ? MonsterControl.Stars(c) : Mathf.Max(0, c.GetLevel() - 1);
            double xp = c.m_health / Mathf.Max(1f, ZallarexConfig.XpRefHealth.Value) * LevelShare(level) * rate;
            if (c.IsBoss()) xp *= Mathf.Max(0f, ZallarexConfig.BossXpShare.Value);
            // Every kill that gets this far gives at least 0.1, even a boss with BossXpShare 0.
            return Math.Max(0.1, xp * Affixes.XpMultiplier(c));
        }

        /// <summary>How many kills the curve expects for one level (min 1).</summary>
        internal static double KillsPerLevel(int level)
        {
            int l = Mathf.Max(1, level);
            // With KillsBase 5 and KillsDivisor 10, level 3 needs 5 + 9 / 10 = 5.9 kills.
            return Math.Max(1d, ZallarexConfig.KillsBase.Value + (double)l * l / Mathf.Max(0.01f, ZallarexConfig.KillsDivisor.Value));
        }

        /// <summary>Share of one average kill's EXP toward reaching (level+1).</summary>
        internal static double LevelShare(int level)
            => ZallarexConfig.LevelCost(Mathf.Max(1, level)) / KillsPerLevel(level);

        // ---- Party sharing ---------------------------------------------------
        /// <summary>EXP multiplier for a normal kill, by how many players are in range:
        /// each extra player takes ShareDropPerPlayer% off, never below ShareMinimum%.</summary>
        internal static float GroupShare(int players)
        {
            float step = Mathf.Max(0f, ZallarexConfig.ShareDropPerPlayer.Value) / 100f;
            float floor = Mathf.Clamp(ZallarexConfig.ShareMinimum.Value, 0f, 100f) / 100f;
            // With a 10% drop and a 50% minimum, 3 players get 1 − 0.1 × 2 = 0.8, and 7 or more
            // players get 0.5.
            return Mathf.Max(floor, 1f - step * (Mathf.Max(1, players) - 1));
        }

        internal static void OnKill(Character c, HitData lastHit)
        {
            double xp = ForKill(c);
            if (xp <= 0 || ZRoutedRpc.instance == null) return;
            // Bosses skip party sharing, so every player near a boss kill gets the full amount.
            if (!c.IsBoss())
            {
                // The player count includes the killer: alone = 1 = full share.
                int n = Player.GetPlayersInRangeXZ(c.transform.position, ZallarexConfig.ShareRange.Value);
                float share = GroupShare(n);
                // The shared amount keeps the same 0.1 floor as ForKill.
                if (share < 1f) xp = Math.Max(0.1, xp * share);
            }
            var killer = lastHit?.GetAttacker() as Player;
            long killerId = killer?.GetPlayerID() ?? 0;
            // Non-bosses send an empty name, which makes receivers skip the first-kill bonus.
            string boss = c.IsBoss() ? (c.m_name ?? "") : "";
            int hitSkill = lastHit != null ? (int)lastHit.m_skill : 0;
            // Target 0 sends to every peer. EXP travels in hundredths, so 12.34 is sent as 1234.
            ZRoutedRpc.instance.InvokeRoutedRPC(0, Rpc, c.transform.position, (long)Math.Round(xp * 100.0),
                killerId, boss + "|" + hitSkill);
        }

        // Received on every machine: the killer, and players near the kill, get the EXP.
        private static void OnExp(long sender, Vector3 pos, long hundredths, long killer, string boss)
        {
            double xp = hundredths / 100.0;
            var me = Player.m_localPlayer;
            if (me == null || me.IsDead() || Progress.Current == null) return;
            int talentSkill = 0;
            int bar = boss != null ? boss.LastIndexOf('|') : -1;
            // The split happens on the last '|', so the name may contain '|'. A skill that fails
            // to parse stays 0.
            if (bar >= 0) { int.TryParse(boss.Substring(bar + 1), out talentSkill); boss = boss.Substring(0, bar); }
            // A killer id of 0, when the last hit came from no player, never matches.
            bool mine = killer != 0 && killer == me.GetPlayerID();
            // My own kill: talent procs run on the killer's machine.
            if (mine) TalentProcs.OnMyKill((Skills.SkillType)talentSkill);
            // The killer gets the EXP at any distance. Everyone else must be within ShareRange of
            // the kill.
            if (!mine && Vector3.Distance(me.transform.position, pos) > ZallarexConfig.ShareRange.Value) return;
            // The first time you put a boss down: a one-time EXP multiplier and a message.
            if (!string.IsNullOrEmpty(boss) && Progress.FirstBossKill(Progress.Current, boss))
            {
                // Multipliers below 1 clamp to 1. The first kill is recorded even when no message
                // is shown.
                float mult = Mathf.Max(1f, ZallarexConfig.FirstBossKillMultiplier.Value);
                xp *= mult;
                string bossName = Localization.instance != null ? Localization.instance.Localize(boss) : boss;
                if (mult > 1f)
                    me.Message(MessageHud.MessageType.TopLeft,
                               $"<color=#ffd56a>First {Progress.Current.Name} kill: {bossName}!</color>\n{mult:0.#}x EXP (+{xp:N0})",
                               0, null);
            }
            // maxed is read before adding, so the kill that reaches the top level still gets its
            // popup.
            bool maxed = Progress.Level() >= ZallarexConfig.MaxLevel.Value;
            Progress.AddXpExact(xp);
            if (!maxed) Popup(me, xp);
            if (Plugin.DebugLog.Value) Plugin.Log.LogInfo($"+{xp:0.##} class EXP");
        }
    }

    /// <summary>
    /// Runs on the dying creature's owner, for deaths by anything. The last hit names the
    /// player who gets the EXP.
    /// </summary>
    [HarmonyPatch(typeof(Character), "OnDeath")]
    internal static class ExpDeathPatch
    {
        private static readonly AccessTools.FieldRef<Character, HitData> LastHit =
            AccessTools.FieldRefAccess<Character, HitData>("m_lastHit");
        private static readonly AccessTools.FieldRef<Character, ZNetView> NView =
            AccessTools.FieldRefAccess<Character, ZNetView>("m_nview");

        private static void Prefix(Character __instance)
        {
            try
            {
                var nview = NView(__instance);
                // Only the owner broadcasts, so each death sends one RPC and not one per peer.
                if (nview == null || !nview.IsValid() || !nview.IsOwner()) return;
                Exp.OnKill(__instance, LastHit(__instance));
            }
            catch (Exception e) { Plugin.Log.LogWarning("Class EXP: " + e.Message); }
        }
    }

    [HarmonyPatch(typeof(Game), "Start")]
    internal static class ExpRegisterPatch
    {
        private static void Postfix()
        {
            // A Party failure is logged and does not stop the EXP and other RPCs from registering.
            try { Party.Register(); } catch (Exception e) { Plugin.Log.LogError("Party/loot RPCs: " + e); }
            // Re-register on every world load: ZRoutedRpc is a new instance per world.
            Exp.Reset();
            Exp.Register();
            GatheringSkills.RegisterRpc();
            Paladin.PalVisuals.EnsureRpc();
        }
    }
}
