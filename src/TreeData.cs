/*
 * Holds the talent layout of the warrior, mage and paladin classes as one static table of nodes,
 * and turns the nodes of one class and tree into talent definitions on a class object. Apply walks
 * the whole table on each call and picks out the nodes whose Class and Tree match. Nodes marked
 * Passive borrow their name, description and per-rank wording from the class's skill with the same
 * Id. Every other node becomes a talent built from its own name, text and paired stat keys and
 * amounts. TreeName is a separate lookup that maps a class key and tree number to a display name,
 * and returns null when no name is listed.
 */
using System.Collections.Generic;
using ZallaRex.Mage;

namespace ZallaRex
{
    /// <summary>
    /// Talent tree data for each class.
    ///
    /// Each talent is either:
    ///   * a PASSIVE — its name and description come straight from the skill it already is, so the
    ///     talent and the passive skill can never drift apart. <c>Skill</c> is set and its per-rank
    ///     wording comes from that skill.
    ///   * or a TALENT — its own name and text and stat modifiers. <c>IconItems</c> picks its art
    ///     from the game's item textures, and <c>IconSkill</c> from a skill's icon.
    ///
    /// <c>Choice</c> marks talents where taking one locks the other.
    /// </summary>
    internal static partial class TreeData
    {
        /// <summary>
        /// Each entry places one talent on a grid: Tree 3 holds the class-wide talents and Trees 0
        /// to 2 hold the three specialisations, with Row running 1 to 8 and Col 1 to 5 in the data
        /// shown. Stats and Per are read as parallel arrays by index, so Per must have at least as
        /// many entries as Stats. Parents hold the Ids of other nodes in this table. Every pair
        /// that shares a Choice tag also shares the same Row and Col, so the two options sit in one
        /// cell. For example, WB_Duelist and WB_Slayer are both at Row 8, Col 3.
        /// </summary>
        private static readonly Node[] Nodes = new Node[]
        {
            // Warrior: class tree (its passives and class talents)
            new Node { Id = "Warrior_Toughness", Class = "warrior", Tree = 3, Row = 1, Col = 2, Ranks = 3, Passive = true },
            new Node { Id = "Warrior_Endurance", Class = "warrior", Tree = 3, Row = 1, Col = 4, Ranks = 3, Passive = true },
            new Node { Id = "Warrior_ClubMastery", Class = "warrior", Tree = 3, Row = 2, Col = 1, Ranks = 3, Passive = true },
            new Node { Id = "Warrior_SwordMastery", Class = "warrior", Tree = 3, Row = 2, Col = 3, Ranks = 3, Passive = true },
            new Node { Id = "Warrior_AxeMastery", Class = "warrior", Tree = 3, Row = 2, Col = 5, Ranks = 3, Passive = true },
            new Node { Id = "Warrior_FistMastery", Class = "warrior", Tree = 3, Row = 3, Col = 1, Ranks = 3, Passive = true },
            new Node { Id = "Warrior_BlockingMastery", Class = "warrior", Tree = 3, Row = 3, Col = 3, Ranks = 3, Passive = true },
            new Node { Id = "Warrior_DodgeMastery", Class = "warrior", Tree = 3, Row = 3, Col = 5, Ranks = 3, Passive = true },
            new Node { Id = "Warrior_Vitality", Class = "warrior", Tree = 3, Row = 4, Col = 2, Ranks = 3, Passive = true },
            new Node { Id = "Warrior_Recovery", Class = "warrior", Tree = 3, Row = 4, Col = 3, Ranks = 3, Passive = true },
            new Node { Id = "Warrior_Bloodlust", Class = "warrior", Tree = 3, Row = 4, Col = 4, Ranks = 3, Passive = true },
            new Node { Id = "W_Conditioning", Class = "warrior", Tree = 3, Row = 5, Col = 2, Ranks = 3, Name = "Conditioning", Stats = new[] { "maxstamina" }, Per = new[] { 10f }, Icons = new[] { "MeadStaminaMedium" }, Parents = new[] { "Warrior_Vitality" },
                Text = "+{0} max Stamina." },
            new Node { Id = "W_PackMule", Class = "warrior", Tree = 3, Row = 5, Col = 3, Ranks = 3, Name = "Pack Mule", Stats = new[] { "carry" }, Per = new[] { 25f }, Icons = new[] { "Wood", "Stone" },
                Text = "You carry {0} more weight." },
            new Node { Id = "W_SecondBreath", Class = "warrior", Tree = 3, Row = 5, Col = 4, Ranks = 3, Name = "Second Breath", Stats = new[] { "staminaregen" }, Per = new[] { 5f }, Icons = new[] { "MeadStaminaLingering" }, Parents = new[] { "Warrior_Bloodlust" },
                Text = "Your Stamina regenerates {0}% faster." },

            // Warrior: Battlemaster
            new Node { Id = "WB_Precision", Class = "warrior", Tree = 0, Row = 1, Col = 2, Ranks = 3, Name = "Precision", Stats = new[] { "critchance" }, Per = new[] { 1f }, Icons = new[] { "SwordBronze" },
                Text = "Your hits are {0}% more likely to crit." },
            new Node { Id = "WB_Might", Class = "warrior", Tree = 0, Row = 1, Col = 4, Ranks = 3, Name = "Might", Stats = new[] { "attackpower" }, Per = new[] { 4f }, Icons = new[] { "Battleaxe" },
                Text = "+{0} attack power." },
            new Node { Id = "WB_Momentum", Class = "warrior", Tree = 0, Row = 2, Col = 2, Ranks = 3, Name = "Momentum", Stats = new[] { "meleecdr" }, Per = new[] { 0.1f }, Icons = new[] { "SwordIron" },
                Text = "Every melee hit takes {0}s off your ability cooldowns." },
            new Node { Id = "WB_HeadlongRush", Class = "warrior", Tree = 0, Row = 2, Col = 3, Ranks = 2, Name = "Headlong Rush", Stats = new[] { "skill:Warrior_Charge:aoe" }, Per = new[] { 10f },
                Text = "Charge carries you {0}% further." },
            new Node { Id = "WB_Shockwave", Class = "warrior", Tree = 0, Row = 2, Col = 4, Ranks = 3, Name = "Shockwave", Stats = new[] { "skill:Warrior_GroundSlam:aoe" }, Per = new[] { 10f },
                Text = "Ground Slam's radius is {0}% larger." },
            new Node { Id = "WB_Cyclone", Class = "warrior", Tree = 0, Row = 3, Col = 2, Ranks = 2, Name = "Cyclone", Stats = new[] { "skill:Warrior_Whirlwind:duration" }, Per = new[] { 15f },
                Text = "Whirlwind spins {0}% longer." },
            new Node { Id = "WB_DoubleCharge", Class = "warrior", Tree = 0, Row = 3, Col = 3, Ranks = 1, Name = "Double Charge", Stats = new[] { "skill:Warrior_Charge:charges" }, Per = new[] { 1f }, Parents = new[] { "WB_HeadlongRush" },
                Text = "Charge holds {0} more charge." },
            new Node { Id = "WB_Brutality", Class = "warrior", Tree = 0, Row = 3, Col = 4, Ranks = 3, Name = "Brutality", Stats = new[] { "critdamage" }, Per = new[] { 10f }, Icons = new[] { "TrophyWolf" }, Parents = new[] { "WB_Might" },
                Text = "Your crits deal {0}% more damage." },
            new Node { Id = "WB_Skyfall", Class = "warrior", Tree = 0, Row = 4, Col = 2, Ranks = 3, Name = "Skyfall", Stats = new[] { "skill:Warrior_Leap:damage" }, Per = new[] { 15f },
                Text = "Leap's landing deals {0}% more damage." },
            new Node { Id = "WB_Economy", Class = "warrior", Tree = 0, Row = 4, Col = 3, Ranks = 3, Name = "Economy of Motion", Stats = new[] { "attackstamina" }, Per = new[] { 5f }, Icons = new[] { "MeadStaminaMinor" },
                Text = "Your attacks cost {0}% less Stamina." },
            new Node { Id = "WB_WeaponMaster", Class = "warrior", Tree = 0, Row = 4, Col = 4, Ranks = 3, Name = "Weapon Master", Stats = new[] { "attackspeed" }, Per = new[] { 3f }, Icons = new[] { "AxeIron" },
                Text = "You attack {0}% faster." },
            new Node { Id = "WB_Thunderclap", Class = "warrior", Tree = 0, Row = 5, Col = 2, Ranks = 3, Name = "Thunderclap", Stats = new[] { "skill:Warrior_ThunderousExecution:value" }, Per = new[] { 10f },
                Text = "Thunderous Execution's bonus from missing Health is {0}% higher." },
            new Node { Id = "WB_Sunder", Class = "warrior", Tree = 0, Row = 5, Col = 3, Ranks = 3, Name = "Sunder", Stats = new[] { "truedamagepct" }, Per = new[] { 2f }, Icons = new[] { "SwordBlackmetal" },
                Text = "Your hits deal another {0}% of their damage as true damage, which nothing can reduce." },
            new Node { Id = "WB_FlowingStrikes", Class = "warrior", Tree = 0, Row = 5, Col = 4, Ranks = 3, Name = "Flowing Strikes", Stats = new[] { "staminaonhit" }, Per = new[] { 1f }, Icons = new[] { "MeadStaminaMedium" }, Parents = new[] { "WB_WeaponMaster" },
                Text = "Every melee hit restores {0} Stamina." },
            new Node { Id = "WB_Brawn", Class = "warrior", Tree = 0, Row = 6, Col = 2, Ranks = 3, Name = "Brawn", Stats = new[] { "strpct" }, Per = new[] { 3f }, Icons = new[] { "TrophyTroll" },
                Text = "Your Strength is {0}% higher." },
            new Node { Id = "WB_Aftershock", Class = "warrior", Tree = 0, Row = 6, Col = 3, Ranks = 3, Name = "Aftershock", Stats = new[] { "skill:Warrior_Earthquake:cooldown" }, Per = new[] { 10f },
                Text = "Earthquake recovers {0}% faster." },
            new Node { Id = "WB_Tremors", Class = "warrior", Tree = 0, Row = 7, Col = 3, Ranks = 2, Name = "Tremors", Stats = new[] { "skill:Warrior_Earthquake:aoe" }, Per = new[] { 10f }, Parents = new[] { "WB_Aftershock" },
                Text = "Earthquake's shockwaves travel {0}% further." },
            new Node { Id = "WB_Duelist", Class = "warrior", Tree = 0, Row = 8, Col = 3, Ranks = 1, Name = "Duelist", Stats = new[] { "critchance" }, Per = new[] { 3f }, Icons = new[] { "SwordSilver" }, Choice = "WB_Style",
                Text = "Your hits are {0}% more likely to crit." },
            new Node { Id = "WB_Slayer", Class = "warrior", Tree = 0, Row = 8, Col = 3, Ranks = 1, Name = "Slayer", Stats = new[] { "damage" }, Per = new[] { 5f }, Icons = new[] { "SledgeIron" }, Choice = "WB_Style",
                Text = "You deal {0}% more damage." },

            // Warrior: Guardian
            new Node { Id = "WG_Bulwark", Class = "warrior", Tree = 1, Row = 1, Col = 2, Ranks = 3, Name = "Bulwark", Stats = new[] { "maxhp" }, Per = new[] { 10f }, Icons = new[] { "ArmorIronChest" },
                Text = "+{0} max Health." },
            new Node { Id = "WG_ShieldWall", Class = "warrior", Tree = 1, Row = 1, Col = 4, Ranks = 3, Name = "Shield Wall", Stats = new[] { "blockpower" }, Per = new[] { 5f }, Icons = new[] { "ShieldBanded" },
                Text = "Your blocks are {0}% stronger." },
            new Node { Id = "WG_Steadfast", Class = "warrior", Tree = 1, Row = 2, Col = 2, Ranks = 3, Name = "Steadfast", Stats = new[] { "blockstamina" }, Per = new[] { 5f }, Icons = new[] { "ShieldWood" },
                Text = "Blocking costs {0}% less Stamina." },
            new Node { Id = "WG_IronHide", Class = "warrior", Tree = 1, Row = 2, Col = 3, Ranks = 2, Name = "Iron Hide", Stats = new[] { "skill:Warrior_IronSkin:duration" }, Per = new[] { 15f },
                Text = "Iron Skin lasts {0}% longer." },
            new Node { Id = "WG_KeenGuard", Class = "warrior", Tree = 1, Row = 2, Col = 4, Ranks = 3, Name = "Keen Guard", Stats = new[] { "parryms" }, Per = new[] { 25f }, Icons = new[] { "ShieldBronzeBuckler" },
                Text = "Your parry window is {0} ms wider." },
            new Node { Id = "WG_ShieldMending", Class = "warrior", Tree = 1, Row = 3, Col = 2, Ranks = 3, Name = "Shield Mending", Stats = new[] { "blockheal" }, Per = new[] { 5f }, Icons = new[] { "MeadHealthMinor" }, Parents = new[] { "WG_Steadfast" },
                Text = "Blocking heals you for {0}% of the damage blocked." },
            new Node { Id = "WG_ThunderingVoice", Class = "warrior", Tree = 1, Row = 3, Col = 3, Ranks = 2, Name = "Thundering Voice", Stats = new[] { "skill:Warrior_BattleCry:aoe" }, Per = new[] { 20f },
                Text = "Battle Cry reaches {0}% further." },
            new Node { Id = "WG_Counterstrike", Class = "warrior", Tree = 1, Row = 3, Col = 4, Ranks = 2, Name = "Counterstrike", Stats = new[] { "parrybonus" }, Per = new[] { 25f }, Icons = new[] { "ShieldIronSquare" }, Parents = new[] { "WG_KeenGuard" },
                Text = "Your parries block {0}% harder." },
            new Node { Id = "WG_Unbreakable", Class = "warrior", Tree = 1, Row = 4, Col = 2, Ranks = 3, Name = "Unbreakable", Stats = new[] { "reduction" }, Per = new[] { 2f }, Icons = new[] { "ShieldSilver" },
                Text = "You take {0}% less damage." },
            new Node { Id = "WG_Hardy", Class = "warrior", Tree = 1, Row = 4, Col = 3, Ranks = 3, Name = "Hardy", Stats = new[] { "conpct" }, Per = new[] { 5f }, Icons = new[] { "TrophyTroll" },
                Text = "Your Constitution is {0}% higher." },
            new Node { Id = "WG_StandardBearer", Class = "warrior", Tree = 1, Row = 4, Col = 4, Ranks = 2, Name = "Standard Bearer", Stats = new[] { "skill:Warrior_RallyingBanner:duration" }, Per = new[] { 20f },
                Text = "Rallying Banner lasts {0}% longer." },
            new Node { Id = "WG_SpikedGuard", Class = "warrior", Tree = 1, Row = 5, Col = 2, Ranks = 3, Name = "Spiked Guard", Stats = new[] { "thorns" }, Per = new[] { 5f }, Icons = new[] { "ShieldSerpentscale" },
                Text = "Enemies that strike you in melee take {0}% of the damage back." },
            new Node { Id = "WG_DeepBreath", Class = "warrior", Tree = 1, Row = 5, Col = 4, Ranks = 2, Name = "Deep Breath", Stats = new[] { "skill:Warrior_SecondWind:cooldown" }, Per = new[] { 15f },
                Text = "Second Wind recovers {0}% faster." },
            new Node { Id = "WG_Stoneskin", Class = "warrior", Tree = 1, Row = 6, Col = 3, Ranks = 3, Name = "Stoneskin", Stats = new[] { "resphysical" }, Per = new[] { 2f }, Icons = new[] { "ArmorBronzeChest" },
                Text = "You resist {0}% of blunt, slash and pierce damage." },
            new Node { Id = "WG_IronWill", Class = "warrior", Tree = 1, Row = 7, Col = 3, Ranks = 2, Name = "Iron Will", Stats = new[] { "skill:Warrior_IronSkin:value" }, Per = new[] { 10f }, Parents = new[] { "WG_Stoneskin" },
                Text = "Iron Skin turns aside {0}% more damage." },
            new Node { Id = "WG_Juggernaut", Class = "warrior", Tree = 1, Row = 8, Col = 3, Ranks = 1, Name = "Juggernaut", Stats = new[] { "maxhp" }, Per = new[] { 50f }, Icons = new[] { "TrophyTroll" }, Choice = "WG_Oath",
                Text = "+{0} max Health." },
            new Node { Id = "WG_Sentinel", Class = "warrior", Tree = 1, Row = 8, Col = 3, Ranks = 1, Name = "Sentinel", Stats = new[] { "hpregen" }, Per = new[] { 25f }, Icons = new[] { "MeadHealthMedium" }, Choice = "WG_Oath",
                Text = "Your Health regenerates {0}% faster." },

            // Warrior: Bloodreaver
            new Node { Id = "WR_BloodThirst", Class = "warrior", Tree = 2, Row = 1, Col = 2, Ranks = 3, Name = "Blood Thirst", Stats = new[] { "meleeheal" }, Per = new[] { 1f }, Icons = new[] { "TrophyFenring" },
                Text = "Your melee hits heal you for {0}% of the damage they deal." },
            new Node { Id = "WR_SerratedEdge", Class = "warrior", Tree = 2, Row = 1, Col = 4, Ranks = 3, Name = "Serrated Edge", Stats = new[] { "skill:Warrior_RendingStrikes:value" }, Per = new[] { 10f },
                Text = "Rending Strikes' bleeds are {0}% stronger." },
            new Node { Id = "WR_Frenzy", Class = "warrior", Tree = 2, Row = 2, Col = 2, Ranks = 2, Name = "Frenzy", Stats = new[] { "skill:Warrior_Berserk:duration" }, Per = new[] { 15f },
                Text = "Berserk lasts {0}% longer." },
            new Node { Id = "WR_Savagery", Class = "warrior", Tree = 2, Row = 2, Col = 3, Ranks = 3, Name = "Savagery", Stats = new[] { "critchance" }, Per = new[] { 1f }, Icons = new[] { "TrophyWolf" },
                Text = "Your hits are {0}% more likely to crit." },
            new Node { Id = "WR_Hemorrhage", Class = "warrior", Tree = 2, Row = 2, Col = 4, Ranks = 3, Name = "Hemorrhage", Stats = new[] { "bleedtick" }, Per = new[] { 10f }, Icons = new[] { "TrophyUlv" }, Parents = new[] { "WR_SerratedEdge" },
                Text = "Bleeds drain {0}% faster." },
            new Node { Id = "WR_Desperation", Class = "warrior", Tree = 2, Row = 3, Col = 2, Ranks = 3, Name = "Desperation", Stats = new[] { "lowhpdamage" }, Per = new[] { 5f }, Icons = new[] { "TrophyFenring" },
                Text = "You deal up to {0}% more damage the lower your Health runs." },
            new Node { Id = "WR_OpenWounds", Class = "warrior", Tree = 2, Row = 3, Col = 4, Ranks = 3, Name = "Open Wounds", Stats = new[] { "bleedlowhp" }, Per = new[] { 10f }, Icons = new[] { "TrophyWolf" }, Parents = new[] { "WR_Hemorrhage" },
                Text = "Bleeds deal {0}% more damage to enemies under half Health." },
            new Node { Id = "WR_Carnage", Class = "warrior", Tree = 2, Row = 4, Col = 2, Ranks = 2, Name = "Carnage", Stats = new[] { "staminaonkill" }, Per = new[] { 10f }, Icons = new[] { "MeadStaminaLingering" },
                Text = "Every kill restores {0}% of your max Stamina." },
            new Node { Id = "WR_Ferocity", Class = "warrior", Tree = 2, Row = 4, Col = 3, Ranks = 3, Name = "Ferocity", Stats = new[] { "attackspeed" }, Per = new[] { 3f }, Icons = new[] { "AxeBronze" },
                Text = "You attack {0}% faster." },
            new Node { Id = "WR_BloodInTheWater", Class = "warrior", Tree = 2, Row = 4, Col = 4, Ranks = 2, Name = "Blood in the Water", Stats = new[] { "bleedspread" }, Per = new[] { 5f }, Icons = new[] { "TrophyDeer" }, Parents = new[] { "WR_OpenWounds" },
                Text = "When a bleeding enemy dies, its bleeds jump to enemies within {0} m." },
            new Node { Id = "WR_SanguineVigor", Class = "warrior", Tree = 2, Row = 5, Col = 2, Ranks = 3, Name = "Sanguine Vigor", Stats = new[] { "hpregen" }, Per = new[] { 10f }, Icons = new[] { "MeadHealthMinor" },
                Text = "Your Health regenerates {0}% faster." },
            new Node { Id = "WR_DeepCuts", Class = "warrior", Tree = 2, Row = 5, Col = 4, Ranks = 2, Name = "Deep Cuts", Stats = new[] { "skill:Warrior_RendingStrikes:duration" }, Per = new[] { 20f },
                Text = "Rending Strikes lasts {0}% longer." },
            new Node { Id = "WR_Bloodrush", Class = "warrior", Tree = 2, Row = 6, Col = 2, Ranks = 2, Name = "Bloodrush", Stats = new[] { "speed" }, Per = new[] { 2f }, Icons = new[] { "CapeDeerHide" },
                Text = "You move {0}% faster." },
            new Node { Id = "WR_Bloodbath", Class = "warrior", Tree = 2, Row = 6, Col = 3, Ranks = 3, Name = "Bloodbath", Stats = new[] { "damage" }, Per = new[] { 2f }, Icons = new[] { "Battleaxe" },
                Text = "You deal {0}% more damage." },
            new Node { Id = "WR_Rampage", Class = "warrior", Tree = 2, Row = 7, Col = 3, Ranks = 2, Name = "Rampage", Stats = new[] { "skill:Warrior_Berserk:value" }, Per = new[] { 10f }, Parents = new[] { "WR_Bloodbath" },
                Text = "Berserk's attack speed bonus is {0}% higher." },
            new Node { Id = "WR_Leech", Class = "warrior", Tree = 2, Row = 8, Col = 3, Ranks = 1, Name = "Leech", Stats = new[] { "meleeheal" }, Per = new[] { 2f }, Icons = new[] { "TrophyFenring" }, Choice = "WR_Red",
                Text = "Your melee hits heal you for another {0}% of the damage they deal." },
            new Node { Id = "WR_Executioner", Class = "warrior", Tree = 2, Row = 8, Col = 3, Ranks = 1, Name = "Executioner", Stats = new[] { "lowhpdamage" }, Per = new[] { 15f }, Icons = new[] { "Battleaxe" }, Choice = "WR_Red",
                Text = "You deal up to {0}% more damage the lower your Health runs." },

            // Mage: class tree (its passives and class talents)
            new Node { Id = "Mage_EitrAttunement", Class = "mage", Tree = 3, Row = 1, Col = 2, Ranks = 3, Passive = true },
            new Node { Id = "Mage_ArcaneFlow", Class = "mage", Tree = 3, Row = 1, Col = 3, Ranks = 3, Passive = true },
            new Node { Id = "Mage_ElementalAttunement", Class = "mage", Tree = 3, Row = 1, Col = 4, Ranks = 3, Passive = true },
            new Node { Id = "Mage_ArcaneResilience", Class = "mage", Tree = 3, Row = 2, Col = 2, Ranks = 3, Passive = true },
            new Node { Id = "Mage_ArcaneHaste", Class = "mage", Tree = 3, Row = 2, Col = 3, Ranks = 3, Passive = true },
            new Node { Id = "Mage_ArcaneEfficiency", Class = "mage", Tree = 3, Row = 2, Col = 4, Ranks = 3, Passive = true },
            new Node { Id = "Mage_ArcaneFeedback", Class = "mage", Tree = 3, Row = 3, Col = 2, Ranks = 3, Passive = true },
            new Node { Id = "Mage_Spellblade", Class = "mage", Tree = 3, Row = 3, Col = 3, Ranks = 3, Passive = true },
            new Node { Id = "Mage_SpellPiercer", Class = "mage", Tree = 3, Row = 3, Col = 4, Ranks = 3, Passive = true },
            new Node { Id = "M_Meditation", Class = "mage", Tree = 3, Row = 4, Col = 2, Ranks = 3, Name = "Meditation", Stats = new[] { "pausedeitrregen" }, Per = new[] { 10f }, Icons = new[] { "MeadEitrLingering" },
                Text = "{0}% of your Eitr regeneration keeps flowing in the pause after you cast." },
            new Node { Id = "M_Battlemage", Class = "mage", Tree = 3, Row = 4, Col = 3, Ranks = 3, Name = "Battlemage", Stats = new[] { "eitronmeleehit" }, Per = new[] { 1f }, Icons = new[] { "SwordMistwalker" }, Parents = new[] { "Mage_Spellblade" },
                Text = "Every melee hit restores {0} Eitr." },
            new Node { Id = "M_ArcaneMastery", Class = "mage", Tree = 3, Row = 4, Col = 4, Ranks = 3, Name = "Arcane Mastery", Stats = new[] { "spelldamage" }, Per = new[] { 2f }, Icons = new[] { "Eitr" },
                Text = "Your spells deal {0}% more damage." },

            // Mage: Pyromancer (fire)
            new Node { Id = "MF_Kindling", Class = "mage", Tree = 0, Row = 1, Col = 2, Ranks = 3, Name = "Kindling", Stats = new[] { "school:fire:cost" }, Per = new[] { 4f }, Icons = new[] { "Resin" },
                Text = "Your fire spells cost {0}% less Eitr." },
            new Node { Id = "MF_SearingBolts", Class = "mage", Tree = 0, Row = 1, Col = 4, Ranks = 3, Name = "Searing Bolts", Stats = new[] { "skill:Mage_Firebolt:value" }, Per = new[] { 10f },
                Text = "Firebolt deals {0}% more damage." },
            new Node { Id = "MF_BurningSoul", Class = "mage", Tree = 0, Row = 2, Col = 2, Ranks = 3, Name = "Burning Soul", Stats = new[] { "school:fire:crit" }, Per = new[] { 2f }, Icons = new[] { "SurtlingCore" },
                Text = "Your fire spells are {0}% more likely to crit." },
            new Node { Id = "MF_RollingFlames", Class = "mage", Tree = 0, Row = 2, Col = 3, Ranks = 2, Name = "Rolling Flames", Stats = new[] { "skill:Mage_FlameWave:value" }, Per = new[] { 10f },
                Text = "Flame Wave deals {0}% more damage." },
            new Node { Id = "MF_TwinFlame", Class = "mage", Tree = 0, Row = 2, Col = 4, Ranks = 3, Name = "Twin Flame", Stats = new[] { "twinflame" }, Per = new[] { 10f }, Icons = new[] { "StaffFireball" }, Parents = new[] { "MF_SearingBolts" },
                Text = "Each Firebolt has a {0}% chance to ready Twin Flame: your next Firebolt fires a second one right after it." },
            new Node { Id = "MF_Inferno", Class = "mage", Tree = 0, Row = 3, Col = 2, Ranks = 3, Name = "Inferno", Stats = new[] { "school:fire:critdamage" }, Per = new[] { 10f }, Icons = new[] { "SurtlingCore" }, Parents = new[] { "MF_BurningSoul" },
                Text = "Your fire crits deal {0}% more damage." },
            new Node { Id = "MF_ChainIgnition", Class = "mage", Tree = 0, Row = 3, Col = 4, Ranks = 3, Name = "Chain Ignition", Stats = new[] { "chainignition" }, Per = new[] { 5f }, Icons = new[] { "Torch" },
                Text = "Each tick of a burn you set has a {0}% chance to hand its remaining fire to the nearest other enemy within 15 m. A critical tick doubles the chance." },
            new Node { Id = "MF_ConsumingFire", Class = "mage", Tree = 0, Row = 4, Col = 2, Ranks = 3, Name = "Consuming Fire", Stats = new[] { "eitronkill" }, Per = new[] { 15f }, Icons = new[] { "MeadEitrMinor" },
                Text = "Killing an enemy with magic refunds {0}% of the Eitr your last spell cost." },
            new Node { Id = "MF_Firestorm", Class = "mage", Tree = 0, Row = 4, Col = 3, Ranks = 2, Name = "Firestorm", Stats = new[] { "skill:Mage_FireTornado:duration" }, Per = new[] { 15f },
                Text = "Fire Tornado lasts {0}% longer." },
            new Node { Id = "MF_Overflow", Class = "mage", Tree = 0, Row = 4, Col = 4, Ranks = 3, Name = "Elemental Overflow", Stats = new[] { "overflow" }, Per = new[] { 5f }, Icons = new[] { "StaffFireball" },
                Text = "Your first spell after 10 s without casting opens 5 s in which your spells deal {0}% more damage." },
            new Node { Id = "MF_Cauterize", Class = "mage", Tree = 0, Row = 5, Col = 2, Ranks = 1, Name = "Cauterize", Stats = new[] { "cauterize" }, Per = new[] { 1f }, Icons = new[] { "MeadHealthMedium" },
                Text = "When your Health drops below 30% you cast Flame Wave on your own, stunning what it hits, regenerate 40% of your max Health over 5 s and run 50% faster. Then it rests 10 minutes." },
            new Node { Id = "MF_Wildfire", Class = "mage", Tree = 0, Row = 5, Col = 3, Ranks = 2, Name = "Wildfire", Stats = new[] { "skill:Mage_FireTornado:aoe" }, Per = new[] { 10f },
                Text = "Fire Tornado is {0}% wider." },
            new Node { Id = "MF_Pyromania", Class = "mage", Tree = 0, Row = 5, Col = 4, Ranks = 3, Name = "Pyromania", Stats = new[] { "spellmore" }, Per = new[] { 2f }, Icons = new[] { "SurtlingCore" },
                Text = "Your spells deal {0}% more damage, on top of every other bonus." },
            new Node { Id = "MF_MeteorSpell", Class = "mage", Tree = 0, Row = 6, Col = 3, Ranks = 1, Name = "Meteor", Stats = new string[0], Per = new float[0], IconSkill = "Mage_Meteor",
                Text = "Learn Meteor: call a burning meteor down on a spot you mark, blasting every enemy nearby." },
            new Node { Id = "MF_MeteorShower", Class = "mage", Tree = 0, Row = 7, Col = 3, Ranks = 1, Name = "Meteor Shower", Stats = new[] { "meteorshower" }, Per = new[] { 30f }, Icons = new[] { "TrophySurtling" }, Parents = new[] { "MF_MeteorSpell" },
                Text = "Meteor calls down a shower of 10 smaller meteors around the mark instead, each dealing {0}% of its damage in half the blast radius." },
            new Node { Id = "MF_Cataclysm", Class = "mage", Tree = 0, Row = 7, Col = 4, Ranks = 2, Name = "Cataclysm", Stats = new[] { "skill:Mage_Meteor:aoe" }, Per = new[] { 10f }, Parents = new[] { "MF_MeteorSpell" },
                Text = "Meteor's blast is {0}% wider." },
            new Node { Id = "MF_Ragnarok", Class = "mage", Tree = 0, Row = 8, Col = 3, Ranks = 3, Name = "Ragnarök", Stats = new[] { "meteorextra", "meteorcdadd" }, Per = new[] { 5f, 5f }, Icons = new[] { "TrophySurtling" }, Parents = new[] { "MF_MeteorShower" },
                Text = "Meteor Shower calls down {0} or more extra meteors, but Meteor's cooldown is {1} s longer." },

            // Mage: Stormweaver (lightning)
            new Node { Id = "ML_Conduction", Class = "mage", Tree = 1, Row = 1, Col = 2, Ranks = 3, Name = "Conduction", Stats = new[] { "school:lightning:value" }, Per = new[] { 4f }, Icons = new[] { "Thunderstone" },
                Text = "Your lightning spells are {0}% stronger." },
            new Node { Id = "ML_ArcaneMomentum", Class = "mage", Tree = 1, Row = 1, Col = 4, Ranks = 3, Name = "Arcane Momentum", Stats = new[] { "castspeed" }, Per = new[] { 5f }, Icons = new[] { "Feathers" },
                Text = "Every spell you cast speeds you up: {0}% faster movement for 3 s." },
            new Node { Id = "ML_Overcharge", Class = "mage", Tree = 1, Row = 2, Col = 2, Ranks = 3, Name = "Overcharge", Stats = new[] { "school:lightning:crit" }, Per = new[] { 2f }, Icons = new[] { "Thunderstone" },
                Text = "Your lightning spells are {0}% more likely to crit." },
            new Node { Id = "ML_ForkedLightning", Class = "mage", Tree = 1, Row = 2, Col = 3, Ranks = 2, Name = "Forked Lightning", Stats = new[] { "skill:Mage_ChainLightning:bounces" }, Per = new[] { 1f },
                Text = "Chain Lightning jumps to {0} more enemies." },
            new Node { Id = "ML_Blinkstep", Class = "mage", Tree = 1, Row = 2, Col = 4, Ranks = 2, Name = "Blinkstep", Stats = new[] { "skill:Mage_Blink:cooldown" }, Per = new[] { 10f }, Parents = new[] { "ML_ArcaneMomentum" },
                Text = "Blink recovers {0}% faster." },
            new Node { Id = "ML_SpellEcho", Class = "mage", Tree = 1, Row = 3, Col = 2, Ranks = 3, Name = "Spell Echo", Stats = new[] { "cdreset" }, Per = new[] { 2f }, Icons = new[] { "Crystal" },
                Text = "Each spell you cast has a {0}% chance to be ready again at once." },
            new Node { Id = "ML_StaticCharge", Class = "mage", Tree = 1, Row = 3, Col = 3, Ranks = 3, Name = "Static Charge", Stats = new[] { "spellcrit" }, Per = new[] { 1f }, Icons = new[] { "StaffLightning" },
                Text = "Your spells are {0}% more likely to crit." },
            new Node { Id = "ML_Capacitor", Class = "mage", Tree = 1, Row = 3, Col = 4, Ranks = 3, Name = "Capacitor", Stats = new[] { "eitroncrit" }, Per = new[] { 10f }, Icons = new[] { "Eitr" },
                Text = "A spell crit refunds {0}% of that spell's Eitr cost." },
            new Node { Id = "ML_Stormfront", Class = "mage", Tree = 1, Row = 4, Col = 2, Ranks = 2, Name = "Stormfront", Stats = new[] { "skill:Mage_Thunderstorm:aoe" }, Per = new[] { 10f },
                Text = "Thunderstorm covers {0}% more ground." },
            new Node { Id = "ML_PowerSurge", Class = "mage", Tree = 1, Row = 4, Col = 3, Ranks = 3, Name = "Power Surge", Stats = new[] { "skill:Mage_LightningBolt:value" }, Per = new[] { 10f },
                Text = "Lightning Bolt deals {0}% more damage." },
            new Node { Id = "ML_EventHorizon", Class = "mage", Tree = 1, Row = 4, Col = 4, Ranks = 2, Name = "Event Horizon", Stats = new[] { "skill:Mage_Singularity:duration" }, Per = new[] { 15f },
                Text = "Singularity lasts {0}% longer." },
            new Node { Id = "ML_Superconductor", Class = "mage", Tree = 1, Row = 5, Col = 2, Ranks = 3, Name = "Superconductor", Stats = new[] { "school:lightning:critdamage" }, Per = new[] { 10f }, Icons = new[] { "Thunderstone" }, Parents = new[] { "ML_Overcharge" },
                Text = "Your lightning crits deal {0}% more damage." },
            new Node { Id = "ML_LongArc", Class = "mage", Tree = 1, Row = 5, Col = 4, Ranks = 2, Name = "Long Arc", Stats = new[] { "skill:Mage_ChainLightning:range" }, Per = new[] { 10f },
                Text = "Chain Lightning reaches {0}% further." },
            new Node { Id = "ML_ThunderousRebirth", Class = "mage", Tree = 1, Row = 6, Col = 3, Ranks = 1, Name = "Thunderous Rebirth", Stats = new[] { "thunderousrebirth" }, Per = new[] { 1f }, Icons = new[] { "TrophyEikthyr" },
                Text = "The blow that would kill you brings you back with 30% of your max Health, in a thunderclap that strikes every enemy within 8 m with Lightning Bolt's damage and throws it back. Then it rests 10 minutes." },
            new Node { Id = "ML_ArcTether", Class = "mage", Tree = 1, Row = 7, Col = 3, Ranks = 1, Name = "Arc Tether", Stats = new string[0], Per = new float[0], IconSkill = "Mage_ArcTether",
                Text = "Learn Arc Tether: channel a stream of lightning into an enemy. It hits harder the longer you hold it, and drains more Eitr." },
            new Node { Id = "ML_ArcWeb", Class = "mage", Tree = 1, Row = 8, Col = 2, Ranks = 2, Name = "Arc Web", Stats = new[] { "tetherweb" }, Per = new[] { 1f }, Icons = new[] { "StaffLightning" }, Parents = new[] { "ML_ArcTether" },
                Text = "Arc Tether jumps on to more enemies while you channel it." },
            new Node { Id = "ML_SureFooting", Class = "mage", Tree = 1, Row = 8, Col = 4, Ranks = 1, Name = "Sure Footing", Stats = new[] { "tetherjump" }, Per = new[] { 1f }, Icons = new[] { "Feathers" }, Parents = new[] { "ML_ArcTether" },
                Text = "Jumping no longer breaks Arc Tether." },

            // Mage: Cryomancer (frost)
            new Node { Id = "MR_BitterCold", Class = "mage", Tree = 2, Row = 1, Col = 2, Ranks = 3, Name = "Bitter Cold", Stats = new[] { "school:frost:value" }, Per = new[] { 4f }, Icons = new[] { "FreezeGland" },
                Text = "Your frost spells are {0}% stronger." },
            new Node { Id = "MR_FrostArmor", Class = "mage", Tree = 2, Row = 1, Col = 4, Ranks = 3, Name = "Frost Armor", Stats = new[] { "armorpct" }, Per = new[] { 5f }, Icons = new[] { "HelmetMage" },
                Text = "Your armor is {0}% higher." },
            new Node { Id = "MR_SplinteringIce", Class = "mage", Tree = 2, Row = 2, Col = 2, Ranks = 2, Name = "Splintering Ice", Stats = new[] { "skill:Mage_IceShards:shards" }, Per = new[] { 1f },
                Text = "Ice Shards fires {0} more shards." },
            new Node { Id = "MR_DeepFreeze", Class = "mage", Tree = 2, Row = 2, Col = 3, Ranks = 2, Name = "Deep Freeze", Stats = new[] { "skill:Mage_FrostNova:root" }, Per = new[] { 0.5f },
                Text = "Frost Nova roots enemies {0} s longer." },
            new Node { Id = "MR_GlacialBarrier", Class = "mage", Tree = 2, Row = 2, Col = 4, Ranks = 3, Name = "Glacial Barrier", Stats = new[] { "skill:Mage_ArcaneBarrier:value" }, Per = new[] { 10f },
                Text = "Arcane Barrier absorbs {0}% more damage." },
            new Node { Id = "MR_Permafrost", Class = "mage", Tree = 2, Row = 3, Col = 2, Ranks = 3, Name = "Permafrost", Stats = new[] { "bittercold" }, Per = new[] { 1f }, Icons = new[] { "FreezeGland" }, Parents = new[] { "MR_BitterCold" },
                Text = "Your frost hits stack Bitter Cold on the enemy until it freezes." },
            new Node { Id = "MR_Whiteout", Class = "mage", Tree = 2, Row = 3, Col = 3, Ranks = 2, Name = "Whiteout", Stats = new[] { "skill:Mage_Blizzard:duration" }, Per = new[] { 15f },
                Text = "Blizzard lasts {0}% longer." },
            new Node { Id = "MR_IceVeins", Class = "mage", Tree = 2, Row = 3, Col = 4, Ranks = 3, Name = "Ice Veins", Stats = new[] { "frostarmor" }, Per = new[] { 40f }, Icons = new[] { "FreezeGland" }, Parents = new[] { "MR_FrostArmor" },
                Text = "A shell of frost absorbs up to {0} damage. Once broken, it forms again after 20 s without being hit." },
            new Node { Id = "MR_EitrSiphon", Class = "mage", Tree = 2, Row = 4, Col = 2, Ranks = 3, Name = "Eitr Siphon", Stats = new[] { "eitrsiphon" }, Per = new[] { 0.5f }, Icons = new[] { "Eitr" },
                Text = "You draw {0} Eitr a second from every enemy within 5 m." },
            new Node { Id = "MR_FrostbiteSpell", Class = "mage", Tree = 2, Row = 4, Col = 3, Ranks = 1, Name = "Frostbite", Stats = new string[0], Per = new float[0], IconSkill = "Mage_Frostbite",
                Text = "Learn Frostbite: a creeping cold that deals frost damage over time. An enemy that dies with it bursts into ice shards." },
            new Node { Id = "MR_RimeWard", Class = "mage", Tree = 2, Row = 4, Col = 4, Ranks = 3, Name = "Rime Ward", Stats = new[] { "eitrward" }, Per = new[] { 5f }, Icons = new[] { "StaffShield" },
                Text = "{0}% of the damage you take is drawn from your Eitr instead, while you have it." },
            new Node { Id = "MR_GlacialPath", Class = "mage", Tree = 2, Row = 5, Col = 2, Ranks = 2, Name = "Glacial Path", Stats = new[] { "skill:Mage_FrozenPath:value" }, Per = new[] { 10f },
                Text = "Frozen Path reaches {0}% further." },
            new Node { Id = "MR_CreepingCold", Class = "mage", Tree = 2, Row = 5, Col = 3, Ranks = 3, Name = "Creeping Cold", Stats = new[] { "frostbitetick" }, Per = new[] { 10f }, Icons = new[] { "FreezeGland" }, Parents = new[] { "MR_FrostbiteSpell" },
                Text = "Frostbite bites {0}% more often." },
            new Node { Id = "MR_Hypothermia", Class = "mage", Tree = 2, Row = 5, Col = 4, Ranks = 3, Name = "Hypothermia", Stats = new[] { "school:frost:crit" }, Per = new[] { 2f }, Icons = new[] { "TrophyHatchling" },
                Text = "Your frost spells are {0}% more likely to crit." },
            new Node { Id = "MR_Snowblind", Class = "mage", Tree = 2, Row = 6, Col = 2, Ranks = 2, Name = "Snowblind", Stats = new[] { "skill:Mage_Blizzard:aoe" }, Per = new[] { 10f },
                Text = "Blizzard is {0}% wider." },
            new Node { Id = "MR_Shatter", Class = "mage", Tree = 2, Row = 6, Col = 3, Ranks = 1, Name = "Shatter", Stats = new[] { "frostbiteshards", "frostbiteradius" }, Per = new[] { 5f, 5f }, Icons = new[] { "StaffIceShards" }, Parents = new[] { "MR_CreepingCold" }, Choice = "MR_Burst",
                Text = "Frostbite's death burst throws {0} more shards and reaches {1} m further." },
            new Node { Id = "MR_SpreadingFrost", Class = "mage", Tree = 2, Row = 6, Col = 3, Ranks = 1, Name = "Spreading Frost", Stats = new[] { "frostbitespread" }, Per = new[] { 25f }, Icons = new[] { "FreezeGland" }, Parents = new[] { "MR_CreepingCold" }, Choice = "MR_Burst",
                Text = "Each shard of Frostbite's death burst has a {0}% chance to carry Frostbite on to the enemy it strikes." },
            new Node { Id = "MR_Glaciation", Class = "mage", Tree = 2, Row = 6, Col = 4, Ranks = 3, Name = "Glaciation", Stats = new[] { "school:frost:cooldown" }, Per = new[] { 5f }, Icons = new[] { "FreezeGland" },
                Text = "Your frost spells recover {0}% faster." },
            new Node { Id = "MR_WintersGrasp", Class = "mage", Tree = 2, Row = 7, Col = 3, Ranks = 3, Name = "Winter's Grasp", Stats = new[] { "school:frost:critdamage" }, Per = new[] { 10f }, Icons = new[] { "TrophyHatchling" }, Parents = new[] { "MR_Hypothermia" },
                Text = "Your frost crits deal {0}% more damage." },
            new Node { Id = "MR_Cryofreeze", Class = "mage", Tree = 2, Row = 8, Col = 3, Ranks = 1, Name = "Cryofreeze", Stats = new string[0], Per = new float[0], IconSkill = "Mage_Cryofreeze",
                Text = "Learn Cryofreeze: encase yourself in ice. You can't act, but you take no damage, shed every debuff and regenerate half your max Health." },

            // Paladin: class tree (its passives and class talents)
            new Node { Id = "Paladin_HolyFortitude", Class = "paladin", Tree = 3, Row = 1, Col = 2, Ranks = 3, Passive = true },
            new Node { Id = "Paladin_DevoutMind", Class = "paladin", Tree = 3, Row = 1, Col = 4, Ranks = 3, Passive = true },
            new Node { Id = "Paladin_ShieldOfFaith", Class = "paladin", Tree = 3, Row = 2, Col = 2, Ranks = 3, Passive = true },
            new Node { Id = "Paladin_BlessedWeapons", Class = "paladin", Tree = 3, Row = 2, Col = 4, Ranks = 3, Passive = true },
            new Node { Id = "Paladin_UndeadBane", Class = "paladin", Tree = 3, Row = 3, Col = 2, Ranks = 3, Passive = true },
            new Node { Id = "Paladin_HealingLight", Class = "paladin", Tree = 3, Row = 3, Col = 4, Ranks = 3, Passive = true },
            new Node { Id = "Paladin_SearingLight", Class = "paladin", Tree = 3, Row = 4, Col = 2, Ranks = 3, Passive = true },
            new Node { Id = "Paladin_AuraMastery", Class = "paladin", Tree = 3, Row = 4, Col = 4, Ranks = 3, Passive = true },
            new Node { Id = "P_DivineProtection", Class = "paladin", Tree = 3, Row = 5, Col = 2, Ranks = 1, Name = "Divine Protection", Stats = new string[0], Per = new float[0], IconSkill = "Paladin_DivineProtection",
                Text = "Learn Divine Protection: holy light hardens around you, and for a short while you take less damage from every source." },
            new Node { Id = "Paladin_HolyPower", Class = "paladin", Tree = 3, Row = 5, Col = 3, Ranks = 3, Passive = true },
            new Node { Id = "P_Beacon", Class = "paladin", Tree = 3, Row = 5, Col = 4, Ranks = 1, Name = "Beacon of Light", Stats = new string[0], Per = new float[0], IconSkill = "Paladin_BeaconOfLight",
                Text = "Learn Beacon of Light: mark an ally, who receives a share of all the healing you do to everyone else." },
            new Node { Id = "P_HallowedProtection", Class = "paladin", Tree = 3, Row = 6, Col = 2, Ranks = 2, Name = "Hallowed Protection", Stats = new[] { "protectionheal" }, Per = new[] { 1f }, Icons = new[] { "MeadHealthMajor" }, Parents = new[] { "P_DivineProtection" },
                Text = "Divine Protection also heals you for {0}% of your max Health every second." },
            new Node { Id = "Paladin_DivineVengeance", Class = "paladin", Tree = 3, Row = 6, Col = 4, Ranks = 3, Passive = true },

            // Paladin: Templar
            new Node { Id = "PT_HallowedGuard", Class = "paladin", Tree = 0, Row = 1, Col = 2, Ranks = 3, Name = "Hallowed Guard", Stats = new[] { "blockheal" }, Per = new[] { 4f }, Icons = new[] { "ShieldBanded" },
                Text = "Blocking heals you for {0}% of the damage blocked." },
            new Node { Id = "PT_FaithfulGuard", Class = "paladin", Tree = 0, Row = 1, Col = 4, Ranks = 3, Name = "Faithful Guard", Stats = new[] { "eitronblock" }, Per = new[] { 2f }, Icons = new[] { "MeadEitrMinor" },
                Text = "Every block restores {0} Eitr." },
            new Node { Id = "PT_SanctifiedWard", Class = "paladin", Tree = 0, Row = 2, Col = 2, Ranks = 3, Name = "Sanctified Ward", Stats = new[] { "skill:Paladin_DivineShield:absorb" }, Per = new[] { 10f },
                Text = "Divine Shield absorbs {0}% more damage." },
            new Node { Id = "PT_DevotedGuard", Class = "paladin", Tree = 0, Row = 2, Col = 3, Ranks = 2, Name = "Devoted Guard", Stats = new[] { "skill:Paladin_DevotionAura:armor" }, Per = new[] { 10f },
                Text = "Devotion Aura gives {0}% more armor." },
            new Node { Id = "PT_Stalwart", Class = "paladin", Tree = 0, Row = 2, Col = 4, Ranks = 3, Name = "Stalwart", Stats = new[] { "maxhp" }, Per = new[] { 10f }, Icons = new[] { "ArmorIronChest" },
                Text = "+{0} max Health." },
            new Node { Id = "PT_HeavyHammer", Class = "paladin", Tree = 0, Row = 3, Col = 2, Ranks = 2, Name = "Heavy Hammer", Stats = new[] { "skill:Paladin_HammerOfJustice:stun" }, Per = new[] { 15f },
                Text = "Hammer of Justice stuns {0}% longer." },
            new Node { Id = "PT_HarshJudgment", Class = "paladin", Tree = 0, Row = 3, Col = 3, Ranks = 2, Name = "Harsh Judgment", Stats = new[] { "skill:Paladin_Judgment:taken" }, Per = new[] { 10f },
                Text = "Judgment's mark is {0}% stronger." },
            new Node { Id = "PT_Bastion", Class = "paladin", Tree = 0, Row = 3, Col = 4, Ranks = 3, Name = "Bastion", Stats = new[] { "blockpower" }, Per = new[] { 5f }, Icons = new[] { "ShieldSilver" }, Parents = new[] { "PT_Stalwart" },
                Text = "Your blocks are {0}% stronger." },
            new Node { Id = "PT_Ricochet", Class = "paladin", Tree = 0, Row = 4, Col = 2, Ranks = 2, Name = "Ricochet", Stats = new[] { "avengerbounces" }, Per = new[] { 1f }, Icons = new[] { "ShieldBlackmetal" },
                Text = "Avenger's Shield bounces to {0} more enemies." },
            new Node { Id = "PT_Aegis", Class = "paladin", Tree = 0, Row = 4, Col = 3, Ranks = 3, Name = "Aegis", Stats = new[] { "reduction" }, Per = new[] { 2f }, Icons = new[] { "ShieldIronSquare" },
                Text = "You take {0}% less damage." },
            new Node { Id = "PT_Retaliation", Class = "paladin", Tree = 0, Row = 4, Col = 4, Ranks = 3, Name = "Retaliation", Stats = new[] { "vengeance" }, Per = new[] { 10f }, Icons = new[] { "ShieldSerpentscale" },
                Text = "When you block, holy light strikes the attacker for another {0}% of the blocked damage." },
            new Node { Id = "PT_HolyBulwark", Class = "paladin", Tree = 0, Row = 5, Col = 2, Ranks = 3, Name = "Holy Bulwark", Stats = new[] { "resphysical" }, Per = new[] { 2f }, Icons = new[] { "ArmorPaddedCuirass" },
                Text = "You resist {0}% of blunt, slash and pierce damage." },
            new Node { Id = "PT_WardOfFaith", Class = "paladin", Tree = 0, Row = 5, Col = 4, Ranks = 3, Name = "Ward of Faith", Stats = new[] { "elemresist" }, Per = new[] { 3f }, Icons = new[] { "ShieldCarapace" },
                Text = "You take {0}% less fire, frost, lightning and poison damage." },
            new Node { Id = "PT_Steadfast", Class = "paladin", Tree = 0, Row = 6, Col = 2, Ranks = 3, Name = "Steadfast Faith", Stats = new[] { "conpct" }, Per = new[] { 5f }, Icons = new[] { "TrophyTroll" },
                Text = "Your Constitution is {0}% higher." },
            new Node { Id = "PT_GuardianAngel", Class = "paladin", Tree = 0, Row = 6, Col = 3, Ranks = 2, Name = "Guardian Angel", Stats = new[] { "skill:Paladin_DivineIntervention:cdseconds" }, Per = new[] { 30f },
                Text = "Divine Intervention's cooldown is {0} s shorter." },
            new Node { Id = "PT_ShieldOfLight", Class = "paladin", Tree = 0, Row = 7, Col = 3, Ranks = 3, Name = "Shield of Light", Stats = new[] { "skill:Paladin_HolyShield:damage" }, Per = new[] { 15f },
                Text = "Holy Shield strikes back {0}% harder." },
            new Node { Id = "PT_OathOfShields", Class = "paladin", Tree = 0, Row = 8, Col = 3, Ranks = 1, Name = "Oath of Shields", Stats = new[] { "blockheal" }, Per = new[] { 10f }, Icons = new[] { "ShieldBanded" }, Choice = "PT_Oath",
                Text = "Blocking heals you for another {0}% of the damage blocked." },
            new Node { Id = "PT_OathOfVengeance", Class = "paladin", Tree = 0, Row = 8, Col = 3, Ranks = 1, Name = "Oath of Vengeance", Stats = new[] { "vengeance" }, Per = new[] { 30f }, Icons = new[] { "ShieldSerpentscale" }, Choice = "PT_Oath",
                Text = "When you block, holy light strikes the attacker for another {0}% of the blocked damage." },

            // Paladin: Inquisitor
            new Node { Id = "PC_Zeal", Class = "paladin", Tree = 1, Row = 1, Col = 2, Ranks = 3, Name = "Zeal", Stats = new[] { "critdamage" }, Per = new[] { 10f }, Icons = new[] { "SwordSilver" },
                Text = "Your crits deal {0}% more damage." },
            new Node { Id = "PC_Conviction", Class = "paladin", Tree = 1, Row = 1, Col = 3, Ranks = 1, Name = "Conviction", Stats = new[] { "conviction" }, Per = new[] { 1f }, Icons = new[] { "MaceSilver" },
                Text = "Your melee hits build Conviction, up to 5 points. Each point charges your damage and healing, and they drain away one by one once their time runs out." },
            new Node { Id = "PC_SearingFaith", Class = "paladin", Tree = 1, Row = 1, Col = 4, Ranks = 3, Name = "Searing Faith", Stats = new[] { "holyburn" }, Per = new[] { 10f }, Icons = new[] { "SurtlingCore" },
                Text = "Holy Fire burns for another {0}% of the holy hit." },
            new Node { Id = "PC_Crusade", Class = "paladin", Tree = 1, Row = 2, Col = 2, Ranks = 3, Name = "Crusade", Stats = new[] { "crusadedmg" }, Per = new[] { 1f }, Icons = new[] { "SwordSilver" }, Parents = new[] { "PC_Conviction" },
                Text = "Each point of Conviction adds another {0}% damage." },
            new Node { Id = "PC_JudgmentBlade", Class = "paladin", Tree = 1, Row = 2, Col = 3, Ranks = 1, Name = "Judgment Blade", Stats = new string[0], Per = new float[0], IconSkill = "Paladin_JudgmentBlade", Parents = new[] { "PC_Conviction" },
                Text = "Learn Judgment Blade: a holy sword strikes up from beneath the enemy you target, and gives you Conviction." },
            new Node { Id = "PC_HolyFervor", Class = "paladin", Tree = 1, Row = 2, Col = 4, Ranks = 3, Name = "Holy Fervor", Stats = new[] { "zealspeed" }, Per = new[] { 1f }, Icons = new[] { "MaceSilver" }, Parents = new[] { "PC_Conviction" },
                Text = "Each point of Conviction makes you attack {0}% faster." },
            new Node { Id = "PC_Smite", Class = "paladin", Tree = 1, Row = 3, Col = 2, Ranks = 3, Name = "Smite", Stats = new[] { "smite" }, Per = new[] { 1f }, Icons = new[] { "MaceIron" },
                Text = "Holy Strike spends Conviction (5 points, one fewer each rank) to strike again for 35% of the hit." },
            new Node { Id = "PC_BladeStorm", Class = "paladin", Tree = 1, Row = 3, Col = 3, Ranks = 1, Name = "Blade Storm", Stats = new[] { "bladesplash" }, Per = new[] { 50f }, Icons = new[] { "SwordIron" }, Parents = new[] { "PC_JudgmentBlade" },
                Text = "Judgment Blade also strikes up to 2 enemies near its target for {0}% of its damage." },
            new Node { Id = "PC_Strength", Class = "paladin", Tree = 1, Row = 3, Col = 4, Ranks = 3, Name = "Strength of Conviction", Stats = new[] { "crusadestr" }, Per = new[] { 1f }, Icons = new[] { "TrophyTroll" },
                Text = "Each point of Conviction raises your Strength by {0}%." },
            new Node { Id = "PC_Zealbringer", Class = "paladin", Tree = 1, Row = 4, Col = 2, Ranks = 3, Name = "Zealbringer", Stats = new[] { "zealspend" }, Per = new[] { 2f }, Icons = new[] { "SwordSilver" },
                Text = "Spending Conviction makes you attack {0}% faster per point spent, for 5 s." },
            new Node { Id = "PC_ReflectedWrath", Class = "paladin", Tree = 1, Row = 4, Col = 3, Ranks = 1, Name = "Reflected Wrath", Stats = new[] { "reflectconviction" }, Per = new[] { 1f },
                Text = "When Retribution Aura strikes back, you gain {0} Conviction (at most every 2 s)." },
            new Node { Id = "PC_ExposingLance", Class = "paladin", Tree = 1, Row = 4, Col = 4, Ranks = 3, Name = "Exposing Lance", Stats = new[] { "lanceexpose" }, Per = new[] { 5f },
                Text = "Enemies caught in Holy Lance's landing take {0}% more damage for 6 s." },
            new Node { Id = "PC_GuardedByLight", Class = "paladin", Tree = 1, Row = 5, Col = 2, Ranks = 2, Name = "Guarded by Light", Stats = new[] { "avengerguard" }, Per = new[] { 1f }, Icons = new[] { "ShieldSilver" },
                Text = "Spending Conviction shields you: 2% less damage taken per point spent, for 4 s (6 s at rank 2)." },
            new Node { Id = "PC_UnbrokenFaith", Class = "paladin", Tree = 1, Row = 5, Col = 3, Ranks = 1, Name = "Unbroken Faith", Stats = new[] { "spendrefund" }, Per = new[] { 1f }, Icons = new[] { "Crystal" },
                Text = "Spending 2 or more Conviction gives half of it back." },
            new Node { Id = "PC_HammerOfConviction", Class = "paladin", Tree = 1, Row = 5, Col = 4, Ranks = 3, Name = "Hammer of Conviction", Stats = new[] { "hammerspend" }, Per = new[] { 10f },
                Text = "Light's Hammer spends all your Conviction, each point adding {0}% to its damage." },
            new Node { Id = "PC_RighteousFire", Class = "paladin", Tree = 1, Row = 6, Col = 2, Ranks = 3, Name = "Righteous Fire", Stats = new[] { "convictionextra" }, Per = new[] { 10f }, Icons = new[] { "SurtlingCore" },
                Text = "Each time you gain Conviction there is a {0}% chance to gain one more." },
            new Node { Id = "PC_DawnOfWrath", Class = "paladin", Tree = 1, Row = 6, Col = 3, Ranks = 1, Name = "Dawn of Wrath", Stats = new[] { "wrathfill" }, Per = new[] { 1f },
                Text = "Avenging Wrath fills your Conviction." },
            new Node { Id = "PC_WrathfulZeal", Class = "paladin", Tree = 1, Row = 6, Col = 4, Ranks = 1, Name = "Wrathful Zeal", Stats = new[] { "wrathdouble" }, Per = new[] { 1f },
                Text = "While Avenging Wrath lasts, you gain Conviction twice as fast." },
            new Node { Id = "PC_AshenWake", Class = "paladin", Tree = 1, Row = 7, Col = 2, Ranks = 1, Name = "Ashen Wake", Stats = new string[0], Per = new float[0], IconSkill = "Paladin_HolyWake",
                Text = "Learn Ashen Wake: sweep your weapon and send a wave of holy fire rolling out in a wide cone in front of you." },
            new Node { Id = "PC_Conquest", Class = "paladin", Tree = 1, Row = 7, Col = 4, Ranks = 2, Name = "Conqueror", Stats = new[] { "skill:Paladin_BlessingOfConquest:melee" }, Per = new[] { 20f },
                Text = "Blessing of Conquest's melee damage bonus is {0}% higher." },
            new Node { Id = "PC_ScorchedEarth", Class = "paladin", Tree = 1, Row = 8, Col = 2, Ranks = 1, Name = "Scorched Earth", Stats = new[] { "wakeground" }, Per = new[] { 20f }, Icons = new[] { "SurtlingCore" }, Parents = new[] { "PC_AshenWake" }, Choice = "PC_Wake",
                Text = "Ashen Wake leaves the ground burning: every second for 6 s, enemies in the cone take {0}% of its hit." },
            new Node { Id = "PC_WakeOfZeal", Class = "paladin", Tree = 1, Row = 8, Col = 2, Ranks = 1, Name = "Wake of Zeal", Stats = new[] { "wakeconviction" }, Per = new[] { 3f }, Icons = new[] { "MaceSilver" }, Parents = new[] { "PC_AshenWake" }, Choice = "PC_Wake",
                Text = "Every enemy Ashen Wake strikes gives you 1 Conviction, up to {0}." },
            new Node { Id = "PC_FallingSword", Class = "paladin", Tree = 1, Row = 8, Col = 4, Ranks = 1, Name = "Final Verdict", Stats = new string[0], Per = new float[0], IconSkill = "Paladin_FallingSword",
                Text = "Learn Final Verdict: a great sword of light sinks toward the enemy you target, storing the damage you deal, and executes it the moment that is enough." },

            // Paladin: Dawnkeeper
            new Node { Id = "PD_Radiance", Class = "paladin", Tree = 2, Row = 1, Col = 2, Ranks = 3, Name = "Radiance", Stats = new[] { "healing" }, Per = new[] { 3f }, Icons = new[] { "Dandelion" },
                Text = "Your healing is {0}% stronger." },
            new Node { Id = "PD_Piety", Class = "paladin", Tree = 2, Row = 1, Col = 4, Ranks = 3, Name = "Piety", Stats = new[] { "spellpower" }, Per = new[] { 4f }, Icons = new[] { "Crystal" },
                Text = "+{0} spell power." },
            new Node { Id = "PD_GentleHands", Class = "paladin", Tree = 2, Row = 2, Col = 2, Ranks = 3, Name = "Gentle Hands", Stats = new[] { "skill:Paladin_LayOnHands:heal" }, Per = new[] { 10f },
                Text = "Holy Light heals {0}% more." },
            new Node { Id = "PD_PrayerfulMind", Class = "paladin", Tree = 2, Row = 2, Col = 3, Ranks = 2, Name = "Prayerful Mind", Stats = new[] { "pausedeitrregen" }, Per = new[] { 5f }, Icons = new[] { "MeadEitrLingering" },
                Text = "{0}% of your Eitr regeneration keeps flowing in the pause after you cast." },
            new Node { Id = "PD_CloseDevotion", Class = "paladin", Tree = 2, Row = 2, Col = 4, Ranks = 3, Name = "Close Devotion", Stats = new[] { "devotionnear" }, Per = new[] { 5f }, Icons = new[] { "Honey" },
                Text = "Your healing is up to {0}% stronger on you and on allies close to you." },
            new Node { Id = "PD_HallowedGround", Class = "paladin", Tree = 2, Row = 3, Col = 2, Ranks = 3, Name = "Hallowed Ground", Stats = new[] { "skill:Paladin_Consecration:heal" }, Per = new[] { 15f },
                Text = "Consecration heals allies {0}% more." },
            new Node { Id = "PD_Resonance", Class = "paladin", Tree = 2, Row = 3, Col = 3, Ranks = 3, Name = "Resonance", Stats = new[] { "aurastrength" }, Per = new[] { 5f }, Icons = new[] { "Amber" },
                Text = "Your auras are {0}% stronger." },
            new Node { Id = "PD_FarLight", Class = "paladin", Tree = 2, Row = 3, Col = 4, Ranks = 2, Name = "Far Light", Stats = new[] { "aurarange" }, Per = new[] { 5f }, Icons = new[] { "Crystal" },
                Text = "Your auras reach {0} m further." },
            new Node { Id = "PD_GloriousLight", Class = "paladin", Tree = 2, Row = 4, Col = 2, Ranks = 3, Name = "Glorious Light", Stats = new[] { "skill:Paladin_DivineGlory:heal" }, Per = new[] { 10f },
                Text = "Divine Glory heals {0}% more." },
            new Node { Id = "PD_Clarity", Class = "paladin", Tree = 2, Row = 4, Col = 3, Ranks = 2, Name = "Clarity", Stats = new[] { "eitrpause" }, Per = new[] { 1f }, Icons = new[] { "MeadEitrMinor" },
                Text = "The pause before your Eitr regenerates after casting is {0} s shorter." },
            new Node { Id = "PD_Springwater", Class = "paladin", Tree = 2, Row = 4, Col = 4, Ranks = 2, Name = "Springwater", Stats = new[] { "skill:Paladin_RestorationAura:heal" }, Per = new[] { 15f }, Parents = new[] { "PD_Resonance" },
                Text = "Restoration Aura heals {0}% more." },
            new Node { Id = "PD_LastingGrace", Class = "paladin", Tree = 2, Row = 5, Col = 2, Ranks = 2, Name = "Lasting Grace", Stats = new[] { "skill:Paladin_BlessingOfRecovery:hp" }, Per = new[] { 15f },
                Text = "Blessing of Recovery heals {0}% more." },
            new Node { Id = "PD_Wellspring", Class = "paladin", Tree = 2, Row = 5, Col = 3, Ranks = 3, Name = "Wellspring", Stats = new[] { "eitrps" }, Per = new[] { 0.2f }, Icons = new[] { "Eitr" },
                Text = "+{0} Eitr per second, once the pause after casting is over." },
            new Node { Id = "PD_DeepReserves", Class = "paladin", Tree = 2, Row = 5, Col = 4, Ranks = 3, Name = "Deep Reserves", Stats = new[] { "maxeitr" }, Per = new[] { 10f }, Icons = new[] { "MeadEitrMinor" },
                Text = "+{0} max Eitr." },
            new Node { Id = "PD_Wisdom", Class = "paladin", Tree = 2, Row = 6, Col = 2, Ranks = 3, Name = "Wisdom of the Dawn", Stats = new[] { "wispct" }, Per = new[] { 5f }, Icons = new[] { "YggdrasilPorridge" },
                Text = "Your Wisdom is {0}% higher." },
            new Node { Id = "PD_GuardiansGrace", Class = "paladin", Tree = 2, Row = 6, Col = 3, Ranks = 2, Name = "Guardian's Grace", Stats = new[] { "skill:Paladin_DivineIntervention:duration" }, Per = new[] { 20f },
                Text = "Divine Intervention protects {0}% longer." },
            new Node { Id = "PD_Abundance", Class = "paladin", Tree = 2, Row = 7, Col = 3, Ranks = 2, Name = "Abundance", Stats = new[] { "skill:Paladin_BlessingOfVitality:pct" }, Per = new[] { 10f },
                Text = "Blessing of Vitality's bonus is {0}% higher." },
            new Node { Id = "PD_SaintsLight", Class = "paladin", Tree = 2, Row = 8, Col = 3, Ranks = 1, Name = "Saint's Light", Stats = new[] { "healing" }, Per = new[] { 10f }, Icons = new[] { "MeadHealthMajor" }, Choice = "PD_Dawn",
                Text = "Your healing is another {0}% stronger." },
            new Node { Id = "PD_AuraOfDawn", Class = "paladin", Tree = 2, Row = 8, Col = 3, Ranks = 1, Name = "Aura of the Dawn", Stats = new[] { "aurastrength" }, Per = new[] { 15f }, Icons = new[] { "Amber" }, Choice = "PD_Dawn",
                Text = "Your auras are another {0}% stronger." },
        };

