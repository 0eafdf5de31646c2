/*
 * Applies the perks of thirteen magic schools to combat, healing, bleeding, spell costs and
 * summons once their skills reach levels 25, 50, 75 and 100. Register creates the status effects,
 * records the unlock texts and adds handlers to the SkillEffects hook lists, and Patch adds
 * Harmony hooks for summon, shield and barrier events. Other code calls ExtraCritChance, OnHeal,
 * OnBleed, CastCostMult and OnCast directly, and calls Tick every frame to run a pass once per
 * second. The handlers share static counters and dictionaries keyed by Character, such as recent
 * targets, burning auras, frost hit times and per-target cooldowns. CastCostMult must run before
 * OnCast for the same cast, because only OnCast advances the cast counter.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using ZallaRex.Mage;
using UnityEngine;

namespace ZallaRex
{
    /// <summary>The school bonuses of the magic skills.</summary>
    internal static class MagicBonuses
    {
        /// <summary>
        /// Ids of the status effects that SkillEffects returns in Register; each stays 0 until
        /// Register runs with skills on.
        /// </summary>
        private static int Kindling, Heat, DeepChill, Shatter, Frostbite, Frozen;
        private static int Thunder, Spellweaver, EitrSickness, Surge, Slipstream;
        private static int GravityWell, PhaseShift, Siphon, SoulHarvest, Virulence;
        private static int Regrowth, Thornskin, Verdant, BloodFrenzy, ShadowMark;
        private static int Terror, ShadowEmbrace, Grievous, NecroticMark, SacrificeBuff;
        private static int Stoneskin, Rooted, Stoneguard;

        /// <summary>
        /// Counts the player's own non-proc lightning hits once Lightning reaches 100; its
        /// remainder modulo 5 drives Thunderstruck.
        /// </summary>
        private static int _lightningHits;
        /// <summary>
        /// Counts school casts in OnCast. CastCostMult reads it before the increment, so after 7
        /// casts (7+1)%8 is 0, that cast is free, and OnCast then raises the count to 8.
        /// </summary>
        private static int _casts;
        /// <summary>
        /// Health paid by the last health-cost cast. The next Blood-school hit with Blood at 50 or
        /// more heals 20% of it and sets it back to 0.
        /// </summary>
        private static float _bloodPact;
        /// <summary>
        /// Frame time gathered by Tick until a full second has passed.
        /// </summary>
        private static float _second;

        /// <summary>
        /// Null until a local player exists; At checks for that before reading levels.
        /// </summary>
        private static Player Me => Player.m_localPlayer;
        private static float L(Skills.SkillType t) => ZallarexSkills.Level(t);
        /// <summary>
        /// A perk counts only with skills on, a local player, a real school and a high enough
        /// level, so at level 49 At(Fire, 50) is false.
        /// </summary>
        private static bool At(Skills.SkillType t, int level)
            => ZallarexSkills.On && Me != null && t != Skills.SkillType.None && L(t) >= level;

        /// <summary>
        /// Looked up from MagicSchools on every read; a school that resolves to None never passes
        /// At.
        /// </summary>
        private static Skills.SkillType Fire => MagicSchools.Fire;
        private static Skills.SkillType Frost => MagicSchools.Frost;
        private static Skills.SkillType Lightning => MagicSchools.Lightning;
        private static Skills.SkillType Arcane => MagicSchools.Arcane;
        private static Skills.SkillType Spatial => MagicSchools.Spatial;
        private static Skills.SkillType Holy => MagicSchools.Holy;
        private static Skills.SkillType Spirit => MagicSchools.Spirit;
        private static Skills.SkillType Nature => MagicSchools.Nature;
        private static Skills.SkillType Blood => MagicSchools.Blood;
        private static Skills.SkillType Shadow => MagicSchools.Shadow;
        private static Skills.SkillType Necrotic => MagicSchools.Necrotic;
        private static Skills.SkillType Summoning => MagicSchools.Summoning;
        private static Skills.SkillType Earth => MagicSchools.Earth;

        // ---------------- effects ----------------

        internal static void Register()
        {
            // With skills off, no effect is created and no hook is added, so every handler in this
            // class stays inert.
            if (!ZallarexSkills.On) return;

            Kindling = SkillEffects.Dot("kindling", "Kindling", "dmg_fire");
            Heat = SkillEffects.Debuff("heat", "Increasing Heat", "dmg_fire");
            DeepChill = SkillEffects.Debuff("deepchill", "Deep Chill", "dmg_frost");
            Shatter = SkillEffects.Debuff("shatter", "Brittle", "dmg_frost");
            Frostbite = SkillEffects.Debuff("frostbite", "Frostbite", "dmg_frost");
            Frozen = SkillEffects.Debuff("frozen", "Frozen Solid", "dmg_frost");
            Thunder = SkillEffects.Buff("thunderstruck", "Thunderstruck", "dmg_lightning");
            Spellweaver = SkillEffects.Buff("spellweaver", "Spellweaver", "dmg_arcane");
            EitrSickness = SkillEffects.Debuff("eitrsickness", "Eitr Sickness", "dmg_arcane");
            Surge = SkillEffects.Buff("arcanesurge", "Arcane Surge", "dmg_arcane");
            Slipstream = SkillEffects.Buff("slipstream", "Slipstream", "dmg_wind");
            GravityWell = SkillEffects.Debuff("gravitywell", "Gravity Well", "dmg_psychic");
            PhaseShift = SkillEffects.Buff("phaseshift", "Phase Shift", "dmg_psychic");
            Siphon = SkillEffects.HotType("siphon", "Soul Siphon", "dmg_spirit");
            SoulHarvest = SkillEffects.Buff("soulharvest", "Soul Harvest", "dmg_spirit");
            Virulence = SkillEffects.Dot("virulence", "Virulence", "dmg_poison");
            Regrowth = SkillEffects.HotType("regrowth", "Regrowth", "dmg_nature");
            Thornskin = SkillEffects.Debuff("thornskin", "Thornskin", "dmg_nature");
            Verdant = SkillEffects.ShieldType("verdant", "Verdant Shield", "dmg_nature");
            BloodFrenzy = SkillEffects.Buff("bloodfrenzy", "Blood Frenzy", "dmg_blood");
            ShadowMark = SkillEffects.Debuff("shadowmark", "Withering", "dmg_shadow");
            Terror = SkillEffects.Debuff("terror", "Terrified", "dmg_shadow");
            ShadowEmbrace = SkillEffects.Buff("shadowembrace", "Shadow Embrace", "dmg_shadow");
            Grievous = SkillEffects.Debuff("grievous", "Grievous Wounds", "dmg_necrotic");
            NecroticMark = SkillEffects.Debuff("necroticmark", "Necrotic Curse", "dmg_necrotic");
            SacrificeBuff = SkillEffects.Buff("sacrifice", "Sacrifice", "dmg_blood");
            Stoneskin = SkillEffects.Buff("stoneskin", "Stoneskin", "dmg_earth");
            Rooted = SkillEffects.Debuff("entangle", "Rooted", "dmg_earth");
            Stoneguard = SkillEffects.ShieldType("stoneguard", "Stoneguard", "dmg_earth");

            // Unlock texts are only descriptions; the numbers they quote are coded in the hooks
            // below and must be changed together with them.
            Unlocks();

            SkillEffects.BeforeHit.Add(BeforeHit);
            SkillEffects.AfterHit.Add(AfterHit);
            SkillEffects.BeforeHitOnMe.Add(OnMe);
            // Grievous Wounds cuts healing to 70%, but not when Mortal Wounds is also present, so
            // the two cuts never stack.
            SkillEffects.HealTaken.Add(c =>
                SkillEffects.Has(c, Grievous) && !SkillEffects.Has(c, CombatBonuses.MortalWoundsHash) ? 0.7f : 1f);
            SkillEffects.DamageDealt.Add(DamageDealt);
            SkillEffects.DamageTaken.Add(DamageTaken);
            // Frozen or Terrified characters other than the local player attack at 5% speed.
            SkillEffects.AttackSpeed.Add(c =>
                c != Me && (SkillEffects.Has(c, Frozen) || SkillEffects.Has(c, Terror))
                    ? 0.05f : 1f);
            // Assigned rather than added, so this replaces any earlier handler. Absorbed damage
            // becomes experience for the school whose shield took it, chosen by the effect name;
            // other shields grant nothing.
            SkillEffects.ShieldAbsorbed = (effect, amount) =>
            {
                Skills.SkillType t =
                    effect.name.Contains("stoneguard") ? Earth :
                    effect.name.Contains("verdant") ? Nature :
                    Skills.SkillType.None;
                if (t != Skills.SkillType.None)
                    ZallarexSkills.Grant(Me, t, WeaponSkills.DamageExp(amount));
            };
        }

        private static void Unlocks()
        {
            // Local shorthand; each unlock is keyed by school and level 25, 50, 75 or 100.
            void U(Skills.SkillType t, int lvl, string name, string text)
                => SkillUnlocks.Add(t, lvl, name, text);

            U(Fire, 25, "Kindling", "Your burns last 1% longer per Fire level, each tick as strong.");
            U(Fire, 50, "Increasing Heat", "Your fire damage stacks Heat: +0.5% fire damage taken per stack, up to +20%.");
            U(Fire, 75, "Wildfire", "A burning enemy's death spreads its burn to enemies within 5 m.");
            U(Fire, 100, "Living Inferno", "Burning enemies scorch others within 3 m for 10% of their burn.");
            U(Frost, 25, "Deep Chill", "Your chills last 1% longer per Frost level.");
            U(Frost, 50, "Shatter", "Chilled enemies take +15% from physical hits.");
            U(Frost, 75, "Frostbite", "Chilled enemies deal 10% less damage.");
            U(Frost, 100, "Absolute Zero", "10 frost hits within 5 seconds freeze an enemy solid for 2 seconds.");
            U(Lightning, 25, "Conductive", "Lightning deals +20% to wet enemies.");
            U(Lightning, 50, "Arc", "Lightning hits have a 15% chance to jump to another enemy for 50%.");
            U(Lightning, 75, "Lightning Rod", "Lightning hits splash 15% to enemies within 4 m.");
            U(Lightning, 100, "Thunderstruck", "Every 5th lightning hit calls a bolt for 100% of the hit.");
            U(Arcane, 25, "Spellweaver", "Casting an Arcane spell makes your next spell cost 10% less Eitr.");
            U(Arcane, 50, "Eitr Sickness", "Arcane hits make the target take +1% magic damage per stack, up to +20%.");
            U(Arcane, 75, "Mana Spring", "Arcane crits restore 3% of your max Eitr.");
            U(Arcane, 100, "Arcane Surge", "Every 8th spell you cast costs no Eitr.");
            U(Spatial, 25, "Slipstream", "Casting a Spatial spell gives +20% movement speed for 3 seconds.");
            U(Spatial, 50, "Gravity Well", "Spatial spell hits slow enemies 25% for 3 seconds.");
            U(Spatial, 75, "Phase Shift", "Casting a Spatial spell gives 20% damage reduction for 2 seconds.");
            U(Spatial, 100, "Rift Echo", "Spatial spells have a 5% chance to reset their own cooldown.");
            U(Holy, 25, "Sacred Precision", "+5% crit chance on Holy spells and staffs, damage and healing.");
            U(Holy, 50, "Beacon", "Your Holy heals on allies also heal you for 20%.");
            U(Holy, 75, "Purify", "Your Holy heals remove one harmful effect (once per 10 s per target).");
            U(Holy, 100, "Blessed Continuance", "Your Holy damage and healing over time last 30% longer.");
            U(Spirit, 25, "Bane of the Dead", "Your Spirit damage deals +20% to Undead.");
            U(Spirit, 50, "Soul Siphon", "Your Spirit damage heals you for 5%.");
            U(Spirit, 75, "Exorcise", "Undead killed by your Spirit damage burst for 20% of their max health.");
            U(Spirit, 100, "Soul Harvest", "Spirit kills give +5% Spirit damage for 15 seconds, up to +25%.");
            U(Nature, 25, "Virulence", "Your poisons last 1% longer per Nature level, each tick as strong.");
            U(Nature, 50, "Regrowth", "Your Nature heals also heal 20% more over 5 seconds.");
            U(Nature, 75, "Thornskin", "Allies you heal with Nature reflect 10% of melee damage for 5 seconds.");
            U(Nature, 100, "Verdant Overflow", "Nature overhealing becomes a shield, up to 10% of max health.");
            U(Blood, 25, "Hemorrhage", "Your bleeds last 1% longer per Blood level, each tick as strong.");
            U(Blood, 50, "Blood Pact", "Spells that cost health give 20% back when they hit.");
            U(Blood, 75, "Sanguine Feast", "Your bleeds heal you for 5% of their damage.");
            U(Blood, 100, "Blood Frenzy", "Each bleeding enemy within 10 m gives +3% damage, up to +15%.");
            U(Shadow, 25, "Creeping Dark", "Your withers last 1% longer per Shadow level.");
            U(Shadow, 50, "Shadow Mend", "10% of your Shadow damage heals the most hurt ally within 15 m.");
            U(Shadow, 75, "Terror", "Shadow crits terrify the target for 2 seconds.");
            U(Shadow, 100, "Shadow Embrace", "Each enemy you're withering gives +2% Shadow damage, up to +20%.");
            U(Necrotic, 25, "Lingering Curse", "Your Necrotic debuffs last 1% longer per Necrotic level.");
            U(Necrotic, 50, "Grievous Wounds", "Necrotic damage cuts the target's healing by 30% for 6 seconds.");
            U(Necrotic, 75, "Hex Spread", "When a cursed enemy dies, its curses jump to the nearest enemy.");
            U(Necrotic, 100, "Withering Pact", "Each Necrotic curse on an enemy makes it deal 4% less damage, up to 20%.");
            U(Summoning, 25, "Bond", "Your summons get +1% health and +0.5% damage per Summoning level.");
            U(Summoning, 50, "Pack Tactics", "Your summons deal +15% to enemies you've hit in the last 5 seconds.");
            U(Summoning, 75, "Sacrifice", "When a summon dies, you heal 10% of its health and deal +10% for 8 seconds.");
            U(Summoning, 100, "Legion", "You can keep one more summon out.");
            U(Earth, 25, "Stoneskin", "Casting an Earth spell gives 10% damage reduction for 4 seconds.");
            U(Earth, 50, "Entangle", "Earth crits root the target for 1.5 seconds.");
            U(Earth, 75, "Seismic", "Your Earth damage deals +25% stagger.");
            U(Earth, 100, "Stoneguard", "Earth damage gives a shield of 5% of the damage, up to 10% of your max health.");
        }

        // ---------------- the damage readers ----------------

        private static float Dealt(Character target, float amount, HitData.DamageType type)
        {
            // Zero or negative input returns 0, so the callers' "> 0" checks skip that school.
            if (amount <= 0) return 0;
            try
            {
                // Scales by the target's resistance to this type through MonsterInfo.Multiplier;
                // any exception falls back to the raw amount.
                HitData.DamageModifier m = target.GetDamageModifiers().GetModifier(type);
                return amount * MonsterInfo.Multiplier(m);
            }
            catch { return amount; }
        }

        private static bool IsUndead(Character c)
        {
            try
            {
                // The family is compared without regard to case, and any failure counts as not
                // undead.
                return string.Equals(MonsterInfo.FamilyOf(c), "Undead",
                    StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        /// <summary>
        /// Per-key, per-target cooldown. Returns true and starts a new window of `seconds` when
        /// none is running, otherwise returns false without extending it. Keys "zero", "terror",
        /// "root" and "purify" each get their own inner dictionary, and no entry is ever removed.
        /// </summary>
        private static bool Ready(Character c, string key, float seconds)
        {
            Dictionary<Character, float> d;
            if (!_cd.TryGetValue(key, out d)) _cd[key] = d = new Dictionary<Character, float>();
            float next;
            if (d.TryGetValue(c, out next) && Time.time < next) return false;
            d[c] = Time.time + seconds;
            return true;
        }

        private static void Chain(Character from, HitData hit, float share, float range, int count)
        {
            // The source goes into `seen` first, so it can never be a jump target even though
            // EnemiesNear excludes nobody here.
            HashSet<Character> seen = new HashSet<Character>(); seen.Add(from);
            Character current = from;
            // Each jump searches from the last enemy hit, so a chain can travel `range` metres per
            // hop, and it stops early when no unseen enemy is in reach.
            for (int i = 0; i < count; i++)
            {
                Character best = null; float bestDist = float.MaxValue;
                foreach (Character c in SkillEffects.EnemiesNear(
                    current.transform.position, range, null))
                {
                    if (seen.Contains(c)) continue;
                    float d = Vector3.Distance(c.transform.position, current.transform.position);
                    if (d < bestDist) { bestDist = d; best = c; }
                }
                if (best == null) break;
                // Each jump clones the original hit, so every jump deals `share` of it rather than
                // a shrinking share of the one before.
                HitData h = hit.Clone();
                CombatBonuses.Scale(h, share);
                h.m_point = best.GetCenterPoint();
                // AfterHit reads SkillEffects.InProc to treat follow-up hits like this one
                // separately from the player's own hits.
                SkillEffects.ProcHit(best, h);
                seen.Add(best);
                current = best;
            }
        }

        // ---------------- the school hooks ----------------

        private static void BeforeHit(Character target, HitData hit)
        {
            Skills.SkillType skill = hit.m_skill;
            // Hits from non-school skills pass through unchanged.
            if (!MagicSchools.IsSchool(skill)) return;
            ref HitData.DamageTypes d = ref hit.m_damage;

            // Heat raises fire damage from any school, at 0.5% per stack on the target, so the
            // 40-stack cap set in AfterHit gives ×1.2.
            if (At(Fire, 50))
                d.m_fire *= 1f + 0.005f * SkillEffects.Stacks(target, Heat);

            // Counts as wet with the Wet status or while standing in water.
            if (skill == Lightning && At(Lightning, 25))
                if (SkillEffects.Has(target, Wet) || target.InWater())
                    d.m_lightning *= 1.2f;

            if (skill == Spirit && At(Spirit, 25) && IsUndead(target))
                d.m_spirit *= 1.2f;

            // Each Soul Harvest stack on the player adds 5%; five stacks give ×1.25.
            if (skill == Spirit && At(Spirit, 100))
                d.m_spirit *= 1f + 0.05f * SkillEffects.Stacks(Me, SoulHarvest);

            // Scales the whole hit. Withering targets are counted in Tick, capped at 10 stacks, so
            // at most ×1.2.
            if (skill == Shadow && At(Shadow, 100))
                CombatBonuses.Scale(hit, 1f + 0.02f *
                    SkillEffects.Stacks(Me, ShadowEmbrace));

            if (skill == Earth && At(Earth, 75))
                hit.m_staggerMultiplier *= 1.25f;

            // Blood Frenzy: the blood school's own power.
            if (At(Blood, 100))
                CombatBonuses.Scale(hit, 1f + 0.03f *
                    SkillEffects.Stacks(Me, BloodFrenzy));

            // Sacrifice's buff.
            if (SkillEffects.Mine(SacrificeBuff))
                CombatBonuses.Scale(hit, 1.1f);
        }

        /// <summary>Holy: five percent more crits.</summary>
        internal static float ExtraCritChance(HitData hit)
        {
            // Returns only the extra chance for the caller to add: 0.05 for Holy hits at Holy 25,
            // otherwise 0.
            if (hit == null || hit.m_skill != Holy || !At(Holy, 25)) return 0;
            return 0.05f;
        }

        private static void AfterHit(Character target, HitData hit, bool crit)
        {
            Skills.SkillType skill = hit.m_skill;
            // True for follow-up hits raised by these hooks; several perks skip those so splashes
            // and bursts do not set off further splashes.
            bool proc = SkillEffects.InProc;
            float total = hit.GetTotalDamage();
            // An estimate that compares current health with the hit's total before resistances.
            bool killed = target.GetHealth() <= total;
            HitData.DamageTypes d = hit.m_damage;

            // remember who was hit, for Pack Tactics
            if (Me != null && !proc) _recentTargets[target] = Time.time;

            // ---------------- Fire ----------------
            float fire = Dealt(target, d.m_fire, HitData.DamageType.Fire);
            if (fire > 0)
            {
                // Kindling: a burn worth 1% of the fire per Fire level over 5% of the level in
                // seconds (at least 1); at level 60 that is 0.6 × fire over 3 s.
                if (At(Fire, 25))
                    SkillEffects.Bleed(target, Kindling, fire * 0.01f * L(Fire),
                        Mathf.Max(1f, 5f * 0.01f * L(Fire)));
                if (At(Fire, 50))
                    SkillEffects.Debuff(target, Heat, 4f, 40, 0);
                if (At(Fire, 100) && !proc)
                    _inferno[target] = new Vector2(fire * 0.1f / 5f,
                        Time.time + 5f);
            }
            // Wildfire needs the target to be burning or hit with fire. Each enemy within 5 m
            // takes half of max(fire, 10), so a burning kill with no fire in the hit still spreads
            // 5.
            if (killed && At(Fire, 75) && !proc)
            {
                // Wildfire
                if (SkillEffects.Has(target, Burning) || fire > 0)
                    foreach (Character near in SkillEffects.EnemiesNear(
                        target.transform.position, 5f, target))
                    {
                        HitData h = SkillEffects.NewHit(near, Fire, target.transform.position);
                        h.m_damage.m_fire = Mathf.Max(fire, 10f) * 0.5f;
                        SkillEffects.ProcHit(near, h);
                    }
            }

            // ---------------- Frost ----------------
            float frost = Dealt(target, d.m_frost, HitData.DamageType.Frost);
            // Frost perks apply only when the target does not resist frost (multiplier at least
            // 1).
            if (frost > 0 && MonsterInfo.Multiplier(SafeMod(target, HitData.DamageType.Frost)) >= 1f)
            {
                // Base length is the frost share of max health times 10 s, so 50 frost on 500
                // health gives 1 s before the Frost level stretch and the 1 s floor.
                float seconds = frost / Mathf.Max(1f, target.GetMaxHealth()) * 10f;
                // MageRoot.NoChill blocks only Deep Chill; Shatter and Frostbite still apply.
                if (At(Frost, 25) && !MageRoot.NoChill)
                    SkillEffects.Debuff(target, DeepChill,
                        Mathf.Max(1f, seconds * (1f + 0.01f * L(Frost))), 1, 40f);
                if (At(Frost, 50))
                    SkillEffects.Debuff(target, Shatter,
                        Mathf.Max(1f, seconds * (1f + 0.01f * L(Frost))), 1, 0);
                if (At(Frost, 75))
                    SkillEffects.Debuff(target, Frostbite,
                        Mathf.Max(1f, seconds * (1f + 0.01f * L(Frost))), 1, 0);
                // Absolute Zero keeps a 5-second window of frost hit times per non-boss target.
                // Thanks to the && order, the 15 s "zero" cooldown starts only when 10 hits are
                // reached, and the window clears after a freeze.
                if (At(Frost, 100) && !target.IsBoss())
                {
                    List<float> hits;
                    if (!_frostHits.TryGetValue(target, out hits))
                        _frostHits[target] = hits = new List<float>();
                    hits.Add(Time.time);
                    hits.RemoveAll(x => Time.time - x > 5f);
                    if (hits.Count >= 10 && Ready(target, "zero", 15f))
                    {
                        hits.Clear();
                        SkillEffects.Debuff(target, Frozen, 2f, 1, 100f);
                    }
                }
            }

            // ---------------- Lightning ----------------
            if (skill == Lightning && !proc && d.m_lightning > 0)
            {
                // Arc
                if (At(Lightning, 50) && UnityEngine.Random.value < 0.15f)
                    Chain(target, hit, 0.5f, 6f, 1);

                // Lightning Rod
                if (At(Lightning, 75))
                    foreach (Character near in SkillEffects.EnemiesNear(target.transform.position,
                        4f, target))
                    {
                        // Every enemy within 4 m, except the target, gets 15% of the full hit.
                        HitData h = hit.Clone();
                        CombatBonuses.Scale(h, 0.15f);
                        h.m_point = near.GetCenterPoint();
                        SkillEffects.ProcHit(near, h);
                    }

                // Thunderstruck
                if (At(Lightning, 100))
                {
                    // The buff shows the hits left before a bolt; after 3 hits it shows 2, and on
                    // each 5th hit the remainder is 0, so it shows 5 again.
                    _lightningHits++;
                    SE_ZallaRex_SkillBuff b = SkillEffects.Apply(Thunder, 600f,
                        0, 5, "Lightning hits until the next bolt");
                    if (b != null)
                        b.Stacks = Mathf.Max(1, 5 - _lightningHits % 5);
                    if (_lightningHits % 5 == 0)
                    {
                        // On every 5th hit, a full copy of the hit lands 0.5 s later through
                        // SkillEffects.Later.
                        ZallaRex.Paladin.PalVisuals.Thunderstrike(target.transform.position);
                        HitData h = hit.Clone();
                        h.m_point = target.GetCenterPoint();
                        SkillEffects.Later(target, h, 0.5f);
                    }
                }
            }

            // ---------------- Arcane ----------------
            if (skill == Arcane)
            {
                // Eitr Sickness lasts 10 s and stacks to 20; DamageTaken adds 1% magic damage
                // taken per stack.
                if (At(Arcane, 50))
                    SkillEffects.Debuff(target, EitrSickness, 10f,
                        20, 0);
                if (At(Arcane, 75) && crit)
                    Me.AddEitr(Me.GetMaxEitr() * 0.03f);
            }

            // ---------------- Spatial ----------------
            if (skill == Spatial && At(Spatial, 50))
                SkillEffects.Debuff(target, GravityWell, 3f, 1, 25f);

            // ---------------- Spirit ----------------
            float spirit = Dealt(target, d.m_spirit, HitData.DamageType.Spirit);
            if (skill == Spirit && spirit > 0)
            {
                if (At(Spirit, 50))
                    Heal(Me, spirit * 0.05f, Spirit);
                if (killed && At(Spirit, 75) && IsUndead(target) && !proc)
                    foreach (Character near in SkillEffects.EnemiesNear(target.transform.position,
                        4f, target))
                    {
                        HitData h = SkillEffects.NewHit(near, Spirit, target.transform.position);
                        // Exorcise: each enemy within 4 m takes 20% of the slain undead's max
                        // health as spirit damage.
                        h.m_damage.m_spirit = target.GetMaxHealth() * 0.2f;
                        SkillEffects.ProcHit(near, h);
                    }
                // No proc check here, so kills by follow-up hits also grant Soul Harvest stacks
                // (up to 5 for 15 s).
                if (killed && At(Spirit, 100))
                    SkillEffects.Apply(SoulHarvest, 15f, 1, 5,
                        "+5% Spirit damage per stack");
            }

            // ---------------- Nature ----------------
            float poison = Dealt(target, d.m_poison, HitData.DamageType.Poison);
            // Virulence applies to poison from any hit, not only the Nature skill: 1% of the
            // poison per level over 0.08 s per level, so at level 50 it is 0.5 × poison over 4 s.
            if (poison > 0 && At(Nature, 25))
                SkillEffects.Bleed(target, Virulence, poison * 0.01f * L(Nature),
                    Mathf.Max(1f, 0.08f * L(Nature)));

            // ---------------- Blood ----------------
            if (skill == Blood && _bloodPact > 0 && At(Blood, 50))
            {
                // Blood Pact returns 20% of the stored health cost through the Blood heal path,
                // then clears it so one cast pays back once.
                Heal(Me, _bloodPact * 0.2f, Blood);
                _bloodPact = 0;
            }

            // ---------------- Shadow ----------------
            if (skill == Shadow)
            {
                // Withering goes on every Shadow hit whatever the level; Shadow 25 stretches the 8
                // s base by 1% per level, to 16 s at level 100.
                SkillEffects.Debuff(target, ShadowMark,
                    8f * (At(Shadow, 25) ? 1f + 0.01f * L(Shadow) : 1f),
                    1, 0);
                if (At(Shadow, 50))
                    HealMostHurt(total * 0.1f, Shadow);
                // Terror needs a crit on a non-boss target and a free 20 s "terror" cooldown for
                // that target.
                if (At(Shadow, 75) && crit && !target.IsBoss() && Ready(target, "terror", 20f))
                    SkillEffects.Debuff(target, Terror, 2f, 1, 60f);
            }

            // ---------------- Necrotic ----------------
            if (skill == Necrotic)
            {
                // One stretch factor serves the curse, Grievous Wounds and the spread on death.
                float stretch = At(Necrotic, 25) ? 1f + 0.01f * L(Necrotic) : 1f;
                // The Necrotic curse stacks to 5; DamageDealt turns those stacks into the
                // Withering Pact reduction.
                SkillEffects.Debuff(target, NecroticMark, 10f * stretch,
                    5, 0);
                if (At(Necrotic, 50))
                    SkillEffects.Debuff(target, Grievous, 6f * stretch, 1, 0);

                if (killed && At(Necrotic, 75))
                {
                    // Finds the nearest enemy within 8 m of the dead target; with <=, a later
                    // enemy at the same distance replaces an earlier one.
                    Character next = null; float dist = 8f;
                    foreach (Character near in SkillEffects.EnemiesNear(target.transform.position,
                        8f, target))
                    {
                        float dd = Vector3.Distance(near.transform.position, target.transform.position);
                        if (dd <= dist) { dist = dd; next = near; }
                    }
                    if (next != null)
                    {
                        // The spread applies one fresh application of each curse with the same
                        // stretch, not the dead target's stack count.
                        SkillEffects.Debuff(next, NecroticMark, 10f * stretch,
                            5, 0);
                        if (At(Necrotic, 50))
                            SkillEffects.Debuff(next, Grievous, 6f * stretch, 1, 0);
                    }
                }
            }

            // ---------------- Earth ----------------
            if (skill == Earth)
            {
                // Entangle needs a crit on a non-boss target and a free 15 s "root" cooldown.
                if (At(Earth, 50) && crit && !target.IsBoss() && Ready(target, "root", 15f))
                    SkillEffects.Debuff(target, Rooted, 1.5f, 1, 100f);

                if (At(Earth, 100))
                {
                    // Reads the current Stoneguard amount from the player's effects. The new
                    // shield is 5% of the hit's total, limited so the shield stays at or below 10%
                    // of max health: with 200 max, 15 held and a 100 hit, it adds min(5, 5) = 5.
                    float have = 0;
                    foreach (StatusEffect se in Me.GetSEMan().GetStatusEffects())
                        if (se is SE_ZallaRex_SkillShield && se.name.Contains("stoneguard"))
                            have = ((SE_ZallaRex_SkillShield)se).Amount;
                    float add = Mathf.Min(total * 0.05f,
                        Mathf.Max(0f, Me.GetMaxHealth() * 0.1f - have));
                    if (add > 0) SkillEffects.Shield(Me, Stoneguard, add, 10f);
                }
            }
        }

        private static HitData.DamageModifier SafeMod(Character c, HitData.DamageType type)
        {
            // Any failure reads as a Normal modifier, so the frost check in AfterHit falls back to
            // the plain case.
            try { return c.GetDamageModifiers().GetModifier(type); }
            catch { return HitData.DamageModifier.Normal; }
        }

        private static void Heal(Character target, float amount, Skills.SkillType school)
        {
            // Does nothing for a null target or a non-positive amount; otherwise the school's
            // HealAmount adjustment runs before Character.Heal.
            if (target == null || amount <= 0) return;
            target.Heal(MagicSchools.HealAmount(school, target, amount), true);
        }

        private static void HealMostHurt(float amount, Skills.SkillType school)
        {
            // Picks the lowest health fraction among players within 15 m of the local player.
            // Starting at 2 lets any fraction win, the Max(1, …) guards against a zero max, and
            // with no player found the local player is healed.
            Player best = null; float worst = 2f;
            List<Player> all = new List<Player>();
            Player.GetPlayersInRange(Me.transform.position, 15f, all);
            foreach (Player p in all)
            {
                float r = p.GetHealth() / Mathf.Max(1f, p.GetMaxHealth());
                if (r < worst) { worst = r; best = p; }
            }
            Heal(best ?? Me, amount, school);
        }

        // ---------------- hits on me ----------------

        private static void OnMe(HitData hit)
        {
            // Phase Shift and Stoneskin multiply together, so with both active an incoming hit is
            // cut to 0.72.
            if (SkillEffects.Mine(PhaseShift)) hit.ApplyModifier(0.8f);
            if (SkillEffects.Mine(Stoneskin)) hit.ApplyModifier(0.9f);

            // Thornskin: melee reflects.
            if (SkillEffects.Mine(Thornskin) && !hit.m_ranged)
            {
                Character a = hit.GetAttacker();
                if (a != null && a != Me && !a.IsDead())
                {
                    HitData r = SkillEffects.NewHit(a, Nature, Me.transform.position);
                    r.m_damage.m_damage = hit.GetTotalDamage() * 0.1f;
                    SkillEffects.ProcHit(a, r);
                }
            }
        }

        // ---------------- damage multipliers the mod asks for ----------

        private static float DamageDealt(Character attacker, Character target, HitData hit)
        {
            // Multiplier on damage the attacker deals. Frostbite gives 0.9, and Withering Pact
            // removes 4% per curse stack, capped at 5 stacks (0.8), once the local player has
            // Necrotic 100.
            float m = 1f;
            if (SkillEffects.Has(attacker, Frostbite)) m *= 0.9f;
            int necrotics = Mathf.Min(5, SkillEffects.Stacks(attacker, NecroticMark));
            if (necrotics > 0 && At(Necrotic, 100))
                m *= 1f - 0.04f * necrotics;

            // Summons with skills.
            if (IsMySummon(attacker))
            {
                // Bond adds 0.5% per Summoning level, so level 100 gives ×1.5.
                if (At(Summoning, 25)) m *= 1f + 0.005f * L(Summoning);
                float t;
                // Pack Tactics requires that the local player hit this target within the last 5 s.
                if (At(Summoning, 50) && target != null
                    && _recentTargets.TryGetValue(target, out t)
                    && Time.time - t <= 5f)
                    m *= 1.15f;
            }
            return m;
        }

        private static float DamageTaken(Character target, HitData hit)
        {
            float m = 1f;
            HitData.DamageTypes d = hit.m_damage;
            // Shatter adds 15% when the hit has any blunt, slash or pierce damage.
            if (SkillEffects.Has(target, Shatter) && d.m_blunt + d.m_slash + d.m_pierce > 0)
                m *= 1.15f;
            int sick = SkillEffects.Stacks(target, EitrSickness);
            // Each Eitr Sickness stack adds 1%, and only to hits from magic skills.
            if (sick > 0 && MagicSchools.IsMagic(hit.m_skill))
                m *= 1f + 0.01f * sick;
            return m;
        }

        // ---------------- healing ----------------

        /// <summary>The schools' heals pass through here.</summary>
        internal static float OnHeal(Skills.SkillType school, Character target, float amount)
        {
            // With skills off or nothing to heal, the amount is returned unchanged.
            if (!ZallarexSkills.On || Me == null || target == null || amount <= 0) return amount;

            // Heal crits.
            float chance = Crits.Chance(true) + ZallarexSkills.Level(school) * 0.001f
                           + (school == Holy && At(Holy, 25) ? 0.05f : 0);
            if (UnityEngine.Random.value < chance)
            {
                amount *= 2f;
                Crits.ShowCrit(target, target.GetCenterPoint(), false);
            }

            // Missing health is read before this heal applies; any amount beyond it counts as
            // overheal for Verdant Overflow.
            float missing = Mathf.Max(0f, target.GetMaxHealth() - target.GetHealth());

            // Holy heals.
            if (school == Holy)
            {
                if (At(Holy, 50) && target != Me)
                    Me.Heal(amount * 0.2f);
                // Purify spends its 10 s per-target cooldown even when the target has nothing to
                // remove.
                if (At(Holy, 75) && Ready(target, "purify", 10f))
                    Purify(target);
            }

            // Nature heals.
            if (school == Nature)
            {
                if (At(Nature, 50))
                    SkillEffects.Hot(target, Regrowth, amount * 0.2f, 5f);
                // Allies receive Thornskin as a debuff-type effect, while the player gets it
                // through Apply, which OnMe checks with Mine.
                if (At(Nature, 75) && target != Me)
                    SkillEffects.Debuff(target, Thornskin, 5f, 1, 0);
                if (At(Nature, 75) && target == Me)
                    SkillEffects.Apply(Thornskin, 5f, 1, 1,
                        "Melee attackers take 10% back");
                // Verdant Overflow turns overheal into a 10 s shield capped at 10% of max health:
                // a heal of 80 with 30 missing gives 50 before the cap.
                if (At(Nature, 100) && amount > missing)
                    SkillEffects.Shield(target, Verdant,
                        Mathf.Min(amount - missing, target.GetMaxHealth() * 0.1f), 10f);
            }

            return amount;
        }

        /// <summary>
        /// Removes only the first effect from Harmful that the target has, so list order decides
        /// which one goes.
        /// </summary>
        private static void Purify(Character target)
        {
            SEMan sem = target.GetSEMan();
            foreach (string name in Harmful)
            {
                int hash = name.GetStableHashCode();
                if (sem.HaveStatusEffect(hash))
                {
                    sem.RemoveStatusEffect(hash, true);
                    return;
                }
            }
        }

        // ---------------- bleeds ----------------

        /// <summary>The Blood school's power over bleeding.</summary>
        internal static void OnBleed(ref float total, ref float seconds)
        {
            // Hemorrhage multiplies total and duration by the same factor, so each tick keeps its
            // strength.
            if (!ZallarexSkills.On || Me == null) return;
            if (At(Blood, 25))
            {
                float mult = 1f + 0.01f * L(Blood);
                total *= mult; seconds *= mult;
            }
            // Sanguine Feast heals at once, from the already scaled total.
            if (At(Blood, 75))
                Heal(Me, total * 0.05f, Blood);
        }

        // ---------------- cast costs ----------------

        /// <summary>Spellweaver and Arcane Surge, asked before a cast is paid for.</summary>
        internal static float CastCostMult(ZallarexSkill s)
        {
            // Non-school skills and a disabled system pay full cost.
            if (!ZallarexSkills.On || s == null || string.IsNullOrEmpty(s.School)) return 1f;
            float mult = 1f;
            if (SkillEffects.Mine(Spellweaver))
                mult *= 0.9f;
            // Arcane Surge overrides the Spellweaver discount and makes every eighth cast free,
            // using the counter before OnCast raises it.
            if (At(Arcane, 100) && (_casts + 1) % 8 == 0)
                mult = 0f;
            return mult;
        }

        /// <summary>What a cast sets off: the next-spell weave, Arcane Surge, school movement.</summary>
        internal static void OnCast(ZallarexSkill s, float cost)
        {
            if (!ZallarexSkills.On || s == null || string.IsNullOrEmpty(s.School) || Me == null) return;
            Skills.SkillType school = MagicSchools.Of(s.School);

            // Any school cast uses up Spellweaver first; an Arcane cast then grants it again
            // below.
            if (SkillEffects.Mine(Spellweaver))
                SkillEffects.Remove(Me, Spellweaver);

            // Counts every school cast at any Arcane level, so the Surge cycle keeps its place
            // even before level 100.
            _casts++;
            if (At(Arcane, 100))
            {
                SE_ZallaRex_SkillBuff b = SkillEffects.Apply(Surge, 600f,
                    0, 8, "Spells until a free one");
                // Shows the casts left before a free one: at 7 casts it shows 1, matching the free
                // eighth in CastCostMult.
                if (b != null) b.Stacks = Mathf.Max(1, 8 - _casts % 8);
            }

            if (school == Arcane && At(Arcane, 25))
                SkillEffects.Apply(Spellweaver, 60f, 1, 1,
                    "Your next spell costs 10% less Eitr");

            if (school == Spatial)
            {
                if (At(Spatial, 25))
                    SkillEffects.Apply(Slipstream, 3f, 1, 1,
                        "+20% movement speed", 20f);
                if (At(Spatial, 75))
                    SkillEffects.Apply(PhaseShift, 2f, 1, 1,
                        "20% damage reduction");
                if (At(Spatial, 100) && UnityEngine.Random.value < 0.05f)
                {
                    // Rift Echo clears the cooldown of the spell just cast on a 5% roll.
                    s.ResetCooldown();
                    Me.Message(MessageHud.MessageType.Center, "<color=#b48cff>Rift Echo!</color>");
                }
            }

            if (school == Earth && At(Earth, 25))
                SkillEffects.Apply(Stoneskin, 4f, 1, 1,
                    "10% damage reduction");

            // Only health-paid casts overwrite the stored cost; other casts leave it alone.
            if (s._costType == CostType.Health)
                _bloodPact = cost;
        }

        // ---------------- summons ----------------

        /// <summary>Whether a character is one of this player's summons.</summary>
        internal static bool IsMySummon(Character c)
        {
            // Players, untamed characters, null input and a missing local player never count.
            if (c == null || c.IsPlayer() || !c.IsTamed() || Me == null) return false;
            if (ZallarexSummons.IsSummon(c))
            {
                // Summons from this mod count only when this client owns them, their stored
                // summoner id matches the player and they are within 80 m.
                ZNetView z = c.GetComponent<ZNetView>();
                return z != null && z.IsValid() && z.IsOwner()
                    && z.GetZDO().GetLong("zallarex_summoner", 0) == Me.GetPlayerID()
                    && Vector3.Distance(c.transform.position, Me.transform.position)
                        < 80f;
            }
            // Other tamed creatures count only with a Tameable that has an unsummon distance or an
            // owner skill, while this client owns them within 80 m.
            Tameable t = c.GetComponent<Tameable>();
            if (t == null || (t.m_unsummonDistance <= 0 && t.m_levelUpOwnerSkill == Skills.SkillType.None))
                return false;
            ZNetView v = c.GetComponent<ZNetView>();
            return v != null && v.IsOwner()
                && Vector3.Distance(c.transform.position, Me.transform.position)
                    < 80f;
        }

        /// <summary>Marks a summon whose health has already been scaled.</summary>
        private sealed class Bonded { }
        /// <summary>
        /// ConditionalWeakTable lets a summon be collected with its mark, and the mark makes Bond
        /// scale each summon only once.
        /// </summary>
        private static readonly ConditionalWeakTable<Character, Bonded> _bonded = new ConditionalWeakTable<Character, Bonded>();

        // ---------------- the once-a-second pass ----------------

        internal static void Tick()
        {
            // Called every frame, but the body runs once per gathered second; the reset discards
            // any overshoot.
            if (!ZallarexSkills.On || Me == null || Me.IsDead()) return;
            if ((_second += Time.deltaTime) < 1f) return;
            _second = 0;

            // Living Inferno
            if (_inferno.Count > 0)
            {
                // Finished entries are collected first and removed after the loop, since a
                // Dictionary can't change while it is being enumerated.
                List<Character> done = new List<Character>();
                foreach (KeyValuePair<Character, Vector2> i in _inferno)
                {
                    if (i.Key == null || i.Key.IsDead() || Time.time > i.Value.y) { done.Add(i.Key); continue; }
                    // Living Inferno: every enemy within 3 m of a burning target takes the stored
                    // per-second fire.
                    foreach (Character c in SkillEffects.EnemiesNear(i.Key.transform.position,
                        3f, i.Key))
                    {
                        HitData h = SkillEffects.NewHit(c, Fire, i.Key.transform.position);
                        h.m_damage.m_fire = i.Value.x;
                        SkillEffects.ProcHit(c, h);
                    }
                }
                foreach (Character d in done) _inferno.Remove(d);
            }

            // Blood Frenzy and Shadow Embrace: a second of whatever is around you.
            int bleeding = 0, withered = 0;
            // Enemies are gathered within 30 m, but bleeding counts only within 10 m, while
            // withering counts anywhere in the 30 m.
            foreach (Character c in SkillEffects.EnemiesNear(Me.transform.position,
                30f, null))
            {
                if (Vector3.Distance(c.transform.position, Me.transform.position) <= 10f)
                {
                    if (SkillEffects.Has(c, "ZallaRex_SK_bleed".GetStableHashCode())
                        || SkillEffects.Has(c, "ZallaRex_Bleeding".GetStableHashCode()))
                        bleeding++;
                }
                if (SkillEffects.Has(c, ShadowMark)) withered++;
            }
            if (At(Blood, 100) && bleeding > 0)
            {
                // The 1.5 s duration is renewed each second, so the buff fades about half a second
                // after the last bleeding enemy is gone; stacks equal the count, capped at 5.
                SE_ZallaRex_SkillBuff b = SkillEffects.Apply(BloodFrenzy, 1.5f, 0, 5,
                    "+3% damage per stack");
                if (b != null) b.Stacks = Mathf.Min(5, bleeding);
            }
            if (At(Shadow, 100) && withered > 0)
            {
                SE_ZallaRex_SkillBuff b = SkillEffects.Apply(ShadowEmbrace, 1.5f, 0, 10,
                    "+2% Shadow damage per stack");
                if (b != null) b.Stacks = Mathf.Min(10, withered);
            }

            // Bond: each summon's health is scaled once.
            if (At(Summoning, 25))
                foreach (Character c in Character.GetAllCharacters())
                    if (IsMySummon(c) && !_bonded.TryGetValue(c, out _))
                    {
                        _bonded.Add(c, new Bonded());
                        float mult = 1f + 0.01f * L(Summoning);
                        float r = c.GetHealth() / Mathf.Max(1f, c.GetMaxHealth());
                        c.SetMaxHealth(c.GetMaxHealth() * mult);
                        c.SetHealth(c.GetMaxHealth() * r);
                    }

            // Pruning runs only above 64 entries and drops targets whose stamps are older than 10
            // s.
            if (_recentTargets.Count > 64)
            {
                List<Character> dead = new List<Character>();
                foreach (KeyValuePair<Character, float> p in _recentTargets)
                    if (p.Key == null || Time.time - p.Value > 10f) dead.Add(p.Key);
                foreach (Character d in dead) _recentTargets.Remove(d);
            }
        }

        // ---------------- state ----------------

        private static readonly int Burning = "Burning".GetStableHashCode();
        private static readonly int Chilled = "Frost".GetStableHashCode();
        private static readonly int Wet = "Wet".GetStableHashCode();
        private static readonly int Poisoned = "Poison".GetStableHashCode();
        /// <summary>
        /// Cooldown maps for Ready, one per key, each keyed by target.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<Character, float>> _cd
            = new Dictionary<string, Dictionary<Character, float>>();
        private static readonly Dictionary<Character, List<float>> _frostHits
            = new Dictionary<Character, List<float>>();
        /// <summary>
        /// Purify scans this list in order and removes the first match.
        /// </summary>
        private static readonly string[] Harmful =
        {
            "Poison", "Burning", "Frost", "ZallaRex_SK_bleed", "ZallaRex_Bleeding",
            "ZallaRex_Cursed", "ZallaRex_Wither", "ZallaRex_SK_mortalwounds", "ZallaRex_SK_grievous",
        };
        private static readonly Dictionary<Character, float> _recentTargets
            = new Dictionary<Character, float>();
        private static readonly Dictionary<Character, Vector2> _inferno
            = new Dictionary<Character, Vector2>();

        /// <summary>
        /// TryRef returns null instead of throwing if SE_Shield lacks the field, so a failed lookup
        /// can't break static setup.
        /// </summary>
        private static readonly AccessTools.FieldRef<SE_Shield, float> ShieldTaken
            = TryRef("m_damage");
        private static AccessTools.FieldRef<SE_Shield, float> TryRef(string f)
        {
            try { return AccessTools.FieldRefAccess<SE_Shield, float>(f); }
            catch { return null; }
        }

        // ---------------- the patched hooks ----------------

        internal static void Patch(Harmony h)
        {
            // With skills off, no method is patched.
            if (!ZallarexSkills.On) return;

            // Summoning gets and gives practice.
            P(typeof(Character), "Damage", new[] { typeof(HitData) },
                null, "SummonHitPost");
            P(typeof(Character), "OnDeath", null, "SummonDeathPre");
            // Prefix on the summon limit, so Legion can raise the argument before the original
            // runs.
            P(typeof(Tameable), "UnsummonMaxInstances", new[] { typeof(int) },
                "LegionPre");

            // Holy and Arcane are paid by the absorber as well.
            P(typeof(SE_Shield), "OnDamaged", null, "ShieldPre", "ShieldPost");
            // DeclaredMethod finds the barrier's own OnDamaged only; when it exists, it is patched
            // with its own error log.
            System.Reflection.MethodInfo barrier = AccessTools.DeclaredMethod(
                typeof(SE_ZallaRex_ArcaneBarrier), "OnDamaged", null, null);
            if (barrier != null)
                try { h.Patch(barrier, prefix: new HarmonyMethod(typeof(MagicBonuses), "BarrierPre"), postfix: new HarmonyMethod(typeof(MagicBonuses), "BarrierPost")); }
                catch (Exception e) { Plugin.Log.LogWarning("Magic bonuses (Arcane Barrier): " + e.Message); }

            // Local helper that finds a method by name, and by argument types when given. A
            // missing method is logged and skipped, and patch errors are caught so one failure
            // does not stop the remaining patches.
            void P(Type t, string method, Type[] args, string prefix = null, string postfix = null) {
                try {
                    System.Reflection.MethodInfo m = args != null
                        ? AccessTools.Method(t, method, args, null)
                        : AccessTools.Method(t, method);
                    if (m == null)
                    {
                        Plugin.Log.LogWarning("Magic bonuses: " + t.Name + "." + method + " not found (game update?)");
                        return;
                    }
                    h.Patch(m,
                        prefix: prefix != null ? new HarmonyMethod(typeof(MagicBonuses), prefix) : null,
                        postfix: postfix != null ? new HarmonyMethod(typeof(MagicBonuses), postfix) : null);
                } catch (Exception e) {
                    Plugin.Log.LogWarning("Magic bonuses (" + t.Name + "." + method + "): " + e.Message);
                }
            }
        }

        private static void SummonHitPost(Character __instance, HitData __0)
        {
            try
            {
                // Only hits on untamed non-players count, so summons fighting the player's side
                // grant nothing.
                if (__0 == null || __instance == null || __instance.IsPlayer() || __instance.IsTamed()) return;
                Character a = __0.GetAttacker();
                // Summons from this mod are excluded here; only other tamed creatures counted by
                // IsMySummon give Summoning experience.
                if (!IsMySummon(a) || ZallarexSummons.IsSummon(a)) return;
                ZallarexSkills.Grant(Me, Summoning, WeaponSkills.DamageExp(WeaponSkills.Dealt(__instance, __0)));
            }
            catch { }
        }

        private static void SummonDeathPre(Character __instance)
        {
            try
            {
                // Runs as a prefix, while the summon still reports its max health; heals the
                // player 10% of it and grants the 8 s Sacrifice buff.
                if (!IsMySummon(__instance) || !At(Summoning, 75)) return;
                Me.Heal(__instance.GetMaxHealth() * 0.1f);
                SkillEffects.Apply(SacrificeBuff, 8f, 1, 1,
                    "+10% damage");
            }
            catch { }
        }

        private static void LegionPre(Tameable __instance, ref int __0)
        {
            // At Summoning 100, the limit passed to the original is one higher.
            if (At(Summoning, 100)) __0 += 1;
        }

        private static void ShieldPre(SE_Shield __instance, HitData __0, out float __state)
        {
            // -1 marks a shield that is not the player's; otherwise the prefix records the damage
            // before absorption.
            __state = -1;
            try { if (__instance.m_character == Me && __0 != null) __state = __0.GetTotalDamage(); }
            catch { }
        }
        private static void ShieldPost(SE_Shield __instance, HitData __0, float __state)
        {
            try
            {
                if (__state < 0 || __0 == null) return;
                // The drop in total damage is what the shield absorbed: 50 before and 20 after
                // gives 30 toward Holy experience.
                float used = __state - __0.GetTotalDamage();
                if (used > 0) ZallarexSkills.Grant(Me, Holy, WeaponSkills.DamageExp(used));
            }
            catch { }
        }
        private static void BarrierPre(StatusEffect __instance, HitData __0, out float __state)
        {
            // Same pairing as the shield hooks: -1 skips the postfix for barriers on other
            // characters.
            __state = -1;
            try { if (__instance.m_character == Me && __0 != null) __state = __0.GetTotalDamage(); }
            catch { }
        }
        private static void BarrierPost(HitData __0, float __state)
        {
            try
            {
                if (__state < 0 || __0 == null) return;
                // What the Arcane barrier absorbed becomes Arcane experience, measured the same
                // way as shield absorption.
                float used = __state - __0.GetTotalDamage();
                if (used > 0) ZallarexSkills.Grant(Me, Arcane, WeaponSkills.DamageExp(used));
            }
            catch { }
        }
    }
}
