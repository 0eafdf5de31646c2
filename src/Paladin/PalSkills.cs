/*
 * Builds the Paladin skill catalogue once: Define constructs each PalSkill with its text and
 * chained Stat, CostCd, CostPool and FromTalent calls, Add records it in the ordered All list and
 * the id map, and the static fields keep direct handles to the same objects. Get then finds a
 * skill by its id string. Before Define runs every handle is null, All is empty and Get returns
 * null; later calls to Define change nothing. Several ids match the SkillId keys the Paladin
 * status effects use to fetch their icons.
 */
using System.Collections.Generic;
using System.Linq;

namespace ZallaRex.Paladin
{
    public static class PalSkills
    {
        /// <summary>
        /// Each is assigned exactly once by Define, in a different order from this list, and stays
        /// null until then; Define fills all 34, so All and ById hold the same 34 objects.
        /// </summary>
        public static PalSkill HolyShield, HolyStrike, LayOnHands, Consecration, DivineShield,
            Devotion, Hammer, Restoration, Judgment, Retribution,
            Avenger, Wrath, Intervention, HolyLance, LightsHammer,
            Recovery, Vitality, Conquest, Glory,
            Protection, Beacon, JudgmentBlade, FallingSword, HolyWake,
            Fortitude, DevoutMind, ShieldOfFaith, Blessed, UndeadBane, HealingLight, Searing, AuraMastery, HolyPower, Vengeance;

        /// <summary>
        /// Order follows the Add calls in Define, so HolyStrike comes first though HolyShield is
        /// declared first, and Vengeance is last.
        /// </summary>
        public static readonly List<PalSkill> All = new List<PalSkill>();
        /// <summary>
        /// Same objects as All, keyed by each skill's Id and read through Get.
        /// </summary>
        private static readonly Dictionary<string, PalSkill> ById = new Dictionary<string, PalSkill>();

        /// <summary>
        /// Returns null for an unknown id and before Define; a null id makes TryGetValue throw
        /// ArgumentNullException. Lookups are case-sensitive, so paladin_judgment finds nothing.
        /// </summary>
        public static PalSkill Get(string id)
        {
            if (!ById.TryGetValue(id, out PalSkill s)) return null;
            return s;
        }

        /// <summary>
        /// Returns the same skill so Define can store it and assign the field in one expression. A
        /// repeated id would replace the earlier map entry while both stayed in All; the ids in
        /// Define are distinct.
        /// </summary>
        private static PalSkill Add(PalSkill s)
        {
            All.Add(s);
            ById[s.Id] = s;
            return s;
        }

