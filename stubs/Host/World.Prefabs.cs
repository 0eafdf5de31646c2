// Stand-in for the game's prefabs and data: plain creatures, items, pieces, effects, status effects and recipes, from compact tables.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using UnityEngine.Audio;
using AT = Attack.AttackType;
using F = Character.Faction;
using IT = ItemDrop.ItemData.ItemType;
using ST = Skills.SkillType;

namespace Host
{

public static partial class World
{
    sealed record Kind(IT Type, ST Skill = ST.None, string Damage = null, AT Attack = AT.None, string Anim = "", int Stack = 1, float Weight = 1f,
        string Effects = "", string Station = "piece_workbench");

    /// <summary>
    /// An item's stack size, weight, skill, attack animation and effects come from its kind here,
    /// so every item of a kind shares them, while the game sets these on each item's own prefab.
    /// </summary>
    static readonly Dictionary<string, Kind> Kinds = new Dictionary<string, Kind>
    {
        ["mat"] = new Kind(IT.Material, Stack: 50, Station: null),
        ["coin"] = new Kind(IT.Material, Stack: 999, Weight: 0.01f, Station: null),
        ["trophy"] = new Kind(IT.Trophy, Stack: 20, Weight: 2f, Station: null),
        ["food"] = new Kind(IT.Consumable, Stack: 20, Weight: 0.5f, Station: "piece_cauldron"),
        ["mead"] = new Kind(IT.Consumable, Stack: 10, Weight: 1f, Station: "piece_cauldron"),
        ["sword"] = new Kind(IT.OneHandedWeapon, ST.Swords, "slash", AT.Horizontal, "swing_longsword", Weight: 1.5f, Effects: "vfx_HitSparks sfx_sword_swing"),
        ["greatsword"] = new Kind(IT.TwoHandedWeapon, ST.Swords, "slash", AT.Horizontal, "greatsword", Weight: 4f, Effects: "vfx_HitSparks sfx_sword_swing"),
        ["axe"] = new Kind(IT.OneHandedWeapon, ST.Axes, "slash chop", AT.Horizontal, "swing_axe", Weight: 2f, Effects: "vfx_HitSparks sfx_axe_swing"),
        ["battleaxe"] = new Kind(IT.TwoHandedWeapon, ST.Axes, "slash chop", AT.Horizontal, "battleaxe", Weight: 4f, Effects: "vfx_HitSparks sfx_battleaxe_swing_wosh"),
        ["club"] = new Kind(IT.OneHandedWeapon, ST.Clubs, "blunt", AT.Horizontal, "swing_axe", Weight: 2f, Effects: "vfx_clubhit sfx_club_hit"),
        ["sledge"] = new Kind(IT.TwoHandedWeapon, ST.Clubs, "blunt", AT.Area, "swing_sledge", Weight: 5f, Effects: "vfx_sledge_hit sfx_sledge_hit sfx_battleaxe_swing_wosh"),
        ["atgeir"] = new Kind(IT.TwoHandedWeapon, ST.Polearms, "pierce", AT.Horizontal, "atgeir", Weight: 3f, Effects: "vfx_HitSparks sfx_atgeir_swing"),
        ["spear"] = new Kind(IT.OneHandedWeapon, ST.Spears, "pierce", AT.Horizontal, "spear_poke", Weight: 1.5f, Effects: "vfx_HitSparks sfx_sword_swing"),
        ["knife"] = new Kind(IT.OneHandedWeapon, ST.Knives, "slash", AT.Horizontal, "knife_stab", Weight: 0.3f, Effects: "vfx_blood_hit sfx_sword_swing"),
        ["fist"] = new Kind(IT.TwoHandedWeapon, ST.Unarmed, "slash", AT.Horizontal, "fist_attack", Weight: 1f, Effects: "vfx_BloodHit"),
        ["bow"] = new Kind(IT.Bow, ST.Bows, "pierce", AT.Projectile, "bow_fire", Weight: 1f),
        ["crossbow"] = new Kind(IT.Bow, ST.Crossbows, "pierce", AT.Projectile, "crossbow_fire", Weight: 3f),
        ["staff"] = new Kind(IT.TwoHandedWeapon, ST.ElementalMagic, "blunt", AT.Projectile, "staff_fireball", Weight: 2f, Effects: "vfx_HitSparks sfx_staff", Station: "piece_magetable"),
        ["bloodstaff"] = new Kind(IT.TwoHandedWeapon, ST.BloodMagic, null, AT.None, "staff_summon", Weight: 2f, Effects: "sfx_staff", Station: "piece_magetable"),
        ["shield"] = new Kind(IT.Shield, ST.Blocking, Weight: 4f, Effects: "sfx_metal_blocked"),
        ["pickaxe"] = new Kind(IT.TwoHandedWeapon, ST.Pickaxes, "pierce pickaxe", AT.Horizontal, "swing_pickaxe", Weight: 2f, Effects: "vfx_rock_destroyed"),
        ["tool"] = new Kind(IT.OneHandedWeapon, ST.None, null, AT.None, "swing_hammer", Weight: 2f),
        ["rod"] = new Kind(IT.TwoHandedWeapon, ST.Fishing, null, AT.Projectile, "throw_bait", Weight: 1f),
        ["torch"] = new Kind(IT.Torch, ST.Clubs, "blunt fire", AT.Horizontal, "swing_axe", Weight: 1f, Effects: "sfx_fire_loop"),
        ["helmet"] = new Kind(IT.Helmet, Weight: 2f),
        ["chest"] = new Kind(IT.Chest, Weight: 5f),
        ["legs"] = new Kind(IT.Legs, Weight: 5f),
        ["cape"] = new Kind(IT.Shoulder, Weight: 4f),
        ["utility"] = new Kind(IT.Utility, Weight: 0.1f),
        ["arrow"] = new Kind(IT.Misc, ST.Bows, "pierce", Stack: 100, Weight: 0.1f),
        ["bolt"] = new Kind(IT.Misc, ST.Crossbows, "pierce", Stack: 100, Weight: 0.1f),
        ["claw"] = new Kind(IT.OneHandedWeapon, ST.None, "blunt", AT.Horizontal, "attack", Effects: "vfx_BloodHit", Station: null),
        ["throw"] = new Kind(IT.OneHandedWeapon, ST.None, "blunt", AT.Projectile, "throw", Station: null),
        ["unarmed"] = new Kind(IT.OneHandedWeapon, ST.Unarmed, "blunt", AT.Horizontal, "punch", Effects: "vfx_clubhit", Station: null),
        ["support"] = new Kind(IT.OneHandedWeapon, ST.None, null, AT.None, "heal", Station: null),
    };

