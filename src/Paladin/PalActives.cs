/*
 * Turns ability ids into effects for the local player. CanCast gates a cast on equipment and lance
 * state, then Cast sends each skill to a handler. The handler reads rank values, picks a target
 * under the crosshair and applies status effects, heals or damage. Hits that land after a visual,
 * such as the hammer drop, the sword fall or the shield flight, are queued through Later into
 * Pending. Tick must run each frame: it fires due actions, pulses Consecration zones once a
 * second, advances the other per-frame systems and refreshes the toggled aura. Pending, Zones,
 * ActiveAura and the aura timer persist across casts until Reset clears them.
 */
using System.Collections.Generic;
using HarmonyLib;
using SoftReferenceableAssets;
using TMPro;
using UnityEngine;

namespace ZallaRex.Paladin
{
    /// <summary>
    /// Active abilities cast through the skill registry: the hammer, Judgment, Avenger's Shield,
    /// heals, shields, Consecration zones and toggled auras, with their delayed hits run on the tick.
    /// </summary>
    public static class PalActives
    {
        /// <summary>
        /// Consecration adds zones here and Tick removes them once Time.time passes their Ends.
        /// </summary>
        private static readonly List<Zone> Zones = new List<Zone>();

        /// <summary>
        /// One Consecration area, fixed at the caster's position at cast time. Damage, base heal,
        /// heal multiplier, chop and tier are copied at cast, so later rank or multiplier changes
        /// do not alter a running zone.
        /// </summary>
        private sealed class Zone
        {
            public Vector3 Pos;
            /// <summary>
            /// Ends and Next are Time.time values; Next is when the following pulse is due.
            /// </summary>
            public float Radius, Dps, Heal, HealMult, Ends, Next;
            /// <summary>
            /// Chop and pickaxe damage dealt to objects on each pulse; zero or less turns object
            /// hits off.
            /// </summary>
            public float Chop;
            /// <summary>
            /// Becomes the hit's tool tier, clamped to 0..10 in HitObjects.
            /// </summary>
            public int Tier;
        }

        private sealed class Delayed
        {
            /// <summary>
            /// Absolute Time.time at or after which Tick runs Act.
            /// </summary>
            public float At;
            public System.Action Act;
        }

        /// <summary>
        /// Tick walks this backwards, so actions due on the same tick run newest first.
        /// </summary>
        private static readonly List<Delayed> Pending = new List<Delayed>();

        /// <summary>
        /// Reads Humanoid's non-public off-hand item field; used for the shield check and for
        /// Avenger's block power.
        /// </summary>
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> LeftItem =
            AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_leftItem");



        /// <summary>Id of the toggled aura, or null while none is on.</summary>
        public static string ActiveAura { get; private set; } = null;

        /// <summary>Spell-power key for the heal of Consecration zones.</summary>
        internal const string ConsecrationHealPower = "Paladin_ConsecrationHeal";

        /// <summary>
        /// Seconds between the hammer visual starting and its hit; passed to both the visual and
        /// Later so they stay in step.
        /// </summary>
        internal const float JusticeDrop = 0.55f;
        internal const float JudgmentDrop = 0.55f;
        /// <summary>
        /// Serves two roles: the height offset for Chest and the Judgment Blade visual, and the
        /// delay before that blade's hit.
        /// </summary>
        internal const float BladeRise = 0.3f;



        /// <summary>Runs the action on the tick once the delay has passed.</summary>
        private static void Later(float delay, System.Action a)
        {
            // Example: with delay 0.55 at Time.time 10.0, the action runs on the first Tick at or
            // after 10.55. Tick returns early while there is no local player, so queued actions
            // wait until one exists.
            Pending.Add(new Delayed { At = Time.time + delay, Act = a });
        }

        /// <summary>
        /// Seconds left until the next aura pulse; zero makes the next Tick pulse at once.
        /// </summary>
        private static float _auraTimer;

        /// <summary>Schedules an action to run after the delay.</summary>
        internal static void After(float delay, System.Action a) { Later(delay, a); }

        private static void Msg(string text)
        {
            // The null-conditional skips the message when there is no local player.
            Pal.Me?.Message(MessageHud.MessageType.Center, text);
        }



