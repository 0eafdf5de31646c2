using System;
using BepInEx.Configuration;
using ZallaRex.Mage;
using ZallaRex.Paladin;
using ZallaRex.Warrior;
using UnityEngine;

namespace ZallaRex
{
    // Balance limits: damage reduction cap, cooldown and cost floors, and the move of old settings that
    // still hold an old default to the numbers of each later rebalance.
    internal static class Balance
    {
        internal static ConfigEntry<float> ReductionCap;
        internal static ConfigEntry<float> CooldownFloor;
        internal static ConfigEntry<float> LongCooldownFloor;
        internal static ConfigEntry<float> LongCooldown;
        internal static ConfigEntry<float> CostFloor;
        internal static ConfigEntry<float> StaffRange;

        /// <summary>
        /// [ThreadStatic] gives each thread its own copy of these fields, and every thread's copy
        /// starts at false and 0.
        /// </summary>
        [ThreadStatic]
        internal static bool ReductionHandled;

        [ThreadStatic]
        internal static float LastReductionKeep;

        /// <summary>
        /// The getters below fall back to the same defaults while these entries are null, so a
        /// default changed here must also be changed in those fallbacks.
        /// </summary>
        internal static void Bind(ConfigFile cfg)
        {
            // BepInEx keeps this within 0..95, so even a full cap lets 5 % through.
            ReductionCap = cfg.Bind("18 - Balance", "Damage reduction cap (percent)", 75f,
                new ConfigDescription(
                    "The most damage reduction a player can have from talents, Iron Skin and Arcane Barrier together " +
                    "(they multiply, then stop here). Armor, resistances and shields come on top.",
                    new AcceptableValueRange<float>(0f, 95f)));
            // The minimum of 5 keeps the short cooldown floor at 0.05 or more; the long floor has
            // the same range.
            CooldownFloor = cfg.Bind("18 - Balance", "Cooldown floor (percent)", 25f,
                new ConfigDescription(
                    "Talents can't bring an ability's cooldown below this share of its base.",
                    new AcceptableValueRange<float>(5f, 100f)));
            LongCooldownFloor = cfg.Bind("18 - Balance", "Long cooldown floor (percent)", 50f,
                new ConfigDescription(
                    "Same for long cooldowns (ultimates like Divine Intervention, Avenging Wrath, Earthquake).",
                    new AcceptableValueRange<float>(5f, 100f)));
            // This has no range. At 0 or below, every ability with a rank 1 cooldown of 0 or more
            // counts as long.
            LongCooldown = cfg.Bind("18 - Balance", "Long cooldown from (seconds)", 120f,
                "An ability whose cooldown at rank 1 is this long or longer counts as a long cooldown.");
            // At 0, always-on cuts alone can bring a cost to nothing.
            CostFloor = cfg.Bind("18 - Balance", "Lowest ability cost (percent of base)", 50f,
                new ConfigDescription(
                    "Always-on cost cuts (talents, school levels, gear) can't bring an ability's Eitr, Stamina or Health " +
                    "cost below this share of its base cost. Short effects (Spellweaver, Arcane Surge's free spell) " +
                    "still go below it.",
                    new AcceptableValueRange<float>(0f, 100f)));
            StaffRange = cfg.Bind("18 - Balance", "Staff projectile range (m)", 40f,
                "Players' projectiles from staffs (Valheim's and other mods' magic weapons) stop after flying this " +
                "far, as if their time ran out. 0 = no limit. Bows, crossbows and thrown weapons aren't limited; " +
                "ZallaRex's bolt spells stop at 40 m and Chain Lightning has its own flight distance (Mage settings).");
        }

        // How much of an ability's cooldown is left after talent cooldown cuts, no lower than the floor
        // (the long cooldown floor for abilities whose rank 1 cooldown counts as long).
        internal static float CooldownFactor(string skillId, float rank1Cooldown)
        {
            // SkillPct is used as a fraction here and in CostFactor; times 100 turns 0.5 into 50.
            float pct = Talents.SkillPct(skillId, "cooldown") * 100f;
            // Positive cuts divide rather than subtract, so stacking them shrinks the cooldown
            // more slowly and never reaches zero. 50 gives 100/150 = 0.667, 100 gives 0.5, 300
            // gives 0.25. Negative percents lengthen it linearly: -20 gives 1.2.
            float factor = pct >= 0f ? 100f / (100f + pct) : 1f - pct / 100f;
            // While LongCooldown is null (before Bind), nothing counts as long. The test is >=, so
            // at the default a rank 1 cooldown of exactly 120 s is long. Only the rank 1 cooldown
            // decides, so an ability keeps the same floor at every rank.
            bool isLong = LongCooldown != null && rank1Cooldown >= LongCooldown.Value;
            // `??` binds tighter than `?:`, so this reads isLong ? (LongCooldownFloor ?? 50) :
            // (CooldownFloor ?? 25). The fallbacks equal the Bind defaults and apply only before
            // Bind has run.
            float floor = isLong ? LongCooldownFloor?.Value ?? 50f : CooldownFloor?.Value ?? 25f;
            // The floor only raises the factor; a factor above 1 from negative cuts passes
            // through. A 300 cut gives 0.25, which equals the default short floor. A 400 cut gives
            // 0.2, lifted to 0.25 for a short cooldown or 0.5 for a long one.
            return Mathf.Max(floor / 100f, factor);
        }

        // The floor's share of an ability's base cost.
        internal static float CostFloorShare => Mathf.Clamp01((CostFloor?.Value ?? 50f) / 100f);

        // How much of an ability's cost is left after talent cost cuts, no lower than the floor share.
        internal static float CostFactor(string skillId)
        {
            // Cost cuts subtract linearly, unlike cooldown cuts. 0.3 leaves 0.7, and 0.6 would
            // leave 0.4 but the default floor holds it at 0.5. With the floor at 0, a cut above 1
            // gives 0 rather than a negative cost. A negative cut raises the factor above 1 with
            // no upper limit.
            return Mathf.Max(CostFloorShare, 1f - Talents.SkillPct(skillId, "cost"));
        }

        // What using a skill costs: its current cost times its magic school's cost factor, at no less
        // than the floor share of its base cost, then times the cast cost multiplier.
        internal static float CastCost(ZallarexSkill s)
        {
            float school = s.CurrentCost * MagicSchools.CostFactor(s.School);
            // The floor comes from BaseCost, not CurrentCost, so cuts folded into CurrentCost and
            // the school factor together still stop at the same share of the base.
            float floor = s.BaseCost * CostFloorShare;
            // The multiplier comes after the floor, so whatever it holds can take the cost under
            // the floor share. That is the way the short effects named in the CostFloor
            // description go below it. Example: current 30 at school factor 0.5 is 15, base 40 at
            // share 0.5 gives a floor of 20, and a 0.5 multiplier then gives 10.
            return Mathf.Max(school, floor) * MagicBonuses.CastCostMult(s);
        }

        // How much of incoming damage a player's own effects (talents, Iron Skin, Arcane Barrier,
        // Protection, Conviction) still let through: reductions multiply and stop at the cap; negative
        // percents raise the damage on top of that.
        internal static float ReductionFactor(SEMan se)
        {
            // `keep` gathers reductions, which multiply and are capped. `more` gathers increases,
            // which multiply and are never capped. Example: talents 30 and Iron Skin 50 give keep
            // = 0.7 × 0.5 = 0.35. Adding Protection 50 gives 0.175.
            float keep = 1f;
            float more = 1f;
            void Add(float pct)
            {
                // Each reduction is clamped to 0..1. A percent of 100 or more drives `keep` to 0
                // (the cap then lifts it) rather than making it negative. A percent of exactly 0
                // changes nothing.
                if (pct > 0f) keep *= Mathf.Clamp01(1f - pct / 100f);
                else if (pct < 0f) more *= 1f - pct / 100f;
            }

            // The `is` test fails on a missing effect, so absent effects add nothing.
            if (se.GetStatusEffect(SE_ZallaRex_Talents.Hash) is SE_ZallaRex_Talents talents)
            {
                Add(talents.ReductionPct);
            }

            if (se.GetStatusEffect(SE_ZallaRex_IronSkin.Hash) is SE_ZallaRex_IronSkin ironSkin)
            {
                Add(ironSkin.ReductionPercent);
            }

            // Only the presence of the effect is checked; the percent is one static value for
            // every holder.
            if (se.GetStatusEffect(SE_ZallaRex_ArcaneBarrier.Hash) != null)
            {
                Add(SE_ZallaRex_ArcaneBarrier.ReductionPercent);
            }

            if (se.GetStatusEffect(SE_PAL_Protection.Hash) is SE_PAL_Protection protection)
            {
                Add(protection.ReductionPercent);
            }

            // The PalConviction calls take no character, so they are counted only when `se` is the
            // local player's own SEMan. Other characters skip them, and so does everyone when no
            // local player exists.
            if (Player.m_localPlayer != null && ReferenceEquals(se, Player.m_localPlayer.GetSEMan()))
            {
                Add(PalConviction.Percent());
                Add(PalConviction.SpendReduction());
            }

            if (se.GetStatusEffect(Warrior.SE_ZallaRex_Berserk.Hash) is Warrior.SE_ZallaRex_Berserk berserk)
            {
                // Berserk adds to the player's damage taken, percent of what gets through
                Add(-berserk.DamageTakenPercent);
            }

            // The fallback is the Bind default. Bind limits the cap to 0..95, so at least 5 % of
            // the damage gets through before `more` is applied.
            float cap = (ReductionCap?.Value ?? 75f) / 100f;
            // The cap lifts only `keep`; `more` multiplies afterwards, so increases always apply
            // in full. Example: keep 0.175 with the default cap lifts to 0.25, and a 20 % Berserk
            // makes it 0.3. With no effects the result is 1.
            return Mathf.Max(1f - cap, keep) * more;
        }

