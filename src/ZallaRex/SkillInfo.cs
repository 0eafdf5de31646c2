/*
 * Holds a fixed, in-memory table of descriptive text for each skill, keyed by a lowercase skill
 * id. Every entry pairs an array of stat-effect rows with an array of EXP-earning rows. The whole
 * dictionary is built once, the first time the static class is touched, by one collection
 * initializer that calls R for every row and wraps each pair of arrays in an Info. Row and Info
 * are plain holders with public fields. Nothing here reads, parses or evaluates the text, so
 * per-level rates and EXP formulas exist only as strings, and the All field is the only way in.
 */
using System.Collections.Generic;

namespace ZallaRex
{
    // Reference tables for each skill, in two groups of rows: effects on the player's stats,
    // and earning EXP. A row's note may be null for none.
    internal static class SkillInfoData
    {
        /// <summary>
        /// Shorthand factory that keeps each table row on one line. The positional arguments map to
        /// Name, Value and Note in that order, so swapping the last two would put the explanation
        /// in the value column without any error. Each call builds a new Row, so rows with
        /// identical text under different skills are separate objects, and editing one never
        /// changes another. It does no checks. Several rows pass null for Note and it is stored as
        /// null, while every shown row gives a non-null Name and Value. Being static, it can be
        /// called while All is being initialized.
        /// </summary>
        private static Row R(string n, string v, string note) { return new Row { Name = n, Value = v, Note = note }; }
        /// <summary>
        /// Keys are lowercase ids with no spaces, such as animalhandling and pickaxes. The default
        /// string comparer makes lookups ordinal and case-sensitive, so "Swords" or "animal
        /// handling" would not match. The indexer throws KeyNotFoundException for a missing key,
        /// while TryGetValue returns false. The initializer calls Add for each entry, so a repeated
        /// key would throw during type initialization and leave the whole class unusable; the 44
        /// keys shown are all distinct. readonly only stops the field being reassigned, so the
        /// dictionary, its Info objects and their arrays can still be changed by code in the
        /// assembly.
        /// </summary>
        internal static readonly Dictionary<string, Info> All = new Dictionary<string, Info>
        { { "swords", new Info(new[]
        {
            R("Lowest damage roll", "+0.6% per level", "Same as vanilla"),
            R("Highest damage roll", "+0.6% per level", "Same as vanilla"),
            R("Attack stamina cost", "−0.4% per level", "−40% at 100, shown on the tooltip"),
            R("Physical crit chance with 1H swords", "+0.1% per level", "+10% at 100"),
            R("Crit damage with 1H swords", "+0.5% per level", "+50% at 100"),
        }, new[]
        {
            R("Sword hit on a creature", "1.5 × √(damage ÷ 10) EXP per hit", "Damage that lands after resistances, capped at the health it had left, so a big one-shot on a deer still gives only its health in EXP. Monsters and wild animals (deer, hares) count; tames and players don't. Every enemy a swing or slam hits gives its own EXP, so fighting crowds isn't penalized. About 13,500 hits to 100 in the Meadows, 3,500 in Ashlands"),
            R("Sword hit on an object", "No EXP", "Weapons never level from objects, trees or rocks. How gathering skills level from hits is decided with Woodcutting and Mining"),
            R("Parry or block with a 1H sword", "+1 Swords (1H) on every block and parry", "Blocking itself earns EXP from the damage blocked (see the Blocking tab)"),
        }) },
        { "greatswords", new Info(new[]
        {
            R("Lowest damage roll", "+0.6% per level", "Same as vanilla"),
            R("Highest damage roll", "+0.6% per level", "Same as vanilla"),
            R("Attack stamina cost", "−0.4% per level", "−40% at 100"),
            R("Physical crit chance with greatswords", "+0.1% per level", "+10% at 100"),
            R("Crit damage with greatswords", "+0.5% per level", "+50% at 100"),
        }, new[]
        {
            R("Greatsword hit on a creature", "1.5 × √(damage ÷ 10) EXP per hit", "Damage that lands after resistances, capped at the health it had left, so a big one-shot on a deer still gives only its health in EXP. Monsters and wild animals (deer, hares) count; tames and players don't. Every enemy a swing or slam hits gives its own EXP, so fighting crowds isn't penalized. About 13,500 hits to 100 in the Meadows, 3,500 in Ashlands"),
            R("Greatsword hit on an object", "No EXP", "Weapons never level from objects, trees or rocks. How gathering skills level from hits is decided with Woodcutting and Mining"),
            R("Parry or block with a greatsword", "+1 Greatswords on every block and parry", "Blocking itself earns EXP from the damage blocked (see the Blocking tab)"),
        }) },
        { "knives", new Info(new[]
        {
            R("Lowest damage roll", "+0.6% per level", "Same as every melee weapon"),
            R("Highest damage roll", "+0.6% per level", null),
            R("Attack stamina cost", "−0.4% per level", "−40% at 100"),
            R("Physical crit chance with knives", "+0.1% per level", "+10% at 100"),
            R("Crit damage with knives", "+0.5% per level", "+50% at 100"),
        }, new[]
        {
            R("Knife hit on a creature", "1.5 × √(damage ÷ 10) EXP per hit", "Damage that lands after resistances, capped at the health it had left, so a big one-shot on a deer still gives only its health in EXP. Monsters and wild animals (deer, hares) count; tames and players don't. Every enemy a swing or slam hits gives its own EXP, so fighting crowds isn't penalized. About 13,500 hits to 100 in the Meadows, 3,500 in Ashlands"),
            R("Knife hit on an object", "No EXP", "Weapons never level from objects, trees or rocks. How gathering skills level from hits is decided with Woodcutting and Mining"),
            R("Parry or block with knives", "+1 Knives on every block and parry", "Blocking itself earns EXP from the damage blocked (see the Blocking tab)"),
        }) },
        { "axes", new Info(new[]
        {
            R("Lowest damage roll", "+0.6% per level", "Same as every melee weapon"),
            R("Highest damage roll", "+0.6% per level", null),
            R("Attack stamina cost", "−0.4% per level", "−40% at 100"),
            R("Physical crit chance with axes", "+0.1% per level", "+10% at 100"),
            R("Crit damage with axes", "+0.5% per level", "+50% at 100"),
        }, new[]
        {
            R("Axe hit on a creature", "1.5 × √(damage ÷ 10) EXP per hit", "Damage that lands after resistances, capped at the health it had left, so a big one-shot on a deer still gives only its health in EXP. Monsters and wild animals (deer, hares) count; tames and players don't. Every enemy a swing or slam hits gives its own EXP, so fighting crowds isn't penalized. About 13,500 hits to 100 in the Meadows, 3,500 in Ashlands"),
            R("Axe hit on an object", "No EXP", "Weapons never level from objects, trees or rocks. How gathering skills level from hits is decided with Woodcutting and Mining"),
            R("Parry or block with axes", "+1 Axes on every block and parry", "Blocking itself earns EXP from the damage blocked (see the Blocking tab)"),
        }) },
        { "battleaxes", new Info(new[]
        {
            R("Lowest damage roll", "+0.6% per level", "Same as every melee weapon"),
            R("Highest damage roll", "+0.6% per level", null),
            R("Attack stamina cost", "−0.4% per level", "−40% at 100"),
            R("Physical crit chance with battleaxes", "+0.1% per level", "+10% at 100"),
            R("Crit damage with battleaxes", "+0.5% per level", "+50% at 100"),
        }, new[]
        {
            R("Battleaxe hit on a creature", "1.5 × √(damage ÷ 10) EXP per hit", "Damage that lands after resistances, capped at the health it had left, so a big one-shot on a deer still gives only its health in EXP. Monsters and wild animals (deer, hares) count; tames and players don't. Every enemy a swing or slam hits gives its own EXP, so fighting crowds isn't penalized. About 13,500 hits to 100 in the Meadows, 3,500 in Ashlands"),
            R("Battleaxe hit on an object", "No EXP", "Weapons never level from objects, trees or rocks. How gathering skills level from hits is decided with Woodcutting and Mining"),
            R("Parry or block with a battleaxe", "+1 Battleaxes on every block and parry", "Blocking itself earns EXP from the damage blocked (see the Blocking tab)"),
        }) },
        { "clubs", new Info(new[]
        {
            R("Lowest damage roll", "+0.6% per level", "Same as every melee weapon"),
            R("Highest damage roll", "+0.6% per level", null),
            R("Attack stamina cost", "−0.4% per level", "−40% at 100"),
            R("Physical crit chance with clubs", "+0.1% per level", "+10% at 100"),
            R("Crit damage with clubs", "+0.5% per level", "+50% at 100"),
        }, new[]
        {
            R("Club hit on a creature", "1.5 × √(damage ÷ 10) EXP per hit", "Damage that lands after resistances, capped at the health it had left, so a big one-shot on a deer still gives only its health in EXP. Monsters and wild animals (deer, hares) count; tames and players don't. Every enemy a swing or slam hits gives its own EXP, so fighting crowds isn't penalized. About 13,500 hits to 100 in the Meadows, 3,500 in Ashlands"),
            R("Club hit on an object", "No EXP", "Weapons never level from objects, trees or rocks. How gathering skills level from hits is decided with Woodcutting and Mining"),
            R("Parry or block with a club", "+1 Clubs on every block and parry", "Blocking itself earns EXP from the damage blocked (see the Blocking tab)"),
        }) },
        { "sledges", new Info(new[]
        {
            R("Lowest damage roll", "+0.6% per level", "Same as every melee weapon"),
            R("Highest damage roll", "+0.6% per level", null),
            R("Attack stamina cost", "−0.4% per level", "−40% at 100"),
            R("Physical crit chance with sledges", "+0.1% per level", "+10% at 100"),
            R("Crit damage with sledges", "+0.5% per level", "+50% at 100"),
        }, new[]
        {
            R("Sledge hit on a creature", "1.5 × √(damage ÷ 10) EXP per hit", "Damage that lands after resistances, capped at the health it had left, so a big one-shot on a deer still gives only its health in EXP. Monsters and wild animals (deer, hares) count; tames and players don't. Every enemy a swing or slam hits gives its own EXP, so fighting crowds isn't penalized. About 13,500 hits to 100 in the Meadows, 3,500 in Ashlands"),
            R("Sledge hit on an object", "No EXP", "Weapons never level from objects, trees or rocks. How gathering skills level from hits is decided with Woodcutting and Mining"),
            R("Parry or block with a sledge", "+1 Sledges on every block and parry", "Blocking itself earns EXP from the damage blocked (see the Blocking tab)"),
        }) },
        { "spears", new Info(new[]
        {
            R("Lowest damage roll", "+0.6% per level", "Same as every melee weapon"),
            R("Highest damage roll", "+0.6% per level", null),
            R("Attack stamina cost", "−0.4% per level", "−40% at 100"),
            R("Physical crit chance with spears", "+0.1% per level", "+10% at 100"),
            R("Crit damage with spears", "+0.5% per level", "+50% at 100"),
            R("Throw speed", "+1% per level", "+100% at 100 (twice as fast): flatter arc, longer reach"),
        }, new[]
        {
            R("Spear hit on a creature (stab or throw)", "1.5 × √(damage ÷ 10) EXP per hit", "Damage that lands after resistances, capped at the health it had left, so a big one-shot on a deer still gives only its health in EXP. Monsters and wild animals (deer, hares) count; tames and players don't. Every enemy a swing or slam hits gives its own EXP, so fighting crowds isn't penalized. About 13,500 hits to 100 in the Meadows, 3,500 in Ashlands"),
            R("Spear hit on an object", "No EXP", "Weapons never level from objects, trees or rocks. How gathering skills level from hits is decided with Woodcutting and Mining"),
            R("Parry or block with a spear", "+1 Spears on every block and parry", "Blocking itself earns EXP from the damage blocked (see the Blocking tab)"),
        }) },
        { "polearms", new Info(new[]
        {
            R("Lowest damage roll", "+0.6% per level", "Same as every melee weapon"),
            R("Highest damage roll", "+0.6% per level", null),
            R("Attack stamina cost", "−0.4% per level", "−40% at 100"),
            R("Physical crit chance with polearms", "+0.1% per level", "+10% at 100"),
            R("Crit damage with polearms", "+0.5% per level", "+50% at 100"),
        }, new[]
        {
            R("Polearm hit on a creature", "1.5 × √(damage ÷ 10) EXP per hit", "Damage that lands after resistances, capped at the health it had left, so a big one-shot on a deer still gives only its health in EXP. Monsters and wild animals (deer, hares) count; tames and players don't. Every enemy a swing or slam hits gives its own EXP, so fighting crowds isn't penalized. About 13,500 hits to 100 in the Meadows, 3,500 in Ashlands"),
            R("Polearm hit on an object", "No EXP", "Weapons never level from objects, trees or rocks. How gathering skills level from hits is decided with Woodcutting and Mining"),
            R("Parry or block with a polearm", "+1 Polearms on every block and parry", "Blocking itself earns EXP from the damage blocked (see the Blocking tab)"),
        }) },
        { "fists", new Info(new[]
        {
            R("Lowest damage roll", "+0.6% per level", "Same as every melee weapon"),
            R("Highest damage roll", "+0.6% per level", null),
            R("Attack stamina cost", "−0.4% per level", "−40% at 100"),
            R("Physical crit chance unarmed", "+0.1% per level", "+10% at 100"),
            R("Crit damage unarmed", "+0.5% per level", "+50% at 100"),
        }, new[]
        {
            R("Punch or claw hit on a creature", "1.5 × √(damage ÷ 10) EXP per hit", "Damage that lands after resistances, capped at the health it had left, so a big one-shot on a deer still gives only its health in EXP. Monsters and wild animals (deer, hares) count; tames and players don't. Every enemy a swing or slam hits gives its own EXP, so fighting crowds isn't penalized. About 13,500 hits to 100 in the Meadows, 3,500 in Ashlands"),
            R("Punch or claw hit on an object", "No EXP", "Weapons never level from objects, trees or rocks. How gathering skills level from hits is decided with Woodcutting and Mining"),
            R("Parry or block unarmed", "+1 Unarmed on every block and parry", "Blocking itself earns EXP from the damage blocked (see the Blocking tab)"),
        }) },
        { "bows", new Info(new[]
        {
            R("Damage roll", "+0.6% per level", "Same as vanilla"),
            R("Draw time", "−0.8% per level", "Kept from vanilla: a 1 s draw takes 0.8 s at 25, 0.6 s at 50, 0.2 s at 100"),
            R("Draw stamina drain", "−0.4% per level", "−40% at 100, same as melee attack stamina"),
            R("Arrow speed", "+1% per level", "+100% at 100 (twice as fast): flatter arc, longer reach, same as spear throws"),
            R("Physical crit chance with bows", "+0.1% per level", "+10% at 100"),
            R("Crit damage with bows", "+0.5% per level", "+50% at 100"),
        }, new[]
        {
            R("Arrow hit", "1.5 × √(damage ÷ 10) EXP per hit", "Damage that lands after resistances, capped at the health it had left, so a big one-shot on a deer still gives only its health in EXP. Monsters and wild animals (deer, hares) count; tames and players don't. Every enemy a swing or slam hits gives its own EXP, so fighting crowds isn't penalized. About 13,500 hits to 100 in the Meadows, 3,500 in Ashlands"),
        }) },
        { "crossbows", new Info(new[]
        {
            R("Damage roll", "+0.6% per level", "Same as vanilla"),
            R("Reload time", "−0.5% per level", "Kept from vanilla"),
            R("Reload stamina", "No extra reduction", "The faster reload already cuts it about 50% by level 100"),
            R("Bolt speed", "+1% per level", "+100% at 100, same as arrows and spear throws"),
            R("Physical crit chance with crossbows", "+0.1% per level", "+10% at 100"),
            R("Crit damage with crossbows", "+0.5% per level", "+50% at 100"),
        }, new[]
        {
            R("Bolt hit", "1.5 × √(damage ÷ 10) EXP per hit", "The shared weapon rule (damage after resistances, capped at the health it had left)"),
            R("Long-range bonus", "None", "Left out: the damage rule already covers EXP"),
        }) },
        { "blocking", new Info(new[]
        {
            R("Block power", "+0.75% per level", "Counted from 0, no jump: +7.5% at 10, +18.75% at 25, +37.5% at 50, +75% at 100"),
            R("Parry window", "No change from skill", "0.25 s base; Bulwark and Epic Loot's Modify Parry Window add to it, capped at 0.5 s total. Shown on the Stats page"),
            R("Block stamina", "Same as vanilla", "No change with skill and no refund"),
            R("Perfect block effect", "Same as vanilla", null),
        }, new[]
        {
            R("Block", "1.5 × √(damage blocked ÷ 10)", "The weapon rule, using damage you blocked instead of dealt: bigger hits teach more"),
            R("Parry", "Double the block EXP", "Same 2× vanilla gives a parry over a block"),
            R("Weapon EXP on block or parry", "+1 to the weapon in your hand", "Already approved on the weapon tabs"),
        }) },
        { "dodge", new Info(new[]
        {
            R("Dodge stamina cost", "−0.5% per level", "Kept from vanilla (−50% at 100). All dodge stamina cuts together (skill, Flow State, gear, buffs) are capped at −80%, so a dodge always costs at least 20%"),
            R("Invincibility window", "No change", "Kept as vanilla's animation timing"),
            R("Dodge distance", "+0.3% per level", "+15% at 50, +30% at 100. Same roll time and invincibility, just more ground covered"),
            R("Perfect dodge stamina refund", "Counts toward the 80% cap", "After a perfect dodge's refund, the dodge has still cost at least 20% of its full price"),
        }, new[]
        {
            R("Dodge roll", "1 EXP per dodge within 5 m of an enemy", "Measured to the enemy's edge, so big creatures like trolls count when you're in their reach. Rolling with no enemy nearby gives nothing, so it can't be farmed at base"),
            R("Perfect dodge", "1.5 × √(damage avoided ÷ 10) × 2", "Instead of the 1 EXP: the blocking rule, using the damage you rolled through (before your armor and resistances), doubled like a parry (about 9.5 EXP for a 100-damage hit, 3 for a 10-damage one). The game cancels a dodged hit before working out its damage, so it's read from the attack itself: weapon, attack strength, stars and ZallaRex's monster scaling (projectiles use their own damage)"),
        }) },
        { "run", new Info(new[]
        {
            R("Sprint speed", "+0.35% per level", "+35% at 100: a bit more than vanilla"),
            R("Sprint stamina drain", "−0.5% per level", "Kept from vanilla; all sprint stamina cuts capped at −80%, like dodging"),
        }, new[]
        {
            R("Sprinting", "1 EXP per second of sprinting + meters sprinted ÷ 4", "The distance part is added when you stop. At about 7 m/s that's about 2.75 EXP per second (about 9.5 m/s at level 100: about 3.4). 0→100 takes roughly 2 hours of sprinting instead of 5.6"),
        }) },
        { "jump", new Info(new[]
        {
            R("Jump force", "Vanilla's +0.4% and an extra +0.25% per level, multiplied: ×1.17 at 25, ×1.35 at 50, ×1.75 at 100", null),
            R("Fall damage", "−0.5% per level", null),
            R("Safe fall height", "+0.03 m per level", "Counted from 0: 5.5 m at 50, 7 m at 100"),
            R("Jump stamina", "−0.3% per level", "−30% at 100. All jump stamina cuts together capped at −80%, like dodge and sprint"),
        }, new[]
        {
            R("Jumping", "1 EXP per second since your last jump, up to 15", "A jump 7 s after the last gives 7, one after 20 s gives 15. Spam-jumping gives almost nothing; jumps you actually use level it"),
        }) },
        { "swim", new Info(new[]
        {
            R("Swim speed", "+0.02 m/s per level (2 m/s at level 0, 4 m/s at 100)", null),
            R("Swim stamina drain", "Vanilla's drop + extra −0.5% per level", "All swim stamina cuts capped at −80%"),
        }, new[]
        {
            R("Swimming", "1 EXP per second + meters swum ÷ 4", "The same idea as Run: the distance part is added when you stop or leave the water"),
        }) },
        { "sneak", new Info(new[]
        {
            R("Sneak stamina drain", "Same as vanilla", "No 80% cap: crouch-walking is light work, so vanilla's −75% at 100 (plus any gear) stands"),
            R("How visible you are while crouched", "Level 0 as vanilla, level 100: 10% dark, 40% bright", "Slides evenly between: level 50 is 30% dark, 70% bright"),
            R("Sneak speed", "Normal walking speed at 100, growing evenly from 0", null),
            R("Noise", "−0.5% per level", "Counted from 0, no dead zone: −25% at 50, −50% at 100"),
            R("Backstab damage", "+1% per level", "+100% at 100, from 0."),
        }, new[]
        {
            R("Sneaking", "1 EXP per second + 0.5 per extra unaware enemy", "Counts up to 10 enemies: 5.5 EXP per second at most. Drops to 0.1 per second once any nearby enemy spots you, like vanilla"),
        }) },
        { "fire", new Info(new[]
        {
            R("Damage roll (staffs)", "+0.6% per level", "Same as vanilla"),
            R("Spell damage and healing", "+0.3% per level", "+30% at 100, for Fire spells and staffs (ZallaRex class spells included)"),
            R("Eitr cost", "None", "Removed 2026-11-03: school levels no longer cut Eitr costs (spells or staffs); gear and food bring more Eitr instead"),
            R("Health cost (blood spells)", "None", "Removed 2026-11-03, same as Eitr cost"),
            R("Which school a staff or wand uses", "Its element decides", "Physical damage on it is ignored; with two elements, the bigger one wins. EXP, per-level bonuses and break points all follow that school. Set exceptions: Dead Raiser = Summoning, Staff of Protection = Holy, Staff of Healing = Nature"),
            R("Staff and wand aim (spread)", "Never depends on skill", "Always the spread vanilla gives at skill 100, for every staff and wand (vanilla, ZallaRex and other mods'). Skill raises damage instead"),
        }, new[]
        {
            R("Damage", "1.5 × √(damage ÷ 10) per hit", "The weapon rule: after resistances, capped at the health it had left, every enemy hit counts"),
            R("Healing", "1.5 × √(health or Eitr restored ÷ 10)", "Only what's actually restored (no overheal, no overfill). You, party, tames and summons all count; heals over time count each tick. Buffs that don't damage, heal or restore Eitr give no EXP"),
            R("Shields", "Damage absorbed counts as healing", null),
            R("Damage + healing spells", "Both parts count", "For the spell's own school"),
        }) },
        { "frost", new Info(new[]
        {
            R("Damage roll (staffs)", "+0.6% per level", "Same as vanilla"),
            R("Spell damage and healing", "+0.3% per level", "+30% at 100, for Frost spells and staffs (ZallaRex class spells included)"),
            R("Eitr cost", "None", "Removed 2026-11-03: school levels no longer cut Eitr costs (spells or staffs); gear and food bring more Eitr instead"),
            R("Health cost (blood spells)", "None", "Removed 2026-11-03, same as Eitr cost"),
            R("Which school a staff or wand uses", "Its element decides", "Physical damage on it is ignored; with two elements, the bigger one wins. EXP, per-level bonuses and break points all follow that school. Set exceptions: Dead Raiser = Summoning, Staff of Protection = Holy, Staff of Healing = Nature"),
            R("Staff and wand aim (spread)", "Never depends on skill", "Always the spread vanilla gives at skill 100, for every staff and wand (vanilla, ZallaRex and other mods'). Skill raises damage instead"),
        }, new[]
        {
            R("Damage", "1.5 × √(damage ÷ 10) per hit", "The weapon rule: after resistances, capped at the health it had left, every enemy hit counts"),
            R("Healing", "1.5 × √(health or Eitr restored ÷ 10)", "Only what's actually restored (no overheal, no overfill). You, party, tames and summons all count; heals over time count each tick. Buffs that don't damage, heal or restore Eitr give no EXP"),
            R("Shields", "Damage absorbed counts as healing", null),
            R("Damage + healing spells", "Both parts count", "For the spell's own school"),
        }) },
        { "lightning", new Info(new[]
        {
            R("Damage roll (staffs)", "+0.6% per level", "Same as vanilla"),
            R("Spell damage and healing", "+0.3% per level", "+30% at 100, for Lightning spells and staffs (ZallaRex class spells included)"),
            R("Eitr cost", "None", "Removed 2026-11-03: school levels no longer cut Eitr costs (spells or staffs); gear and food bring more Eitr instead"),
            R("Health cost (blood spells)", "None", "Removed 2026-11-03, same as Eitr cost"),
            R("Which school a staff or wand uses", "Its element decides", "Physical damage on it is ignored; with two elements, the bigger one wins. EXP, per-level bonuses and break points all follow that school. Set exceptions: Dead Raiser = Summoning, Staff of Protection = Holy, Staff of Healing = Nature"),
            R("Staff and wand aim (spread)", "Never depends on skill", "Always the spread vanilla gives at skill 100, for every staff and wand (vanilla, ZallaRex and other mods'). Skill raises damage instead"),
        }, new[]
        {
            R("Damage", "1.5 × √(damage ÷ 10) per hit", "The weapon rule: after resistances, capped at the health it had left, every enemy hit counts"),
            R("Healing", "1.5 × √(health or Eitr restored ÷ 10)", "Only what's actually restored (no overheal, no overfill). You, party, tames and summons all count; heals over time count each tick. Buffs that don't damage, heal or restore Eitr give no EXP"),
            R("Shields", "Damage absorbed counts as healing", null),
            R("Damage + healing spells", "Both parts count", "For the spell's own school"),
        }) },
        { "arcane", new Info(new[]
        {
            R("Damage roll (staffs)", "+0.6% per level", "Same as vanilla"),
            R("Spell damage and healing", "+0.3% per level", "+30% at 100, for Arcane spells and staffs (ZallaRex class spells included)"),
            R("Eitr cost", "None", "Removed 2026-11-03: school levels no longer cut Eitr costs (spells or staffs); gear and food bring more Eitr instead"),
            R("Health cost (blood spells)", "None", "Removed 2026-11-03, same as Eitr cost"),
            R("Which school a staff or wand uses", "Its element decides", "Physical damage on it is ignored; with two elements, the bigger one wins. EXP, per-level bonuses and break points all follow that school. Set exceptions: Dead Raiser = Summoning, Staff of Protection = Holy, Staff of Healing = Nature"),
            R("Staff and wand aim (spread)", "Never depends on skill", "Always the spread vanilla gives at skill 100, for every staff and wand (vanilla, ZallaRex and other mods'). Skill raises damage instead"),
        }, new[]
        {
            R("Damage", "1.5 × √(damage ÷ 10) per hit", "The weapon rule: after resistances, capped at the health it had left, every enemy hit counts"),
            R("Healing", "1.5 × √(health or Eitr restored ÷ 10)", "Only what's actually restored (no overheal, no overfill). You, party, tames and summons all count; heals over time count each tick. Buffs that don't damage, heal or restore Eitr give no EXP"),
            R("Shields", "Damage absorbed counts as healing", null),
            R("Damage + healing spells", "Both parts count", "For the spell's own school"),
        }) },
        { "spatial", new Info(new[]
        {
            R("Damage roll (staffs)", "+0.6% per level", "Same as vanilla"),
            R("Spell damage and healing", "+0.3% per level", "+30% at 100, for Spatial spells and staffs (ZallaRex class spells included)"),
            R("Eitr cost", "None", "Removed 2026-11-03: school levels no longer cut Eitr costs (spells or staffs); gear and food bring more Eitr instead"),
            R("Health cost (blood spells)", "None", "Removed 2026-11-03, same as Eitr cost"),
            R("Which school a staff or wand uses", "Its element decides", "Physical damage on it is ignored; with two elements, the bigger one wins. EXP, per-level bonuses and break points all follow that school. Set exceptions: Dead Raiser = Summoning, Staff of Protection = Holy, Staff of Healing = Nature"),
            R("Staff and wand aim (spread)", "Never depends on skill", "Always the spread vanilla gives at skill 100, for every staff and wand (vanilla, ZallaRex and other mods'). Skill raises damage instead"),
        }, new[]
        {
            R("Damage", "1.5 × √(damage ÷ 10) per hit", "The weapon rule: after resistances, capped at the health it had left, every enemy hit counts"),
            R("Healing", "1.5 × √(health or Eitr restored ÷ 10)", "Only what's actually restored (no overheal, no overfill). You, party, tames and summons all count; heals over time count each tick. Buffs that don't damage, heal or restore Eitr give no EXP"),
            R("Shields", "Damage absorbed counts as healing", null),
            R("Damage + healing spells", "Both parts count", "For the spell's own school"),
        }) },
        { "holy", new Info(new[]
        {
            R("Damage roll (staffs)", "+0.6% per level", "Same as vanilla"),
            R("Spell damage and healing", "+0.3% per level", "+30% at 100, for Holy spells and staffs (ZallaRex class spells included)"),
            R("Eitr cost", "None", "Removed 2026-11-03: school levels no longer cut Eitr costs (spells or staffs); gear and food bring more Eitr instead"),
            R("Health cost (blood spells)", "None", "Removed 2026-11-03, same as Eitr cost"),
            R("Spell crit chance", "+0.1% per level", "+10% at 100"),
            R("Spell crit damage", "+0.5% per level", "+50% at 100. Heals can crit too (spell crit chance), but a heal crit is the base ×2: crit damage bonuses from skills and gear never raise it. Only talents made for it can raise heal crit size"),
            R("Which school a staff or wand uses", "Its element decides", "Physical damage on it is ignored; with two elements, the bigger one wins. EXP, per-level bonuses and break points all follow that school. Set exceptions: Dead Raiser = Summoning, Staff of Protection = Holy, Staff of Healing = Nature"),
            R("Staff and wand aim (spread)", "Never depends on skill", "Always the spread vanilla gives at skill 100, for every staff and wand (vanilla, ZallaRex and other mods'). Skill raises damage, crits and costs instead"),
        }, new[]
        {
            R("Damage", "1.5 × √(damage ÷ 10) per hit", "The weapon rule: after resistances, capped at the health it had left, every enemy hit counts"),
            R("Healing", "1.5 × √(health or Eitr restored ÷ 10)", "Only what's actually restored (no overheal, no overfill). You, party, tames and summons all count; heals over time count each tick. Buffs that don't damage, heal or restore Eitr give no EXP"),
            R("Shields", "Damage absorbed counts as healing", null),
            R("Damage + healing spells", "Both parts count", "For the spell's own school"),
        }) },
        { "spirit", new Info(new[]
        {
            R("Damage roll (staffs)", "+0.6% per level", "Same as vanilla"),
            R("Spell damage and healing", "+0.3% per level", "+30% at 100, for Spirit spells and staffs (ZallaRex class spells included)"),
            R("Eitr cost", "None", "Removed 2026-11-03: school levels no longer cut Eitr costs (spells or staffs); gear and food bring more Eitr instead"),
            R("Health cost (blood spells)", "None", "Removed 2026-11-03, same as Eitr cost"),
            R("Spell crit chance", "+0.1% per level", "+10% at 100"),
            R("Spell crit damage", "+0.5% per level", "+50% at 100. Heals can crit too (spell crit chance), but a heal crit is the base ×2: crit damage bonuses from skills and gear never raise it. Only talents made for it can raise heal crit size"),
            R("Which school a staff or wand uses", "Its element decides", "Physical damage on it is ignored; with two elements, the bigger one wins. EXP, per-level bonuses and break points all follow that school. Set exceptions: Dead Raiser = Summoning, Staff of Protection = Holy, Staff of Healing = Nature"),
            R("Staff and wand aim (spread)", "Never depends on skill", "Always the spread vanilla gives at skill 100, for every staff and wand (vanilla, ZallaRex and other mods'). Skill raises damage, crits and costs instead"),
        }, new[]
        {
            R("Damage", "1.5 × √(damage ÷ 10) per hit", "The weapon rule: after resistances, capped at the health it had left, every enemy hit counts"),
            R("Healing", "1.5 × √(health or Eitr restored ÷ 10)", "Only what's actually restored (no overheal, no overfill). You, party, tames and summons all count; heals over time count each tick. Buffs that don't damage, heal or restore Eitr give no EXP"),
            R("Shields", "Damage absorbed counts as healing", null),
            R("Damage + healing spells", "Both parts count", "For the spell's own school"),
        }) },
        { "nature", new Info(new[]
        {
            R("Damage roll (staffs)", "+0.6% per level", "Same as vanilla"),
            R("Spell damage and healing", "+0.3% per level", "+30% at 100, for Nature spells and staffs (ZallaRex class spells included)"),
            R("Eitr cost", "None", "Removed 2026-11-03: school levels no longer cut Eitr costs (spells or staffs); gear and food bring more Eitr instead"),
            R("Health cost (blood spells)", "None", "Removed 2026-11-03, same as Eitr cost"),
            R("Spell crit chance", "+0.1% per level", "+10% at 100"),
            R("Spell crit damage", "+0.5% per level", "+50% at 100. Heals can crit too (spell crit chance), but a heal crit is the base ×2: crit damage bonuses from skills and gear never raise it. Only talents made for it can raise heal crit size"),
            R("Which school a staff or wand uses", "Its element decides", "Physical damage on it is ignored; with two elements, the bigger one wins. EXP, per-level bonuses and break points all follow that school. Set exceptions: Dead Raiser = Summoning, Staff of Protection = Holy, Staff of Healing = Nature"),
            R("Staff and wand aim (spread)", "Never depends on skill", "Always the spread vanilla gives at skill 100, for every staff and wand (vanilla, ZallaRex and other mods'). Skill raises damage, crits and costs instead"),
        }, new[]
        {
            R("Damage", "1.5 × √(damage ÷ 10) per hit", "The weapon rule: after resistances, capped at the health it had left, every enemy hit counts"),
            R("Healing", "1.5 × √(health or Eitr restored ÷ 10)", "Only what's actually restored (no overheal, no overfill). You, party, tames and summons all count; heals over time count each tick. Buffs that don't damage, heal or restore Eitr give no EXP"),
            R("Shields", "Damage absorbed counts as healing", null),
            R("Damage + healing spells", "Both parts count", "For the spell's own school"),
        }) },
        { "blood", new Info(new[]
        {
            R("Damage roll (staffs)", "+0.6% per level", "Same as vanilla"),
            R("Spell damage and healing", "+0.3% per level", "+30% at 100, for Blood spells and staffs (ZallaRex class spells included)"),
            R("Eitr cost", "None", "Removed 2026-11-03: school levels no longer cut Eitr costs (spells or staffs); gear and food bring more Eitr instead"),
            R("Health cost (blood spells)", "None", "Removed 2026-11-03, same as Eitr cost"),
            R("Spell crit chance", "+0.1% per level", "+10% at 100"),
            R("Spell crit damage", "+0.5% per level", "+50% at 100. Heals can crit too (spell crit chance), but a heal crit is the base ×2: crit damage bonuses from skills and gear never raise it. Only talents made for it can raise heal crit size"),
            R("Which school a staff or wand uses", "Its element decides", "Physical damage on it is ignored; with two elements, the bigger one wins. EXP, per-level bonuses and break points all follow that school. Set exceptions: Dead Raiser = Summoning, Staff of Protection = Holy, Staff of Healing = Nature"),
            R("Staff and wand aim (spread)", "Never depends on skill", "Always the spread vanilla gives at skill 100, for every staff and wand (vanilla, ZallaRex and other mods'). Skill raises damage, crits and costs instead"),
        }, new[]
        {
            R("Damage", "1.5 × √(damage ÷ 10) per hit", "The weapon rule: after resistances, capped at the health it had left, every enemy hit counts"),
            R("Healing", "1.5 × √(health or Eitr restored ÷ 10)", "Only what's actually restored (no overheal, no overfill). You, party, tames and summons all count; heals over time count each tick. Buffs that don't damage, heal or restore Eitr give no EXP"),
            R("Shields", "Damage absorbed counts as healing", null),
            R("Damage + healing spells", "Both parts count", "For the spell's own school"),
        }) },
        { "shadow", new Info(new[]
        {
            R("Damage roll (staffs)", "+0.6% per level", "Same as vanilla"),
            R("Spell damage and healing", "+0.3% per level", "+30% at 100, for Shadow spells and staffs (ZallaRex class spells included)"),
            R("Eitr cost", "None", "Removed 2026-11-03: school levels no longer cut Eitr costs (spells or staffs); gear and food bring more Eitr instead"),
            R("Health cost (blood spells)", "None", "Removed 2026-11-03, same as Eitr cost"),
            R("Spell crit chance", "+0.1% per level", "+10% at 100"),
            R("Spell crit damage", "+0.5% per level", "+50% at 100. Heals can crit too (spell crit chance), but a heal crit is the base ×2: crit damage bonuses from skills and gear never raise it. Only talents made for it can raise heal crit size"),
            R("Which school a staff or wand uses", "Its element decides", "Physical damage on it is ignored; with two elements, the bigger one wins. EXP, per-level bonuses and break points all follow that school. Set exceptions: Dead Raiser = Summoning, Staff of Protection = Holy, Staff of Healing = Nature"),
            R("Staff and wand aim (spread)", "Never depends on skill", "Always the spread vanilla gives at skill 100, for every staff and wand (vanilla, ZallaRex and other mods'). Skill raises damage, crits and costs instead"),
        }, new[]
        {
            R("Damage", "1.5 × √(damage ÷ 10) per hit", "The weapon rule: after resistances, capped at the health it had left, every enemy hit counts"),
            R("Healing", "1.5 × √(health or Eitr restored ÷ 10)", "Only what's actually restored (no overheal, no overfill). You, party, tames and summons all count; heals over time count each tick. Buffs that don't damage, heal or restore Eitr give no EXP"),
            R("Shields", "Damage absorbed counts as healing", null),
            R("Damage + healing spells", "Both parts count", "For the spell's own school"),
        }) },
        { "necrotic", new Info(new[]
        {
            R("Damage roll (staffs)", "+0.6% per level", "Same as vanilla"),
            R("Spell damage and healing", "+0.3% per level", "+30% at 100, for Necrotic spells and staffs (ZallaRex class spells included)"),
            R("Eitr cost", "None", "Removed 2026-11-03: school levels no longer cut Eitr costs (spells or staffs); gear and food bring more Eitr instead"),
            R("Health cost (blood spells)", "None", "Removed 2026-11-03, same as Eitr cost"),
            R("Spell crit chance", "+0.1% per level", "+10% at 100"),
            R("Spell crit damage", "+0.5% per level", "+50% at 100. Heals can crit too (spell crit chance), but a heal crit is the base ×2: crit damage bonuses from skills and gear never raise it. Only talents made for it can raise heal crit size"),
            R("Which school a staff or wand uses", "Its element decides", "Physical damage on it is ignored; with two elements, the bigger one wins. EXP, per-level bonuses and break points all follow that school. Set exceptions: Dead Raiser = Summoning, Staff of Protection = Holy, Staff of Healing = Nature"),
            R("Staff and wand aim (spread)", "Never depends on skill", "Always the spread vanilla gives at skill 100, for every staff and wand (vanilla, ZallaRex and other mods'). Skill raises damage, crits and costs instead"),
        }, new[]
        {
            R("Damage", "1.5 × √(damage ÷ 10) per hit", "The weapon rule: after resistances, capped at the health it had left, every enemy hit counts"),
            R("Healing", "1.5 × √(health or Eitr restored ÷ 10)", "Only what's actually restored (no overheal, no overfill). You, party, tames and summons all count; heals over time count each tick. Buffs that don't damage, heal or restore Eitr give no EXP"),
            R("Shields", "Damage absorbed counts as healing", null),
            R("Damage + healing spells", "Both parts count", "For the spell's own school"),
        }) },
        { "summoning", new Info(new[]
        {
            R("Damage roll (staffs)", "+0.6% per level", "Same as vanilla"),
            R("Spell damage and healing", "+0.3% per level", "+30% at 100, for Summoning spells and staffs (ZallaRex class spells included)"),
            R("Eitr cost", "None", "Removed 2026-11-03: school levels no longer cut Eitr costs (spells or staffs); gear and food bring more Eitr instead"),
            R("Health cost (blood spells)", "None", "Removed 2026-11-03, same as Eitr cost"),
            R("Spell crit chance", "+0.1% per level", "+10% at 100"),
            R("Spell crit damage", "+0.5% per level", "+50% at 100. Heals can crit too (spell crit chance), but a heal crit is the base ×2: crit damage bonuses from skills and gear never raise it. Only talents made for it can raise heal crit size"),
            R("Which school a staff or wand uses", "Its element decides", "Physical damage on it is ignored; with two elements, the bigger one wins. EXP, per-level bonuses and break points all follow that school. Set exceptions: Dead Raiser = Summoning, Staff of Protection = Holy, Staff of Healing = Nature"),
            R("Staff and wand aim (spread)", "Never depends on skill", "Always the spread vanilla gives at skill 100, for every staff and wand (vanilla, ZallaRex and other mods'). Skill raises damage, crits and costs instead"),
        }, new[]
        {
            R("Damage", "1.5 × √(damage ÷ 10) per hit", "The weapon rule: after resistances, capped at the health it had left, every enemy hit counts"),
            R("Healing", "1.5 × √(health or Eitr restored ÷ 10)", "Only what's actually restored (no overheal, no overfill). You, party, tames and summons all count; heals over time count each tick. Buffs that don't damage, heal or restore Eitr give no EXP"),
            R("Shields", "Damage absorbed counts as healing", null),
            R("Damage + healing spells", "Both parts count", "For the spell's own school"),
        }) },
        { "earth", new Info(new[]
        {
            R("Damage roll (staffs)", "+0.6% per level", "Same as vanilla"),
            R("Spell damage and healing", "+0.3% per level", "+30% at 100, for Earth spells and staffs (ZallaRex class spells included)"),
            R("Eitr cost", "None", "Removed 2026-11-03: school levels no longer cut Eitr costs (spells or staffs); gear and food bring more Eitr instead"),
            R("Health cost (blood spells)", "None", "Removed 2026-11-03, same as Eitr cost"),
            R("Spell crit chance", "+0.1% per level", "+10% at 100"),
            R("Spell crit damage", "+0.5% per level", "+50% at 100. Heals can crit too (spell crit chance), but a heal crit is the base ×2: crit damage bonuses from skills and gear never raise it. Only talents made for it can raise heal crit size"),
            R("Which school a staff or wand uses", "Its element decides", "Physical damage on it is ignored; with two elements, the bigger one wins. EXP, per-level bonuses and break points all follow that school. Set exceptions: Dead Raiser = Summoning, Staff of Protection = Holy, Staff of Healing = Nature"),
            R("Staff and wand aim (spread)", "Never depends on skill", "Always the spread vanilla gives at skill 100, for every staff and wand (vanilla, ZallaRex and other mods'). Skill raises damage, crits and costs instead"),
        }, new[]
        {
            R("Damage", "1.5 × √(damage ÷ 10) per hit", "The weapon rule: after resistances, capped at the health it had left, every enemy hit counts"),
            R("Healing", "1.5 × √(health or Eitr restored ÷ 10)", "Only what's actually restored (no overheal, no overfill). You, party, tames and summons all count; heals over time count each tick. Buffs that don't damage, heal or restore Eitr give no EXP"),
            R("Shields", "Damage absorbed counts as healing", null),
            R("Damage + healing spells", "Both parts count", "For the spell's own school"),
        }) },
        { "woodcutting", new Info(new[]
        {
            R("Chop damage roll", "Vanilla roll + 0.2% per level", null),
            R("Wood from trees and logs", "+2% per level", null),
            R("Chopping stamina", "−0.4% per level on trees, stumps and logs", "Woodcutting cuts the stamina of swings that hit trees, stumps and logs, like weapon stamina"),
        }, new[]
        {
            R("Chopping", "2 EXP per swing that hits a tree, stump or log", "Double vanilla, flat per swing (plus 5 for felling a tree)"),
            R("Felling a tree", "Bonus: 5 EXP per tree felled", "Counts every tree your chopping brings down, including ones knocked over by a tree you felled (chain reactions count for each tree)"),
        }) },
        { "pickaxes", new Info(new[]
        {
            R("Mining damage roll", "Vanilla roll + 0.2% per level", "+20% at 100, matching Woodcutting"),
            R("Ore and stone drops", "+1% per level", "2× at 100, growing from 0 (fractions round at random). Un, muddy scrap piles count too (that's how you get iron): their metal scrap and withered bone get the bonus, leather scraps don't. Motherlode follows the same rule"),
            R("Mining stamina", "−0.4% per level", "Matching weapon stamina"),
        }, new[]
        {
            R("Mining", "2 EXP per swing that hits rock or ore", "Matching Woodcutting"),
            R("Breaking a whole rock or vein", "Bonus: 15 EXP per rock or vein finished", "Three times the tree bonus, since rocks and veins are rarer and take time to find"),
        }) },
        { "fishing", new Info(new[]
        {
            R("Reeling stamina", "Vanilla's drop + extra −0.5% per level", "Smooth from 0; all reeling stamina cuts capped at −80%"),
            R("Fish quality (stars)", "+0.5% per level", "Chance a catch comes up one quality higher: 50% at 100"),
        }, new[]
        {
            R("Fishing", "Same as vanilla", "Valheim's per-skill EXP step isn't applied (Dodge's is ×0.25): ZallaRex's EXP amounts are already set per skill"),
            R("Catching a fish", "Bonus: 5 EXP per fish, × its quality", "A 3-star fish gives 15"),
        }) },
        { "farming", new Info(new[]
        {
            R("Scythe harvest radius", "Grows evenly from vanilla's base radius at 0 to 15 m at 100", null),
            R("Crop yield", "+1% per level", "Each crop picked gets a level% chance to drop one more: up to 2× at 100"),
            R("Planting stamina", "−0.9% per level", "−45% at 50, −90% at 100 (planting and cultivating)"),
        }, new[]
        {
            R("Picking crops", "Same as vanilla", "Valheim's per-skill EXP step isn't applied (Dodge's is ×0.25): ZallaRex's EXP amounts are already set per skill"),
            R("Planting", "0.5 EXP per seed planted", "So planting a big field teaches something too"),
        }) },
        { "crafting", new Info(new[]
        {
            R("Bonus crafts", "+0.3% per level", "Chance for one extra craft: 30% at 100, from level 0. Stacks (arrows, bolts, nails) give 25% of the stack instead. Applies to anything made fresh at a station, gear included; not upgrades or hand crafts. Potions, meads and poisons belong to Alchemy, not Crafting"),
            R("Material refund", "+0.15% per level", "Chance to get back 30% of the materials: 15% at 100, from level 0"),
            R("Durability of gear you use", "Left to Practiced", "Every weapon, shield and tool skill already cuts wear"),
        }, new[]
        {
            R("Crafting an item", "1 EXP + 1 per 5 ingredients used", "Big recipes teach more than a stack of arrows"),
            R("Repairing", "0.5 EXP per 10% of durability restored", "A half-broken item gives 2.5 EXP, a nearly broken one about 5; topping off a scratch gives almost nothing. Repairs at the forge or black forge give Forging EXP instead"),
            R("Building", "1 EXP per 5 materials used", "Like crafting: a 2-wood beam gives 0.4, a 6-stone wall 1.2, a big iron or marble piece more. Cheap spam pieces teach little"),
        }) },
        { "forging", new Info(new[]
        {
            R("Bonus crafts and material refunds", "Same as Crafting", "+0.3% per level bonus craft chance and +0.15% per level refund chance, for forge and black forge recipes"),
            R("Refining at the Forge of Potential", "+0.2% success per level, no item loss", "85% success at 100. A failed refine never destroys the item, at any level. On a failed refine, +0.35% of the materials come back per level (0% at 0, 35% at 100)"),
        }, new[]
        {
            R("Forging an item", "1 EXP + 1 per 5 ingredients used", "The Crafting rule, for forge and black forge recipes"),
            R("Upgrading and refining", "Upgrades: 1 × the new quality. Refines: 2 × the quality tried, ×2 if it works", null),
            R("Repairing at the forge or black forge", "0.5 Forging EXP per 10% of durability restored", "The Crafting repair rule, but for Forging"),
        }) },
        { "cooking", new Info(new[]
        {
            R("Food stats", "+5% for each full 10 levels", "Food you cook (station, oven or cauldron) gets +5% health, stamina and eitr for each full 10 levels: +5% at 10, +25% at 50, +50% at 100. Only 11 possible tiers, so food cooked anywhere in the same 10-level band stacks together. The tier is stamped on the food when it's made, so it works for whoever eats it (Astrid too), and the tooltip shows it as \"Cooked +25%\" (no cook name, so both of your food stacks)"),
            R("Food decay", "Offset 0.5 × skill (0.5% per level)", "At 100, food is about 92% at the halfway point and never drops below about 81% until it runs out. Uses the eater's Cooking, and the food bar shows the slower drain"),
            R("Bonus food", "+0.3% per level", "Chance for one extra item: 30% at 100, from level 0, on every cooking station and oven, and on cauldron food recipes. Cauldron recipes that belong to Alchemy (potions, meads, mead bases, poisons) don't count; they use Alchemy's rules instead. The same rate as Crafting's bonus crafts. Replaces vanilla's roll so they don't stack. Shows the green \"+1\" popup"),
            R("Burn time", "Same as vanilla", "Food burns a fixed time after it's done; Cooking doesn't change it"),
        }, new[]
        {
            R("Taking food off a station or oven", "0.6 + 0.01 per food stat point, with a streak", "Better food gives more: cooked meat (about 40 stats) gives 1, Deep North dishes (about 150) give about 2.1. Cooking streak: each food taken off in a row adds +10% EXP to the next, up to ×2 (after 10). The streak ends after 120 s without cooking; placing raw food or crafting other things doesn't end it. A popup shows the streak bonus as it climbs"),
            R("Cauldron crafts", "Same as taking food off a station or oven", "0.6 + 0.01 per food stat point for each food item the cauldron makes, with the same cooking streak (cauldron and station food share one streak). Alchemy recipes (potions, meads, mead bases, poisons) give Alchemy EXP, not Cooking"),
            R("Eating food", "None", "Eating isn't cooking; EXP comes only from making food"),
        }) },
        { "alchemy", new Info(new[]
        {
            R("Potion strength", "+5% for each full 10 levels", "Meads you tap, and potions, poisons and weapon oils you make at the cauldron, get +5% effect for each full 10 levels (+50% at 100): more healing, stamina or eitr restored, stronger regen and resistance, and stronger poison and oil damage or effects. It raises strength only; duration comes from Lasting Infusion. Stepped like Cooking's food stats so they still stack. The tier is stamped on the item when you tap or make it, shown on the tooltip as \"Brewed +25%\", and works for whoever drinks or applies it"),
            R("Bonus brews", "+0.3% per level", "Chance for one extra item: 30% at 100, from level 0. Covers every Alchemy recipe at the cauldron (mead bases, ZallaRex potions, poisons and weapon oils, which are cauldron-only) and each vanilla fermenter tap (one extra mead). The same rate as Crafting and Cooking. Shows the green \"+1\" popup"),
            R("Fermentation time", "−0.5% per level", "Fermenter meads only (potions, poisons and oils are made instantly at the cauldron). Uses the Alchemy of whoever added the base, saved on the fermenter: half the time at 100. The hover text shows the time left"),
        }, new[]
        {
            R("Alchemy recipes at the cauldron", "1 EXP + 1 per 5 ingredients", "The Crafting rule, as Alchemy EXP instead of Cooking, for mead bases, potions, poisons and weapon oils (all cauldron-only)"),
            R("Tapping meads from a fermenter", "0.5 EXP per mead tapped", "A full fermenter tap (6 meads) gives 3 EXP"),
            R("Drinking meads", "None", "Drinking isn't brewing, the same as Cooking's eating rule"),
        }) },
        { "riding", new Info(new[]
        {
            R("Mount gallop speed", "+0.35% per level", "+35% at 100, the same as ZallaRex's Run (sprint speed)"),
            R("Mount stamina drain", "−0.5% per level", "Kept from vanilla, capped at −80% like the other stamina cuts"),
            R("Mount stamina regen", "+0.5% per level", "Your mount's stamina comes back 50% faster at 100 while you ride it. Its stamina bar shows the faster refill"),
        }, new[]
        {
            R("Galloping", "1 EXP per second + meters galloped ÷ 4", "The same rule as Run. A lox gallops at about 7 m/s (about 2.75 EXP per second); faster mounts give more"),
            R("Riding at a walk or trot", "0.25 EXP per second while moving", "Standing still gives nothing"),
        }) },
        { "animalhandling", new Info(new[]
        {
            R("Taming speed", "1 + 5 × skill (+5% per level)", "6× at 100 (about 5 minutes). Uses the skill of the closest player. A tame bar is added to the animal's nameplate: it fills as taming progresses and shows the tame multiplier and the % tamed on the bar (for example \"×4.0 · 62%\")"),
            R("Tamed animal loot", "+4% per level", "+400% of the base drop at 100 from tamed animals that die within 20 m of you (+100% at 25, +200% at 50). Counts only the base drop and is added beside ZallaRex's star bonus (+5% per star), not multiplied with it: a 2-meat boar at 100 gives 10 at 0★, 12 at 20★, 15 at 50★, 18 at 80★. Below one item, it's a chance at one"),
            R("Honey", "+1% per level", "+100% honey at 100, from level 0, from hives you built. Uses the skill of whoever harvests"),
            R("Breeding speed", "+0.5% per level", "Tamed animals near you get pregnant and give birth 50% faster at 100. The pregnancy hover text shows the time left"),
        }, new[]
        {
            R("Taming", "0.1 EXP per second of taming near you + 10 when it's tamed", "Taming EXP goes to every player within 30 m. The 10 on completion is × the creature's biome tier (Meadows 1 → Ashlands 7)"),
            R("Breeding", "5 EXP per pregnancy or birth, to every player within 30 m", null),
            R("Harvesting honey", "2 EXP per honey", null),
            R("Slaughtering tamed animals", "1 + stars ÷ 10 EXP", "Tames only: summons (Spirit Wolf, Dead Raiser's skeletons) give Summoning, never Animal Handling. Only within 20 m, whoever or whatever kills it. 0★ 1, 10★ 2, 25★ 3.5, 50★ 6, 80★ 9. Scaled for ZallaRex's high star levels"),
        }) },
        { "packmaster", new Info(new[]
        {
            R("Carry weight", "+1 per level", "+100 at 100 (400 total before belts and other gear). The inventory weight shows your full limit"),
            R("Cart weight", "−0.8% per level", "Carts you pull feel 80% lighter at 100: easier uphill and in water. The. The cart's hover text shows the reduction"),
        }, new[]
        {
            R("Moving a cart", "0.1 EXP per second while moving it, ×2 when it's more than half full", null),
            R("Walking with a heavy pack", "About 1 EXP per second at a full pack, up to 1.5 per second overloaded. Only while moving. Uses your items' real weight, not the lighter Efficient Packing weight, so heavy loads keep paying the same", null),
        }) },
        { "sailing", new Info(new[]
        {
            R("Sailing speed", "+2.5% per level", "+250% under sail at 100 (3.5×).5×, using the captain's skill. The ship HUD shows the speed bonus"),
            R("Paddle speed", "+2.5% per level", "+250% when paddling at 100 (3.5×), from level 0 with no dead zone (+62.5% at 25, +125% at 50)"),
            R("Wind angle", "41° → 20°, from level 0", "The sails catch full wind about 0.2° closer to head-on per level (20° at 100). The ship HUD's wind ring shades in the angles you've won back"),
            R("Ship damage", "−0.5% per level", "Ships take 50% less damage at 100, using the captain's skill. The ship's hover text shows it"),
            R("Map reveal at sea", "+5% per level", "The map reveals a 500% wider area around you at 100 (6×) while you're on a ship"),
            R("Crew bonus", "+0.25% per level per crew member", "Each other player on board adds up to +25% speed at 100 (by their own Sailing). Shown on the ship HUD"),
        }, new[]
        {
            R("Steering a moving ship", "0.5 EXP per second + meters sailed ÷ 10", "At about 10 m/s that's about 1.5 EXP per second, more as Sailing speeds you up (about 4 per second at 3.5×). Only while the ship is moving"),
            R("Riding as crew", "0.5 EXP per second", "Players on board a moving ship who aren't steering"),
        }) },
        { "coatings", new Info(new[]
        {
            R("Applying to a weapon", "Right-click the oil in your inventory with the weapon equipped", "Coats the weapon in your hand (both, when dual-wielding). A new oil replaces the old one. No vanilla weapon can be coated by any other route."),
            R("How long a coating lasts", "10 hits", "Every hit on a creature uses one; misses don't. Only skill bonuses and talents raise it: Lasting Infusion +1 per 25 Alchemy levels (14 at 100), Twin Application (Knives 100) applies it twice on every second knife hit without using an extra hit"),
            R("Damage per hit (flat, by oil tier)", "8 / 13 / 20 / 27 / 36 / 48", "Tier I to VI. Lightning +25% (10 / 16 / 25 / 34 / 45 / 60) because it has no lingering effect. Raised by the maker's Potion strength (+5% per full 10 Alchemy levels, stamped on the oil) and the applier's Concentrated Essence (+25% at Alchemy 100), added together (+75% at most) and fixed when the oil is applied or the ammo infused. Can crit with the hit and counts as an on-hit effect (Volley, Bouncing Shot, Twin Application)"),
            R("Fire Oil", "Fire damage", "Sets them burning like a fire weapon; Kindling lengthens the burn"),
            R("Frost Oil", "Frost damage", "Chills and slows like a frost weapon"),
            R("Lightning Oil", "Lightning damage, +25%", "No lingering effect, so it hits harder up front"),
            R("Spirit Oil", "Spirit damage", "Most undead are weak to spirit"),
            R("Holy Oil", "Holy damage (ZallaRex's own type)", "Undead are weak to holy (+50%, from the Monsters file); on arrows and bolts it applies to whatever they hit"),
            R("Shown where", "HUD icon in the oil's colour with hits left; weapon tooltip line; faint glow in the element's colour", "e.g. \"Fire Oil III: +20 fire, 7 hits left\""),
            R("Oil recipes (1 oil each, at the cauldron)", "I: Resin ×3 + gem ×1 · II: Guck ×3 + gem ×2 · III: Crystal ×3 + gem ×4 · IV: Tar ×3 + Pure gem ×1 · V: Sap ×3 + Pure gem ×2 · VI: Charcoal Resin ×3 + Pure gem ×4", "Only the binder and the element's gem: Fire = Garnet, Frost = Sapphire, Lightning = Topaz, Spirit = Amethyst, Holy = Moonstone. Each tier needs the matching cauldron level. Binder amounts for I to III (×3) are a starting point. 30 oils"),
            R("Gems (5 new items)", "Garnet, Sapphire, Topaz, Amethyst, Moonstone", "Copied from Amber and recoloured (model and icon; colour stripped to grey first, then tinted). Come with mined stone and ore in every biome: 5 per 100 stone or ore by default, about 1 of each kind (each piece rolls), so big deposits and the Mining drop bonus give more; one of the five at random. Works with Vein Mining. Setting: \"Gems per 100 stone or ore\""),
            R("Pure gems (5 new items)", "Pure Garnet, Pure Sapphire, Pure Topaz, Pure Amethyst, Pure Moonstone", "Brighter, glowing versions of the gems. 1 per 100 stone or ore in the Mountain, Plains, Mistlands, Ashlands and Deep North; 50 per 100 silver ore. Both are settings in 15 - Skills. Which pure gem is random among the five"),
            R("Refining (workbench)", "10 gems → 1 Pure gem of the same kind", "Uses up spare low-tier gems. 5 recipes"),
            R("Infused arrows and bolts", "1 oil + 10 plain arrows or bolts → 10 infused", "Any oil tier on any plain arrow or bolt: wood, flinthead, bronzehead, ironhead, obsidian, needle, carapace and charred arrows; bone, iron, blackmetal, carapace and charred bolts. Elemental arrows (fire, frost, poison, silver) can't be infused. The infused arrow keeps its own damage and adds the oil's flat tier damage, permanently (no hit count), e.g. Fire Oil I + wood arrows = 22 pierce + 8 fire. Stamped when made, like food: the oil's Potion strength plus the infuser's Concentrated Essence raise the infused damage (up to +75%, shown on the tooltip as \"Infusion strength\"). 13 × 5 oils × 6 tiers = 390 recipes"),
            R("Weapon poisons", "5 types × 7 tiers at the cauldron, 2 biome ingredients each", "Venom, Lingering Venom (1.5× over twice as long), Crippling (slow), Weakening (less damage dealt), Withering (less healing). Right-click a vial with a melee weapon: 10 hits (+1 per 25 Alchemy). One coating per weapon (a poison replaces an oil). Each hit adds a stack, 5 per player (talents can raise it), each stack ticks its damage over 8 s (16 for Lingering). Potion strength, Concentrated Essence, Twin Application (two stacks) and Nature's Virulence apply. Poison-tipped arrows and bolts by hand: 455 recipes. Full design: the ZallaRex Poison Design page"),
            R("Crafting menus: collapsible groups", "Cauldron: Food, Oils (> Tier I to VI > the oils), Potions (with mead bases), Poisons, Other · Hand crafting: Infused Ammo (> Tier > Oil > the ammo), Other", "Click a header to open or close it; each shows how many recipes it holds, only appears once you know a recipe in it, and remembers if it was open. Grouped by what the recipe makes, so vanilla and other mods' recipes sort too"),
            R("Art needed", "5 oil icons (tier shown as a numeral on the icon)", "Gems, pure gems and infused ammo use recoloured stand-ins (Amber, the base arrow with an oil badge) until the artist makes icons"),
        }, new[]
        {
            R("Making oils", "1 EXP + 1 per 5 ingredients (Alchemy)", "Oils are Alchemy recipes at the cauldron; Bonus brews (up to 30%) can make an extra oil"),
            R("Infusing arrows and bolts", "1 EXP + 1 per 5 ingredients (Alchemy)", "Hand crafting, anywhere; no Bonus brews roll (bonus rolls are for station crafts)"),
        }) },
    };
        /// <summary>
        /// One line of a skill table: a short label, the amount or rule, and an optional longer
        /// explanation. The fields are public and mutable, and there is no constructor, so
        /// instances are filled by an object initializer, as R does. A Row created any other way
        /// starts with all three fields null. Rows carry no skill id or group marker of their own.
        /// Which skill and which group a row belongs to is known only from the Info and the array
        /// that hold it.
        /// </summary>
        internal sealed class Row
        {
            /// <summary>
            /// Label of the row, naming either the stat that changes or the action that earns EXP.
            /// Nothing here requires Names to differ, even within one array, and nothing looks rows
            /// up by Name. The same label text, such as "Lowest damage roll", repeats across many
            /// skills as separate strings. Lookups are by skill key first, then by position or by
            /// scanning the array.
            /// </summary>
            public string Name;
            /// <summary>
            /// The amount or rule as display text, such as a per-level rate or an EXP formula. It
            /// is never parsed here, so a rate like "+0.6% per level" has no numeric form in this
            /// code. Many Notes restate it at level 100: −0.4% per level × 100 levels gives the
            /// "−40% at 100" shown beside it. In a few rows, such as the heavy-pack row under
            /// packmaster, the whole explanation sits here and Note is null.
            /// </summary>
            public string Value;
            /// <summary>
            /// Optional explanation for the row; null means there is none, so a reader must check
            /// for null before using it. Notes can run to several sentences and contain quoted
            /// text, written as escaped \" inside the literals. Some skill entries repeat the same
            /// Note word for word across many keys, for example the shared weapon-hit EXP note.
            /// </summary>
            public string Note;
        }
        /// <summary>
        /// Groups the two arrays of rows for one skill. The arrays keep rows in the order they are
        /// written in the initializer. The Dictionary type does not promise any enumeration order,
        /// so code that wants skills in a set order cannot rely on enumerating All and needs its
        /// own ordering. The class is sealed and nested, so it is reachable as SkillInfoData.Info
        /// only inside the assembly.
        /// </summary>
        internal sealed class Info
        {
            /// <summary>
            /// Rows describing how the skill's level changes the player's stats; these always come
            /// from the first constructor argument. Lengths differ by skill, from two rows (run,
            /// swim, fishing, forging, packmaster) to seventeen (coatings). The melee weapon
            /// entries have five, and spears and bows have six because they add a speed row. No
            /// shown entry leaves this array empty.
            /// </summary>
            public Row[] Stats;
            /// <summary>
            /// Rows describing how the skill earns EXP; these come from the second constructor
            /// argument. Several skills have a single row here (bows, run, jump, swim, sneak). As a
            /// worked example, the shared formula "1.5 × √(damage ÷ 10)" gives 1.5 × √10 ≈ 4.74 for
            /// a 100-damage hit. Doubled under the dodge entry, that gives the "about 9.5 EXP" its
            /// Note quotes, and a 10-damage hit gives 1.5 × 1 × 2 = 3. No shown entry leaves this
            /// array empty.
            /// </summary>
            public Row[] Exp;
            /// <summary>
            /// Stores both arrays by reference, with no copy and no null check, so the Info shares
            /// the very arrays built in the initializer. Changing an element through either
            /// reference is seen through both. The parameter order is stats first, then EXP.
            /// Passing them the other way round would compile and silently swap the two groups.
            /// </summary>
            public Info(Row[] s, Row[] e) { Stats = s; Exp = e; }
        }
    }
}