        /// <summary>
        /// Refusals for a dead or missing player, a busy lance or a flying lance return false with
        /// reason left null, so no message is shown. Holy Lance and Light's Hammer return before
        /// the flying check, so that check covers only the remaining skills.
        /// </summary>
        public static bool CanCast(string id, out string reason)
        {
            reason = null;
            Player me = Pal.Me;
            if (me == null || me.IsDead()) return false;

            // Avenger's Shield and Holy Shield both need a shield in the off hand, and this is
            // checked before any other rule.
            if (id == PalSkills.Avenger.Id || id == PalSkills.HolyShield.Id)
            {
                if (!HasShield(me))
                {
                    reason = "You need a shield equipped";
                    return false;
                }
            }
            // The lance decides entirely on its own, including the reason.
            if (id == PalSkills.HolyLance.Id) return PalLance.CanCast(me, out reason);
            if (id == PalSkills.LightsHammer.Id)
            {
                // Light's Hammer is refused silently while the lance is busy.
                if (PalLance.Busy) return false;
                return PalHammer.CanCast(me, out reason);
            }
            if (id == PalSkills.HolyWake.Id && !HasMeleeWeapon(me))
            {
                reason = "You need a melee weapon in hand";
                return false;
            }
            if (PalLance.Flying) return false;
            return true;
        }

        /// <summary>A melee weapon in hand, not the fists, a tool, magic or a ranged weapon.</summary>
        private static bool HasMeleeWeapon(Player p)
        {
            // Resolves to false for no weapon or for a weapon with no shared data.
            ItemDrop.ItemData weapon = p.GetCurrentWeapon();
            if (weapon == null || weapon.m_shared == null) return false;
            // Fists are detected by comparing shared item data with the unarmed weapon's.
            if (p.m_unarmedWeapon != null && weapon.m_shared == p.m_unarmedWeapon.m_itemData.m_shared) return false;
            switch (weapon.m_shared.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                    // Melee-typed items whose skill is a bow, crossbow, magic, pickaxe, fishing,
                    // unarmed or none are rejected.
                    switch (weapon.m_shared.m_skillType)
                    {
                        case Skills.SkillType.None:
                        case Skills.SkillType.Bows:
                        case Skills.SkillType.ElementalMagic:
                        case Skills.SkillType.BloodMagic:
                        case Skills.SkillType.Unarmed:
                        case Skills.SkillType.Pickaxes:
                        case Skills.SkillType.Crossbows:
                        case Skills.SkillType.Fishing:
                            return false;
                    }
                    // A weapon whose primary attack fires a projectile also counts as ranged.
                    if (weapon.m_shared.m_attack != null && weapon.m_shared.m_attack.m_attackType == Attack.AttackType.Projectile)
                        return false;
                    return true;
            }
            return false;
        }

        private static bool HasShield(Player p)
        {
            ItemDrop.ItemData left = LeftItem(p);
            // Other off-hand items, such as a torch, do not count; only the Shield item type
            // passes.
            return left != null && left.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield;
        }

        /// <summary>True for a hold-aimed ability whose decline is up to the caster.</summary>
        public static bool IsHeld(string id)
        {
            return id == PalSkills.HolyLance.Id;
        }

        /// <summary>Aims and releases through the registry, the deciding frame the caller's.</summary>
        public static void CastHeld(string id, System.Func<bool> held, System.Action<CastResult> done)
        {
            Player me = Pal.Me;
            PalSkill skill = PalSkills.Get(id);
            if (me == null || skill == null) { done?.Invoke(CastResult.Failed); return; }
            // An unranked skill is aimed at rank 1.
            int rank = Mathf.Max(1, skill.MyRank);
            // After a normal start, PalLance.Aim is responsible for invoking done; this method
            // only invokes it on failure.
            try { PalLance.Aim(me, rank, held, done); }
            catch (System.Exception e)
            {
                Pal.Warn(skill.Name + ": " + e);
                done?.Invoke(CastResult.Failed);
            }
        }

        /// <summary>
        /// Dispatches by skill to the handlers below and returns Failed for an unknown id, a
        /// missing player, a skill that matches no branch, or any exception, which is logged with
        /// the skill name.
        /// </summary>
        public static CastResult Cast(string id)
        {
            Player me = Pal.Me;
            if (me == null) return CastResult.Failed;
            PalSkill skill = PalSkills.Get(id);
            if (skill == null) return CastResult.Failed;
            // Rank is floored at 1, so every handler receives at least 1.
            int rank = Mathf.Max(1, skill.MyRank);
            try
            {
                if (skill == PalSkills.HolyStrike) return HolyStrike(me);
                if (skill == PalSkills.HolyShield) return HolyShieldCast(me);
                if (skill == PalSkills.LayOnHands) return LayOnHands(me, rank);
                if (skill == PalSkills.Consecration) return Consecration(me, rank);
                if (skill == PalSkills.DivineShield) return DivineShield(me, rank);
                // Any skill flagged Toggle that reaches this line goes to ToggleAura, so a toggled
                // skill tested further down never reaches its own branch.
                if (skill.Toggle) return ToggleAura(id);
                if (skill == PalSkills.Hammer) return Hammer(me, rank);
                if (skill == PalSkills.Judgment) return Judgment(me, rank);
                if (skill == PalSkills.Avenger) return Avenger(me, rank);
                if (skill == PalSkills.LightsHammer) return PalHammer.Swing(me, rank);
                if (skill == PalSkills.Wrath) return Wrath(me, rank);
                if (skill == PalSkills.Intervention) return Intervention(me, rank);
                if (skill == PalSkills.Protection) return DivineProtection(me, rank);
                if (skill == PalSkills.Beacon) return PalBeacon.Cast(me, rank);
                if (skill == PalSkills.JudgmentBlade) return JudgmentBlade(me, rank);
                if (skill == PalSkills.FallingSword) return FallingSword(me, rank);
                if (skill == PalSkills.HolyWake) return PalWake.Cast(me, rank);
                if (skill == PalSkills.Recovery) return PalBlessings.Recovery(me, rank);
                if (skill == PalSkills.Vitality) return PalBlessings.Vitality(me, rank);
                if (skill == PalSkills.Conquest) return PalBlessings.Conquest(me, rank);
                if (skill == PalSkills.Glory) return DivineGlory(me, rank);
            }
            catch (System.Exception e)
            {
                Pal.Warn(skill.Name + ": " + e);
                return CastResult.Failed;
            }
            return CastResult.Failed;
        }

