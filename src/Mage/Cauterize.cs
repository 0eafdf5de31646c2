using BepInEx;
using HarmonyLib;
using ZallaRex.Paladin;
using UnityEngine;
using UnityEngine.UI;

namespace ZallaRex.Mage
{
    /// <summary>
    /// When Health drops below 30% you cast Flame Wave on your own, stunning the
    /// enemies it hits, regenerate 40% of your max Health over 5 seconds and go 50%
    /// faster, the speed fading over the same 5, then rest ten minutes.
    /// </summary>
    internal static class Cauterize
    {
        internal const string TalentId = "MF_Cauterize";
        internal const string StatKey = "cauterize";

        internal const float Threshold = 0.30f;
        internal const float Cooldown = 600f;
        internal const float Seconds = 5f;
        internal const float HealPct = 40f;
        internal const float SpeedPct = 50f;
        internal const float StunSeconds = 2f;

        internal static int BuffHash;   // the heal+speed
        internal static int CdHash;     // the visible 10-minute meter
        private static float _readyAt;

        /// <summary>
        /// The cooldown reads zero once the ready time has passed, and while the ready time is 0.
        /// </summary>
        internal static float CooldownLeft => Mathf.Max(0, _readyAt - Time.time);

        /// <summary>
        /// Zero or a negative value clears the cooldown. A positive value counts from now, so 120
        /// means ready two minutes from now.
        /// </summary>
        internal static void SetCooldown(float left) =>
            _readyAt = left > 0f ? Time.time + left : 0f;

        internal static void Register()
        {
            BuffHash = SkillEffects.Add<SE_ZallaRex_Cauterize>(StatKey, "Cauterize", "dmg_fire");
            CdHash = SkillEffects.Buff("cauterizecd", "Cauterize recharging", "dmg_fire");
        }

        // Called from Player.UpdateFood, which the game runs continuously.
        internal static void Tick(Player p)
        {
            // While dead or without the talent, nothing runs, and the recharge meter is not put
            // back either.
            if (p.IsDead() || Talents.Stat(StatKey) <= 0f) return;

            float left = _readyAt - Time.time;
            if (left > 0f)
            {
                // The meter ticks down on its own, and if the player walks away
                // and back in the middle of the cooldown it is put back up.
                if (left > 1f && !SkillEffects.Has(p, CdHash))
                    SkillEffects.Apply(CdHash, left, 1, 1,
                        "Cauterize is recharging");
                // While recharging it never fires, however low Health is.
                return;
            }

            float max = p.GetMaxHealth();
            // This guard keeps the division below from running on a zero max.
            if (max <= 0f) return;
            // For example, with 200 max Health it fires only below 60. Exactly 60 does not count.
            if (p.GetHealth() / max >= Threshold) return;

            GoOff(p);
        }

        private static void GoOff(Player p)
        {
            // The cooldown is set before anything that can throw, because the caller swallows
            // exceptions. A failure further down then cannot retrigger the talent every frame.
            _readyAt = Time.time + Cooldown;
            SkillEffects.Apply(CdHash, Cooldown, 1, 1, "Cauterize is recharging");

            // The buff: heal + speed, 5 seconds.
            p.GetSEMan().AddStatusEffect(BuffHash, resetTime: true, skillLevel: Seconds);

            Vector3 at = p.transform.position;
            var w = Progress.Current?.GetSkill("Mage_FlameWave") as Mage_FlameWave;
            // These fallbacks apply when Flame Wave is not in the current progress.
            float radius = w != null ? w.RadiusAt(-1) : 8.5f;
            // Flame Wave's own value, base or upgraded.
            float dmg = w != null ? ZallarexUtils.CalculateSkillValue(w, -1) : 120f;

            foreach (Character c in Character.GetAllCharacters())
            {
                if (!MageSkill.IsEnemy(c)) continue;
                // Adding the target's own radius lets large creatures at the edge be caught.
                if (Vector3.Distance(c.transform.position, at) > radius + c.GetRadius()) continue;

                MageSkill.SpellHit(c, MageSkill.NewHit(c, dmg, 0f, 0f, HealPct), SpellPower.Share("Mage_FlameWave"), "Mage_FlameWave");
                // With the boss option on, bosses get no stun here; everyone else always does.
                if (!c.IsBoss() || !PalConfig.StaggerBossesInsteadOfStun.Value)
                    c.GetSEMan().AddStatusEffect(SE_PAL_Stun.Hash, resetTime: true, skillLevel: StunSeconds);
            }

            // Everyone sees the burst.
            ZPackage pkg = new ZPackage();
            // The receiver reads the type, then position, then radius, so the write order must
            // stay fixed.
            pkg.Write(39);
            pkg.Write(at);
            pkg.Write(radius);
            PalVisuals.SendPackage(pkg);

            MageFx.FireCrash(at, local: false);
            SpellSounds.Play("zallarex_flamewave", at + Vector3.up, 1f, 0.9f, 60f);

            p.Message(MessageHud.MessageType.Center,
                "<color=#ffae5a>Cauterize!</color>");
        }