        /// <summary>Display name of each class's trees, keyed by "Class:tree".</summary>
        private static readonly Dictionary<string, string> TreeNames = new Dictionary<string, string>()
        {
            ["Fighter:1"] = "Brawler",
            ["Fighter:2"] = "Berserker",
            ["Fighter:3"] = "Viking",

            ["Mage:1"] = "Frost Mage",
            ["Mage:2"] = "Fire Mage",
            ["Mage:3"] = "Lightning Mage",

            ["Medic:1"] = "Chanter",
            ["Medic:2"] = "Guardian",
            ["Medic:3"] = "Shaman",

            ["Rogue:1"] = "Skirmisher",
            ["Rogue:2"] = "Shadow",
            ["Rogue:3"] = "Valkyrie",

            // The Mage setup gives its trees no names; its talent spells call them these.
            ["mage:0"] = "Pyromancer",
            ["mage:1"] = "Stormweaver",
            ["mage:2"] = "Cryomancer",
        };

        /// <summary>
        /// Looks up a display name for a tree, or returns null when TreeNames has no entry for the
        /// pair. The key is built as class + ":" + tree, and the default dictionary comparer is
        /// ordinal and case-sensitive. So ("mage", 0) finds "Pyromancer" and ("Mage", 1) finds
        /// "Frost Mage", but ("Mage", 0), ("mage", 3) and ("warrior", 0) all come back null. A null
        /// cls joins as an empty string, so the key becomes ":0", which has no entry.
        /// </summary>
        internal static string TreeName(string cls, int tree)
        {
            // TryGetValue never throws on a missing key. It sets n to null on a miss, so the
            // return value needs no separate branch and callers must handle null themselves.
            // Because the key is plain string concatenation, a negative tree number gives keys
            // such as "mage:-1", which simply miss the table.
            TreeNames.TryGetValue(cls + ":" + tree, out string n);
            // n is the dictionary's string or null. No fallback name is made up here, so a tree
            // with no listed name shows whatever the caller does with null.
            return n;
        }