        /// <summary>A point a little above the character's center.</summary>
        private static Vector3 Chest(Character c)
        {
            // Used as the start and end point of Avenger's shield flight.
            return c.GetCenterPoint() + Vector3.up * BladeRise;
        }



        private static CastResult HolyShieldCast(Player me)
        {
            if (!HasShield(me))
            {
                Msg("You need a shield equipped");
                return CastResult.Failed;
            }
            // The window is at least one second and the charges at least one; charges go in the
            // effect's int slot and the window in its float slot.
            float window = Mathf.Max(1f, PalConfig.HolyShieldWindow.Value);
            me.GetSEMan().AddStatusEffect(SE_PAL_HolyShield.Hash, true, Mathf.Max(1, PalConfig.HolyShieldCharges.Value), window);
            PalVisuals.ShieldGlow(me, window);
            return CastResult.Done;
        }

        private static CastResult HolyStrike(Player me)
        {
            float window = Mathf.Max(1f, PalConfig.HolyStrikeWindow.Value);
            // The strike effect gets no int data, only the window length.
            me.GetSEMan().AddStatusEffect(SE_PAL_HolyStrike.Hash, true, 0, window);
            PalVisuals.WeaponGlow(me, window);
            return CastResult.Done;
        }

        private static CastResult LayOnHands(Player me, int rank)
        {
            PalSkill skill = PalSkills.LayOnHands;
            // Falls back to the caster when no other player is under the crosshair within range.
            Character target = PalCombat.UnderCrosshair(skill.Get("range", rank), c => c is Player && c != me) ?? me;
            // Example: heal 100 with spell power 20 and multiplier 1.1 gives (100 + 20) × 1.1 =
            // 132.
            float amount = (skill.Get("heal", rank) + PalCombat.SpellPowerFor(skill.Id)) * PalCombat.HealMultiplier();
            PalCombat.Heal(target, amount);
            PalVisuals.Burst(target.transform.position, 1.1f);
            SpellSounds.Play("pal_holy_light", target.transform.position, 1f, 1f, 40f);
            return CastResult.Done;
        }

        private static CastResult Consecration(Player me, int rank)
        {
            PalSkill skill = PalSkills.Consecration;
            float radius = skill.Get("radius", rank);
            float duration = skill.Get("duration", rank);
            // The zone stays where the caster stood and does not follow them.
            Vector3 pos = me.transform.position;
            Zones.Add(new Zone
            {
                Pos = pos,
                Radius = radius,
                Dps = skill.Get("dps", rank),
                Heal = skill.Get("heal", rank),
                HealMult = PalCombat.HealMultiplier(),
                Ends = Time.time + duration,
                Next = Time.time + 0.5f,
                Chop = skill.Get("chop", rank),
                Tier = Mathf.RoundToInt(skill.Get("tier", rank)),
            });
            PalVisuals.Consecration(pos, radius, duration);
            return CastResult.Done;
        }

        private static CastResult DivineGlory(Player me, int rank)
        {
            PalSkill skill = PalSkills.Glory;
            // The heal is computed once and every living nearby party member receives the same
            // amount.
            float heal = (skill.Get("heal", rank) + PalCombat.SpellPowerFor(skill.Id)) * PalCombat.HealMultiplier();
            foreach (Player m in Party.MembersNear(me.transform.position, skill.Get("range", rank)))
            {
                if (m == null || m.IsDead()) continue;
                PalVisuals.LevelUp(m);
                PalCombat.Heal(m, heal);
                SpellSounds.Play("pal_divine_glory", m.transform.position, 0.9f, 1f, 45f);
            }
            PalVisuals.Burst(me.transform.position, 1.2f);
            return CastResult.Done;
        }