    // The game's items by kind: a name, or name:value (damage, armor, block power, or food health:stamina:eitr).
    static readonly (string kind, string names)[] Items =
    {
        ("mat", "Wood FineWood RoundLog ElderBark YggdrasilWood Blackwood Stone Flint Resin LeatherScraps DeerHide TrollHide WolfPelt LoxPelt "
              + "ScaleHide AskHide Feathers Coal Copper Tin Bronze Iron Silver BlackMetal Flametal CopperOre TinOre IronScrap IronOre SilverOre "
              + "BlackMetalScrap FlametalOre FlametalOreNew CopperScrap GoldOre Obsidian Crystal Amber AmberPearl Ruby SurtlingCore BoneFragments "
              + "WitheredBone Guck Chitin Needle Tar Sap Ooze Entrails Bloodbag GreydwarfEye FreezeGland Thunderstone DragonEgg DragonTear "
              + "YmirRemains WolfFang WolfClaw BlackCore Eitr Carapace Mandible RoyalJelly Softtissue GiantBloodSack Bilebag MorgenSinew "
              + "MorgenHeart CharredBone CharcoalResin Grausten BlackMarble Iolite Chain HardAntler LinenThread Flax Barley BarleyFlour "
              + "Dandelion Thistle Fiddleheadfern MushroomMagecap MushroomJotunPuffs MushroomSmokePuff NeckTail Carrot Turnip Onion CarrotSeeds "
              + "TurnipSeeds OnionSeeds AncientSeed CryptKey GoblinTotem DvergrKeyFragment Bell Root RawMeat DeerMeat LoxMeat SerpentMeat "
              + "WolfMeat HareMeat ChickenMeat BugMeat AsksvinMeat VoltureMeat FishRaw MeadBaseHealthMinor MeadBaseStaminaMinor MeadBaseTasty"),
        ("coin", "Coins"),
        ("food", "Raspberry:7:20 Blueberries:8:25 Cloudberry:13:40 Honey:8:35 Mushroom:15:15 MushroomYellow:10:30 Vineberry:30:30:10 "
               + "CookedMeat:30:10 CookedDeerMeat:35:12 NeckTailGrilled:25:8 QueensJam:14:40 CarrotSoup:15:45 TurnipStew:18:55 Sausages:55:18 "
               + "BlackSoup:50:17 SerpentMeatCooked:70:23 SerpentStew:80:26 OnionSoup:20:60 ShocklateSmoothie:20:70 Eyescream:21:65 "
               + "WolfJerky:33:33 WolfMeatSkewer:65:21 CookedWolfMeat:45:15 CookedLoxMeat:50:16 LoxPie:75:24 BloodPudding:25:75 Bread:23:70 "
               + "FishWraps:70:23 CookedHareMeat:60:20 CookedChickenMeat:60:20 MisthareSupreme:85:28 Salad:26:80 CookedBugMeat:68:22 "
               + "SeekerAspic:28:85:85 YggdrasilPorridge:27:13:80 MagicallyStuffedShroom:25:12:75 MushroomOmelette:28:85 "
               + "CookedAsksvinMeat:70:24 FishCooked:45:15"),
        ("mead", "MeadHealthMinor MeadHealthMedium MeadHealthMajor MeadHealthLingering MeadStaminaMinor MeadStaminaMedium MeadStaminaLingering "
               + "MeadEitrMinor MeadEitrLingering MeadTasty MeadPoisonResist MeadFrostResist"),
        ("sword", "SwordBronze:35 SwordIron:55 SwordSilver:75 SwordBlackmetal:95 SwordMistwalker:100 SwordNiedhogg:120 SwordCheat:1000"),
        ("greatsword", "THSwordKrom:120 THSwordSlayer:135 THSwordSlayerBlood:135"),
        ("axe", "AxeStone:12 AxeFlint:20 AxeBronze:40 AxeIron:60 AxeBlackMetal:80 AxeJotunBane:95"),
        ("battleaxe", "Battleaxe:70 BattleaxeCrystal:90 AxeBerzerkr:100"),
        ("club", "Club:12 MaceBronze:35 MaceIron:55 MaceSilver:75 MaceNeedle:95"),
        ("sledge", "SledgeStagbreaker:20 SledgeIron:70 SledgeDemolisher:130"),
        ("atgeir", "AtgeirBronze:40 AtgeirIron:60 AtgeirBlackmetal:85 AtgeirHimminAfl:110"),
        ("spear", "SpearFlint:20 SpearBronze:35 SpearElderbark:45 SpearWolfFang:60 SpearChitin:30 SpearCarapace:90"),
        ("knife", "KnifeFlint:10 KnifeCopper:16 KnifeChitin:30 KnifeSilver:40 KnifeBlackMetal:55 KnifeSkollAndHati:70"),
        ("fist", "FistFenrirClaw:70"),
        ("bow", "Bow:22 BowFineWood:32 BowHuntsman:42 BowDraugrFang:47 BowSpineSnap:62 BowAshlands:80"),
        ("crossbow", "CrossbowArbalest:120 CrossbowRipper:140"),
        ("staff", "StaffFireball:60 StaffIceShards:12 StaffLightning:30 StaffClusterbomb:40"),
        ("bloodstaff", "StaffShield StaffSkeleton StaffGreenRoots"),
        ("shield", "ShieldWood:10 ShieldWoodTower:15 ShieldBronzeBuckler:20 ShieldBanded:32 ShieldIronSquare:40 ShieldIronTower:50 "
                 + "ShieldSerpentscale:56 ShieldSilver:66 ShieldBlackmetal:78 ShieldCarapace:86 ShieldCarapaceBuckler:80"),
        ("pickaxe", "PickaxeAntler:18 PickaxeBronze:27 PickaxeIron:36 PickaxeBlackMetal:45"),
        ("tool", "Hammer Hoe Cultivator"),
        ("rod", "FishingRod"),
        ("torch", "Torch:4"),
        ("helmet", "HelmetLeather:2 HelmetTrollLeather:6 HelmetBronze:8 HelmetIron:14 HelmetDrake:20 HelmetPadded:26 HelmetMage:5 "
                 + "HelmetCarapace:32 HelmetRoot:10 HelmetFlametal:38"),
        ("chest", "ArmorLeatherChest:2 ArmorTrollLeatherChest:6 ArmorBronzeChest:8 ArmorIronChest:14 ArmorWolfChest:20 ArmorPaddedCuirass:26 "
                + "ArmorMageChest:8 ArmorCarapaceChest:32 ArmorRootChest:10 ArmorFlametalChest:38 ArmorMageChest_Ashlands:24"),
        ("legs", "ArmorLeatherLegs:2 ArmorTrollLeatherLegs:6 ArmorBronzeLegs:8 ArmorIronLegs:14 ArmorWolfLegs:20 ArmorPaddedGreaves:26 "
               + "ArmorMageLegs:8 ArmorCarapaceLegs:32 ArmorRootLegs:10 ArmorFlametalLegs:38"),
        ("cape", "CapeDeerHide:1 CapeTrollHide:1 CapeWolf:1 CapeLox:1 CapeLinen:1 CapeFeather:1 CapeAsksvin:1"),
        ("utility", "Wishbone Demister BeltStrength"),
        ("arrow", "ArrowWood:22 ArrowFire:11 ArrowFlint:27 ArrowBronze:32 ArrowIron:42 ArrowSilver:52 ArrowObsidian:52 ArrowPoison:26 "
                + "ArrowFrost:26 ArrowNeedle:62 ArrowCarapace:72 ArrowCharred:82 ArrowBloodGold:90"),
        ("bolt", "BoltBone:32 BoltIron:52 BoltBlackmetal:62 BoltCarapace:72 BoltCharred:82"),
        ("trophy", "TrophyAbomination TrophyAsksvin TrophyBjorn TrophyBjornUndead TrophyBlob TrophyBoar TrophyBonemass TrophyBonemawSerpent "
                 + "TrophyCharredArcher TrophyCharredMage TrophyCharredMelee TrophyCultist TrophyDeathsquito TrophyDeer TrophyDragonQueen "
                 + "TrophyDraugr TrophyDraugrElite TrophyDvergr TrophyEikthyr TrophyFader TrophyFallenValkyrie TrophyFenring TrophyFrostTroll "
                 + "TrophyGhost TrophyGjall TrophyGoblin TrophyGoblinBrute TrophyGoblinKing TrophyGoblinShaman TrophyGreydwarf "
                 + "TrophyGreydwarfBrute TrophyGreydwarfShaman TrophyGrowth TrophyHare TrophyHatchling TrophyLeech TrophyLox TrophyMorgen "
                 + "TrophyNeck TrophySGolem TrophySeeker TrophySeekerBrute TrophySeekerQueen TrophySerpent TrophySkeleton TrophySkeletonPoison "
                 + "TrophySurtling TrophyTheElder TrophyTick TrophyTroll TrophyUlv TrophyVolture TrophyWolf TrophyWraith"),
    };