        // Brings old ZallaRex settings files up to the current numbers.
        internal static void UpdateOldSettings()
        {
            // Bound in the main file with default 0, so a settings file that never held this key
            // runs every update.
            ConfigEntry<int> setting = ZallarexConfig.Main.Bind("18 - Balance", "Balance version", 0,
                "Used by the mod to bring old settings up to date after a rebalance. Leave it alone.");
            // This 78, the last `if` below and the value written at the end must all be the newest
            // update's number. A new rebalance adds an UpdateN method, adds `if (setting.Value <
            // N)` after the last line below, and raises both 78s. A file at 78 or higher skips
            // everything.
            if (setting.Value >= 78) return;

            // setting.Value doesn't change until the end, so every step above the stored version
            // runs, in rising order. A file at 40 runs Update41 through Update78. The order
            // matters because later steps match the numbers earlier steps wrote. For example, Ice
            // Shards' MAX Lvl Frost Damage Per Shard goes 122.4 to 102 (Update12), to 25
            // (Update48), then to 38 (Update49).
            if (setting.Value < 1) Update1();
            if (setting.Value < 2) Update2();
            if (setting.Value < 3) Update3();
            if (setting.Value < 4) Update4();
            if (setting.Value < 5) Update5();
            if (setting.Value < 6) Update6();
            if (setting.Value < 7) Update7();
            if (setting.Value < 8) Update8();
            if (setting.Value < 9) Update9();
            if (setting.Value < 10) Update10();
            if (setting.Value < 11) Update11();
            if (setting.Value < 12) Update12();
            if (setting.Value < 13) Update13();
            if (setting.Value < 14) Update14();
            if (setting.Value < 15) Update15();
            if (setting.Value < 16) Update16();
            if (setting.Value < 17) Update17();
            if (setting.Value < 18) Update18();
            if (setting.Value < 19) Update19();
            if (setting.Value < 20) Update20();
            if (setting.Value < 21) Update21();
            if (setting.Value < 22) Update22();
            if (setting.Value < 23) Update23();
            if (setting.Value < 24) Update24();
            if (setting.Value < 25) Update25();
            if (setting.Value < 26) Update26();
            if (setting.Value < 27) Update27();
            if (setting.Value < 28) Update28();
            if (setting.Value < 29) Update29();
            if (setting.Value < 30) Update30();
            if (setting.Value < 31) Update31();
            if (setting.Value < 32) Update32();
            if (setting.Value < 33) Update33();
            if (setting.Value < 34) Update34();
            if (setting.Value < 35) Update35();
            if (setting.Value < 36) Update36();
            if (setting.Value < 37) Update37();
            if (setting.Value < 38) Update38();
            if (setting.Value < 39) Update39();
            if (setting.Value < 40) Update40();
            if (setting.Value < 41) Update41();
            if (setting.Value < 42) Update42();
            if (setting.Value < 43) Update43();
            if (setting.Value < 44) Update44();
            if (setting.Value < 45) Update45();
            if (setting.Value < 46) Update46();
            if (setting.Value < 47) Update47();
            if (setting.Value < 48) Update48();
            if (setting.Value < 49) Update49();
            if (setting.Value < 50) Update50();
            if (setting.Value < 51) Update51();
            if (setting.Value < 52) Update52();
            if (setting.Value < 53) Update53();
            if (setting.Value < 54) Update54();
            if (setting.Value < 55) Update55();
            if (setting.Value < 56) Update56();
            if (setting.Value < 57) Update57();
            if (setting.Value < 58) Update58();
            if (setting.Value < 59) Update59();
            if (setting.Value < 60) Update60();
            if (setting.Value < 61) Update61();
            if (setting.Value < 62) Update62();
            if (setting.Value < 63) Update63();
            if (setting.Value < 64) Update64();
            if (setting.Value < 65) Update65();
            if (setting.Value < 66) Update66();
            if (setting.Value < 67) Update67();
            if (setting.Value < 68) Update68();
            if (setting.Value < 69) Update69();
            if (setting.Value < 70) Update70();
            if (setting.Value < 71) Update71();
            if (setting.Value < 72) Update72();
            if (setting.Value < 73) Update73();
            if (setting.Value < 74) Update74();
            if (setting.Value < 75) Update75();
            if (setting.Value < 76) Update76();
            if (setting.Value < 77) Update77();
            if (setting.Value < 78) Update78();

            // The version is written only after every step above has run. If a step throws, the
            // next start runs the steps again from the old version. That rerun changes nothing
            // only as long as no step's new number is an earlier step's old number for the same
            // setting.
            setting.Value = 78;
        }

        // The first rebalance: Chain Lightning bounces, monster star scaling, Meteor's blast radius and
        // Fire Tornado's ticks.
        private static void Update1()
        {
            int n = 0;
            n += MoveInt(ZallarexConfig.Mage, "Mage_ChainLightning", "MIN Lvl Bounces", 6, 3);
            n += MoveInt(ZallarexConfig.Mage, "Mage_ChainLightning", "MAX Lvl Bounces", 18, 8);
            n += Move(ZallarexConfig.Main, "6 - Monsters", "Health per star (percent)", 10f, 5f);
            n += Move(ZallarexConfig.Main, "6 - Monsters", "Flat health per star", 15f, 0f);
            n += Move(ZallarexConfig.Main, "6 - Monsters", "Damage per star (percent)", 7.5f, 4f);
            n += MoveInt(ZallarexConfig.Mage, "Mage_Meteor", "MAX Lvl Blast Radius (m)", 25, 12);
            n += Move(ZallarexConfig.Mage, "Mage_FireTornado", "Seconds Between Hits", 0.125f, 0.2f);
            n += Move(ZallarexConfig.Main, "10 - Spell and attack power", "Spell power share: Fire Tornado (each tick) (percent)", 10f, 4f);
            // `n` counts only settings that still held the old number. A missing entry and a
            // user-changed value both count 0, so the log can't tell the two apart.
            Plugin.Log.LogInfo($"Balance update 1: {n} settings moved to the new numbers.");
        }

        // The second rebalance: monster damage per star.
        private static void Update2()
        {
            int n = 0;
            n += Move(ZallarexConfig.Main, "6 - Monsters", "Damage per star (percent)", 4f, 2.5f);
            n += Move(ZallarexConfig.Main, "6 - Monsters", "Flat damage per star squared", 0.02f, 0f);
            n += Move(ZallarexConfig.Main, "6 - Monsters", "Damage floor for stars", 15f, 40f);
            Plugin.Log.LogInfo($"Balance update 2: {n} monster damage settings moved to the new numbers.");
        }

        // The third rebalance: gear gives more stat points per item level, and Constitution gives each
        // class more max health.
        private static void Update3()
        {
            int n = 0;
            n += Move(ZallarexConfig.Main, "20 - Loot", "Stat points per item level", 0.2f, 0.4f);
            // The key is built per class, so the entries must be named "Warrior max health per
            // Constitution" and so on, exactly.
            foreach (string classKey in new[] { "Warrior", "Paladin", "Mage" })
            {
                n += Move(ZallarexConfig.Main, "16 - Primary stats", classKey + " max health per Constitution", 1f, 2f);
            }
            Plugin.Log.LogInfo($"Balance update 3: {n} gear and health settings moved to the new numbers.");
        }

        // The fourth rebalance: Hammer of Justice deals 30-225 damage now (was 40-300) and stuns 3 s at
        // rank 1 (was 1.5).
        private static void Update4()
        {
            int n = 0;
            ConfigFile palFile = PalConfig.File;
            n += Move(palFile, "Paladin_HammerOfJustice", "Damage (Rank 1)", 40f, 30f);
            n += Move(palFile, "Paladin_HammerOfJustice", "Damage (Max Rank)", 300f, 225f);
            n += Move(palFile, "Paladin_HammerOfJustice", "Stun (Rank 1)", 1.5f, 3f);
            Plugin.Log.LogInfo($"Balance update 4: {n} Hammer of Justice settings moved to the new numbers.");
        }

        // The fifth rebalance: Hammer of Justice hits within 20 m now (was 30 m).
        private static void Update5()
        {
            int n = Move(PalConfig.File, "Paladin - General", "Hammer of Justice Range (m)", 30f, 20f);
            Plugin.Log.LogInfo($"Balance update 5: {n} Hammer of Justice range setting moved to the new number.");
        }

        // The sixth rebalance: Singularity pulls within 15 m at full rank (was 20 m).
        private static void Update6()
        {
            int n = MoveInt(ZallarexConfig.Mage, "Mage_Singularity", "MAX Lvl Pull Radius (m)", 20, 15);
            Plugin.Log.LogInfo($"Balance update 6: {n} Singularity radius setting moved to the new number.");
        }

        // The seventh rebalance: the new default nameplate style is "Minimal" (was "Classic").
        private static void Update7()
        {
            int n = 0;
            // Only the exact value "Classic" changes; any other style is left as it is and counts
            // 0.
            if (ZallarexConfig.Main.TryGetEntry("0 - General", "Nameplate style", out ConfigEntry<string> style) && style.Value == "Classic")
            {
                style.Value = "Minimal";
                n = 1;
            }
            Plugin.Log.LogInfo($"Balance update 7: {n} nameplate style setting moved to the new default.");
        }