        private static CastResult DivineShield(Player me, int rank)
        {
            PalSkill skill = PalSkills.DivineShield;
            // Example: absorb 50, spell power 10, max eitr 200 at 10 % gives 50 + 10 + 20 = 80; a
            // Healing Light bonus of 25 raises it to 100.
            float absorb = (skill.Get("absorb", rank) + PalCombat.SpellPowerFor(skill.Id)
                + me.GetMaxEitr() * Mathf.Max(0f, PalConfig.ShieldEitrPercent.Value) / 100f)
                * (1f + PalSkills.HealingLight.Mine("bonus") / 100f);
            // Seconds are rounded and at least 1; they go in the int slot and the absorb amount in
            // the float slot.
            int seconds = Mathf.Max(1, Mathf.RoundToInt(skill.Get("duration", rank)));
            foreach (Player m in PalCombat.PlayersInRange(me.transform.position, skill.Get("range", rank)))
                m.GetSEMan().AddStatusEffect(PalEffectRegistry.ShieldHash, true, seconds, absorb);
            PalVisuals.Burst(me.transform.position, 1.6f);
            SpellSounds.Play("pal_divine_shield", me.transform.position, 1f, 1f, 40f);
            return CastResult.Done;
        }

        private static CastResult ToggleAura(string id)
        {
            // Casting the active aura again turns it off; casting a different aura replaces the
            // current one, since only one id is held.
            if (ActiveAura == id)
            {
                ActiveAura = null;
                Msg(PalSkills.Get(id).Name + ": off");
                return CastResult.ToggledOff;
            }
            ActiveAura = id;
            _auraTimer = 0f;                      // apply at once
            Msg(PalSkills.Get(id).Name + ": on");
            PalVisuals.Burst(Pal.Me.transform.position, 1.2f);
            // Any aura that is neither Devotion nor Retribution gets the restoration sound.
            SpellSounds.Play(id == PalSkills.Devotion?.Id ? "pal_aura_devotion"
                : id == PalSkills.Retribution?.Id ? "pal_aura_retribution" : "pal_aura_restoration",
                Pal.Me.transform.position, 0.9f, 1f, 40f);
            return CastResult.Done;
        }

        private static CastResult Hammer(Player me, int rank)
        {
            PalSkill skill = PalSkills.Hammer;
            // Range is floored at 5 metres whatever the config says.
            float range = Mathf.Max(5f, PalConfig.HammerRange.Value);
            Character target = PalCombat.UnderCrosshair(range, PalCombat.IsEnemy);
            if (target == null)
            {
                Msg("No enemy targeted");
                return CastResult.Failed;
            }
            PalVisuals.JusticeHammer(target, JusticeDrop);
            SpellSounds.Play("pal_hammer_throw", target.GetCenterPoint() + Vector3.up * 3f, 1f, 1f, 45f);
            float dmg = skill.Get("damage", rank);
            float stun = skill.Get("stun", rank);
            // The caster's position is captured at cast, so the stagger pushes away from where
            // they stood, not from where they are when the hammer lands.
            Vector3 casterAt = me.transform.position;
            Later(JusticeDrop, () =>
            {
                // The target can die or be destroyed during the drop; the Unity null check covers
                // a destroyed object.
                if (target == null || target.IsDead()) return;
                Vector3 from = target.GetCenterPoint() + Vector3.up * 3f;
                PalCombat.HolyPhysical(target, dmg, "blunt", 0f, from, 30f, 2f, "Paladin_HammerOfJustice");
                SpellSounds.Play("pal_hammer_stun", target.GetCenterPoint(), 1f, 1f, 50f);
                Vector3 d = target.transform.position - casterAt;
                d.y = 0f;
                // Uses a flat direction; if the target stands on the caster's spot it falls back
                // to world forward.
                target.Stagger(d.sqrMagnitude > 0.01f ? d.normalized : Vector3.forward);
                // Bosses are stunned too unless the config asks for stagger only.
                if (!target.IsBoss() || !PalConfig.StaggerBossesInsteadOfStun.Value)
                    target.GetSEMan().AddStatusEffect(SE_PAL_Stun.Hash, true, 0, stun);
            });
            return CastResult.Done;
        }