    // The creatures by faction: name:health:attacks besides the melee one (or "animal" for AnimalAI):drops:display name.
    static readonly (F faction, string list)[] Creatures =
    {
        (F.AnimalsVeg, "Boar:10::TrophyBoar,RawMeat,LeatherScraps Deer:10:animal:TrophyDeer,DeerMeat,DeerHide Hare:20:animal:TrophyHare,HareMeat "
                     + "Chicken:10::ChickenMeat,Feathers Hen:10::ChickenMeat,Feathers Lox_Calf:100::LoxMeat Wolf_cub:20::WolfMeat "
                     + "Asksvin_hatchling:100::AsksvinMeat Neck:5::TrophyNeck,NeckTail Seal:50:animal"),
        (F.ForestMonsters, "Greydwarf:40:throw:TrophyGreydwarf,Resin,GreydwarfEye Greydwarf_Elite:300::TrophyGreydwarfBrute,Resin,GreydwarfEye "
                         + "Greydwarf_Shaman:60:throw+heal:TrophyGreydwarfShaman,Resin,GreydwarfEye Greyling:20::Resin "
                         + "Troll:600:throw:TrophyFrostTroll,TrollHide Troll_Summoned:600 Abomination:800::TrophyAbomination,Root Bjorn:400::TrophyBjorn"),
        (F.Undead, "Skeleton:40:bow:TrophySkeleton,BoneFragments Skeleton_NoArcher:40::TrophySkeleton,BoneFragments "
                 + "Skeleton_Poison:100::TrophySkeletonPoison,BoneFragments Skeleton_Hildir:900::BoneFragments Ghost:60::TrophyGhost "
                 + "Draugr:100::TrophyDraugr,Entrails Draugr_Elite:200::TrophyDraugrElite,Entrails Draugr_Ranged:100:bow:TrophyDraugr,Entrails "
                 + "Blob:50::TrophyBlob,Ooze BlobElite:150::Ooze Leech:60::TrophyLeech,Bloodbag Leech_cave:60::Bloodbag Wraith:100::TrophyWraith,Chain "
                 + "Unbjorn:600::TrophyBjornUndead"),
        (F.MountainMonsters, "Wolf:80::TrophyWolf,WolfPelt,WolfFang Fenring:150::TrophyFenring,WolfClaw Fenring_Cultist:200:fireball:TrophyCultist "
                           + "Fenring_Cultist_Hildir:1200:fireball Cultist:200:fireball:TrophyCultist Ulv:100::TrophyUlv "
                           + "StoneGolem:800::TrophySGolem,Crystal Hatchling:100:spit:TrophyHatchling,FreezeGland Bat:5::LeatherScraps"),
        (F.SeaMonsters, "Serpent:800::TrophySerpent,SerpentMeat,ScaleHide BonemawSerpent:2000::TrophyBonemawSerpent"),
        (F.PlainsMonsters, "Goblin:175::TrophyGoblin,BlackMetalScrap GoblinArcher:175:bow:TrophyGoblin GoblinBrute:800::TrophyGoblinBrute "
                         + "GoblinShaman:200:fireball+protect:TrophyGoblinShaman GoblinBrute_Hildir:3000 GoblinShaman_Hildir:1500:fireball+protect "
                         + "Deathsquito:10::TrophyDeathsquito,Needle Lox:1000::TrophyLox,LoxMeat,LoxPelt BlobTar:250::TrophyGrowth,Tar"),
        (F.MistlandsMonsters, "Seeker:200::TrophySeeker,Carapace,Mandible SeekerBrood:30::Carapace SeekerBrute:1200::TrophySeekerBrute,Carapace "
                            + "Gjall:1500:spit:TrophyGjall,Bilebag Tick:25::TrophyTick,GiantBloodSack"),
        (F.Dverger, "Dverger:200::TrophyDvergr DvergerMage:200:fireball:TrophyDvergr DvergerMageFire:200:fireball DvergerMageIce:200:icebolt "
                  + "DvergerMageSupport:200:heal DvergerAshlands:500"),
        (F.Demon, "Surtling:50:fireball:TrophySurtling,SurtlingCore BlobLava:50::CharcoalResin Charred_Melee:900::TrophyCharredMelee,CharredBone "
                + "Charred_Archer:600:bow:TrophyCharredArcher,CharredBone Charred_Mage:1600:fireball:TrophyCharredMage,CharredBone "
                + "Charred_Twitcher:200::CharredBone Charred_Twitcher_Summoned:200 Charred_Melee_Dyrnwyn:3000::CharredBone "
                + "Charred_Melee_Fader:900 Charred_Archer_Fader:600:bow Asksvin:600::TrophyAsksvin,AskHide,AsksvinMeat "
                + "Volture:400::TrophyVolture,VoltureMeat FallenValkyrie:3000:throw:TrophyFallenValkyrie Morgen:2500::TrophyMorgen,MorgenSinew "
                + "Morgen_NonSleeping:2500::TrophyMorgen,MorgenSinew"),
        (F.Boss, "Eikthyr:500:stomp:TrophyEikthyr,HardAntler gd_king:2500:vines:TrophyTheElder,CryptKey:The_Elder Bonemass:5000::TrophyBonemass,Wishbone "
               + "Dragon:7500:spit:TrophyDragonQueen,DragonTear:Moder GoblinKing:10000:meteors+beam:TrophyGoblinKing,YmirRemains:Yagluth "
               + "SeekerQueen:12500::TrophySeekerQueen,Eitr:The_Queen Fader:20000:fireball:TrophyFader,Bell"),
    };