        // The eighth rebalance: Thorned reflects at most 20 % of max health per second (was 10 %).
        private static void Update8()
        {
            int n = Move(ZallarexConfig.Main, "7 - Elites", "Thorned: most reflected per second (percent of max health)", 10f, 20f);
            Plugin.Log.LogInfo($"Balance update 8: {n} Thorned setting moved to the new number.");
        }

        // The ninth rebalance: Arcane Resilience's bonus at the lowest level is 10 (was 3).
        private static void Update9()
        {
            int n = Move(ZallarexConfig.Mage, "Mage_ArcaneResilience", "MIN Lvl Bonus", 3f, 10f);
            Plugin.Log.LogInfo($"Balance update 9: {n} Arcane Resilience setting moved to the new number.");
        }

        // The tenth rebalance: talents' rank 1 bonuses move to even steps toward their full-rank values,
        // and Cryofreeze's cooldown is 300 s (was 120).
        private static void Update10()
        {
            int n = 0;
            ConfigFile warriorFile = ZallarexConfig.Warrior;
            ConfigFile mageFile = ZallarexConfig.Mage;
            ConfigFile palFile = PalConfig.File;
            n += Move(warriorFile, "Warrior_Toughness", "MIN Lvl Bonus", 5f, 16.67f);
            n += Move(warriorFile, "Warrior_Endurance", "MIN Lvl Bonus", 5f, 16.67f);
            n += Move(warriorFile, "Warrior_Recovery", "MIN Lvl Bonus", 5f, 16.67f);
            n += Move(warriorFile, "Warrior_Vitality", "MIN Lvl Max Health Percent Healed Per Second", 0.15f, 0.25f);
            n += Move(warriorFile, "Warrior_Bloodlust", "MIN Lvl Max Damage Bonus Percent", 10f, 13.33f);
            foreach (string key in new[] { "Warrior_ClubMastery", "Warrior_SwordMastery", "Warrior_AxeMastery", "Warrior_FistMastery", "Warrior_BlockingMastery", "Warrior_DodgeMastery" })
            {
                n += Move(warriorFile, key, "MIN Lvl Bonus", 2f, 5f);
            }
            n += Move(mageFile, "Mage_ArcaneHaste", "MIN Lvl Bonus", 3f, 3.33f);
            n += Move(mageFile, "Mage_ArcaneEfficiency", "MIN Lvl Bonus", 2f, 3.33f);
            n += Move(mageFile, "Mage_ArcaneFeedback", "MIN Lvl Bonus", 0.2f, 0.33f);
            n += Move(mageFile, "Mage_SpellPiercer", "MIN Lvl Bonus", 10f, 33.33f);
            n += Move(palFile, "Paladin_ShieldOfFaith", "Block Power (Rank 1)", 5f, 20f);
            n += Move(palFile, "Paladin_ShieldOfFaith", "Less Stamina Per Block (Rank 1)", 5f, 13.33f);
            n += Move(palFile, "Paladin_UndeadBane", "Damage vs Undead (Rank 1)", 5f, 25f);
            n += Move(palFile, "Paladin_HealingLight", "Healing (Rank 1)", 5f, 20f);
            n += Move(palFile, "Paladin_SearingLight", "Holy Fire (Rank 1)", 10f, 16.67f);
            n += Move(palFile, "Paladin_AuraMastery", "Aura Strength (Rank 1)", 20f, 33.33f);
            n += Move(palFile, "Paladin_HolyPower", "Eitr Restored (Rank 1)", 2f, 4f);
            n += Move(palFile, "Paladin_DivineVengeance", "Hits Back For (Rank 1)", 20f, 33.33f);
            // Both levels move together from 120 to 300, so the cooldown stays the same at every
            // level.
            n += Move(mageFile, "Mage_Cryofreeze", "MIN Lvl Cooldown", 120f, 300f);
            n += Move(mageFile, "Mage_Cryofreeze", "MAX Lvl Cooldown", 120f, 300f);
            Plugin.Log.LogInfo($"Balance update 10: {n} talent rank 1 settings moved to even steps.");
        }

        // The eleventh rebalance: Arc Tether starts at 250 lightning damage per second (was 100), its
        // most damage setting goes to 0 (was 4 times the start), and its Eitr drain grows 80 % per
        // second (was 40).
        private static void Update11()
        {
            int n = 0;
            ConfigFile mageFile = ZallarexConfig.Mage;
            n += Move(mageFile, "Mage_ArcTether", "Lightning Damage Per Second At Start", 100f, 250f);
            n += Move(mageFile, "Mage_ArcTether", "Most Damage (times the start)", 4f, 0f);
            n += Move(mageFile, "Mage_ArcTether", "Eitr Drain Growth Per Second (percent)", 40f, 80f);
            Plugin.Log.LogInfo($"Balance update 11: {n} Arc Tether settings moved.");
        }

        // The twelfth rebalance (the whole mage): Ice Shards learns at LVL 2 (was 4), Lightning Bolt at
        // LVL 3 (was 8); Ice Shards does 3.33-102 frost damage per shard, Fire Tornado lasts 8 s at full
        // rank (was 12), Blizzard does 27-160 frost damage per second with a 60 s cooldown at full rank,
        // and Arc Tether's damage grows 50 % per second (was 25).
        private static void Update12()
        {
            int n = 0;
            n += MoveInt(ZallarexConfig.Mage, "Mage_IceShards", "Required Level To Learn", 4, 2);
            n += MoveInt(ZallarexConfig.Mage, "Mage_LightningBolt", "Required Level To Learn", 8, 3);
            n += Move(ZallarexConfig.Mage, "Mage_IceShards", "MIN Lvl Frost Damage Per Shard", 4f, 3.33f);
            n += Move(ZallarexConfig.Mage, "Mage_IceShards", "MAX Lvl Frost Damage Per Shard", 122.4f, 102f);
            n += Move(ZallarexConfig.Main, "10 - Spell and attack power", "Spell power share: Ice Shards (each shard) (percent)", 30f, 28.33f);
            n += Move(ZallarexConfig.Mage, "Mage_FireTornado", "MAX Lvl Duration", 12f, 8f);
            n += Move(ZallarexConfig.Mage, "Mage_Blizzard", "MIN Lvl Frost Damage Per Second", 22.5f, 27f);
            n += Move(ZallarexConfig.Mage, "Mage_Blizzard", "MAX Lvl Frost Damage Per Second", 133.3f, 160f);
            // Two moves on one key, so either old number, 100 or 80, becomes 60. Once the first
            // has moved it, the second finds 60 and does nothing.
            n += Move(ZallarexConfig.Mage, "Mage_Blizzard", "MAX Lvl Cooldown", 100f, 60f);
            n += Move(ZallarexConfig.Mage, "Mage_Blizzard", "MAX Lvl Cooldown", 80f, 60f);
            n += Move(ZallarexConfig.Mage, "Mage_ArcTether", "Damage Growth Per Second (percent)", 25f, 50f);
            Plugin.Log.LogInfo($"Balance update 12: {n} Mage settings moved.");
        }

        // The thirteenth rebalance: monster health per star is 15 % (was 5).
        private static void Update13()
        {
            // Together with Update1 this is a chain, 10 to 5 to 15. A file still at 10 passes
            // through both and ends at 15.
            int n = Move(ZallarexConfig.Main, "6 - Monsters", "Health per star (percent)", 5f, 15f);
            Plugin.Log.LogInfo($"Balance update 13: {n} monster setting moved.");
        }

        // The fourteenth rebalance: lox count for Bark Skin.
        private static void Update14()
        {
            int n = MoveString(ZallarexConfig.Main, "6 - Monsters", "Bark Skin: monsters",
                "Greydwarf, Greydwarf_Elite, Abomination", "Greydwarf, Greydwarf_Elite, Abomination, Lox");
            Plugin.Log.LogInfo($"Balance update 14: {n} monster setting moved.");
        }

        // The fifteenth rebalance: voltures count for Corrosion.
        private static void Update15()
        {
            int n = MoveString(ZallarexConfig.Main, "6 - Monsters", "Corrosion: monsters",
                "BlobElite", "BlobElite, Volture");
            Plugin.Log.LogInfo($"Balance update 15: {n} monster setting moved.");
        }

        // The sixteenth rebalance: asksvins count for Thick Skull.
        private static void Update16()
        {
            int n = MoveString(ZallarexConfig.Main, "6 - Monsters", "Thick Skull: monsters",
                "Goblin", "Goblin, Asksvin");
            Plugin.Log.LogInfo($"Balance update 16: {n} monster setting moved.");
        }

        // The seventeenth rebalance: elakings count for Ghost Chill.
        private static void Update17()
        {
            int n = MoveString(ZallarexConfig.Main, "6 - Monsters", "Ghost Chill: monsters",
                "Ghost, Ulv", "Ghost, Ulv, Elaking");
            Plugin.Log.LogInfo($"Balance update 17: {n} monster setting moved.");
        }

        // The eighteenth rebalance: eyeless ones count for Corrosion.
        private static void Update18()
        {
            // `from` is exactly what Update15 wrote. Update21 later matches this step's result to
            // swap EyelessOne for ElakingMole.
            int n = MoveString(ZallarexConfig.Main, "6 - Monsters", "Corrosion: monsters",
                "BlobElite, Volture", "BlobElite, Volture, EyelessOne");
            Plugin.Log.LogInfo($"Balance update 18: {n} monster setting moved.");
        }