        private static CastResult Judgment(Player me, int rank)
        {
            PalSkill skill = PalSkills.Judgment;
            Character target = PalCombat.UnderCrosshair(Mathf.Max(5f, PalConfig.JudgmentRange.Value), PalCombat.IsEnemy);
            if (target == null)
            {
                Msg("No enemy targeted");
                return CastResult.Failed;
            }
            PalVisuals.JudgmentSword(target, JudgmentDrop);
            // Packs two values into one int: Example: taken 15.0 becomes 150 in the low four
            // digits, and a tag of 3 adds 30000, giving 30150.
            int taken = Mathf.Clamp(Mathf.RoundToInt(skill.Get("taken", rank) * 10f), 0, 9999)
                + SE_PAL_Judgment.Tag(ZNet.GetUID()) * 10000;
            // The heal and damage are fixed at cast, so spell power changes during the drop do not
            // affect them.
            float heal = (skill.Get("heal", rank) + ZallaRex.Mage.SpellPower.Current()
                * Mathf.Max(0f, PalConfig.JudgmentHealShare.Value) / 100f) * PalCombat.HealMultiplier();
            float dmg = skill.Get("damage", rank) + JudgmentPower();
            Vector3 casterAt = me.transform.position;
            Later(JudgmentDrop, () =>
            {
                if (target == null || target.IsDead()) return;
                target.GetSEMan().AddStatusEffect(SE_PAL_Judgment.Hash, true, taken, heal);
                PalVisuals.Sigil(target, PalConfig.JudgmentDuration.Value);
                SpellSounds.Play("pal_judgment", target.GetCenterPoint(), 1f, 1f, 45f);
                PalCombat.HolyDamage(target, dmg, casterAt, 0f, 1f, true, null);
                PalVisuals.Burst(target.GetCenterPoint(), 1.2f);
            });
            return CastResult.Done;
        }

        /// <summary>
        /// Judgment's bonus damage: the better of Attack Power and Spell Power, scaled by
        /// Judgment's spell-power share; attack tells whether Attack Power was the larger.
        /// </summary>
        internal static float JudgmentPower(out bool attack)
        {
            // Example: attack power 40 and spell power 30 give 40 × Judgment's share, with attack
            // set to true; on a tie spell power counts and attack is false.
            float strength = AttackPower.Current();
            float power = ZallaRex.Mage.SpellPower.Current();
            attack = strength > power;
            return Mathf.Max(strength, power) * ZallaRex.Mage.SpellPower.Share(PalSkills.Judgment.Id);
        }

        internal static float JudgmentPower()
        {
            bool attack;
            return JudgmentPower(out attack);
        }

        private static CastResult FallingSword(Player me, int rank)
        {
            PalSkill skill = PalSkills.FallingSword;
            Character target = PalCombat.UnderCrosshair(Mathf.Max(5f, skill.Get("range", rank)), PalCombat.IsEnemy);
            if (target == null) { Msg("No enemy targeted"); return CastResult.Failed; }
            // The rank's weapon value is a percentage of the weapon damage.
            float weapon = PalHammer.WeaponDamage(me) * skill.Get("weapon", rank) / 100f;
            PalFallingSword.Start(target, Mathf.Max(1f, skill.Get("duration", rank)), skill.Get("share", rank), weapon);
            return CastResult.Done;
        }

        private static CastResult JudgmentBlade(Player me, int rank)
        {
            PalSkill skill = PalSkills.JudgmentBlade;
            // Range is floored at 2 metres.
            Character target = PalCombat.UnderCrosshair(Mathf.Max(2f, skill.Get("range", rank)), PalCombat.IsEnemy);
            if (target == null)
            {
                Msg("No enemy targeted");
                return CastResult.Failed;
            }
            PalVisuals.JudgmentBlade(target, BladeRise, 1.0f);
            // Example: damage 60, weapon damage 50 at 40 %, spell power 10 gives 60 + 20 + 10 =
            // 90.
            float dmg = skill.Get("damage", rank) + PalHammer.WeaponDamage(me) * skill.Get("weapon", rank) / 100f
                + PalCombat.SpellPowerFor(skill.Id);
            // Splash is a percentage of the main hit; zero means no extra targets.
            float splash = Talents.Stat("bladesplash");
            List<Character> extra = new List<Character>();
            if (splash > 0f)
            {
                Vector3 at = target.transform.position;
                List<Character> near = new List<Character>();
                foreach (Character c in PalCombat.EnemiesInRange(at, 10f))
                    if (c != target && c != null && !c.IsDead()) near.Add(c);
                // Candidates within 10 m of the target's position at cast are sorted nearest
                // first, and at most two get a blade.
                near.Sort((a, b) => (a.transform.position - at).sqrMagnitude.CompareTo((b.transform.position - at).sqrMagnitude));
                for (int i = 0; i < near.Count && extra.Count < 2; i++)
                {
                    extra.Add(near[i]);
                    PalVisuals.JudgmentBlade(near[i], BladeRise, 0.5f);
                }
            }
            // Conviction gain is rounded and never negative.
            int gain = Mathf.Max(0, Mathf.RoundToInt(skill.Get("conviction", rank)));
            Later(BladeRise, () =>
            {
                // If the main target is gone when the blade lands, neither the conviction gain nor
                // the splash hits happen.
                if (target == null || target.IsDead()) return;
                PalCombat.HolyDamage(target, dmg, target.transform.position - Vector3.up);
                SpellSounds.Play("pal_judgment", target.GetCenterPoint(), 0.8f, 1.15f, 40f);
                PalVisuals.Burst(target.GetCenterPoint(), 1.8f);
                PalConviction.Gain(gain);
                foreach (Character c in extra)
                {
                    if (c == null || c.IsDead()) continue;
                    // Example: 90 damage with 50 % splash deals 45 to each extra target.
                    PalCombat.HolyDamage(c, dmg * splash / 100f, c.transform.position - Vector3.up, 0f, 0.5f);
                    PalVisuals.Burst(c.GetCenterPoint(), 0.9f);
                }
            });
            return CastResult.Done;
        }