    // The crafting stations and other pieces: prefab:station name:resources (item*amount,...).
    const string Pieces = "piece_workbench:$piece_workbench:Wood*10 forge:$piece_forge:Stone*4,Coal*4,Wood*10,Copper*6 "
        + "piece_cauldron:$piece_cauldron:Tin*10 blackforge:$piece_blackforge:Copper*10,BlackMarble*8,Eitr*5 "
        + "piece_magetable:$piece_magetable:YggdrasilWood*15,Sap*10,Eitr*10 piece_artisanstation:$piece_artisanstation:Wood*10,DragonTear*2 "
        + "piece_stonecutter:$piece_stonecutter:Wood*10,Iron*2 wood_wall_half:$piece_woodwallhalf:Wood*1 stone_wall_2x1:$piece_stonewall2x1:Stone*3 "
        + "piece_cookingstation:$piece_cookingstation:Wood*2 fermenter:$piece_fermenter:FineWood*30,Bronze*5,Resin*10 Karve:$ship_karve:FineWood*30";

    // Trees (each drops the log listed before it), logs and rocks: prefab:kind:health:drops (item*amount,...).
    const string Gatherables = "Beech_log:log:60:Wood*4 Beech1:tree:40:Wood*3 rock4_forest:rock5:60:Stone*4 MineRock_Copper:rock:100:CopperOre*3";

    // The boss altars: prefab:boss:offered item:amount.
    const string Altars = "offeraltar_deer:Eikthyr:TrophyDeer:2 offeraltar_elder:gd_king:AncientSeed:3 offeraltar_bonemass:Bonemass:WitheredBone:10 "
        + "offeraltar_dragon:Dragon:DragonEgg:3 offeraltar_goblinking:GoblinKing:GoblinTotem:5 offeraltar_queen:SeekerQueen:DvergrKeyFragment:3 "
        + "offeraltar_fader:Fader:Bell:3";

    // The rocks a pickaxe mines: prefab:drops (item*amount,...), each broken part dropping one of them.
    const string Rocks = "rock4_copper:CopperOre*2,Stone*2 rock4_silver:SilverOre*2,Stone*2";

    // The effects the game's prefabs and the mod play.
    const string Effects = "fx_GP_Activation fx_Lightning fx_eikthyr_forwardshockwave fx_fallenfalkyrie_spin fx_summon_start fx_troll_groundslam "
        + "sfx_Potion_stamina_medium sfx_atgeir_swing sfx_axe_swing sfx_battleaxe_swing_wosh sfx_club_hit sfx_coins_placed "
        + "sfx_fader_firewall_fireburst sfx_fader_firewall_start sfx_fire_loop sfx_goblinbrute_alerted sfx_gui_craftitem sfx_metal_blocked "
        + "sfx_sledge_hit sfx_sledge_iron_hit sfx_staff sfx_sword_swing sfx_troll_alerted sfx_troll_groundslam sfx_wolf_alerted sfx_StaffShield "
        + "vfx_BloodHit vfx_Frost vfx_GoblinBrute_GroundSlam vfx_HealthUpgrade vfx_HitSparks vfx_Potion_eitr_minor vfx_Potion_health_medium "
        + "vfx_Potion_health_minor vfx_Potion_stamina_medium vfx_RockDestroyed vfx_RockDestroyed_large vfx_blood_hit vfx_clubhit vfx_frosthit "
        + "vfx_lightning vfx_lootspawn vfx_lox_groundslam vfx_rock_destroyed vfx_sledge_hit vfx_sledge_iron_hit vfx_spawn vfx_spawn_small "
        + "vfx_stonegolem_hit vfx_troll_groundslam vfx_StaffShield";

    // The status effects the game registers: name:duration.
    const string Statuses = "Burning:5 Spirit:3 Poison:10 Frost:5 Lightning:3 Wet:120 Cold:0 Freezing:0 Rested:480 SlowFall:0 Staff_shield:120 "
        + "Potion_health_minor:10 Potion_health_medium:10 Potion_health_major:10 Potion_health_lingering:120 Potion_stamina_minor:2 "
        + "Potion_stamina_medium:2 Potion_stamina_lingering:120 Potion_eitr_minor:2 Potion_eitr_lingering:120 Potion_tasty:600 "
        + "Potion_poison_resist:600 Potion_frost_resist:600";

    // The game's English for its own keys that the game's messages and pieces show.
    const string Words = "KEY_Use=E;inventory_pickup=Pick up;msg_youdied=You died;msg_skillup=Skill improved;msg_added=Added;msg_incompleteoffering=Incomplete offering;"
        + "hud_equipping=Equipping;hud_reloading=Reloading;error_connectfailed=Connection failed;tool_cart=Cart;piece_cart_attach=Attach;"
        + "piece_cart_detach=Detach;piece_beehive=Beehive;piece_fermenter=Fermenter;piece_offerbowl=Offering bowl;piece_offerbowl_offeritem=Offer;"
        + "piece_workbench=Workbench;piece_forge=Forge;piece_cauldron=Cauldron;piece_blackforge=Black forge;piece_magetable=Galdr table;"
        + "piece_artisanstation=Artisan table;piece_stonecutter=Stonecutter;piece_woodwallhalf=Wood wall;piece_stonewall2x1=Stone wall";