        internal static string Describe(int rank) =>
            $"When you drop below {Threshold * 100f:0}% Health, you cast Flame Wave on your own, stunning every enemy it hits for {StunSeconds:0}s. " +
            $"You regenerate {HealPct:0}% of your max Health over {Seconds:0}s and move {SpeedPct:0}% faster, the speed fading over the {Seconds:0}s. " +
            $"{Cooldown / 60f:0} minute cooldown.";
    }

    /// <summary>
    /// Heals and speeds up over its whole life, the speed fading out as it runs.
    /// Fixed values.
    /// </summary>
    public class SE_ZallaRex_Cauterize : SE_Stats
    {
        private float _tick;
        private float _healed;

        public override void SetLevel(int itemLevel, float skillLevel)
        {
            base.SetLevel(itemLevel, skillLevel);
            // The buff's duration comes in through skillLevel, which GoOff sets to Seconds. A zero
            // keeps the base duration.
            if (skillLevel > 0f) m_ttl = skillLevel;
            // Both counters restart so a buff reapplied with resetTime heals its full share again.
            _tick = 0f;
            _healed = 0f;
            m_speedModifier = Cauterize.SpeedPct / 100f;
            m_tooltip = $"Regenerating {Cauterize.HealPct:0}% of max Health and moving faster";
        }

        // The healing is done only on the local player's own machine, once a second.
        public override void UpdateStatusEffect(float dt)
        {
            base.UpdateStatusEffect(dt);

            float span = m_ttl > 0f ? m_ttl : Cauterize.Seconds;
            // The speed bonus falls linearly to zero. At 2.5 of 5 seconds it is 25%.
            m_speedModifier = (Cauterize.SpeedPct / 100f) * Mathf.Clamp01(1f - m_time / span);

            // Remote copies of this effect keep only the speed.
            if (m_character == null || m_character != Player.m_localPlayer || m_character.IsDead())
                return;

            _tick += dt;
            if (_tick < 1f) return;
            // Subtracting one second, rather than zeroing, carries the leftover, so long frames do
            // not lose healing.
            _tick -= 1f;

            float total = m_character.GetMaxHealth() * Cauterize.HealPct / 100f;
            // A share per second, never more than what is left of the total.
            float amount = Mathf.Min(total / span, total - _healed);
            if (amount <= 0f) return;

            _healed += amount;
            m_character.Heal(amount, showText: true);
        }
    }

    [HarmonyPatch(typeof(Player), "UpdateFood")]
    internal static class CauterizeTickPatch
    {
        static void Postfix(Player __instance)
        {
            // The cooldown state is static, so only the local player may drive it.
            if (__instance != Player.m_localPlayer) return;
            // Failures are swallowed so the talent can never break the game's food update.
            try { Cauterize.Tick(__instance); } catch { }
        }
    }
}