        private static CastResult Avenger(Player me, int rank)
        {
            PalSkill skill = PalSkills.Avenger;
            if (!HasShield(me))
            {
                Msg("You need a shield equipped");
                return CastResult.Failed;
            }
            // Range is floored at 5 metres.
            float range = Mathf.Max(5f, PalConfig.AvengerRange.Value);
            Character first = PalCombat.UnderCrosshair(range, PalCombat.IsEnemy);
            if (first == null)
            {
                // Nobody targeted: still wave the shield in the crosshair's direction.
                Vector3 from = Chest(me);
                Vector3 at = PalCombat.AimPoint(range);
                // Clamps the aim point to range so the empty throw never flies farther than a
                // targeted one.
                if (Vector3.Distance(from, at) > range) at = from + (at - from).normalized * range;
                PalVisuals.ShieldFlight(me, new List<Vector3> { from, at, Chest(me) }, false);
                return CastResult.Done;
            }

            // At least one target, and talent bounces add to the configured count.
            int wanted = Mathf.Max(1, PalConfig.AvengerTargets.Value + Mathf.RoundToInt(Talents.Stat("avengerbounces")));
            List<Character> targets = new List<Character> { first };
            // Each hop takes the nearest enemy not yet hit within hop range (at least 2 m) of the
            // last target, and the chain stops early when none is left.
            while (targets.Count < wanted)
            {
                Character last = targets[targets.Count - 1];
                Character next = null;
                float best = float.MaxValue;
                foreach (Character c in PalCombat.EnemiesInRange(last.transform.position, Mathf.Max(2f, PalConfig.AvengerHop.Value)))
                {
                    if (targets.Contains(c)) continue;
                    float d = Vector3.Distance(c.transform.position, last.transform.position);
                    if (d < best) { best = d; next = c; }
                }
                if (next == null) break;
                targets.Add(next);
            }

            // HasShield has already passed, so the off-hand item exists here.
            float block = LeftItem(me).GetBlockPower(me.GetSkillFactor(Skills.SkillType.Blocking))
                * (1f + PalSkills.ShieldOfFaith.Mine("block") / 100f);
            float dmg = skill.Get("damage", rank);
            Vector3 here = Chest(me);
            List<Vector3> path = new List<Vector3> { here };
            float travel = 0f;
            Vector3 previous = here;
            foreach (Character target in targets)
            {
                Vector3 to = target.GetCenterPoint();
                // Hit times add up at 35 units per second along the path. Example: legs of 7 m and
                // then 14 m land hits at 0.2 s and 0.6 s.
                travel += Vector3.Distance(previous, to) / 35f;
                // Per-iteration copies so each queued hit keeps its own target and start point.
                Character hit = target;
                Vector3 hitFrom = previous;
                Later(travel, () =>
                {
                    if (hit == null || hit.IsDead()) return;
                    PalCombat.HolyPhysical(hit, dmg, "blunt", block, hitFrom, 20f, 2f, "Paladin_AvengersShield");
                    Vector3 dir = hit.transform.position - hitFrom;
                    dir.y = 0f;
                    hit.Stagger(dir.sqrMagnitude > 0.01f ? dir.normalized : Vector3.forward);
                });
                path.Add(to);
                previous = to;
            }
            // The flight path ends back at the caster.
            path.Add(Chest(me));
            PalVisuals.ShieldFlight(me, path, true);
            return CastResult.Done;
        }

        private static CastResult Wrath(Player me, int rank)
        {
            PalSkill skill = PalSkills.Wrath;
            float duration = skill.Get("duration", rank);
            // Power and holy are packed into the effect's single int slot.
            me.GetSEMan().AddStatusEffect(SE_PAL_Wrath.Hash, true,
                SE_PAL_Wrath.Pack(skill.Get("power", rank), skill.Get("holy", rank)), duration);
            PalVisuals.Wings(me, duration);
            SpellSounds.Play("pal_wings", me.transform.position, 1f, 1f, 45f);
            PalVisuals.Burst(me.transform.position, 1.8f);
            if (Talents.Stat("wrathfill") > 0f) PalConviction.Fill();
            return CastResult.Done;
        }

