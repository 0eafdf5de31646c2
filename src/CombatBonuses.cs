/*
 * Adds the weapon, blocking and movement skill perks to the local player. Register turns each perk
 * into a buff or debuff id, lists the unlock texts and adds delegates to the SkillEffects and
 * MovementSkills hook lists. Patch installs Harmony prefixes and postfixes on attack, stagger,
 * projectile, reload and block methods. The Attack.Start postfix counts swings and combos in
 * static fields, and BeforeHit and AfterHit read those fields to gate once-per-swing and finisher
 * effects. Tick runs each frame and drives the timed perks from sprint, swim, jump, crouch and
 * stagger state kept in more static fields. Register and Patch both do nothing unless
 * ZallarexSkills.On is set.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ZallaRex
{
    /// <summary>
    /// The rewards of the weapon and movement skills: the unlocks at 25 / 50 / 75 / 100 and their passives. Every hook
    /// is guarded, so anything that doesn't bind leaves the game exactly as it is.
    /// </summary>
    internal static class CombatBonuses
    {
        /// <summary>
        /// Short aliases for the vanilla skill types, so the many skill checks below stay on one
        /// line. The added weapon skills and the movement skills are properties further down.
        /// </summary>
        private static readonly Skills.SkillType Swords = Skills.SkillType.Swords, Knives = Skills.SkillType.Knives,
            Axes = Skills.SkillType.Axes, Clubs = Skills.SkillType.Clubs, Spears = Skills.SkillType.Spears,
            Polearms = Skills.SkillType.Polearms, Unarmed = Skills.SkillType.Unarmed, Bows = Skills.SkillType.Bows,
            Crossbows = Skills.SkillType.Crossbows, Blocking = Skills.SkillType.Blocking;

        /// <summary>
        /// Reflected handle to Humanoid.m_leftItem, the off-hand item, used to tell whether a
        /// shield is equipped. It is null if the field is missing, so every read goes through ?. or
        /// sits inside a try.
        /// </summary>
        private static readonly FieldInfo FLeftItem = AccessTools.Field(typeof(Humanoid), "m_leftItem"); // the shield

        /// <summary>
        /// Copy of the Mortal Wounds effect id that other code can read. It stays 0 until Register
        /// has run past its early return.
        /// </summary>
        internal static int MortalWoundsHash;

        /// <summary>
        /// Effect ids returned by SkillEffects.Buff, Debuff and Dot in Register. The Apply, Has,
        /// Stacks, Mine and Remove calls below name their effect by one of these. They stay 0 when
        /// Register returns early.
        /// </summary>
        private static int Riposte, Relentless, Blademaster, Momentum, Rapid, Bleed, MortalWounds, BattleMomentum,
            Rampage, Skull, Crippled, Juggernaut, Pinned, ChainCd, BattleControl, Flurry, FlowState,
            BounceCd, Volley, InstantReload, RollMomentum, Opportunist, Acrobatic, Phantom, QuickStart,
            QuickCd, Breakaway, SecondWindCd, Marathon, FightFlight, TidalCd, Parkour, AirCd,
            Aquatic, LungsCd, Lungs, Predator, WaveRunner, VanishCd;

        private static Player Me => Player.m_localPlayer;
        private static float L(Skills.SkillType t) { return ZallarexSkills.Level(t); }
        /// <summary>
        /// True only while the skill system is on, a local player exists and that player's level in
        /// the skill reaches the threshold. Most perk checks go through it, so they all switch off
        /// together when no player is loaded.
        /// </summary>
        private static bool At(Skills.SkillType t, int level) { return ZallarexSkills.On && Me != null && L(t) >= level; }
        /// <summary>
        /// Skill type of the weapon the local player holds. It is None when there is no player, no
        /// weapon or no shared data.
        /// </summary>
        private static Skills.SkillType Held { get { return Me?.GetCurrentWeapon()?.m_shared?.m_skillType ?? Skills.SkillType.None; } }

        /// <summary>
        /// The added weapon skills come from WeaponSkills and are read at each use, not cached in
        /// readonly fields like the vanilla aliases above.
        /// </summary>
        private static Skills.SkillType Greatswords => WeaponSkills.Greatswords;
        private static Skills.SkillType Battleaxes => WeaponSkills.Battleaxes;
        private static Skills.SkillType Sledges => WeaponSkills.Sledges;
        private static Skills.SkillType Dodge => Skills.SkillType.Dodge;
        private static Skills.SkillType Run => Skills.SkillType.Run;
        private static Skills.SkillType Jump => Skills.SkillType.Jump;
        private static Skills.SkillType Swim => Skills.SkillType.Swim;
        private static Skills.SkillType Sneak => Skills.SkillType.Sneak;

        // Per-swing state, read from Attack::Start
        private static int _swing, _comboCount;
        /// <summary>
        /// Time.time of the last counted swing. A swing 1.6 seconds or more later starts a new
        /// combo.
        /// </summary>
        private static float _lastSwing;
        /// <summary>
        /// _secondary is set for secondary attacks. _finisher is true on every third primary swing
        /// in a row with the same weapon skill; see AttackStartPost.
        /// </summary>
        private static bool _secondary, _finisher;                    // the combo's own finisher
        private static Skills.SkillType _swingSkill = Skills.SkillType.None;
        /// <summary>
        /// Set in BeforeHit from the target's BaseAI and read by AfterHit for Ambush and Assassin,
        /// so it reflects the most recent BeforeHit call.
        /// </summary>
        private static bool _unawareTarget;
        /// <summary>
        /// Set by the Projectile.OnHit prefix and cleared by its postfix, so ChainImpale can reach
        /// the projectile only while that hit is being processed.
        /// </summary>
        private static Projectile _currentProjectile;                 // for Chain Impale's return

        /// <summary>
        /// Maps a once-per-swing key to the swing number at which the key last fired; see
        /// OncePerSwing.
        /// </summary>
        private static readonly Dictionary<string, int> _usedOnSwing = new Dictionary<string, int>();
        /// <summary>
        /// Reflected handles into game internals. Any of them may be null if the member is missing,
        /// and each use checks for null or runs inside a try.
        /// </summary>
        private static readonly FieldInfo FSecondary = AccessTools.Field(typeof(Humanoid), "m_currentAttackIsSecondary");
        private static readonly FieldInfo FAttackChar = AccessTools.Field(typeof(Attack), "m_character");
        private static readonly FieldInfo FAttackWeapon = AccessTools.Field(typeof(Attack), "m_weapon");
        private static readonly MethodInfo MSetAlerted = AccessTools.Method(typeof(BaseAI), "SetAlerted");
        private static readonly FieldInfo FTarget = AccessTools.Field(typeof(MonsterAI), "m_targetCreature");
        private static readonly FieldInfo FQueue = AccessTools.Field(typeof(Player), "m_actionQueue");
        /// <summary>
        /// Clubs 100: characters struck by a club, mapped to the Time.time of the hit. Tick watches
        /// each one for 0.8 seconds for a stagger.
        /// </summary>
        private static readonly Dictionary<Character, float> _watchStagger = new Dictionary<Character, float>(); // Shattering Impact
        /// <summary>
        /// Per-character time before which another Shattering Impact shockwave won't fire. Each
        /// shockwave sets it 2 seconds ahead.
        /// </summary>
        private static readonly Dictionary<Character, float> _shatterCd = new Dictionary<Character, float>();

        /// <summary>
        /// Sets the effect ids first, then the unlock texts, then the handlers. The handler lambdas
        /// read the ids through the static fields when they run.
        /// </summary>
        internal static void Register()
        {
            if (!ZallarexSkills.On) return;

            Riposte = SkillEffects.Buff("riposte", "Riposte", "dmg_slash");
            Relentless = SkillEffects.Buff("relentless", "Relentless Aggression", "dmg_slash");
            Blademaster = SkillEffects.Buff("blademaster", "Blademaster", "dmg_slash");
            Momentum = SkillEffects.Buff("momentum", "Momentum", "dmg_slash");
            Rapid = SkillEffects.Buff("rapid", "Rapid Strikes", "dmg_pierce");
            Bleed = SkillEffects.Dot("bleed", "Bleeding", "dmg_blood");
            MortalWounds = SkillEffects.Debuff("mortalwounds", "Mortal Wounds", "dmg_necrotic");
            BattleMomentum = SkillEffects.Buff("battlemomentum", "Battle Momentum", "dmg_chaos");
            Rampage = SkillEffects.Buff("rampage", "Rampage", "dmg_earth");
            Skull = SkillEffects.Debuff("skullcracker", "Skullcracked", "dmg_blunt");
            Crippled = SkillEffects.Debuff("crippled", "Crippled", "dmg_blunt");
            Juggernaut = SkillEffects.Buff("juggernaut", "Juggernaut", "dmg_blunt");
            Pinned = SkillEffects.Debuff("pinned", "Pinned", "dmg_pierce");
            ChainCd = SkillEffects.Buff("chaincd", "Chain Impale recharging", "dmg_pierce");
            BattleControl = SkillEffects.Debuff("battlecontrol", "Battlefield Control", "dmg_slash");
            Flurry = SkillEffects.Buff("flurry", "Flurry of Blows", "dmg_blunt");
            FlowState = SkillEffects.Buff("flowstate", "Flow State", "dmg_wind");
            BounceCd = SkillEffects.Buff("bouncecd", "Bouncing Shot recharging", "dmg_pierce");
            Volley = SkillEffects.Buff("volley", "Volley", "dmg_pierce");
            InstantReload = SkillEffects.Buff("instantreload", "Deadly Precision", "dmg_pierce");
            RollMomentum = SkillEffects.Buff("rollmomentum", "Rolling Momentum", "dmg_wind");
            Opportunist = SkillEffects.Buff("opportunist", "Opportunist", "dmg_wind");
            Acrobatic = SkillEffects.Buff("acrobatic", "Acrobatic Strike", "dmg_wind");
            Phantom = SkillEffects.Buff("phantom", "Phantom Counter", "dmg_spirit");
            QuickStart = SkillEffects.Buff("quickstart", "Quick Start", "dmg_wind");
            QuickCd = SkillEffects.Buff("quickcd", "Quick Start recharging", "dmg_wind");
            Breakaway = SkillEffects.Buff("breakaway", "Breakaway", "dmg_wind");
            SecondWindCd = SkillEffects.Buff("secondwindcd", "Second Wind recharging", "dmg_nature");
            Marathon = SkillEffects.Buff("marathon", "Marathon", "dmg_wind");
            FightFlight = SkillEffects.Buff("fightflight", "Fight or Flight", "dmg_wind");
            TidalCd = SkillEffects.Buff("tidalcd", "Tidal Leap recharging", "dmg_water");
            Parkour = SkillEffects.Buff("parkour", "Parkour", "dmg_wind");
            AirCd = SkillEffects.Buff("aircd", "Air Jump recharging", "dmg_wind");
            Aquatic = SkillEffects.Buff("aquatic", "Aquatic Endurance", "dmg_water");
            LungsCd = SkillEffects.Buff("lungscd", "Second Lungs recharging", "dmg_water");
            Lungs = SkillEffects.Buff("lungs", "Second Lungs", "dmg_water");
            Predator = SkillEffects.Buff("predator", "Predator's Wake", "dmg_water");
            WaveRunner = SkillEffects.Buff("waverunner", "Wave Runner", "dmg_water");
            VanishCd = SkillEffects.Buff("vanishcd", "Vanish recharging", "dmg_shadow");

            Unlocks();

            SkillEffects.BeforeHit.Add(BeforeHit);
            SkillEffects.AfterHit.Add(AfterHit);
            SkillEffects.BeforeHitOnMe.Add(OnMe);
            // Mortal Wounds: a character carrying the debuff gets a heal factor of 0.5.
            SkillEffects.HealTaken.Add(c => SkillEffects.Has(c, MortalWounds) ? 0.5f : 1f);
            MortalWoundsHash = MortalWounds;
            // Battlefield Control: a character carrying the debuff gets a damage-dealt factor of
            // 0.8.
            SkillEffects.DamageDealt.Add((c, t, h) => SkillEffects.Has(c, BattleControl) ? 0.8f : 1f);
            SkillEffects.AttackSpeed.Add(AttackSpeed);

            MovementSkills.Blocked.Add(OnBlocked);
            MovementSkills.DodgeStarted.Add(OnDodge);
            MovementSkills.PerfectDodged.Add(OnPerfectDodge);
            // Parkour: any fall damage while Jump is at least 75 grants the 5 second speed buff.
            // The damage amount itself is ignored.
            MovementSkills.FallDamaged.Add(d => { if (At(Skills.SkillType.Jump, 75)) SkillEffects.Apply(Parkour, 5f, 1, 1, "+25% movement speed", 25f); });
            // Spearwall: block power is multiplied by 1.15, but only with a spear in hand and a
            // shield in the off hand.
            MovementSkills.BlockPower.Add(() => SpearAndShield() && At(Skills.SkillType.Spears, 75) ? 1.15f : 1f);
            // Flow State makes a dodge 10% cheaper per stack, so 5 stacks give a factor of 0.5.
            // OnDodge then removes the stacks.
            MovementSkills.DodgeCost.Add(() => 1f - 0.10f * SkillEffects.Stacks(Me, FlowState));
            // Fight or Flight takes 5% off per enemy counted by Tick's 10 m scan, capped at 5
            // enemies. For example, 3 enemies give 1 - 0.15 = 0.85.
            MovementSkills.JumpCost.Add(() => At(Skills.SkillType.Jump, 25) ? 1f - 0.05f * Mathf.Min(5, _nearEnemies) : 1f);
            MovementSkills.SwimCost.Add(() => SkillEffects.Mine(Aquatic) ? 0.8f : 1f);
            // Silent Steps: noise while crouching is scaled to 0.75.
            MovementSkills.Noise.Add(() => At(Skills.SkillType.Sneak, 25) && Me.IsCrouching() ? 0.75f : 1f);
            // The two factors multiply. Breakaway with 2 Marathon stacks gives 1.10 × 1.20 = 1.32
            // times sprint speed.
            MovementSkills.RunSpeed.Add(() => (SkillEffects.Mine(Breakaway) ? 1.10f : 1f) * (1f + 0.10f * SkillEffects.Stacks(Me, Marathon)));
            // Swimming follows the same shape: Predator's Wake gives 1.25 and Wave Runner adds 10%
            // per stack. With both and 3 stacks the result is 1.25 × 1.30 = 1.625.
            MovementSkills.SwimSpeed.Add(() => (SkillEffects.Mine(Predator) ? 1.25f : 1f) * (1f + 0.10f * SkillEffects.Stacks(Me, WaveRunner)));
        }

        /// <summary>
        /// Registers the name and description for each skill threshold. The behaviour itself comes
        /// from the handlers below, checked with At against the same skill and level.
        /// </summary>
        private static void Unlocks()
        {
            void U(Skills.SkillType t, int lvl, string name, string text) { SkillUnlocks.Add(t, lvl, name, text); }

            U(Swords, 50, "Riposte", "A perfect parry with a 1H sword gives +10% crit chance for 5 seconds.");
            U(Swords, 75, "Relentless Aggression", "Each 1H sword attack gives +3% sword damage for 5 seconds, stacking to +15%.");
            U(Swords, 100, "Blademaster", "+15% attack speed with a 1H sword.");

            U(Greatswords, 50, "Crushing Arc", "Greatsword slash treats slash resistance as one level lower.");
            U(Greatswords, 75, "Momentum", "Each greatsword hit gives +3% attack speed, stacking to +15%.");
            U(Greatswords, 100, "Blade Tempest", "The combo finisher releases a 4 m shockwave for 40% damage.");

            U(Knives, 50, "Rapid Strikes", "Each knife hit gives +2% attack speed for 5 seconds, stacking to +20%.");
            U(Knives, 75, "Lacerate", "Knife crits bleed for 30% of the hit over 5 seconds.");
            U(Knives, 100, "Twin Application", "Every second knife hit applies your weapon coating twice, without using an extra hit.");

            U(Axes, 50, "Mortal Wounds", "Axe hits cut the target's healing by 50% for 8 seconds.");
            U(Axes, 75, "Battle Momentum", "Axe kills give +15% movement speed and +10% damage for 8 seconds.");
            U(Axes, 100, "Bloodstorm", "The combo finisher strikes again for 50% of the hit.");

            U(Battleaxes, 50, "Fresh Meat", "+20% damage on targets above 80% health.");
            U(Battleaxes, 75, "Rampage", "Each enemy a swing hits gives 2% damage reduction, stacking to 10%.");
            U(Battleaxes, 100, "Executioner", "+25% damage on targets below 30% health.");

            U(Clubs, 50, "Skullcracker", "Club crits make the enemy attack 25% slower for 8 seconds.");
            U(Clubs, 75, "Crippling Impact", "Club hits on staggered enemies slow them 30% for 5 seconds.");
            U(Clubs, 100, "Shattering Impact", "Staggering an enemy with a club sends a 5 m shockwave for 40% damage.");

            U(Sledges, 50, "Pulverize", "Sledge blunt treats blunt resistance as one level lower.");
            U(Sledges, 75, "Tremor", "Bigger slams, and slammed enemies take 30% again twice as aftershocks.");
            U(Sledges, 100, "Juggernaut", "You can't be staggered while swinging a sledge.");

            U(Spears, 50, "Pinning Throw", "Thrown spear hits slow the target 30% for 4 seconds.");
            U(Spears, 75, "Spearwall", "Spear and shield: +15% block power, and blocked attackers take some damage back.");
            U(Spears, 100, "Chain Impale", "A thrown spear chains to two more enemies and flies back to you (45 s).");

            U(Polearms, 50, "Long Reach", "Polearm attacks reach 25% farther.");
            U(Polearms, 75, "Battlefield Control", "Spin hits slow enemies 25% and cut their damage 20% for 4 seconds.");
            U(Polearms, 100, "Cyclone", "The spin hits everything again for 50%.");

            U(Unarmed, 25, "Iron Fists", "Bare-fist punches deal extra blunt equal to half your Unarmed level.");
            U(Unarmed, 50, "Counterpunch", "A perfect parry unarmed strikes the attacker back.");
            U(Unarmed, 75, "Flurry of Blows", "Each unarmed strike gives +1% attack speed, stacking to +30%.");
            U(Unarmed, 100, "Flow State", "Each unarmed hit makes your next dodge 10% cheaper, stacking to 50%.");

            U(Bows, 50, "Barbed Arrows", "Arrow crits bleed for 20% of the hit over 5 seconds.");
            U(Bows, 75, "Bouncing Shot", "Every 15 seconds, an arrow bounces to two more enemies.");
            U(Bows, 100, "Volley", "Every 5th fully drawn shot fires 2 extra arrows.");

            U(Crossbows, 50, "Steady Hands", "Sprinting, jumping and dodging pause your reload instead of restarting it.");
            U(Crossbows, 75, "Penetrating Bolts", "Crossbow pierce treats pierce resistance as one level lower.");
            U(Crossbows, 100, "Deadly Precision", "+20% damage on enemies above 80% health; a crit makes your next reload instant.");

            U(Blocking, 25, "Practiced", "Shields lose 0.5% less durability and equip 2% faster per Blocking level.");
            U(Blocking, 50, "Counter", "Parrying a melee strike reflects 15% of the damage parried.");
            U(Blocking, 75, "Bulwark", "Your parry window is 0.15 seconds longer.");
            U(Blocking, 100, "Perfect Deflection", "Parrying a projectile reflects all its damage to the shooter.");

            U(Dodge, 25, "Rolling Momentum", "+15% movement speed for 2 seconds after a dodge.");
            U(Dodge, 50, "Opportunist", "After a perfect dodge, your next attack within 2 seconds deals +25%.");
            U(Dodge, 75, "Acrobatic Strike", "Your next attack within 4 seconds after a dodge gets +10% crit chance.");
            U(Dodge, 100, "Phantom Counter", "After a perfect dodge, your next attack within 3 seconds strikes twice.");

            U(Run, 25, "Quick Start", "Starting a sprint gives +20% speed for 5 seconds (30 s cooldown).");
            U(Run, 50, "Breakaway", "+10% sprint speed while an enemy is hunting you.");
            U(Run, 75, "Second Wind", "Running out of stamina while sprinting gives 20% back (60 s cooldown).");
            U(Run, 100, "Marathon", "Every 10 seconds of nonstop sprinting gives +10% sprint speed, up to +30%.");

            U(Jump, 25, "Fight or Flight", "Jumps cost 5% less stamina per enemy within 10 m, up to 25%.");
            U(Jump, 50, "Tidal Leap", "Jump out of the water as high as a normal jump (30 s cooldown).");
            U(Jump, 75, "Parkour", "A fall that hurts you gives +25% movement speed for 5 seconds.");
            U(Jump, 100, "Air Jump", "Jump again in the air once every 10 seconds.");

            U(Swim, 25, "Aquatic Endurance", "After 5 seconds of swimming, swimming costs 20% less stamina.");
            U(Swim, 50, "Second Lungs", "Below 10% stamina while swimming, regain 10 stamina per second for 5 seconds (60 s).");
            U(Swim, 75, "Predator's Wake", "+25% swim speed with an enemy within 15 m.");
            U(Swim, 100, "Wave Runner", "Every 10 seconds of nonstop swimming gives +10% swim speed, up to +30%.");

            U(Sneak, 25, "Silent Steps", "Moving while sneaking makes 25% less noise.");
            U(Sneak, 50, "Ambush", "Your first hit on an enemy that hasn't noticed you staggers it.");
            U(Sneak, 75, "Vanish", "Out of sight and more than 10 m away for 3 seconds, enemies lose track of you (30 s).");
            U(Sneak, 100, "Assassin", "A backstab kill makes nearby enemies lose track of you.");
        }

        /// <summary>
        /// True when the local player holds a spear and the off-hand item is a shield. A reflection
        /// read that throws counts as no shield.
        /// </summary>
        private static bool SpearAndShield()
        {
            Player p = Me;
            if (p == null || Held != Skills.SkillType.Spears) return false;
            try
            {
                object left = FLeftItem?.GetValue(p);
                return left is ItemDrop.ItemData it && it.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield;
            }
            catch { return false; }
        }

        /// <summary>Damage of the held weapon, chop and pickaxe left out.</summary>
        private static float WeaponDamage()
        {
            // Adds the typed damages of the item's GetDamage, leaving out chop and pickaxe, plus
            // the untyped m_damage. It returns 0 with no weapon. Blade Tempest, Shattering Impact,
            // Counterpunch and Spearwall scale from this value.
            ItemDrop.ItemData wp = Me?.GetCurrentWeapon();
            if (wp == null) return 0f;
            HitData.DamageTypes d = wp.GetDamage();
            return d.m_blunt + d.m_slash + d.m_pierce + d.m_fire + d.m_frost + d.m_lightning + d.m_poison +
                   d.m_spirit + d.m_damage;
        }

        /// <summary>
        /// Greatsword / Sledges / Crossbows: the hit type is treated as one level lower than it is,
        /// so the swing or bolt lands for more. The shift can't pull damage lower.
        /// </summary>
        internal static void ResistDown(Character target, HitData hit, HitData.DamageType type, float amount)
        {
            // Only resisted damage gains. The resistance multiplier moves one step up: 0 becomes
            // 0.2, up to 0.25 becomes 0.5, up to 0.5 becomes 0.75, and anything else below 1
            // becomes 1. The difference times the amount is added as untyped damage. A zero amount
            // adds nothing.
            if (amount <= 0f) return;
            HitData.DamageModifiers m;
            // A target whose damage modifiers can't be read gets no bonus.
            try { m = target.GetDamageModifiers(); } catch { return; }
            float mult = MonsterInfo.Multiplier(m.GetModifier(type));
            if (mult >= 1f) return;                                    // already takes full damage or more; leave it
            // Example: 100 slash on a target with multiplier 0.5 moves to 0.75, so 100 × (0.75 −
            // 0.5) = 25 untyped damage is added. At multiplier 0 the bonus is 100 × 0.2 = 20.
            float better = mult <= 0f ? 0.20f : mult <= 0.25f ? 0.50f : mult <= 0.50f ? 0.75f : 1f;
            hit.m_damage.m_damage += amount * (better - mult);
        }

        /// <summary>
        /// Returns true the first time a key is used in the current swing and false for every later
        /// hit of that swing. This way a swing that strikes several enemies grants Relentless,
        /// Momentum, Blade Tempest or Bloodstorm once. Before any swing is counted, _swing is 0, so
        /// each key fires once and then waits for the first counted swing.
        /// </summary>
        private static bool OncePerSwing(string key)
        {
            if (_usedOnSwing.TryGetValue(key, out int s) && s == _swing) return false;
            _usedOnSwing[key] = _swing;
            return true;
        }

        // Attack.Start decides the swing, the weapon and whether it is the secondary attack;
        // the combo count is kept here from those.
        private static void AttackStartPost(Attack __instance, bool __result)
        {
            try
            {
                // Only successful starts by the local player count. Other characters' attacks
                // leave the combo state untouched.
                if (!__result || FAttackChar?.GetValue(__instance) != Me) return;
                Skills.SkillType skill = (FAttackWeapon?.GetValue(__instance) as ItemDrop.ItemData)?.m_shared?.m_skillType ?? Skills.SkillType.None;
                // The secondary flag is read from the player, not from the Attack.
                bool secondary = FSecondary != null && (bool)FSecondary.GetValue(Me);

                _secondary = secondary;
                // Example: three primary sword swings 1 second apart give counts 1, 2 and 3, and
                // the third is a finisher. A secondary attack, a different skill or a pause of 1.6
                // s or more resets the count to 1.
                _comboCount = !secondary && skill == _swingSkill && Time.time - _lastSwing < 1.6f ? _comboCount + 1 : 1;
                _finisher = !secondary && _comboCount % 3 == 0;
                _swingSkill = skill;
                _lastSwing = Time.time;
                // Advancing _swing here reopens every OncePerSwing key for the new swing.
                _swing++;
            }
            catch { }
        }

        #region Damage lines

        /// <summary>
        /// Runs before the player's hit lands. It builds one multiplier from the passives, applies
        /// the resistance shifts and Iron Fists directly to the hit, then scales the whole hit once
        /// at the end.
        /// </summary>
        private static void BeforeHit(Character target, HitData hit)
        {
            Skills.SkillType skill = hit.m_skill;
            float mult = 1f;
            HitData.DamageTypes dt = hit.m_damage;

            // weapon skill passives
            if (skill == Swords && At(Skills.SkillType.Swords, 75)) mult *= 1f + 0.03f * SkillEffects.Stacks(Me, Relentless);
            // ResistDown reads the slash, blunt or pierce amount captured in dt and adds its bonus
            // as untyped damage. The later Scale multiplies that bonus too.
            if (skill == Greatswords && At(Greatswords, 50)) ResistDown(target, hit, HitData.DamageType.Slash, dt.m_slash);
            if (skill == Sledges && At(Sledges, 50)) ResistDown(target, hit, HitData.DamageType.Blunt, dt.m_blunt);
            if (skill == Crossbows && At(Skills.SkillType.Crossbows, 75)) ResistDown(target, hit, HitData.DamageType.Pierce, dt.m_pierce);
            if (SkillEffects.Mine(BattleMomentum)) mult *= 1.10f;

            // target-health damage
            if (skill == Battleaxes && At(Battleaxes, 50) && SkillEffects.Health01(target) > 0.8f) mult *= 1.20f;
            if (skill == Battleaxes && At(Battleaxes, 100) && SkillEffects.Health01(target) < 0.30f) mult *= 1.25f;
            if (skill == Crossbows && At(Skills.SkillType.Crossbows, 100) && SkillEffects.Health01(target) > 0.8f) mult *= 1.20f;

            // Iron Fists adds half the Unarmed level as blunt, for example 20 at level 40. It is
            // added before Scale, so any multiplier also applies to it.
            if (skill == Unarmed && At(Skills.SkillType.Unarmed, 25) && IsBareFists()) hit.m_damage.m_blunt += L(Skills.SkillType.Unarmed) * 0.5f;

            // the perfect dodge, read here so it counts the hit itself
            if (SkillEffects.Mine(Opportunist) && !SkillEffects.InProc) mult *= 1.25f;

            // Scale runs only when some factor changed the multiplier.
            if (mult != 1f) Scale(hit, mult);

            // Ambush
            _unawareTarget = false;
            // The flag is reset first, so a target without BaseAI, or one whose lookup throws,
            // counts as aware.
            try { BaseAI ai = target.GetComponent<BaseAI>(); _unawareTarget = ai != null && !ai.IsAlerted(); } catch { }
        }

        /// <summary>
        /// Multiplies every listed damage type of the hit in place through a ref to hit.m_damage,
        /// so the caller's HitData itself changes. The multipliers here use it, and so do the echo
        /// hits with 0.4 or 0.5.
        /// </summary>
        internal static void Scale(HitData hit, float k)
        {
            ref HitData.DamageTypes d = ref hit.m_damage;
            d.m_damage *= k; d.m_blunt *= k; d.m_slash *= k; d.m_pierce *= k; d.m_chop *= k;
            d.m_pickaxe *= k; d.m_fire *= k; d.m_frost *= k; d.m_lightning *= k; d.m_poison *= k; d.m_spirit *= k;
        }

        /// <summary>
        /// Bare fists means the current weapon shares its m_shared with the player's unarmed weapon
        /// item. Another weapon that trains Unarmed doesn't count.
        /// </summary>
        private static bool IsBareFists()
        {
            Player p = Me;
            ItemDrop.ItemData wp = p?.GetCurrentWeapon();
            return wp != null && p.m_unarmedWeapon != null && wp.m_shared == p.m_unarmedWeapon.m_itemData.m_shared;
        }

        /// <summary>
        /// Extra crit chance from skills for this hit: Riposte after a perfect parry, Acrobatic Strike
        /// after a dodge, plus the magic bonuses.
        /// </summary>
        internal static float ExtraCritChance(HitData hit)
        {
            // Returns zero when the system is off, when there is no player, and for hits not made
            // by the local player. Riposte adds 0.10 to sword hits only and Acrobatic adds 0.10 to
            // any hit. A sword hit with both gives 0.20 plus whatever MagicBonuses returns.
            if (!ZallarexSkills.On || hit == null || Me == null || hit.GetAttacker() != Me) return 0f;
            float extra = 0f;
            if (hit.m_skill == Swords && SkillEffects.Mine(Riposte)) extra += 0.10f;
            if (SkillEffects.Mine(Acrobatic)) extra += 0.10f;
            return extra + MagicBonuses.ExtraCritChance(hit);
        }

        /// <summary>
        /// Runs after a hit lands and grants the on-hit perks. proc mirrors SkillEffects.InProc,
        /// which marks follow-up hits. Most stacking and repeating perks skip proc hits, so an echo
        /// can't start another echo or add a stack.
        /// </summary>
        private static void AfterHit(Character target, HitData hit, bool crit)
        {
            Skills.SkillType skill = hit.m_skill;
            float total = hit.GetTotalDamage();
            // A kill is assumed when current health is no more than the hit's total damage.
            bool killed = target.GetHealth() <= total;
            bool proc = SkillEffects.InProc;

            // standing upkeep: reactive bonuses reset on any connecting hit, Phantom Counter adds its echo
            if (!proc)
            {
                // The one-shot dodge buffs end on the first non-proc hit. Phantom Counter also
                // schedules a copy of this hit at 40% damage, 0.15 seconds later.
                if (SkillEffects.Mine(Opportunist)) SkillEffects.Remove(Me, Opportunist);
                if (SkillEffects.Mine(Acrobatic)) SkillEffects.Remove(Me, Acrobatic);
                if (SkillEffects.Mine(Phantom))
                {
                    SkillEffects.Remove(Me, Phantom);
                    HitData echo = hit.Clone();
                    Scale(echo, 0.4f);
                    SkillEffects.Later(target, echo, 0.15f);
                }
            }

            // Relentless and Momentum gain at most one stack per swing. Relentless lasts 5 s and
            // caps at 5 stacks (+15%). Momentum lasts 10 s and caps at 5 stacks, which AttackSpeed
            // reads as +15%.
            if (skill == Swords && At(Skills.SkillType.Swords, 75) && !proc && OncePerSwing("relentless"))
                SkillEffects.Apply(Relentless, 5f, 1, 5, "+3% 1H sword damage per stack");
            if (skill == Greatswords && At(Greatswords, 75) && !proc && OncePerSwing("momentum"))
                SkillEffects.Apply(Momentum, 10f, 1, 5, "+3% greatsword attack speed per stack");
            // Blade Tempest fires on the combo finisher only, once per swing. It is a 4 m slash
            // shockwave around the player for 40% of WeaponDamage, for example 40 with a
            // 100-damage greatsword.
            if (skill == Greatswords && At(Greatswords, 100) && !proc && _finisher && OncePerSwing("tempest"))
                Shockwave(Me.transform.position, 4f, 0.4f * WeaponDamage(), HitData.DamageType.Slash, Greatswords);

            // Rapid Strikes stacks on every non-proc knife hit, not once per swing, up to 10
            // stacks (+20%).
            if (skill == Knives && At(Skills.SkillType.Knives, 50) && !proc)
                SkillEffects.Apply(Rapid, 5f, 1, 10, "+2% knife attack speed per stack");
            // Lacerate and Barbed Arrows bleed from the hit's total. A 50-damage knife crit bleeds
            // 15 over 5 seconds. These also run on proc hits.
            if (skill == Knives && At(Skills.SkillType.Knives, 75) && crit)
                SkillEffects.Bleed(target, Bleed, 0.30f * total, 5f);

            // Every axe hit reapplies Mortal Wounds, proc hits included.
            if (skill == Axes && At(Skills.SkillType.Axes, 50))
                SkillEffects.Debuff(target, MortalWounds, 8f);
            if (skill == Axes && At(Skills.SkillType.Axes, 75) && killed)
                SkillEffects.Apply(BattleMomentum, 8f, 1, 1, "+15% movement speed, +10% damage", 15f);
            // Bloodstorm: the finisher's second strike is a 50% copy landing 0.1 s later.
            if (skill == Axes && At(Skills.SkillType.Axes, 100) && !proc && _finisher && OncePerSwing("bloodstorm"))
            {
                HitData echo = hit.Clone(); Scale(echo, 0.5f);
                SkillEffects.Later(target, echo, 0.1f);
            }

            // Rampage gains one stack per enemy hit, so a swing through three enemies gives 3
            // stacks, which OnMe turns into 6% less damage taken.
            if (skill == Battleaxes && At(Battleaxes, 75) && !proc)
                SkillEffects.Apply(Rampage, 6f, 1, 5, "2% damage reduction per stack");

            if (skill == Clubs && At(Skills.SkillType.Clubs, 50) && crit) SkillEffects.Debuff(target, Skull, 8f);
            if (skill == Clubs && At(Skills.SkillType.Clubs, 75) && target.IsStaggering())
                SkillEffects.Debuff(target, Crippled, 5f, 1, 30f);
            // AfterHit can't tell whether this hit will cause a stagger, so it records the target
            // and Tick looks for the stagger afterwards.
            if (skill == Clubs && At(Skills.SkillType.Clubs, 100) && !proc)
                _watchStagger[target] = Time.time;

            // Tremor: two aftershocks of 30% of the hit
            if (skill == Sledges && At(Sledges, 75) && !proc)
                for (int i = 1; i <= 2; i++)
                {
                    // Each aftershock is a new hit with only blunt set to 30% of the total, for
                    // example 24 for an 80-damage slam. The two land 1 and 2 seconds later.
                    HitData echo = SkillEffects.NewHit(target, Sledges, Me.transform.position);
                    echo.m_damage.m_blunt = 0.30f * total;
                    SkillEffects.Later(target, echo, i * 1f);
                }

            // ranged spears only
            if (skill == Spears && hit.m_ranged && At(Skills.SkillType.Spears, 50)) SkillEffects.Debuff(target, Pinned, 4f, 1, 30f);
            // Chain Impale runs on a thrown spear's non-proc hit while its cooldown buff is
            // absent. The chained hits are procs, so they don't chain again.
            if (skill == Spears && hit.m_ranged && At(Skills.SkillType.Spears, 100) && !proc && !SkillEffects.Mine(ChainCd))
                ChainImpale(target, hit);

            // Battlefield Control and Cyclone read _secondary from the latest AttackStartPost, so
            // they apply to the polearm's secondary attack. Cyclone repeats each of those hits at
            // 50%, half a second later.
            if (skill == Polearms && _secondary && At(Skills.SkillType.Polearms, 75)) SkillEffects.Debuff(target, BattleControl, 4f, 1, 25f);
            if (skill == Polearms && _secondary && At(Skills.SkillType.Polearms, 100) && !proc)
            {
                HitData echo = hit.Clone(); Scale(echo, 0.5f);
                SkillEffects.Later(target, echo, 0.5f);
            }

            // Flurry of Blows adds one 4 s stack per non-proc unarmed hit, up to 30 (+30% attack
            // speed). Flow State adds one stack per hit up to 5, and the next dodge spends them.
            if (skill == Unarmed && At(Skills.SkillType.Unarmed, 75) && !proc)
                SkillEffects.Apply(Flurry, 4f, 1, 30, "+1% unarmed attack speed per stack");
            if (skill == Unarmed && At(Skills.SkillType.Unarmed, 100) && !proc)
                SkillEffects.Apply(FlowState, 10f, 1, 5, "Next dodge 10% cheaper per stack");

            if (skill == Bows && At(Skills.SkillType.Bows, 50) && crit)
                SkillEffects.Bleed(target, Bleed, 0.20f * total, 5f);
            // Bouncing Shot runs only while its cooldown buff is absent. Bounce starts the
            // cooldown only when it found another target.
            if (skill == Bows && At(Skills.SkillType.Bows, 75) && !proc && !SkillEffects.Mine(BounceCd))
                Bounce(target, hit);

            // Deadly Precision: a crossbow crit arms an instant reload for up to 60 s, and
            // QueueReloadPost spends it.
            if (skill == Crossbows && At(Skills.SkillType.Crossbows, 100) && crit)
                SkillEffects.Apply(InstantReload, 60f, stat: "Your next reload is instant");

            // Ambush and Assassin
            if (At(Skills.SkillType.Sneak, 50) && _unawareTarget && !proc)
                try { target.Stagger(hit.m_dir); } catch { }
            // Assassin needs a kill, a backstab bonus above 1 and an unaware target. It then calms
            // the owned monster AIs within 20 m.
            if (At(Skills.SkillType.Sneak, 100) && killed && hit.m_backstabBonus > 1f && _unawareTarget)
                CalmEnemies(target.transform.position, 20f, null);
        }

        #endregion

        #region Area effects

        /// <summary>
        /// Hits each enemy within the radius of the point, skipping except, with a new hit. The hit
        /// carries the damage as slash, blunt or untyped and goes through ProcHit. Zero or negative
        /// damage, as with no weapon held, does nothing.
        /// </summary>
        private static void Shockwave(Vector3 at, float radius, float damage, HitData.DamageType type, Skills.SkillType skill, Character except = null)
        {
            if (damage <= 0f) return;
            foreach (Character c in SkillEffects.EnemiesNear(at, radius, except))
            {
                HitData h = SkillEffects.NewHit(c, skill, at);
                if (type == HitData.DamageType.Slash) h.m_damage.m_slash = damage;
                else if (type == HitData.DamageType.Blunt) h.m_damage.m_blunt = damage;
                else h.m_damage.m_damage = damage;
                SkillEffects.ProcHit(c, h);
            }
        }

        /// <summary>
        /// Builds a nearest-neighbour chain. Starting from first, each step takes the closest enemy
        /// within range of the previous link that isn't already in the chain, for at most count
        /// steps. The start is removed, so the list holds only new targets, possibly none. Example
        /// with count 2 and range 10: B is 3 m from A, and C is 8 m from A but 4 m from B, so the
        /// result is B, then C.
        /// </summary>
        private static List<Character> ChainFrom(Character first, int count, float range)
        {
            List<Character> hit = new List<Character> { first };
            Character prev = first;
            for (int i = 0; i < count && prev != null; i++)
            {
                Character next = null;
                float best = float.MaxValue;
                // Distances are measured from the last link, not from the first target, so the
                // chain can end more than range away from where it began.
                foreach (Character c in SkillEffects.EnemiesNear(prev.transform.position, range))
                {
                    if (hit.Contains(c)) continue;
                    float d = Vector3.Distance(c.transform.position, prev.transform.position);
                    if (d < best) { best = d; next = c; }
                }
                if (next == null) break;
                hit.Add(next);
                prev = next;
            }
            hit.RemoveAt(0);
            return hit;
        }

        /// <summary>
        /// Each bounce target takes a 50% copy of the arrow's hit, aimed at its centre point. The
        /// 15 s cooldown starts only if at least one target was found.
        /// </summary>
        private static void Bounce(Character target, HitData hit)
        {
            List<Character> next = ChainFrom(target, 2, 10f);
            if (next.Count == 0) return;
            foreach (Character c in next)
            {
                HitData h = hit.Clone();
                Scale(h, 0.5f);
                h.m_point = c.GetCenterPoint();
                SkillEffects.ProcHit(c, h);
            }
            SkillEffects.Apply(BounceCd, 15f, stat: "Bouncing Shot is recharging");
        }

        /// <summary>
        /// The prefix and postfix around Projectile.OnHit bracket the window in which
        /// _currentProjectile is set.
        /// </summary>
        private static void ProjectileHitPre(Projectile __instance) { _currentProjectile = __instance; }
        private static void ProjectileHitPost() { _currentProjectile = null; }

        /// <summary>
        /// Chained targets take full-damage copies of the spear's hit and are also Pinned at Spears
        /// 50 or more. The spear then returns and the 45 s cooldown starts. With no other enemy
        /// within 10 m nothing happens and the cooldown isn't used.
        /// </summary>
        private static void ChainImpale(Character target, HitData hit)
        {
            List<Character> next = ChainFrom(target, 2, 10f);
            if (next.Count == 0) return;
            foreach (Character c in next)
            {
                HitData h = hit.Clone();
                h.m_point = c.GetCenterPoint();
                SkillEffects.ProcHit(c, h);
                if (At(Skills.SkillType.Spears, 50)) SkillEffects.Debuff(c, Pinned, 4f, 1, 30f);
            }
            ReturnSpear();
            SkillEffects.Apply(ChainCd, 45f, stat: "Chain Impale is recharging");
        }

        /// <summary>The spear that hit goes back into the player's inventory instead of dropping.</summary>
        private static void ReturnSpear()
        {
            try
            {
                // This only works while a projectile is inside OnHit. The item is cleared from the
                // projectile only after AddItem accepts it, so a full inventory leaves the item
                // with the projectile.
                Projectile p = _currentProjectile;
                if (p != null && p.m_spawnItem != null && Me.GetInventory().AddItem(p.m_spawnItem)) p.m_spawnItem = null;
            }
            catch { }
        }

        /// <summary>
        /// For each enemy in range that this client owns, that has a MonsterAI and that passes the
        /// optional filter: clears its target if it is the local player and calls
        /// SetAlerted(false). A creature that throws is skipped, so the rest are still handled.
        /// </summary>
        private static void CalmEnemies(Vector3 at, float range, Func<Character, bool> which)
        {
            foreach (Character c in SkillEffects.EnemiesNear(at, range))
                try
                {
                    ZNetView zn = c.GetComponent<ZNetView>();
                    // Creatures owned by another client are left alone.
                    if (zn == null || !zn.IsOwner()) continue;
                    if (which != null && !which(c)) continue;
                    MonsterAI ai = c.GetComponent<MonsterAI>();
                    if (ai == null) continue;
                    if (FTarget != null && FTarget.GetValue(ai) == Me) FTarget.SetValue(ai, null);
                    MSetAlerted?.Invoke(ai, new object[] { false });
                }
                catch { }
        }

        #endregion

        #region Defences and speed

        /// <summary>
        /// Rampage cuts every hit taken by 2% per stack, so 5 stacks call ApplyModifier(0.9).
        /// </summary>
        private static void OnMe(HitData hit)
        {
            int stacks = SkillEffects.Stacks(Me, Rampage);
            if (stacks > 0) hit.ApplyModifier(1f - 0.02f * stacks);
        }

        /// <summary>
        /// _nearEnemies is the count from Tick's last 10 m scan, and the jump cost hook reads it.
        /// _scan gathers frame time until the next scan at 0.5 s.
        /// </summary>
        private static int _nearEnemies;
        private static float _scan;

        /// <summary>
        /// For the local player the factor depends on the held weapon. Blademaster gives 1.15 with
        /// a 1H sword at Swords 100, and the other weapons gain from stacks: 5 Momentum stacks give
        /// 1.15 and 30 Flurry stacks give 1.30. Other characters carrying Skullcracked get 0.75.
        /// Null gives 1.
        /// </summary>
        private static float AttackSpeed(Character c)
        {
            if (c == null) return 1f;
            float mult = 1f;
            if (c == Me)
            {
                Skills.SkillType wp = Held;
                if (wp == Swords && At(Swords, 100)) mult *= 1.15f;
                if (wp == Greatswords) mult *= 1f + 0.03f * SkillEffects.Stacks(c, Momentum);
                if (wp == Knives) mult *= 1f + 0.02f * SkillEffects.Stacks(c, Rapid);
                if (wp == Unarmed) mult *= 1f + 0.01f * SkillEffects.Stacks(c, Flurry);
            }
            else if (SkillEffects.Has(c, Skull)) mult *= 0.75f;
            return mult;
        }

        /// <summary>Blocking 75: the bigger window. Free function for the patch layer to call.</summary>
        internal static float ParryWindowBonus(Humanoid h)
        {
            // Seconds added to the local player's parry window: 0.15 at Blocking 75, plus the
            // parrywindow talent in seconds and parryms in milliseconds, each clamped at zero.
            // Blocking 75 with parryms 50 gives 0.2. Anyone else gets 0.
            return h != null && h == Me ? (At(Skills.SkillType.Blocking, 75) ? 0.15f : 0f) + Mathf.Max(0f, Talents.Stat("parrywindow")) + Mathf.Max(0f, Talents.Stat("parryms")) / 1000f : 0f;
        }

        /// <summary>
        /// Handles both blocks and parries, with parry true for a parry. Riposte is granted before
        /// the attacker check, so it needs no living attacker. The strikes back need one.
        /// </summary>
        private static void OnBlocked(bool parry, HitData hit, Character attacker, float blocked)
        {
            Skills.SkillType wp = Held;
            if (parry && wp == Swords && At(Swords, 50)) SkillEffects.Apply(Riposte, 5f, 1, 1, "+10% crit chance with 1H swords");
            if (attacker == null || attacker.IsDead()) return;

            // Counterpunch
            if (parry && wp == Unarmed && At(Unarmed, 50)) Strike(attacker, WeaponDamage(), Unarmed);

            // Spearwall, with a shield it takes
            if (SpearAndShield() && At(Skills.SkillType.Spears, 75))
                Strike(attacker, WeaponDamage() * (parry ? 0.15f : 0.05f), Skills.SkillType.Spears);

            // Counter returns 15% of the amount blocked by a melee parry, so parrying 60 returns
            // 9. Perfect Deflection returns all of it from a ranged parry. Spearwall is separate
            // and can add to either.
            if (parry && !hit.m_ranged && At(Blocking, 50)) Strike(attacker, blocked * 0.15f, Skills.SkillType.Blocking);
            if (parry && hit.m_ranged && At(Blocking, 100))
            {
                // Perfect Deflection: the whole hit back
                Strike(attacker, blocked, Skills.SkillType.Blocking);
            }
        }

        /// <summary>A proc hit of plain damage on the target, made by the local player.</summary>
        private static void Strike(Character target, float damage, Skills.SkillType skill)
        {
            // Skipped for zero damage, no target, or the player itself. The hit is made from the
            // player's position as untyped damage.
            if (damage <= 0f || target == null || target == Me) return;
            HitData h = SkillEffects.NewHit(target, skill, Me.transform.position);
            h.m_damage.m_damage = damage;
            SkillEffects.ProcHit(target, h);
        }

        /// <summary>
        /// A dodge removes Flow State. Depending on Dodge level it also starts the 2 s Rolling
        /// Momentum speed buff and the 4 s Acrobatic crit buff, which the next hit ends.
        /// </summary>
        private static void OnDodge()
        {
            if (SkillEffects.Mine(FlowState)) SkillEffects.Remove(Me, FlowState);
            if (At(Skills.SkillType.Dodge, 25)) SkillEffects.Apply(RollMomentum, 2f, 1, 1, "+15% movement speed", 15f);
            if (At(Skills.SkillType.Dodge, 75)) SkillEffects.Apply(Acrobatic, 4f, stat: "Next attack +10% crit chance");
        }

        /// <summary>
        /// Perfect dodges arm Opportunist (2 s, +25% in BeforeHit) and Phantom Counter (3 s, an
        /// echo in AfterHit). The next non-proc hit ends both.
        /// </summary>
        private static void OnPerfectDodge()
        {
            if (At(Skills.SkillType.Dodge, 50)) SkillEffects.Apply(Opportunist, 2f, stat: "Next attack +25% damage");
            if (At(Skills.SkillType.Dodge, 100)) SkillEffects.Apply(Phantom, 3f, stat: "Next attack strikes twice");
        }

        #endregion

        #region Ticks

        /// <summary>
        /// Per-frame driver for the timed perks. It does nothing while the system is off, without a
        /// player, or while the player is dead. Several buffs are reapplied each frame or at each
        /// 0.5 s scan with short durations, so they lapse soon after their condition stops.
        /// </summary>
        internal static void Tick()
        {
            if (!ZallarexSkills.On) return;
            Player p = Me;
            if (p == null || p.IsDead()) return;
            float dt = Time.deltaTime;

            // Shattering Impact watches for staggers
            if (_watchStagger.Count > 0)
            {
                // Characters are collected and removed after the loop because the dictionary can't
                // be changed while it is being enumerated.
                List<Character> done = new List<Character>();
                foreach (var kv in _watchStagger)
                {
                    Character c = kv.Key;
                    // An entry leaves the watch list on death, after 0.8 s, or at the first
                    // stagger seen.
                    if (c == null || c.IsDead() || Time.time - kv.Value > 0.8f) { done.Add(c); continue; }
                    if (!c.IsStaggering()) continue;
                    done.Add(c);
                    // The 2 s per-target cooldown stops repeated staggers of one enemy from firing
                    // a shockwave each time.
                    if (!_shatterCd.TryGetValue(c, out float cd) || Time.time >= cd)
                    {
                        _shatterCd[c] = Time.time + 2f;
                        Shockwave(c.transform.position, 5f, 0.40f * WeaponDamage(), HitData.DamageType.Blunt, Skills.SkillType.Clubs);
                    }
                }
                foreach (Character c in done) _watchStagger.Remove(c);
            }

            Skills.SkillType wp = Held;
            // Blademaster and Juggernaut are reapplied every frame, for 1 s and 0.5 s, while their
            // conditions hold.
            if (wp == Swords && At(Swords, 100)) SkillEffects.Apply(Blademaster, 1f, stat: "+15% attack speed");
            if (At(Sledges, 100) && wp == Sledges && p.InAttack()) SkillEffects.Apply(Juggernaut, 0.5f, stat: "Can't be staggered");

            // enemy scan, a few times a second
            if ((_scan += dt) >= 0.5f)
            {
                _scan = 0f;
                _nearEnemies = SkillEffects.CountEnemiesNear(p.transform.position, 10f);
                // The JumpCost hook reads _nearEnemies directly. This buff carries the status
                // text, for example 2 enemies give "Jumps cost 10% less stamina".
                if (At(Skills.SkillType.Jump, 25) && _nearEnemies > 0) SkillEffects.Apply(FightFlight, 1f, stat: "Jumps cost " + Mathf.Min(5, _nearEnemies) * 5 + "% less stamina");
                // Breakaway needs the player to be running and some MonsterAI within 40 m to
                // target the player.
                if (At(Skills.SkillType.Run, 50) && p.IsRunning() && Hunted(p)) SkillEffects.Apply(Breakaway, 1f, stat: "+10% sprint speed");
                if (At(Skills.SkillType.Swim, 75) && p.IsSwimming() && SkillEffects.CountEnemiesNear(p.transform.position, 15f) > 0)
                    SkillEffects.Apply(Predator, 1f, stat: "+25% swim speed");
            }

            // Marathon and Quick Start
            bool sprinting = p.IsRunning() && p.IsOnGround() && !p.IsSwimming() && p.GetVelocity().magnitude > 1f;
            // Sprinting here means running on the ground, not swimming, at more than 1 m/s.
            if (sprinting)
            {
                // Quick Start fires on the first sprinting frame, while _wasSprinting is still
                // false. After that, QuickCd blocks it for 30 s.
                if (!_wasSprinting && At(Skills.SkillType.Run, 25) && !SkillEffects.Mine(QuickCd))
                {
                    SkillEffects.Apply(QuickStart, 5f, 1, 1, "+20% movement speed", 20f);
                    SkillEffects.Apply(QuickCd, 30f, stat: "Quick Start is recharging");
                }
                _sprintTime += dt;
                if (At(Skills.SkillType.Run, 100))
                {
                    // Marathon stacks are floor(sprint seconds / 10), capped at 3, so 25 s gives 2
                    // stacks. The buff is applied with 0 stacks and then set to that count.
                    int stacks = Mathf.Min(3, Mathf.FloorToInt(_sprintTime / 10f));
                    if (stacks > 0) { var buff = SkillEffects.Apply(Marathon, 1f, 0, 3, "+10% sprint speed per stack"); if (buff != null) buff.Stacks = stacks; }
                }
                // Second Wind: stamina at or below 1 while sprinting adds 20% of max stamina, for
                // example 20 of 100, and then waits 60 s.
                if (At(Skills.SkillType.Run, 75) && p.GetStamina() <= 1f && !SkillEffects.Mine(SecondWindCd))
                {
                    p.AddStamina(p.GetMaxStamina() * 0.20f);
                    SkillEffects.Apply(SecondWindCd, 60f, stat: "Second Wind is recharging");
                }
            }
            else { _sprintTime = 0f; if (SkillEffects.Mine(Marathon)) SkillEffects.Remove(p, Marathon); }
            // Kept so the next frame can tell when sprinting starts.
            _wasSprinting = sprinting;

            // Aquatic Endurance, Wave Runner, Second Lungs
            if (p.IsSwimming() && p.GetVelocity().magnitude > 0.3f)
            {
                // Swim time counts only while moving faster than 0.3 m/s and resets otherwise,
                // removing Wave Runner with it. Aquatic Endurance starts at 5 s, and Wave Runner
                // stacks like Marathon.
                _swimTime += dt;
                if (At(Skills.SkillType.Swim, 25) && _swimTime >= 5f) SkillEffects.Apply(Aquatic, 1f, stat: "Swimming costs 20% less stamina");
                if (At(Skills.SkillType.Swim, 100))
                {
                    int stacks = Mathf.Min(3, Mathf.FloorToInt(_swimTime / 10f));
                    if (stacks > 0) { var buff = SkillEffects.Apply(WaveRunner, 1f, 0, 3, "+10% swim speed per stack"); if (buff != null) buff.Stacks = stacks; }
                }
                // Second Lungs triggers below 10% of max stamina, for example under 10 of 100.
                if (At(Skills.SkillType.Swim, 50) && p.GetStamina() < p.GetMaxStamina() * 0.10f && !SkillEffects.Mine(LungsCd))
                {
                    SkillEffects.Apply(Lungs, 5f, stat: "Regaining 10 stamina per second");
                    SkillEffects.Apply(LungsCd, 60f, stat: "Second Lungs is recharging");
                }
            }
            else { _swimTime = 0f; if (SkillEffects.Mine(WaveRunner)) SkillEffects.Remove(p, WaveRunner); }
            // The regeneration sits outside the swim branch, so the 5 s buff keeps giving 10 per
            // second, 50 in all, even after the player leaves the water.
            if (SkillEffects.Mine(Lungs)) p.AddStamina(10f * dt);

            // Tidal Leap and Air Jump read the game's own input rather than patching the movement code
            bool jump = false;
            // An input read that throws counts as no press.
            try { jump = ZInput.GetButtonDown("Jump"); } catch { }
            if (jump)
            {
                // Tidal Leap takes priority while swimming. The launch runs as a coroutine started
                // through Plugin.Instance.
                if (p.IsSwimming() && At(Skills.SkillType.Jump, 50) && !SkillEffects.Mine(TidalCd))
                {
                    Plugin.Instance.StartCoroutine(TidalLaunch(p));
                    SkillEffects.Apply(TidalCd, 30f, stat: "Tidal Leap is recharging");
                }
                else if (!p.IsOnGround() && !p.IsSwimming() && At(Skills.SkillType.Jump, 100) && !SkillEffects.Mine(AirCd) && Time.time - _groundTime > 0.25f)
                {
                    // Air Jump needs the player airborne, not swimming, and more than 0.25 s past
                    // the last grounded frame. It pushes upward with the player's own jump force.
                    p.ForceJump(Vector3.up * p.m_jumpForce, true);
                    SkillEffects.Apply(AirCd, 10f, stat: "Air Jump is recharging");
                }
            }
            // _groundTime is updated after the jump check, so the check compares against the
            // grounded frame before this one.
            if (p.IsOnGround()) _groundTime = Time.time;

            // Vanish
            if (At(Skills.SkillType.Sneak, 75) && p.IsCrouching() && !SkillEffects.Mine(VanishCd))
            {
                // Any enemy within 10 m resets the hidden timer; otherwise the timer grows by
                // frame time. After 3 s, if something within 40 m still targets the player, the
                // monster AIs within 60 m that target the player are calmed and the 30 s cooldown
                // starts.
                _hiddenTime = SkillEffects.CountEnemiesNear(p.transform.position, 10f) > 0 ? 0f : _hiddenTime + dt;
                if (_hiddenTime >= 3f && Hunted(p))
                {
                    CalmEnemies(p.transform.position, 60f, c => c.GetComponent<MonsterAI>()?.GetTargetCreature() == p);
                    SkillEffects.Apply(VanishCd, 30f, stat: "Vanish is recharging");
                    _hiddenTime = 0f;
                }
            }
            else _hiddenTime = 0f;
        }

        /// <summary>Held at the base jump speed while rising, until the player clears the water.</summary>
        private static System.Collections.IEnumerator TidalLaunch(Player p)
        {
            // Keeps horizontal velocity and sets vertical speed to the jump force. For up to 1.2 s
            // it then raises vertical speed back to that value at each physics step whenever it
            // drops below, and stops once the player is 0.4 above the liquid level. Without a
            // Rigidbody it ends at once.
            Rigidbody body = p != null ? p.GetComponent<Rigidbody>() : null;
            if (body == null) yield break;
            float rise = p.m_jumpForce;
            Vector3 v = body.linearVelocity;
            p.ForceJump(new Vector3(v.x, rise, v.z), true);
            float until = Time.time + 1.2f;
            while (p != null && Time.time < until)
            {
                v = body.linearVelocity;
                if (p.transform.position.y >= p.GetLiquidLevel() + 0.4f) yield break; // cleared the water
                if (v.y < rise) body.linearVelocity = new Vector3(v.x, rise, v.z);
                yield return new WaitForFixedUpdate();
            }
        }

        /// <summary>
        /// Tick state: sprint and swim durations for Marathon, Aquatic Endurance and Wave Runner,
        /// Vanish's hidden time, the last grounded time for Air Jump, and the flag for detecting
        /// when sprinting starts. _shots counts the fully drawn shots that VolleyPost accepts.
        /// </summary>
        private static float _sprintTime, _swimTime, _hiddenTime, _groundTime;
        private static bool _wasSprinting;
        private static int _shots;

        private static bool Hunted(Player p)
        {
            // True if any MonsterAI within 40 m targets the player. Breakaway and Vanish use it.
            foreach (Character c in SkillEffects.EnemiesNear(p.transform.position, 40f))
            {
                MonsterAI ai = c.GetComponent<MonsterAI>();
                if (ai != null && ai.GetTargetCreature() == p) return true;
            }
            return false;
        }

        #endregion

        #region Patches

        /// <summary>
        /// Installs each Harmony patch by method name. A hook whose target can't be found, or that
        /// fails to patch, is logged and skipped, and the others stay in place. Prefix and postfix
        /// names refer to methods of this class.
        /// </summary>
        internal static void Patch(Harmony h)
        {
            if (!ZallarexSkills.On) return;

            // who's swinging, with what, which attack, and the combo count
            Hook(typeof(Attack), "Start", postfix: "AttackStartPost");
            // Long Reach and Tremor widen the melee and area attacks
            Hook(typeof(Attack), "DoMeleeAttack", prefix: nameof(ReachPre), postfix: nameof(ReachPost));
            Hook(typeof(Attack), "DoAreaAttack", prefix: nameof(SlamPre), postfix: nameof(SlamPost));
            // Juggernaut
            Hook(typeof(Character), "RPC_Stagger", prefix: nameof(StaggerPre));
            // Chain Impale keeps the spear of the projectile that hit
            Hook(typeof(Projectile), "OnHit", prefix: nameof(ProjectileHitPre), postfix: nameof(ProjectileHitPost));
            // Volley fires the extras from here so they don't count towards the next 5
            Hook(typeof(Projectile), "Setup", postfix: "VolleyPost");
            // Steady Hands
            Hook(typeof(Player), "CancelReloadAction", prefix: nameof(CancelReloadPre));
            // Deadly Precision and Steady Hands on the fresh reload
            Hook(typeof(Player), "QueueReloadAction", postfix: nameof(QueueReloadPost));
            // Blocking Practiced: the shield wears less
            Hook(typeof(Humanoid), "BlockAttack", new[] { typeof(HitData), typeof(Character) }, nameof(ShieldWearPre), nameof(ShieldWearPost));

            // When args is given it selects an overload; otherwise AccessTools.Method finds the
            // method by name alone.
            void Hook(Type t, string method, Type[] args = null, string prefix = null, string postfix = null)
            {
                try
                {
                    MethodInfo m = args != null ? AccessTools.Method(t, method, args) : AccessTools.Method(t, method);
                    if (m == null) { Plugin.Log.LogWarning("Skill bonuses: " + t.Name + "." + method + " not found (game update?)"); return; }
                    h.Patch(m,
                        prefix != null ? new HarmonyMethod(typeof(CombatBonuses), prefix) : null,
                        postfix != null ? new HarmonyMethod(typeof(CombatBonuses), postfix) : null);
                }
                catch (Exception e) { Plugin.Log.LogWarning("Skill bonuses (" + t.Name + "." + method + "): " + e.Message); }
            }
        }

        private static void ReachPre(Attack __instance, out float __state)
        {
            // Long Reach makes the polearm's m_attackRange 25% longer for this DoMeleeAttack call
            // only, for example 3 to 3.75. __state carries the original to ReachPost, and -1 means
            // nothing changed.
            __state = -1f;
            try
            {
                if (FAttackChar?.GetValue(__instance) != Me || !At(Skills.SkillType.Polearms, 50)) return;
                if (!(FAttackWeapon?.GetValue(__instance) is ItemDrop.ItemData wp)) return;
                if ((wp.m_shared?.m_skillType ?? Skills.SkillType.None) != Polearms) return;
                __state = __instance.m_attackRange;
                __instance.m_attackRange *= 1.25f;
            }
            catch { }
        }

        /// <summary>
        /// Puts the saved range back after the attack, so the longer reach applies to that one
        /// call.
        /// </summary>
        private static void ReachPost(Attack __instance, float __state) { if (__state >= 0f) __instance.m_attackRange = __state; }

        private static void SlamPre(Attack __instance, out Vector2 __state)
        {
            // Tremor scales the sledge area attack's range and ray width by 1 + 0.0075 × Sledges
            // level for this call. The original values travel in __state, where Vector2.zero means
            // untouched.
            __state = Vector2.zero;
            try
            {
                if (FAttackChar?.GetValue(__instance) != Me || !At(Sledges, 75)) return;
                if (!(FAttackWeapon?.GetValue(__instance) is ItemDrop.ItemData wp)) return;
                if ((wp.m_shared?.m_skillType ?? Skills.SkillType.None) != Sledges) return;
                __state = new Vector2(__instance.m_attackRange, __instance.m_attackRayWidth);
                float f = 1f + 0.0075f * L(Sledges); // 56% bigger at 75, 75% at 100
                __instance.m_attackRange *= f;
                __instance.m_attackRayWidth *= f;
            }
            catch { }
        }

        private static void SlamPost(Attack __instance, Vector2 __state)
        {
            if (__state == Vector2.zero) return;
            __instance.m_attackRange = __state.x;
            __instance.m_attackRayWidth = __state.y;
        }

        /// <summary>Juggernaut (Sledges 100): you can't be staggered while swinging.</summary>
        private static bool StaggerPre(Character __instance)
        {
            // A Harmony prefix that returns false skips RPC_Stagger. So the local player at
            // Sledges 100, holding a sledge mid-attack, isn't staggered. Every other case returns
            // true and the game's stagger proceeds.
            return __instance != Me || !At(Sledges, 100) || Held != Sledges || !Me.InAttack();
        }

        /// <summary>Volley: every 5th fully drawn shot with a bow fires two ordinary arrows.</summary>
        private static void VolleyPost(Projectile __instance, Character __0, Vector3 __1, float __2, HitData __3, ItemDrop.ItemData __4, ItemDrop.ItemData __5)
        {
            // Postfix on Projectile.Setup with positional arguments: __0 the shooter, __1 the
            // velocity, __2 passed on unchanged, __3 the hit data. It counts fully drawn bow shots
            // by the local player, and every 5th spawns two more of the same prefab at ±4 degrees.
            // InProc is set while the extras run Setup, so this postfix returns early for them and
            // they don't count.
            try
            {
                if (SkillEffects.InProc || __0 != Me || __3 == null || __3.m_skill != Skills.SkillType.Bows || !At(Skills.SkillType.Bows, 100)) return;
                if (Me.GetAttackDrawPercentage() < 0.99f) return; // only a fully drawn shot counts
                _shots++;
                var show = SkillEffects.Apply(Volley, 600f, 0, 5, "Shots until the next Volley");
                // The stack count shows the shots left. After 3 shots it shows 2. On the 5th shot,
                // 5 % 5 is 0, so it shows 5 and the volley fires.
                if (show != null) show.Stacks = Mathf.Max(1, 5 - (_shots % 5));
                if (_shots % 5 != 0) return;
                // The extra arrows are instantiated from the network prefab named like the fired
                // projectile. If none is found there is no volley.
                GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(Utils.GetPrefabName(__instance.gameObject)) : null;
                if (prefab == null) return;
                SkillEffects.InProc = true;
                try
                {
                    foreach (float deg in new[] { -4f, 4f })
                    {
                        Vector3 dir = Quaternion.AngleAxis(deg, Vector3.up) * __1;
                        GameObject g = UnityEngine.Object.Instantiate(prefab, __instance.transform.position, Quaternion.LookRotation(dir));
                        // Each extra arrow gets a clone of the hit data, so the three arrows don't
                        // share one HitData.
                        g.GetComponent<IProjectile>()?.Setup(__0, dir, __2, __3.Clone(), __4, __5);
                    }
                }
                finally { SkillEffects.InProc = false; }
            }
            catch { }
        }

        /// <summary>The game's pending reload-bar action, left alone if the shape of it changes.</summary>
        private static object ReloadAction(Player p)
        {
            // Reads Player.m_actionQueue by reflection and returns the first entry whose m_type
            // prints as Reload. It returns null if the queue can't be read or holds no reload.
            if (!(FQueue?.GetValue(p) is System.Collections.IList queue)) return null;
            foreach (object it in queue)
            {
                FieldInfo f = it.GetType().GetField("m_type");
                if (f != null && f.GetValue(it)?.ToString() == "Reload") return it;
            }
            return null;
        }

        /// <summary>
        /// Reload progress saved by CancelReloadPre. -1 means nothing is saved.
        /// </summary>
        private static float _savedReload = -1f;

        private static void CancelReloadPre(Player __instance)
        {
            try
            {
                // Steady Hands: before a reload is cancelled, with Crossbows at 50 or more and a
                // crossbow held, the pending reload's m_time is saved so the next queued reload
                // can continue from it.
                if (__instance != Me || !At(Skills.SkillType.Crossbows, 50) || Held != Skills.SkillType.Crossbows) return;
                object a = ReloadAction(__instance);
                FieldInfo f = a?.GetType().GetField("m_time");
                if (f != null) _savedReload = (float)f.GetValue(a);
            }
            catch { }
        }

        /// <summary>
        /// Runs after a reload is queued. An armed Deadly Precision sets the reload's m_duration to
        /// 0.01 and is used up; otherwise a saved Steady Hands time is copied in. The saved time is
        /// cleared either way, so it carries to one reload only.
        /// </summary>
        private static void QueueReloadPost(Player __instance)
        {
            try
            {
                if (__instance != Me) return;
                object a = ReloadAction(__instance);
                if (a == null) return;
                if (SkillEffects.Mine(InstantReload))
                {
                    a.GetType().GetField("m_duration")?.SetValue(a, 0.01f);
                    SkillEffects.Remove(__instance, InstantReload);
                }
                else if (_savedReload > 0f) a.GetType().GetField("m_time")?.SetValue(a, _savedReload);
                _savedReload = -1f;
            }
            catch { }
        }

        /// <summary>Blocking Practiced: measure what the shield lost and give some of it back.</summary>
        private static void ShieldWearPre(Humanoid __instance, out float __state)
        {
            // Records the shield's durability before the block. -1 means the player, level or
            // shield didn't qualify, and the postfix then does nothing.
            __state = -1f;
            try
            {
                if (__instance == Me && At(Skills.SkillType.Blocking, 25) && FLeftItem?.GetValue(__instance) is ItemDrop.ItemData s && s.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield)
                    __state = s.m_durability;
            }
            catch { }
        }

        private static void ShieldWearPost(Humanoid __instance, float __state)
        {
            try
            {
                if (__state < 0f || !(FLeftItem?.GetValue(__instance) is ItemDrop.ItemData s)) return;
                float lost = __state - s.m_durability;
                // The refund fraction is 0.005 × Blocking level, clamped to 1. A loss of 4 at
                // level 60 returns 4 × 0.3 = 1.2. Min keeps durability from rising above its value
                // before the block.
                if (lost > 0f) s.m_durability = Mathf.Min(__state, s.m_durability + lost * Mathf.Clamp01(0.005f * L(Skills.SkillType.Blocking))); // half a percent of the loss back per Blocking level
            }
            catch { }
        }

        #endregion
    }
}