        // The nineteenth rebalance: krigen count for Ghost Chill.
        private static void Update19()
        {
            // `from` is exactly what Update17 wrote; Update21 then matches this result to replace
            // Krigen.
            int n = MoveString(ZallarexConfig.Main, "6 - Monsters", "Ghost Chill: monsters",
                "Ghost, Ulv, Elaking", "Ghost, Ulv, Elaking, Krigen");
            Plugin.Log.LogInfo($"Balance update 19: {n} monster setting moved.");
        }

        // The twentieth rebalance: shapeless pulps count for Toxic Trail.
        private static void Update20()
        {
            int n = MoveString(ZallarexConfig.Main, "6 - Monsters", "Toxic Trail: monsters",
                "Blob, Bonemass", "Blob, Bonemass, ShapelessPulp");
            Plugin.Log.LogInfo($"Balance update 20: {n} monster setting moved.");
        }

        // The twenty-first rebalance: the monster lists move to the game's own names (Jotun warriors,
        // Elaking moles, Mork blobs, frost trolls, Jotun witches, the Frozen King's last phase, Fader's
        // charred, the ice ships).
        private static void Update21()
        {
            ConfigFile cfg = ZallarexConfig.Main;
            int n = 0;
            n += MoveString(cfg, "6 - Monsters", "Ghost Chill: monsters",
                "Ghost, Ulv, Elaking, Krigen", "Ghost, Ulv, Elaking, JotunWarrior, JotunWarriorDualWield");
            n += MoveString(cfg, "6 - Monsters", "Corrosion: monsters",
                "BlobElite, Volture, EyelessOne", "BlobElite, Volture, ElakingMole");
            n += MoveString(cfg, "6 - Monsters", "Toxic Trail: monsters",
                "Blob, Bonemass, ShapelessPulp", "Blob, Bonemass, BlobMork");
            n += MoveString(cfg, "6 - Monsters", "Ancient Fury: monsters",
                "Gammeltroll", "TrollFrost");
            n += MoveString(cfg, "6 - Monsters", "Krigen: monsters",
                "Krigen", "JotunWarrior, JotunWarriorDualWield");
            n += MoveString(cfg, "6 - Monsters", "Hexen: monsters", "Hexen", "JotunWitch");
            n += MoveString(cfg, "6 - Monsters", "Frozen Wrath: monsters", "Kall", "FrozenKing_p3");
            n += Move(cfg, "6 - Monsters", "Frozen Wrath: below health (percent)", 64f, 100f);
            n += MoveString(cfg, "6 - Monsters", "Warlord: monsters",
                "Charred_Melee, Charred_Archer", "Charred_Melee_Fader, Charred_Archer_Fader");
            // Moves only from an empty list, so a list the user filled in stays.
            n += MoveString(cfg, "6 - Monsters", "Ice Breaker: ice objects",
                "", "Ice_ship_1, Ice_ship_2, Ice_ship_3, Ice_ship_4, Ice_ship_5, Ice_ship_6, Ice_ship_7");
            Plugin.Log.LogInfo($"Balance update 21: {n} monster settings moved.");
        }

        // The twenty-second rebalance: Roar reaches 15 m out (was 8),
        // and the slow lasts 8 s (was 4).
        private static void Update22()
        {
            int n = Move(ZallarexConfig.Main, "6 - Monsters", "Roar: radius (m)", 8f, 15f)
                + Move(ZallarexConfig.Main, "6 - Monsters", "Roar: slow seconds", 4f, 8f);
            Plugin.Log.LogInfo($"Balance update 22: {n} monster settings moved.");
        }

        // The twenty-third rebalance: Toxic Trail's puddles last 30 s
        // (was 4).
        private static void Update23()
        {
            int n = Move(ZallarexConfig.Main, "6 - Monsters", "Toxic Trail: puddle seconds", 4f, 30f);
            Plugin.Log.LogInfo($"Balance update 23: {n} monster settings moved.");
        }

        // The twenty-fourth rebalance: Grave Chill lasts 8 s now (was 3).
        private static void Update24()
        {
            int n = Move(ZallarexConfig.Main, "6 - Monsters", "Grave Chill: seconds", 3f, 8f);
            Plugin.Log.LogInfo($"Balance update 24: {n} monster settings moved.");
        }

        // The twenty-fifth rebalance: Corrosion is 30 % and 15 s now (was 20 %
        // and 6 s).
        private static void Update25()
        {
            int n = Move(ZallarexConfig.Main, "6 - Monsters", "Corrosion: less armor (percent)", 20f, 30f)
                + Move(ZallarexConfig.Main, "6 - Monsters", "Corrosion: seconds", 6f, 15f);
            Plugin.Log.LogInfo($"Balance update 25: {n} monster settings moved.");
        }

        // The twenty-sixth rebalance: abominations leave the Bark Skin list.
        private static void Update26()
        {
            // This matches only the four-name list Update14 wrote. A file whose Bark Skin list was
            // changed by hand keeps Abomination.
            int n = MoveString(ZallarexConfig.Main, "6 - Monsters", "Bark Skin: monsters",
                "Greydwarf, Greydwarf_Elite, Abomination, Lox", "Greydwarf, Greydwarf_Elite, Lox");
            Plugin.Log.LogInfo($"Balance update 26: {n} monster settings moved.");
        }

        // The twenty-seventh rebalance: Frost Patch patches are 5 m across
        // now (was 3).
        private static void Update27()
        {
            int n = Move(ZallarexConfig.Main, "6 - Monsters", "Frost Patch: size (m across)", 3f, 5f);
            Plugin.Log.LogInfo($"Balance update 27: {n} monster settings moved.");
        }

        // The twenty-eighth rebalance: Pack Howl's faster movement is 50 %, the
        // faster attacks 25 %, and it lasts 15 s (was 20 %, 20 % and 6 s).
        private static void Update28()
        {
            int n = Move(ZallarexConfig.Main, "6 - Monsters", "Pack Howl: faster movement (percent)", 20f, 50f)
                + Move(ZallarexConfig.Main, "6 - Monsters", "Pack Howl: faster attacks (percent)", 20f, 25f)
                + Move(ZallarexConfig.Main, "6 - Monsters", "Pack Howl: seconds", 6f, 15f);
            Plugin.Log.LogInfo($"Balance update 28: {n} monster settings moved.");
        }

        // The twenty-ninth rebalance: Battle Frenzy reaches 30 m now
        // (was 15).
        private static void Update29()
        {
            int n = Move(ZallarexConfig.Main, "6 - Monsters", "Battle Frenzy: range (m)", 15f, 30f);
            Plugin.Log.LogInfo($"Balance update 29: {n} monster settings moved.");
        }

        // The thirtieth rebalance: Trample charges 12 s now (was 5).
        private static void Update30()
        {
            int n = Move(ZallarexConfig.Main, "6 - Monsters", "Trample: charge seconds", 5f, 12f);
            Plugin.Log.LogInfo($"Balance update 30: {n} monster settings moved.");
        }

        // The thirty-first rebalance: Scorched Earth is 6 m around and 15 s now
        // (was 4 and 6 s).
        private static void Update31()
        {
            int n = Move(ZallarexConfig.Main, "6 - Monsters", "Scorched Earth: radius (m)", 4f, 6f)
                + Move(ZallarexConfig.Main, "6 - Monsters", "Scorched Earth: seconds", 6f, 15f);
            Plugin.Log.LogInfo($"Balance update 31: {n} monster settings moved.");
        }

        // The thirty-second rebalance: Hive Mind lasts 10 s now (was 6).
        private static void Update32()
        {
            int n = Move(ZallarexConfig.Main, "6 - Monsters", "Hive Mind: seconds", 6f, 10f);
            Plugin.Log.LogInfo($"Balance update 32: {n} monster settings moved.");
        }

        // The thirty-third rebalance: Last Rites lasts 20 s now (was 8).
        private static void Update33()
        {
            int n = Move(ZallarexConfig.Main, "6 - Monsters", "Last Rites: seconds", 8f, 20f);
            Plugin.Log.LogInfo($"Balance update 33: {n} monster settings moved.");
        }

        // The thirty-fourth rebalance: Ice Storm is 10 m around and 10 s now
        // (was 5 and 5 s).
        private static void Update34()
        {
            int n = Move(ZallarexConfig.Main, "6 - Monsters", "Ice Storm: radius (m)", 5f, 10f)
                + Move(ZallarexConfig.Main, "6 - Monsters", "Ice Storm: seconds", 5f, 10f);
            Plugin.Log.LogInfo($"Balance update 34: {n} monster settings moved.");
        }

        // The thirty-fifth rebalance: Relentless March is worth at most 50 % now (was 30).
        private static void Update35()
        {
            int n = Move(ZallarexConfig.Main, "6 - Monsters", "Relentless March: most (percent)", 30f, 50f);
            Plugin.Log.LogInfo($"Balance update 35: {n} monster settings moved.");
        }

        // The thirty-sixth rebalance: Tornado Shot's tornado is 6 m
        // around and lasts 10 s, every 15 s (was 1.5 m and
        // 4 s, every 20 s).
        private static void Update36()
        {
            int n = Move(ZallarexConfig.Main, "6 - Monsters", "Tornado Shot: tornado radius (m)", 1.5f, 6f)
                + Move(ZallarexConfig.Main, "6 - Monsters", "Tornado Shot: tornado seconds", 4f, 10f)
                + Move(ZallarexConfig.Main, "6 - Monsters", "Tornado Shot: every (s)", 20f, 15f);
            Plugin.Log.LogInfo($"Balance update 36: {n} monster settings moved.");
        }

