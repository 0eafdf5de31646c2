/*
 * Provides the shared base for mage spells and the static helpers that deliver their damage. A
 * spell's constructor fills the skill definition, then binds its per-spell config through Cfg and
 * sets its animations, which also decides whether it is a thrown projectile. At cast time,
 * AtRelease waits for the release point of the cast animation, AimPoint and FaceAim orient the
 * shot, and HitArea or a direct SpellHit applies damage. SpellHit adds spell power, picks the
 * magic skill, applies Spell Piercer and deals the hit, saving and restoring the static
 * DamagePool.MageSpell, CurrentSpell and Pierced flags around the call. The tooltip builders read
 * the same level-based calculations to show current and next-rank values.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using ZallaRex.AnimationHelpers;

namespace ZallaRex.Mage
{
    /// <summary>
    /// Base for every mage spell; Eitr is the cost type, right-click casting is allowed, and stats
    /// are read per level through ZallarexUtils.
    /// </summary>
    public abstract class MageSkill : ZallarexSkill
    {
        // Class level each spell is learned at (unlocks from that level).
        private static readonly Dictionary<string, int> LearnLevels = new Dictionary<string, int>
        {
            { "Mage_Firebolt", 1 }, { "Mage_IceShards", 2 }, { "Mage_LightningBolt", 3 },
            { "Mage_Blink", 12 }, { "Mage_FrostNova", 16 }, { "Mage_FlameWave", 20 },
            { "Mage_ArcaneBarrier", 24 }, { "Mage_ChainLightning", 28 }, { "Mage_Blizzard", 32 },
            { "Mage_FireTornado", 36 }, { "Mage_Meteor", 42 }, { "Mage_Thunderstorm", 50 },

            { "Mage_EitrAttunement", 1 }, { "Mage_ArcaneFlow", 6 }, { "Mage_ElementalAttunement", 10 },
            { "Mage_ArcaneResilience", 18 }, { "Mage_ArcaneHaste", 30 }, { "Mage_ArcaneEfficiency", 40 },
            { "Mage_ArcaneFeedback", 26 }, { "Mage_Spellblade", 14 }, { "Mage_SpellPiercer", 22 },
            { "Mage_Singularity", 30 }, { "Mage_FrozenPath", 22 }, { "Mage_ArcaneFont", 26 },
            { "Mage_ArcaneBrilliance", 6 },
        };

        // Body animation played when the spell is released.
        protected ConfigEntry<string> ReleaseAnim;

        /// <summary>
        /// Sets internal name, display name and description on the definition and clears the video;
        /// animations and configs are set afterwards by the subclass.
        /// </summary>
        protected MageSkill(string internalName, string name, string description)
        {
            _definition._InternalName = internalName;
            _definition.Name = name;
            _definition.Description = description;
            _definition.Video = "";
        }

        /// <summary>
        /// Binds a config entry in the section named after the spell's internal name, so each spell
        /// gets its own config group.
        /// </summary>
        protected ConfigEntry<T> Cfg<T>(string key, T value, string description)
        {
            // For spells listed in LearnLevels, the table value replaces whatever default the
            // subclass passed; e.g. Mage_Blink binds 12. BepInEx still keeps a value already saved
            // in the config file.
            if (key == "Required Level To Learn" && value is int && LearnLevels.TryGetValue(_definition._InternalName, out var lvl))
            {
                value = (T)(object)lvl;
            }

            // These two keys always get the shared wording, whatever description the caller gave.
            if (key == "Required Level To Learn") description = "Class level this spell unlocks at.";
            if (key == "Max Level") description = "Number of ranks. The spell reaches its top rank at the max class level.";
            return ZallarexConfig.Mage.Bind(_definition._InternalName, key, value, description);
        }

        // Game animation for each cast kind.
        private static readonly Dictionary<CastAnimations.CastAnim, string> MageAnims = new Dictionary<CastAnimations.CastAnim, string>
        {
            { CastAnimations.CastAnim.MageProjectile, "@StaffFireball" },
            { CastAnimations.CastAnim.MageWave, "@StaffFireball" },
            { CastAnimations.CastAnim.MageShield, "@StaffShield|@StaffFireball" },
            { CastAnimations.CastAnim.MageBuff, "@StaffShield|@StaffFireball" },
            { CastAnimations.CastAnim.MageSlam, "@StaffGreenRoots|@StaffShield|@StaffFireball" },
            { CastAnimations.CastAnim.MageSummon, "@StaffSkeleton|@StaffShield|@StaffFireball" },
        };

        // Safe fallbacks for the Cast Animation config.
        private static readonly Dictionary<CastAnimations.CastAnim, string> CastAnimsByKind = new Dictionary<CastAnimations.CastAnim, string>
        {
            { CastAnimations.CastAnim.MageProjectile, "MagicAttackDirect1H01_R" },
            { CastAnimations.CastAnim.MageWave, "MagicAttackOmni01" },
            { CastAnimations.CastAnim.MageSlam, "MagicAttackOmni01" },
            { CastAnimations.CastAnim.MageSummon, "MagicAttackCall1H01_L" },
            { CastAnimations.CastAnim.MageBuff, "MagicAttackCall1H01_L" },
            { CastAnimations.CastAnim.MageShield, "CastingEnter01" },
        };

        /// <summary>
        /// Sets the game animation and its time from the cast kind, marks projectiles as thrown,
        /// then binds the upper-body cast animation config.
        /// </summary>
        protected void SetAnimation(CastAnimations.CastAnim anim, float time, string castAnim = null)
        {
            // Kinds missing from MageAnims leave the existing Animation untouched.
            if (MageAnims.TryGetValue(anim, out var a)) _definition.Animation = a;
            _definition.AnimationTime = time;
            // Only MageProjectile counts as thrown; AtRelease uses this flag to choose throw
            // timing.
            _throw = anim == CastAnimations.CastAnim.MageProjectile;
            // The delegate reads ThrowSpeed each time it is called, so config edits take effect
            // without rebinding.
            if (_throw) _definition.CastAnimSpeed = () => ZallarexConfig.ThrowSpeed.Value;
            // With no explicit name the kind's fallback is used; an unlisted kind leaves null,
            // which SetCastAnimation binds as an empty string.
            if (castAnim == null) CastAnimsByKind.TryGetValue(anim, out castAnim);
            SetCastAnimation(castAnim);
        }

        /// <summary>
        /// Binds the optional body animation played on release; null becomes an empty string,
        /// meaning none.
        /// </summary>
        protected void SetReleaseAnimation(string castAnim)
        {
            ReleaseAnim = Cfg<string>("Cast Animation", castAnim ?? "",
                "Animation played on your upper body when you release the spell (you keep moving). Empty = none. Type zallarex_anims in the console (F5) to list them all and zallarex_anim <name> to try one.");
            // A saved left-hand direct cast is rewritten in the entry itself, e.g.
            // MagicAttackDirect1H01_L becomes MagicAttackDirect1H01_R.
            RightHanded(ReleaseAnim);
        }

        // Swap left-hand direct casts for their right-hand variant.
        private static void RightHanded(ConfigEntry<string> e)
        {
            // Changes the entry's value in place, so the right-hand name is what the config then
            // holds.
            if (e != null && e.Value != null && e.Value.Contains("Direct1H01_L"))
                e.Value = e.Value.Replace("Direct1H01_L", "Direct1H01_R");
        }

        protected void PlayRelease(Player p)
        {
            // Plays nothing unless custom cast animations are enabled and a release animation was
            // both bound and set to a non-empty name.
            if (p == null || ReleaseAnim == null || !ZallarexConfig.CustomCastAnims.Value || string.IsNullOrEmpty(ReleaseAnim.Value)) return;
            CastAnims.Play(p, ReleaseAnim.Value);
        }

        protected void SetCastAnimation(string castAnim)
        {
            _definition.CastAnim = Cfg<string>("Cast Animation", castAnim ?? "",
                "Animation played on your upper body when you cast (you keep moving). Empty = the game's staff cast. Type zallarex_anims in the console (F5) to list them all and zallarex_anim <name> to try one.");
            RightHanded(_definition.CastAnim);
        }

        public override Color SkillColor { get => new Color(0.55f, 0.6f, 1f); }

        // Map a spell to its school.
        private static readonly Dictionary<string, string> Schools = new Dictionary<string, string>
        {
            { "Mage_Firebolt", "Fire" }, { "Mage_FlameWave", "Fire" }, { "Mage_Meteor", "Fire" }, { "Mage_FireTornado", "Fire" },
            { "Mage_IceShards", "Frost" }, { "Mage_FrostNova", "Frost" }, { "Mage_Cryofreeze", "Frost" }, { "Mage_Frostbite", "Frost" }, { "Mage_FrozenPath", "Frost" }, { "Mage_Blizzard", "Frost" },
            { "Mage_LightningBolt", "Lightning" }, { "Mage_ChainLightning", "Lightning" }, { "Mage_Thunderstorm", "Lightning" }, { "Mage_ArcTether", "Lightning" },
            { "Mage_ArcaneBarrier", "Arcane" }, { "Mage_ArcaneFont", "Arcane" }, { "Mage_ArcaneBrilliance", "Arcane" },
            { "Mage_Blink", "Spatial" }, { "Mage_Singularity", "Spatial" },
        };

        /// <summary>
        /// Spells not in the Schools table, such as the passive talents, report an empty school.
        /// </summary>
        public override string School => Schools.TryGetValue(Key, out var school) ? school : "";

        // Area spell ranges scale with the range talent.
        protected float WithRange(float range)
        {
            // Talents.SkillPct is read as a fraction; e.g. a range of 10 with 0.2 gives 12.
            return range * (1f + Talents.SkillPct(Key, "range"));
        }

        public override CostType _costType => CostType.Eitr;
        public override bool CanRightClickCast => true;

        /// <summary>
        /// Casting is only allowed once a local player exists.
        /// </summary>
        public override bool CanExecute()
        {
            return Player.m_localPlayer != null;
        }

        // Rank-less skills keep Level 0; their stats then use level 1.
        protected int CurrentLevel => Level > 0 ? Level : 1;

        /// <summary>
        /// Values under 1 in size keep two decimals, others one; e.g. 0.456 shows 0.46 and 12.34
        /// shows 12.3. Zero takes the one-decimal branch.
        /// </summary>
        protected static string Fmt(float v) =>
            Math.Abs(v) < 1f && v != 0 ? Math.Round(v, 2).ToString() : Math.Round(v, 1).ToString();

        // Tooltip line: current value, and the next rank's value with the +/- delta.
        protected void AppendStat(StringBuilder sb, StringBuilder next, string label,
                System.Func<int, float> calc, string unit = "")
        {
            // Level 0 skills are computed as level 1 through CurrentLevel.
            float cur = calc(CurrentLevel);
            sb.AppendLine($"{label}: {Fmt(cur)}{unit}");
            // The next-rank line is added only for learned skills below max rank, so it is skipped
            // at Level 0 and at MaxLevel.
            if (Level > 0 && Level < MaxLevel)
            {
                // The delta is signed; e.g. a cooldown going from 10 to 9.5 shows (-0.5), while a
                // rise from 20 to 22 shows (+2).
                float diff = calc(CurrentLevel + 1) - cur;
                string sign = diff > 0 ? "+" : "";
                next.AppendLine($"{label}: {Fmt(calc(CurrentLevel + 1))}{unit} <color=green>({sign}{Fmt(diff)})</color>");
            }
        }

        /// <summary>
        /// Joins the current stats with the next-rank block, adding the heading only when any
        /// next-rank line was written.
        /// </summary>
        protected string FinishDescription(StringBuilder sb, StringBuilder next)
        {
            if (next.Length > 0)
            {
                sb.AppendLine("\nNext Level:");
                sb.Append(next);
            }
            return sb.ToString();
        }

        // Area size between a min and max config, by level, scaled by
        // the aoe talent.
        protected float RadiusLerp(ConfigEntry<float> min, ConfigEntry<float> max, int level)
        {
            // A negative level means the skill's current level.
            if (level < 0) level = Level;
            // InverseLerp clamps to 0..1, and the Max(2, ...) keeps the span nonzero for one-rank
            // spells. E.g. MaxLevel 5 at level 3 gives t 0.5.
            float t = Mathf.InverseLerp(1f, Mathf.Max(2, MaxLevel), Mathf.Max(1, level));
            // With min 4 and max 8, t 0.5 gives 6, then the aoe talent fraction scales it, e.g.
            // 0.1 gives 6.6.
            return Mathf.Lerp(min.Value, max.Value, t) * (1f + Talents.SkillPct(Key, "aoe"));
        }

        /// <summary>
        /// Builds the full tooltip: description, optional value, duration, area and extra stat,
        /// spell power breakdown, cooldown, Eitr cost and charges.
        /// </summary>
        protected string Describe(string valueLabel, string unit = "", bool duration = false,
            string aoeLabel = null, string extra = null, (string, System.Func<int, float>, string)? extraStat = null)
        {
            var sb = new StringBuilder();
            var next = new StringBuilder();
            sb.AppendLine(Localization.instance.Localize(Description));
            sb.AppendLine();

            // Each stat is passed as a level function so AppendStat can evaluate both the current
            // and the next rank.
            if (valueLabel != null) AppendStat(sb, next, valueLabel, lvl => ZallarexUtils.CalculateSkillValue(this, lvl), unit);
            if (duration) AppendStat(sb, next, "Duration", lvl => ZallarexUtils.CalculateSkillDuration(this, lvl), "s");
            if (aoeLabel != null) AppendStat(sb, next, aoeLabel, lvl => ZallarexUtils.CalculateSkillAoe(this, lvl), "m");
            if (extraStat != null) AppendStat(sb, next, extraStat.Value.Item1, extraStat.Value.Item2, extraStat.Value.Item3);
            if (extra != null) sb.AppendLine(extra);

            // Spell power breakdown.
            if (SpellPower.Share(Key) > 0)
            {
                // For tick spells the base is the level value times TickSeconds, e.g. 10 with 0.5s
                // ticks shows 5 per tick; other spells show the value per hit.
                AppendPowerCalc(sb, ZallarexUtils.CalculateSkillValue(this, CurrentLevel) * (TickSeconds > 0 ? TickSeconds : 1f),
                    TickSeconds > 0 ? "Per Tick" : "Per Hit", TickSeconds);
            }

            // Spells whose two cooldown configs are both 0 show only the global cooldown note
            // instead of a cooldown line.
            if (HasCooldown) AppendStat(sb, next, "Cooldown", lvl => ZallarexUtils.CalculateSkillCooldown(this, lvl, false), "s");
            else sb.AppendLine("Cooldown: none (only the global cooldown)");
            AppendStat(sb, next, "Eitr Cost", lvl => ZallarexUtils.CalculateSkillManacost(this, lvl, false), "");
            // Charges are listed only for spells that bound a charges config.
            if (ChargesCfg != null) AppendStat(sb, next, "Charges", lvl => ChargesAt(lvl), "");

            return FinishDescription(sb, next);
        }

        // False when both cooldown configs are set to 0.
        protected bool HasCooldown =>
            _definition.MinLvlCooldown == null || _definition.MaxLvlCooldown == null
            || _definition.MinLvlCooldown.Value > 0 || _definition.MaxLvlCooldown.Value > 0;

        // Damage-over-time spells override this to break the breakdown down per tick.
        protected virtual float TickSeconds => 0;

        // Shared spell-power math display used by the per-spell descriptions.
        protected void AppendPowerCalc(StringBuilder sb, float baseHit, string per = "Per Hit",
            float tick = 0, float share = -1)
        {
            // A negative share means none was given, so the spell's own spell power share is used.
            if (share < 0) share = SpellPower.Share(Key);
            float power = SpellPower.Current();
            float bonus = power * share;
            // E.g. base 30 with power 40 and share 0.5 gives bonus 20 and total 50.
            float total = baseHit + bonus;
            sb.AppendLine($"Damage {per}: {Fmt(baseHit)} base + {Fmt(bonus)} spell power = {Fmt(total)}");
            sb.AppendLine($"Spell Power Coefficient: {share * 100:0.#}% of {Fmt(power)}" + (tick > 0 ? $" (a hit every {Fmt(tick)}s)" : ""));
            float dmg = DamageBonus();
            // Bonus lines appear only when the multiplier differs from 1 by more than 0.0005; e.g.
            // 1.15 prints +15% and a final 57.5 for the total above.
            if (Mathf.Abs(dmg - 1f) > 0.0005f)
            {
                sb.AppendLine($"Damage Bonuses: {(dmg >= 1f ? "+" : "")}{(dmg - 1f) * 100:0.#}%");
                sb.AppendLine($"Final Damage {per}: {Fmt(total * dmg)}");
            }
        }

        protected float DamageBonus()
        {
            // With ZallarexSkills on, the bonus follows the spell's school skill; otherwise it
            // uses Elemental Magic.
            return DamagePool.Multiplier(ZallarexSkills.On ? MagicSchools.Of(School) : Skills.SkillType.ElementalMagic, true, false);
        }

        // Elemental Magic skill bonus (percent at full Elemental Magic skill).
        internal static ConfigEntry<float> SkillBonus;
        /// <summary>
        /// Skill gain given per raise; 0.25 is used until InitShared binds it.
        /// </summary>
        internal static ConfigEntry<float> SkillRaise;
        /// <summary>
        /// Time of the last skill raise, shared by every spell, so raises are spaced at least 0.2s
        /// apart.
        /// </summary>
        private static float _lastRaise;
        /// <summary>
        /// Name of the spell whose hit is being dealt, kept per thread and restored after each
        /// nested hit.
        /// </summary>
        [ThreadStatic]
        internal static string CurrentSpell;
        // Elemental Magic skill factor times the configured bonus (%).
        internal static float LegacySkillPercent()
        {
            Player p = Player.m_localPlayer;
            // Gives 0 when there is no player or ZallarexSkills is on; the bonus defaults to 50
            // before its config is bound.
            return (p != null && !ZallarexSkills.On ? p.GetSkillFactor(Skills.SkillType.ElementalMagic) : 0f) * (SkillBonus != null ? SkillBonus.Value : 50f);
        }

        // Apply a spell hit: spell power, element skill XP, attribution.
        internal static void SpellHit(Character target, HitData hit, float share = 0f, string spell = null)
        {
            // Null targets or hits are ignored without damage or skill gain.
            if (target == null || hit == null) return;
            Skills.SkillType st = MagicSchools.ForSpell(spell, hit);
            // Spell power and the skill type are set before Pierce, so piercing sees the hit as it
            // will be dealt.
            SpellPower.AddTo(hit, share);
            hit.m_skill = st;
            // Hits without an attacker are credited to the local player, which the Arcane Feedback
            // patch checks.
            if (hit.GetAttacker() == null && Player.m_localPlayer != null) hit.SetAttacker(Player.m_localPlayer);
            Pierce(target, hit);
            // The flags are saved so a hit dealt from inside another hit restores the outer
            // values; the finally block restores them even when Damage throws.
            bool prev = DamagePool.MageSpell;
            string prevSpell = CurrentSpell;
            DamagePool.MageSpell = true;
            CurrentSpell = spell ?? "spell";
            bool prevPierced = Pierced;
            Pierced = true;
            // Exceptions from Damage are swallowed and logged only with debug logging on, so one
            // failing target does not stop an area loop.
            try { target.Damage(hit); }
            catch (Exception e) { if (Plugin.DebugLog.Value) Plugin.Log.LogWarning("Spell hit: " + e.Message); }
            finally { DamagePool.MageSpell = prev; CurrentSpell = prevSpell; Pierced = prevPierced; }
            Player p = Player.m_localPlayer;
            // Skill raising applies only without ZallarexSkills and at most once per 0.2s, so an
            // area hitting five enemies in one frame raises once.
            if (p != null && !ZallarexSkills.On && Time.time - _lastRaise > 0.2f)
            {
                _lastRaise = Time.time;
                p.RaiseSkill(Skills.SkillType.ElementalMagic, SkillRaise != null ? SkillRaise.Value : 0.25f);
            }
        }

        /// <summary>
        /// Binds the shared Mage and Spell Piercer configs; Through reads the pierce entries
        /// without null checks, so this must run before any pierce with a positive talent.
        /// </summary>
        internal static void InitShared()
        {
            SkillBonus = ZallarexConfig.Mage.Bind("0 - Mage", "Elemental Magic skill bonus (percent)", 50f,
                "Spell damage bonus at Elemental Magic skill 100 (scales evenly from 0 at skill 0).");
            SkillRaise = ZallarexConfig.Mage.Bind("0 - Mage", "Elemental Magic skill gain per hit", 0.25f,
                "How much the Elemental Magic skill rises each time a spell damages an enemy.");
            PierceSlight = ZallarexConfig.Mage.Bind("Mage_SpellPiercer", "MAX Rank Slightly Resistant Damage (%)", 100f, "Damage a Slightly Resistant enemy takes from your spells at Spell Piercer's top rank (normally 75%).");
            PierceResist = ZallarexConfig.Mage.Bind("Mage_SpellPiercer", "MAX Rank Resistant Damage (%)", 80f, "Same for Resistant enemies (normally 50%).");
            PierceVery = ZallarexConfig.Mage.Bind("Mage_SpellPiercer", "MAX Rank Very Resistant Damage (%)", 60f, "Same for Very Resistant enemies (normally 25%).");
            PierceImmune = ZallarexConfig.Mage.Bind("Mage_SpellPiercer", "MAX Rank Immune Damage (%)", 20f, "Same for enemies immune to the element (normally 0%).");
        }

        /// <summary>
        /// Excludes the local player, dead characters and anyone the base AI does not treat as
        /// hostile to the player.
        /// </summary>
        internal static bool IsEnemy(Character c)
        {
            Player p = Player.m_localPlayer;
            return p != null && c != null && c != p && !c.IsDead() && BaseAI.IsEnemy(p, c);
        }

        /// <summary>
        /// Spell Piercer caps in percent at the talent's top rank, one per resistance tier.
        /// </summary>
        internal static ConfigEntry<float> PierceSlight, PierceResist, PierceVery, PierceImmune;
        /// <summary>
        /// True while a spell hit from SpellHit is being dealt, per thread.
        /// </summary>
        [ThreadStatic]
        internal static bool Pierced;
        /// <summary>
        /// Set by SetAnimation for projectile spells; chooses throw timing in AtRelease.
        /// </summary>
        private bool _throw;

        /// <summary>
        /// Layers the aim ray can stop on, covering terrain, building pieces, characters and
        /// hitboxes.
        /// </summary>
        internal static readonly int AimMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain",
            "character", "character_net", "character_ghost", "hitbox", "vehicle");

        // Extra damage let through by Spell Piercer: the resisted share,
        // lerped from the normal multiplier toward the configured cap.
        private static float Through(HitData.DamageModifier mod, float dmg, float t)
        {
            // Non-positive element damage gains nothing; unlisted modifiers such as Normal or Weak
            // also gain nothing.
            if (dmg <= 0) return 0f;
            float normal, top;
            switch (mod)
            {
                case HitData.DamageModifier.SlightlyResistant: normal = 0.75f; top = PierceSlight.Value / 100f; break;
                case HitData.DamageModifier.Resistant: normal = 0.50f; top = PierceResist.Value / 100f; break;
                case HitData.DamageModifier.VeryResistant: normal = 0.25f; top = PierceVery.Value / 100f; break;
                case HitData.DamageModifier.Immune: normal = 0.0f; top = PierceImmune.Value / 100f; break;
                default: return 0f;
            }
            // E.g. Resistant, 100 damage, t 0.5 and an 80% cap: Lerp(0.5, 0.8, 0.5) is 0.65, minus
            // 0.5 leaves 15 extra. Max(0) keeps caps set below normal from removing damage.
            return Mathf.Max(0f, dmg * (Mathf.Lerp(normal, top, t) - normal));
        }

        private static float Through(HitData.DamageModifier mod, ref float dmg, float t)
        {
            if (dmg <= 0) return 0f;
            // For immune targets the element amount is cleared once anything is gained, so only
            // the pierced share is dealt, as plain damage.
            if (mod == HitData.DamageModifier.Immune) { float gained = Through(mod, dmg, t); if (gained > 0) dmg = 0f; return gained; }
            return Through(mod, dmg, t);
        }

        internal static string PierceLines(float pct)
        {
            // E.g. pct 50 shows Resistant as Lerp(50, 80, 0.5), which is 65%; missing entries show
            // the normal value.
            float t = Mathf.Clamp01(pct / 100f);
            string Row(string who, float normal, ConfigEntry<float> top)
                => string.Format("{0} enemies take: {1:0}% (normally {2:0}%)\n", who, Mathf.RoundToInt(Mathf.Lerp(normal, top != null ? top.Value : normal, t)), normal);
            return Row("Slightly Resistant", 75f, PierceSlight) + Row("Resistant", 50f, PierceResist)
                + Row("Very Resistant", 25f, PierceVery) + Row("Immune", 0f, PierceImmune);
        }

        // Strip the target's elemental resistance off this hit: Spell Piercer.
        internal static void Pierce(Character target, HitData hit)
        {
            // The talent stat is a percent turned into a 0..1 blend; no talent means no change to
            // the hit.
            float t = Mathf.Clamp01(Talents.Stat("spellpierce") / 100f);
            if (t <= 0) return;
            HitData.DamageModifiers mods;
            // If the target's modifiers cannot be read, piercing is skipped and the hit goes on
            // unchanged.
            try { mods = target.GetDamageModifiers(); } catch { return; }
            float gained = 0f;
            gained += Through(mods.GetModifier(HitData.DamageType.Fire), ref hit.m_damage.m_fire, t);
            gained += Through(mods.GetModifier(HitData.DamageType.Frost), ref hit.m_damage.m_frost, t);
            gained += Through(mods.GetModifier(HitData.DamageType.Lightning), ref hit.m_damage.m_lightning, t);
            gained += Through(mods.GetModifier(HitData.DamageType.Spirit), ref hit.m_damage.m_spirit, t);
            gained += Through(mods.GetModifier(HitData.DamageType.Poison), ref hit.m_damage.m_poison, t);
            // The extra goes into plain damage while the element part stays, so a Resistant target
            // hit by 100 fire takes 50 fire plus 15 plain, which is 65 as the lerp gives.
            if (gained > 0) hit.m_damage.m_damage += gained;
        }

        // One hit of an area tick.
        internal static HitData NewHit(Character target, float fire = 0f, float frost = 0f, float lightning = 0f,
            float push = 0f, float stagger = 0.5f)
        {
            var hit = new HitData();
            hit.m_damage.m_fire = fire;
            hit.m_damage.m_frost = frost;
            hit.m_damage.m_lightning = lightning;
            // Aimed at the target's center so the hit lands on the body.
            hit.m_point = target.GetCenterPoint();
            // Points from the caster to the target; without a local player both points match and
            // the direction is zero.
            hit.m_dir = (target.transform.position - (Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : target.transform.position)).normalized;
            hit.m_ranged = true;
            hit.m_pushForce = push;
            hit.m_staggerMultiplier = stagger;
            if (Player.m_localPlayer != null) hit.SetAttacker(Player.m_localPlayer);
            return hit;
        }

        // Hits every enemy in the radius. Returns the count hit
        // (distances measured to each target's surface).
        internal static int HitArea(Vector3 center, float radius, float fire, float frost, float lightning,
            float push = 0f, float share = 0f)
        {
            int n = 0;
            foreach (var c in Character.GetAllCharacters())
            {
                // Reach is measured against radius plus the target's own radius, so a large
                // creature counts once its edge is inside.
                if (!IsEnemy(c) || Vector3.Distance(c.transform.position, center) > (radius + c.GetRadius())) continue;
                var hit = NewHit(c, fire, frost, lightning, push);
                // Direction is replaced to point out from the area's center, so push goes outward
                // rather than away from the caster.
                hit.m_dir = (c.transform.position - center).normalized;
                SpellHit(c, hit, share);
                n++;
            }
            return n;
        }

        // The point the caster looks at: the first hit point, plus the
        // enemy under the crosshair, if any.
        internal static Vector3 AimPoint(Player p, float range, out Character enemy)
        {
            // Enemy stays null unless the first thing the ray meets is an enemy; walls and props
            // in front block it.
            enemy = null;
            Vector3 eye = ZallarexUtils.GetPerfectEyePosition();
            Vector3 fwd = p.m_eye.forward;
            foreach (var h in SortedHits(eye, fwd, range))
            {
                var c = h.collider.GetComponentInParent<Character>();
                // The caster's own colliders are skipped so the ray can leave the body.
                if (c == p) continue;
                if (c != null && IsEnemy(c)) enemy = c;
                return h.point;
            }
            // Nothing met: the max point the aim ray reaches.
            return eye + fwd * range;
        }

        private static System.Collections.Generic.IEnumerable<RaycastHit> SortedHits(Vector3 from, Vector3 dir, float range)
        {
            // RaycastAll returns hits in no set order, so they are sorted nearest first before the
            // first one is used.
            var hits = Physics.RaycastAll(from, dir, range, AimMask);
            System.Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
            foreach (var h in hits) if (h.collider != null) yield return h;
        }

        // Hand position for spell shapes parented to the player.
        internal static Vector3 HandPoint(Player p, string castAnim = null)
        {
            // Uses the animated hand only when custom cast animations are on and a cast animation
            // is named; a null hand falls through.
            if (ZallarexConfig.CustomCastAnims.Value && !string.IsNullOrEmpty(castAnim))
            {
                var hand = CastAnims.HandPos(p, castAnim);
                if (hand != null) return hand.Value;
            }
            // Otherwise a fixed point 1.4m up and 0.6m in front of the player.
            return p.transform.position + Vector3.up * 1.4f + p.transform.forward * 0.6f;
        }
        /// <summary>
        /// Null when the spell bound no cast animation.
        /// </summary>
        protected string CastAnimName => _definition.CastAnim?.Value;

        // Fire the spell when the cast animation releases it.
        protected void AtRelease(Player p, System.Action fire)
        {
            // Thrown spells time the release from the throw speed, kept at least 0.1, and the
            // throw release setting; others use speed 1 and release 1.
            float delay = _throw
                ? CastAnims.ReleaseDelay(p, CastAnimName, Mathf.Max(0.1f, ZallarexConfig.ThrowSpeed.Value), ZallarexConfig.ThrowRelease.Value)
                : CastAnims.ReleaseDelay(p, CastAnimName, 1f, 1f);
            // Delays of 0.01s or less fire at once, in the same frame.
            if (delay <= 0.01f)
            {
                fire();
                return;
            }
            // The wait runs on the plugin's coroutine host, not on the skill.
            Plugin.Instance.StartCoroutine(Delayed(p, delay, fire));
        }

        private static IEnumerator Delayed(Player p, float d, System.Action fire)
        {
            yield return new WaitForSeconds(d);
            // Skipped if the caster was removed or died during the wait.
            if (p != null && !p.IsDead()) fire();
        }

        // Turn the caster's body to face the aim point.
        internal static void FaceAim(Player p, Vector3 point)
        {
            Vector3 d = point - p.transform.position;
            // Height is dropped so the player only turns, never tilts.
            d.y = 0;
            // Points within 0.1m horizontally are ignored to avoid a near-zero look direction.
            if (d.sqrMagnitude > 0.01f) p.transform.rotation = Quaternion.LookRotation(d.normalized);
        }
    }


    // Arcane Feedback: spell hits on enemies heal the caster by a share of the damage.
    [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
    internal static class ArcaneFeedbackPatch
    {
        /// <summary>
        /// Runs before every Character.Damage call and heals the local player for a talent share of
        /// their magic hits on enemies.
        /// </summary>
        private static void Prefix(Character __instance, HitData hit)
        {
            try
            {
                Player p = Player.m_localPlayer;
                // The player's own damage, a dead player and missing hits never heal.
                if (p == null || hit == null || __instance == p || p.IsDead()) return;
                // Only hits tagged with a magic skill type count, as SpellHit sets.
                if (!MagicSchools.IsMagic(hit.m_skill)) return;
                // Only hits credited to the local player on hostile, living targets count.
                if (hit.GetAttacker() != p || !MageSkill.IsEnemy(__instance)) return;
                float pct = Talents.Stat("spellleech");
                if (pct <= 0) return;
                // Uses the hit's total before Damage handles it; e.g. 200 damage with 5% gives 10
                // heal.
                float heal = hit.GetTotalDamage() * pct / 100f;
                // Heals under 0.1 are skipped, and any exception is swallowed so damage still goes
                // through.
                if (heal >= 0.1f) p.Heal(heal, false);
            }
            catch { }
        }
    }
}