        /// <summary>Divine Protection: a damage reduction on the caster for the skill's duration.</summary>
        private static CastResult DivineProtection(Player me, int rank)
        {
            PalSkill skill = PalSkills.Protection;
            float duration = Mathf.Max(1f, skill.Get("duration", rank));
            // Reduction is held between 1 and 95 percent.
            int pct = Mathf.Clamp(Mathf.RoundToInt(skill.Get("reduction", rank)), 1, 95);
            me.GetSEMan().AddStatusEffect(SE_PAL_Protection.Hash, true, pct, duration);
            PalVisuals.Burst(me.transform.position, 1.4f);
            SpellSounds.Play("pal_divine_shield", me.transform.position, 1f, 1f, 40f);
            return CastResult.Done;
        }

        /// <summary>Divine Intervention pillar: the players near the caster get the saved share.</summary>
        private static CastResult Intervention(Player me, int rank)
        {
            PalSkill skill = PalSkills.Intervention;
            float duration = skill.Get("duration", rank);
            // Example: saved 40 with heal multiplier 1.2 gives 48; the result is held between 1
            // and 100.
            int pct = Mathf.Clamp(Mathf.RoundToInt(skill.Get("saved", rank) * PalCombat.HealMultiplier()), 1, 100);
            foreach (Player m in PalCombat.PlayersInRange(me.transform.position, skill.Get("range", rank)))
                m.GetSEMan().AddStatusEffect(SE_PAL_Intervention.Hash, true, pct, duration);
            PalVisuals.Pillar(me.transform.position, duration);
            SpellSounds.Play("pal_pillar", me.transform.position, 1f, 1f, 50f);
            return CastResult.Done;
        }



        internal static void Tick(float dt)
        {
            Player me = Pal.Me;
            if (me == null) return;

            // The backwards loop keeps RemoveAt from shifting entries not yet visited. Actions
            // queued while this runs are appended past i and wait for the next tick. One failing
            // action only logs its message, and the rest still run.
            for (int i = Pending.Count - 1; i >= 0; i--)
            {
                if (Time.time < Pending[i].At) continue;
                System.Action act = Pending[i].Act;
                Pending.RemoveAt(i);
                try { act(); } catch (System.Exception e) { Pal.Warn(e.Message); }
            }

            for (int i = Zones.Count - 1; i >= 0; i--)
            {
                Zone z = Zones[i];
                // An expired zone is dropped before it can pulse again.
                if (Time.time > z.Ends) { Zones.RemoveAt(i); continue; }
                if (Time.time < z.Next) continue;
                // Adding to Next keeps a fixed schedule; after a stall of several seconds the zone
                // pulses once per tick until it catches up.
                z.Next += 1f;

                // Only enemies within 4 metres vertically of the zone's centre are burned, so
                // things above or below the disc are spared.
                foreach (Character c in PalCombat.EnemiesInRange(z.Pos, z.Radius))
                    if (Mathf.Abs(c.transform.position.y - z.Pos.y) < 4f)
                        PalCombat.HolyDamage(c, z.Dps, z.Pos, 0f, 1f, true, "Paladin_Consecration");

                // The heal spell power is read on each pulse, while the multiplier stays as
                // captured at cast; only injured players are healed, with no floating text.
                float heal = (z.Heal + PalCombat.SpellPowerFor(ConsecrationHealPower)) * z.HealMult;
                if (heal > 0f)
                    foreach (Player p in PalCombat.PlayersInRange(z.Pos, z.Radius))
                        if (p.GetHealth() < p.GetMaxHealth()) PalCombat.Heal(p, heal, showText: false);

                if (z.Chop > 0f) HitObjects(me, z);
            }

            // These systems run even when no delayed action or zone exists, but only while a local
            // player is present.
            HolyFire.Tick(dt);
            PalCombat.TickEchoes();
            PalFallingSword.Tick();
            PalLance.CheckWater(me);
            PalWake.Tick();
            TickAura(me, dt);
        }