        // The thirty-seventh rebalance: Ash Pop lasts 5 s, is 5 m around, and
        // blinds up to 85 % (was 2 s, 2.5 m and 75 %).
        private static void Update37()
        {
            int n = Move(ZallarexConfig.Main, "6 - Monsters", "Ash Pop: seconds", 2f, 5f)
                + Move(ZallarexConfig.Main, "6 - Monsters", "Ash Pop: radius (m)", 2.5f, 5f)
                + Move(ZallarexConfig.Main, "6 - Monsters", "Ash Pop: blindness (percent)", 75f, 85f);
            Plugin.Log.LogInfo($"Balance update 37: {n} monster settings moved.");
        }

        // The thirty-eighth rebalance: Overwhelming Heat is 25 m around now
        // (was 15) and blunts 75 % of the frost damage (was 50).
        private static void Update38()
        {
            int n = Move(ZallarexConfig.Main, "6 - Monsters", "Overwhelming Heat: range (m)", 15f, 25f)
                + Move(ZallarexConfig.Main, "6 - Monsters", "Overwhelming Heat: less frost damage (percent)", 50f, 75f);
            Plugin.Log.LogInfo($"Balance update 38: {n} monster settings moved.");
        }

        // The thirty-ninth rebalance: Ash Skin lasts 5 s (was 1.5).
        private static void Update39()
        {
            int n = Move(ZallarexConfig.Main, "6 - Monsters", "Ash Skin: seconds", 1.5f, 5f);
            Plugin.Log.LogInfo($"Balance update 39: {n} monster settings moved.");
        }

        // The fortieth rebalance: Shattered Halo is 5 m around and
        // lasts 10 s (was 2.5 m and 4 s).
        private static void Update40()
        {
            int n = Move(ZallarexConfig.Main, "6 - Monsters", "Shattered Halo: radius (m)", 2.5f, 5f)
                + Move(ZallarexConfig.Main, "6 - Monsters", "Shattered Halo: seconds", 4f, 10f);
            Plugin.Log.LogInfo($"Balance update 40: {n} monster settings moved.");
        }

        // The forty-first rebalance: Boiling Wake is 8 m wide and its steam
        // lasts 15 s (was 4 and 4 s).
        private static void Update41()
        {
            int n = Move(ZallarexConfig.Main, "6 - Monsters", "Boiling Wake: radius (m)", 4f, 8f)
                + Move(ZallarexConfig.Main, "6 - Monsters", "Boiling Wake: seconds", 4f, 15f);
            Plugin.Log.LogInfo($"Balance update 41: {n} monster settings moved.");
        }

        // The forty-second rebalance: boss health per star squared is 0.25 % now (was 1 %).
        private static void Update42()
        {
            int n = Move(ZallarexConfig.Main, "6 - Monsters", "Boss health per star squared (percent)", 1f, 0.25f);
            Plugin.Log.LogInfo($"Balance update 42: {n} monster settings moved.");
        }

        // The forty-third rebalance: the Mythic and Artifact rarities join the boss drop weights, the
        // elite boss extra piece chances, the stats per rarity and the enchanting prices.
        private static void Update43()
        {
            ConfigFile cfg = ZallarexConfig.Main;
            int n = 0;
            // Each new weight list still sums to 100: 30 + 54.5 + 15 + 0.5 here, 5 + 68.5 + 25 +
            // 1.5 for The Queen, 57 + 40 + 2.5 + 0.5 for Fader and Kall, and 30 + 55 + 12 + 3 for
            // the elite boss pieces. A weight list the user retuned doesn't match and gets no
            // Mythic or Artifact.
            n += MoveString(cfg, "20 - Loot", "Rarity weights, bosses: Plains (Yagluth)",
                "Rare:30,Epic:55,Legendary:15", "Rare:30,Epic:54.5,Legendary:15,Mythic:0.5");
            n += MoveString(cfg, "20 - Loot", "Rarity weights, bosses: Mistlands (The Queen)",
                "Rare:5,Epic:70,Legendary:25", "Rare:5,Epic:68.5,Legendary:25,Mythic:1.5");
            n += MoveString(cfg, "20 - Loot", "Rarity weights, bosses: Ashlands and Deep North (Fader, Kall Fimbulbringer)",
                "Epic:60,Legendary:40", "Epic:57,Legendary:40,Mythic:2.5,Artifact:0.5");
            n += MoveString(cfg, "20 - Loot", "Elite boss: extra piece chances at the last tier",
                "Epic:40,Legendary:60", "Epic:30,Legendary:55,Mythic:12,Artifact:3");
            n += MoveString(cfg, "20 - Loot", "Stats per rarity",
                "Uncommon:1,Rare:2,Epic:2-3,Legendary:3", "Uncommon:1,Rare:2,Epic:2-3,Legendary:3,Mythic:3,Artifact:3");
            n += MoveString(cfg, "20 - Loot", "Stat points by rarity (multiplier)",
                "Uncommon:0.7,Rare:1,Epic:1.4,Legendary:1.8", "Uncommon:0.7,Rare:1,Epic:1.4,Legendary:1.8,Mythic:2.4,Artifact:3");
            n += MoveString(cfg, "20 - Loot", "Secondary stats per rarity",
                "Uncommon:2,Rare:2-3,Epic:3-4,Legendary:4-5", "Uncommon:2,Rare:2-3,Epic:3-4,Legendary:4-5,Mythic:4,Artifact:4");
            n += MoveString(cfg, "21 - Enchanting", "Reforge cost",
                "Uncommon:Dust*2,Rare:Essence*2,Epic:Shard*2,Legendary:Gold*2", "Uncommon:Dust*2,Rare:Essence*2,Epic:Shard*2,Legendary:Gold*2,Mythic:Gold*3,Artifact:Gold*4");
            n += MoveString(cfg, "21 - Enchanting", "Disenchant yield",
                "Uncommon:Dust*1,Rare:Essence*1,Epic:Shard*1,Legendary:Gold*1", "Uncommon:Dust*1,Rare:Essence*1,Epic:Shard*1,Legendary:Gold*1,Mythic:Gold*2,Artifact:Gold*3");
            Plugin.Log.LogInfo($"Balance update 43: {n} loot settings moved (Mythic and Artifact).");
        }

        // The forty-fourth rebalance: talent resets now take half the coins (25 per point, was 50).
        private static void Update44()
        {
            int n = MoveInt(ZallarexConfig.Main, "2 - Talents", "Reset cost per point (coins)", 50, 25);
            Plugin.Log.LogInfo($"Balance update 44: {n} talent settings moved.");
        }

        // The forty-fifth rebalance: Arcane Font lasts 15 s with a 180 s cooldown at every level
        // (was 20-40 s and 90-60 s).
        private static void Update45()
        {
            // Both Duration levels end at 15 and both Cooldown levels at 180, so Arcane Font no
            // longer changes with level in files that held the old numbers.
            int n = Move(ZallarexConfig.Mage, "Mage_ArcaneFont", "MIN Lvl Duration", 20f, 15f)
                + Move(ZallarexConfig.Mage, "Mage_ArcaneFont", "MAX Lvl Duration", 40f, 15f)
                + Move(ZallarexConfig.Mage, "Mage_ArcaneFont", "MIN Lvl Cooldown", 90f, 180f)
                + Move(ZallarexConfig.Mage, "Mage_ArcaneFont", "MAX Lvl Cooldown", 60f, 180f);
            Plugin.Log.LogInfo($"Balance update 45: {n} Arcane Font settings moved.");
        }

        // The forty-sixth rebalance: Arc Tether's damage grows 15 % per second (was 50).
        private static void Update46()
        {
            // Update12 moved this from 25 to 50; this step then takes it from 50 to 15, so a file
            // at 25 ends at 15.
            int n = Move(ZallarexConfig.Mage, "Mage_ArcTether", "Damage Growth Per Second (percent)", 50f, 15f);
            Plugin.Log.LogInfo($"Balance update 46: {n} Arc Tether settings moved.");
        }

        // The forty-seventh rebalance: the boss time limit is 30 min now (was 10).
        private static void Update47()
        {
            int n = Move(ZallarexConfig.Main, "23 - Boss rules", "Time limit (minutes)", 10f, 30f);
            Plugin.Log.LogInfo($"Balance update 47: {n} boss settings moved.");
        }