    static readonly string[] CastClips = { "CastingEnter01", "Direct1H01_L", "Direct1H01_R", "MagicAttackCall1H01_L", "MagicAttackDirect1H01_R", "MagicAttackDirect2H01", "MagicAttackOmni01" };

    static readonly List<GameObject> s_items = new List<GameObject>(), s_scene = new List<GameObject>();
    static readonly List<Recipe> s_recipes = new List<Recipe>();
    static readonly List<StatusEffect> s_effects = new List<StatusEffect>();
    static readonly Dictionary<string, GameObject> s_named = new Dictionary<string, GameObject>();
    static Texture2D s_blank;
    static AudioMixerGroup s_mixer;

    static void BuildPrefabs()
    {
        s_blank = new Texture2D(64, 64, TextureFormat.RGBA32, false) { name = "icon" };
        s_mixer = new AudioMixerGroup { name = "SFX" };
        foreach (string e in Effects.Split(' ')) Effect(e);
        foreach (string s in Statuses.Split(' ')) Status(s.Split(':')[0], Num(s.Split(':')[1]));
        var recipes = new List<(string item, string kind)>();
        foreach (var (kind, names) in Items)
            foreach (string entry in names.Split(' '))
            {
                string[] f = entry.Split(':');
                Item(f[0], kind, f.Skip(1).Select(Num).ToArray());
                if (Kinds[kind].Station != null) recipes.Add((f[0], kind));
            }
        foreach (var (faction, list) in Creatures)
            foreach (string entry in list.Split(' '))
            {
                string[] f = entry.Split(':');
                Creature(f[0], Num(f[1]), faction, f.Length > 2 ? f[2] : "", f.Length > 3 && f[3].Length > 0 ? f[3].Split(',') : new string[0],
                    f.Length > 4 ? f[4].Replace('_', ' ') : null);
            }
        Prefab("Spawner_Greydwarf", "Default", typeof(CreatureSpawner)).GetComponent<CreatureSpawner>().m_creaturePrefab = s_named["Greydwarf"];
        var table = new GameObject("_HammerPieceTable").AddComponent<PieceTable>();
        table.transform.SetParent(s_prefabs, false);
        Item<ItemDrop>("Hammer").m_itemData.m_shared.m_buildPieces = table;
        foreach (string entry in Pieces.Split(' '))
        {
            string[] f = entry.Split(':');
            table.m_pieces.Add(Piece(f[0], f[1], f[2]));
        }
        GameObject log = null;
        foreach (string entry in Gatherables.Split(' ')) log = Gatherable(entry.Split(':'), log);
        foreach (string entry in Altars.Split(' '))
        {
            string[] f = entry.Split(':');
            var bowl = Prefab(f[0], "piece", typeof(BoxCollider), typeof(OfferingBowl)).GetComponent<OfferingBowl>();
            bowl.m_name = "$piece_offerbowl";
            bowl.m_bossPrefab = s_named[f[1]];
            bowl.m_bossItem = Item<ItemDrop>(f[2]);
            bowl.m_bossItems = (int)Num(f[3]);
            bowl.m_bossSpawnPoint = new Vector3(0f, 0f, 8f);
        }
        foreach (string entry in Rocks.Split(' '))
        {
            var rock = Prefab(entry.Split(':')[0], "static_solid", typeof(MineRock5)).GetComponent<MineRock5>();
            (rock.m_health, rock.m_dropItems.m_dropMin, rock.m_dropItems.m_dropMax) = (30f, 1, 1);
            for (int i = 0; i < 2; i++) Child(rock.transform, "area" + i, i).AddComponent<BoxCollider>();
            rock.m_dropItems.m_drops = entry.Split(':')[1].Split(',').Select(d => new DropTable.DropData { m_item = s_named[d.Split('*')[0]], m_stackMin = (int)Num(d.Split('*')[1]), m_stackMax = (int)Num(d.Split('*')[1]) }).ToList();
        }
        foreach (var (item, kind) in recipes) Recipe(item, kind);
        PlayerPrefab();
        s_settingsPrefab = SettingsPrefab();
        foreach (string w in Words.Split(';')) Word(w.Split('=')[0], null, w.Split('=')[1]);
    }

    static float Num(string s) => float.Parse(s, CultureInfo.InvariantCulture);
    static T Item<T>(string name) => s_named[name].GetComponent<T>();

    // A prefab in the inactive container: it never wakes, its clones do.
    static GameObject Prefab(string name, string layer, params Type[] components)
    {
        GameObject go = Child(s_prefabs, name);
        go.layer = LayerMask.NameToLayer(layer);
        go.AddComponent<ZNetView>();
        foreach (Type t in components) go.AddComponent(t);
        s_named[name] = go;
        s_scene.Add(go);
        return go;
    }

    static GameObject Child(Transform parent, string name, float y = 0f)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        go.transform.localPosition = new Vector3(0f, y, 0f);
        return go;
    }

    static Sprite Icon(string name)
    {
        Sprite s = Sprite.Create(s_blank, new Rect(0f, 0f, 64f, 64f), new Vector2(0.5f, 0.5f));
        s.name = name;
        return s;
    }

    // The English name the game's localization gives a $key: its prefab name spelt out.
    static string Word(string key, string name, string display = null)
    {
        Localization.instance.AddWord(key.TrimStart('$'), display ?? string.Concat(name.Replace('_', ' ').Select((c, i) => i > 0 && char.IsUpper(c) && char.IsLower(name[i - 1]) ? " " + c : c.ToString())));
        return key;
    }

    static GameObject Effect(string name)
    {
        if (s_named.TryGetValue(name, out GameObject have)) return have;
        GameObject go = Child(s_prefabs, name);
        if (!name.StartsWith("sfx_")) go.AddComponent<ParticleSystem>();
        if (!name.StartsWith("vfx_"))
        {
            AudioClip clip = AudioClip.Create(name, 22050, 1, 44100, false);
            var source = go.AddComponent<AudioSource>();
            source.clip = clip;
            source.outputAudioMixerGroup = s_mixer;
            go.AddComponent<ZSFX>().m_audioClips = new[] { clip };
        }
        s_named[name] = go;
        s_scene.Add(go);
        return go;
    }

