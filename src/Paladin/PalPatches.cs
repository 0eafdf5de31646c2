/*
 * Hooks the game's combat, blocking, food, AI, death and movement methods through Harmony, so the
 * Paladin's abilities change how the local player deals, blocks and survives damage. Apply patches
 * each target on its own; a missing method or a failed patch only logs a warning, and the other
 * hooks still go in. Most hooks first check that the character is the local player, and many also
 * require Pal.Active. The block hooks share static fields: BlockPrefix records parry and blockable
 * damage, BlockPowerPostfix acts only while _localBlocking is set, and BlockPostfix reads the
 * recorded values and then clears the flag.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace ZallaRex.Paladin
{
    public static class PalPatches
    {
        /// <summary>
        /// Delegates that read private game fields, built once when the class initializes so each
        /// hook call skips the reflection lookup.
        /// </summary>
        private static readonly AccessTools.FieldRef<SEMan, Character> SEManCharacter =
            AccessTools.FieldRefAccess<SEMan, Character>("m_character");
        private static readonly AccessTools.FieldRef<Humanoid, float> BlockTimer =
            AccessTools.FieldRefAccess<Humanoid, float>("m_blockTimer");
        private static readonly AccessTools.FieldRef<BaseAI, Character> AICharacter =
            AccessTools.FieldRefAccess<BaseAI, Character>("m_character");
        /// <summary>
        /// Either method may be null if the lookup fails; StunPrefix calls them with ?.Invoke, so a
        /// missing one is skipped rather than throwing.
        /// </summary>
        private static readonly MethodInfo StopMoving = AccessTools.Method(typeof(BaseAI), "StopMoving");
        private static readonly MethodInfo SetMoveDir = AccessTools.Method(typeof(Character), "SetMoveDir");

        public static void Apply(Harmony h)
        {
            Try(h, "damage bonuses", AccessTools.Method(typeof(Character), "Damage"), prefix: "DamagePrefix");
            Try(h, "block", AccessTools.Method(typeof(Humanoid), "BlockAttack"),
                prefix: "BlockPrefix", postfix: "BlockPostfix", transpiler: "ParryTranspiler");
            Try(h, "block power", AccessTools.Method(typeof(ItemDrop.ItemData), "GetBlockPower", new Type[] { typeof(int), typeof(float) }), postfix: "BlockPowerPostfix");
            Try(h, "block stamina", AccessTools.Method(typeof(SEMan), "ModifyBlockStaminaUsage"), postfix: "BlockStaminaPostfix");
            Try(h, "max health/eitr", AccessTools.Method(typeof(Player), "GetTotalFoodValue"), postfix: "FoodPostfix");
            Try(h, "tick", AccessTools.Method(typeof(Player), "UpdateFood"), postfix: "TickPostfix");
            Try(h, "stun", AccessTools.Method(typeof(MonsterAI), "UpdateAI"), prefix: "StunPrefix");
            Try(h, "stun (animals)", AccessTools.Method(typeof(AnimalAI), "UpdateAI"), prefix: "StunPrefix");
            // Character.Damage gets a second, separate prefix here; Harmony keeps both, so
            // DamagePrefix and JudgmentHealPrefix each run on every damage call.
            Try(h, "judgment heal", AccessTools.Method(typeof(Character), "Damage"), prefix: "JudgmentHealPrefix");

            try
            {
                // Patched directly rather than through Try so the prefix gets Priority.First and
                // runs ahead of other prefixes on OnDeath, where it can cancel the death.
                MethodInfo od = AccessTools.Method(typeof(Player), "OnDeath");
                if (od == null) Pal.Warn("can't find the game code for divine intervention; that part of the Paladin won't work.");
                else h.Patch(od, prefix: new HarmonyMethod(typeof(PalPatches), "InterventionDeathPrefix") { priority = Priority.First });
            }
            catch (Exception ex) { Pal.Warn("patching divine intervention failed: " + ex.Message); }

            // Pairs with the OnDeath prefix: for a short time after a rescue, this cancels further
            // damage to the local player.
            Try(h, "divine intervention grace", AccessTools.Method(typeof(Character), "ApplyDamage"), prefix: "InterventionGracePrefix");
            Try(h, "holy lance flight", AccessTools.Method(typeof(Character), "UpdateWalking"), postfix: "WalkPostfix");
            Try(h, "holy lance fall damage", AccessTools.Method(typeof(SEMan), "ModifyFallDamage"), postfix: "FallPostfix");
            Try(h, "holy lance protection", AccessTools.Method(typeof(Character), "RPC_Damage"), prefix: "IncomingPrefix");
            Try(h, "light's hammer timing", AccessTools.Method(typeof(Humanoid), "OnAttackTrigger"), prefix: "AttackTriggerPrefix");
            Try(h, "network", AccessTools.Method(typeof(Game), "Start"), postfix: "GameStartPostfix");
            Try(h, "status effects", AccessTools.Method(typeof(ObjectDB), "Awake"), postfix: "ObjectDBPostfix");
            // The same postfix also runs after CopyOtherDB, so the effects are registered in a
            // database filled by copying; the postfix ignores databases that have no items.
            Try(h, "status effects (copy)", AccessTools.Method(typeof(ObjectDB), "CopyOtherDB"), postfix: "ObjectDBPostfix");
        }

        /// <summary>
        /// Resolves each hook by name on PalPatches and passes null for any kind not given. A null
        /// original or an exception from Patch only produces a warning that uses the label in what.
        /// </summary>
        private static void Try(Harmony h, string what, MethodBase original, string prefix = null, string postfix = null, string transpiler = null)
        {
            if (original == null) { Pal.Warn("can't find the game code for " + what + "; that part of the Paladin won't work."); return; }
            try
            {
                h.Patch(original,
                    prefix: prefix != null ? new HarmonyMethod(typeof(PalPatches), prefix) : null,
                    postfix: postfix != null ? new HarmonyMethod(typeof(PalPatches), postfix) : null,
                    transpiler: transpiler != null ? new HarmonyMethod(typeof(PalPatches), transpiler) : null);
            }
            catch (Exception ex) { Pal.Warn("patching " + what + " failed: " + ex.Message); }
        }

        /// <summary>
        /// The three extra weapon skills count as melee only while ZallarexSkills.On is set.
        /// </summary>
        private static bool IsMelee(Skills.SkillType s) =>
            s == Skills.SkillType.Axes || s == Skills.SkillType.Swords || s == Skills.SkillType.Clubs
            || s == Skills.SkillType.Polearms || s == Skills.SkillType.Spears || s == Skills.SkillType.Unarmed
            || s == Skills.SkillType.Knives || (ZallarexSkills.On && (s == WeaponSkills.Greatswords || s == WeaponSkills.Battleaxes || s == WeaponSkills.Sledges));

        // ----- damage: Wrath, Retribution, Holy Strike, Blessed Weapon, Searing, Undead -----

        private static void DamagePrefix(Character __instance, HitData __0)
        {
            // Only hits dealt by the local player to another character are changed, and
            // damage-over-time hits are skipped. Steps go in order: Wrath multiplies everything,
            // then melee-only bonuses, then flat holy damage for non-spell hits, then exposure and
            // Undead Bane multipliers, and finally Eitr gain.
            var hit = __0;
            try
            {
                if (hit == null || __instance == null || PalCombat.DealingDot) return;
                Player me = Player.m_localPlayer;
                if (me == null || __instance == me || hit.GetAttacker() != me) return;
                bool spell = PalCombat.DealingSpell;
                bool active = Pal.Active;
                SEMan se = me.GetSEMan();
                float flat = 0f;
                // For a spell hit, holyRaw starts from the holy amount the caller stored before
                // dealing damage; Reflect, for example, stores the scaled damage there.
                float holyRaw = spell ? PalCombat.PendingHolyRaw : 0f;
                bool echo = false;

                // Wrath
                if (se.GetStatusEffect(SE_PAL_Wrath.Hash) is SE_PAL_Wrath wrath && wrath.Power > 0f)
                    hit.m_damage.Modify(1f + wrath.Power / 100f);

                // The melee branch needs a non-spell, non-ranged hit with a melee skill while the
                // Paladin is active; each such hit also gains conviction.
                if (!spell && active && IsMelee(hit.m_skill) && !hit.m_ranged)
                {
                    PalConviction.OnMeleeHit(me); // conviction is gained on every melee hit

                    if (se.HaveStatusEffect(SE_PAL_HolyStrike.Hash))
                    {
                        var s = PalSkills.HolyStrike;
                        // Holy Strike adds a share of the physical damage. Example: 100 physical
                        // damage and a bonus of 30 give 30 plus spell power, which is then passed
                        // through Holy.Scaled for this target. The heal uses the unscaled amount,
                        // and the effect is removed, so only one physical hit uses it.
                        float phys = hit.m_damage.m_blunt + hit.m_damage.m_slash + hit.m_damage.m_pierce;
                        if (phys > 0f)
                        {
                            float holy = phys * s.Mine("bonus") / 100f + PalCombat.SpellPowerFor(s.Id);
                            float holyRes = Holy.Scaled(__instance, holy);
                            hit.m_damage.m_damage += holyRes; holyRaw += holyRes;
                            PalCombat.Heal(me, holy * s.Mine("heal") / 100f * PalCombat.HealMultiplier(), true);
                            se.RemoveStatusEffect(SE_PAL_HolyStrike.Hash, true);
                            PalVisuals.WeaponGlowEnd(me, hit.m_point);

                            // Smite: spend conviction to echo this hit
                            int smite = Mathf.RoundToInt(Talents.Stat("smite"));
                            if (smite > 0)
                            {
                                // Example: smite 2 costs 4 conviction, and smite 5 or more costs
                                // 1. The echo only happens if the points are there and Spend takes
                                // the full cost.
                                int cost = Mathf.Max(1, 6 - smite);
                                if (PalConviction.Points >= cost && PalConviction.Spend(cost) == cost) echo = true;
                            }
                        }
                    }

                    float blessed = PalSkills.Blessed.Mine("bonus");
                    // Holy Strike's addition went into m_damage, which is not part of this
                    // blunt+slash+pierce sum, so Blessed is computed from the same physical
                    // damage.
                    if (hit.m_damage.m_blunt + hit.m_damage.m_slash + hit.m_damage.m_pierce > 0f && blessed > 0f)
                    {
                        float add = (hit.m_damage.m_blunt + hit.m_damage.m_slash + hit.m_damage.m_pierce) * blessed / 100f;
                        float add2 = Holy.Scaled(__instance, add);
                        hit.m_damage.m_damage += add2; holyRaw += add2;
                    }

                    // The clone is taken after the holy additions, so the echo at 0.35 includes
                    // them.
                    if (echo) PalCombat.EchoHit(__instance, hit.Clone(), 0.35f);
                }
                if (!spell)
                {
                    // total already includes the Wrath multiplier and any holy damage added above.
                    // Example: a total of 200 with Retribution 10% and Wrath holy 5% gives a flat
                    // 30 before Holy.Scaled.
                    float total = hit.GetTotalDamage();
                    if (se.GetStatusEffect(SE_PAL_Retribution.Hash) is SE_PAL_Retribution ret && ret.BonusPercent > 0f) flat += total * ret.BonusPercent / 100f;
                    if (se.GetStatusEffect(SE_PAL_Wrath.Hash) is SE_PAL_Wrath wr && wr.Holy > 0f) flat += total * wr.Holy / 100f;
                    if (flat > 0f) { float flat2 = Holy.Scaled(__instance, flat); hit.m_damage.m_damage += flat2; holyRaw += flat2; }
                }

                // Without an active Paladin, Wrath and Retribution still apply, because they come
                // from status effects, but the steps below are skipped.
                if (!active) return;

                // Recorded before the exposure and Undead Bane multipliers, so the recorded figure
                // excludes them.
                PalFallingSword.Record(hit.GetTotalDamage());
                float expose = PalLance.ExposedBonus(__instance);
                // ApplyModifier scales every damage type on the hit, including the holy damage
                // added above.
                if (expose > 0f) hit.ApplyModifier(1f + expose / 100f);

                // Searing Retribution
                if (flat > 0f) PalCombat.Searing(__instance, flat);

                // Undead Bane
                if (PalCombat.IsUndead(__instance))
                {
                    float bane = PalSkills.UndeadBane.Mine("bonus");
                    if (bane > 0f) hit.ApplyModifier(1f + bane / 100f);
                }

                // Holy Power: gain Eitr from holy damage
                float hp = PalSkills.HolyPower.Mine("eitr");
                if (hp > 0f)
                {
                    // A non-spell hit counts the larger of the tracked holy damage and the hit's
                    // generic damage. Example: Holy Power 10 and 40 holy damage give 4 Eitr.
                    float h = spell ? holyRaw : Mathf.Max(holyRaw, hit.m_damage.m_damage);
                    if (h > 0f) me.AddEitr(h * hp / 100f);
                }
            }
            catch (Exception ex) { Pal.Warn("damage: " + ex.Message); }
        }

        // ----- shared: reflection -----

        internal static void Reflect(Character from, Character attacker, float amount)
        {
            // Deals the amount as plain generic damage from 'from' to 'attacker'. DealingSpell
            // makes DamagePrefix skip the melee and flat bonuses, and PendingHolyRaw lets Holy
            // Power count the damage; DamagePrefix acts only when 'from' is the local player. The
            // finally block resets both flags even if Damage throws.
            if (from == null || attacker == null || attacker.IsDead() || amount <= 0f) return;
            var hit = new HitData();
            float dealt = Holy.Scaled(attacker, amount);
            if (dealt <= 0f) return;
            hit.m_damage.m_damage = dealt;
            hit.m_point = attacker.GetCenterPoint();
            Vector3 d = attacker.transform.position - from.transform.position; d.y = 0f;
            // If the two are within about 0.1 m horizontally, normalizing would be unstable, so
            // the direction falls back to forward.
            hit.m_dir = d.sqrMagnitude > 0.01f ? d.normalized : Vector3.forward;
            hit.m_pushForce = 0f; hit.m_staggerMultiplier = .5f; hit.m_ranged = true;
            hit.SetAttacker(from);
            PalCombat.DealingSpell = true;
            PalCombat.PendingHolyRaw = dealt;
            try { attacker.Damage(hit); } catch { }
            finally { PalCombat.DealingSpell = false; PalCombat.PendingHolyRaw = 0f; }
            if (from == Pal.Me)
            {
                // Searing receives the unscaled amount, not the dealt damage.
                PalCombat.Searing(attacker, amount);
                // Reflected Wrath builds Conviction (cooldown)
                if (Talents.Stat("reflectconviction") > 0f && Time.time >= _reflectGainAt)
                {
                    // Limits the conviction gain from reflection to once every 2 seconds.
                    _reflectGainAt = Time.time + 2f;
                    PalConviction.Gain(Mathf.RoundToInt(Talents.Stat("reflectconviction")));
                }
            }
        }

        /// <summary>
        /// Starts at 0, so the first reflection in a session can gain conviction.
        /// </summary>
        private static float _reflectGainAt;

        // ----- blocking / parry -----

        // The parry window lengthens with Shield of Faith's parry value; other parry bonuses stack on top,
        // and the whole is capped.
        internal static float ParryWindow(Humanoid h)          { return Mathf.Min(ParryWindowRaw(h), Parry.CapSeconds); }
        /// <summary>
        /// Shield of Faith's value replaces the 0.25 base only when it is larger. Example: parry
        /// 0.4 and a bonus of 0.1 give 0.5, which ParryWindow then caps at Parry.CapSeconds. Other
        /// characters always get the base plus the bonus.
        /// </summary>
        internal static float ParryWindowRaw(Humanoid h)
        {
            if (h != null && h == Player.m_localPlayer && Pal.Active)
            {
                float w = PalSkills.ShieldOfFaith.Mine("parry");
                if (w > .25f) return w + CombatBonuses.ParryWindowBonus(h);
            }
            return .25f + CombatBonuses.ParryWindowBonus(h);
        }

        /// <summary>
        /// State carried from BlockPrefix to the later block hooks within one BlockAttack call on
        /// the local player.
        /// </summary>
        private static bool _localBlocking, _parry;
        private static float _blockable;

        private static void BlockPrefix(Humanoid __instance, HitData __0)
        {
            var hit = __0;
            // Set before the try block, so non-local blocks clear the flag and the later hooks do
            // nothing for them.
            _localBlocking = __instance != null && __instance == Player.m_localPlayer;
            if (!_localBlocking) return;
            try
            {
                float t = BlockTimer.Invoke(__instance);
                // A parry is a block whose timer is non-negative and still inside the window. The
                // blockable damage is read here, before the game changes the hit.
                _parry = t >= 0f && t < ParryWindow(__instance);
                _blockable = hit != null ? hit.GetTotalBlockableDamage() : 0f;
            }
            catch { _parry = false; _blockable = 0f; }
        }

        /// <summary>
        /// __1 is BlockAttack's attacker argument. The flag is cleared first, so BlockPowerPostfix
        /// does nothing outside a block. Failed blocks, dead attackers and player attackers get no
        /// reflection, Holy Shield or Vengeance.
        /// </summary>
        private static void BlockPostfix(Humanoid __instance, Character __1, bool __result)
        {
            Character attacker = __1;
            bool wasBlocking = _localBlocking;
            _localBlocking = false;
            if (!wasBlocking || !__result || attacker == null || attacker.IsDead() || attacker is Player) return;
            if (_blockable <= 0f) return;
            try
            {
                Player me = Player.m_localPlayer;

                // Retribution: blocked damage is reflected
                if (me.GetSEMan().GetStatusEffect(SE_PAL_Retribution.Hash) is SE_PAL_Retribution ret && ret.ReflectPercent > 0f)
                    Reflect(me, attacker, _blockable * ret.ReflectPercent / 100f);

                // Holy Shield
                if (Pal.Active && me.GetSEMan().HaveStatusEffect(SE_PAL_HolyShield.Hash))
                {
                    var s = PalSkills.HolyShield;
                    // A parry doubles the shield damage. If Use reports that no charges remain,
                    // the effect is removed below.
                    float amount = (s.Mine("damage") + PalCombat.SpellPowerFor(s.Id)) * (_parry ? 2f : 1f);
                    var sh = me.GetSEMan().GetStatusEffect(SE_PAL_HolyShield.Hash) as SE_PAL_HolyShield;
                    bool charges = sh != null && sh.Use();
                    PalCombat.HolyDamage(attacker, amount, me.transform.position, _parry ? 20f : 5f, _parry ? 2f : 1f, true, null);
                    if (!charges)
                    {
                        me.GetSEMan().RemoveStatusEffect(SE_PAL_HolyShield.Hash, true);
                        PalVisuals.ShieldGlowEnd(me, attacker.GetCenterPoint());
                    }
                    else PalVisuals.Burst(attacker.GetCenterPoint(), .4f);
                }

                // Vengeance
                float vp = Pal.Active ? PalSkills.Vengeance.Mine("pct") + Talents.Stat("vengeance") : 0f;
                if (vp <= 0f) return;
                if (Vector3.Distance(me.transform.position, attacker.transform.position) > PalConfig.VengeanceRange.Value) return;
                // Example: 100 blockable damage, vp 15 and a parry give 30 blunt damage, and the
                // parry also staggers the attacker.
                float dmg = _blockable * vp / 100f * (_parry ? 2f : 1f);
                PalCombat.HolyPhysical(attacker, dmg, "blunt", 0f, me.transform.position, _parry ? 20f : 5f, _parry ? 2f : 1f, null);
                if (_parry)
                {
                    Vector3 dir = attacker.transform.position - me.transform.position; dir.y = 0f;
                    attacker.Stagger(dir.sqrMagnitude > .01f ? dir.normalized : Vector3.forward);
                }
                PalVisuals.Burst(attacker.GetCenterPoint(), _parry ? .9f : .5f);
            }
            catch (Exception ex) { Pal.Warn("vengeance: " + ex.Message); }
        }

        // the vanilla parry window lives in Humanoid.BlockAttack as a literal; Shield of Faith swaps that literal for ParryWindow()
        private static IEnumerable<CodeInstruction> ParryTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            // Replaces only the first float 0.25 constant with ldarg.0 and a call to
            // ParryWindow(this). That pushes a float in the same place, and copying labels and
            // blocks keeps any branch or exception region that targeted the constant valid.
            var window = AccessTools.Method(typeof(PalPatches), "ParryWindow");
            bool done = false;
            foreach (var ins in instructions)
            {
                if (!done && ins.opcode == OpCodes.Ldc_R4 && ins.operand is float f && Mathf.Approximately(f, .25f))
                {
                    done = true;
                    yield return new CodeInstruction(OpCodes.Ldarg_0) { labels = ins.labels, blocks = ins.blocks };
                    yield return new CodeInstruction(OpCodes.Call, window);
                    continue;
                }
                yield return ins;
            }
            if (!done) Pal.Warn("parry window constant not found; Shield of Faith's parry window won't change.");
        }

        private static void BlockPowerPostfix(ref float __result)
        {
            // Example: Shield of Faith block 20 and Holy Shield block 50 multiply block power by
            // 1.2 and then by 1.5, so 1.8. A negative config value counts as 0.
            if (!_localBlocking || !Pal.Active) return;
            float shield = PalSkills.ShieldOfFaith.Mine("block");
            if (shield > 0f) __result *= 1f + shield / 100f;
            var me = Player.m_localPlayer;
            if (me != null && me.GetSEMan().HaveStatusEffect(SE_PAL_HolyShield.Hash)) __result *= 1f + Mathf.Max(0f, PalConfig.HolyShieldBlock.Value) / 100f;
        }

        private static void BlockStaminaPostfix(SEMan __instance, ref float __1)
        {
            if (__instance == null || Player.m_localPlayer == null) return;
            var chr = SEManCharacter.Invoke(__instance);
            if (chr != Player.m_localPlayer || !Pal.Active) return;
            float p = PalSkills.ShieldOfFaith.Mine("stamina");
            // Example: stamina 30 gives 70% of the usual block stamina. A value of 100 or more
            // reaches 0 through Clamp01.
            if (p > 0f) __1 *= Mathf.Clamp01(1f - p / 100f);
        }

        // ----- food: base Eitr -----

        private static void FoodPostfix(Player __instance, ref float __0, ref float __2)
        {
            if (__instance != Player.m_localPlayer || !Pal.Active) return;
            // Adds the configured base Eitr to the third argument of GetTotalFoodValue, which
            // Apply labels as the max health/eitr hook.
            __2 += PalConfig.BaseEitr.Value;
        }

        // ----- per-tick -----

        private static void TickPostfix(Player __instance, float dt)
        {
            // Drives the active abilities from the local player's food update, using its dt.
            if (__instance != Player.m_localPlayer) return;
            try { PalActives.Tick(dt); }
            catch (Exception ex) { Pal.Warn("tick: " + ex.Message); }
        }

        // ----- stun: a stunned creature stands still -----

        private static bool StunPrefix(BaseAI __instance, ref bool __result)
        {
            try
            {
                Character chr = AICharacter.Invoke(__instance);
                // Unstunned creatures run the normal AI. A stunned one is stopped, given a zero
                // move direction, and UpdateAI is skipped with a result of true; if anything
                // throws, the original runs.
                if (chr == null || !chr.GetSEMan().HaveStatusEffect(SE_PAL_Stun.Hash)) return true;
                StopMoving?.Invoke(__instance, null);
                SetMoveDir?.Invoke(chr, new object[] { Vector3.zero });
                __result = true;
                return false;
            }
            catch { return true; }
        }

        // ----- Holy Judgment healing -----

        private static readonly Dictionary<string, float> _jdgSpellHits = new Dictionary<string, float>();
        /// <summary>
        /// Starts 10 seconds in the past, so the first heal is never blocked by the cooldown.
        /// </summary>
        private static float _jdgLastHeal = -10f;
        private static FieldInfo _hitType;
        private static bool _hitTypeLooked;

        private static void JudgmentHealPrefix(Character __instance, HitData hit)
        {
            try
            {
                Player paladin = Player.m_localPlayer;
                if (__instance == null || hit == null || paladin == null || paladin.IsDead() || __instance is Player) return;
                if (hit.GetAttacker() != paladin || PalCombat.DealingDot) return;

                var nview = __instance.GetComponent<ZNetView>();
                ZDO zdo = nview != null && nview.IsValid() ? nview.GetZDO() : null;
                if (zdo == null || ZNet.instance == null) return;
                float heal = zdo.GetFloat("zallarex_jdg_heal", 0f);
                // The heal amount and end time are read from the target's ZDO; the end is compared
                // in network-time ticks, so an expired or unset value gives no heal.
                if (heal <= 0f || zdo.GetLong("zallarex_jdg_end", 0L) < ZNet.instance.GetTime().Ticks) return;

                // ignore status-effect ticks
                if (!_hitTypeLooked) { _hitTypeLooked = true; _hitType = AccessTools.Field(typeof(HitData), "m_hitType"); }
                string ht = _hitType?.GetValue(hit)?.ToString();
                if (ht == "Burning" || ht == "Poisoned" || ht == "Freezing" || ht == "Smoke") return;

                // one heal per cast: count only the first bolt of a multi-hit spell
                string spell = ZallaRex.Mage.MageSkill.CurrentSpell;
                if (!string.IsNullOrEmpty(spell))
                {
                    string key = zdo.m_uid.ToString() + "|" + spell;
                    // A hit on the same target with the same spell within 1.5 s counts as the same
                    // cast. The timestamp is refreshed on every hit, so steady hits keep being
                    // suppressed.
                    bool seen = _jdgSpellHits.TryGetValue(key, out float t0) && Time.time - t0 < 1.5f;
                    _jdgSpellHits[key] = Time.time;
                    // Above 200 entries the whole table is cleared, so it cannot grow without
                    // limit; the 1.5 s memory is lost for every entry.
                    if (_jdgSpellHits.Count > 200) _jdgSpellHits.Clear();
                    if (seen) return;
                }
                float cd = Mathf.Max(0f, PalConfig.JudgmentHealLimit.Value);
                // The cooldown is global across all targets; a config value of zero or less turns
                // it off.
                if (cd > 0f && Time.time - _jdgLastHeal < cd) return;
                _jdgLastHeal = Time.time;
                paladin.Heal(heal, true);
            }
            catch (Exception ex) { if (Plugin.DebugLog.Value) Pal.Warn("judgment heal: " + ex.Message); }
        }

        private static bool InterventionDeathPrefix(Player __instance)
        {
            try
            {
                if (__instance != Player.m_localPlayer || __instance.GetHealth() > 0f) return true;
                var se = __instance.GetSEMan().GetStatusEffect(SE_PAL_Intervention.Hash) as SE_PAL_Intervention;
                if (se == null) return true;
                // Example: 200 max health and SavedPercent 30 give 60 health. The percentage is
                // clamped to 1–100, and the result is at least 1.
                float hp = Mathf.Max(1f, __instance.GetMaxHealth() * Mathf.Clamp(se.SavedPercent, 1f, 100f) / 100f);
                __instance.SetHealth(hp);
                _interventionGrace = Time.time + 1f;
                __instance.GetSEMan().RemoveStatusEffect(SE_PAL_Intervention.Hash, true);
                __instance.Message(MessageHud.MessageType.Center, "Divine Intervention saved you!");
                PalVisuals.Burst(__instance.transform.position, 1.8f);
                // Returning false skips OnDeath. The effect is removed, so it saves the player
                // once.
                return false;
            }
            catch (Exception ex) { Pal.Warn("intervention: " + ex.Message); return true; }
        }

        private static float _interventionGrace;

        private static bool InterventionGracePrefix(Character __instance, HitData __0)
        {
            // The casts to object compare references directly instead of using Unity's overloaded
            // equality. For 1 s after a rescue, the local player's hit is zeroed and ApplyDamage
            // is skipped.
            if (Time.time >= _interventionGrace || (object)__instance != (object)Player.m_localPlayer) return true;
            __0?.ApplyModifier(0f);   // the blow that should have finished you does nothing
            return false;
        }

        // ----- network -----

        private static void GameStartPostfix() => PalVisuals.EnsureRpc();

        // ----- holy lance flight (per-frame) -----

        private static void WalkPostfix(Character __instance, float __0)
        {
            if (!(__instance is Player p) || p != Player.m_localPlayer) return;
            try
            {
                // Holy Lance flight takes precedence: while flying, the Light's Hammer root is not
                // applied.
                if (PalLance.Flying) PalLance.Tick(p, __0);
                else if (PalHammer.Rooted) PalHammer.HoldStill(p);   // root the player in place
            }
            catch (Exception ex) { Pal.Warn("movement: " + ex.Message); }
        }

        // ----- Light's Hammer timing -----

        private static void AttackTriggerPrefix(Humanoid __instance)
        {
            if (!(__instance is Player p) || p != Player.m_localPlayer) return;
            try { PalHammer.OnSwingHit(p); }
            catch (Exception ex) { Pal.Warn("light's hammer: " + ex.Message); }
        }

        private static void FallPostfix(SEMan __instance, ref float __1)
        {
            // __1 is the fall damage passed by reference; it is set to zero whenever PalLance says
            // this character takes none.
            if (PalLance.NoFallDamage(SEManCharacter.Invoke(__instance))) __1 = 0f;
        }

        /// <summary>Holy Lance protection against incoming damage.</summary>
        private static void IncomingPrefix(Character __instance, HitData __1)
        {
            try { PalLance.ModifyIncoming(__instance, __1); } catch { }
        }

        /// <summary>Registers the Paladin status effects with a filled ObjectDB.</summary>
        private static void ObjectDBPostfix(ObjectDB __instance)
        {
            try
            {
                // A database without items is skipped, so registration only happens once items are
                // loaded.
                if (__instance != null && __instance.m_items != null && __instance.m_items.Count > 0)
                    PalEffectRegistry.Register(__instance);
            }
            catch (Exception ex) { Pal.Warn("status effects: " + ex.Message); }
        }
    }
}
