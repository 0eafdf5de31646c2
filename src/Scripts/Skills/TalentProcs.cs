/*
 * Runs the talents' effects during play. Each handler reads the current rank values through
 * Talents.Stat and changes the local player's eitr, stamina, health, cooldowns or buffs. OnCast
 * records the cost of eitr casts, and OnCrit and OnMyKill refund part of that cost within a
 * window. Register must run first to create the buff hashes and hook blocking. Siphon is ticked by
 * a patch on the player's UpdateFood.
 */
using HarmonyLib;
using UnityEngine;

namespace ZallaRex
{
    /// <summary>Everything the talents do at runtime, read from Progress.Current.</summary>
    internal static class TalentProcs
    {
        private static int _momentum;
        internal static int OverflowHash;

        internal static int SiphonHash;
        internal const float SiphonRange = 5f;
        internal const float OverflowQuiet = 10f;
        internal const float OverflowSeconds = 5f;
        private static float _lastHealText;

        internal static void Register()
        {
            _momentum = SkillEffects.Buff("arcane_momentum", "Arcane Momentum", "dmg_arcane");
            OverflowHash = SkillEffects.Buff("elemental_overflow", "Elemental Overflow", "dmg_arcane");
            SiphonHash = SkillEffects.Buff("eitr_siphon", "Eitr Siphon", "dmg_arcane");
            MovementSkills.Blocked.Add(OnBlocked);
        }

        private static Player Me { get { return Player.m_localPlayer; } }
        // One refund per cast, at most as much as was paid for the cast.
        private const float RefundWindow = 6f;
        private static float _castCost;
        private static bool _critPaid, _killPaid;
        /// <summary>
        /// Refunds pct percent of the last eitr cast's cost, capped at 100%, once per refund kind,
        /// within 6 s of the cast. For example, cost 30 at 20% gives 6 eitr.
        /// </summary>
        private static void Refund(float pct, ref bool paid)
        {
            if (pct <= 0 || paid || _castCost <= 0f || Time.time - _castTime > RefundWindow) return;
            paid = true;
            Me.AddEitr(_castCost * Mathf.Min(pct, 100f) / 100f);
        }

        private static bool On
        {
            get { return Me != null && !Me.IsDead() && Progress.Current != null; }
        }

        internal static void OnMyKill(Skills.SkillType skill)
        {
            if (!On) return;
            try
            {
                // Only kills made with a magic skill count toward the kill refund; the stamina
                // gain is a percentage of max stamina.
                if (MagicSchools.IsMagic(skill)) Refund(Talents.Stat("eitronkill"), ref _killPaid);
                float stam = Talents.Stat("staminaonkill");
                if (stam > 0) Me.AddStamina(Me.GetMaxStamina() * stam / 100f);
            }
            catch { }
        }

        internal static void OnMeleeHit(Character target, HitData hit)
        {
            if (!On || hit == null) return;
            // Only hits that use a melee skill and aren't flagged ranged trigger these talents.
            if (!SE_ZallaRex_Talents.IsMelee(hit.m_skill) || hit.m_ranged) return;
            try
            {
                float eitr = Talents.Stat("eitronmeleehit");
                if (eitr > 0) Me.AddEitr(eitr);
                float stam = Talents.Stat("staminaonhit");
                if (stam > 0) Me.AddStamina(stam);
                float heal = Talents.Stat("meleeheal");
                if (heal > 0)
                {
                    float healed = WeaponSkills.Dealt(target, hit) * heal / 100f;
                    // Healing is a percentage of the damage dealt. Amounts under 0.5 are ignored,
                    // and the heal text appears at most once per second.
                    if (healed >= 0.5f) Me.Heal(healed, Time.time - _lastHealText > 1f);
                    if (healed >= 0.5f) _lastHealText = Time.time;
                }
                // Each melee hit takes time off every non-passive skill's cooldown.
                float cdr = Talents.Stat("meleecdr");
                if (cdr > 0)
                    foreach (var s in Progress.Current.Skills) if (!s.IsPassive) s.ReduceCooldown(cdr);
            }
            catch { }
        }