    static EffectList Fx(IEnumerable<string> names) =>
        new EffectList { m_effectPrefabs = names.Select(n => new EffectList.EffectData { m_prefab = Effect(n) }).ToArray() };

    static void Status(string name, float ttl)
    {
        StatusEffect se = name switch
        {
            "Burning" or "Spirit" => ScriptableObject.CreateInstance<SE_Burning>(),
            "Poison" => ScriptableObject.CreateInstance<SE_Poison>(),
            "Staff_shield" => ScriptableObject.CreateInstance<SE_Shield>(),
            _ => ScriptableObject.CreateInstance<SE_Stats>()
        };
        se.name = name;
        se.m_name = Word("$se_" + name.ToLowerInvariant() + "_name", name);
        se.m_icon = Icon(name);
        se.m_ttl = ttl;
        if (se is SE_Shield shield)
        {
            shield.m_absorbDamage = 400f;
            shield.m_absorbDamagePerSkillLevel = 8f;
            shield.m_levelUpSkillOnBreak = ST.BloodMagic;
            shield.m_startEffects = Fx(new[] { "vfx_StaffShield", "sfx_StaffShield" });
            shield.m_breakEffects = Fx(new[] { "vfx_HitSparks" });
        }
        if (se is SE_Stats stats)
        {
            if (name == "Frost") stats.m_speedModifier = -0.5f;
            if (name == "Rested") stats.m_healthRegenMultiplier = stats.m_staminaRegenMultiplier = 1.5f;
            // Every tier of a health mead heals the same 50, and every tier of a stamina or eitr
            // mead gives the same up-front amount here, while the game's stronger meads restore
            // more than its minor ones.
            if (name.StartsWith("Potion_health")) (stats.m_healthOverTime, stats.m_healthOverTimeDuration) = (50f, ttl);
            if (name.StartsWith("Potion_stamina")) stats.m_staminaUpFront = 80f;
            if (name.StartsWith("Potion_eitr")) stats.m_eitrUpFront = 125f;
        }
        s_effects.Add(se);
    }

    static HitData.DamageTypes Damages(string types, float v)
    {
        var d = new HitData.DamageTypes();
        foreach (string t in (types ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries))
            switch (t)
            {
                case "blunt": d.m_blunt = v; break;
                case "slash": d.m_slash = v; break;
                case "pierce": d.m_pierce = v; break;
                case "chop": d.m_chop = v; break;
                case "pickaxe": d.m_pickaxe = v; break;
                case "fire": d.m_fire = v; break;
                case "frost": d.m_frost = v; break;
                case "lightning": d.m_lightning = v; break;
            }
        return d;
    }

    static ItemDrop Item(string name, string kind, params float[] v)
    {
        Kind k = Kinds[kind];
        float a = v.Length > 0 ? v[0] : 0f;
        var drop = Prefab(name, "item", typeof(Rigidbody), typeof(BoxCollider), typeof(ItemDrop)).GetComponent<ItemDrop>();
        ItemDrop.ItemData.SharedData s = drop.m_itemData.m_shared;
        s.m_name = Word("$item_" + name.ToLowerInvariant(), name);
        s.m_description = s.m_name + "_description";
        (s.m_itemType, s.m_skillType, s.m_maxStackSize, s.m_weight) = (k.Type, k.Skill, k.Stack, k.Weight);
        s.m_icons = new[] { Icon(name) };
        s.m_value = kind == "trophy" ? 10 : name == "Ruby" ? 20 : name == "AmberPearl" ? 10 : name == "Amber" ? 5 : 0;
        bool gear = k.Stack == 1 && k.Station != null;
        if (gear) (s.m_maxQuality, s.m_useDurability, s.m_maxDurability, s.m_durabilityPerLevel) = (4, true, 200f, 50f);
        string damage = kind == "staff" ? (name.Contains("Ice") ? "frost" : name.Contains("Lightning") ? "lightning" : "fire") : k.Damage;
        s.m_damages = Damages(damage, a);
        s.m_damagesPerLevel = Damages(damage, gear ? 6f : 0f);
        if (kind is "helmet" or "chest" or "legs" or "cape") (s.m_armor, s.m_armorPerLevel) = (a, 2f);
        if (kind is "chest" or "legs" && name.Contains("Iron")) s.m_movementModifier = -0.05f;
        if (kind == "shield") (s.m_blockPower, s.m_blockPowerPerLevel, s.m_deflectionForce) = (a, 5f, 20f);
        // Every food burns for 1200 seconds with a regen of 2 here, while the game gives each food
        // its own duration and regen, with berries lasting far shorter than cooked meals.
        if (kind == "food") (s.m_food, s.m_foodStamina, s.m_foodEitr, s.m_foodBurnTime, s.m_foodRegen) = (a, v.ElementAtOrDefault(1), v.ElementAtOrDefault(2), 1200f, 2f);
        if (kind == "mead")
        {
            string se = "Potion_" + string.Join("_", Split(name.Substring(4))).ToLowerInvariant();
            s.m_consumeStatusEffect = s_effects.Find(e => e.name == se);
        }
        Attack at = s.m_attack;
        (at.m_attackType, at.m_attackAnimation, at.m_attackChainLevels) = (k.Attack, k.Anim, k.Attack == AT.Horizontal ? 3 : 0);
        if (kind is "staff" or "bloodstaff") (at.m_attackEitr, at.m_attackStamina) = (15f, 0f);
        if (kind is "staff" or "throw" or "rod") at.m_attackProjectile = Projectile(name.ToLowerInvariant() + "_projectile", damage, a);
        if (kind == "spear") (s.m_secondaryAttack.m_attackType, s.m_secondaryAttack.m_attackAnimation, s.m_secondaryAttack.m_consumeItem, s.m_secondaryAttack.m_attackProjectile) = (AT.Projectile, "spear_throw", true, Projectile(name.ToLowerInvariant() + "_projectile", damage, a, true));
        if (kind is "arrow" or "bolt") at.m_attackProjectile = Projectile(kind == "arrow" ? "bow_projectile" : "arbalest_projectile", null, 0f);
        if (s.m_damages.m_chop > 0f) (at.m_specialHitSkill, at.m_specialHitType) = (ST.WoodCutting, DestructibleType.Tree);
        if (kind == "crossbow") (at.m_requiresReload, at.m_reloadTime) = (true, 2.5f);
        if (kind == "bow") at.m_drawStaminaDrain = 10f;
        string[] fx = k.Effects.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        s.m_hitEffect = Fx(fx.Where(n => !n.Contains("swing")));
        s.m_hitTerrainEffect = Fx(fx.Where(n => !n.Contains("swing")));
        at.m_triggerEffect = Fx(fx.Where(n => n.Contains("swing")));
        drop.m_itemData.m_dropPrefab = drop.gameObject;
        s_items.Add(drop.gameObject);
        return drop;
    }