        // Definitions only. Nothing here depends on the config file, so it can run before the config has been built.
        internal static void Define()
        {
            // Any entry in All ends a second call, so nothing is added twice. If a constructor or
            // chained call throws partway, the entries already added keep this guard closed and
            // the rest stay undefined.
            if (All.Count > 0) return;

            // Added first, so it heads All. The id matches SE_PAL_HolyStrike's SkillId, the key
            // that effect uses for its icon. Of its two Stats only heal passes a trailing number.
            HolyStrike       = Add(new PalSkill("Paladin_HolyStrike",      "Holy Strike",       "Empower your weapon with holy light. Your next melee hit deals bonus holy damage, which armor and resistances don't reduce and undead are weak to, and heals you for part of it.", "Melee Empower, Holy Damage, Self Heal", false, false, 1, 1, "paladin_holy_strike.png", "MaceSilver", "SwordSilver", "MaceIron")
                .Stat("bonus", "Bonus Damage", "% of weapon damage", 200f, 200f)
                .Stat("heal", "Heals You", "% of the bonus", 20f, 20f, 1)
                .CostCd(20f, 35f, 8f, 8f).CostPool(20f));

            // Field LayOnHands, id Paladin_LayOnHands and display name Holy Light differ; Get
            // works only with the id string, so changing the display text leaves lookups intact.
            LayOnHands       = Add(new PalSkill("Paladin_LayOnHands",      "Holy Light",      "Heal the ally under your crosshair, or yourself if no ally is targeted, with holy light: a flat amount that grows with rank, plus a share of your spell power. No cooldown beyond the global cooldown.", "Heal, Targeted Ally", false, false, 3, "paladin_lay_on_hands.png", "MeadHealthMajor", "MeadHealthMedium", "Honey")
                .Stat("heal", "Heal", " health (plus spell power)", 7.5f, 75f)
                .Stat("range", "Range", " m", 40f, 40f)
                .CostCd(40f, 80f, 0, 0).CostPool(50f));

            // The id matches SE_PAL_HolyShield's icon key. That effect's tooltip reads its block
            // bonus from PalConfig.HolyShieldBlock, not from this text, so the 30% written here
            // and the config value can differ.
            HolyShield       = Add(new PalSkill("Paladin_HolyShield",      "Holy Shield",       "Fill your shield with holy light. The next 4 attacks you block strike the attacker with holy damage: a flat amount that grows with rank, plus a share of your spell power. A parry strikes twice as hard. While it lasts your shield blocks 30% harder. Needs a shield.", "Shield Empower, Holy Damage, Retaliation", false, false, 4, "paladin_holy_shield.png", "ShieldBronzeBuckler", "ShieldWood", "ShieldBanded")
                .Stat("damage", "Holy Damage", "", 7f, 85f)
                .CostCd(15f, 15f, 10f, 10f).CostPool(15f));

            // Six Stats, the most of any entry; chop and tier pass a trailing 0 while the other
            // four pass 1.
            Consecration     = Add(new PalSkill("Paladin_Consecration",    "Consecration",      "Bless the ground around you. Enemies standing on it take holy damage every second; allies on it heal every second. The holy fire also fells trees and breaks rocks and ore on it; higher ranks cut tougher trees and mine harder ore.", "AoE, Holy Damage, Heal Over Time", false, false, 5, "paladin_consecration.png", "SurtlingCore", "Thunderstone", "Torch")
                .Stat("dps", "Holy Damage", " per second", 15f, 120f, 1)
                .Stat("heal", "Ally Healing", " health per second (plus spell power)", 2f, 16f, 1)
                .Stat("radius", "Radius", " m", 10f, 10f, 1)
                .Stat("duration", "Duration", "s", 10f, 10f, 1)
                .Stat("chop", "Chop And Mine Damage", " per second", 20f, 150f, 0)
                .Stat("tier", "Tool Tier", "", 1f, 5f, 0)
                .CostCd(50f, 90f, 10f, 10f).CostPool(25f));

            // Stat calls may omit the last number, as absorb does here, while range and duration
            // pass 1.
            DivineShield     = Add(new PalSkill("Paladin_DivineShield",    "Divine Shield",     "A golden bubble shields you and nearby allies, absorbing damage until it breaks. It absorbs more with your spell power.", "Shield, Affects Party Members Nearby", false, false, 8, "paladin_divine_shield.png", "StaffShield", "ShieldSilver", "ShieldBanded")
                .Stat("absorb", "Absorbs", " damage", 50f, 300f)
                .Stat("range", "Ally Range", " m", 20f, 20f, 1)
                .Stat("duration", "Lasts Up To", "s", 15f, 15f, 1)
                .CostCd(26f, 64f, 90f, 90f).CostPool(40f));

            // One of three entries, with Restoration and Retribution, whose second flag is true,
            // all three described as toggled auras. SE_PAL_Devotion reads armor in tenths, so a
            // bonus of 5 arrives there as a level of 50.
            Devotion         = Add(new PalSkill("Paladin_DevotionAura",    "Devotion Aura",     "Aura (toggle): you and nearby allies gain armor. Only one aura can be active at a time.", "Aura, Armor, Affects Party Members Nearby", false, true, 10, "paladin_devotion_aura.png", "ShieldSilver", "ArmorPaddedCuirass", "ShieldIronSquare")
                .Stat("armor", "Armor Bonus", "", 5f, 40f, 1)
                .Stat("range", "Range", " m", 30f, 30f, 1)
                .CostCd(13f, 19f, 5f, 5f).CostPool(20f));

            // Stat keys such as damage repeat across skills, so each key is unique only within its
            // own PalSkill.
            Hammer           = Add(new PalSkill("Paladin_HammerOfJustice", "Hammer of Justice",  "Call down a hammer of pure light on the enemy you target. It slams onto them for holy damage and stuns them. Bosses are staggered instead.", "Targeted, Stun, Holy Damage", false, false, 14, "paladin_hammer_of_justice.png", "SledgeIron", "MaceIron", "SledgeStagbreaker")
                .Stat("damage", "Damage", "", 8f, 56f)
                .Stat("stun", "Stun", "s", 3f, 3f, 1)
                .CostCd(16f, 38f, 30f, 30f).CostPool(30f));

            // CostCd gets the int literal 45, which C# converts to float implicitly; its last two
            // numbers, 20 and 10, are the only unequal pair among all the CostCd calls.
            HolyLance        = Add(new PalSkill("Paladin_HolyLance",       "Holy Lance",        "The Light lifts you on golden wings, a lance of radiance in your hands. Hold to aim, release to rise into the air and dive at the marked spot, bursting with holy damage where you land and staggering enemies. Right-click while aiming to cancel.", "Targeted, Movement, Holy Damage, Area, Stagger", false, false, 18, "paladin_holy_lance.png", "AtgeirBlackmetal", "AtgeirIron", "Feathers")
                .Stat("range", "Range", " m", 15f, 50f)
                .Stat("radius", "Landing Radius", " m", 5f, 15f, 1)
                .Stat("damage", "Holy Damage", "", 50f, 350f)
                .CostCd(19f, 45, 20f, 10f).CostPool(35f));

            // SE_PAL_Restoration.Pack keeps two decimals of the heal percent and one of the Eitr
            // rate: heal 1.2 and Eitr 1.5 pack to 120015, which its SetLevel splits back into 1.2
            // and 1.5.
            Restoration      = Add(new PalSkill("Paladin_RestorationAura", "Restoration Aura", "Aura (toggle): you and nearby allies heal a share of max Health and restore some Eitr every second, even right after casting.", "Aura, Heal Over Time, Eitr Over Time, Affects Party Members Nearby", false, true, 20, "paladin_restoration_aura.png", "MeadHealthLingering", "MeadEitrLingering", "MeadHealthMedium")
                .Stat("heal", "Heal", "% of max Health per second", 0.2f, 1.2f, 2)
                .Stat("eitr", "Eitr Per Second", "", 0.5f, 1.5f, 1)
                .Stat("range", "Range", " m", 30f, 30f, 1)
                .CostCd(15f, 19f, 5f, 5f).CostPool(20f));

            // Its integer is 2, lower than the entries before it; All keeps the Add order and does
            // not sort by that number.
            Judgment         = Add(new PalSkill("Paladin_Judgment",        "Judgment",          "Strike the enemy under your crosshair with holy damage and mark it: the strike adds a share of your attack power or spell power, whichever is higher. While marked it takes extra damage: the full amount from your hits (the strike already counts) and half of it from everyone else's. Every player who hits it heals: Judgment's base heal plus a share of your spell power. Weapon hits and direct spell hits count; a damage-over-time spell only heals on its first hit.", "Holy Damage, Debuff, Damage Taken, Heal On Hit", false, false, 2, "paladin_judgment.png", "Crystal", "TrophyEikthyr", "Thunderstone")
                .Stat("damage", "Strike Damage", " (plus attack or spell power)", 15f, 300f)
                .Stat("taken", "Extra Damage Taken", "%", 10f, 35f, 1)
                .Stat("heal", "Heal On Hit", " (plus spell power)", 5f, 20f, 1)
                .CostCd(30f, 50f, 10f, 10f).CostPool(20f));

            // SE_PAL_Retribution.Pack stores each value in tenths: bonus 10 and reflect 25 pack to
            // 1000250, which unpacks as 100 / 10 = 10 and 250 / 10 = 25.
            Retribution      = Add(new PalSkill("Paladin_RetributionAura", "Retribution Aura",  "Aura (toggle): you and nearby allies add holy damage to every hit, and enemies that hit you take holy damage back.", "Aura, Holy Damage, Reflect, Affects Party Members Nearby", false, true, 30, "paladin_retribution_aura.png", "ShieldSerpentscale", "ShieldBlackmetal", "SwordBlackmetal")
                .Stat("bonus", "Bonus Holy Damage", "% of each hit", 10f, 10f, 1)
                .Stat("reflect", "Reflected", "% of damage taken", 25f, 25f, 1)
                .Stat("range", "Range", " m", 30f, 30f, 1)
                .CostCd(16f, 19f, 5f, 5f).CostPool(20f));

            // The id carries no apostrophe, unlike the display name Light's Hammer; lookups and
            // icons use the id.
            LightsHammer     = Add(new PalSkill("Paladin_LightsHammer",    "Light's Hammer",    "Wrap your weapon in holy light and bring a great hammer of radiance crashing down in front of you, blasting everything around the point of impact with holy damage plus a share of your weapon's damage. Staggers and knocks enemies back. You stand still for the short swing.", "Melee, Holy Damage, Area, Stagger, Knockback", false, false, 35, "paladin_lights_hammer.png", "SledgeIron", "MaceSilver", "SledgeDemolisher")
                .Stat("flat", "Holy Damage", "", 200f, 1100f)
                .Stat("weapon", "Plus Weapon Damage", "%", 150f, 450f)
                .Stat("radius", "Impact Radius", " m", 8f, 8f, 1)
                .CostCd(25f, 51f, 30f, 30f).CostPool(35f));

            // The id is Paladin_AvengersShield while the field is Avenger; both name the same
            // object, and Get needs the full id.
            Avenger          = Add(new PalSkill("Paladin_AvengersShield",  "Avenger's Shield",  "Hurl your shield where you aim. If it hits an enemy it bounces between nearby enemies, dealing holy damage plus your shield's block power as blunt damage, and staggers each one, then returns to you. Needs a shield.", "Bouncing, Stagger, Needs Shield", false, false, 40, "paladin_avengers_shield.png", "ShieldBlackmetal", "ShieldSilver", "ShieldBronzeBuckler")
                .Stat("damage", "Damage Per Enemy", " (+ block power)", 60f, 400f)
                .CostCd(50f, 90f, 8f, 8f).CostPool(30f));

            // The id is the key SE_PAL_Wrath uses for its icon. Passing power 25 through
            // SE_PAL_Wrath.Pack with holy 0 gives 25000, so that effect's tooltip omits the holy
            // line.
            Wrath            = Add(new PalSkill("Paladin_AvengingWrath",   "Avenging Wrath",    "Golden wings of light: you deal more damage, heal more and can't be staggered.", "Buff, Damage, Healing, Stagger Immune", false, false, 50, 1, "paladin_avenging_wrath.png", "Feathers", "TrophyEikthyr", "YmirRemains")
                .Stat("power", "Damage And Healing", "%", 25f, 25f, 1)
                .Stat("duration", "Duration", "s", 15f, 15f, 1)
                .CostCd(49f, 49f, 120f, 120f).CostPool(40f));

            // SE_PAL_Intervention takes the saved percent as a whole-number level, so 50 arrives
            // as 50; passing the 15-second duration as skillLevel makes its halo message send 15.
            Intervention     = Add(new PalSkill("Paladin_DivineIntervention","Divine Intervention","You and nearby allies can't die for a while: the first blow that would kill each of you leaves them alive instead.", "Ultimate, Cheat Death, Affects Party Members Nearby", false, false, 40, 1, "paladin_divine_intervention.png", "YggdrasilPorridge", "MeadTasty", "TrophyFader")
                .Stat("duration", "Protection Lasts", "s", 15f, 15f, 1)
                .Stat("saved", "Saved At", "% of max Health", 50f, 50f, 1)
                .Stat("range", "Range", " m", 30f, 30f, 1)
                .CostCd(96f, 96f, 300f, 300f).CostPool(40f));

            // First of five entries ending in FromTalent; their tags name a talent, P_ names going
            // with Class Tree Talent and PC_ names with Inquisitor Talent. SE_PAL_Protection reads
            // the reduction as a whole percent, so 20 arrives as 20.
            Protection       = Add(new PalSkill("Paladin_DivineProtection","Divine Protection","Holy light hardens around you: for a short while you take less damage from every source.", "Self Buff, Damage Reduction, Class Tree Talent", false, false, 40, 1, "paladin_divine_protection.png", "ShieldSilver", "ShieldBanded")
                .Stat("reduction", "Less Damage Taken", "%", 20f, 20f)
                .Stat("duration", "Lasts", "s", 10f, 10f)
                .CostCd(18f, 18f, 60f, 60f).CostPool(20f).FromTalent("P_DivineProtection"));

            // SE_PAL_Beacon takes skillLevel straight into m_ttl as seconds, so this 30-minute
            // duration needs 1800 there; its share of 15 arrives as the level.
            Beacon           = Add(new PalSkill("Paladin_BeaconOfLight",   "Beacon of Light",   "Place a Beacon of Light on the ally under your crosshair, or on yourself if no ally is targeted. While it lasts, the Beacon receives a share of the healing you do to everyone else (overhealing counts) while it is within range of you; out of range the Beacon stays but gets nothing. One Beacon at a time: casting it again moves it.", "Targeted Ally, Heal, Class Tree Talent", false, false, 45, 1, "paladin_beacon_of_light.png", "MeadHealthMajor", "Crystal")
                .Stat("share", "Beacon Receives", "% of your other healing", 15f, 15f)
                .Stat("duration", "Lasts", " min", 30f, 30f)
                .Stat("range", "Range", " m", 40f, 40f)
                .CostCd(9f, 9f, 10f, 10f).CostPool(10f).FromTalent("P_Beacon"));

            // Its tags name Inquisitor Talent and FromTalent gets a PC_ name, like FallingSword
            // and HolyWake after it.
            JudgmentBlade    = Add(new PalSkill("Paladin_JudgmentBlade",   "Judgment Blade",    "A holy sword strikes up from the ground beneath the enemy under your crosshair, dealing holy damage: its base, a share of your weapon's damage and a share of your spell power. It gives you 1 Conviction.", "Targeted, Holy Damage, Builds Conviction, Inquisitor Talent", false, false, 15, 1, "paladin_judgment_blade.png", "SwordSilver", "SwordIron")
                .Stat("damage", "Holy Damage", " (plus weapon and spell power)", 40f, 40f)
                .Stat("weapon", "Weapon Damage", "%", 425f, 425f)
                .Stat("range", "Range", " m", 10f, 10f)
                .Stat("conviction", "Conviction Gained", "", 1f, 1f)
                .CostCd(12f, 12f, 12f, 12f).CostPool(10f).FromTalent("PC_JudgmentBlade"));

            // Field and id say FallingSword, while the display name and icon file say Final
            // Verdict; code lookups must use Paladin_FallingSword.
            FallingSword     = Add(new PalSkill("Paladin_FallingSword",    "Final Verdict",    "A great sword of light appears high above the enemy under your crosshair and slowly sinks toward it. It strikes for a share of your weapon's damage plus a share of all the damage you deal while it falls, to any enemy, as holy damage. The moment that would be enough to kill the enemy, it slams down at once to execute it. If the enemy is gone, it falls on the nearest enemy where it was.", "Targeted, Holy Damage, Inquisitor Talent", false, false, 45, 1, "paladin_final_verdict.png", "THSwordKrom", "SwordSilver")
                .Stat("weapon", "Base Damage", "% of your weapon's damage", 250f, 250f)
                .Stat("share", "Stores", "% of the damage you deal", 25f, 25f)
                .Stat("duration", "Falls Over", "s", 8f, 8f)
                .Stat("range", "Range", " m", 40f, 40f)
                .CostCd(20f, 20f, 180f, 180f).CostPool(15f).FromTalent("PC_FallingSword"));

            // Same split as FallingSword: id Paladin_HolyWake, shown as Ashen Wake, talent
            // PC_AshenWake. Of its five Stats only stun passes a trailing number.
            HolyWake         = Add(new PalSkill("Paladin_HolyWake",        "Ashen Wake",      "Sweep your weapon and send a wave of holy fire rolling out in a wide cone in front of you. It rises as it goes, catching low flyers. Every enemy it reaches takes holy damage (its base, a share of your weapon's damage and of your spell power) and burns with Holy Fire if you have Searing Light. Undead are stunned; everything else is staggered.", "Area, Cone, Holy Damage, Stun Undead, Stagger, Needs Melee Weapon, Inquisitor Talent", false, false, 45, 1, "paladin_ashen_wake.png", "SwordSilver", "SurtlingCore")
                .Stat("damage", "Holy Damage", " (plus weapon and spell power)", 150f, 150f)
                .Stat("weapon", "Plus Weapon Damage", "%", 450f, 450f)
                .Stat("range", "Cone Length", " m", 20f, 20f)
                .Stat("height", "Reaches Up To", " m high", 8f, 8f)
                .Stat("stun", "Undead Stunned", "s", 3f, 3f, 1)
                .CostCd(25f, 25f, 30f, 30f).CostPool(20f).FromTalent("PC_AshenWake"));

            // Added after HolyWake though declared before it; All's order is fixed here, not by
            // the field list. Its hp and eitr both pass a trailing 2.
            Recovery         = Add(new PalSkill("Paladin_BlessingOfRecovery","Blessing of Recovery","Bless yourself and your party nearby: for an hour everyone heals a share of their max Health and restores some Eitr every second, even right after casting.", "Blessing, Heal Over Time, Eitr Over Time, Affects Party Members Nearby", false, false, 15, "paladin_blessing_recovery.png", "MeadHealthLingering", "MeadEitrLingering")
                .Stat("hp", "Heal", "% of max Health per second", 0.5f, 1f, 2)
                .Stat("eitr", "Eitr Per Second", "", 0.25f, 1f, 2)
                .Stat("duration", "Duration", " min", 60f, 60f)
                .Stat("range", "Party Range", " m", 50f, 50f)
                .CostCd(19f, 26f, 10f, 10f).CostPool(25f));

            // Carries a single percent Stat, pct at 10, beside its duration and range.
            Vitality         = Add(new PalSkill("Paladin_BlessingOfVitality","Blessing of Vitality","Bless yourself and your party nearby: for an hour everyone's max Health, Eitr and Stamina, attack power and spell power are raised.", "Blessing, Max Health, Max Eitr, Max Stamina, Spell Power, Attack Power, Affects Party Members Nearby", false, false, 45, 1, "paladin_blessing_vitality.png", "YggdrasilPorridge", "MeadStaminaLingering")
                .Stat("pct", "Bonus", "%", 10f, 10f)
                .Stat("duration", "Duration", " min", 60f, 60f)
                .Stat("range", "Party Range", " m", 50f, 50f)
                .CostCd(24f, 24f, 10f, 10f).CostPool(25f));

            // Added before Conquest, though Conquest is declared before Glory, so code that walks
            // All sees Glory first.
            Glory            = Add(new PalSkill("Paladin_DivineGlory",     "Divine Glory",      "Call down the Light on you and every party member nearby: a column of light falls on each of you and heals you for a flat amount, plus a share of your spell power.", "Holy, Heal, Affects Party Members Nearby", false, false, 12, "paladin_divine_glory.png", "MeadHealthMajor", "Dandelion")
                .Stat("heal", "Heal", " health", 20f, 150f)
                .Stat("range", "Party Range", " m", 30f, 30f)
                .CostCd(23f, 51f, 20f, 20f).CostPool(60f));

            // Last entry with CostCd and CostPool; every entry after it passes true as its first
            // flag and chains only Stat.
            Conquest         = Add(new PalSkill("Paladin_BlessingOfConquest","Blessing of Conquest","Bless yourself and your party nearby for battle: for an hour everyone's melee attacks hit harder and faster.", "Blessing, Melee Damage, Attack Speed, Affects Party Members Nearby", false, false, 30, 1, "paladin_blessing_conquest.png", "SwordSilver", "MaceSilver")
                .Stat("melee", "Melee Attack Damage", "%", 10f, 10f)
                .Stat("speed", "Attack Speed", "%", 10f, 10f)
                .Stat("duration", "Duration", " min", 60f, 60f)
                .Stat("range", "Party Range", " m", 50f, 50f)
                .CostCd(22f, 22f, 10f, 10f).CostPool(25f));

            // Starts the nine entries whose first flag is true; each chains only Stat, one call
            // apiece except ShieldOfFaith with three.
            Fortitude        = Add(new PalSkill("Paladin_HolyFortitude","Holy Fortitude",    "Faith hardens your body. Increases your Constitution (from levels and gear), and with it your maximum Health.", "Constitution", true, false, 2, "paladin_holy_fortitude.png", "ArmorIronChest", "TrophyTroll")
                .Stat("con", "Constitution", "%", 8f, 24f));
            // Mirrors Fortitude: its one Stat rises from 8 to 24 with no trailing number.
            DevoutMind       = Add(new PalSkill("Paladin_DevoutMind",       "Devout Mind",       "Prayer steadies your mind. Increases your Intellect (from levels and gear), and with it your maximum Eitr and spell power.", "Intellect", true, false, 2, "paladin_devout_mind.png", "MeadEitrMinor", "Eitr")
                .Stat("int", "Intellect", "%", 8f, 24f));
            // The only one of the nine with three Stats; parry alone passes a trailing 2.
            ShieldOfFaith    = Add(new PalSkill("Paladin_ShieldOfFaith",    "Shield of Faith",   "Your shield is blessed: more block power, cheaper blocks, and a wider window to parry.", "Block Power, Parry Window", true, false, 6, "paladin_shield_of_faith.png", "ShieldBanded", "ShieldIronSquare")
                .Stat("block", "Block Power", "%", 6.67f, 20f, 1)
                .Stat("stamina", "Less Stamina Per Block", "%", 5f, 15f, 1)
                .Stat("parry", "Parry Window", "s", 0.2733f, 0.32f, 2));
            // From here to Vengeance each entry chains one Stat passing a trailing 1.
            Blessed          = Add(new PalSkill("Paladin_BlessedWeapons",   "Blessed Weapons",   "Your melee hits deal bonus holy damage, which armor and resistances don't reduce and undead are weak to.", "Melee Damage, Holy Damage", true, false, 12, "paladin_blessed_weapons.png", "SwordSilver", "MaceSilver")
                .Stat("bonus", "Bonus Damage", "% of each melee hit", 8f, 24f, 1));
            UndeadBane       = Add(new PalSkill("Paladin_UndeadBane",       "Undead Bane",       "You deal more damage of every kind to the undead.", "Damage vs Undead", true, false, 16, "paladin_undead_bane.png", "TrophyDraugr", "TrophySkeleton")
                .Stat("bonus", "Damage vs Undead", "%", 10f, 30f, 1));
            // The entry holds only the healing percent, 5 to 15; the Divine Shield effect named in
            // its text comes from no value here.
            HealingLight     = Add(new PalSkill("Paladin_HealingLight",     "Healing Light",     "All your Paladin healing is stronger, and Divine Shield absorbs more.", "Healing", true, false, 22, "paladin_healing_light.png", "MeadHealthMajor", "Dandelion")
                .Stat("bonus", "Healing", "%", 5f, 15f, 1));
            // The fractional bound 16.67 is passed as written, like 6.67 and 33.33 in other
            // entries.
            Searing          = Add(new PalSkill("Paladin_SearingLight",     "Searing Light",     "Your holy damage sets enemies on Holy Fire, burning them for a share of the hit over a few seconds. Stacks.", "Damage Over Time, Holy Fire", true, false, 28, "paladin_searing_light.png", "SurtlingCore", "Resin")
                .Stat("burn", "Holy Fire", "% of the holy hit", 16.67f, 50f, 1));
            AuraMastery      = Add(new PalSkill("Paladin_AuraMastery",      "Aura Mastery",      "Your auras are stronger.", "Auras", true, false, 35, "paladin_aura_mastery.png", "Crystal", "Amber")
                .Stat("strength", "Aura Strength", "%", 16.67f, 50f, 1));
            HolyPower        = Add(new PalSkill("Paladin_HolyPower",        "Holy Power",        "Your hits restore Eitr based on the holy damage they carry: Holy Strike, Blessed Weapons, auras, spells, burns and holy oil.", "Eitr Restore", true, false, 45, "paladin_holy_power.png", "MeadEitrMinor", "Sap")
                .Stat("eitr", "Eitr Restored", "% of holy damage", 4f, 12f, 1));
            // Last Add, so Vengeance ends All; after this line All holds 34 entries and the guard
            // above stops further calls.
            Vengeance        = Add(new PalSkill("Paladin_DivineVengeance",  "Divine Vengeance",  "When you block, holy light strikes the attacker for a share of the blocked damage as holy damage. Parries strike twice as hard and stagger.", "Block, Parry, Retaliate", true, false, 55, "paladin_divine_vengeance.png", "ShieldSerpentscale", "ShieldCarapace")
                .Stat("pct", "Hits Back For", "% of blocked damage", 33.33f, 100f, 1));
        }
    }
}