        /// <summary>
        /// The toggled aura, applied to the players in range every second while it is on. It stops
        /// when the caster dies or no longer holds a rank in it. Range and strength pick up Aura
        /// Mastery and the talents.
        /// </summary>
        private static void TickAura(Player me, float dt)
        {
            if (ActiveAura == null) return;
            PalSkill skill = PalSkills.Get(ActiveAura);
            // An unknown id or a rank of zero turns the aura off, just as the caster's death does.
            int rank = skill != null ? skill.MyRank : 0;
            if (rank <= 0 || me.IsDead()) { ActiveAura = null; return; }
            _auraTimer -= dt;
            if (_auraTimer > 0f) return;
            // The aura pulses once a second but its effect lasts three, so it lapses within three
            // seconds after stopping.
            _auraTimer = 1f;
            // Example: Aura Mastery strength 10 plus talent 5 gives power 1.15.
            float power = 1f + (PalSkills.AuraMastery.Mine("strength") + Talents.Stat("aurastrength")) / 100f;
            float range = skill.Get("range", rank) + PalSkills.AuraMastery.Mine("range") + Talents.Stat("aurarange");
            int hash; int data;
            if (skill == PalSkills.Devotion)
            {
                hash = SE_PAL_Devotion.Hash;
                // Example: armor 12 at power 1.15 gives 138; the value is at least 1.
                data = Mathf.Max(1, Mathf.RoundToInt(skill.Get("armor", rank) * power * 10f));
            }
            else if (skill == PalSkills.Restoration)
            {
                hash = SE_PAL_Restoration.Hash;
                data = SE_PAL_Restoration.Pack(
                    skill.Get("heal", rank) * power * PalCombat.HealMultiplier(),
                    skill.Get("eitr", rank) * power);
            }
            else
            {
                hash = SE_PAL_Retribution.Hash;
                data = SE_PAL_Retribution.Pack(skill.Get("bonus", rank) * power, skill.Get("reflect", rank) * power);
            }
            foreach (Player p in PalCombat.PlayersInRange(me.transform.position, range))
                p.GetSEMan().AddStatusEffect(hash, true, data, 3f);
        }

        /// <summary>
        /// Built on first use, then reused.
        /// </summary>
        private static int _objectMask;
        /// <summary>
        /// A shared buffer, so at most 256 colliders are considered per zone pulse.
        /// </summary>
        private static readonly Collider[] Overlaps = new Collider[256];
        private static readonly HashSet<IDestructible> HitThisTick = new HashSet<IDestructible>();

        /// <summary>
        /// Consecration chopping wood and breaking rock inside its radius, each object hit once per
        /// tick; characters and building pieces are skipped.
        /// </summary>
        private static void HitObjects(Player me, Zone z)
        {
            if (_objectMask == 0)
                _objectMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece_nonsolid");
            int n = Physics.OverlapSphereNonAlloc(z.Pos, z.Radius, Overlaps, _objectMask, QueryTriggerInteraction.Ignore);
            HitThisTick.Clear();
            for (int i = 0; i < n; i++)
            {
                Collider col = Overlaps[i];
                if (col == null) continue;
                // Looking in parents maps all of one object's colliders to a single destructible,
                // which HitThisTick then counts once.
                IDestructible d = col.GetComponentInParent<IDestructible>();
                if (d == null || d is Character || d is WearNTear) continue;
                if (!HitThisTick.Add(d)) continue;

                Vector3 closest = ClosestPoint(col, z.Pos);
                Vector3 dir = closest - z.Pos;
                dir.y = 0f;
                // The test uses horizontal distance from the collider's closest point, so large
                // objects reaching into the zone are hit.
                if (dir.magnitude > z.Radius) continue;
                HitData hit = new HitData
                {
                    m_point = closest,
                    m_dir = dir.sqrMagnitude > 0.01f ? dir.normalized : Vector3.forward,
                    m_hitCollider = col,
                    m_toolTier = (short)Mathf.Clamp(z.Tier, 0, 10),
                    m_skill = Skills.SkillType.None,
                    m_pushForce = 0f,
                };
                // The same value feeds both chop and pickaxe, so trees and rock take equal damage.
                hit.m_damage.m_chop = z.Chop;
                hit.m_damage.m_pickaxe = z.Chop;
                hit.SetAttacker(me);
                // An exception from one object does not stop the remaining objects from being hit.
                try { d.Damage(hit); }
                catch { }
            }
        }

        /// <summary>Exact where it can be asked, a surface point everywhere else.</summary>
        private static Vector3 ClosestPoint(Collider col, Vector3 to)
        {
            // Collider.ClosestPoint only supports box, sphere, capsule and convex mesh colliders;
            // other colliders fall back to their bounding box.
            if (col is BoxCollider || col is SphereCollider || col is CapsuleCollider
                || (col is MeshCollider && ((MeshCollider)col).convex))
                return col.ClosestPoint(to);
            return col.bounds.ClosestPoint(to);
        }

        internal static void Reset()
        {
            // Queued actions and zones are dropped without running.
            Pending.Clear();
            Zones.Clear();
            ActiveAura = null;
            _auraTimer = 0f;
            PalFallingSword.Reset();
            PalWake.Reset();
        }

        public static void ClearAura()
        {
            // Only the id is cleared; the aura timer keeps its value.
            ActiveAura = null;
        }
    }
}
