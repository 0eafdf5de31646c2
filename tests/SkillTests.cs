/*
 * Checks the mod's skills inside the running game: the EXP each activity earns, the requirement of
 * each level, the effects unlocked at set levels, and the zallarex_ console commands. Each test
 * opens a Setup in a using block. Setup turns cheats on and records the inventory, worn gear,
 * skill levels and changed settings, then undoes all of it on Dispose; its Level, Set and Spawn
 * calls chain. Helpers such as Equip, Swing, Hit, Controls and Craft act through the game's own
 * player, input and crafting paths. Exp turns a skill's level and accumulator back into total EXP,
 * so a test can compare totals before and after an action.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using Host;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;
using ST = Skills.SkillType;

// The mod's skills: their EXP, their unlocks at levels and the skill commands.
[Collection("game")]
public class SkillTests
{
    /// <summary>
    /// The player these tests act on; each helper reads it anew.
    /// </summary>
    internal static Player P => World.Player;
    internal static Skills.Skill Skill(ST t) => P.GetSkills().GetSkill(t);
    internal static Skills.Skill Skill(string name) => Skill(Type(name));
    /// <summary>
    /// A skill's display name: its enum name, lowercased, under the $skill_ prefix, as the
    /// localization resolves it.
    /// </summary>
    internal static string Name(ST t) => Localization.instance.Localize("$skill_" + t.ToString().ToLowerInvariant());
    // A skill by the name the Skills list shows.
    internal static ST Type(string name) => P.GetSkills().GetSkillList().Select(s => s.m_info.m_skill).First(t => Name(t) == name);
    // EXP a skill holds: its levels' requirements (0.5 (n+1)^1.5 + 0.5 each) plus what it has toward the next.
    internal static float Exp(string name)
    {
        // Type's First throws when no listed skill shows that name.
        var s = Skill(name);
        float sum = s.m_accumulator;
        // Going from level n to n+1 needs 0.5 (n+1)^1.5 + 0.5. So 0 to 1 costs 1, 50 to 51 costs
        // 182.61 and 99 to 100 costs 500.5, and a skill at level 2 with 0.4 toward 3 holds 1 +
        // 1.91 + 0.4 = 3.31.
        for (int n = 0; n < s.m_level; n++) sum += Mathf.Pow(n + 1, 1.5f) * 0.5f + 0.5f;
        return sum;
    }

    /// <summary>
    /// Reads an entry of the mod's config through BepInEx's plugin table; the cast throws if the
    /// entry's type is not T.
    /// </summary>
    internal static ConfigEntry<T> Setting<T>(string section, string key) =>
        (ConfigEntry<T>)Chainloader.PluginInfos["local.LegacyOfTheEinherjar"].Instance.Config[section, key];

    // Cheats on, and skills set by the console, for one test; all put back after it.
    internal sealed class Setup : IDisposable
    {
        /// <summary>
        /// Field initializers run before the constructor body, so the cheat flag, the inventory and
        /// the worn items are captured before the constructor turns cheats on or unequips anything.
        /// </summary>
        readonly bool _cheat = Terminal.m_cheat;
        readonly List<ItemDrop.ItemData> _items = P.GetInventory().GetAllItems().ToList();
        readonly List<ItemDrop.ItemData> _worn = P.GetInventory().GetEquippedItems().ToList();
        // The items the test has added, of one prefab.
        public List<ItemDrop.ItemData> Made(string prefab) => P.GetInventory().GetAllItems().Except(_items).Where(i => i.m_dropPrefab.name == prefab).ToList();
        /// <summary>
        /// The first level and accumulator seen for each skill, so Dispose restores the state from
        /// before the test even when Level is called on a skill more than once.
        /// </summary>
        readonly List<(Skills.Skill s, float level, float acc)> _old = new List<(Skills.Skill, float, float)>();
        /// <summary>
        /// Objects to destroy on Dispose; tests also add objects the game created, such as logs or
        /// placed pieces.
        /// </summary>
        internal readonly List<GameObject> Spawned = new List<GameObject>();
        readonly List<Action> _undo = new List<Action>();
        // A setting changed as the player edits it, put back after the test.
        public Setup Set<T>(string section, string key, T value)
        {
            var e = Setting<T>(section, key);
            T old = e.Value;
            e.Value = value;
            // Inserting at the front makes Dispose undo in reverse order, so a key set twice ends
            // at the value it had before the first Set.
            _undo.Insert(0, () => e.Value = old);                          // put back last set first
            return this;
        }
        public Setup()
        {
            // Turns cheats on only when they are off, because devcommands toggles them; Dispose
            // toggles back only when the state differs from the start.
            if (!Terminal.m_cheat) Game.Run("devcommands");
            P.SetHealth(P.GetMaxHealth());
            P.SetLookDir(P.transform.forward);
            // Takes off the worn gear so that only the test's own equipment decides damage and
            // skills; Dispose puts it back on.
            foreach (var item in _worn) P.UnequipItem(item);              // only what the test equips counts
        }
        public Setup Level(string name, int level)
        {
            var s = Skill(name);
            // Records the skill the first time only.
            if (!_old.Any(o => o.s == s)) _old.Add((s, s.m_level, s.m_accumulator));
            // The reply must confirm the new level, so a wrong name fails here rather than later.
            Assert.Contains($"{name} is now {level}", Game.Run($"zallarex_setskill {name} {level}"));
            return this;
        }
        public void Dispose()
        {
            // Removes every item that was not in the inventory at the start, unequipping it first
            // so nothing stays worn.
            foreach (var item in P.GetInventory().GetAllItems().Except(_items).ToList()) { P.UnequipItem(item); P.GetInventory().RemoveItem(item); }
            // Clears the crafting state that Craft set.
            P.m_currentStation = null;
            InventoryGui.instance.m_craftRecipe = null;
            InventoryGui.instance.m_craftUpgradeItem = null;
            // Re-equips the saved gear once the test's items are gone.
            foreach (var item in _worn) P.EquipItem(item);
            foreach (var undo in _undo) undo();
            foreach (var (s, level, acc) in _old) (s.m_level, s.m_accumulator) = (level, acc);
            // The Where skips objects already destroyed, which Unity's bool check reports as
            // false.
            foreach (var go in Spawned.Where(g => g)) ZNetScene.instance.Destroy(go);
            // Also clears drops within 6 m of the player, such as wood or loot that the test
            // caused.
            foreach (var d in Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Where(d => Vector3.Distance(d.transform.position, P.transform.position) < 6f))
                ZNetScene.instance.Destroy(d.gameObject);
            if (Terminal.m_cheat != _cheat) Game.Run("devcommands");
        }
        // A fresh prefab a little in front of the player; a creature stands still (its AI off) and never fights back.
        public GameObject Spawn(string prefab, float ahead = 1.5f)
        {
            // Set is used here so the chance goes back on Dispose.
            Set("7 - Elites", "Elite chance (percent)", 0f);               // no affixes or infusions to skew what it takes
            var go = World.Spawn(prefab, P.transform.position + P.transform.forward * ahead);
            // With its AI off the creature stays where it was put, so the player's swings land.
            foreach (var ai in go.GetComponents<BaseAI>()) ai.enabled = false;
            if (go.GetComponent<Character>() is Character c)
            {
                World.Frames(0.1f);                 // the mod sizes its health; a swing or two must not kill it
                c.SetMaxHealth(1e5f);
                c.SetHealth(1e5f);
            }
            Spawned.Add(go);
            return go;
        }
    }

    // Equips a fresh item from the game's prefabs.
    internal static ItemDrop.ItemData Equip(string prefab)
    {
        // Clones the prefab's item data so the inventory holds a new item. The drop prefab is set
        // so Made can pick the item by prefab name.
        var item = ObjectDB.instance.GetItemPrefab(prefab).GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = ObjectDB.instance.GetItemPrefab(prefab);
        P.GetInventory().AddItem(item);
        P.EquipItem(item);
        return item;
    }

    // One swing through the player's attack, as the attack button starts it.
    internal static void Swing(float wait = 0.1f)
    {
        // Clears any attack in progress so StartAttack is not refused, and tops up stamina and
        // eitr so cost never blocks the swing; the wait lets the hit land.
        P.m_currentAttack = null;
        P.AddStamina(999f);
        P.AddEitr(999f);
        Assert.True(P.StartAttack(null, false));
        World.Frames(wait);
    }

    [Fact]
    public void SkillCommandsSetResetAndDescribe()
    {
        using var t = new Setup();
        // Each command answers with its usage when arguments are missing.
        Assert.Contains("Usage: zallarex_setskill <skill name> <level>", Game.Run("zallarex_setskill Run"));
        Assert.Contains("Usage: zallarex_skillinfo <skill name>", Game.Run("zallarex_skillinfo"));
        Assert.Contains("No skill by that name", Game.Run("zallarex_setskill Wizardry 5"));
        Assert.Contains("No skill by that name", Game.Run("zallarex_skillinfo Wizardry"));
        // The name matches regardless of case, and the level is capped at 100.
        Assert.Contains("Animal Handling is now 100", Game.Run("zallarex_setskill animal handling 250"));
        t.Level("Run", 50);
        // Level 50 leaves 0 toward 51, which needs 0.5 x 51^1.5 + 0.5 = 182.61.
        Assert.Contains("Run: level 50, 0 / 182.61 EXP to the next level.", Game.Run("zallarex_skillinfo run"));
        Assert.Contains("EXP multiplier x1 (config x1, status effects x1, world x1).", Game.Run("zallarex_skillinfo Run"));
        int n = P.GetSkills().GetSkillList().Count;
        // The reset reports every skill in the list, and the levels set above go back to 0.
        Assert.Contains($"{n} skills reset to 0.", Game.Run("zallarex_resetskills"));
        Assert.Equal(0f, Skill("Run").m_level);
        Assert.Equal(0f, Skill("Animal Handling").m_level);
    }

    [Fact]
    public void TheSkillsListShowsTheModsSkillsByName()
    {
        var names = P.GetSkills().GetSkillList().Select(s => Name(s.m_info.m_skill)).ToList();
        // Multi-word names are joined with underscores so Split on spaces keeps them whole, then
        // turned back into spaces for the check.
        foreach (string n in "Greatswords Battleaxes Sledges Jump Sneak Run Swim Dodge Blocking Fire Frost Lightning Arcane Spatial Holy Spirit Nature Shadow Necrotic Summoning Earth Blood Magic Wood Cutting Pickaxes Forging Alchemy Crafting Cooking Ride Animal Handling Packmaster Sailing"
                     .Replace("Blood Magic", "Blood_Magic").Replace("Wood Cutting", "Wood_Cutting").Replace("Animal Handling", "Animal_Handling").Split(' '))
            Assert.Contains(n.Replace('_', ' '), names);
        Assert.DoesNotContain("Elemental Magic", names);
    }

    [Theory]
    [InlineData("THSwordKrom", "Greatswords")]
    [InlineData("Battleaxe", "Battleaxes")]
    [InlineData("SledgeIron", "Sledges")]
    [InlineData("AxeBerzerkr", "Axes")]
    [InlineData("SwordIron", "Swords")]
    public void WeaponsTrainTheirSkillOnHits(string weapon, string skill)
    {
        using var t = new Setup();
        var item = Equip(weapon);
        Assert.Equal(skill, Name(item.m_shared.m_skillType));
        // Level 10, and a troll whose health is high enough that the first swing leaves it alive.
        var troll = t.Level(skill, 10).Spawn("Troll").GetComponent<Character>();
        float before = Exp(skill);
        Swing();
        Assert.True(Exp(skill) > before);
        // One health left makes the second swing the killing blow.
        troll.SetHealth(1f);                                    // the killing blow trains it too
        before = Exp(skill);
        Swing();
        Assert.True(troll.IsDead() && Exp(skill) > before);
        P.UnequipItem(item);
    }

    [Fact]
    public void StaffsMoveToTheirSchoolAndTrainItOnHits()
    {
        using var t = new Setup();
        // The staffs' skill types are read from their prefabs, before any staff is equipped.
        Assert.Equal("Fire", Name(ObjectDB.instance.GetItemPrefab("StaffFireball").GetComponent<ItemDrop>().m_itemData.m_shared.m_skillType));
        Assert.Equal("Frost", Name(ObjectDB.instance.GetItemPrefab("StaffIceShards").GetComponent<ItemDrop>().m_itemData.m_shared.m_skillType));
        Assert.Equal("Summoning", Name(ObjectDB.instance.GetItemPrefab("StaffSkeleton").GetComponent<ItemDrop>().m_itemData.m_shared.m_skillType));
        var staff = Equip("StaffLightning");
        t.Level("Lightning", 50).Spawn("Troll");   // aims well enough to hit from 1.5 m
        float before = Exp("Lightning");
        // A full second lets the bolt reach the troll.
        Swing(1f);
        Assert.True(Exp("Lightning") > before);
        P.UnequipItem(staff);
    }

    [Fact]
    public void ChoppingAndMiningTrainWoodcuttingAndMining()
    {
        using var t = new Setup().Level("Wood Cutting", 10).Level("Pickaxes", 10);
        var axe = Equip("AxeBronze");
        float wood = Exp("Wood Cutting");
        t.Spawn("Beech1", 1.2f);
        Swing();
        // The expected gain is 2 for the hit plus 5 for the felled tree, so one swing must fell
        // this tree.
        Assert.Equal(wood + 2f + 5f, Exp("Wood Cutting"), 3);   // a hit, and the tree felled
        int Wood() => Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Count(d => d.name.StartsWith("Wood("));
        // The felled tree's logs are removed so their later wood does not count, and the wood on
        // the ground is counted before the next tree.
        foreach (var log in Object.FindObjectsByType<TreeLog>(FindObjectsSortMode.None)) ZNetScene.instance.Destroy(log.gameObject);
        Game.Wait(0.1f);
        int wood3 = Wood();
        t.Level("Wood Cutting", 50).Spawn("Beech1", 1.2f);                // +2% wood a level: twice the 3 Wood
        Swing();
        // At level 50 the felled tree leaves 6 more Wood on the ground, double the base 3.
        Assert.Equal(6, Wood() - wood3);
        // These logs are left for Dispose to destroy.
        foreach (var log in Object.FindObjectsByType<TreeLog>(FindObjectsSortMode.None)) t.Spawned.Add(log.gameObject);
        var pick = Equip("PickaxeIron");
        float mine = Exp("Pickaxes");
        t.Spawn("MineRock_Copper", 1.2f);
        Swing(0.6f);
        // One hit on the rock gives 2.
        Assert.Equal(mine + 2f, Exp("Pickaxes"), 3);
        // The status effect is looked up by the hash of its name.
        var earth = "ZallaRex_SK_earthsplitter".GetStableHashCode();
        t.Level("Pickaxes", 100);                                          // Earthsplitter counts the hits to a 5x strike
        Swing(0.6f);
        Assert.True(P.GetSEMan().HaveStatusEffect(earth));
        P.GetSEMan().RemoveStatusEffect(earth, true);
        P.UnequipItem(pick);
    }

    // A creature put back 1.5 m in front of the player, at rest.
    internal static void Front(Character c) => (c.transform.position, c.m_pushForce) = (P.transform.position + P.transform.forward * 1.5f, Vector3.zero);

    // The damage one swing deals to a creature in front of the player (put back there: hits push it away).
    internal static float Hit(Character c)
    {
        // Putting the creature back first keeps every hit at the same distance, so the damages
        // compare.
        Front(c);
        float before = c.GetHealth();
        Swing();
        // Damage is read as the health lost.
        return before - c.GetHealth();
    }

    // The player's keys held for a while, then let go.
    internal static void Controls(float seconds, params KeyCode[] keys)
    {
        // Stamina is topped up so sprinting, jumping or dodging is not cut short. The 0.6 s after
        // release lets the actions finish before the caller reads EXP.
        P.AddStamina(999f);
        Loop.Hold(keys);
        World.Frames(seconds);
        Loop.Release(keys);
        World.Frames(0.6f);
    }

    [Fact]
    public void MovingJumpingSneakingDodgingBlockingAndSwimmingTrainTheirSkills()
    {
        using var t = new Setup();
        var foe = t.Spawn("Greydwarf", 3f).GetComponent<Humanoid>();
        // EXP of each skill before the actions, keyed by name; Swim is added later, just before
        // swimming.
        var exp = new[] { "Jump", "Run", "Sneak", "Dodge", "Blocking" }.ToDictionary(n => n, Exp);
        Controls(0.5f, KeyCode.Space);
        Controls(1.5f, KeyCode.S, KeyCode.LeftShift);
        Controls(2.1f, KeyCode.LeftControl);
        // The foe is moved close before the dodge, and again before the block.
        foe.transform.position = P.transform.position + P.transform.forward * 1.2f;
        Controls(0.8f, KeyCode.D, KeyCode.Mouse1, KeyCode.Space);
        var shield = Equip("ShieldWood");
        // The shield is raised with the right mouse button and held while the foe attacks.
        Loop.Hold(KeyCode.Mouse1);
        World.Frames(0.5f);
        foe.transform.position = P.transform.position + P.transform.forward * 1.2f;
        foe.SetLookDir(P.transform.position - foe.transform.position);
        // The foe is turned toward the player so its attack meets the raised shield.
        Assert.True(foe.StartAttack(P, false));
        World.Frames(0.2f);
        Loop.Release(KeyCode.Mouse1);
        P.UnequipItem(shield);
        var water = ZoneSystem.instance.m_waterLevel;
        try
        {
            ZoneSystem.instance.m_waterLevel = P.transform.position.y + 4f;   // deep water over the ground
            exp["Swim"] = Exp("Swim");
            // The player is lifted 2.5 m, still 1.5 m under the raised water level, and then moves
            // with D.
            P.transform.position += Vector3.up * 2.5f;
            Controls(1.5f, KeyCode.D);
        }
        finally { ZoneSystem.instance.m_waterLevel = water; }
        // The water level is restored in finally before the last second of waiting.
        World.Frames(1f);
        // The message names the skill that failed to rise.
        foreach (var kv in exp) Assert.True(Exp(kv.Key) > kv.Value, kv.Key);
    }

    // The Craft button of the crafting panel at a station: a recipe made (or an item upgraded).
    internal static void Craft(CraftingStation at, string item, ItemDrop.ItemData upgrade = null)
    {
        // Sets what the panel would hold (the station, the recipe and the item to upgrade), then
        // runs the game's own crafting. First throws if no recipe makes that item.
        P.m_currentStation = at;
        InventoryGui.instance.m_craftRecipe = ObjectDB.instance.m_recipes.First(r => r.m_item.name == item);
        // Null makes a new item, while an item makes this an upgrade of it.
        InventoryGui.instance.m_craftUpgradeItem = upgrade;
        InventoryGui.instance.DoCrafting(P);
    }

    [Fact]
    public void CraftingUpgradingRepairingAndBuildingTrainTheProfessions()
    {
        using var t = new Setup();
        // Materials are given through the mod's command.
        foreach (string give in new[] { "Wood 40", "Iron 20", "LeatherScraps 4" }) Game.Run("zallarex_give " + give);
        var forge = t.Spawn("forge", 4f).GetComponent<CraftingStation>();
        // The negative distance puts the workbench behind the player.
        var bench = t.Spawn("piece_workbench", -4f).GetComponent<CraftingStation>();
        World.Frames(0.1f);
        float forging = Exp("Forging"), crafting = Exp("Crafting");
        Craft(forge, "SwordIron");                                            // Wood*2 Iron*8: 1 + 10/5
        Assert.Equal(forging + 3f, Exp("Forging"), 3);
        var sword = t.Made("SwordIron").Single();
        Craft(forge, "SwordIron", sword);                                     // to quality 2: its new quality
        Assert.Equal(forging + 5f, Exp("Forging"), 3);
        Craft(bench, "Bow");                                                   // Wood*10 LeatherScraps*2: 1 + 12/5
        Assert.Equal(crafting + 3.4f, Exp("Crafting"), 3);
        sword.m_durability = sword.GetMaxDurability() / 2f;
        InventoryGui.instance.RepairOneItem();                                 // half of it at the workbench: 0.05 x 50%
        // The repair adds 2.5, taking Crafting from 3.4 to 5.9 above the start.
        Assert.Equal(crafting + 5.9f, Exp("Crafting"), 3);
        var wall = ZNetScene.instance.GetPrefab("wood_wall_half").GetComponent<Piece>();
        Assert.True(P.PlacePiece(wall, P.transform.position + P.transform.forward * 6f, Quaternion.identity, false, true));
        Assert.Equal(crafting + 6.1f, Exp("Crafting"), 3);                    // Wood*1: 1/5
        // The placed wall is left for Dispose to destroy.
        t.Spawned.Add(Object.FindObjectsByType<Piece>(FindObjectsSortMode.None).First(p => p.name.StartsWith("wood_wall_half")).gameObject);
    }

    [Fact]
    public void CookingAndBrewingTrainCookingAndAlchemy()
    {
        using var t = new Setup();
        foreach (string give in new[] { "Honey 12", "Mushroom 2", "Blueberries 5", "MeadBaseTasty 1" }) Game.Run("zallarex_give " + give);
        var cauldron = t.Spawn("piece_cauldron", 4f).GetComponent<CraftingStation>();
        var rack = t.Spawn("piece_cookingstation", -3f).GetComponent<CookingStation>();
        var vat = t.Spawn("fermenter", -5f).GetComponent<Fermenter>();
        float cooking = Exp("Cooking"), alchemy = Exp("Alchemy");
        Craft(cauldron, "QueensJam");                           // food at the cauldron
        Assert.True(Exp("Cooking") > cooking);
        Craft(cauldron, "MeadTasty");                           // a mead there: Honey*10 Blueberries*5, 1 + 15/5
        Assert.Equal(alchemy + 4f, Exp("Alchemy"), 3);
        cooking = Exp("Cooking");
        rack.m_slotItems[0] = "RawMeat";                        // meat on the fire, taken off cooked
        World.Frames(2.2f);
        // After 2.2 s the meat is taken off by interacting with the rack.
        Assert.True(rack.OnInteract(P));
        Assert.True(Exp("Cooking") > cooking);
        Assert.True(vat.AddItem(P, t.Made("MeadBaseTasty").Single()));
        vat.m_startTime -= vat.m_fermentationDuration;          // the brew's time passed
        Assert.True(vat.Interact(P, false, false));             // tapped: 0.5 for each of its 6 meads
        // Alchemy gains 4 from the mead at the cauldron plus 3 from tapping, 7 in all.
        Assert.Equal(alchemy + 7f, Exp("Alchemy"), 3);
    }

    [Fact]
    public void RidingTamingCarryingAndSailingTrainTheUtilitySkills()
    {
        using var t = new Setup();
        var exp = new[] { "Ride", "Animal Handling", "Packmaster", "Sailing" }.ToDictionary(n => n, Exp);
        var boar = t.Spawn("Boar", 3f).GetComponent<Tameable>();
        boar.m_lastFed = Time.time;                              // it has eaten: tame-able while near, tamed in time
        // Counts the tame-able animals within 30 m that are neither tamed nor hungry, since each
        // of them earns 0.1 a second.
        int fed = Character.GetAllCharacters().Count(c => c.GetComponent<Tameable>() is Tameable m && !c.IsTamed() && !m.IsHungry()
            && Vector3.Distance(c.transform.position, P.transform.position) <= 30f);
        World.Frames(1.2f);
        // The gain divided by 0.1 per animal gives whole seconds; for example, 2 animals and a
        // gain of 0.2 give 1.
        float ticks = (Exp("Animal Handling") - exp["Animal Handling"]) / (0.1f * fed);   // 0.1 a second for each
        Assert.True(Math.Abs(ticks - 1f) < 0.01f || Math.Abs(ticks - 2f) < 0.01f, $"{ticks}");   // 1.2 s: one or two seconds end
        // A shortened taming time, so the boar is tamed within the next 3 s.
        boar.m_tamingTime = 3f;
        World.Frames(3f);
        Assert.True(boar.m_character.IsTamed());
        Assert.True(Exp("Animal Handling") >= exp["Animal Handling"] + 10.2f);

        // S held for 3.2 s walks with the load.
        Game.Run("zallarex_give Stone 300");                     // a load of 300 walked with for 3 s
        Controls(3.2f, KeyCode.S);
        Assert.True(Exp("Packmaster") > exp["Packmaster"]);
        P.GetInventory().RemoveItem("$item_stone", 300);

        var lox = t.Spawn("Lox", 4f).GetComponent<Character>();
        var saddle = lox.GetComponentInChildren<Sadle>();
        (P.m_doodadController, saddle.m_speed) = (saddle, Sadle.Speed.Run);
        // Moves the lox 0.3 m a frame for 60 frames, 18 m in all, while the player holds its
        // saddle as controller at run speed.
        for (int i = 0; i < 60; i++) { lox.transform.position += lox.transform.forward * 0.3f; Loop.Frame(); }
        P.m_doodadController = null;
        World.Frames(0.6f);
        Assert.True(Exp("Ride") > exp["Ride"]);

        var ship = t.Spawn("Karve", 8f).GetComponent<Ship>();
        (P.m_controlledShip, ship.m_velocity) = (ship, ship.transform.forward * 6f);
        // The ship moves forward at 6 for 1.2 s under the player's control.
        World.Frames(1.2f);
        P.m_controlledShip = null;
        Assert.True(Exp("Sailing") > exp["Sailing"]);
    }

    [Fact]
    public void AHigherRunLevelSprintsForLessStamina()
    {
        using var t = new Setup();
        // Stamina used by one second of sprinting, measured from a full bar. Controls(0) afterward
        // refills stamina and waits, so the next measure starts the same way.
        float Sprint()
        {
            P.AddStamina(999f);
            float before = P.GetStamina();
            Loop.Hold(KeyCode.S, KeyCode.LeftShift);
            World.Frames(1f);
            Loop.Release(KeyCode.S, KeyCode.LeftShift);
            float used = before - P.GetStamina();
            Controls(0f);
            return used;
        }
        t.Level("Run", 0);
        float slow = Sprint();
        t.Level("Run", 100);
        // At level 100 the sprint costs half of what it costs at 0.
        Assert.Equal(0.5f, Sprint() / slow, 2);
    }

    [Fact]
    public void ForgingAtOneHundredStampsMasterworkOnForgedGear()
    {
        using var t = new Setup();
        foreach (string give in new[] { "Wood 4", "Iron 16" }) Game.Run("zallarex_give " + give);
        var forge = t.Spawn("forge", 4f).GetComponent<CraftingStation>();
        // The stamp is a custom data key on the item.
        bool Stamped(ItemDrop.ItemData i) => i.m_customData.ContainsKey("zallarex_mw");
        t.Level("Forging", 99);
        Craft(forge, "SwordIron");
        // The first sword, made at 99, is the plain one.
        var plain = t.Made("SwordIron").First();
        Assert.DoesNotContain(t.Made("SwordIron"), Stamped);
        t.Level("Forging", 100);
        Craft(forge, "SwordIron");
        // At 100 the new sword carries the stamp, and First picks it out from both swords.
        var masterwork = t.Made("SwordIron").First(Stamped);
        // The total damage of each sword at quality 1: the stamped one deals 1.2 times the plain
        // one.
        Assert.Equal(1.2f, masterwork.GetDamage(1, 0f).GetTotalDamage() / plain.GetDamage(1, 0f).GetTotalDamage(), 3);
    }

    [Fact]
    public void PackmasterLightensTheLoadAndDeepPocketsAddsARow()
    {
        using var t = new Setup();
        // The starting row count, restored in finally along with the key the mod keeps.
        int rows = P.GetInventory().GetHeight();
        try
        {
            Game.Run("zallarex_give Stone 100");
            t.Level("Packmaster", 0);
            World.Frames(0.1f);
            float full = P.GetInventory().GetTotalWeight();
            t.Level("Packmaster", 50);                                   // Efficient Packing: 0.5% lighter a level
            World.Frames(0.1f);
            // 50 levels at 0.5% each make the load 25% lighter, so the weight is 0.75 of what it
            // is at level 0.
            Assert.Equal(full * 0.75f, P.GetInventory().GetTotalWeight(), 2);
            Assert.Equal(rows, P.GetInventory().GetHeight());
            t.Level("Packmaster", 75);                                   // Deep Pockets: one more row, kept
            World.Frames(0.1f);
            Assert.Equal(rows + 1, P.GetInventory().GetHeight());
        }
        finally
        {
            // Removes the mod's saved key for the extra row and sets the inventory size back,
            // since Setup does not undo these.
            P.m_uniqueKeyValues.Remove("zallarex_deeppockets");
            P.SetInventorySize(rows);
        }
    }

    [Fact]
    public void BlockingLevelsRaiseBlockPowerMoreThanTheGameDoes()
    {
        using var t = new Setup();
        var shield = Equip("ShieldWood");                                // block power 10
        t.Level("Blocking", 0);
        // At level 0 the skill factor leaves the block power at 10.
        Assert.Equal(10f, shield.GetBlockPower(P.GetSkillFactor(ST.Blocking)), 3);
        t.Level("Blocking", 100);                                        // x1.75 instead of the game's x1.5
        // 10 x 1.75 = 17.5.
        Assert.Equal(17.5f, shield.GetBlockPower(P.GetSkillFactor(ST.Blocking)), 3);
    }

    [Fact]
    public void BattleaxesFreshMeatHitsHealthyTargetsHarder()
    {
        // Crits are off so that random crits do not skew the ratio.
        using var t = new Setup().Set("8 - Crits", "Crits", false);
        Equip("Battleaxe");
        var troll = t.Spawn("Troll").GetComponent<Character>();
        Hit(troll);                                                      // alerts it: no sneak attack bonus after
        t.Level("Battleaxes", 49);
        float plain = Hit(troll);
        t.Level("Battleaxes", 50);
        // On the same troll, still near full health, the level 50 hit deals 1.2 times the level 49
        // hit.
        Assert.Equal(1.2f, Hit(troll) / plain, 2);
    }

    [Fact]
    public void FrostShatterMakesChilledTargetsTakeMoreFromWeapons()
    {
        using var t = new Setup().Set("8 - Crits", "Crits", false);
        var troll = t.Spawn("Troll").GetComponent<Character>();
        t.Level("Frost", 50);
        Equip("SwordIron");
        Hit(troll);                                                      // alerts it: no sneak attack bonus after
        float plain = Hit(troll);
        Equip("StaffIceShards");
        Front(troll);
        Swing(0.3f);                                                     // a frost hit chills it: Brittle
        Equip("SwordIron");
        // The sword's hit on the chilled troll deals 1.15 times the plain hit.
        Assert.Equal(1.15f, Hit(troll) / plain, 2);
    }

    [Theory]
    [InlineData(0, "1")]
    [InlineData(50, "182.61")]
    [InlineData(99, "500.5")]
    public void EachLevelNeedsHalfItsNextLevelToThePowerOfOneAndAHalfPlusAHalf(int level, string need)
    {
        // The command shows 0 toward the next level and that level's requirement; for example, 99
        // needs 0.5 x 100^1.5 + 0.5 = 500.5.
        using var t = new Setup().Level("Sailing", level);
        Assert.Contains($"Sailing: level {level}, 0 / {need} EXP to the next level.", Game.Run("zallarex_skillinfo Sailing"));
    }

    [Fact]
    public void ExpMultipliersScaleWhatIsEarnedAndALevelReachedShowsItsUnlock()
    {
        using var t = new Setup().Set("15 - Skills", "Skill EXP multiplier", 10f);
        // The world's gain rate is a static field, read and written by reflection; its old value
        // is kept for finally.
        var rate = typeof(Player).Assembly.GetType("Game").GetField("m_skillGainRate");   // the world's skill gain
        object world = rate.GetValue(null);
        try
        {
            rate.SetValue(null, 1.5f);
            foreach (string give in new[] { "Wood 8", "Iron 32" }) Game.Run("zallarex_give " + give);
            var forge = t.Spawn("forge", 4f).GetComponent<CraftingStation>();
            t.Level("Forging", 24);
            // The shown multiplier is the product of its parts: 10 x 1 x 1.5 = 15.
            Assert.Contains("EXP multiplier x15 (config x10, status effects x1, world x1.5).", Game.Run("zallarex_skillinfo Forging"));
            // Three swords in one craft.
            InventoryGui.instance.m_multiCraftAmount = 3;
            string said = Game.Capture(() => Craft(forge, "SwordIron"));   // 3 swords x 3 EXP x 15 = 135: 63 to 25, 66.79 to 26
            Assert.Contains("Forging 25: Tempered", said);
            Assert.Equal(26f, Skill("Forging").m_level);
            // 5.21 is left toward 27 after the two level-ups: 135 - 63 - 66.79, where 63 = 0.5 x
            // 25^1.5 + 0.5 and 66.79 = 0.5 x 26^1.5 + 0.5.
            Assert.Equal(135f - 63f - 66.79f, Skill("Forging").m_accumulator, 1);
            InventoryGui.instance.m_multiCraftAmount = 1;
            t.Level("Forging", 100);                                       // the top: no more EXP
            Craft(forge, "SwordIron");
            Assert.Equal((100f, 0f), (Skill("Forging").m_level, Skill("Forging").m_accumulator));
        }
        finally
        {
            // Restored even when an assertion fails, as is the craft amount.
            rate.SetValue(null, world);
            InventoryGui.instance.m_multiCraftAmount = 1;
        }
    }
}