    static IEnumerable<string> Split(string camel)
    {
        int start = 0;
        for (int i = 1; i <= camel.Length; i++)
            if (i == camel.Length || char.IsUpper(camel[i])) { yield return camel.Substring(start, i - start); start = i; }
    }

    static GameObject Projectile(string name, string damage, float v, bool thrown = false)
    {
        if (s_named.TryGetValue(name, out GameObject have)) return have;
        var p = Prefab(name, "Default", typeof(SphereCollider), typeof(Projectile)).GetComponent<Projectile>();
        p.GetComponent<SphereCollider>().radius = 0.1f;
        (p.m_damage, p.m_gravity, p.m_ttl, p.m_respawnItemOnHit) = (Damages(damage, v), 5f, 4f, thrown);   // a thrown weapon lands as the item
        p.m_hitEffects = Fx(new[] { "vfx_HitSparks" });
        return p.gameObject;
    }

    static void Creature(string name, float hp, F faction, string attacks, string[] drops, string display)
    {
        bool animal = attacks == "animal", boss = faction == F.Boss;
        GameObject go = Prefab(name, "character", typeof(Rigidbody), typeof(CapsuleCollider));
        var capsule = go.GetComponent<CapsuleCollider>();
        (capsule.radius, capsule.height, capsule.center) = boss ? (1.5f, 5f, new Vector3(0f, 2.5f, 0f)) : (0.5f, 1.8f, new Vector3(0f, 0.9f, 0f));
        go.GetComponent<Rigidbody>().mass = boss ? 100f : 10f;   // a hit's push force moves a creature by force / mass
        GameObject visual = Child(go.transform, "Visual");
        var c = (Character)go.AddComponent(animal ? typeof(Character) : typeof(Humanoid));
        c.m_name = Word("$enemy_" + name.ToLowerInvariant().Replace("_", ""), name, display);
        (c.m_health, c.m_faction, c.m_boss) = (hp, faction, boss);
        c.m_eye = Child(go.transform, "EyePos", boss ? 4f : 1.6f).transform;
        Prefab(name + "_ragdoll", "character_ghost", typeof(Rigidbody), typeof(BoxCollider), typeof(Ragdoll));
        (c.m_hitEffects, c.m_deathEffects) = (Fx(new[] { "vfx_BloodHit" }), Fx(new[] { name + "_ragdoll", "vfx_BloodHit" }));
        Wire(c, visual, animal ? typeof(AnimalAI) : typeof(MonsterAI));
        // Only boars, wolves and lox can be tamed, and only the lox gets a saddle, here; the game
        // also tames and saddles others, asksvin among them.
        if (name is "Boar" or "Wolf" or "Lox") go.AddComponent<Tameable>();
        if (name == "Lox") Child(go.transform, "Saddle", 2f).AddComponent<Sadle>();
        var loot = go.AddComponent<CharacterDrop>();
        loot.m_character = c;
        // Every non-boss trophy drops one time in ten and every other drop gives one or two here,
        // while the game sets a chance and an amount for each creature and item.
        loot.m_drops = drops.Select(d => new CharacterDrop.Drop
        {
            m_prefab = s_named[d], m_amountMin = 1, m_amountMax = d.StartsWith("Trophy") ? 1 : 2, m_chance = d.StartsWith("Trophy") && !boss ? 0.1f : 1f
        }).ToList();
        if (c is Humanoid h)
        {
            // Attack damage is derived from health here, so a Greydwarf with 40 health gets
            // round(40^0.55) = 8 on its swipe and round(8 × 0.8) = 6 on its throw, while the
            // game's attack items carry their own damage values.
            float dmg = Mathf.Round(Mathf.Pow(hp, 0.55f));
            var items = new List<ItemDrop> { Item(name + "_attack", "claw", dmg) };
            items[0].m_itemData.m_shared.m_aiAttackRange = 1.4f;   // closes in to where its swipe reaches
            foreach (string a in attacks.Split('+', StringSplitOptions.RemoveEmptyEntries))
            {
                ItemDrop item = Item(name + "_" + a, a is "heal" or "protect" ? "support" : "throw", Mathf.Round(dmg * 0.8f));
                item.m_itemData.m_shared.m_aiTargetType = a == "heal" ? ItemDrop.ItemData.AiTarget.FriendHurt : a == "protect" ? ItemDrop.ItemData.AiTarget.Friends : ItemDrop.ItemData.AiTarget.Enemy;
                items.Add(item);
            }
            h.m_defaultItems = items.Select(i => i.gameObject).ToArray();
        }
    }

    // The components a character finds on itself when it wakes, set on the prefab the way the game's prefabs hold them.
    static void Wire(Character c, GameObject visual, Type ai)
    {
        var anim = visual.AddComponent<Animator>();
        var events = visual.AddComponent<CharacterAnimEvent>();
        var zanim = c.gameObject.AddComponent<ZSyncAnimation>();
        (zanim.m_animator, events.m_animator, events.m_character) = (anim, anim, c);
        (c.m_nview, c.m_body, c.m_collider, c.m_animator, c.m_zanim) = (c.GetComponent<ZNetView>(), c.GetComponent<Rigidbody>(), c.GetComponent<Collider>(), anim, zanim);
        if (ai == null) return;
        var brain = (BaseAI)c.gameObject.AddComponent(ai);
        (brain.m_character, brain.m_nview, c.m_baseAI) = (c, c.m_nview, brain);
    }