        /// <summary>
        /// Install this class's tree. Rebuild-safe: called again, a node that already exists is
        /// skipped, so nothing is added twice. Returns whether any node was added.
        /// </summary>
        internal static bool Apply(ZallarexClass c, int tree)
        {
            // grew only turns true when a TalentDef is actually added to c.Talents. A repeat call
            // on a tree that is already installed returns false. A call where every matching
            // passive lacks its skill also returns false.
            bool grew = false;
            // The loop scans the whole table, across all classes and trees, every time Apply runs.
            // Talents are appended in table order, so within one tree they reach c.Talents in the
            // order they are listed above. Calls for different trees add their talents in the
            // order the calls are made.
            foreach (Node n in Nodes)
            {
                // Three filters skip a node: its Class differs from c.Id (an ordinal,
                // case-sensitive comparison), its Tree is not the requested one, or the class
                // already has a talent with this Id. The last test makes repeat calls add nothing.
                // It runs before the passive skill lookup, so an installed passive never logs the
                // missing-skill warning again. If two nodes shared an Id, only the first one
                // reached would be installed.
                if (n.Class != c.Id || n.Tree != tree || c.GetTalent(n.Id) != null) continue;
                // td is assigned in exactly one branch below. Both branches then fall through to
                // the shared Describer, Parents and Choice steps.
                TalentDef td;
                // A passive node carries only layout data: Id, Class, Tree, Row, Col and Ranks.
                // Its name and wording come from the skill, so its Stats, Per, Name, Text and
                // Icons are never read here.
                if (n.Passive)
                {
                    // The passive's Id doubles as the skill Id, so a passive only installs if the
                    // class defines a skill under exactly that name. For example,
                    // Warrior_Toughness must exist as a skill on the warrior class.
                    ZallarexSkill skill = c.GetSkill(n.Id);
                    // A missing skill is logged with the class name and node Id and then skipped,
                    // not thrown. The node does not set grew, and the tree is installed without
                    // it. A later Apply call retries the lookup, since no talent with that Id was
                    // recorded.
                    if (skill == null) { Plugin.Log.LogWarning("Talent tree: " + c.Name + " has no passive " + n.Id); continue; }
                    // The talent takes the skill's current Name and Description. Its Describer
                    // lambda captures skill, which is declared inside the loop body, so each
                    // iteration's closure holds its own skill and not the last one looked up. The
                    // passive branch adds no StatMods, IconItems or IconSkill; the Skill property
                    // links the talent back to the skill itself.
                    td = new TalentDef(n.Id, skill.Name, skill.Description, tree, n.Row, n.Col, n.Ranks, null)
                    {
                        Describer = r => skill.DescribeAtRank(r),
                        Skill = skill,
                    };
                }
                else
                {
                    // One StatMod is built per stat key, so the array length follows Stats, not
                    // Per. Learn-spell nodes such as MF_MeteorSpell or P_Beacon declare empty
                    // Stats and Per arrays. They get a zero-length StatMod array and rely on
                    // IconSkill and their text alone.
                    StatMod[] sm = new StatMod[n.Stats.Length];
                    // Entry i pairs Stats[i] with Per[i]. For MF_Ragnarok that makes
                    // ("meteorextra", 5) and ("meteorcdadd", 5). For MR_Shatter it makes
                    // ("frostbiteshards", 5) and ("frostbiteradius", 5). In both, the text's {0}
                    // and {1} are listed in the same order as the stat keys. Keys take three
                    // shapes in the table: a plain name such as "critchance",
                    // "skill:<SkillId>:<field>" such as "skill:Warrior_Charge:aoe", and
                    // "school:<element>:<field>" such as "school:fire:crit".
                    for (int i = 0; i < sm.Length; i++) sm[i] = new StatMod(n.Stats[i], n.Per[i]);
                    // The talent uses the node's own Name and Text instead of a skill's. IconItems
                    // takes the node's item names as they stand, and some nodes list two, such as
                    // W_PackMule's "Wood" and "Stone". IconSkill is set only on the learn-spell
                    // nodes. Nodes keyed to a skill: stat, and a few plain ones such as
                    // PC_DawnOfWrath, set neither icon field, so both pass through unset.
                    td = new TalentDef(n.Id, n.Name, n.Text, tree, n.Row, n.Col, n.Ranks, null, sm)
                    {
                        IconItems = n.Icons,
                        IconSkill = n.IconSkill,
                    };
                }
                // These keep their own wording instead of the generic one.
                if (n.Id == "MR_Permafrost") td.Describer = BitterCold.Describe;
                // Each override replaces whatever Describer the branch above set, so this step has
                // to run after td is built. All three Ids belong to non-passive nodes.
                // MR_Permafrost and ML_ArcWeb have no {0} in their Text, so their rank wording
                // comes only from these describers. MF_Ragnarok's Text does carry {0} and {1}, but
                // it too is worded by the assigned method.
                if (n.Id == "MF_Ragnarok") td.Describer = Mage_Meteor.RagnarokText;
                // The fully qualified ZallaRex.Mage.ArcTether names the same namespace that the
                // file already imports. The node ML_ArcWeb gets this describer in place of its
                // static Text, "Arc Tether jumps on to more enemies while you channel it."
                if (n.Id == "ML_ArcWeb") td.Describer = ZallaRex.Mage.ArcTether.WebText;
                // Parents are copied as the same array reference the node holds, for passive and
                // non-passive talents alike. Nodes that list no Parents pass along whatever their
                // Parents field holds by default. A Parents entry names another node's Id, such as
                // "MF_MeteorShower" for MF_Ragnarok. Nothing here checks that the named node
                // exists, or that it sits in the same class or tree.
                td.Parents = n.Parents;
                // Choice is copied as a plain tag. The grouping only works because both options of
                // a pair carry the identical string, for example "MR_Burst" on MR_Shatter and
                // MR_SpreadingFrost. Both options are added as separate talents, since each has
                // its own Id. A choice pair can also carry Parents, as PC_ScorchedEarth and
                // PC_WakeOfZeal both depend on PC_AshenWake.
                td.Choice = n.Choice;
                // The talent is added only after every field is set, so it is never in c.Talents
                // half-built. Adding it also means c.GetTalent(n.Id) finds it on any later call,
                // which is what keeps repeat calls from adding it twice.
                c.Talents.Add(td);
                // grew is set only here, after a successful add. Skipped and warned nodes leave it
                // unchanged.
                grew = true;
            }
            // Returns true when this call added at least one talent for the class and tree, and
            // false otherwise. False covers an unknown class Id, a tree number with no nodes such
            // as 4, a tree that is already fully installed, and a tree whose only matching nodes
            // were passives without skills.
            return grew;
        }
    }
}
