/*
 * Declares the monster-ability configuration entries, binds them to the BepInEx config file, and
 * hooks the abilities into the mod's shared registries. The entries stay null until Bind assigns
 * them. Register adds scene builders, status effect types, shield types and damage, attack-speed
 * and healing delegates to lists owned by ZallarexItems, GameData and SkillEffects. The delegates
 * read the entries each time they are called, not when they are added. The file also holds helpers
 * other ability code calls: ending a status effect early, deciding whether this client should act
 * on a hit, and applying Searing Bile. Its own scene builder gives the Fuling Shaman prefab a copy
 * of the Greydwarf Shaman's heal item.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using ZallaRex.UI;
using UnityEngine;

namespace ZallaRex
{
    /// <summary>
    /// Static holder with no instances. All its state is the static ConfigEntry fields below, so
    /// every caller in the process reads the same entries once Bind has filled them.
    /// </summary>
    internal static class MonsterAbilities
    {
        /// <summary>
        /// Turns the Fuling Shaman heal on or off (default true). Build reads it only when it runs.
        /// Changing it later neither removes a heal copy already made nor adds one; Build would
        /// have to run again.
        /// </summary>
        internal static ConfigEntry<bool> FulingHeal;
        /// <summary>
        /// Seconds between Fuling Shaman heals (default 20). Build copies it into the heal copy's
        /// m_aiAttackInterval with a floor of one second: 20 gives 20, and 0.3 or a negative value
        /// gives 1.
        /// </summary>
        internal static ConfigEntry<float> FulingHealCooldown;
        /// <summary>
        /// Percent by which Searing Bile cuts healing (default 50). IsGjallSpit treats zero or less
        /// as off. The third HealTaken delegate in Register turns it into a factor: 50 gives 1 −
        /// 0.5 = 0.5, 150 clamps to 0, and −20 is raised to 0 first, giving 1.
        /// </summary>
        internal static ConfigEntry<float> GjallSpitHeal;
        /// <summary>
        /// Searing Bile length in seconds (default 10). ApplyBile passes at least 0.5, so 10 stays
        /// 10 and 0 or 0.2 becomes 0.5.
        /// </summary>
        internal static ConfigEntry<float> GjallSpitTime;
        /// <summary>
        /// Sap Fling entries. The level is an int entry because Bind passes the int literal 10;
        /// damage, slow, time, cooldown and range are floats, with defaults 10, 25, 5, 8 and 15.
        /// </summary>
        internal static ConfigEntry<bool> GreylingSap;
        internal static ConfigEntry<int> GreylingSapLevel;
        internal static ConfigEntry<float> GreylingSapDamage;
        internal static ConfigEntry<float> GreylingSapSlow;
        internal static ConfigEntry<float> GreylingSapTime;
        internal static ConfigEntry<float> GreylingSapCooldown;
        internal static ConfigEntry<float> GreylingSapRange;
        /// <summary>
        /// Comma-separated prefab names for Sap Fling. The default is "Greyling, Greydwarf". The
        /// list is kept as one string entry, not a list type.
        /// </summary>
        internal static ConfigEntry<string> SapMonsters;
        /// <summary>
        /// Bark Skin group. The on/off switch defaults to true and the level to 0. Per, Pct and
        /// Time default to 10, 2.5 and 5, and they are bound near the end of Bind, not next to the
        /// switch.
        /// </summary>
        internal static ConfigEntry<bool> BarkSkin;
        internal static ConfigEntry<int> BarkSkinLevel;
        internal static ConfigEntry<float> BarkSkinPer;
        internal static ConfigEntry<float> BarkSkinPct;
        internal static ConfigEntry<float> BarkSkinTime;
        /// <summary>
        /// Default "Greydwarf, Greydwarf_Elite, Lox". Lox is also the default Trample monster, so
        /// with defaults one Lox prefab is named in both lists.
        /// </summary>
        internal static ConfigEntry<string> BarkSkinMonsters;
        /// <summary>
        /// Ancient Bark Skin mirrors the Bark Skin group with its own entries. Defaults are level
        /// 0, 5 percent health per stack, 5 percent less damage per stack and 10 seconds, against
        /// Bark Skin's 10, 2.5 and 5.
        /// </summary>
        internal static ConfigEntry<bool> AncientBark;
        internal static ConfigEntry<int> AncientBarkLevel;
        internal static ConfigEntry<float> AncientBarkPer;
        internal static ConfigEntry<float> AncientBarkPct;
        internal static ConfigEntry<float> AncientBarkTime;
        internal static ConfigEntry<string> AncientBarkMonsters;
        /// <summary>
        /// Brute Enrage switch, level (default 0) and per-percent rate (default 0.25). Its monster
        /// list, BruteEnrageMonsters, is declared far below. Register adds BruteEnrageFx.Speed to
        /// the attack-speed hooks.
        /// </summary>
        internal static ConfigEntry<bool> BruteEnrage;
        internal static ConfigEntry<int> BruteEnrageLevel;
        internal static ConfigEntry<float> BruteEnragePer;
        /// <summary>
        /// Unnatural Regeneration. Start and stop default to 50 and 51, so the stop threshold sits
        /// one point above the start. The faster band begins at 25, and the heal rates are 1 and 2
        /// percent of max health per second.
        /// </summary>
        internal static ConfigEntry<bool> TrollRegen;
        internal static ConfigEntry<string> TrollRegenMonsters;
        internal static ConfigEntry<int> TrollRegenLevel;
        internal static ConfigEntry<float> TrollRegenStart;
        internal static ConfigEntry<float> TrollRegenStop;
        internal static ConfigEntry<float> TrollRegenLow;
        internal static ConfigEntry<float> TrollRegenPct;
        internal static ConfigEntry<float> TrollRegenLowPct;
        /// <summary>
        /// Roar entries: prefab list (default "Bjorn"), level 10, radius 15 m, slow 30 percent, 8
        /// seconds and a 20-second cooldown. Register adds the Shaken status effect these abilities
        /// use.
        /// </summary>
        internal static ConfigEntry<bool> Roar;
        internal static ConfigEntry<string> RoarMonsters;
        internal static ConfigEntry<int> RoarLevel;
        internal static ConfigEntry<float> RoarRadius;
        internal static ConfigEntry<float> RoarSlow;
        internal static ConfigEntry<float> RoarTime;
        internal static ConfigEntry<float> RoarCooldown;
        /// <summary>
        /// Skeleton shadow attacks. A single switch, monster list and level cover both Shadow
        /// Strike and Shadow Shot. Each of the two keeps its own percent and cooldown (25 and 15
        /// against 10 and 25). ShadowDotTime (10) and ShadowburnHeal (75) apply to both.
        /// </summary>
        internal static ConfigEntry<bool> ShadowSkel;
        internal static ConfigEntry<string> ShadowSkelMonsters;
        internal static ConfigEntry<int> ShadowSkelLevel;
        internal static ConfigEntry<float> ShadowStrikePct;
        internal static ConfigEntry<float> ShadowStrikeCooldown;
        internal static ConfigEntry<float> ShadowShotPct;
        internal static ConfigEntry<float> ShadowShotCooldown;
        internal static ConfigEntry<float> ShadowShotSpeed;
        internal static ConfigEntry<float> ShadowDotTime;
        /// <summary>
        /// Percent by which Shadowburn cuts healing. The second HealTaken delegate in Register
        /// checks this field for null and returns 1 until Bind has assigned it. Otherwise 75 gives
        /// 1 − 0.75 = 0.25.
        /// </summary>
        internal static ConfigEntry<float> ShadowburnHeal;
        /// <summary>
        /// Ghost Chill, Grave Chill and Grave's Call all come as a switch, a list, an int level and
        /// float percent and seconds. Grave Chill and Grave's Call default to the same three Draugr
        /// prefabs.
        /// </summary>
        internal static ConfigEntry<bool> GhostChill;
        internal static ConfigEntry<string> GhostChillMonsters;
        internal static ConfigEntry<int> GhostChillLevel;
        internal static ConfigEntry<float> GhostChillPct;
        internal static ConfigEntry<float> GhostChillTime;
        internal static ConfigEntry<bool> GraveChill;
        internal static ConfigEntry<string> GraveChillMonsters;
        internal static ConfigEntry<int> GraveChillLevel;
        internal static ConfigEntry<float> GraveChillPct;
        internal static ConfigEntry<float> GraveChillTime;
        internal static ConfigEntry<bool> GravesCall;
        internal static ConfigEntry<string> GravesCallMonsters;
        internal static ConfigEntry<int> GravesCallLevel;
        /// <summary>
        /// Percent by which Grave's Call cuts healing (default 50). The first HealTaken delegate
        /// checks it for null, then clamps: 50 gives 0.5, 120 gives 0 and −5 gives 1.
        /// </summary>
        internal static ConfigEntry<float> GravesCallPct;
        internal static ConfigEntry<float> GravesCallTime;
        /// <summary>
        /// Undying: list (default "Draugr_Elite"), level 10 and a 3-second window. Register adds
        /// the SE_ZallaRex_Undying effect type.
        /// </summary>
        internal static ConfigEntry<bool> Undying;
        internal static ConfigEntry<string> UndyingMonsters;
        internal static ConfigEntry<int> UndyingLevel;
        internal static ConfigEntry<float> UndyingTime;
        /// <summary>
        /// Toxic Trail. It has two sizes: the normal puddle (2 m across) and ToxicTrailBossSize (5
        /// m). The default list names Bonemass alongside Blob and BlobMork.
        /// </summary>
        internal static ConfigEntry<bool> ToxicTrail;
        internal static ConfigEntry<string> ToxicTrailMonsters;
        internal static ConfigEntry<int> ToxicTrailLevel;
        internal static ConfigEntry<float> ToxicTrailSize;
        internal static ConfigEntry<float> ToxicTrailTime;
        internal static ConfigEntry<float> ToxicTrailEvery;
        internal static ConfigEntry<float> ToxicTrailPct;
        internal static ConfigEntry<float> ToxicTrailBossSize;
        /// <summary>
        /// Corrosion, Blood Drain, Flare Up and Soul Rend follow the same switch, list, int level
        /// and float amount layout. Their percent defaults are 30, 50, 100 and 15.
        /// </summary>
        internal static ConfigEntry<bool> Corrosion;
        internal static ConfigEntry<string> CorrosionMonsters;
        internal static ConfigEntry<int> CorrosionLevel;
        internal static ConfigEntry<float> CorrosionPct;
        internal static ConfigEntry<float> CorrosionTime;
        internal static ConfigEntry<bool> BloodDrain;
        internal static ConfigEntry<string> BloodDrainMonsters;
        internal static ConfigEntry<int> BloodDrainLevel;
        internal static ConfigEntry<float> BloodDrainPct;
        internal static ConfigEntry<bool> FlareUp;
        internal static ConfigEntry<string> FlareUpMonsters;
        internal static ConfigEntry<int> FlareUpLevel;
        internal static ConfigEntry<float> FlareUpRadius;
        internal static ConfigEntry<float> FlareUpPct;
        internal static ConfigEntry<bool> SoulRend;
        internal static ConfigEntry<string> SoulRendMonsters;
        internal static ConfigEntry<int> SoulRendLevel;
        internal static ConfigEntry<float> SoulRendPct;
        /// <summary>
        /// Mossy Shell holds a shield size as a percent of max health (20) and a regrow delay (15
        /// s). Register gives MossyShellFx.Hash a shield type for it.
        /// </summary>
        internal static ConfigEntry<bool> MossyShell;
        internal static ConfigEntry<string> MossyShellMonsters;
        internal static ConfigEntry<int> MossyShellLevel;
        internal static ConfigEntry<float> MossyShellPct;
        internal static ConfigEntry<float> MossyShellRegrow;
        /// <summary>
        /// Plague Strike: cloud size, seconds, damage percent and a per-monster gap between clouds.
        /// Defaults are 3 m, 4 s, 10 percent and 2 s. Register adds PlagueStrikeFx.OnHit to the
        /// damage-dealt hooks.
        /// </summary>
        internal static ConfigEntry<bool> PlagueStrike;
        internal static ConfigEntry<string> PlagueStrikeMonsters;
        internal static ConfigEntry<int> PlagueStrikeLevel;
        internal static ConfigEntry<float> PlagueStrikeSize;
        internal static ConfigEntry<float> PlagueStrikeTime;
        internal static ConfigEntry<float> PlagueStrikePct;
        internal static ConfigEntry<float> PlagueStrikeCooldown;
        /// <summary>
        /// Pack Howl and Pack Tactics both default their lists to "Wolf". PackTacticsNeeded is an
        /// int (default 2). The move and attack percents are floats.
        /// </summary>
        internal static ConfigEntry<bool> PackHowl;
        internal static ConfigEntry<string> PackHowlMonsters;
        internal static ConfigEntry<int> PackHowlLevel;
        internal static ConfigEntry<float> PackHowlRadius;
        internal static ConfigEntry<float> PackHowlMove;
        internal static ConfigEntry<float> PackHowlAttack;
        internal static ConfigEntry<float> PackHowlTime;
        internal static ConfigEntry<float> PackHowlCooldown;
        internal static ConfigEntry<bool> PackTactics;
        internal static ConfigEntry<string> PackTacticsMonsters;
        internal static ConfigEntry<int> PackTacticsLevel;
        internal static ConfigEntry<int> PackTacticsNeeded;
        internal static ConfigEntry<float> PackTacticsRadius;
        internal static ConfigEntry<float> PackTacticsAttack;
        /// <summary>
        /// Frost Patch and Tremor are ground effects. Frost Patch has size, seconds and slow (5, 5,
        /// 30). Tremor has reach, speed and percent of the slam (12, 12, 30).
        /// </summary>
        internal static ConfigEntry<bool> FrostPatch;
        internal static ConfigEntry<string> FrostPatchMonsters;
        internal static ConfigEntry<int> FrostPatchLevel;
        internal static ConfigEntry<float> FrostPatchSize;
        internal static ConfigEntry<float> FrostPatchTime;
        internal static ConfigEntry<float> FrostPatchSlow;
        internal static ConfigEntry<bool> Tremor;
        internal static ConfigEntry<string> TremorMonsters;
        internal static ConfigEntry<int> TremorLevel;
        internal static ConfigEntry<float> TremorReach;
        internal static ConfigEntry<float> TremorSpeed;
        internal static ConfigEntry<float> TremorPct;
        /// <summary>
        /// Fenring group. One list (default "Fenring") and one level (10) serve three switches:
        /// Night Fury, Rending Claws and Fenring Howl. Each has its own amount entries.
        /// </summary>
        internal static ConfigEntry<string> FenringMonsters;
        internal static ConfigEntry<int> FenringLevel;
        internal static ConfigEntry<bool> NightFury;
        internal static ConfigEntry<bool> RendingClaws;
        internal static ConfigEntry<bool> FenringHowl;
        internal static ConfigEntry<float> NightFuryDamage;
        internal static ConfigEntry<float> NightFuryAttack;
        internal static ConfigEntry<float> NightFuryMove;
        internal static ConfigEntry<float> RendingPct;
        internal static ConfigEntry<float> RendingTime;
        internal static ConfigEntry<float> FenHowlRadius;
        internal static ConfigEntry<float> FenHowlCooldown;
        /// <summary>
        /// Elder pools have no monster list or level, only a switch, size, seconds and percent (5,
        /// 5, 10). Register adds ElderPoolFx's Elder, Moder and Yagluth builders separately.
        /// </summary>
        internal static ConfigEntry<bool> ElderPools;
        internal static ConfigEntry<float> ElderPoolSize;
        internal static ConfigEntry<float> ElderPoolTime;
        internal static ConfigEntry<float> ElderPoolPct;
        /// <summary>
        /// Thorn Ward and Dark Ward have the same shape: level, shield percent, seconds, cooldown
        /// and range, defaulting to 10, 15, 30, 15 and 10 for both. Neither has a monster list
        /// entry.
        /// </summary>
        internal static ConfigEntry<bool> ThornWard;
        internal static ConfigEntry<int> ThornWardLevel;
        internal static ConfigEntry<float> ThornWardPct;
        internal static ConfigEntry<float> ThornWardTime;
        internal static ConfigEntry<float> ThornWardCooldown;
        internal static ConfigEntry<float> ThornWardRange;
        internal static ConfigEntry<bool> DarkWard;
        internal static ConfigEntry<int> DarkWardLevel;
        internal static ConfigEntry<float> DarkWardPct;
        internal static ConfigEntry<float> DarkWardTime;
        internal static ConfigEntry<float> DarkWardCooldown;
        internal static ConfigEntry<float> DarkWardRange;
        /// <summary>
        /// Disturbed Depths has a percent chance (25) and a distance in metres (25). The Serpent
        /// entries after it share one list and level between Storm Fury and Abyssal Hunger.
        /// </summary>
        internal static ConfigEntry<bool> LeviathanSerpent;
        internal static ConfigEntry<float> LeviathanSerpentChance;
        internal static ConfigEntry<float> LeviathanSerpentDistance;
        internal static ConfigEntry<bool> StormFury;
        internal static ConfigEntry<bool> AbyssalHunger;
        internal static ConfigEntry<string> SerpentMonsters;
        internal static ConfigEntry<int> SerpentLevel;
        internal static ConfigEntry<float> StormFuryDamage;
        internal static ConfigEntry<float> StormFuryMove;
        /// <summary>
        /// Abyssal Hunger: 5 percent per step, a step every 10 seconds, capped at 30. The defaults
        /// therefore reach the cap after six steps, 60 seconds.
        /// </summary>
        internal static ConfigEntry<float> HungerPer;
        internal static ConfigEntry<float> HungerEvery;
        internal static ConfigEntry<float> HungerMax;
        /// <summary>
        /// Frozen Wrath. KallSlamWords defaults to "slam". FrozenWrathHealth defaults to 100, and
        /// the other defaults are radius 6, 6 seconds and 10 percent.
        /// </summary>
        internal static ConfigEntry<bool> FrozenWrath;
        internal static ConfigEntry<string> KallMonsters;
        internal static ConfigEntry<string> KallSlamWords;
        internal static ConfigEntry<float> FrozenWrathHealth;
        internal static ConfigEntry<float> FrozenWrathRadius;
        internal static ConfigEntry<float> FrozenWrathTime;
        internal static ConfigEntry<float> FrozenWrathPct;
        /// <summary>
        /// Hexen group. HexenLevel (10) covers Frost Nova, Spell Echo and Rally the Jotun.
        /// HexNovaRoot is a float in seconds (1.5).
        /// </summary>
        internal static ConfigEntry<bool> HexNova;
        internal static ConfigEntry<bool> SpellEcho;
        internal static ConfigEntry<bool> RallyJotun;
        internal static ConfigEntry<int> HexenLevel;
        internal static ConfigEntry<float> HexNovaTrigger;
        internal static ConfigEntry<float> HexNovaRadius;
        internal static ConfigEntry<float> HexNovaRoot;
        internal static ConfigEntry<float> HexNovaCooldown;
        internal static ConfigEntry<float> SpellEchoChance;
        internal static ConfigEntry<float> SpellEchoPct;
        internal static ConfigEntry<float> RallyRange;
        internal static ConfigEntry<float> RallyAttack;
        /// <summary>
        /// Jotun Pride and Frost-Forged Blade read the Krigen list. The Hexen list is separate.
        /// They have their own int levels, 0 for Jotun Pride and 10 for the blade.
        /// </summary>
        internal static ConfigEntry<bool> JotunPride;
        internal static ConfigEntry<bool> FrostBlade;
        internal static ConfigEntry<string> KrigenMonsters;
        internal static ConfigEntry<string> HexenMonsters;
        internal static ConfigEntry<int> FrostBladeLevel;
        internal static ConfigEntry<int> JotunPrideLevel;
        internal static ConfigEntry<float> JotunPrideRange;
        internal static ConfigEntry<float> JotunPridePct;
        internal static ConfigEntry<float> FrostBladePct;
        /// <summary>
        /// Ancient Fury: list (default "TrollFrost"), level 10, and move and attack percents per
        /// roar, both 10.
        /// </summary>
        internal static ConfigEntry<bool> AncientFury;
        internal static ConfigEntry<string> AncientFuryMonsters;
        internal static ConfigEntry<int> AncientFuryLevel;
        internal static ConfigEntry<float> AncientFuryMove;
        internal static ConfigEntry<float> AncientFuryAttack;
        /// <summary>
        /// Glacial Armor and Winter Coat cover the Barka and the Moose: a cut percent (30, 50) plus
        /// a regrow delay (20 s) or a heal rate (1 percent per second).
        /// </summary>
        internal static ConfigEntry<bool> GlacialArmor;
        internal static ConfigEntry<string> GlacialMonsters;
        internal static ConfigEntry<int> GlacialLevel;
        internal static ConfigEntry<float> GlacialPct;
        internal static ConfigEntry<float> GlacialRegrow;
        internal static ConfigEntry<bool> WinterCoat;
        internal static ConfigEntry<string> WinterCoatMonsters;
        internal static ConfigEntry<int> WinterCoatLevel;
        internal static ConfigEntry<float> WinterCoatFrost;
        internal static ConfigEntry<float> WinterCoatHeal;
        /// <summary>
        /// Boiling Wake has swimmer damage as a percent of the bite (10) and boat damage as a
        /// percent of boat health (2). Patches last 15 s and come every 1 s.
        /// </summary>
        internal static ConfigEntry<bool> BoilingWake;
        internal static ConfigEntry<string> BoilingMonsters;
        internal static ConfigEntry<int> BoilingLevel;
        internal static ConfigEntry<float> BoilingRadius;
        internal static ConfigEntry<float> BoilingTime;
        internal static ConfigEntry<float> BoilingEvery;
        internal static ConfigEntry<float> BoilingPct;
        internal static ConfigEntry<float> BoilingBoat;
        internal static ConfigEntry<bool> HeatSoaked;
        internal static ConfigEntry<string> HeatSoakedMonsters;
        internal static ConfigEntry<int> HeatSoakedLevel;
        internal static ConfigEntry<float> HeatSoakedPct;
        /// <summary>
        /// Fallen Valkyrie group. One list and level serve Corrupted Valor, Shattered Halo, Last
        /// Light and Halo Storm. Register assigns ValkyrieFx.Hash and ValkyrieFx.LastHash separate
        /// shield types for the two shields.
        /// </summary>
        internal static ConfigEntry<bool> CorruptedValor;
        internal static ConfigEntry<bool> ShatteredHalo;
        internal static ConfigEntry<string> ValkyrieMonsters;
        internal static ConfigEntry<int> ValkyrieLevel;
        internal static ConfigEntry<float> ValorHealth;
        internal static ConfigEntry<float> ValorPct;
        internal static ConfigEntry<float> HaloRadius;
        internal static ConfigEntry<float> HaloTime;
        internal static ConfigEntry<float> HaloPct;
        internal static ConfigEntry<bool> HaloStorm;
        internal static ConfigEntry<bool> LastLight;
        internal static ConfigEntry<float> LastLightHealth;
        internal static ConfigEntry<float> LastLightPct;
        /// <summary>
        /// Halo Storm multiplier as an int (default 4), bound with the int literal 4. It starts
        /// below HaloStormHealth, default 50.
        /// </summary>
        internal static ConfigEntry<int> HaloStormTimes;
        internal static ConfigEntry<float> HaloStormHealth;
        /// <summary>
        /// Morgen group. MorgenRollWords (default "roll") names the attacks counted as rolls.
        /// FrenziedRate is a float multiplier (3), and Ash Skin has a percent and seconds (50, 5).
        /// </summary>
        internal static ConfigEntry<bool> FrenziedRoll;
        internal static ConfigEntry<bool> AshSkin;
        internal static ConfigEntry<string> MorgenMonsters;
        internal static ConfigEntry<string> MorgenRollWords;
        internal static ConfigEntry<int> MorgenLevel;
        internal static ConfigEntry<float> FrenziedHealth;
        internal static ConfigEntry<float> FrenziedRate;
        internal static ConfigEntry<float> AshSkinPct;
        internal static ConfigEntry<float> AshSkinTime;
        /// <summary>
        /// Overwhelming Heat: list (default "BlobLava"), level 10, range 25 m and 75 percent less
        /// frost damage.
        /// </summary>
        internal static ConfigEntry<bool> OverwhelmingHeat;
        internal static ConfigEntry<string> HeatMonsters;
        internal static ConfigEntry<int> HeatLevel;
        internal static ConfigEntry<float> HeatRange;
        internal static ConfigEntry<float> HeatPct;
        /// <summary>
        /// Charred Warlock auras. Ash Ward has a shield percent, interval, lifetime and range (15,
        /// 20, 30, 15). Dark Aegis has a percent and range (35, 15). Both use the CharredAllies
        /// list.
        /// </summary>
        internal static ConfigEntry<bool> AshWard;
        internal static ConfigEntry<bool> DarkAegis;
        internal static ConfigEntry<string> CharredAllies;
        internal static ConfigEntry<float> AshWardPct;
        internal static ConfigEntry<float> AshWardEvery;
        internal static ConfigEntry<float> AshWardTime;
        internal static ConfigEntry<float> AshWardRange;
        internal static ConfigEntry<float> DarkAegisPct;
        internal static ConfigEntry<float> DarkAegisRange;
        /// <summary>
        /// Empower Minions keeps casters and minions in two lists. The default caster
        /// "Charred_Mage" also appears in the default CharredAllies list.
        /// </summary>
        internal static ConfigEntry<bool> EmpowerMinions;
        internal static ConfigEntry<string> EmpowerCasters;
        internal static ConfigEntry<string> EmpowerMinionList;
        internal static ConfigEntry<int> EmpowerLevel;
        internal static ConfigEntry<float> EmpowerRange;
        internal static ConfigEntry<float> EmpowerDamage;
        internal static ConfigEntry<float> EmpowerAttack;
        /// <summary>
        /// Ash Pop: radius, seconds, slow and blindness percent, defaulting to 5, 5, 30 and 85.
        /// </summary>
        internal static ConfigEntry<bool> AshPop;
        internal static ConfigEntry<string> AshPopMonsters;
        internal static ConfigEntry<int> AshPopLevel;
        internal static ConfigEntry<float> AshPopRadius;
        internal static ConfigEntry<float> AshPopTime;
        internal static ConfigEntry<float> AshPopSlow;
        internal static ConfigEntry<float> AshPopDark;
        /// <summary>
        /// Tornado Shot and Singularity Shot both default their lists to "Charred_Archer". Each has
        /// its own cooldown entry (15 and 20 s). SingularityShotPull is in metres per second (3).
        /// </summary>
        internal static ConfigEntry<bool> TornadoShot;
        internal static ConfigEntry<string> TornadoShotMonsters;
        internal static ConfigEntry<int> TornadoShotLevel;
        internal static ConfigEntry<float> TornadoShotCooldown;
        internal static ConfigEntry<float> TornadoShotRadius;
        internal static ConfigEntry<float> TornadoShotTime;
        internal static ConfigEntry<float> TornadoShotPct;
        internal static ConfigEntry<bool> SingularityShot;
        internal static ConfigEntry<string> SingularityShotMonsters;
        internal static ConfigEntry<int> SingularityShotLevel;
        internal static ConfigEntry<float> SingularityShotCooldown;
        internal static ConfigEntry<float> SingularityShotRadius;
        internal static ConfigEntry<float> SingularityShotTime;
        internal static ConfigEntry<float> SingularityShotPct;
        internal static ConfigEntry<float> SingularityShotPull;
        /// <summary>
        /// Charred Warrior. Relentless March has per step, interval and cap (5, 2, 50), and the
        /// defaults reach the cap after ten steps, 20 seconds. Fury of the Damned has a health
        /// threshold and move percent. Warlord has its own list and a 60 m range.
        /// </summary>
        internal static ConfigEntry<bool> RelentlessMarch;
        internal static ConfigEntry<bool> DamnedFury;
        internal static ConfigEntry<bool> Warlord;
        internal static ConfigEntry<string> WarlordMinions;
        internal static ConfigEntry<float> WarlordRange;
        internal static ConfigEntry<string> CharredWarriorMonsters;
        internal static ConfigEntry<int> CharredWarriorLevel;
        internal static ConfigEntry<float> MarchPer;
        internal static ConfigEntry<float> MarchEvery;
        internal static ConfigEntry<float> MarchMax;
        internal static ConfigEntry<float> FuryHealth;
        internal static ConfigEntry<float> FuryMove;
        /// <summary>
        /// The Queen's Royal Pheromones and Royal Guard. The Seeker and Soldier counts are int
        /// entries (3 and 1). The health threshold and damage cut are floats (50, 40).
        /// </summary>
        internal static ConfigEntry<bool> Pheromones;
        internal static ConfigEntry<bool> RoyalGuard;
        internal static ConfigEntry<string> PheromoneMonsters;
        internal static ConfigEntry<float> PheromoneRange;
        internal static ConfigEntry<float> PheromoneDamage;
        internal static ConfigEntry<float> PheromoneAttack;
        internal static ConfigEntry<float> RoyalGuardHealth;
        internal static ConfigEntry<float> RoyalGuardCut;
        internal static ConfigEntry<int> RoyalGuardSeekers;
        internal static ConfigEntry<int> RoyalGuardSoldiers;
        /// <summary>
        /// Dvergr group. One list serves Last Rites, Hardy, Runeward and Rune Shell. Their levels
        /// default to 10, 0, none and 0; Runeward has no level entry.
        /// </summary>
        internal static ConfigEntry<string> DvergrMonsters;
        internal static ConfigEntry<bool> LastRites;
        internal static ConfigEntry<bool> Hardy;
        internal static ConfigEntry<bool> Runeward;
        internal static ConfigEntry<bool> RuneShell;
        internal static ConfigEntry<int> RuneShellLevel;
        internal static ConfigEntry<float> RunewardPct;
        internal static ConfigEntry<float> RuneShellPct;
        internal static ConfigEntry<float> RuneShellRegrow;
        internal static ConfigEntry<int> LastRitesLevel;
        internal static ConfigEntry<int> HardyLevel;
        internal static ConfigEntry<float> LastRitesPct;
        internal static ConfigEntry<float> LastRitesTime;
        internal static ConfigEntry<float> LastRitesRange;
        internal static ConfigEntry<float> HardyPct;
        /// <summary>
        /// Gjall Firestorm and Tick Storm share GjallStormHealth (50). GjallTickStormTimes and
        /// GjallSplitCount are ints (4 and 3). Rate and split percent are floats (2, 35).
        /// </summary>
        internal static ConfigEntry<bool> GjallFirestorm;
        internal static ConfigEntry<bool> GjallTickStorm;
        internal static ConfigEntry<int> GjallTickStormTimes;
        internal static ConfigEntry<float> GjallStormHealth;
        internal static ConfigEntry<float> GjallFirestormRate;
        internal static ConfigEntry<float> GjallSplitPct;
        internal static ConfigEntry<int> GjallSplitCount;
        /// <summary>
        /// Itch percent (default 20) is read by the Itch attack-speed delegate in Register, which
        /// keeps the resulting factor between 0.1 and 1.
        /// </summary>
        internal static ConfigEntry<bool> Itch;
        internal static ConfigEntry<string> ItchMonsters;
        internal static ConfigEntry<int> ItchLevel;
        internal static ConfigEntry<float> ItchPct;
        /// <summary>
        /// Swarm: SwarmMax is an int cap (5) on counted Brood and SwarmPer a float percent per
        /// Brood (5), so the defaults give at most 25 percent.
        /// </summary>
        internal static ConfigEntry<bool> Swarm;
        internal static ConfigEntry<string> SwarmMonsters;
        internal static ConfigEntry<int> SwarmLevel;
        internal static ConfigEntry<int> SwarmMax;
        internal static ConfigEntry<float> SwarmPer;
        internal static ConfigEntry<float> SwarmRange;
        /// <summary>
        /// Brood Guard lists guards and guarded separately: "SeekerBrute" against "Seeker,
        /// SeekerBrood". Hive Mind's default list names both Seeker and SeekerBrute.
        /// </summary>
        internal static ConfigEntry<bool> BroodGuard;
        internal static ConfigEntry<string> BroodGuardMonsters;
        internal static ConfigEntry<string> BroodGuardAllies;
        internal static ConfigEntry<int> BroodGuardLevel;
        internal static ConfigEntry<float> BroodGuardPct;
        internal static ConfigEntry<float> BroodGuardRange;
        internal static ConfigEntry<bool> HiveMind;
        internal static ConfigEntry<string> HiveMindMonsters;
        internal static ConfigEntry<int> HiveMindLevel;
        internal static ConfigEntry<float> HiveMindRadius;
        internal static ConfigEntry<float> HiveMindAttack;
        internal static ConfigEntry<float> HiveMindMove;
        internal static ConfigEntry<float> HiveMindTime;
        internal static ConfigEntry<float> HiveMindCooldown;
        /// <summary>
        /// Deathsquito Sting has a damage percent, a bleed percent and bleed seconds (50, 50, 5).
        /// Register makes SquitoFx.Bleed a damage-over-time type before adding SquitoFx.Build.
        /// </summary>
        internal static ConfigEntry<bool> SquitoSting;
        internal static ConfigEntry<float> SquitoDamage;
        internal static ConfigEntry<float> SquitoBleed;
        internal static ConfigEntry<float> SquitoBleedTime;
        /// <summary>
        /// Scorched Earth has radius, seconds and percent (6, 15, 10) and no list or level.
        /// Yagluth's builder, ElderPoolFx.BuildYagluth, is registered separately.
        /// </summary>
        internal static ConfigEntry<bool> ScorchedEarth;
        internal static ConfigEntry<float> ScorchedSize;
        internal static ConfigEntry<float> ScorchedTime;
        internal static ConfigEntry<float> ScorchedPct;
        /// <summary>
        /// Trample. TrampleHits is an int count (2) of ranged hits within TrampleWindow seconds
        /// (10). Range, speed, charge time, damage percent and cooldown are floats (8, 100, 12, 75,
        /// 20).
        /// </summary>
        internal static ConfigEntry<bool> Trample;
        internal static ConfigEntry<string> TrampleMonsters;
        internal static ConfigEntry<int> TrampleLevel;
        internal static ConfigEntry<int> TrampleHits;
        internal static ConfigEntry<float> TrampleRange;
        internal static ConfigEntry<float> TrampleWindow;
        internal static ConfigEntry<float> TrampleSpeed;
        internal static ConfigEntry<float> TrampleTime;
        internal static ConfigEntry<float> TramplePct;
        internal static ConfigEntry<float> TrampleCooldown;
        /// <summary>
        /// Tar Puddle: size, seconds and slow (4, 6, 30), with list "BlobTar" and level 10.
        /// </summary>
        internal static ConfigEntry<bool> TarPuddle;
        internal static ConfigEntry<string> TarPuddleMonsters;
        internal static ConfigEntry<int> TarPuddleLevel;
        internal static ConfigEntry<float> TarPuddleSize;
        internal static ConfigEntry<float> TarPuddleTime;
        internal static ConfigEntry<float> TarPuddleSlow;
        /// <summary>
        /// Battle Frenzy. FrenzyCount is an int (2) allies per cast. The move, attack, time,
        /// cooldown and range defaults are 50, 25, 15, 30 and 30.
        /// </summary>
        internal static ConfigEntry<bool> Frenzy;
        internal static ConfigEntry<string> FrenzyAllies;
        internal static ConfigEntry<int> FrenzyLevel;
        internal static ConfigEntry<int> FrenzyCount;
        internal static ConfigEntry<float> FrenzyMove;
        internal static ConfigEntry<float> FrenzyAttack;
        internal static ConfigEntry<float> FrenzyTime;
        internal static ConfigEntry<float> FrenzyCooldown;
        internal static ConfigEntry<float> FrenzyRange;
        /// <summary>
        /// Brute Enrage's list, declared apart from its other three entries. The default is
        /// "Greydwarf_Elite, GoblinBrute".
        /// </summary>
        internal static ConfigEntry<string> BruteEnrageMonsters;
        /// <summary>
        /// Ground Pound. GroundPoundAttacks defaults to "combo, execute, triple, rage". Reach,
        /// speed and percent default to 10, 12 and 30.
        /// </summary>
        internal static ConfigEntry<bool> GroundPound;
        internal static ConfigEntry<string> GroundPoundMonsters;
        internal static ConfigEntry<string> GroundPoundAttacks;
        internal static ConfigEntry<int> GroundPoundLevel;
        internal static ConfigEntry<float> GroundPoundReach;
        internal static ConfigEntry<float> GroundPoundSpeed;
        internal static ConfigEntry<float> GroundPoundPct;
        /// <summary>
        /// Thick Skull and Alarm Horn. Their lists share "Goblin" by default, and Alarm Horn also
        /// names the archer, brute and shaman.
        /// </summary>
        internal static ConfigEntry<bool> ThickSkull;
        internal static ConfigEntry<bool> AlarmHorn;
        internal static ConfigEntry<string> ThickSkullMonsters;
        internal static ConfigEntry<string> AlarmHornMonsters;
        internal static ConfigEntry<int> ThickSkullLevel;
        internal static ConfigEntry<int> AlarmHornLevel;
        internal static ConfigEntry<float> ThickSkullPct;
        internal static ConfigEntry<float> AlarmHornRadius;
        internal static ConfigEntry<float> AlarmHornCooldown;
        /// <summary>
        /// Ice Storm: radius, seconds and percent (10, 10, 10), with no list or level.
        /// </summary>
        internal static ConfigEntry<bool> IceStorm;
        internal static ConfigEntry<float> IceStormSize;
        internal static ConfigEntry<float> IceStormTime;
        internal static ConfigEntry<float> IceStormPct;
        /// <summary>
        /// Numbing Bite. NumbingBiteMax is an int cap (5), NumbingBitePer a float per stack (4) and
        /// NumbingBiteTime seconds (5), so the defaults top out at 20 percent slower.
        /// </summary>
        internal static ConfigEntry<bool> NumbingBite;
        internal static ConfigEntry<string> NumbingBiteMonsters;
        internal static ConfigEntry<int> NumbingBiteLevel;
        internal static ConfigEntry<int> NumbingBiteMax;
        internal static ConfigEntry<float> NumbingBitePer;
        internal static ConfigEntry<float> NumbingBiteTime;

        /// <summary>
        /// Creates every monster entry in the given config file and stores each in its static
        /// field. All calls use the section "6 - Monsters", and the key is the second argument. The
        /// string-description overload of Bind attaches no acceptable range, so any number a user
        /// types is accepted, and code reading the entries has to bound values itself. Build's
        /// one-second floor and the Clamp calls in Register's delegates do this. Calls run in
        /// whatever order suits the file, not field order; BarkSkinLevel, for one, is bound well
        /// after its switch.
        /// </summary>
        internal static void Bind(ConfigFile cfg)
        {
            // The default literal fixes the entry's type: true gives ConfigEntry<bool>, 20f gives
            // float, 10 gives int and a quoted list gives string. Each must match the field it is
            // assigned to or the assignment does not compile, so changing 10 to 10f here would
            // need the field's type changed too.
            FulingHeal = cfg.Bind("6 - Monsters", "Fuling Shaman heal", true,
                "Fuling Shamans can also cast the Greydwarf Shaman's healing mist on hurt allies nearby, healing like a Greydwarf Shaman with the same stars. Restart to apply.");
            FulingHealCooldown = cfg.Bind("6 - Monsters", "Fuling Shaman heal cooldown (s)", 20f,
                "Seconds between a Fuling Shaman's heals (the Greydwarf Shaman's own heal stays at 10). Restart to apply.");
            GjallSpitHeal = cfg.Bind("6 - Monsters", "Gjall spit: less healing (percent)", 50f,
                "A Gjall's fiery spit leaves Searing Bile on the player it hits: the healing they receive is cut by this much. 0 = off.");
            GjallSpitTime = cfg.Bind("6 - Monsters", "Gjall spit: less healing seconds", 10f,
                "How long Searing Bile lasts. Another spit restarts it.");
            // If a key string is renamed, BepInEx treats it as a new entry with its default, and a
            // value a user saved under the old key is no longer read into this field.
            GreylingSap = cfg.Bind("6 - Monsters", "Sap Fling", true,
                "Greylings and Greydwarfs from the level below throw a glob of resin at players a few meters away: a little damage and a slow.");
            // Monster lists are bound as single comma-separated strings with spaces after the
            // commas. Splitting and trimming happen wherever the list is read, not here.
            SapMonsters = cfg.Bind("6 - Monsters", "Sap Fling: monsters", "Greyling, Greydwarf",
                "Which monsters throw sap (prefab names, comma separated). Restart to apply.");
            // Level entries are ints, and a default of 0 appears on several entries whose
            // description says it means all levels. Sap Fling starts at 10.
            GreylingSapLevel = cfg.Bind("6 - Monsters", "Sap Fling: from level", 10,
                "The lowest monster level that throws sap (the level shown on its nameplate).");
            GreylingSapDamage = cfg.Bind("6 - Monsters", "Sap Fling: damage (percent of swipe)", 10f,
                "The glob's damage as a share of the monster's swipe at its level.");
            GreylingSapSlow = cfg.Bind("6 - Monsters", "Sap Fling: slow (percent)", 25f, "How much slower Sapped makes you move.");
            GreylingSapTime = cfg.Bind("6 - Monsters", "Sap Fling: slow seconds", 5f,
                "How long Sapped lasts. Another glob restarts it.");
            GreylingSapCooldown = cfg.Bind("6 - Monsters", "Sap Fling: cooldown (s)", 8f,
                "Seconds between one monster's throws (each throw varies by up to 20%).");
            GreylingSapRange = cfg.Bind("6 - Monsters", "Sap Fling: range (m)", 15f,
                "Farthest a monster throws sap from. It only throws when you're at least 4 m away (closer, it swipes).");
            // Bark Skin's switch and monster list are bound here. Its level is bound at a later
            // line, and its per, pct and time near the end of Bind. Moving these calls changes
            // nothing about the values, only where they are assigned.
            BarkSkin = cfg.Bind("6 - Monsters", "Bark Skin", true,
                "Greydwarfs harden as they're hurt: each share of their health they lose (below) gives a stack of less damage taken for a few seconds.");
            BarkSkinMonsters = cfg.Bind("6 - Monsters", "Bark Skin: monsters", "Greydwarf, Greydwarf_Elite, Lox",
                "Which monsters have Bark Skin (prefab names, comma separated; Greydwarf_Elite is the Greydwarf Brute).");
            // Mossy Shell's entries are bound together, with level 0, 20 percent of max health,
            // and 15 seconds without damage before regrowth.
            MossyShell = cfg.Bind("6 - Monsters", "Mossy Shell", true,
                "Abominations wear a shell of moss that soaks up damage, and it grows back if they go a while without being hurt.");
            MossyShellMonsters = cfg.Bind("6 - Monsters", "Mossy Shell: monsters", "Abomination", "Which monsters have it (prefab names, comma separated).");
            MossyShellLevel = cfg.Bind("6 - Monsters", "Mossy Shell: from level", 0,
                "The lowest level that has it (0 = all of them).");
            MossyShellPct = cfg.Bind("6 - Monsters", "Mossy Shell: shield (percent of max health)", 20f,
                "How much damage the shell soaks up when it's whole.");
            MossyShellRegrow = cfg.Bind("6 - Monsters", "Mossy Shell: regrows after (s)", 15f,
                "Seconds without taking any damage before the shell grows back to full.");
            PlagueStrike = cfg.Bind("6 - Monsters", "Plague Strike", true,
                "Rancid Remains leave a small poison cloud where their hits land.");
            PlagueStrikeMonsters = cfg.Bind("6 - Monsters", "Plague Strike: monsters", "Skeleton_Poison",
                "Which monsters' hits leave a cloud (prefab names, comma separated; Skeleton_Poison is Rancid Remains).");
            PlagueStrikeLevel = cfg.Bind("6 - Monsters", "Plague Strike: from level", 10,
                "The lowest level whose hits leave a cloud.");
            PlagueStrikeSize = cfg.Bind("6 - Monsters", "Plague Strike: cloud size (m across)", 3f,
                "How wide each cloud is.");
            PlagueStrikeTime = cfg.Bind("6 - Monsters", "Plague Strike: cloud seconds", 4f,
                "How long each cloud lasts.");
            PlagueStrikePct = cfg.Bind("6 - Monsters", "Plague Strike: damage per second (percent of the hit)", 10f,
                "Poison damage each second to a player standing in the cloud, as a share of the hit that made it (poison resistance applies).");
            PlagueStrikeCooldown = cfg.Bind("6 - Monsters", "Plague Strike: seconds between clouds", 2f,
                "One monster leaves at most one cloud this often.");
            // Pack Howl's cooldown is bound after the Pack Tactics entries, not with the rest of
            // its group; the field is assigned either way.
            PackHowl = cfg.Bind("6 - Monsters", "Pack Howl", true,
                "When a wolf spots a foe it howls, and the pack around it runs and attacks faster for a few seconds.");
            PackHowlMonsters = cfg.Bind("6 - Monsters", "Pack Howl: monsters", "Wolf",
                "Which monsters howl, and which answer the howl (prefab names, comma separated).");
            PackHowlLevel = cfg.Bind("6 - Monsters", "Pack Howl: from level", 10, "The lowest level that howls.");
            PackHowlRadius = cfg.Bind("6 - Monsters", "Pack Howl: radius (m)", 15f,
                "Pack members this close to the howling wolf (and the wolf itself) get the boost.");
            PackHowlMove = cfg.Bind("6 - Monsters", "Pack Howl: faster movement (percent)", 50f, "How much faster they run.");
            PackHowlAttack = cfg.Bind("6 - Monsters", "Pack Howl: faster attacks (percent)", 25f, "How much faster they attack.");
            PackHowlTime = cfg.Bind("6 - Monsters", "Pack Howl: seconds", 15f, "How long the boost lasts.");
            PackTactics = cfg.Bind("6 - Monsters", "Pack Tactics", true,
                "Wolves running with a pack attack faster and press the attack harder (no circling, no backing off).");
            PackTacticsMonsters = cfg.Bind("6 - Monsters", "Pack Tactics: monsters", "Wolf",
                "Which monsters have it, and which count as the pack (prefab names, comma separated).");
            PackTacticsLevel = cfg.Bind("6 - Monsters", "Pack Tactics: from level", 10, "The lowest level that has it.");
            // An int default of 2 makes this an int entry. It counts other pack members and, per
            // its own description, excludes the wolf itself.
            PackTacticsNeeded = cfg.Bind("6 - Monsters", "Pack Tactics: other wolves needed", 2,
                "How many other pack members (not counting itself) must be close by.");
            PackTacticsRadius = cfg.Bind("6 - Monsters", "Pack Tactics: radius (m)", 25f,
                "How close the other pack members must be.");
            PackTacticsAttack = cfg.Bind("6 - Monsters", "Pack Tactics: faster attacks (percent)", 15f,
                "How much faster it attacks while the pack is close.");
            PackHowlCooldown = cfg.Bind("6 - Monsters", "Pack Howl: cooldown (s)", 30f,
                "Seconds before the same wolf can howl again.");
            // The Frost Patch default list is "Hatchling". It and the later Tar Puddle group share
            // the size, seconds and slow shape.
            FrostPatch = cfg.Bind("6 - Monsters", "Frost Patch", true,
                "Where a Drake's frost spit lands, the ground ices over for a few seconds and slows players standing on it.");
            FrostPatchMonsters = cfg.Bind("6 - Monsters", "Frost Patch: monsters", "Hatchling",
                "Whose projectiles leave ice (prefab names, comma separated; Hatchling is the Drake).");
            FrostPatchLevel = cfg.Bind("6 - Monsters", "Frost Patch: from level", 10,
                "The lowest level whose spit leaves ice.");
            FrostPatchSize = cfg.Bind("6 - Monsters", "Frost Patch: size (m across)", 5f, "How wide each icy patch is.");
            FrostPatchTime = cfg.Bind("6 - Monsters", "Frost Patch: seconds", 5f, "How long each patch lasts.");
            FrostPatchSlow = cfg.Bind("6 - Monsters", "Frost Patch: slow (percent)", 30f,
                "How much slower you move on the ice (and for a moment after stepping off).");
            Tremor = cfg.Bind("6 - Monsters", "Tremor", true,
                "A Stone Golem's slam sends a shockwave rolling out along the ground. Jump over it to avoid it.");
            TremorMonsters = cfg.Bind("6 - Monsters", "Tremor: monsters", "StoneGolem",
                "Whose slams send a shockwave (prefab names, comma separated).");
            TremorLevel = cfg.Bind("6 - Monsters", "Tremor: from level", 10, "The lowest level whose slams send one.");
            TremorReach = cfg.Bind("6 - Monsters", "Tremor: reach (m)", 12f, "How far the shockwave rolls out.");
            TremorSpeed = cfg.Bind("6 - Monsters", "Tremor: speed (m per second)", 12f, "How fast it rolls out.");
            TremorPct = cfg.Bind("6 - Monsters", "Tremor: damage (percent of the slam)", 30f,
                "The shockwave's blunt damage as a share of the slam at the monster's level (it also knocks you back).");
            // One monster list and one level serve the three Fenring switches bound after them, so
            // narrowing this list affects all three abilities at once.
            FenringMonsters = cfg.Bind("6 - Monsters", "Fenring abilities: monsters", "Fenring",
                "Which monsters get Night Fury, Rending Claws and the wolf-calling Howl (prefab names, comma separated).");
            FenringLevel = cfg.Bind("6 - Monsters", "Fenring abilities: from level", 10, "The lowest level that has them.");
            NightFury = cfg.Bind("6 - Monsters", "Night Fury", true, "Fenrings hit harder, attack faster and run faster at night.");
            NightFuryDamage = cfg.Bind("6 - Monsters", "Night Fury: more damage (percent)", 20f, "Extra damage at night.");
            NightFuryAttack = cfg.Bind("6 - Monsters", "Night Fury: faster attacks (percent)", 20f, "Faster attacks at night.");
            NightFuryMove = cfg.Bind("6 - Monsters", "Night Fury: faster movement (percent)", 15f, "Faster running at night.");
            RendingClaws = cfg.Bind("6 - Monsters", "Rending Claws", true, "A Fenring's claws leave you bleeding.");
            RendingPct = cfg.Bind("6 - Monsters", "Rending Claws: bleed (percent of the hit)", 25f,
                "Each hit that gets through bleeds you for this share of the health it took, over the seconds below (more hits add on).");
            RendingTime = cfg.Bind("6 - Monsters", "Rending Claws: seconds", 5f, "How long the bleed lasts (a new hit restarts it).");
            FenringHowl = cfg.Bind("6 - Monsters", "Fenring Howl", true,
                "When a Fenring spots a foe it howls and calls the wild wolves nearby to attack it too.");
            FenHowlRadius = cfg.Bind("6 - Monsters", "Fenring Howl: radius (m)", 40f, "Wolves this close come running.");
            FenHowlCooldown = cfg.Bind("6 - Monsters", "Fenring Howl: cooldown (s)", 60f,
                "Seconds before the same Fenring can howl again.");
            BarkSkinLevel = cfg.Bind("6 - Monsters", "Bark Skin: from level", 0,
                "The lowest monster level with Bark Skin (0 = all of them).");
            // Brute Enrage's switch is bound here. Its monster list, level and rate come much
            // later in Bind, after Battle Frenzy.
            BruteEnrage = cfg.Bind("6 - Monsters", "Brute Enrage", true,
                "Greydwarf Brutes and Fuling Berserkers attack faster the more hurt they are.");
            // Krigen and Hexen lists are bound before the abilities that read them. Their default
            // "JotunWarrior, JotunWarriorDualWield" also appears in the default Ghost Chill list.
            KrigenMonsters = cfg.Bind("6 - Monsters", "Krigen: monsters", "JotunWarrior, JotunWarriorDualWield",
                "Who counts as a Krigen for Jotun Pride and Frost-Forged Blade (prefab names, comma separated).");
            HexenMonsters = cfg.Bind("6 - Monsters", "Hexen: monsters", "JotunWitch",
                "Who counts as a Hexen for Jotun Pride (prefab names, comma separated).");
            // Chance and distance are plain floats with no range, so a chance above 100 or below 0
            // is stored as typed.
            LeviathanSerpent = cfg.Bind("6 - Monsters", "Disturbed Depths", true,
                "When a Leviathan dives, sometimes a Serpent comes to investigate the disturbance.");
            LeviathanSerpentChance = cfg.Bind("6 - Monsters", "Disturbed Depths: chance (percent)", 25f,
                "The chance a Serpent comes each time a Leviathan dives.");
            LeviathanSerpentDistance = cfg.Bind("6 - Monsters", "Disturbed Depths: distance (m)", 25f,
                "How far from the Leviathan the Serpent surfaces.");
            SerpentMonsters = cfg.Bind("6 - Monsters", "Serpent: monsters", "Serpent",
                "Who gets Storm Fury and Abyssal Hunger (prefab names, comma separated).");
            SerpentLevel = cfg.Bind("6 - Monsters", "Serpent: from level", 10,
                "The lowest level with Storm Fury and Abyssal Hunger.");
            StormFury = cfg.Bind("6 - Monsters", "Storm Fury", true, "During storms a Serpent bites harder and swims faster.");
            StormFuryDamage = cfg.Bind("6 - Monsters", "Storm Fury: more damage (percent)", 25f,
                "How much harder it bites in a storm.");
            StormFuryMove = cfg.Bind("6 - Monsters", "Storm Fury: swim speed (percent)", 25f,
                "How much faster it swims in a storm.");
            AbyssalHunger = cfg.Bind("6 - Monsters", "Abyssal Hunger", true,
                "The longer a Serpent has been after you, the faster and stronger it gets.");
            HungerPer = cfg.Bind("6 - Monsters", "Abyssal Hunger: per step (percent)", 5f,
                "Damage and swim speed it gains each step.");
            HungerEvery = cfg.Bind("6 - Monsters", "Abyssal Hunger: seconds per step", 10f,
                "How often it gains a step while it's after you.");
            HungerMax = cfg.Bind("6 - Monsters", "Abyssal Hunger: most (percent)", 30f,
                "The most it can gain. It starts over when it loses you.");
            // The Kall slam words are bound as a string. Its description says matching is by
            // substring of the item or animation name, and that the attacks are listed in the log.
            FrozenWrath = cfg.Bind("6 - Monsters", "Frozen Wrath", true,
                "In his last phase, Kall Fimbulbringer's slam leaves a patch of icy storm that slows and chills (like Moder's Ice Storm).");
            KallMonsters = cfg.Bind("6 - Monsters", "Frozen Wrath: monsters", "FrozenKing_p3",
                "Kall Fimbulbringer's prefab name(s), comma separated (FrozenKing_p3 is his last phase).");
            KallSlamWords = cfg.Bind("6 - Monsters", "Frozen Wrath: slam attacks", "slam",
                "Which of his attacks are the slam: any whose item or animation name contains one of these words (his attacks are listed in the log at load).");
            // A default of 100 percent health means every slam qualifies; lower values narrow it
            // to slams made below that share of health.
            FrozenWrathHealth = cfg.Bind("6 - Monsters", "Frozen Wrath: below health (percent)", 100f,
                "Only slams below this much health count (100 = always; his last phase is its own creature, FrozenKing_p3).");
            FrozenWrathRadius = cfg.Bind("6 - Monsters", "Frozen Wrath: radius (m)", 6f, "How far the icy patch reaches.");
            FrozenWrathTime = cfg.Bind("6 - Monsters", "Frozen Wrath: seconds", 6f, "How long it lasts.");
            FrozenWrathPct = cfg.Bind("6 - Monsters", "Frozen Wrath: damage per second (percent of the slam)", 10f,
                "Frost damage each second to a player in it, as a share of the slam at his level (frost resistance applies; it chills and slows).");
            // HexenLevel is bound before the three Hexen switches it applies to: Frost Nova, Spell
            // Echo and Rally the Jotun.
            HexenLevel = cfg.Bind("6 - Monsters", "Hexen: from level", 10, "The lowest Hexen level with Frost Nova, Spell Echo and Rally the Jotun.");
            HexNova = cfg.Bind("6 - Monsters", "Hexen Frost Nova", true,
                "When a player closes to melee range, a Hexen bursts in a ring of frost that freezes players in place for a moment.");
            HexNovaTrigger = cfg.Bind("6 - Monsters", "Hexen Frost Nova: triggers within (m)", 3f,
                "How close a player has to get to set it off.");
            HexNovaRadius = cfg.Bind("6 - Monsters", "Hexen Frost Nova: radius (m)", 4f, "How far the frost reaches.");
            HexNovaRoot = cfg.Bind("6 - Monsters", "Hexen Frost Nova: frozen (s)", 1.5f,
                "How long players caught in it can't move.");
            HexNovaCooldown = cfg.Bind("6 - Monsters", "Hexen Frost Nova: cooldown (s)", 15f,
                "Seconds before the same Hexen can do it again.");
            SpellEcho = cfg.Bind("6 - Monsters", "Spell Echo", true,
                "Each spell a Hexen fires has a chance to fire a second, weaker copy right after.");
            SpellEchoChance = cfg.Bind("6 - Monsters", "Spell Echo: chance (percent)", 25f, "The chance each spell echoes.");
            SpellEchoPct = cfg.Bind("6 - Monsters", "Spell Echo: echo damage (percent)", 50f,
                "The echo's damage as a share of the spell's.");
            RallyJotun = cfg.Bind("6 - Monsters", "Rally the Jotun", true, "Krigen near a living Hexen attack faster.");
            RallyRange = cfg.Bind("6 - Monsters", "Rally the Jotun: range (m)", 20f,
                "How far from the Hexen the aura reaches.");
            RallyAttack = cfg.Bind("6 - Monsters", "Rally the Jotun: attack speed (percent)", 20f,
                "How much faster the Krigen attack (several Hexen don't stack).");
            JotunPride = cfg.Bind("6 - Monsters", "Jotun Pride", true, "A Krigen takes less damage while a Hexen is alive nearby.");
            JotunPrideLevel = cfg.Bind("6 - Monsters", "Jotun Pride: from level", 0,
                "The lowest Krigen level with Jotun Pride (0 = all of them).");
            JotunPrideRange = cfg.Bind("6 - Monsters", "Jotun Pride: range (m)", 20f, "How close the Hexen has to be.");
            JotunPridePct = cfg.Bind("6 - Monsters", "Jotun Pride: less damage (percent)", 30f,
                "How much less damage the Krigen takes.");
            // Frost-Forged Blade's level default (10) differs from Jotun Pride's (0), so with
            // defaults every Krigen has Pride but only level 10 and up have the blade.
            FrostBlade = cfg.Bind("6 - Monsters", "Frost-Forged Blade", true,
                "A Krigen's blade also deals frost damage; its hits chill you (the Ghost Chill list) as well.");
            FrostBladeLevel = cfg.Bind("6 - Monsters", "Frost-Forged Blade: from level", 10,
                "The lowest level whose blade deals frost.");
            FrostBladePct = cfg.Bind("6 - Monsters", "Frost-Forged Blade: frost (percent of the hit)", 15f,
                "Frost damage added to each hit, as a share of the hit.");
            AncientFury = cfg.Bind("6 - Monsters", "Ancient Fury", true,
                "Each time a Gammeltroll loses a quarter of its health it roars and moves and attacks faster for the rest of the fight.");
            AncientFuryMonsters = cfg.Bind("6 - Monsters", "Ancient Fury: monsters", "TrollFrost",
                "Who gets it (prefab names, comma separated; TrollFrost is the Gammeltroll).");
            AncientFuryLevel = cfg.Bind("6 - Monsters", "Ancient Fury: from level", 10, "The lowest level with Ancient Fury.");
            AncientFuryMove = cfg.Bind("6 - Monsters", "Ancient Fury: movement speed per roar (percent)", 10f,
                "Faster movement for each quarter lost (3 roars at 75%, 50% and 25%).");
            AncientFuryAttack = cfg.Bind("6 - Monsters", "Ancient Fury: attack speed per roar (percent)", 10f,
                "Faster attacks for each quarter lost.");
            // Glacial Armor's level defaults to 0. Its regrow delay counts seconds without fire
            // damage, not without any damage.
            GlacialArmor = cfg.Bind("6 - Monsters", "Glacial Armor", true,
                "A Barka is coated in ice that cuts the damage it takes, until a fire hit melts it. It freezes over again after a while without fire.");
            GlacialMonsters = cfg.Bind("6 - Monsters", "Glacial Armor: monsters", "Barka", "Who has the armor (prefab names, comma separated).");
            GlacialLevel = cfg.Bind("6 - Monsters", "Glacial Armor: from level", 0,
                "The lowest level with the armor (0 = all of them).");
            GlacialPct = cfg.Bind("6 - Monsters", "Glacial Armor: less damage (percent)", 30f,
                "How much less non-fire damage it takes while the ice is on.");
            GlacialRegrow = cfg.Bind("6 - Monsters", "Glacial Armor: freezes over after (s)", 20f,
                "Seconds without taking fire damage before the ice comes back.");
            WinterCoat = cfg.Bind("6 - Monsters", "Winter Coat", true,
                "A Moose takes less frost damage and slowly heals while standing in snow (the Mountains and the Deep North).");
            WinterCoatMonsters = cfg.Bind("6 - Monsters", "Winter Coat: monsters", "Moose",
                "Who has a winter coat (prefab names, comma separated).");
            WinterCoatLevel = cfg.Bind("6 - Monsters", "Winter Coat: from level", 0,
                "The lowest level with a winter coat (0 = all of them).");
            WinterCoatFrost = cfg.Bind("6 - Monsters", "Winter Coat: less frost damage (percent)", 50f,
                "How much less frost damage it takes.");
            WinterCoatHeal = cfg.Bind("6 - Monsters", "Winter Coat: heal per second in snow (percent of health)", 1f,
                "How much of its max health it heals each second while on snowy ground.");
            // Boiling Wake's interval is bound before its radius; order inside Bind does not
            // matter to the stored values.
            BoilingWake = cfg.Bind("6 - Monsters", "Boiling Wake", true,
                "The water a Bonemaw Serpent swims through boils for a few seconds, burning anyone swimming in it and damaging boats that pass through.");
            BoilingMonsters = cfg.Bind("6 - Monsters", "Boiling Wake: monsters", "BonemawSerpent",
                "Who leaves the wake (prefab names, comma separated).");
            BoilingLevel = cfg.Bind("6 - Monsters", "Boiling Wake: from level", 10, "The lowest level that leaves it.");
            BoilingEvery = cfg.Bind("6 - Monsters", "Boiling Wake: every (s)", 1f,
                "How often it leaves a patch of boiling water while it's moving in a fight.");
            BoilingRadius = cfg.Bind("6 - Monsters", "Boiling Wake: radius (m)", 8f, "How wide each patch is.");
            BoilingTime = cfg.Bind("6 - Monsters", "Boiling Wake: seconds", 15f, "How long each patch boils.");
            BoilingPct = cfg.Bind("6 - Monsters", "Boiling Wake: swimmer damage per second (percent of its bite)", 10f,
                "Fire damage each second to a player swimming in it, as a share of the serpent's bite at its level (fire resistance applies).");
            BoilingBoat = cfg.Bind("6 - Monsters", "Boiling Wake: boat damage per second (percent of boat health)", 2f,
                "Damage each second to a boat in it, as a share of the boat's max health.");
            HeatSoaked = cfg.Bind("6 - Monsters", "Heat Soaked", true,
                "An Asksvin slowly heals while standing in lava or on burning ground.");
            HeatSoakedMonsters = cfg.Bind("6 - Monsters", "Heat Soaked: monsters", "Asksvin",
                "Who heals in the heat (prefab names, comma separated).");
            HeatSoakedLevel = cfg.Bind("6 - Monsters", "Heat Soaked: from level", 10, "The lowest level that heals.");
            HeatSoakedPct = cfg.Bind("6 - Monsters", "Heat Soaked: heal per second (percent of health)", 2f,
                "How much of its max health it heals each second while in lava or on burning ground.");
            // The Valkyrie list and level come first and are read by four switches: Corrupted
            // Valor, Last Light, Shattered Halo and Halo Storm.
            ValkyrieMonsters = cfg.Bind("6 - Monsters", "Fallen Valkyrie: monsters", "FallenValkyrie",
                "Who gets Corrupted Valor and Shattered Halo (prefab names, comma separated).");
            ValkyrieLevel = cfg.Bind("6 - Monsters", "Fallen Valkyrie: from level", 10,
                "The lowest level with Corrupted Valor and Shattered Halo.");
            CorruptedValor = cfg.Bind("6 - Monsters", "Corrupted Valor", true,
                "The first time a Fallen Valkyrie drops below half health in a fight she gets a shield.");
            ValorHealth = cfg.Bind("6 - Monsters", "Corrupted Valor: below health (percent)", 50f,
                "She gets the shield when she drops below this much health (once a fight).");
            ValorPct = cfg.Bind("6 - Monsters", "Corrupted Valor: shield (percent of health)", 20f,
                "How much damage the shield soaks, as a share of her max health. It lasts until broken.");
            LastLight = cfg.Bind("6 - Monsters", "Last Light", true,
                "The first time a Fallen Valkyrie drops below a quarter of her health in a fight she gets a second, bigger shield.");
            LastLightHealth = cfg.Bind("6 - Monsters", "Last Light: below health (percent)", 25f,
                "She gets the shield when she drops below this much health (once a fight).");
            LastLightPct = cfg.Bind("6 - Monsters", "Last Light: shield (percent of health)", 30f,
                "How much damage the shield soaks, as a share of her max health. It lasts until broken.");
            ShatteredHalo = cfg.Bind("6 - Monsters", "Shattered Halo", true,
                "A Fallen Valkyrie's orbs explode where they land, leaving a pink burning patch.");
            HaloRadius = cfg.Bind("6 - Monsters", "Shattered Halo: radius (m)", 5f, "How far each patch reaches.");
            HaloTime = cfg.Bind("6 - Monsters", "Shattered Halo: seconds", 10f, "How long each patch burns.");
            HaloPct = cfg.Bind("6 - Monsters", "Shattered Halo: damage per second (percent of the orb)", 10f,
                "Fire damage each second to a player in the patch, as a share of the orb's damage (fire resistance applies; it sets you burning).");
            HaloStorm = cfg.Bind("6 - Monsters", "Halo Storm", true,
                "Below half health a Fallen Valkyrie fires several pink orbs at once instead of one.");
            // The int literal 4 makes this an int entry. Its description puts the default at the
            // orb plus three more.
            HaloStormTimes = cfg.Bind("6 - Monsters", "Halo Storm: orbs per shot (times normal)", 4,
                "How many orbs each shot becomes (4 = the orb plus 3 more, fanned out).");
            HaloStormHealth = cfg.Bind("6 - Monsters", "Halo Storm: below health (percent)", 50f,
                "It starts once she's below this much of her health.");
            MorgenMonsters = cfg.Bind("6 - Monsters", "Morgen: monsters", "Morgen",
                "Who gets Frenzied Roll and Ash Skin (prefab names, comma separated).");
            // Roll words default to "roll" and, like the Kall and Ground Pound words, are bound as
            // one string.
            MorgenRollWords = cfg.Bind("6 - Monsters", "Morgen: roll attacks", "roll",
                "Which of its attacks are the roll: any whose item or animation name contains one of these words (its attacks are listed in the log at load).");
            MorgenLevel = cfg.Bind("6 - Monsters", "Morgen: from level", 10, "The lowest level with Frenzied Roll and Ash Skin.");
            FrenziedRoll = cfg.Bind("6 - Monsters", "Frenzied Roll", true,
                "Below half health a Morgen rolls far more often, and a roll that hits knocks you down.");
            FrenziedHealth = cfg.Bind("6 - Monsters", "Frenzied Roll: below health (percent)", 50f,
                "It starts below this much health.");
            FrenziedRate = cfg.Bind("6 - Monsters", "Frenzied Roll: roll rate (x)", 3f, "How many times as often it rolls.");
            AshSkin = cfg.Bind("6 - Monsters", "Ash Skin", true, "After a Morgen rolls it takes less damage for a few seconds.");
            AshSkinPct = cfg.Bind("6 - Monsters", "Ash Skin: less damage (percent)", 50f, "How much less damage it takes.");
            AshSkinTime = cfg.Bind("6 - Monsters", "Ash Skin: seconds", 5f,
                "How long it lasts after the roll ends.");
            // Overwhelming Heat's list and level follow its switch; level 10 applies to the Lava
            // Blob giving the aura.
            OverwhelmingHeat = cfg.Bind("6 - Monsters", "Overwhelming Heat", true,
                "Allies near a Lava Blob take less frost damage. The Lava Blob itself isn't protected.");
            HeatMonsters = cfg.Bind("6 - Monsters", "Overwhelming Heat: monsters", "BlobLava",
                "Who gives off the heat (prefab names, comma separated; BlobLava is the Lava Blob). These never get the aura themselves.");
            HeatLevel = cfg.Bind("6 - Monsters", "Overwhelming Heat: from level", 10,
                "The lowest Lava Blob level that gives off the heat.");
            HeatRange = cfg.Bind("6 - Monsters", "Overwhelming Heat: range (m)", 25f,
                "How far from the Lava Blob the aura reaches.");
            HeatPct = cfg.Bind("6 - Monsters", "Overwhelming Heat: less frost damage (percent)", 75f,
                "How much less frost damage its allies take (several Lava Blobs don't stack).");
            // The allies list is split over two source lines but is one string literal.
            // Charred_Mage is in it and in EmpowerCasters.
            CharredAllies = cfg.Bind("6 - Monsters", "Charred Warlock: allies",
                "Charred_Melee, Charred_Archer, Charred_Twitcher, Charred_Twitcher_Summoned, Charred_Mage",
                "Who a Warlock's Ash Ward and Dark Aegis protect (prefab names, comma separated; the Warlock never protects itself).");
            // Ash Ward's description pins it to level 10 and up, but no level entry is bound for
            // Ash Ward or Dark Aegis.
            AshWard = cfg.Bind("6 - Monsters", "Ash Ward", true,
                "A Charred Warlock (level 10+) puts a magic-only shield on the most hurt ally nearby.");
            AshWardPct = cfg.Bind("6 - Monsters", "Ash Ward: size (percent of health)", 15f,
                "How much magic damage the shield soaks, as a share of the ally's max health.");
            AshWardEvery = cfg.Bind("6 - Monsters", "Ash Ward: every (s)", 20f, "Seconds between wards from the same Warlock.");
            AshWardTime = cfg.Bind("6 - Monsters", "Ash Ward: lasts (s)", 30f, "How long a ward lasts if it isn't broken.");
            AshWardRange = cfg.Bind("6 - Monsters", "Ash Ward: range (m)", 15f,
                "How far from the Warlock the ally can be.");
            DarkAegis = cfg.Bind("6 - Monsters", "Dark Aegis", true,
                "Allies near a living Charred Warlock (level 10+) take less magic damage.");
            DarkAegisPct = cfg.Bind("6 - Monsters", "Dark Aegis: less magic damage (percent)", 35f,
                "How much less magic damage they take (several Warlocks don't stack).");
            DarkAegisRange = cfg.Bind("6 - Monsters", "Dark Aegis: range (m)", 15f,
                "How far from the Warlock the aura reaches.");
            // Empower Minions has its own caster list and level (10), separate from the Ash Ward
            // allies list.
            EmpowerMinions = cfg.Bind("6 - Monsters", "Empower Minions", true,
                "Charred Twitchers near a living Charred Warlock hit harder and attack faster.");
            EmpowerCasters = cfg.Bind("6 - Monsters", "Empower Minions: casters", "Charred_Mage",
                "Who gives the aura (prefab names, comma separated; Charred_Mage is the Charred Warlock).");
            EmpowerMinionList = cfg.Bind("6 - Monsters", "Empower Minions: minions", "Charred_Twitcher, Charred_Twitcher_Summoned",
                "Who the aura reaches (prefab names, comma separated).");
            EmpowerLevel = cfg.Bind("6 - Monsters", "Empower Minions: from level", 10,
                "The lowest Warlock level that gives the aura.");
            EmpowerRange = cfg.Bind("6 - Monsters", "Empower Minions: range (m)", 20f,
                "How far from the Warlock the aura reaches.");
            EmpowerDamage = cfg.Bind("6 - Monsters", "Empower Minions: more damage (percent)", 20f,
                "How much more damage its Twitchers deal (several Warlocks don't stack).");
            EmpowerAttack = cfg.Bind("6 - Monsters", "Empower Minions: attack speed (percent)", 20f,
                "How much faster its Twitchers attack.");
            AshPop = cfg.Bind("6 - Monsters", "Ash Pop", true,
                "A Charred Twitcher bursts into a small ash cloud when it dies; players caught in it are blinded and slowed for a moment.");
            AshPopMonsters = cfg.Bind("6 - Monsters", "Ash Pop: monsters", "Charred_Twitcher, Charred_Twitcher_Summoned",
                "Who bursts (prefab names, comma separated).");
            AshPopLevel = cfg.Bind("6 - Monsters", "Ash Pop: from level", 10, "The lowest level that bursts.");
            AshPopRadius = cfg.Bind("6 - Monsters", "Ash Pop: radius (m)", 5f, "How far the ash cloud reaches.");
            AshPopTime = cfg.Bind("6 - Monsters", "Ash Pop: seconds", 5f, "How long you're blinded and slowed.");
            AshPopSlow = cfg.Bind("6 - Monsters", "Ash Pop: slow (percent)", 30f,
                "How much slower you move while it lasts.");
            AshPopDark = cfg.Bind("6 - Monsters", "Ash Pop: blindness (percent)", 85f,
                "How dark your screen goes at first (it clears as the ash wears off).");
            // Tornado Shot's entries: list, level 10, 15-second interval, 6 m radius, 10 seconds
            // and 15 percent of the arrow.
            TornadoShot = cfg.Bind("6 - Monsters", "Tornado Shot", true,
                "Every so often a Charred Marksman fires a bright red arrow that spins up a small fire tornado where it lands.");
            TornadoShotMonsters = cfg.Bind("6 - Monsters", "Tornado Shot: monsters", "Charred_Archer",
                "Who fires it (prefab names, comma separated; Charred_Archer is the Charred Marksman).");
            TornadoShotLevel = cfg.Bind("6 - Monsters", "Tornado Shot: from level", 10,
                "The lowest level that fires it.");
            TornadoShotCooldown = cfg.Bind("6 - Monsters", "Tornado Shot: every (s)", 15f,
                "Seconds between Tornado Shots from the same Marksman.");
            TornadoShotRadius = cfg.Bind("6 - Monsters", "Tornado Shot: tornado radius (m)", 6f, "How wide the tornado is.");
            TornadoShotTime = cfg.Bind("6 - Monsters", "Tornado Shot: tornado seconds", 10f, "How long the tornado lasts.");
            TornadoShotPct = cfg.Bind("6 - Monsters", "Tornado Shot: damage per second (percent of the arrow)", 15f,
                "Fire damage each second to a player in the tornado, as a share of the arrow's damage (fire resistance applies; it sets you burning).");
            // Singularity Shot has its own cooldown entry (20) so the two Marksman shots are timed
            // apart.
            SingularityShot = cfg.Bind("6 - Monsters", "Singularity Shot", true,
                "Every so often a Charred Marksman fires a black arrow that tears open a singularity where it lands: it drags players toward its centre and hurts them with shadow damage.");
            SingularityShotMonsters = cfg.Bind("6 - Monsters", "Singularity Shot: monsters", "Charred_Archer",
                "Who fires it (prefab names, comma separated; Charred_Archer is the Charred Marksman).");
            SingularityShotLevel = cfg.Bind("6 - Monsters", "Singularity Shot: from level", 10,
                "The lowest level that fires it.");
            SingularityShotCooldown = cfg.Bind("6 - Monsters", "Singularity Shot: every (s)", 20f,
                "Seconds between Singularity Shots from the same Marksman (its own timer, apart from Tornado Shot).");
            SingularityShotRadius = cfg.Bind("6 - Monsters", "Singularity Shot: radius (m)", 8f,
                "How far from where it lands the singularity pulls.");
            SingularityShotTime = cfg.Bind("6 - Monsters", "Singularity Shot: seconds", 4f, "How long the singularity lasts.");
            SingularityShotPct = cfg.Bind("6 - Monsters", "Singularity Shot: damage per second (percent of the arrow)", 10f,
                "Shadow damage each second to a player inside, as a share of the arrow's damage.");
            SingularityShotPull = cfg.Bind("6 - Monsters", "Singularity Shot: pull (m per second)", 3f,
                "How fast it drags players toward its centre (a running player can still break free).");
            CharredWarriorMonsters = cfg.Bind("6 - Monsters", "Charred Warrior: monsters", "Charred_Melee",
                "Who gets Relentless March and Fury of the Damned (prefab names, comma separated; Charred_Melee is the Charred Warrior).");
            CharredWarriorLevel = cfg.Bind("6 - Monsters", "Charred Warrior: from level", 10,
                "The lowest level with Relentless March and Fury of the Damned.");
            // Warlord is bound before the Charred Warrior abilities it affects; its minion list
            // names the Fader-summoned Charred.
            Warlord = cfg.Bind("6 - Monsters", "Warlord", true,
                "Charred near a living Fader (his summons) have Fury of the Damned and full Relentless March from the start, whatever their level.");
            WarlordMinions = cfg.Bind("6 - Monsters", "Warlord: monsters", "Charred_Melee_Fader, Charred_Archer_Fader",
                "Who Fader empowers (prefab names, comma separated).");
            WarlordRange = cfg.Bind("6 - Monsters", "Warlord: range (m)", 60f,
                "How close to Fader they have to be (about his arena).");
            RelentlessMarch = cfg.Bind("6 - Monsters", "Relentless March", true,
                "A Charred Warrior moves faster the longer it's been chasing you.");
            MarchPer = cfg.Bind("6 - Monsters", "Relentless March: speed per step (percent)", 5f,
                "Movement speed it gains each step.");
            MarchEvery = cfg.Bind("6 - Monsters", "Relentless March: seconds per step", 2f,
                "How often it gains a step while chasing.");
            MarchMax = cfg.Bind("6 - Monsters", "Relentless March: most (percent)", 50f, "The most it can gain.");
            DamnedFury = cfg.Bind("6 - Monsters", "Fury of the Damned", true,
                "Below half health a Charred Warrior moves faster and can't be slowed.");
            FuryHealth = cfg.Bind("6 - Monsters", "Fury of the Damned: below health (percent)", 50f, "It starts below this much health.");
            FuryMove = cfg.Bind("6 - Monsters", "Fury of the Damned: movement speed (percent)", 30f,
                "How much faster it moves.");
            // The Queen's aura group uses float range, damage and attack percents (30, 20, 20) and
            // one monster list.
            Pheromones = cfg.Bind("6 - Monsters", "Royal Pheromones", true,
                "Seekers near The Queen deal more damage and attack faster while she's alive.");
            PheromoneMonsters = cfg.Bind("6 - Monsters", "Royal Pheromones: monsters", "Seeker, SeekerBrute, SeekerBrood",
                "Who the aura reaches (prefab names, comma separated).");
            PheromoneRange = cfg.Bind("6 - Monsters", "Royal Pheromones: range (m)", 30f,
                "How far from The Queen the aura reaches.");
            PheromoneDamage = cfg.Bind("6 - Monsters", "Royal Pheromones: more damage (percent)", 20f,
                "How much more damage her Seekers deal.");
            PheromoneAttack = cfg.Bind("6 - Monsters", "Royal Pheromones: attack speed (percent)", 20f,
                "How much faster her Seekers attack.");
            RoyalGuard = cfg.Bind("6 - Monsters", "Royal Guard", true,
                "Below half health The Queen calls Seekers and Seeker Soldiers, and takes less damage while any of them live.");
            RoyalGuardHealth = cfg.Bind("6 - Monsters", "Royal Guard: below health (percent)", 50f,
                "She calls her guard when she drops below this much health (once a fight).");
            RoyalGuardSeekers = cfg.Bind("6 - Monsters", "Royal Guard: Seekers", 3, "How many Seekers she calls.");
            RoyalGuardSoldiers = cfg.Bind("6 - Monsters", "Royal Guard: Seeker Soldiers", 1, "How many Seeker Soldiers she calls.");
            RoyalGuardCut = cfg.Bind("6 - Monsters", "Royal Guard: damage cut (percent)", 40f,
                "How much less damage she takes while any of her guard live.");
            // The Dvergr list spans two source lines as one string literal naming five prefabs.
            DvergrMonsters = cfg.Bind("6 - Monsters", "Dvergr: monsters",
                "Dverger, DvergerMage, DvergerMageFire, DvergerMageIce, DvergerMageSupport",
                "Who counts as a Dvergr for Last Rites and Hardy (prefab names, comma separated).");
            LastRites = cfg.Bind("6 - Monsters", "Last Rites", true,
                "When a Dvergr dies, the Dvergr near it deal more damage for a few seconds.");
            LastRitesLevel = cfg.Bind("6 - Monsters", "Last Rites: from level", 10,
                "The lowest level of the dying Dvergr that sets it off.");
            LastRitesPct = cfg.Bind("6 - Monsters", "Last Rites: more damage (percent)", 25f, "How much more damage they deal.");
            LastRitesTime = cfg.Bind("6 - Monsters", "Last Rites: seconds", 20f,
                "How long it lasts (another death restarts it; it doesn't stack).");
            LastRitesRange = cfg.Bind("6 - Monsters", "Last Rites: range (m)", 15f,
                "Dvergr this close to the one that died get it.");
            Hardy = cfg.Bind("6 - Monsters", "Hardy", true,
                "Dvergr take less physical damage (blunt, slash, pierce) from ranged attacks.");
            HardyLevel = cfg.Bind("6 - Monsters", "Hardy: from level", 0,
                "The lowest Dvergr level that's hardy (0 = all of them).");
            HardyPct = cfg.Bind("6 - Monsters", "Hardy: less ranged physical damage (percent)", 25f,
                "How much less blunt, slash and pierce damage ranged hits do (elemental damage isn't touched).");
            // Runeward has no level entry, unlike Hardy and Rune Shell.
            Runeward = cfg.Bind("6 - Monsters", "Runeward", true,
                "Dvergr take less magic damage from every source: fire, frost, lightning, spirit and spell damage from ZallaRex's magic schools (Holy, Arcane, Shadow...). Poison and bleeds are not reduced.");
            RunewardPct = cfg.Bind("6 - Monsters", "Runeward: less magic damage (percent)", 50f,
                "How much less magic damage they take.");
            RuneShell = cfg.Bind("6 - Monsters", "Rune Shell", true,
                "Dvergr carry a magic-only shield that soaks magic damage (not poison or bleeds) until broken and grows back after a while without being hit. Physical hits go around it.");
            RuneShellLevel = cfg.Bind("6 - Monsters", "Rune Shell: from level", 0,
                "The lowest Dvergr level with a Rune Shell (0 = all of them).");
            RuneShellPct = cfg.Bind("6 - Monsters", "Rune Shell: size (percent of health)", 20f,
                "How much magic damage the shell soaks, as a share of the Dvergr's max health.");
            RuneShellRegrow = cfg.Bind("6 - Monsters", "Rune Shell: regrows after (s)", 15f,
                "Seconds without being hit before the shell comes back to full.");
            // Firestorm and Tick Storm switches are bound before their shared health threshold and
            // their amounts.
            GjallFirestorm = cfg.Bind("6 - Monsters", "Gjall Firestorm", true,
                "Below half health a Gjall spits more often, and each spit splits into a few smaller fireballs.");
            GjallTickStorm = cfg.Bind("6 - Monsters", "Gjall Tick Storm", true,
                "Below half health each Tick egg a Gjall drops hatches more Ticks.");
            GjallTickStormTimes = cfg.Bind("6 - Monsters", "Gjall Tick Storm: ticks per egg (times normal)", 4,
                "How many times as many Ticks each egg hatches while it lasts.");
            GjallStormHealth = cfg.Bind("6 - Monsters", "Gjall Firestorm / Tick Storm: below health (percent)", 50f,
                "Both start when the Gjall drops below this much health.");
            GjallFirestormRate = cfg.Bind("6 - Monsters", "Gjall Firestorm: spit rate (x)", 2f,
                "How many times as often it spits (2 = twice as often).");
            GjallSplitCount = cfg.Bind("6 - Monsters", "Gjall Firestorm: extra fireballs", 3, "Smaller fireballs that split off each spit.");
            GjallSplitPct = cfg.Bind("6 - Monsters", "Gjall Firestorm: small fireball damage (percent)", 35f,
                "Each small fireball's damage as a share of the spit's.");
            Itch = cfg.Bind("6 - Monsters", "Itch", true, "While a Tick is latched onto you, you attack slower.");
            ItchMonsters = cfg.Bind("6 - Monsters", "Itch: monsters", "Tick", "Who itches (prefab names, comma separated).");
            ItchLevel = cfg.Bind("6 - Monsters", "Itch: from level", 10, "The lowest Tick level that makes you itch.");
            ItchPct = cfg.Bind("6 - Monsters", "Itch: slower attacks (percent)", 20f,
                "How much slower you attack while one or more is latched on (doesn't stack).");
            // Swarm's list, level, range, per-Brood slow and cap are bound together.
            Swarm = cfg.Bind("6 - Monsters", "Swarm", true,
                "Each Seeker Brood close to you slows you a little more; a crowd of them bogs you down.");
            SwarmMonsters = cfg.Bind("6 - Monsters", "Swarm: monsters", "SeekerBrood", "Who swarms (prefab names, comma separated).");
            SwarmLevel = cfg.Bind("6 - Monsters", "Swarm: from level", 10, "The lowest level that counts.");
            SwarmRange = cfg.Bind("6 - Monsters", "Swarm: range (m)", 4f, "How close a Brood has to be to count.");
            SwarmPer = cfg.Bind("6 - Monsters", "Swarm: slow per Brood (percent)", 5f, "Slower movement for each Brood near you.");
            // The int literal 5 makes this an int entry; 5 Brood at the default 5 percent each is
            // the 25 percent in its description.
            SwarmMax = cfg.Bind("6 - Monsters", "Swarm: most Brood counted", 5,
                "Stacks stop here (5 x 5% = 25% slower).");
            BroodGuard = cfg.Bind("6 - Monsters", "Brood Guard", true,
                "Seekers near a living Seeker Soldier take less damage. Kill the Soldier first.");
            BroodGuardMonsters = cfg.Bind("6 - Monsters", "Brood Guard: guards", "SeekerBrute",
                "Who guards (prefab names, comma separated; SeekerBrute is the Seeker Soldier).");
            BroodGuardAllies = cfg.Bind("6 - Monsters", "Brood Guard: guarded", "Seeker, SeekerBrood",
                "Who it protects (prefab names, comma separated).");
            BroodGuardLevel = cfg.Bind("6 - Monsters", "Brood Guard: from level", 10,
                "The lowest Soldier level that guards.");
            BroodGuardPct = cfg.Bind("6 - Monsters", "Brood Guard: damage cut (percent)", 25f,
                "How much less damage guarded Seekers take (several Soldiers don't stack).");
            BroodGuardRange = cfg.Bind("6 - Monsters", "Brood Guard: range (m)", 15f,
                "How close to the Soldier a Seeker has to be.");
            HiveMind = cfg.Bind("6 - Monsters", "Hive Mind", true,
                "When a player hits a Seeker, the Seekers near it turn on that player and attack and move faster for a few seconds.");
            HiveMindMonsters = cfg.Bind("6 - Monsters", "Hive Mind: monsters", "Seeker, SeekerBrute",
                "Who calls and who answers (prefab names, comma separated; SeekerBrute is the Seeker Soldier).");
            HiveMindLevel = cfg.Bind("6 - Monsters", "Hive Mind: from level", 10,
                "The lowest level of the Seeker hit that calls the hive (any level answers).");
            HiveMindRadius = cfg.Bind("6 - Monsters", "Hive Mind: radius (m)", 15f, "Seekers this close to the one hit answer.");
            HiveMindAttack = cfg.Bind("6 - Monsters", "Hive Mind: attack speed (percent)", 20f, "How much faster they attack.");
            HiveMindMove = cfg.Bind("6 - Monsters", "Hive Mind: movement speed (percent)", 20f, "How much faster they move.");
            HiveMindTime = cfg.Bind("6 - Monsters", "Hive Mind: seconds", 10f, "How long the boost lasts.");
            HiveMindCooldown = cfg.Bind("6 - Monsters", "Hive Mind: cooldown (s)", 15f,
                "Seconds before hitting the same Seeker can call the hive again.");
            // Deathsquito damage is a percent of vanilla; its description works the default
            // through: 50 percent of 90 pierce is 45.
            SquitoSting = cfg.Bind("6 - Monsters", "Deathsquito Sting", true,
                "A Deathsquito's sting hits for less up front but makes you bleed. Restart to apply the damage change.");
            SquitoDamage = cfg.Bind("6 - Monsters", "Deathsquito Sting: damage (percent of vanilla)", 50f,
                "The sting's own damage as a share of vanilla's 90 pierce (50 = 45 pierce at 0 stars). Restart to apply.");
            SquitoBleed = cfg.Bind("6 - Monsters", "Deathsquito Sting: bleed (percent of the hit)", 50f,
                "The bleed's total damage as a share of what the sting took from you.");
            SquitoBleedTime = cfg.Bind("6 - Monsters", "Deathsquito Sting: bleed seconds", 5f,
                "How long the bleed lasts (another sting adds on and restarts it).");
            ScorchedEarth = cfg.Bind("6 - Monsters", "Scorched Earth", true,
                "Where Yagluth's meteors land the ground burns for a few seconds, hurting players who stand in it with fire.");
            ScorchedSize = cfg.Bind("6 - Monsters", "Scorched Earth: radius (m)", 6f, "How far around each impact the ground burns.");
            ScorchedTime = cfg.Bind("6 - Monsters", "Scorched Earth: seconds", 15f, "How long it burns.");
            ScorchedPct = cfg.Bind("6 - Monsters", "Scorched Earth: damage per second (percent of the meteor)", 10f,
                "Fire damage each second to a player standing in it, as a share of the meteor's damage (fire resistance applies; it sets you burning).");
            // Trample entries: list "Lox", level 10, then the range, hit count, window, speed,
            // time, damage and cooldown.
            Trample = cfg.Bind("6 - Monsters", "Trample", true,
                "A Lox that keeps getting hit from range charges the player doing it and slams into them.");
            TrampleMonsters = cfg.Bind("6 - Monsters", "Trample: monsters", "Lox", "Who charges (prefab names, comma separated).");
            TrampleLevel = cfg.Bind("6 - Monsters", "Trample: from level", 10, "The lowest level that charges.");
            TrampleRange = cfg.Bind("6 - Monsters", "Trample: counts as range (m)", 8f,
                "A hit from a player at least this far away counts as from range.");
            TrampleHits = cfg.Bind("6 - Monsters", "Trample: hits from range", 2,
                "How many ranged hits from the same player set it off.");
            TrampleWindow = cfg.Bind("6 - Monsters", "Trample: within seconds", 10f,
                "The ranged hits have to come this close together.");
            TrampleSpeed = cfg.Bind("6 - Monsters", "Trample: charge speed (percent)", 100f,
                "How much faster it runs while charging.");
            TrampleTime = cfg.Bind("6 - Monsters", "Trample: charge seconds", 12f,
                "How long the charge lasts if it doesn't reach you.");
            TramplePct = cfg.Bind("6 - Monsters", "Trample: damage (percent of its stomp)", 75f,
                "The slam when it reaches you, as blunt, as a share of its stomp at its level (with a big knockback).");
            TrampleCooldown = cfg.Bind("6 - Monsters", "Trample: cooldown (s)", 20f,
                "Seconds before the same Lox can charge again.");
            TarPuddle = cfg.Bind("6 - Monsters", "Tar Puddle", true,
                "Where a Growth's tar glob lands it leaves a puddle of sticky tar that slows players walking through it.");
            TarPuddleMonsters = cfg.Bind("6 - Monsters", "Tar Puddle: monsters", "BlobTar",
                "Whose globs leave tar (prefab names, comma separated; BlobTar is the Growth).");
            TarPuddleLevel = cfg.Bind("6 - Monsters", "Tar Puddle: from level", 10,
                "The lowest level whose globs leave tar.");
            TarPuddleSize = cfg.Bind("6 - Monsters", "Tar Puddle: size (m across)", 4f, "How wide each puddle is.");
            TarPuddleTime = cfg.Bind("6 - Monsters", "Tar Puddle: seconds", 6f, "How long each puddle lasts.");
            TarPuddleSlow = cfg.Bind("6 - Monsters", "Tar Puddle: slow (percent)", 30f,
                "How much slower you move in the tar (and for a moment after stepping out).");
            // Battle Frenzy's ally list defaults to the three non-shaman Fuling prefabs.
            Frenzy = cfg.Bind("6 - Monsters", "Battle Frenzy", true,
                "In a fight, a Fuling Shaman whips up allies nearby: they run and attack faster and go all out at the nearest player for a while.");
            FrenzyAllies = cfg.Bind("6 - Monsters", "Battle Frenzy: allies", "Goblin, GoblinArcher, GoblinBrute",
                "Who a Shaman can whip up (prefab names, comma separated).");
            FrenzyLevel = cfg.Bind("6 - Monsters", "Battle Frenzy: from level", 10, "The lowest Shaman level that casts it.");
            FrenzyCount = cfg.Bind("6 - Monsters", "Battle Frenzy: allies per cast", 2,
                "How many allies each cast buffs (the nearest ones not already buffed).");
            FrenzyMove = cfg.Bind("6 - Monsters", "Battle Frenzy: movement speed (percent)", 50f, "How much faster they run.");
            FrenzyAttack = cfg.Bind("6 - Monsters", "Battle Frenzy: attack speed (percent)", 25f, "How much faster they attack.");
            FrenzyTime = cfg.Bind("6 - Monsters", "Battle Frenzy: seconds", 15f, "How long the buff lasts.");
            FrenzyCooldown = cfg.Bind("6 - Monsters", "Battle Frenzy: cooldown (s)", 30f, "Seconds between a Shaman's casts.");
            FrenzyRange = cfg.Bind("6 - Monsters", "Battle Frenzy: range (m)", 30f, "How far from the Shaman an ally can be.");
            BruteEnrageMonsters = cfg.Bind("6 - Monsters", "Brute Enrage: monsters", "Greydwarf_Elite, GoblinBrute",
                "Who enrages (prefab names, comma separated; Greydwarf_Elite = Greydwarf Brute, GoblinBrute = Fuling Berserker).");
            GroundPound = cfg.Bind("6 - Monsters", "Ground Pound", true,
                "A Fuling Berserker's triple swing ends in a shockwave rolling out along the ground. Jump over it to avoid it.");
            GroundPoundMonsters = cfg.Bind("6 - Monsters", "Ground Pound: monsters", "GoblinBrute",
                "Who sends the shockwave (prefab names, comma separated).");
            // Ground Pound's attack words default to four words in one comma-separated string.
            GroundPoundAttacks = cfg.Bind("6 - Monsters", "Ground Pound: attacks", "combo, execute, triple, rage",
                "Which of its attacks end in a shockwave: any whose item or animation name contains one of these words (its attacks are listed in the log at load).");
            GroundPoundLevel = cfg.Bind("6 - Monsters", "Ground Pound: from level", 10,
                "The lowest level whose triple swing sends one.");
            GroundPoundReach = cfg.Bind("6 - Monsters", "Ground Pound: reach (m)", 10f, "How far the shockwave rolls out.");
            GroundPoundSpeed = cfg.Bind("6 - Monsters", "Ground Pound: speed (m per second)", 12f, "How fast it rolls out.");
            GroundPoundPct = cfg.Bind("6 - Monsters", "Ground Pound: damage (percent of the swing)", 30f,
                "The shockwave's blunt damage as a share of the swing at the monster's level (it also knocks you back).");
            BruteEnrageLevel = cfg.Bind("6 - Monsters", "Brute Enrage: from level", 0,
                "The lowest Brute level that enrages (0 = every Brute).");
            // A fractional float default (0.25); its description works it through to +12.5 percent
            // at half health.
            BruteEnragePer = cfg.Bind("6 - Monsters", "Brute Enrage: attack speed per 1% missing health (percent)", 0.25f,
                "Attack speed a Brute gains for each 1% of its health it's missing (0.25 = +12.5% at half health, +25% near death).");
            TrollRegen = cfg.Bind("6 - Monsters", "Unnatural Regeneration", true,
                "Trolls start healing themselves once they drop to half health, faster below a quarter, and stop once they're back above half.");
            TrollRegenMonsters = cfg.Bind("6 - Monsters", "Unnatural Regeneration: monsters", "Troll",
                "Which monsters regenerate (prefab names, comma separated).");
            TrollRegenLevel = cfg.Bind("6 - Monsters", "Unnatural Regeneration: from level", 0,
                "The lowest level that regenerates (0 = all of them).");
            // Start and stop are separate entries with defaults 50 and 51.
            TrollRegenStart = cfg.Bind("6 - Monsters", "Unnatural Regeneration: starts at (percent health)", 50f,
                "Healing starts once its health drops to this.");
            TrollRegenStop = cfg.Bind("6 - Monsters", "Unnatural Regeneration: stops at (percent health)", 51f,
                "Healing stops once its health is back up to this.");
            TrollRegenLow = cfg.Bind("6 - Monsters", "Unnatural Regeneration: faster below (percent health)", 25f,
                "At or below this health it heals at the faster rate.");
            TrollRegenPct = cfg.Bind("6 - Monsters", "Unnatural Regeneration: heal per second (percent of max health)", 1f,
                "Healing each second while it's regenerating.");
            TrollRegenLowPct = cfg.Bind("6 - Monsters", "Unnatural Regeneration: faster heal per second (percent of max health)", 2f,
                "Healing each second at or below the faster threshold.");
            // Roar's monster list is bound on the same line as its description.
            Roar = cfg.Bind("6 - Monsters", "Roar", true,
                "Bears rear up and roar when a player is close: every player nearby is slowed for a few seconds.");
            RoarMonsters = cfg.Bind("6 - Monsters", "Roar: monsters", "Bjorn", "Which monsters roar (prefab names, comma separated; Bjorn is the bear).");
            RoarLevel = cfg.Bind("6 - Monsters", "Roar: from level", 10, "The lowest level that roars.");
            RoarRadius = cfg.Bind("6 - Monsters", "Roar: radius (m)", 15f,
                "Players within this distance are slowed (and it only roars when one is this close).");
            RoarSlow = cfg.Bind("6 - Monsters", "Roar: slow (percent)", 30f, "How much slower Shaken makes you move.");
            RoarTime = cfg.Bind("6 - Monsters", "Roar: slow seconds", 8f, "How long Shaken lasts.");
            RoarCooldown = cfg.Bind("6 - Monsters", "Roar: cooldown (s)", 20f,
                "Seconds between one monster's roars (each varies by up to 20%).");
            // One switch covers Shadow Strike and Shadow Shot; the monster list's description says
            // melee or archer is chosen by the held weapon.
            ShadowSkel = cfg.Bind("6 - Monsters", "Skeleton shadow attacks", true,
                "Skeletons wreathe their weapon in shadow: melee ones for their next hit (Shadow Strike), archers for their next arrow (Shadow Shot). The shadow damage wears the target down over time.");
            ShadowSkelMonsters = cfg.Bind("6 - Monsters", "Skeleton shadow attacks: monsters",
                "Skeleton, Skeleton_NoArcher, Skeleton_Poison",
                "Which monsters use them (prefab names, comma separated). Melee or archer is decided by the weapon they hold.");
            ShadowSkelLevel = cfg.Bind("6 - Monsters", "Skeleton shadow attacks: from level", 10,
                "The lowest level that uses them.");
            ShadowStrikePct = cfg.Bind("6 - Monsters", "Shadow Strike: shadow damage (percent of the hit)", 25f,
                "The empowered melee hit adds this share of its damage as shadow damage over time.");
            ShadowStrikeCooldown = cfg.Bind("6 - Monsters", "Shadow Strike: cooldown (s)", 15f,
                "Seconds between one skeleton's Shadow Strikes.");
            ShadowShotPct = cfg.Bind("6 - Monsters", "Shadow Shot: shadow damage (percent of the hit)", 10f,
                "The empowered arrow adds this share of its damage as shadow damage over time.");
            ShadowShotCooldown = cfg.Bind("6 - Monsters", "Shadow Shot: cooldown (s)", 25f,
                "Seconds between one archer's Shadow Shots.");
            ShadowShotSpeed = cfg.Bind("6 - Monsters", "Shadow Shot: arrow speed (percent faster)", 50f,
                "How much faster the empowered arrow flies.");
            ShadowburnHeal = cfg.Bind("6 - Monsters", "Shadowburn: less healing (percent)", 75f,
                "While Shadowburn (from Shadow Strike or Shadow Shot) is on you, the healing you receive is cut by this much. 0 = off.");
            ShadowDotTime = cfg.Bind("6 - Monsters", "Skeleton shadow attacks: seconds", 10f,
                "The shadow damage is dealt over this many seconds.");
            GhostChill = cfg.Bind("6 - Monsters", "Ghost Chill", true,
                "Ghosts' and Ulvs' hits chill you: you attack slower for a few seconds.");
            // The default Ghost Chill list spans two source lines and names five prefabs, two of
            // them Krigen.
            GhostChillMonsters = cfg.Bind("6 - Monsters", "Ghost Chill: monsters",
                "Ghost, Ulv, Elaking, JotunWarrior, JotunWarriorDualWield",
                "Which monsters' hits chill (prefab names, comma separated; the Ulv's is Frost Bite, the Elaking's Frostbite, the Krigen's Frost-Forged Blade).");
            GhostChillLevel = cfg.Bind("6 - Monsters", "Ghost Chill: from level", 10,
                "The lowest level whose hits chill.");
            GhostChillPct = cfg.Bind("6 - Monsters", "Ghost Chill: slower attacks (percent)", 20f,
                "How much slower you attack while Chilled.");
            GhostChillTime = cfg.Bind("6 - Monsters", "Ghost Chill: seconds", 5f,
                "How long Chilled lasts. Another hit restarts it.");
            GraveChill = cfg.Bind("6 - Monsters", "Grave Chill", true,
                "A Draugr's hits leave a short frost slow.");
            GraveChillMonsters = cfg.Bind("6 - Monsters", "Grave Chill: monsters",
                "Draugr, Draugr_Ranged, Draugr_Elite",
                "Which monsters' hits leave Grave Chill (prefab names, comma separated).");
            GraveChillLevel = cfg.Bind("6 - Monsters", "Grave Chill: from level", 10,
                "The lowest level whose hits leave it.");
            GraveChillPct = cfg.Bind("6 - Monsters", "Grave Chill: slow (percent)", 20f,
                "How much slower you move while it lasts.");
            GraveChillTime = cfg.Bind("6 - Monsters", "Grave Chill: seconds", 8f,
                "How long it lasts. Another hit restarts it.");
            GravesCall = cfg.Bind("6 - Monsters", "Graves Call", true,
                "Damage from a Draugr leaves Grave's Call: less healing for a while.");
            GravesCallMonsters = cfg.Bind("6 - Monsters", "Graves Call: monsters",
                "Draugr, Draugr_Ranged, Draugr_Elite",
                "Which monsters' damage leaves Grave's Call (prefab names, comma separated).");
            GravesCallLevel = cfg.Bind("6 - Monsters", "Graves Call: from level", 10,
                "The lowest level whose damage leaves it.");
            GravesCallPct = cfg.Bind("6 - Monsters", "Graves Call: less healing (percent)", 50f,
                "How much less healing the target receives while it lasts.");
            GravesCallTime = cfg.Bind("6 - Monsters", "Graves Call: seconds", 15f,
                "How long it lasts. More damage restarts it.");
            // Undying's list, level and seconds follow its switch: "Draugr_Elite", 10 and 3.
            Undying = cfg.Bind("6 - Monsters", "Undying", true,
                "Draugr Elites survive their first killing blow: they stay up at 1 health and can't be killed for a few seconds.");
            UndyingMonsters = cfg.Bind("6 - Monsters", "Undying: monsters", "Draugr_Elite",
                "Which monsters are Undying (prefab names, comma separated).");
            UndyingLevel = cfg.Bind("6 - Monsters", "Undying: from level", 10,
                "The lowest level that's Undying.");
            UndyingTime = cfg.Bind("6 - Monsters", "Undying: seconds", 3f,
                "How long it can't be killed after surviving the killing blow.");
            // Toxic Trail's boss size is bound before the normal size; both are metres across.
            ToxicTrail = cfg.Bind("6 - Monsters", "Toxic Trail", true,
                "Blobs in a fight leave lingering poison puddles behind them as they move.");
            ToxicTrailMonsters = cfg.Bind("6 - Monsters", "Toxic Trail: monsters", "Blob, Bonemass, BlobMork",
                "Which monsters leave a trail (prefab names, comma separated; BlobMork is the Shapeless Pulp).");
            ToxicTrailLevel = cfg.Bind("6 - Monsters", "Toxic Trail: from level", 10,
                "The lowest level that leaves a trail (bosses always do).");
            ToxicTrailBossSize = cfg.Bind("6 - Monsters", "Toxic Trail: boss puddle size (m across)", 5f,
                "How wide a boss's puddles are (Bonemass).");
            ToxicTrailSize = cfg.Bind("6 - Monsters", "Toxic Trail: puddle size (m across)", 2f, "How wide each puddle is.");
            ToxicTrailTime = cfg.Bind("6 - Monsters", "Toxic Trail: puddle seconds", 30f, "How long each puddle lasts.");
            ToxicTrailEvery = cfg.Bind("6 - Monsters", "Toxic Trail: seconds between puddles", 1.5f,
                "A moving monster drops a puddle this often.");
            ToxicTrailPct = cfg.Bind("6 - Monsters", "Toxic Trail: damage per second (percent of its attack)", 10f,
                "Poison damage each second to a player standing in a puddle, as a share of the monster's own attack at its level (poison resistance applies).");
            Corrosion = cfg.Bind("6 - Monsters", "Corrosion", true,
                "An Oozer's poison or a Volture's molten beak (Molten Beak) eats at your armor: less armor for a few seconds.");
            CorrosionMonsters = cfg.Bind("6 - Monsters", "Corrosion: monsters", "BlobElite, Volture, ElakingMole",
                "Which monsters' hits corrode (prefab names, comma separated; BlobElite is the Oozer; the Volture's is Molten Beak, the Eyeless One's (ElakingMole) Stone Teeth).");
            CorrosionLevel = cfg.Bind("6 - Monsters", "Corrosion: from level", 10,
                "The lowest level whose hits corrode.");
            CorrosionPct = cfg.Bind("6 - Monsters", "Corrosion: less armor (percent)", 30f,
                "How much of your armor it takes away while it lasts.");
            CorrosionTime = cfg.Bind("6 - Monsters", "Corrosion: seconds", 15f,
                "How long it lasts. Another hit restarts it.");
            BloodDrain = cfg.Bind("6 - Monsters", "Blood Drain", true,
                "Leeches heal themselves for part of the damage their bites deal you.");
            BloodDrainMonsters = cfg.Bind("6 - Monsters", "Blood Drain: monsters", "Leech, Leech_cave",
                "Which monsters drain (prefab names, comma separated).");
            BloodDrainLevel = cfg.Bind("6 - Monsters", "Blood Drain: from level", 10,
                "The lowest level that drains.");
            BloodDrainPct = cfg.Bind("6 - Monsters", "Blood Drain: healing (percent of damage dealt)", 50f,
                "The monster heals this share of what its bite took from you (its poison counts as it's added).");
            FlareUp = cfg.Bind("6 - Monsters", "Flare Up", true,
                "Surtlings explode in fire when they die, burning players close by.");
            FlareUpMonsters = cfg.Bind("6 - Monsters", "Flare Up: monsters", "Surtling",
                "Which monsters explode (prefab names, comma separated).");
            FlareUpLevel = cfg.Bind("6 - Monsters", "Flare Up: from level", 10,
                "The lowest level that explodes.");
            FlareUpRadius = cfg.Bind("6 - Monsters", "Flare Up: radius (m)", 4f,
                "Players within this distance are caught in the blast.");
            FlareUpPct = cfg.Bind("6 - Monsters", "Flare Up: damage (percent of its fireball)", 100f,
                "The blast's fire damage as a share of the monster's fireball at its level (it sets you burning, like the fireball).");
            SoulRend = cfg.Bind("6 - Monsters", "Soul Rend", true,
                "A Wraith's hits tear at your strength: each one that gets through drains stamina.");
            SoulRendMonsters = cfg.Bind("6 - Monsters", "Soul Rend: monsters", "Wraith",
                "Which monsters' hits drain stamina (prefab names, comma separated).");
            SoulRendLevel = cfg.Bind("6 - Monsters", "Soul Rend: from level", 10, "The lowest level whose hits drain.");
            SoulRendPct = cfg.Bind("6 - Monsters", "Soul Rend: stamina drained (percent of max)", 15f,
                "Each hit that gets through takes this share of your max stamina.");
            ElderPools = cfg.Bind("6 - Monsters", "Elder poison pools", true,
                "Where The Elder's vine shots land, a pool of poison bubbles up for a few seconds and hurts players standing in it.");
            ElderPoolSize = cfg.Bind("6 - Monsters", "Elder poison pools: size (m across)", 5f,
                "How wide each pool is.");
            ElderPoolTime = cfg.Bind("6 - Monsters", "Elder poison pools: seconds", 5f,
                "How long each pool lasts.");
            ElderPoolPct = cfg.Bind("6 - Monsters", "Elder poison pools: damage per second (percent of the vine shot)", 10f,
                "Poison damage each second to a player standing in a pool, as a share of the vine shot's damage at The Elder's level (poison resistance applies).");
            // Bark Skin's per, pct and time are bound here, late in Bind, apart from its switch
            // and list.
            BarkSkinPer = cfg.Bind("6 - Monsters", "Bark Skin: health lost per stack (percent)", 10f,
                "Each time a Greydwarf loses this much of its max health, it gains a stack.");
            BarkSkinPct = cfg.Bind("6 - Monsters", "Bark Skin: less damage per stack (percent)", 2.5f,
                "Damage taken is cut by this much for each stack.");
            BarkSkinTime = cfg.Bind("6 - Monsters", "Bark Skin: seconds", 5f,
                "Stacks last this long after the last new stack; then they all fall off together.");
            // Ancient Bark Skin's full group is bound together after Bark Skin's last entries.
            AncientBark = cfg.Bind("6 - Monsters", "Ancient Bark Skin", true,
                "A stronger Bark Skin for Abominations: each share of health they lose gives a bigger stack of less damage taken, for longer.");
            AncientBarkMonsters = cfg.Bind("6 - Monsters", "Ancient Bark Skin: monsters", "Abomination",
                "Which monsters have Ancient Bark Skin instead of Bark Skin (prefab names, comma separated).");
            AncientBarkLevel = cfg.Bind("6 - Monsters", "Ancient Bark Skin: from level", 0,
                "The lowest monster level with it (0 = all of them).");
            AncientBarkPer = cfg.Bind("6 - Monsters", "Ancient Bark Skin: health lost per stack (percent)", 5f,
                "Each time the monster loses this much of its max health, it gains a stack.");
            AncientBarkPct = cfg.Bind("6 - Monsters", "Ancient Bark Skin: less damage per stack (percent)", 5f,
                "Damage taken is cut by this much for each stack.");
            AncientBarkTime = cfg.Bind("6 - Monsters", "Ancient Bark Skin: seconds", 10f,
                "Stacks last this long after the last new stack; then they all fall off together.");
            // Thorn Ward's five amounts follow its switch; there is no monster list entry for
            // Thorn Ward.
            ThornWard = cfg.Bind("6 - Monsters", "Thorn Ward", true,
                "Greydwarf Shamans in a fight shield a nearby Greydwarf, Brute or Greyling (the most hurt one without a shield).");
            ThornWardLevel = cfg.Bind("6 - Monsters", "Thorn Ward: from level", 10,
                "The lowest Greydwarf Shaman level that casts Thorn Ward.");
            ThornWardPct = cfg.Bind("6 - Monsters", "Thorn Ward: shield (percent of max health)", 15f,
                "The shield absorbs this share of the shielded monster's max health.");
            ThornWardTime = cfg.Bind("6 - Monsters", "Thorn Ward: seconds", 30f,
                "How long the shield lasts if it isn't broken first.");
            ThornWardCooldown = cfg.Bind("6 - Monsters", "Thorn Ward: cooldown (s)", 15f,
                "Seconds between one Shaman's wards.");
            ThornWardRange = cfg.Bind("6 - Monsters", "Thorn Ward: range (m)", 10f,
                "How far from the Shaman the ally can be.");
            // Dark Ward's group mirrors Thorn Ward's layout and defaults.
            DarkWard = cfg.Bind("6 - Monsters", "Dark Ward", true,
                "Cultists in a fight shield a nearby Ulv (the most hurt one without a ward).");
            DarkWardLevel = cfg.Bind("6 - Monsters", "Dark Ward: from level", 10,
                "The lowest Cultist level that casts Dark Ward.");
            DarkWardPct = cfg.Bind("6 - Monsters", "Dark Ward: shield (percent of max health)", 15f,
                "The shield absorbs this share of the shielded monster's max health.");
            DarkWardTime = cfg.Bind("6 - Monsters", "Dark Ward: seconds", 30f,
                "How long the shield lasts if it isn't broken first.");
            DarkWardCooldown = cfg.Bind("6 - Monsters", "Dark Ward: cooldown (s)", 15f,
                "Seconds between one Cultist's wards.");
            DarkWardRange = cfg.Bind("6 - Monsters", "Dark Ward: range (m)", 10f,
                "How far from the Cultist the Ulv can be.");
            // Thick Skull and Alarm Horn switches are bound together, then each group's list and
            // level.
            ThickSkull = cfg.Bind("6 - Monsters", "Thick Skull", true,
                "Fulings and Asksvin take less damage from the first hit of a fight (any hit while they're at full health).");
            ThickSkullMonsters = cfg.Bind("6 - Monsters", "Thick Skull: monsters", "Goblin, Asksvin",
                "Who has a thick skull (prefab names, comma separated; Goblin is the Fuling).");
            ThickSkullLevel = cfg.Bind("6 - Monsters", "Thick Skull: from level", 10,
                "The lowest level with a thick skull.");
            ThickSkullPct = cfg.Bind("6 - Monsters", "Thick Skull: damage cut (percent)", 50f,
                "How much less damage the first hit does.");
            AlarmHorn = cfg.Bind("6 - Monsters", "Alarm Horn", true,
                "The first Fuling to spot a foe shouts, and every Fuling nearby that isn't already fighting comes for that foe.");
            AlarmHornMonsters = cfg.Bind("6 - Monsters", "Alarm Horn: monsters",
                "Goblin, GoblinArcher, GoblinBrute, GoblinShaman",
                "Who shouts and who answers (prefab names, comma separated; Goblin = Fuling, GoblinBrute = Berserker, GoblinShaman = Shaman).");
            // Alarm Horn's level applies to the shouter; per its description any level answers.
            AlarmHornLevel = cfg.Bind("6 - Monsters", "Alarm Horn: from level", 10,
                "The lowest level that shouts (any level answers).");
            AlarmHornRadius = cfg.Bind("6 - Monsters", "Alarm Horn: range (m)", 30f,
                "How far the shout carries (about a camp).");
            AlarmHornCooldown = cfg.Bind("6 - Monsters", "Alarm Horn: cooldown (s)", 30f,
                "How long before the same Fuling can shout again.");
            // Ice Storm's entries are bound last but one, before Numbing Bite.
            IceStorm = cfg.Bind("6 - Monsters", "Ice Storm", true,
                "Where Moder's ice bolts land, a small blizzard rages for a few seconds: frost damage every second (which chills and slows) to players inside.");
            IceStormSize = cfg.Bind("6 - Monsters", "Ice Storm: radius (m)", 10f, "How far around the impact the blizzard reaches.");
            IceStormTime = cfg.Bind("6 - Monsters", "Ice Storm: seconds", 10f, "How long each blizzard lasts.");
            IceStormPct = cfg.Bind("6 - Monsters", "Ice Storm: damage per second (percent of the bolt)", 10f,
                "Frost damage each second to a player inside, as a share of the ice bolt's damage (frost resistance applies).");
            // Numbing Bite is the last group bound.
            NumbingBite = cfg.Bind("6 - Monsters", "Numbing Bite", true,
                "Each bat bite numbs you with cold: a stack of slower movement, building up as a swarm keeps biting.");
            NumbingBiteMonsters = cfg.Bind("6 - Monsters", "Numbing Bite: monsters", "Bat",
                "Whose bites numb (prefab names, comma separated).");
            NumbingBiteLevel = cfg.Bind("6 - Monsters", "Numbing Bite: from level", 10,
                "The lowest level whose bites numb.");
            NumbingBitePer = cfg.Bind("6 - Monsters", "Numbing Bite: slow per stack (percent)", 4f,
                "Slower movement for each stack.");
            // The int literal 5 makes this an int cap; its description works out 5 × 4 percent =
            // 20 percent.
            NumbingBiteMax = cfg.Bind("6 - Monsters", "Numbing Bite: most stacks", 5,
                "Stacks stop building here (5 x 4% = 20% slower).");
            NumbingBiteTime = cfg.Bind("6 - Monsters", "Numbing Bite: seconds", 5f,
                "How long the stacks last after the last bite; then they all wear off.");
        }

        /// <summary>
        /// Hooks every monster ability into the mod's shared registries. It adds scene builders to
        /// ZallarexItems.SceneBuilders and registers a status effect type for each named effect
        /// with GameData.AddStatusEffect. It adds delegates to SkillEffects' DamageDealt,
        /// AttackSpeed and HealTaken lists, and stores shield and damage-over-time handles in
        /// static fields of the ability classes. It reads no config values itself, so it does not
        /// depend on Bind having run first; the delegates it adds read entries only when called.
        /// </summary>
        internal static void Register()
        {
            // This file's own Build, which gives the Fuling Shaman a heal, is added to the same
            // builder list as the other abilities' Build methods.
            ZallarexItems.SceneBuilders.Add(Build);
            ZallarexItems.SceneBuilders.Add(SapFling.Build);
            ZallarexItems.SceneBuilders.Add(MonsterInfo.ApplyGameChanges);
            ZallarexItems.SceneBuilders.Add(HaloStormFx.Build);
            // Each status effect takes its type as the generic argument, an id, and a display
            // name. The icon argument is a lambda, so the icon is not looked up here but only when
            // GameData invokes it.
            GameData.AddStatusEffect<SE_ZallaRex_Sapped>("ZallaRex_Sapped", "Sapped", () => Skin.Np("dmg_nature"));
            GameData.AddStatusEffect<SE_ZallaRex_BarkSkin>("ZallaRex_BarkSkin", "Bark Skin", () => Skin.Np("dmg_earth"));
            GameData.AddStatusEffect<SE_ZallaRex_AncientBarkSkin>("ZallaRex_AncientBarkSkin", "Ancient Bark Skin",
                () => Skin.Np("dmg_earth"));
            GameData.AddStatusEffect<SE_ZallaRex_Enrage>("ZallaRex_Enrage", "Enrage", () => Skin.Np("dmg_blood"));
            GameData.AddStatusEffect<SE_ZallaRex_TrollRegen>("ZallaRex_TrollRegen", "Unnatural Regeneration",
                () => Skin.Np("dmg_nature"));
            GameData.AddStatusEffect<SE_ZallaRex_Shaken>("ZallaRex_Shaken", "Shaken", () => Skin.Np("dmg_sonic"));
            GameData.AddStatusEffect<SE_ZallaRex_ShadowRot>("ZallaRex_ShadowRot", "Shadowburn", () => Skin.Np("dmg_shadow"));
            // Damage-dealt hooks take method groups from the ability classes; SkeletonShadow and
            // PlagueStrikeFx both hook hits this way.
            SkillEffects.DamageDealt.Add(SkeletonShadow.OnHit);
            SkillEffects.DamageDealt.Add(PlagueStrikeFx.OnHit);
            GameData.AddStatusEffect<SE_ZallaRex_PackHowl>("ZallaRex_PackHowl", "Pack Howl", () => Skin.Np("dmg_sonic"));
            GameData.AddStatusEffect<SE_ZallaRex_IcyGround>("ZallaRex_IcyGround", "Icy Ground", () => Skin.Np("dmg_frost"));
            GameData.AddStatusEffect<SE_ZallaRex_TarGround>("ZallaRex_TarGround", "Sticky Tar", () => Skin.Np("dmg_earth"));
            // Attack-speed hooks are added as method groups too, and further ones are added
            // throughout this method.
            SkillEffects.AttackSpeed.Add(PackHowlFx.Speed);
            GameData.AddStatusEffect<SE_ZallaRex_NightFury>("ZallaRex_NightFury", "Night Fury", () => Skin.Np("dmg_shadow"));
            // Bleed handles come from SkillEffects.Dot and are stored before SquitoFx.Build is
            // added to the builder list two lines later.
            FenringFx.Bleed = SkillEffects.Dot("fenring_bleed", "Rending Claws", "dmg_bleed");
            SquitoFx.Bleed = SkillEffects.Dot("squito_bleed", "Deathsquito Sting", "dmg_bleed");
            ZallarexItems.SceneBuilders.Add(SquitoFx.Build);
            SkillEffects.AttackSpeed.Add(FenringFx.Speed);
            SkillEffects.DamageDealt.Add(FenringFx.Damage);
            // Three Elder-pool builders are added separately, for The Elder, Moder and Yagluth,
            // each its own entry in the list.
            ZallarexItems.SceneBuilders.Add(ElderPoolFx.Build);
            ZallarexItems.SceneBuilders.Add(ElderPoolFx.BuildModer);
            ZallarexItems.SceneBuilders.Add(GroundPoundFx.Build);
            ZallarexItems.SceneBuilders.Add(ElderPoolFx.BuildYagluth);
            ZallarexItems.SceneBuilders.Add(ToxicTrailFx.Build);
            ZallarexItems.SceneBuilders.Add(FlareUpFx.Build);
            GameData.AddStatusEffect<SE_ZallaRex_GhostChill>("ZallaRex_GhostChill", "Chilled", () => Skin.Np("dmg_frost"));
            GameData.AddStatusEffect<SE_ZallaRex_GraveChill>("ZallaRex_GraveChill", "Grave Chill", () => Skin.Np("dmg_frost"));
            GameData.AddStatusEffect<SE_ZallaRex_GravesCall>("ZallaRex_GravesCall", "Grave's Call", () => Skin.Np("dmg_spirit"));
            GameData.AddStatusEffect<SE_ZallaRex_StormFury>("ZallaRex_StormFury", "Storm Fury", () => Skin.Np("dmg_lightning"));
            GameData.AddStatusEffect<SE_ZallaRex_Hunger>("ZallaRex_Hunger", "Abyssal Hunger", () => Skin.Np("dmg_blood"));
            SkillEffects.DamageDealt.Add(SerpentFx.Damage);
            GameData.AddStatusEffect<SE_ZallaRex_FrozenSolid>("ZallaRex_FrozenSolid", "Frozen", () => Skin.Np("dmg_frost"));
            GameData.AddStatusEffect<SE_ZallaRex_Rallied>("ZallaRex_Rallied", "Rallied", () => Skin.Np("dmg_blood"));
            SkillEffects.AttackSpeed.Add(HexenFx.Speed);
            GameData.AddStatusEffect<SE_ZallaRex_JotunPride>("ZallaRex_JotunPride", "Jotun Pride", () => Skin.Np("dmg_earth"));
            SkillEffects.DamageDealt.Add(KrigenFx.Dealt);
            GameData.AddStatusEffect<SE_ZallaRex_AncientFury>("ZallaRex_AncientFury", "Ancient Fury", () => Skin.Np("dmg_blood"));
            SkillEffects.AttackSpeed.Add(AncientFuryFx.Speed);
            GameData.AddStatusEffect<SE_ZallaRex_GlacialArmor>("ZallaRex_GlacialArmor", "Glacial Armor", () => Skin.Np("dmg_frost"));
            GameData.AddStatusEffect<SE_ZallaRex_WinterCoat>("ZallaRex_WinterCoat", "Winter Coat", () => Skin.Np("dmg_frost"));
            GameData.AddStatusEffect<SE_ZallaRex_HeatSoaked>("ZallaRex_HeatSoaked", "Heat Soaked", () => Skin.Np("dmg_fire"));
            GameData.AddStatusEffect<SE_ZallaRex_AshSkin>("ZallaRex_AshSkin", "Ash Skin", () => Skin.Np("dmg_earth"));
            GameData.AddStatusEffect<SE_ZallaRex_FrenziedRoll>("ZallaRex_FrenziedRoll", "Frenzied Roll", () => Skin.Np("dmg_blood"));
            SkillEffects.DamageDealt.Add(MorgenFx.Dealt);
            ZallarexItems.SceneBuilders.Add(MorgenFx.Build);
            ZallarexItems.SceneBuilders.Add(BoilingWakeFx.Build);
            ZallarexItems.SceneBuilders.Add(KallFx.Build);
            GameData.AddStatusEffect<SE_ZallaRex_Heat>("ZallaRex_Heat", "Overwhelming Heat", () => Skin.Np("dmg_fire"));
            GameData.AddStatusEffect<SE_ZallaRex_AshWard>("ZallaRex_AshWard", "Ash Ward", () => Skin.Np("dmg_fire"));
            GameData.AddStatusEffect<SE_ZallaRex_DarkAegis>("ZallaRex_DarkAegis", "Dark Aegis", () => Skin.Np("dmg_spirit"));
            GameData.AddStatusEffect<SE_ZallaRex_Empowered>("ZallaRex_Empowered", "Empowered", () => Skin.Np("dmg_fire"));
            SkillEffects.DamageDealt.Add(EmpowerFx.Damage);
            SkillEffects.AttackSpeed.Add(EmpowerFx.Speed);
            GameData.AddStatusEffect<SE_ZallaRex_AshBlind>("ZallaRex_AshBlind", "Ash", () => Skin.Np("dmg_earth"));
            GameData.AddStatusEffect<SE_ZallaRex_March>("ZallaRex_March", "Relentless March", () => Skin.Np("dmg_fire"));
            GameData.AddStatusEffect<SE_ZallaRex_DamnedFury>("ZallaRex_DamnedFury", "Fury of the Damned", () => Skin.Np("dmg_fire"));
            GameData.AddStatusEffect<SE_ZallaRex_Pheromones>("ZallaRex_Pheromones", "Royal Pheromones", () => Skin.Np("dmg_nature"));
            GameData.AddStatusEffect<SE_ZallaRex_RoyalGuard>("ZallaRex_RoyalGuard", "Royal Guard", () => Skin.Np("dmg_earth"));
            SkillEffects.DamageDealt.Add(QueenFx.Damage);
            SkillEffects.AttackSpeed.Add(QueenFx.Speed);
            GameData.AddStatusEffect<SE_ZallaRex_RuneShell>("ZallaRex_RuneShell", "Rune Shell", () => Skin.Np("dmg_spirit"));
            GameData.AddStatusEffect<SE_ZallaRex_LastRites>("ZallaRex_LastRites", "Last Rites", () => Skin.Np("dmg_blood"));
            SkillEffects.DamageDealt.Add(DvergrFx.Damage);
            GameData.AddStatusEffect<SE_ZallaRex_HaloStorm>("ZallaRex_HaloStorm", "Halo Storm", () => Skin.Np("dmg_fire"));
            GameData.AddStatusEffect<SE_ZallaRex_GjallStorm>("ZallaRex_GjallStorm", "Firestorm", () => Skin.Np("dmg_fire"));
            GameData.AddStatusEffect<SE_ZallaRex_Itch>("ZallaRex_Itch", "Itch", () => Skin.Np("dmg_nature"));
            // Attack-speed factor for Itch, computed only for the local player. If the character
            // is anyone else, has no status effect manager, or lacks Itch, the delegate returns 1.
            // With Itch and the default 20 percent it returns 1 − 0.2 = 0.8. A setting of 95 gives
            // 0.05, raised to 0.1; −10 gives 1.1, lowered to 1.
            SkillEffects.AttackSpeed.Add(delegate(Character c)
            {
                return c != null && c == Player.m_localPlayer && c.GetSEMan() != null
                    && c.GetSEMan().HaveStatusEffect(SE_ZallaRex_Itch.Hash)
                    ? Mathf.Clamp(1f - ItchPct.Value / 100f, 0.1f, 1f) : 1f;
            });
            // Swarmed, Brood Guard and Hive Mind effects are registered next, and Hive Mind's
            // attack-speed hook follows.
            GameData.AddStatusEffect<SE_ZallaRex_Swarmed>("ZallaRex_Swarmed", "Swarmed", () => Skin.Np("dmg_nature"));
            GameData.AddStatusEffect<SE_ZallaRex_BroodGuard>("ZallaRex_BroodGuard", "Brood Guard", () => Skin.Np("dmg_earth"));
            GameData.AddStatusEffect<SE_ZallaRex_HiveMind>("ZallaRex_HiveMind", "Hive Mind", () => Skin.Np("dmg_nature"));
            SkillEffects.AttackSpeed.Add(HiveMindFx.Speed);
            GameData.AddStatusEffect<SE_ZallaRex_Trample>("ZallaRex_Trample", "Trample", () => Skin.Np("dmg_earth"));
            ZallarexItems.SceneBuilders.Add(TrampleFx.Build);
            GameData.AddStatusEffect<SE_ZallaRex_Frenzy>("ZallaRex_Frenzy", "Battle Frenzy", () => Skin.Np("dmg_fire"));
            SkillEffects.AttackSpeed.Add(FrenzyFx.Speed);
            GameData.AddStatusEffect<SE_ZallaRex_PackTactics>("ZallaRex_PackTactics", "Pack Tactics", () => Skin.Np("dmg_sonic"));
            SkillEffects.AttackSpeed.Add(PackTacticsFx.Speed);
            ZallarexItems.SceneBuilders.Add(FrenzyFx.Build);
            GameData.AddStatusEffect<SE_ZallaRex_Numbed>("ZallaRex_Numbed", "Numbed", () => Skin.Np("dmg_frost"));
            GameData.AddStatusEffect<SE_ZallaRex_Undying>("ZallaRex_Undying", "Undying", () => Skin.Np("dmg_necrotic"));
            GameData.AddStatusEffect<SE_ZallaRex_Corroded>("ZallaRex_Corroded", "Corroded", () => Skin.Np("dmg_poison"));
            SkillEffects.AttackSpeed.Add(GhostChillFx.Speed);
            SkillEffects.AttackSpeed.Add(BruteEnrageFx.Speed);
            // Shield types get a key, a display name and an icon name. The returned handles go
            // into static Hash fields, so ThornWardFx, ValkyrieFx, MossyShellFx and DarkWardFx can
            // refer to their shields afterwards. Valkyrie gets two handles, one for each shield.
            ThornWardFx.Hash = SkillEffects.ShieldType("thorn_ward", "Thorn Ward", "dmg_nature");
            ValkyrieFx.Hash = SkillEffects.ShieldType("corrupted_valor", "Corrupted Valor", "dmg_spirit");
            ValkyrieFx.LastHash = SkillEffects.ShieldType("last_light", "Last Light", "dmg_holy");
            MossyShellFx.Hash = SkillEffects.ShieldType("mossy_shell", "Mossy Shell", "dmg_earth");
            DarkWardFx.Hash = SkillEffects.ShieldType("dark_ward", "Dark Ward", "dmg_shadow");
            ZallarexItems.SceneBuilders.Add(ThornWardFx.Build);
            // Searing Bile's effect type is registered before the healing hook that checks
            // SE_ZallaRex_GjallBile.Hash.
            GameData.AddStatusEffect<SE_ZallaRex_GjallBile>("ZallaRex_GjallBile", "Searing Bile", () => Skin.Np("dmg_fire"));
            // Healing factor for Grave's Call. It returns 1 when the character or its status
            // effect manager is null, when GravesCallPct is not yet bound, or when Grave's Call is
            // absent. Otherwise the percent is raised to at least 0 and the factor clamped to 0–1:
            // 50 gives 0.5, 120 gives 0.
            SkillEffects.HealTaken.Add(delegate(Character c)
            {
                SEMan s = c != null ? c.GetSEMan() : null;
                return s != null && GravesCallPct != null && s.HaveStatusEffect(SE_ZallaRex_GravesCall.Hash)
                    ? Mathf.Clamp01(1f - Mathf.Max(0f, GravesCallPct.Value) / 100f) : 1f;
            });
            // Same shape for Shadowburn, reading ShadowburnHeal: the default 75 gives 0.25, and 0
            // gives 1.
            SkillEffects.HealTaken.Add(delegate(Character c)
            {
                SEMan s = c != null ? c.GetSEMan() : null;
                return s != null && ShadowburnHeal != null && s.HaveStatusEffect(SE_ZallaRex_ShadowRot.Hash)
                    ? Mathf.Clamp01(1f - Mathf.Max(0f, ShadowburnHeal.Value) / 100f) : 1f;
            });
            // Same shape for Searing Bile, reading GjallSpitHeal: the default 50 gives 0.5.
            SkillEffects.HealTaken.Add(delegate(Character c)
            {
                SEMan s = c != null ? c.GetSEMan() : null;
                return s != null && s.HaveStatusEffect(SE_ZallaRex_GjallBile.Hash)
                    ? Mathf.Clamp01(1f - Mathf.Max(0f, GjallSpitHeal.Value) / 100f) : 1f;
            });
        }

        // Ends a status effect (a timeout, so its end effects run). For the ones worn through a shared list: a new
        // hit restarts the timer either way, and this is how a monster lets go early.
        internal static void EndSoon(SEMan sem, int hash)
        {
            // Returns silently when the manager is null or the effect is not on it, so callers can
            // end an effect without checking first.
            var se = sem == null ? null : sem.GetStatusEffect(hash);
            if (se == null) return;
            // A tiny positive ttl, not zero, is set because Valheim's StatusEffect treats a ttl of
            // zero as no timeout. 0.001 s is exceeded by any elapsed time, so the effect ends on
            // its next update.
            se.m_ttl = 0.001f;
        }

        // --- shared hit helpers: "this player was hit" and "this hit came from a Gjall's spit" -------------

        internal static bool HitHere(Character target, HitData hit)
        {
            // Returns true only when this client should act on the hit. Null target or hit and
            // dead targets are rejected first.
            if (target == null || hit == null || target.IsDead()) return false;
            // Self-inflicted hits never count, so an effect triggered by being hit cannot be set
            // off by the target's own damage.
            if (hit.GetAttacker() == target) return false;
            var p = target as Player;
            // A player target counts only if it is the local player; a hit on a remote player
            // returns false here and is handled on that player's client.
            if (p != null) return p == Player.m_localPlayer;
            ZNetView zn = target.GetComponent<ZNetView>();
            // For other characters, the client owning the network view decides. A character with
            // no ZNetView, an invalid view, or one owned elsewhere returns false, so only one
            // client acts on the hit.
            return zn != null && zn.IsValid() && zn.IsOwner();
        }

        /// <summary>
        /// True when the hit passes HitHere, Searing Bile is enabled, and the attacker's prefab
        /// name is exactly "Gjall".
        /// </summary>
        internal static bool IsGjallSpit(Character target, HitData hit)
        {
            if (!HitHere(target, hit)) return false;
            // With GjallSpitHeal unbound, or set to zero or below, no Gjall hit qualifies, so 0
            // turns the effect off.
            if (GjallSpitHeal == null || GjallSpitHeal.Value <= 0f) return false;
            Character a = hit.GetAttacker();
            // Utils.GetPrefabName drops Unity's "(Clone)" suffix, so spawned Gjall instances match
            // the bare prefab name.
            return a != null && Utils.GetPrefabName(a.gameObject) == "Gjall";
        }

        internal static void ApplyBile(Character p)
        {
            var sem = p == null ? null : p.GetSEMan();
            if (sem == null) return;
            // The duration is floored at half a second, so GjallSpitTime 10 gives 10 and 0 gives
            // 0.5. The count passed is 1, and a null player or manager is skipped.
            SE_ZallaRex_EliteDebuff.Stack(sem, SE_ZallaRex_GjallBile.Hash, Mathf.Max(0.5f, GjallSpitTime.Value), 1);
        }

        /// <summary>
        /// A reflection handle to object.MemberwiseClone, which is protected and cannot be called
        /// from outside directly. Build uses it to make shallow copies of the heal item's shared
        /// data and attack. Nested references inside those copies still point at the same objects
        /// as the source.
        /// </summary>
        private static readonly MethodInfo MClone = AccessTools.Method(typeof(object), "MemberwiseClone");

        /// <summary>
        /// Lazily yields every item prefab a humanoid can carry: default items, then random
        /// weapons, then each random set's items. Nulls are skipped and duplicates are not removed.
        /// Build takes the first match, so this order decides which item wins when several qualify.
        /// </summary>
        private static IEnumerable<GameObject> Items(Humanoid h)
        {
            if (h == null) yield break;
            if (h.m_defaultItems != null) foreach (GameObject g in h.m_defaultItems) if (g != null) yield return g;
            if (h.m_randomWeapon != null) foreach (GameObject g in h.m_randomWeapon) if (g != null) yield return g;
            if (h.m_randomSets != null)
                foreach (Humanoid.ItemSet set in h.m_randomSets)
                    if (set != null && set.m_items != null)
                        foreach (GameObject g in set.m_items) if (g != null) yield return g;
        }

        /// <summary>
        /// Returns an item's shared data, or null if the object, its ItemDrop, or the item data is
        /// missing, so callers can test one value.
        /// </summary>
        private static ItemDrop.ItemData.SharedData Shared(GameObject g)
        {
            ItemDrop d = g != null ? g.GetComponent<ItemDrop>() : null;
            return d != null && d.m_itemData != null ? d.m_itemData.m_shared : null;
        }

        /// <summary>
        /// Compares the AI target type's enum name to a string such as "FriendHurt" or "Enemy";
        /// items without shared data never match.
        /// </summary>
        private static bool Targets(GameObject g, string type)
        {
            var s = Shared(g);
            return s != null && s.m_aiTargetType.ToString() == type;
        }

        /// <summary>
        /// Scene builder giving the Fuling Shaman prefab a copy of the Greydwarf Shaman's heal
        /// item. The find callback looks prefabs up by name, and container parents the new copy. It
        /// stops with a warning log when either shaman or the heal cannot be found, and stops
        /// silently when the switch is off or the copy is already on the Fuling Shaman.
        /// </summary>
        private static void Build(Func<string, GameObject> find, Transform container)
        {
            if (FulingHeal == null || !FulingHeal.Value) return;
            GameObject greydwarfProto = find("Greydwarf_Shaman");
            GameObject goblinProto = find("GoblinShaman");
            Humanoid gd = greydwarfProto ? greydwarfProto.GetComponent<Humanoid>() : null;
            Humanoid goblin = goblinProto ? goblinProto.GetComponent<Humanoid>() : null;
            // Both prefabs and their Humanoid components are needed: one supplies the heal, the
            // other receives it.
            if (gd == null || goblin == null)
            {
                Plugin.Log.LogWarning("Monster abilities: Greydwarf_Shaman or GoblinShaman not found; "
                    + "no Fuling Shaman heal.");
                return;
            }

            GameObject healSrc = null, shieldSrc = null;
            // The heal source is the first Greydwarf Shaman item that targets hurt friends or has
            // "heal" in its name, whichever comes first in Items order.
            foreach (GameObject item in Items(gd))
                if (Targets(item, "FriendHurt") || item.name.ToLowerInvariant().Contains("heal")) { healSrc = item; break; }
            // The shield source, used only for its animation, is the first Fuling Shaman item with
            // "protect" or "shield" in its name.
            foreach (GameObject item in Items(goblin))
            {
                string l = item.name.ToLowerInvariant();
                if (l.Contains("protect") || l.Contains("shield")) { shieldSrc = item; break; }
            }
            // Fallback when no name matched: the first Fuling item with shared data that does not
            // target enemies. It may still be null, and then the copied heal keeps its own
            // animation.
            if (shieldSrc == null)
                foreach (GameObject item in Items(goblin))
                    if (Shared(item) != null && !Targets(item, "Enemy")) { shieldSrc = item; break; }
            // A heal source without an attack cannot be cast, so nothing is changed.
            if (healSrc == null || Shared(healSrc)?.m_attack == null)
            {
                Plugin.Log.LogWarning("Monster abilities: the Greydwarf Shaman's heal wasn't found; no Fuling Shaman heal.");
                return;
            }
            // If a previous run already added the copy, the builder returns here, so running it
            // again never adds a second heal.
            foreach (GameObject item in Items(goblin))
                if (item.name == "ZallaRex_GoblinShaman_Heal") return;

            // A copy of the heal item under the Fuling's own name, so the shaman casts it as the Greydwarf
            // Shaman does; its animation is the Fuling's own protect animation when there is one to borrow.
            GameObject heal = UnityEngine.Object.Instantiate(healSrc, container);
            heal.name = "ZallaRex_GoblinShaman_Heal";
            // Instantiate copied the item object, but its data still needs separate copies. The
            // shared data is cloned from the copy's current data, then the item data itself is
            // cloned and given the new shared data.
            ItemDrop drop = heal.GetComponent<ItemDrop>();
            var shared = (ItemDrop.ItemData.SharedData)MClone.Invoke(drop.m_itemData.m_shared, null);
            drop.m_itemData = drop.m_itemData.Clone();
            drop.m_itemData.m_shared = shared;
            // The drop prefab points at the copy, not at the Greydwarf item it came from.
            drop.m_itemData.m_dropPrefab = heal;
            // The attack is cloned as well. Setting its animation then changes only the copy, not
            // any attack object the original still refers to.
            shared.m_attack = (Attack)MClone.Invoke(shared.m_attack, null);
            if (Shared(shieldSrc)?.m_attack != null)
                shared.m_attack.m_attackAnimation = Shared(shieldSrc).m_attack.m_attackAnimation;
            // Minimum one-second interval between heals; see FulingHealCooldown for worked values.
            shared.m_aiAttackInterval = Mathf.Max(1f, FulingHealCooldown.Value);
            // Marked prioritized so the AI gives the heal priority when choosing among items.
            shared.m_aiPrioritized = true;

            // A new array is built: a null default-items array becomes empty, and the heal is
            // appended after the shaman's existing items.
            var items = new List<GameObject>(goblin.m_defaultItems ?? new GameObject[0]);
            items.Add(heal);
            goblin.m_defaultItems = items.ToArray();
            // The copy is passed to ZallarexItems.AddExtraPrefab, since it lives only under the
            // container and has no prefab of its own.
            ZallarexItems.AddExtraPrefab(heal);
            // Logs the source, borrowed animation, interval and the attack range copied unchanged
            // from the Greydwarf Shaman's heal, with "none" when no shield source was found.
            Plugin.Log.LogInfo(string.Format(
                "Monster abilities: Fuling Shamans heal (copy of {0}, animation '{1}' from {2}, every {3:0} s, "
                + "range {4:0} m, prioritized).", healSrc.name, shared.m_attack.m_attackAnimation,
                shieldSrc != null ? shieldSrc.name : "none", shared.m_aiAttackInterval, shared.m_aiAttackRange));
        }
    }
}
