/*
 * Entry point of the BepInEx plugin: Awake loads the settings, binds each subsystem's options,
 * registers skills, classes, items and talents, then applies every Harmony patch, and Update
 * drives the per-frame ticks of the subsystems. Awake keeps one fixed order inside a single try
 * block: ZallarexConfig.Init comes first because each Bind call takes ZallarexConfig.Main, and
 * patching starts only after all registration has finished. The static fields hand the running
 * instance, the logger and the Harmony instance to the rest of the plugin.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace ZallaRex;

/// <summary>
/// The three constants feed this attribute; ModGuid is also the Harmony id used in Awake.
/// </summary>
[BepInPlugin(ModGuid, ModName, ModVersion)]
// Epic Loot (optional).
[BepInDependency("randyknapp.mods.epicloot", BepInDependency.DependencyFlags.SoftDependency)]
[BepInIncompatibility("org.bepinex.plugins.creaturelevelcontrol")]
public class Plugin : BaseUnityPlugin
{
    public const string ModGuid = "local.LegacyOfTheEinherjar";
    public const string ModName = "Legacy of the Einherjar";
    public const string ModVersion = "0.1.37";

    /// <summary>
    /// Instance and Log are set at the top of Awake, before the try block, so they are valid even
    /// when loading later fails.
    /// </summary>
    internal static Plugin Instance;
    internal static ManualLogSource Log;
    /// <summary>
    /// Created in Awake only after all registration; it stays null if anything before it throws.
    /// </summary>
    internal static Harmony Harmony;

    /// <summary>
    /// Both entries are bound by ZallarexConfig.Init in the "0 - General" section and are null
    /// until it runs.
    /// </summary>
    internal static ConfigEntry<bool> DebugLog;
    internal static ConfigEntry<bool> ShowPassiveHealText;

    private void Awake()
    {
        Instance = this;
        Log = Logger;
        // Any exception below stops every remaining step and is only logged, so a failing Register
        // call leaves all later registrations and every Harmony patch unapplied while the game
        // keeps running.
        try
        {
            // Has to run first: it sets ZallarexConfig.Main, which every Bind call below receives.
            ZallarexConfig.Init(Config);

            // Each Bind adds that subsystem's settings to the main config file before any Register
            // call runs.
            Crits.Bind(ZallarexConfig.Main);
            Respawns.Bind(ZallarexConfig.Main);
            Parry.Bind(ZallarexConfig.Main);
            Roads.Bind(ZallarexConfig.Main);
            Mage.SpellPower.Bind(ZallarexConfig.Main);
            AttackPower.Bind(ZallarexConfig.Main);
            PrimaryStats.Bind(ZallarexConfig.Main);
            ZallarexArmor.Bind(ZallarexConfig.Main);
            ArmorTraining.Bind(ZallarexConfig.Main);
            ZallarexLoot.Bind(ZallarexConfig.Main);
            ZallarexSummons.Bind(ZallarexConfig.Main);
            BossIntensity.Bind(ZallarexConfig.Main);
            BossLimits.Bind(ZallarexConfig.Main);
            Enchanting.Bind(ZallarexConfig.Main);
            EitrRegen.Bind(ZallarexConfig.Main);
            Balance.Bind(ZallarexConfig.Main);
            ItemLevel.Bind(ZallarexConfig.Main);
            EpicLootStats.Bind(ZallarexConfig.Main);
            ZallarexSkills.Bind(ZallarexConfig.Main);
            WeaponSkills.Bind(ZallarexConfig.Main);
            WeaponSkills.Register();                    // skill types only - items get skills when ObjectDB loads
            MovementSkills.Register();
            MagicSchools.Register();
            GatheringSkills.Register();
            CraftingSkills.Register();
            UtilitySkills.Register();
            CombatBonuses.Register();
            Mage.MageRoot.Register();
            Mage.BitterCold.Register();
            Mage.FrostArmor.Register();
            Mage.TwinFlame.Register();
            Mage.Cauterize.Register();
            Mage.ThunderousRebirth.Register();
            Mage.Frostbite.Register();
            Mage.Cryofreeze.Register();
            MagicBonuses.Register();
            ProfessionBonuses.Register();
            UtilityBonuses.Register();
            ZallarexItems.Register();
            Gems.Register();
            Enchanting.Register();
            Coatings.Register();
            Poisons.Register();
            ZallarexStaffs.Register();
            MonsterAbilities.Bind(ZallarexConfig.Main);
            MonsterAbilities.Register();
            EitrFoods.Register();
            // Class setup is registered before ClassTree.BuildAll builds the trees, and
            // TalentProcs registers only after the trees exist.
            ClassSetup.RegisterAll();
            ClassTree.BuildAll();
            TalentProcs.Register();
            GearStats.Register();
            Balance.UpdateOldSettings();

            // One Harmony instance carries every patch: PatchAll applies the attribute-based patch
            // classes of this assembly, and the explicit Patch calls after it add theirs through
            // the same instance.
            Harmony = new Harmony(ModGuid);
            Harmony.PatchAll(typeof(Plugin).Assembly);
            Mage.Cryofreeze.Patch(Harmony);
            Mage.ThunderousRebirth.Patch(Harmony);
            Mage.ArcTether.Patch(Harmony);
            ClassSetup.Patch(Harmony);
            MonsterControl.Patch(Harmony);
            ZallarexSkills.Patch(Harmony);
            WeaponSkills.Patch(Harmony);
            MovementSkills.Patch(Harmony);
            MagicSchools.Patch(Harmony);
            GatheringSkills.Patch(Harmony);
            CraftingSkills.Patch(Harmony);
            UtilitySkills.Patch(Harmony);
            SkillEffects.Patch(Harmony);
            CombatBonuses.Patch(Harmony);
            MagicBonuses.Patch(Harmony);
            ProfessionBonuses.Patch(Harmony);
            UtilityBonuses.Patch(Harmony);
            Gems.Patch(Harmony);
            Coatings.Patch(Harmony);
            Poisons.Patch(Harmony);
            AffixAttackSpeedPatch.Patch(Harmony);
            ConfigSync.Patch(Harmony);
            EpicLootCrits.Patch(Harmony);

            // Item levels - the ObjectDB hook re-stamps them on each load.
            EpicLootStats.Register();
            ItemLevel.Register();
            // The callback ignores its argument and re-runs EpicLootStats.Register each time
            // GameData.OnObjectDB fires; the direct call above covers startup.
            GameData.OnObjectDB.Add(_ => EpicLootStats.Register());

            // Reached only when every step above succeeded; Classes.All.Count is the number of
            // registered classes.
            Log.LogInfo($"{ModName} {ModVersion} loaded: {Classes.All.Count} classes.");
        }
        catch (Exception e)
        {
            // The exception's ToString includes its stack trace, so the log shows where loading
            // stopped.
            Log.LogError($"{ModName} failed to load: {e}");
        }
    }

    /// <summary>
    /// Unity calls this once per frame; the subsystems tick in the order listed, Caster first.
    /// </summary>
    private void Update()
    {
        // Independent subsystems: one failing must not starve the rest of their frame.
        try { Caster.Update(); } catch (Exception e) { Log.LogWarning("Caster: " + e.Message); }
        // A subsystem that throws every frame logs one warning per frame, carrying only the
        // message and no stack trace.
        try { Progress.Tick(); } catch (Exception e) { Log.LogWarning("Progress: " + e.Message); }
        try { ZallarexLoot.Tick(); } catch (Exception e) { Log.LogWarning("Loot: " + e.Message); }
        try { BossIntensity.Tick(); } catch (Exception e) { Log.LogWarning("Boss intensity: " + e.Message); }
        try { Crits.Tick(); } catch (Exception e) { Log.LogWarning("Crits: " + e.Message); }
        try { Roads.Tick(); } catch (Exception e) { Log.LogWarning("Roads: " + e.Message); }
        try { MovementSkills.Tick(); } catch (Exception e) { Log.LogWarning("Movement skills: " + e.Message); }
        try { UtilitySkills.Tick(); } catch (Exception e) { Log.LogWarning("Utility skills: " + e.Message); }
        try { SkillEffects.Tick(); } catch (Exception e) { Log.LogWarning("Skill effects: " + e.Message); }
        try { CombatBonuses.Tick(); } catch (Exception e) { Log.LogWarning("Combat bonuses: " + e.Message); }
        try { MagicBonuses.Tick(); } catch (Exception e) { Log.LogWarning("Magic bonuses: " + e.Message); }
        try { ProfessionBonuses.Tick(); } catch (Exception e) { Log.LogWarning("Profession bonuses: " + e.Message); }
        try { UtilityBonuses.Tick(); } catch (Exception e) { Log.LogWarning("Utility bonuses: " + e.Message); }
        try { Coatings.Tick(); } catch (Exception e) { Log.LogWarning("Coatings: " + e.Message); }
        try { Poisons.Tick(); } catch (Exception e) { Log.LogWarning("Poisons: " + e.Message); }
    }
}