    static GameObject Piece(string name, string station, string resources)
    {
        GameObject go = Prefab(name, "piece", typeof(BoxCollider), typeof(Piece), typeof(WearNTear));
        var piece = go.GetComponent<Piece>();
        piece.m_name = station;
        piece.m_icon = Icon(name);
        piece.m_resources = resources.Split(',').Select(r => new Piece.Requirement { m_resItem = Item<ItemDrop>(r.Split('*')[0]), m_amount = (int)Num(r.Split('*')[1]) }).ToArray();
        var wear = go.GetComponent<WearNTear>();
        (wear.m_health, wear.m_materialType) = (1000f, name.StartsWith("stone") ? WearNTear.MaterialType.Stone : WearNTear.MaterialType.Wood);
        if (name == "fermenter")
            go.AddComponent<Fermenter>().m_conversion.Add(new Fermenter.ItemConversion { m_from = Item<ItemDrop>("MeadBaseTasty"), m_to = Item<ItemDrop>("MeadTasty"), m_producedItems = 6 });
        if (name == "piece_cookingstation")
        {
            var cook = go.AddComponent<CookingStation>();
            cook.m_slots = new[] { Child(go.transform, "slot0", 0.5f).transform };
            cook.m_conversion.Add(new CookingStation.ItemConversion { m_from = Item<ItemDrop>("RawMeat"), m_to = Item<ItemDrop>("CookedMeat"), m_cookTime = 2f });
        }
        if (name == "Karve") go.AddComponent<Ship>();
        if (name is "fermenter" or "piece_cookingstation" or "Karve") return go;
        if (!name.StartsWith("piece_") && name != "forge" && name != "blackforge") return go;
        var cs = go.AddComponent<CraftingStation>();
        (cs.m_name, cs.m_craftingSkill) = (station, name == "piece_cauldron" ? ST.Cooking : ST.Crafting);
        var marker = Child(go.transform, "AreaMarker").AddComponent<CircleProjector>();
        (marker.m_radius, marker.m_prefab) = (20f, Child(s_prefabs, "AreaMarkerSegment"));
        marker.m_prefab.AddComponent<MeshRenderer>();
        if (name == "piece_magetable")
            Child(go.transform, "GuidePoint").AddComponent<GuidePoint>().m_text = new Raven.RavenText
            {
                m_key = "magetable", m_topic = "$tutorial_magetable_topic", m_label = "$tutorial_magetable_label", m_text = "$tutorial_magetable_text"
            };
        return go;
    }

    static GameObject Gatherable(string[] f, GameObject log)
    {
        GameObject go = Prefab(f[0], "static_solid", typeof(CapsuleCollider));
        var table = new DropTable { m_dropMin = 1, m_dropMax = 1 };
        foreach (string d in f[3].Split(',')) table.m_drops.Add(new DropTable.DropData { m_item = s_named[d.Split('*')[0]], m_stackMin = (int)Num(d.Split('*')[1]), m_stackMax = (int)Num(d.Split('*')[1]) });
        float hp = Num(f[2]);
        switch (f[1])
        {
            case "tree": var tree = go.AddComponent<TreeBase>(); (tree.m_health, tree.m_dropWhenDestroyed, tree.m_logPrefab) = (hp, table, log); break;
            case "log": var l = go.AddComponent<TreeLog>(); (l.m_health, l.m_dropWhenDestroyed) = (hp, table); return go;
            case "rock": var r = go.AddComponent<MineRock>(); (r.m_health, r.m_dropItems) = (hp, table); break;
            default: var r5 = go.AddComponent<MineRock5>(); (r5.m_health, r5.m_dropItems) = (hp, table); break;
        }
        return log;
    }

    // The game's recipe for a crafted item: its kind's station and a plain material cost.
    static void Recipe(string item, string kind)
    {
        string station = Kinds[kind].Station;
        string metal = new[] { "Bronze", "Iron", "Silver", "BlackMetal", "Flametal", "Carapace", "Copper" }
            .FirstOrDefault(m => item.IndexOf(m, StringComparison.OrdinalIgnoreCase) >= 0);
        if (station == "piece_workbench" && metal != null) station = "forge";
        // Meads are brewed at the cauldron here, six at a time from honey and blueberries, while
        // in the game the cauldron makes a single mead base, which a fermenter then turns into
        // meads.
        string[] cost = station switch
        {
            "forge" => new[] { "Wood*2", metal + "*8" },
            "piece_magetable" => new[] { "YggdrasilWood*10", "Eitr*16" },
            "piece_cauldron" => kind == "mead" ? new[] { "Honey*10", "Blueberries*5" } : new[] { "Honey*2", "Mushroom*2" },
            _ => kind is "arrow" or "bolt" ? new[] { "Wood*8", "Feathers*2" } : new[] { "Wood*10", "LeatherScraps*2" }
        };
        var r = ScriptableObject.CreateInstance<Recipe>();
        r.name = "Recipe_" + item;
        (r.m_item, r.m_amount, r.m_craftingStation, r.m_repairStation) = (Item<ItemDrop>(item), kind is "arrow" or "bolt" ? 20 : kind == "mead" ? 6 : 1,
            Item<CraftingStation>(station), Item<CraftingStation>(station));
        r.m_resources = cost.Select(c => new Piece.Requirement { m_resItem = Item<ItemDrop>(c.Split('*')[0]), m_amount = (int)Num(c.Split('*')[1]), m_amountPerLevel = 1 }).ToArray();
        s_recipes.Add(r);
    }

    // The local player's prefab: skills, inventory (through Humanoid), equipment visuals and the animator's cast clips.
    static void PlayerPrefab()
    {
        GameObject go = Prefab("Player", "character", typeof(Rigidbody), typeof(CapsuleCollider), typeof(Skills));
        var capsule = go.GetComponent<CapsuleCollider>();
        (capsule.radius, capsule.height, capsule.center) = (0.5f, 1.8f, new Vector3(0f, 0.9f, 0f));
        go.GetComponent<Rigidbody>().mass = 10f;
        var skills = go.GetComponent<Skills>();
        skills.m_skills = Enum.GetValues<ST>().Where(t => t != ST.None)
            .Select(t => new Skills.SkillDef { m_skill = t, m_icon = Icon(t.ToString()), m_description = Word("$skill_" + t.ToString().ToLowerInvariant(), t.ToString()) + "_description" }).ToList();
        GameObject visual = Child(go.transform, "Visual");
        var vis = go.AddComponent<VisEquipment>();
        (vis.m_rightHand, vis.m_leftHand) = (Child(visual.transform, "RightHand", 1.2f).transform, Child(visual.transform, "LeftHand", 1.2f).transform);
        var p = go.AddComponent<Player>();
        go.AddComponent<PlayerController>();
        (p.m_name, p.m_faction, p.m_health, p.m_skills, p.m_visEquipment) = ("Human", F.Players, 25f, skills, vis);
        p.m_eye = Child(go.transform, "EyePos", 1.6f).transform;
        p.m_unarmedWeapon = Item("PlayerUnarmed", "unarmed", 4f);
        Wire(p, visual, null);
        p.m_animator.runtimeAnimatorController = new RuntimeAnimatorController
        {
            animationClips = CastClips.SelectMany(c => new[] { "HumanM_" + c, "HumanF_" + c }).Select(c => new AnimationClip { name = c, length = 1.2f }).ToArray()
        };
        s_playerPrefab = go;
    }
}
}