        // The forty-eighth rebalance: Mage spell damage and spell power shares move to new numbers.
        private static void Update48()
        {
            string S(string n) => "Spell power share: " + n + " (percent)";

            ConfigFile mageCfg = ZallarexConfig.Mage;
            int n = 0;
            n += Move(mageCfg, "Mage_Firebolt", "MAX Lvl Fire Damage", 306f, 87f);
            n += Move(mageCfg, "Mage_Meteor", "MAX Lvl Fire Damage", 700f, 490f);
            n += Move(mageCfg, "Mage_FireTornado", "MAX Lvl Fire Damage Per Second", 235f, 67f);
            n += Move(mageCfg, "Mage_FlameWave", "MAX Lvl Fire Damage", 500f, 472f);
            n += Move(mageCfg, "Mage_LightningBolt", "MAX Lvl Lightning Damage", 306f, 117f);
            n += Move(mageCfg, "Mage_Thunderstorm", "MAX Lvl Lightning Damage Per Second", 267f, 102f);
            n += Move(mageCfg, "Mage_Singularity", "MAX Lvl Damage Per Second", 211f, 81f);
            n += Move(mageCfg, "Mage_ChainLightning", "MAX Lvl Strike Damage", 150f, 525f);
            n += Move(mageCfg, "Mage_IceShards", "MAX Lvl Frost Damage Per Shard", 102f, 25f);
            // Frostbite's MIN and MAX levels shared one number before the move and share one after
            // it.
            n += Move(mageCfg, "Mage_Frostbite", "MIN Lvl Frost Damage", 700f, 169f);
            n += Move(mageCfg, "Mage_Frostbite", "MAX Lvl Frost Damage", 700f, 169f);
            n += Move(mageCfg, "Mage_Blizzard", "MAX Lvl Frost Damage Per Second", 160f, 143f);
            n += Move(mageCfg, "Mage_ArcTether", "Lightning Damage Per Second At Start", 250f, 108f);

            ConfigFile mainCfg = ZallarexConfig.Main;
            n += Move(mainCfg, "10 - Spell and attack power", S("Firebolt"), 85f, 24f);
            n += Move(mainCfg, "10 - Spell and attack power", S("Ice Shards (each shard)"), 28.33f, 6.9f);
            n += Move(mainCfg, "10 - Spell and attack power", S("Lightning Bolt"), 85f, 33f);
            n += Move(mainCfg, "10 - Spell and attack power", S("Chain Lightning (each target)"), 50f, 175f);
            n += Move(mainCfg, "10 - Spell and attack power", S("Flame Wave"), 45f, 42.5f);
            n += Move(mainCfg, "10 - Spell and attack power", S("Frostbite (all its seconds together)"), 100f, 24f);
            n += Move(mainCfg, "10 - Spell and attack power", S("Meteor"), 100f, 70f);
            n += Move(mainCfg, "10 - Spell and attack power", S("Thunderstorm (each strike)"), 12f, 4.6f);
            n += Move(mainCfg, "10 - Spell and attack power", S("Arc Tether (each second, growing with its damage)"), 20f, 8.7f);
            n += Move(mainCfg, "10 - Spell and attack power", S("Blizzard (each tick)"), 10f, 8.9f);
            n += Move(mainCfg, "10 - Spell and attack power", S("Fire Tornado (each tick)"), 4f, 1.1f);
            n += Move(mainCfg, "10 - Spell and attack power", S("Singularity (each tick)"), 8f, 3.1f);
            Plugin.Log.LogInfo($"Balance update 48: {n} Mage damage settings moved.");
        }

        // The forty-ninth rebalance, with the critical hit rework: Mage spell damage and spell power
        // shares go up again.
        private static void Update49()
        {
            string S(string n) => "Spell power share: " + n + " (percent)";

            ConfigFile mageCfg = ZallarexConfig.Mage;
            int n = 0;
            // Each `from` here is Update48's `to`. Settings that Update48 moved, or that already
            // held its numbers, move on. A value the user had changed before Update48 still
            // doesn't match and stays.
            n += Move(mageCfg, "Mage_Firebolt", "MAX Lvl Fire Damage", 87f, 103f);
            n += Move(mageCfg, "Mage_Meteor", "MAX Lvl Fire Damage", 490f, 581f);
            n += Move(mageCfg, "Mage_FireTornado", "MAX Lvl Fire Damage Per Second", 67f, 79f);
            n += Move(mageCfg, "Mage_FlameWave", "MAX Lvl Fire Damage", 472f, 560f);
            n += Move(mageCfg, "Mage_LightningBolt", "MAX Lvl Lightning Damage", 117f, 182f);
            n += Move(mageCfg, "Mage_Thunderstorm", "MAX Lvl Lightning Damage Per Second", 102f, 159f);
            n += Move(mageCfg, "Mage_Singularity", "MAX Lvl Damage Per Second", 81f, 126f);
            n += Move(mageCfg, "Mage_ChainLightning", "MAX Lvl Strike Damage", 525f, 816f);
            n += Move(mageCfg, "Mage_IceShards", "MAX Lvl Frost Damage Per Shard", 25f, 38f);
            n += Move(mageCfg, "Mage_Frostbite", "MIN Lvl Frost Damage", 169f, 254f);
            n += Move(mageCfg, "Mage_Frostbite", "MAX Lvl Frost Damage", 169f, 254f);
            n += Move(mageCfg, "Mage_Blizzard", "MAX Lvl Frost Damage Per Second", 143f, 215f);
            n += Move(mageCfg, "Mage_ArcTether", "Lightning Damage Per Second At Start", 108f, 168f);

            ConfigFile mainCfg = ZallarexConfig.Main;
            n += Move(mainCfg, "10 - Spell and attack power", S("Firebolt"), 24f, 28.5f);
            n += Move(mainCfg, "10 - Spell and attack power", S("Ice Shards (each shard)"), 6.9f, 10.4f);
            n += Move(mainCfg, "10 - Spell and attack power", S("Lightning Bolt"), 33f, 51.3f);
            n += Move(mainCfg, "10 - Spell and attack power", S("Chain Lightning (each target)"), 175f, 272.1f);
            n += Move(mainCfg, "10 - Spell and attack power", S("Flame Wave"), 42.5f, 50.4f);
            n += Move(mainCfg, "10 - Spell and attack power", S("Frostbite (all its seconds together)"), 24f, 36.1f);
            n += Move(mainCfg, "10 - Spell and attack power", S("Meteor"), 70f, 83f);
            n += Move(mainCfg, "10 - Spell and attack power", S("Thunderstorm (each strike)"), 4.6f, 7.2f);
            n += Move(mainCfg, "10 - Spell and attack power", S("Arc Tether (each second, growing with its damage)"), 8.7f, 13.5f);
            n += Move(mainCfg, "10 - Spell and attack power", S("Blizzard (each tick)"), 8.9f, 13.4f);
            n += Move(mainCfg, "10 - Spell and attack power", S("Fire Tornado (each tick)"), 1.1f, 1.3f);
            n += Move(mainCfg, "10 - Spell and attack power", S("Singularity (each tick)"), 3.1f, 4.8f);
            Plugin.Log.LogInfo($"Balance update 49: {n} Mage damage settings moved (crit rework).");
        }

        // The fiftieth rebalance: Judgment learns at LVL 2 (was 25) and does 15 strike damage at rank 1 (was 50).
        private static void Update50()
        {
            ConfigFile palFile = PalConfig.File;
            // MoveInt for the level, which is bound as an int, and Move for the damage, which is a
            // float. Both results add into one count.
            int n = MoveInt(palFile, "Paladin_Judgment", "Required Level To Learn", 25, 2)
                + Move(palFile, "Paladin_Judgment", "Strike Damage (Rank 1)", 50f, 15f);
            Plugin.Log.LogInfo($"Balance update 50: {n} Judgment settings moved.");
        }

        // The fifty-first rebalance: Consecration covers 10 m at every rank (was 6-12), the Divine Shield
        // reaches allies 20 m away at rank 1, lasts 15 s and has a 90 s cooldown at full rank, and Avenging
        // Wrath has a single rank worth 25, lasting 15 s, costing 49 Eitr, with a 120 s cooldown.
        private static void Update51()
        {
            ConfigFile palFile = PalConfig.File;
            int n = Move(palFile, "Paladin_Consecration", "Radius (Rank 1)", 6f, 10f)
                + Move(palFile, "Paladin_Consecration", "Radius (Max Rank)", 12f, 10f)
                + Move(palFile, "Paladin_DivineShield", "Ally Range (Rank 1)", 10f, 20f)
                + Move(palFile, "Paladin_DivineShield", "Lasts Up To (Rank 1)", 10f, 15f)
                + Move(palFile, "Paladin_DivineShield", "Lasts Up To (Max Rank)", 20f, 15f)
                + Move(palFile, "Paladin_DivineShield", "Cooldown (Max Rank)", 45f, 90f)
                + MoveInt(palFile, "Paladin_AvengingWrath", "Max Rank", 20, 1)
                + Move(palFile, "Paladin_AvengingWrath", "Damage And Healing (Rank 1)", 15f, 25f)
                + Move(palFile, "Paladin_AvengingWrath", "Damage And Healing (Max Rank)", 40f, 25f)
                + Move(palFile, "Paladin_AvengingWrath", "Duration (Max Rank)", 25f, 15f)
                + Move(palFile, "Paladin_AvengingWrath", "Eitr Cost (Max Rank)", 77f, 49f)
                + Move(palFile, "Paladin_AvengingWrath", "Cooldown (Rank 1)", 180f, 120f);
            Plugin.Log.LogInfo($"Balance update 51: {n} Paladin ability settings moved.");
        }

        // The fifty-second rebalance: Light's Hammer does 200-1100 holy damage plus 150-450 weapon damage
        // (was 120-700 plus 100-300), hits 8 m around at rank 1 (was 4), and its cooldown is 20 s (was 18-9).
        private static void Update52()
        {
            ConfigFile palFile = PalConfig.File;
            int n = Move(palFile, "Paladin_LightsHammer", "Holy Damage (Rank 1)", 120f, 200f)
                + Move(palFile, "Paladin_LightsHammer", "Holy Damage (Max Rank)", 700f, 1100f)
                + Move(palFile, "Paladin_LightsHammer", "Plus Weapon Damage (Rank 1)", 100f, 150f)
                + Move(palFile, "Paladin_LightsHammer", "Plus Weapon Damage (Max Rank)", 300f, 450f)
                + Move(palFile, "Paladin_LightsHammer", "Impact Radius (Rank 1)", 4f, 8f)
                + Move(palFile, "Paladin_LightsHammer", "Cooldown (Rank 1)", 18f, 20f)
                + Move(palFile, "Paladin_LightsHammer", "Cooldown (Max Rank)", 9f, 20f);
            Plugin.Log.LogInfo($"Balance update 52: {n} Light's Hammer settings moved.");
        }

