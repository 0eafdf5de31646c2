using System;
using HarmonyLib;
using UnityEngine;

namespace ZallaRex.Mage
{
    /// <summary>
    /// The blow that would kill you brings you back instead, with 30% of your max Health, in a thunderclap:
    /// every enemy within 8 m takes Lightning Bolt's damage and is thrown back. Then it rests ten minutes.
    /// </summary>
    internal static class ThunderousRebirth
    {
        internal const string StatKey = "thunderousrebirth";

        internal const float Cooldown = 600f;
        internal const float HealthPct = 30f;
        internal const float Radius = 8f;
        internal const float Push = 60f;

        internal static int CdHash;     // the visible 10-minute meter
        private static float _readyAt;
        private static float _graceUntil;

        internal static float CooldownLeft => Mathf.Max(0f, _readyAt - Time.time);

        internal static void SetCooldown(float left) =>
            _readyAt = left > 0f ? Time.time + left : 0f;

        internal static void Register()
        {
            CdHash = SkillEffects.Buff("thunderousrebirthcd", "Thunderous Rebirth recharging", "dmg_lightning");
        }

        internal static void Patch(Harmony h)
        {
            Hook(h, typeof(Player), "OnDeath", nameof(DeathPrefix), null);
            Hook(h, typeof(Character), "ApplyDamage", nameof(GracePrefix), null);
            Hook(h, typeof(Player), "UpdateFood", null, nameof(TickPostfix));
        }

        private static void Hook(Harmony h, Type t, string method, string prefix, string postfix)
        {
            try
            {
                var m = AccessTools.Method(t, method);
                if (m == null) { Plugin.Log.LogWarning($"Thunderous Rebirth: {t.Name}.{method} not found (game update?)"); return; }
                h.Patch(m, prefix != null ? new HarmonyMethod(typeof(ThunderousRebirth), prefix) : null,
                    postfix != null ? new HarmonyMethod(typeof(ThunderousRebirth), postfix) : null);
            }
            catch (Exception e) { Plugin.Log.LogWarning($"Thunderous Rebirth ({t.Name}.{method}): {e.Message}"); }
        }

        // Runs after Divine Intervention's: a player it already saved has Health again.
        private static bool DeathPrefix(Player __instance)
        {
            try
            {
                if (__instance != Player.m_localPlayer || __instance.GetHealth() > 0f || CooldownLeft > 0f
                    || Talents.Stat(StatKey) <= 0f) return true;
                Rebirth(__instance);
                return false;
            }
            catch (Exception e) { Plugin.Log.LogWarning("Thunderous Rebirth: " + e.Message); return true; }
        }

        // The rest of the blows that killed you land on nothing for a second.
        private static bool GracePrefix(Character __instance, HitData __0)
        {
            if (Time.time >= _graceUntil || (object)__instance != (object)Player.m_localPlayer) return true;
            __0?.ApplyModifier(0f);
            return false;
        }

        // If the player walks away and back in the middle of the cooldown, the meter is put back up.
        private static void TickPostfix(Player __instance)
        {
            if (__instance != Player.m_localPlayer || __instance.IsDead()) return;
            float left = CooldownLeft;
            if (left > 1f && Talents.Stat(StatKey) > 0f && !SkillEffects.Has(__instance, CdHash))
                SkillEffects.Apply(CdHash, left, 1, 1, "Thunderous Rebirth is recharging");
        }

        private static void Rebirth(Player p)
        {
            _readyAt = Time.time + Cooldown;
            _graceUntil = Time.time + 1f;
            p.SetHealth(Mathf.Max(1f, p.GetMaxHealth() * HealthPct / 100f));
            SkillEffects.Apply(CdHash, Cooldown, 1, 1, "Thunderous Rebirth is recharging");

            Vector3 at = p.transform.position;
            var bolt = Progress.Current?.GetSkill("Mage_LightningBolt") as Mage_LightningBolt;
            float dmg = bolt != null ? ZallarexUtils.CalculateSkillValue(bolt) : 100f;
            foreach (Character c in Character.GetAllCharacters())
            {
                if (!MageSkill.IsEnemy(c) || Vector3.Distance(c.transform.position, at) > Radius + c.GetRadius()) continue;
                MageSkill.SpellHit(c, MageSkill.NewHit(c, 0f, 0f, dmg, Push, 1f), SpellPower.Share("Mage_LightningBolt"), "Mage_LightningBolt");
            }

            MageFx.ElementBlast(at + Vector3.up, new Color(0.5f, 0.75f, 1f), Color.white, true);
            MageFx.LightningCrash(at);
            SpellSounds.Play("zallarex_lightningbolt", at + Vector3.up, 1f, 0.8f, 60f);
            p.Message(MessageHud.MessageType.Center, "<color=#9fd0ff>Thunderous Rebirth!</color>");
        }
    }
}