        internal static void OnCrit(bool spell)
        {
            if (!On || !spell) return;
            try { Refund(Talents.Stat("eitroncrit"), ref _critPaid); } catch { }
        }

        private static float _lastSpell = -100f;
        private static float _castTime = -100f;

        internal static void OnCast(ZallarexSkill s, float cost)
        {
            if (!On || s == null) return;
            // Only eitr casts reset the refund state, so a cast of another cost type leaves the
            // previous eitr cast still open for a refund.
            if (s._costType == CostType.Eitr) { _castCost = cost; _castTime = Time.time; _critPaid = _killPaid = false; }
            try
            {
                if (!string.IsNullOrEmpty(s.School))
                {
                    float overflow = Talents.Stat("overflow");
                    // Overflow only triggers after 10 s without a school spell. Since _lastSpell
                    // updates on every school cast, steady casting never re-triggers it.
                    if (overflow > 0 && Time.time - _lastSpell >= OverflowQuiet)
                        SkillEffects.Apply(OverflowHash, OverflowSeconds, 1, 1, string.Format("Your spells deal {0:0}% more damage", overflow));
                    _lastSpell = Time.time;
                }

                float speed = Talents.Stat("castspeed");
                if (speed > 0) SkillEffects.Apply(_momentum, 3f, 1, 1,
                    string.Format("+{0:0}% movement speed", speed), speed);

                float chance = Talents.Stat("cdreset");
                // The chance is a percentage. The roll only happens when the skill's cooldown is
                // already running, and a success clears it.
                if (chance > 0 && !string.IsNullOrEmpty(s.School) && s.CooldownLeft > 0f && Random.value < chance / 100f)
                {
                    s.ResetCooldown();
                    Me.Message(MessageHud.MessageType.Center, "<color=#c9a8ff>Spell Echo!</color>");
                }
            }
            catch { }
        }

        private static void OnBlocked(bool parry, HitData hit, Character attacker, float blocked)
        {
            if (!On) return;
            float heal = Talents.Stat("blockheal");
            // Heals a percentage of the amount blocked, and also gives flat eitr per block.
            if (heal > 0 && blocked > 0) Me.Heal(blocked * heal / 100f, true);
            float eitr = Talents.Stat("eitronblock");
            if (eitr > 0) Me.AddEitr(eitr);
        }

        /// <summary>Grows with the number of enemies near the player.</summary>
        internal static void Siphon()
        {
            // Throttled to one tick per second by _siphonNext. The 1.5 s buff outlasts each tick,
            // so it stays up while enemies are within 5 m, and its stack count shows the number of
            // enemies.
            if (!On || Time.time < _siphonNext) return;
            _siphonNext = Time.time + 1f;
            float per = Talents.Stat("eitrsiphon");
            if (per <= 0f) return;
            int n = SkillEffects.CountEnemiesNear(Me.transform.position, SiphonRange);
            if (n <= 0) return;
            Me.AddEitr(per * n);
            var r = SkillEffects.Apply(SiphonHash, 1.5f, 0, 99,
                string.Format("+{0:0.#} Eitr per second from {1} nearby {2}", per * n, n, n == 1 ? "enemy" : "enemies"));
            if (r != null) r.Stacks = n;
        }
        private static float _siphonNext;
    }

    [HarmonyPatch(typeof(Player), "UpdateFood")]
    internal static class TalentProcsTickPatch
    {
        /// <summary>
        /// UpdateFood gives the periodic tick; other players' instances are ignored, and errors are
        /// swallowed.
        /// </summary>
        private static void Postfix(Player __instance)
        {
            if (__instance != Player.m_localPlayer) return;
            try { TalentProcs.Siphon(); } catch { }
        }
    }

}