        // The fifty-third rebalance: every aura reaches 30 m at rank 1 (was 20).
        private static void Update53()
        {
            ConfigFile palFile = PalConfig.File;
            int n = Move(palFile, "Paladin_DevotionAura", "Range (Rank 1)", 20f, 30f)
                + Move(palFile, "Paladin_RestorationAura", "Range (Rank 1)", 20f, 30f)
                + Move(palFile, "Paladin_RetributionAura", "Range (Rank 1)", 20f, 30f);
            Plugin.Log.LogInfo($"Balance update 53: {n} aura range settings moved.");
        }

        // The fifty-fourth rebalance: Restoration Aura restores half as much Eitr (0.5-1.5 per second, was 1-3).
        private static void Update54()
        {
            ConfigFile palFile = PalConfig.File;
            int n = Move(palFile, "Paladin_RestorationAura", "Eitr Per Second (Rank 1)", 1f, 0.5f)
                + Move(palFile, "Paladin_RestorationAura", "Eitr Per Second (Max Rank)", 3f, 1.5f);
            Plugin.Log.LogInfo($"Balance update 54: {n} Restoration Aura settings moved.");
        }

        // The fifty-fifth rebalance: Retribution Aura adds 10 holy damage at every rank (was 5-25) and
        // reflects 25 % at every rank (was 10-50).
        private static void Update55()
        {
            ConfigFile palFile = PalConfig.File;
            int n = Move(palFile, "Paladin_RetributionAura", "Bonus Holy Damage (Rank 1)", 5f, 10f)
                + Move(palFile, "Paladin_RetributionAura", "Bonus Holy Damage (Max Rank)", 25f, 10f)
                + Move(palFile, "Paladin_RetributionAura", "Reflected (Rank 1)", 10f, 25f)
                + Move(palFile, "Paladin_RetributionAura", "Reflected (Max Rank)", 50f, 25f);
            Plugin.Log.LogInfo($"Balance update 55: {n} Retribution Aura settings moved.");
        }

        // The fifty-sixth rebalance: Holy Strike has a single rank (was 20) with 200 bonus damage (was
        // 100-300) and heals for 20 (was 10-25).
        private static void Update56()
        {
            ConfigFile palFile = PalConfig.File;
            int n = MoveInt(palFile, "Paladin_HolyStrike", "Max Rank", 20, 1)
                + Move(palFile, "Paladin_HolyStrike", "Bonus Damage (Rank 1)", 100f, 200f)
                + Move(palFile, "Paladin_HolyStrike", "Bonus Damage (Max Rank)", 300f, 200f)
                + Move(palFile, "Paladin_HolyStrike", "Heals You (Rank 1)", 10f, 20f)
                + Move(palFile, "Paladin_HolyStrike", "Heals You (Max Rank)", 25f, 20f);
            Plugin.Log.LogInfo($"Balance update 56: {n} Holy Strike settings moved.");
        }

        // The fifty-seventh rebalance: Holy Light reaches 40 m at rank 1 (was 20).
        private static void Update57()
        {
            int n = Move(PalConfig.File, "Paladin_LayOnHands", "Range (Rank 1)", 20f, 40f);
            Plugin.Log.LogInfo($"Balance update 57: {n} Holy Light setting moved.");
        }

        // The fifty-eighth rebalance: Holy Shield's strike back is 7-85 holy damage (was 20-250) with a 20 % spell power share (was 60 %).
        private static void Update58()
        {
            int n = Move(PalConfig.File, "Paladin_HolyShield", "Holy Damage (Rank 1)", 20f, 7f)
                + Move(PalConfig.File, "Paladin_HolyShield", "Holy Damage (Max Rank)", 250f, 85f)
                + Move(ZallarexConfig.Main, "10 - Spell and attack power", "Spell power share: Holy Shield (strike back) (percent)", 60f, 20f);
            Plugin.Log.LogInfo($"Balance update 58: {n} Holy Shield settings moved.");
        }

        // The fifty-ninth rebalance: Hammer of Justice is 8-56 damage (was 30-225) with a 30 s cooldown at full rank (was 15 s) and a 15 % spell power share (was 60 %).
        private static void Update59()
        {
            ConfigFile palFile = PalConfig.File;
            int n = Move(palFile, "Paladin_HammerOfJustice", "Damage (Rank 1)", 30f, 8f)
                + Move(palFile, "Paladin_HammerOfJustice", "Damage (Max Rank)", 225f, 56f)
                + Move(palFile, "Paladin_HammerOfJustice", "Cooldown (Max Rank)", 15f, 30f)
                + Move(ZallarexConfig.Main, "10 - Spell and attack power", "Spell power share: Hammer of Justice (percent)", 60f, 15f);
            Plugin.Log.LogInfo($"Balance update 59: {n} Hammer of Justice settings moved.");
        }

        // The sixtieth rebalance: Divine Glory's full-rank cooldown is 20 s (was 12) and it costs 60 % of a gearless Paladin pool (was 40 %).
        private static void Update60()
        {
            int n = Move(PalConfig.File, "Paladin_DivineGlory", "Cooldown (Max Rank)", 12f, 20f)
                + Move(PalConfig.File, "Paladin_DivineGlory", "Eitr Cost (percent of a gearless Paladin pool)", 40f, 60f);
            Plugin.Log.LogInfo($"Balance update 60: {n} Divine Glory settings moved.");
        }

        // The sixty-first rebalance: Divine Intervention learns at LVL 40 (was 60) with a single rank (was 20); at rank 1 it protects for 15 s (was 8), saves at 50 (was 20), reaches 30 m (was 20), costs 96 Eitr (was 64) and has a 300 s cooldown (was 600).
        private static void Update61()
        {
            ConfigFile palFile = PalConfig.File;
            int n = MoveInt(palFile, "Paladin_DivineIntervention", "Required Level To Learn", 60, 40)
                + MoveInt(palFile, "Paladin_DivineIntervention", "Max Rank", 20, 1)
                + Move(palFile, "Paladin_DivineIntervention", "Protection Lasts (Rank 1)", 8f, 15f)
                + Move(palFile, "Paladin_DivineIntervention", "Saved At (Rank 1)", 20f, 50f)
                + Move(palFile, "Paladin_DivineIntervention", "Range (Rank 1)", 20f, 30f)
                + Move(palFile, "Paladin_DivineIntervention", "Eitr Cost (Rank 1)", 64f, 96f)
                + Move(palFile, "Paladin_DivineIntervention", "Cooldown (Rank 1)", 600f, 300f);
            Plugin.Log.LogInfo($"Balance update 61: {n} Divine Intervention settings moved.");
        }

        // The sixty-second rebalance: Blessing of Recovery heals and restores Eitr half as much (heal 0.5-1, was 1-2; Eitr 0.25-1 per second, was 0.5-2).
        private static void Update62()
        {
            ConfigFile palFile = PalConfig.File;
            int n = Move(palFile, "Paladin_BlessingOfRecovery", "Heal (Rank 1)", 1f, 0.5f)
                + Move(palFile, "Paladin_BlessingOfRecovery", "Heal (Max Rank)", 2f, 1f)
                + Move(palFile, "Paladin_BlessingOfRecovery", "Eitr Per Second (Rank 1)", 0.5f, 0.25f)
                + Move(palFile, "Paladin_BlessingOfRecovery", "Eitr Per Second (Max Rank)", 2f, 1f);
            Plugin.Log.LogInfo($"Balance update 62: {n} Blessing of Recovery settings moved.");
        }

        // The sixty-third rebalance: Blessing of Conquest adds 10 melee attack damage at every rank (was 20).
        private static void Update63()
        {
            ConfigFile palFile = PalConfig.File;
            int n = Move(palFile, "Paladin_BlessingOfConquest", "Melee Attack Damage (Rank 1)", 20f, 10f)
                + Move(palFile, "Paladin_BlessingOfConquest", "Melee Attack Damage (Max Rank)", 20f, 10f);
            Plugin.Log.LogInfo($"Balance update 63: {n} Blessing of Conquest settings moved.");
        }

        // The sixty-fourth rebalance: the Divine Shield absorbs 300 at full rank (was 600).
        private static void Update64()
        {
            int n = Move(PalConfig.File, "Paladin_DivineShield", "Absorbs (Max Rank)", 600f, 300f);
            Plugin.Log.LogInfo($"Balance update 64: {n} Divine Shield setting moved.");
        }

        // The sixty-fifth rebalance: Holy Fortitude gives 8-24 Constitution (was 5-15).
        private static void Update65()
        {
            ConfigFile palFile = PalConfig.File;
            int n = Move(palFile, "Paladin_HolyFortitude", "Constitution (Rank 1)", 5f, 8f)
                + Move(palFile, "Paladin_HolyFortitude", "Constitution (Max Rank)", 15f, 24f);
            Plugin.Log.LogInfo($"Balance update 65: {n} Holy Fortitude settings moved.");
        }

        // The sixty-sixth rebalance: Devout Mind gives 8-24 Intellect (was 2-6).
        private static void Update66()
        {
            ConfigFile palFile = PalConfig.File;
            int n = Move(palFile, "Paladin_DevoutMind", "Intellect (Rank 1)", 2f, 8f)
                + Move(palFile, "Paladin_DevoutMind", "Intellect (Max Rank)", 6f, 24f);
            Plugin.Log.LogInfo($"Balance update 66: {n} Devout Mind settings moved.");
        }

        // The sixty-seventh rebalance: Blessed Weapons adds 8-24 bonus damage (was 13.33-40).
        private static void Update67()
        {
            ConfigFile palFile = PalConfig.File;
            int n = Move(palFile, "Paladin_BlessedWeapons", "Bonus Damage (Rank 1)", 13.33f, 8f)
                + Move(palFile, "Paladin_BlessedWeapons", "Bonus Damage (Max Rank)", 40f, 24f);
            Plugin.Log.LogInfo($"Balance update 67: {n} Blessed Weapons settings moved.");
        }

        // The sixty-eighth rebalance: Shield of Faith gives 6.67-20 block power (was 20-60), 5-15 % less stamina per block (was 13.33-40), and a 0.2733-0.32 s parry window (was 0.3-0.45).
        private static void Update68()
        {
            ConfigFile palFile = PalConfig.File;
            int n = Move(palFile, "Paladin_ShieldOfFaith", "Block Power (Rank 1)", 20f, 6.67f)
                + Move(palFile, "Paladin_ShieldOfFaith", "Block Power (Max Rank)", 60f, 20f)
                + Move(palFile, "Paladin_ShieldOfFaith", "Less Stamina Per Block (Rank 1)", 13.33f, 5f)
                + Move(palFile, "Paladin_ShieldOfFaith", "Less Stamina Per Block (Max Rank)", 40f, 15f)
                + Move(palFile, "Paladin_ShieldOfFaith", "Parry Window (Rank 1)", 0.3f, 0.2733f)
                + Move(palFile, "Paladin_ShieldOfFaith", "Parry Window (Max Rank)", 0.45f, 0.32f);
            Plugin.Log.LogInfo($"Balance update 68: {n} Shield of Faith settings moved.");
        }

        // The sixty-ninth rebalance: Holy Light heals 7.5-75 (was 15-150) and Divine Glory 20-150 (was 40-300), both with a 75 % spell power share (was 100 %).
        private static void Update69()
        {
            ConfigFile palFile = PalConfig.File;
            int n = Move(palFile, "Paladin_LayOnHands", "Heal (Rank 1)", 15f, 7.5f)
                + Move(palFile, "Paladin_LayOnHands", "Heal (Max Rank)", 150f, 75f)
                + Move(palFile, "Paladin_DivineGlory", "Heal (Rank 1)", 40f, 20f)
                + Move(palFile, "Paladin_DivineGlory", "Heal (Max Rank)", 300f, 150f)
                + Move(ZallarexConfig.Main, "10 - Spell and attack power", "Spell power share: Holy Light (heal) (percent)", 100f, 75f)
                + Move(ZallarexConfig.Main, "10 - Spell and attack power", "Spell power share: Divine Glory (heal) (percent)", 100f, 75f);
            Plugin.Log.LogInfo($"Balance update 69: {n} Holy Light and Divine Glory settings moved.");
        }

        // The seventieth rebalance: Healing Light gives 5-15 % more healing (was 20-60).
        private static void Update70()
        {
            ConfigFile palFile = PalConfig.File;
            int n = Move(palFile, "Paladin_HealingLight", "Healing (Rank 1)", 20f, 5f)
                + Move(palFile, "Paladin_HealingLight", "Healing (Max Rank)", 60f, 15f);
            Plugin.Log.LogInfo($"Balance update 70: {n} Healing Light settings moved.");
        }

        // The seventy-first rebalance: undead take 10-30 % more damage from Undead Bane (was 25-50 %).
        private static void Update71()
        {
            ConfigFile palFile = PalConfig.File;
            int n = Move(palFile, "Paladin_UndeadBane", "Damage vs Undead (Rank 1)", 25f, 10f)
                + Move(palFile, "Paladin_UndeadBane", "Damage vs Undead (Max Rank)", 50f, 30f);
            Plugin.Log.LogInfo($"Balance update 71: {n} Undead Bane settings moved.");
        }

        // The seventy-second rebalance: Aura Mastery's aura strength is 16.67-50 (was 33.33-100).
        private static void Update72()
        {
            ConfigFile palFile = PalConfig.File;
            int n = Move(palFile, "Paladin_AuraMastery", "Aura Strength (Rank 1)", 33.33f, 16.67f)
                + Move(palFile, "Paladin_AuraMastery", "Aura Strength (Max Rank)", 100f, 50f);
            Plugin.Log.LogInfo($"Balance update 72: {n} Aura Mastery settings moved.");
        }

        // The seventy-third rebalance: the Conviction bar moves to X -32 and Y 604 (was 0 and 300) and shrinks to 70 % of its old size.
        private static void Update73()
        {
            // Each of X, Y and scale is matched on its own, so a bar the user moved by hand keeps
            // that position while an untouched scale still drops to 0.7.
            int n = Move(ZallarexConfig.Main, "3 - Hotbar position", "Conviction bar X", 0f, -32f)
                + Move(ZallarexConfig.Main, "3 - Hotbar position", "Conviction bar Y", 300f, 604f)
                + Move(ZallarexConfig.Main, "3 - Hotbar position", "Conviction bar scale", 1f, 0.7f);
            Plugin.Log.LogInfo($"Balance update 73: {n} Conviction bar settings moved.");
        }

        // The seventy-fourth rebalance: Light's Hammer's cooldown is 30 s at every rank (was 20).
        private static void Update74()
        {
            ConfigFile palFile = PalConfig.File;
            int n = Move(palFile, "Paladin_LightsHammer", "Cooldown (Rank 1)", 20f, 30f)
                + Move(palFile, "Paladin_LightsHammer", "Cooldown (Max Rank)", 20f, 30f);
            Plugin.Log.LogInfo($"Balance update 74: {n} Light's Hammer settings moved.");
        }

        // The seventy-fifth rebalance: Holy Light costs 50 % of a gearless Paladin pool (was 30 %).
        private static void Update75()
        {
            int n = Move(PalConfig.File, "Paladin_LayOnHands", "Eitr Cost (percent of a gearless Paladin pool)", 30f, 50f);
            Plugin.Log.LogInfo($"Balance update 75: {n} Holy Light settings moved.");
        }

        // The seventy-sixth rebalance: Final Verdict's cooldown is 180 s at every rank (was 240).
        private static void Update76()
        {
            ConfigFile palFile = PalConfig.File;
            int n = Move(palFile, "Paladin_FallingSword", "Cooldown (Rank 1)", 240f, 180f)
                + Move(palFile, "Paladin_FallingSword", "Cooldown (Max Rank)", 240f, 180f);
            Plugin.Log.LogInfo($"Balance update 76: {n} Final Verdict settings moved.");
        }

        // The seventy-seventh rebalance: Judgment Blade is 425 weapon damage at every rank (was 250).
        private static void Update77()
        {
            ConfigFile palFile = PalConfig.File;
            int n = Move(palFile, "Paladin_JudgmentBlade", "Weapon Damage (Rank 1)", 250f, 425f)
                + Move(palFile, "Paladin_JudgmentBlade", "Weapon Damage (Max Rank)", 250f, 425f);
            Plugin.Log.LogInfo($"Balance update 77: {n} Judgment Blade settings moved.");
        }

        // The seventy-eighth rebalance: Ashen Wake is 150 holy damage plus 450 weapon damage at every rank
        // (was 60 plus 150).
        private static void Update78()
        {
            ConfigFile palFile = PalConfig.File;
            int n = Move(palFile, "Paladin_HolyWake", "Holy Damage (Rank 1)", 60f, 150f)
                + Move(palFile, "Paladin_HolyWake", "Holy Damage (Max Rank)", 60f, 150f)
                + Move(palFile, "Paladin_HolyWake", "Plus Weapon Damage (Rank 1)", 150f, 450f)
                + Move(palFile, "Paladin_HolyWake", "Plus Weapon Damage (Max Rank)", 150f, 450f);
            Plugin.Log.LogInfo($"Balance update 78: {n} Ashen Wake settings moved.");
        }

        private static int MoveString(ConfigFile cfg, string section, string key, string from, string to)
        {
            // The match is exact and case-sensitive on the whole string. A list the user
            // reordered, respaced or added a name to stays as it is and counts 0. With an empty
            // `from`, only an empty list is filled.
            if (cfg == null || !cfg.TryGetEntry(section, key, out ConfigEntry<string> entry) || entry.Value != from) return 0;
            entry.Value = to;
            return 1;
        }

        private static int MoveInt(ConfigFile cfg, string section, string key, int from, int to)
        {
            // Same rule as Move, for entries bound as int, compared exactly.
            if (cfg == null || !cfg.TryGetEntry(section, key, out ConfigEntry<int> entry) || entry.Value != from) return 0;
            entry.Value = to;
            return 1;
        }

        // Sets an old setting to its new number, but only if it still has
        // the old number; returns how many it moved.
        private static int Move(ConfigFile cfg, string section, string key, float from, float to)
        {
            // Returns 0 if the file is null or the key isn't bound in it as a float. TryGetEntry
            // only sees entries that have already been bound, so a setting not yet bound when
            // UpdateOldSettings runs is skipped. The version still moves past that step, so it is
            // never retried.
            if (cfg == null || !cfg.TryGetEntry(section, key, out ConfigEntry<float> entry)) return 0;
            // Approximately is used instead of == because a float read back from the settings text
            // can differ from the literal in its last bits (16.67, 0.2733). Its tolerance is
            // relative to the size of the numbers, so a value a hair off the old number also
            // counts as that number.
            if (!Mathf.Approximately(entry.Value, from)) return 0;
            entry.Value = to;
            return 1;
        }
    }
}
