/*
 * Exercises the ZallaRex loot in a running game: drops from kills and from the loot command,
 * rarity and stat rolls, tooltips, what equipped stats do, the rarity frames in the UI, personal
 * loot and a recalling spear. The helpers at the top are shared by the tests. NewGear compares the
 * drops on the ground before and after an action. Loot wraps the loot command and expects exactly
 * one new drop. Setting writes a config entry through reflection and returns the old value for a
 * finally block to put back. KeepingLevel puts the class level and EXP back after kills. All tests
 * act on one world and one player, so each removes the drops and items it made.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using Host;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

/// <summary>
/// xUnit runs tests in the same collection one after another, so no two tests act on the shared
/// world and player at once.
/// </summary>
[Collection("game")]
public class LootTests
{
    // The ZallaRex gear that appears on the ground while the action runs.
    internal static List<ItemDrop> NewGear(Action act)
    {
        // The snapshot is a HashSet of references, so drops already lying on the ground before the
        // action are left out of the result.
        var before = new HashSet<ItemDrop>(Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None));
        act();
        // Only drops carrying the zallarex_rar custom data key count, so other items that fall
        // from the same kill are ignored.
        return Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None)
            .Where(d => !before.Contains(d) && d.m_itemData.m_customData.ContainsKey("zallarex_rar")).ToList();
    }

    /// <summary>
    /// The Unity bool check skips drops already destroyed, for example ones the player has picked
    /// up.
    /// </summary>
    internal static void Remove(IEnumerable<ItemDrop> drops) { foreach (var d in drops) if (d) ZNetScene.instance.Destroy(d.gameObject); }

    // A setting of the main config file (as a player sets it in the file); returns the old value.
    internal static object Setting(string section, string key, object value)
    {
        // Reads the static Main field of ZallarexConfig from the LegacyOfTheEinherjar assembly by
        // name, since the test reaches it only through reflection.
        var cfg = (ConfigFile)Type.GetType("ZallaRex.ZallarexConfig, LegacyOfTheEinherjar").GetField("Main", (System.Reflection.BindingFlags)40).GetValue(null);
        var e = cfg[section, key];
        object old = e.BoxedValue;
        // The value must have the entry's own type, such as 100f for a float entry or false for a
        // bool one; the old boxed value is returned so the caller can restore it.
        e.BoxedValue = value;
        return old;
    }

    /// <summary>
    /// devcommands toggles cheats, so it runs only when they are off; running it while they are on
    /// would turn them off.
    /// </summary>
    internal static void Cheats() { if (!Terminal.m_cheat) Game.Run("devcommands"); }

    // The Warrior class, chosen from the class menu (closed again when it already is).
    internal static void Warrior()
    {
        Cheats();
        Game.Run("ZALLAREX_class_choice");
        // When the screen dump shows the Warrior button disabled, the class is already Warrior,
        // and X closes the menu instead of choosing again.
        Game.Click(Host.Screen.Dump().Contains("[button \"Warrior\" disabled]") ? "X" : "Warrior");
    }

    // Kills give class EXP: the level and EXP are put back afterwards, so the shared character stays as it was.
    internal static void KeepingLevel(Action act)
    {
        (int, double) Now() { var m = Regex.Match(Game.Run("zallarex_addxp 0"), @"Level (\d+), ([\d.]+) EXP"); return m.Success ? (int.Parse(m.Groups[1].Value), double.Parse(m.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture)) : (0, 0); }
        // Now adds 0 EXP only to read the "Level N, X EXP" reply; when that reply does not match
        // it returns level 0, which makes the finally block skip the restore.
        var (level, xp) = Now();
        try { act(); }
        finally
        {
            // The level is set first and then the EXP gap is added, e.g. a saved 120.5 EXP and a
            // reading of 20 after setlevel gives "zallarex_addxp 100.5"; invariant formatting
            // keeps the decimal point that the parse above expects.
            if (level > 0) { Game.Run("zallarex_setlevel " + level); Game.Run(FormattableString.Invariant($"zallarex_addxp {xp - Now().Item2}")); }
        }
    }

    /// <summary>
    /// Assert.Single fails the calling test when the command drops nothing or more than one piece,
    /// so callers can index the result without checks.
    /// </summary>
    internal static ItemDrop Loot(string args) { Cheats(); var d = NewGear(() => Game.Run("zallarex_loot " + args)); Assert.Single(d); return d[0]; }

    // A monster in front of the player that stands still (its AI off), so it can't kill the shared world's player.
    internal static Character Dummy(string prefab, float dist = 1.5f, int level = 1)
    {
        var p = World.Player;
        // The monster spawns dist metres ahead of the player and 1 m up, so it does not start
        // inside the ground.
        var go = World.Spawn(prefab, p.transform.position + p.transform.forward * dist + Vector3.up, level);
        // Every BaseAI component is switched off, not just the first one.
        foreach (var ai in go.GetComponents<BaseAI>()) ai.enabled = false;
        return go.GetComponent<Character>();
    }

    internal static string Tip(ItemDrop.ItemData i) => i.GetTooltip();

    /// <summary>
    /// Counts the white "+N Stat" lines that name one of the five primary stats; secondary stats
    /// are drawn in another colour and are not counted here.
    /// </summary>
    static int PrimaryCount(string tip) => Regex.Matches(tip, @"<color=#ffffff>\+\d+ (Strength|Agility|Constitution|Intellect|Wisdom)").Count;

    [Fact]
    public void KillingAnEliteDropsGearWithRarityLevelAndStatsForTheKiller()
    {
        Cheats();
        // The elite is spawned and killed with a 0.5 s wait after each command, inside
        // KeepingLevel because the kill grants class EXP.
        var drops = NewGear(() => KeepingLevel(() => { Game.Run("zallarex_elite Greydwarf Thorned 7", 0.5f); Game.Run("killall", 0.5f); }));
        Assert.NotEmpty(drops);
        var d = drops[0];
        // The hover text must begin with a coloured bracketed rarity tag; Common is not in the
        // accepted set.
        Assert.Matches(@"^<color=#\w+>\[(Uncommon|Rare|Epic)\]</color> ", d.GetHoverText());
        string tip = Tip(d.m_itemData);
        Assert.True(tip.Contains("Item Level 7"), tip);                           // the monster's stars
        Assert.True(PrimaryCount(tip) >= 1, tip);
        // The drop's ZDO stores the killer's player ID under zallarex_for, which is what makes it
        // personal.
        Assert.Equal(World.Player.GetPlayerID(), d.GetComponent<ZNetView>().GetZDO().GetLong("zallarex_for", 0L)); // personal loot
        Remove(drops);
    }

    [Fact]
    public void BossDropsItsPiecesAndNormalMonstersDropByChance()
    {
        Warrior();
        // Eikthyr spawns 15 m ahead, further than the default Dummy distance.
        var boss = NewGear(() => KeepingLevel(() => { Dummy("Eikthyr", 15f); Game.Run("killall", 0.5f); }));
        Assert.InRange(boss.Count, 4, 5);                               // "Boss drops" 4, one more if it rolled Elite
        // After the boss dies, the loot cap command reports Meadows as the player's strongest boss
        // tier.
        Assert.Contains("Monster gear drops up to Meadows gear (your strongest boss).", Game.Run("zallarex_loot cap"));
        Assert.All(boss, b => Assert.Matches(@"\[(Uncommon|Rare|Epic)\]", b.GetHoverText()));
        Remove(boss);
        // A drop chance of 100 makes the single boar below drop gear every time.
        object old = Setting("20 - Loot", "Gear drop chance (percent)", 100f);
        try
        {
            var one = NewGear(() => KeepingLevel(() => { Dummy("Boar"); Game.Run("killall", 0.5f); }));
            Assert.Single(one);
            Assert.Contains("Item Level 1", Tip(one[0].m_itemData));
            Assert.Equal(0L, one[0].GetComponent<ZNetView>().GetZDO().GetLong("zallarex_for", 0L)); // shared
            Remove(one);
            Setting("20 - Loot", "Gear drop chance (percent)", 0f);
            // Both chances are zeroed so that even a level-30 boar, with all its stars, can drop
            // nothing.
            Setting("20 - Loot", "Extra drop chance per star (percent)", 0f);
            Assert.Empty(NewGear(() => KeepingLevel(() => { Dummy("Boar", 2f, 30); Game.Run("killall", 0.5f); })));
        }
        finally { Setting("20 - Loot", "Gear drop chance (percent)", old); Setting("20 - Loot", "Extra drop chance per star (percent)", 0.05f); }
    }

    [Fact]
    public void BossCapHoldsNormalDropsToTheKillersStrongestBossBiome()
    {
        Cheats();
        // An older tier chance of 0 means each drop comes from the highest tier allowed, so the
        // tier checks below have only one right answer.
        object chance = Setting("20 - Loot", "Gear drop chance (percent)", 100f), older = Setting("20 - Loot", "Older tier chance (percent)", 0f);
        GameObject Kill()                                               // a boar in the Black Forest, killed by the player
        {
            var d = NewGear(() => KeepingLevel(() =>
            {
                var hit = new HitData(); hit.m_damage.m_damage = 1e6f; hit.SetAttacker(World.Player);
                // The boar is killed by a single 1e6 hit whose attacker is the player, so the kill
                // counts as the player's for the cap.
                World.Spawn("Boar", new Vector3(1200f, 32f, 0f)).GetComponent<Character>().Damage(hit);
                Game.Wait(0.5f);
            }));
            Assert.Single(d);
            var prefab = d[0].m_itemData.m_dropPrefab;
            Remove(d);
            return prefab;
        }
        // _pool is a static field holding one list of gear prefabs per tier; in this test index 0
        // is the Meadows tier and index 1 is the tier above it.
        var pool = Type.GetType("ZallaRex.ZallarexLoot, LegacyOfTheEinherjar").GetField("_pool", (System.Reflection.BindingFlags)40);
        try
        {
            Assert.Contains("up to Meadows gear", Game.Run("zallarex_loot cap"));  // no boss past Eikthyr
            // With only Eikthyr killed, the Black Forest boar's drop is held down to the Meadows
            // tier.
            var capped = Kill();
            var tiers = (List<GameObject>[])pool.GetValue(null);
            Assert.Contains(capped, tiers[0]);
            // With the cap off, the drop comes from the area's own tier, which is index 1.
            Setting("20 - Loot", "Gear capped by bosses killed", false);
            Assert.Contains(Kill(), tiers[1]);
        }
        finally { Setting("20 - Loot", "Gear drop chance (percent)", chance); Setting("20 - Loot", "Older tier chance (percent)", older); Setting("20 - Loot", "Gear capped by bosses killed", true); }
    }

    [Fact]
    public void LootCommandDropsWhatItNamesAndRefusesWhatIsNotGear()
    {
        Cheats();
        var d = Loot("epic 30 SwordIron");
        Assert.Equal("SwordIron", d.m_itemData.m_dropPrefab.name);
        string tip = Tip(d.m_itemData);
        // The tooltip opens with the Epic colour and the level given in the command.
        Assert.StartsWith("<color=#a335ee>Epic</color>  <color=#bfb59e>Item Level 30</color>", tip);
        Assert.InRange(PrimaryCount(tip), 2, 3);                        // "Stats per rarity": Epic 2-3
        Remove(new[] { d });
        ItemDrop any = null;
        Warrior();
        // setlevel 12 runs inside KeepingLevel so the character's real level comes back; Loot("")
        // uses the command's defaults.
        KeepingLevel(() => { Game.Run("zallarex_setlevel 12"); any = Loot(""); });
        Assert.StartsWith("<color=#0070dd>Rare</color>  <color=#bfb59e>Item Level 12</color>", Tip(any.m_itemData)); // the defaults: Rare, your level
        Remove(new[] { any });
        // An unknown name is refused with a hint about prefab names.
        Assert.Contains("No gear called Bogus (use the prefab name", Game.Run("zallarex_loot Rare Bogus"));
        // Wood is a real item but not gear, so it is refused as well.
        Assert.Contains("No gear called Wood", Game.Run("zallarex_loot Wood"));
        Assert.Matches(@"Monster gear drops up to \w+ gear", Game.Run("zallarex_loot cap"));
    }

    [Theory]
    [InlineData("Uncommon", 1, 1, 2, 2)]
    [InlineData("Rare", 2, 2, 2, 3)]
    [InlineData("Legendary", 3, 3, 4, 5)]
    [InlineData("Set", 3, 3, 4, 4)]       // Set is never rolled: the command gives Artifact
    [InlineData("Common", 0, 0, 0, 0)]
    public void RarityDecidesHowManyStatsRoll(string rarity, int min, int max, int secMin, int secMax)
    {
        // Each rarity is dropped on the same level-40 chest, so only the rarity changes the stat
        // counts.
        var d = Loot(rarity + " 40 ArmorIronChest");
        string tip = Tip(d.m_itemData);
        Assert.InRange(PrimaryCount(tip), min, max);
        Assert.InRange(Regex.Matches(tip, "<color=#7ec8ff>").Count, secMin, secMax);   // "Secondary stats per rarity"
        Assert.StartsWith("<color=#", tip);
        // The rarity name must appear in the first 40 characters of the tooltip; asking for Set
        // gives Artifact.
        Assert.Contains(rarity == "Set" ? "Artifact" : rarity, tip.Substring(0, 40));
        // Hover text starts with a colour tag for every rarity except Common, which has none.
        Assert.Equal(rarity == "Common" ? "" : "<color=#", Regex.Match(d.GetHoverText(), "^<color=#").Value);
        Remove(new[] { d });
    }

    [Fact]
    public void StatPointsGrowWithItemLevelAndRarity()
    {
        // The top of each stat's range: (2 + 0.4 x level) x rarity x slot x 1.33, shared by the stats.
        int Top(string args)
        {
            var d = Loot(args);
            // Sums the upper bound of each white primary stat's "(low-high)" range, so the total
            // is the stat pool's top shared among the rolled stats.
            int sum = Regex.Matches(Tip(d.m_itemData), @"<color=#ffffff>\+\d+ \w+</color> <color=#9a9a9a>\((\d+)-(\d+)\)").Sum(m => int.Parse(m.Groups[2].Value));
            Remove(new[] { d });
            return sum;
        }
        // 2 + 0.4 × 60 gives 26 points, and 26 × 1.33 ≈ 34.6; the range allows for each stat's top
        // being rounded.
        Assert.InRange(Top("Rare 60 ArmorIronChest"), 33, 37);          // 26 points x 1.33
        Assert.InRange(Top("Artifact 60 ArmorIronChest"), 102, 106);    // x 3
        Assert.InRange(Top("Rare 90 SwordIron"), 40, 44);               // 38 x 0.8 x 1.33
    }

    [Fact]
    public void EquippedGearStatsChangeWhatTheyName()
    {
        Warrior();
        var p = World.Player;
        var chest = Loot("Rare 60 ArmorIronChest").m_itemData;
        chest.m_customData["zallarex_sec"] = "bonusarmor:1:1"; chest.m_customData["zallarex_stats"] = "";          // all secondary points in Bonus Armor, top roll
        var sword = Loot("Rare 60 SwordIron").m_itemData;
        sword.m_customData["zallarex_sec"] = "weapondamage:1:1";
        // Reads the rolled Bonus Armor figure from the chest's tooltip to compare with the worn
        // armor below.
        int bonus = int.Parse(Regex.Match(Tip(chest), @"\+(\d+) Bonus Armor").Groups[1].Value);
        int wd = int.Parse(Regex.Match(Tip(sword), @"\+(\d+) Weapon Damage").Groups[1].Value);
        Assert.InRange(bonus, 30, 40);                                  // 26 points x 1 per point x 1.33
        // The sword's damage line must include the rolled Weapon Damage added to its base damage.
        Assert.Contains("$inventory_damage: " + (55 + wd), Tip(sword));
        // The chest goes into the inventory so it can be equipped; its drop still lies on the
        // ground until the cleanup at the end.
        Assert.True(p.GetInventory().AddItem(chest));
        // Worn unequips, changes the secondary stat string, re-equips and waits 0.1 s, so the
        // armor is read with the new stats applied.
        float Worn(string sec) { p.UnequipItem(chest); chest.m_customData["zallarex_sec"] = sec; p.EquipItem(chest); Game.Wait(0.1f); return p.GetBodyArmor(); }
        // The plain reading is taken first, then the one with the stat, so their difference is the
        // stat's share.
        float plain = Worn(""), with = Worn("bonusarmor:1:1");
        Assert.InRange(with - plain, bonus - 0.01f, bonus * 1.5f);                 // (more when the class has an armor percent)
        p.UnequipItem(chest);
        p.GetInventory().RemoveItem(chest);
        // The ground drops whose item data is this sword or chest are removed.
        Remove(Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Where(d => d.m_itemData == sword || d.m_itemData == chest));
    }

    [Fact]
    public void WeaponStatsActOnHitsAndKills()
    {
        Warrior();
        var p = World.Player;
        var sword = Loot("Rare 60 SwordIron").m_itemData;
        // Four secondary stats are put on the sword together, so one swing and one kill test all
        // of them.
        sword.m_customData["zallarex_sec"] = "procfire:0.5:1;slow:0.3:1;plunder:0.2:1;eitrleech:0.2:1";
        Assert.Matches(@"\+[\d.]+% Slow on Hit", Tip(sword));
        // A 100 percent chance on hit makes the procs fire on the first swing, and the plunder
        // rate replaces the per-point rates.
        object chance = Setting("20 - Loot", "Chance on hit (percent)", 100f), rates = Setting("20 - Loot", "Secondary stat per point", "plunder:50");
        try
        {
            // The drop is removed before its item goes into the inventory, so the same item data
            // is not on the ground as well.
            Remove(Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Where(d => d.m_itemData == sword));
            p.GetInventory().AddItem(sword);
            p.EquipItem(sword);
            Game.Wait(1.2f);                                                // the kill stats are published once a second
            var troll = Dummy("Troll");
            p.UseEitr(1000f);                                               // none, and no regen for 1 s
            // One swing at the troll standing in front of the player.
            p.StartAttack(null, false);
            Game.Wait(0.8f);
            // Eitr was emptied and regeneration is paused, so any Eitr now comes from the leech.
            Assert.True(p.GetEitr() > 0f, "eitr leech, max " + p.GetMaxEitr());
            var on = troll.GetSEMan().GetStatusEffects().Select(s => s.m_name).ToList();
            Assert.Contains("$se_burning_name", on);                        // the fire proc
            Assert.Contains("Slowed", on);
            ZNetScene.instance.Destroy(troll.gameObject);
            var g = Dummy("Greydwarf");
            // Capture collects the messages shown while the player swings and waits 2.5 s for the
            // Greydwarf to die; KeepingLevel undoes the kill's EXP.
            string saw = Game.Capture(() => KeepingLevel(() => { p.StartAttack(null, false); Game.Wait(2.5f); }));
            Assert.True(g.IsDead(), saw + " stamina " + p.GetStamina());
            // The kill with plunder on the sword shows a plunder message with a value.
            Assert.Matches(@"Plunder: valuables worth \d+!", saw);
        }
        finally
        {
            Setting("20 - Loot", "Chance on hit (percent)", chance); Setting("20 - Loot", "Secondary stat per point", rates);
            p.UnequipItem(sword); p.GetInventory().RemoveItem(sword);
        }
    }

    [Fact]
    public void ShieldAndBowStatsActWhenBlockingAndShooting()
    {
        Warrior();
        var p = World.Player;
        // Wear drops the piece, removes the drop, sets its secondary stats and equips the item, so
        // only the worn copy exists.
        ItemDrop.ItemData Wear(string args, string sec) { var d = Loot(args); var i = d.m_itemData; Remove(new[] { d }); i.m_customData["zallarex_sec"] = sec; p.GetInventory().AddItem(i); p.EquipItem(i); return i; }
        var shield = Wear("Rare 30 ShieldBronzeBuckler", "indomitable:1:1");
        // Holding the right mouse button keeps the player blocking with the shield.
        Loop.Hold(KeyCode.Mouse1);
        Game.Wait(0.1f);
        p.Stagger(-p.transform.forward);                                // (from behind: the player keeps facing ahead)
        // The stagger is ignored while Indomitable is on the shield.
        Assert.False(p.IsStaggering());                                 // Indomitable while blocking
        // Clearing the stat while still blocking shows that the stagger is stopped by the stat,
        // not by the block itself.
        shield.m_customData["zallarex_sec"] = "";
        p.Stagger(-p.transform.forward);
        Assert.True(p.IsStaggering());
        Loop.Release(KeyCode.Mouse1);
        p.UnequipItem(shield); p.GetInventory().RemoveItem(shield);
        Game.Wait(1.5f);
        var bow = Wear("Rare 30 Bow", "explosive:1:1");
        // One arrow is enough for the single shot below.
        Game.Run("zallarex_give ArrowWood 1");
        try
        {
            Away(() =>
            {
                // The Greydwarf stands 2.5 m ahead, just past the troll at 1.5 m, so only the
                // arrow's blast can reach it.
                var troll = Dummy("Troll"); var near = Dummy("Greydwarf", 2.5f);
                Shoot();
                Assert.Contains("$se_burning_name", near.GetSEMan().GetStatusEffects().Select(s => s.m_name));   // the arrow's blast reached it
                ZNetScene.instance.Destroy(troll.gameObject); ZNetScene.instance.Destroy(near.gameObject);
            });
        }
        finally { p.UnequipItem(bow); p.GetInventory().RemoveItem(bow); }
    }

    // Done 40 m aside, clear of what other tests left in front of the player.
    internal static void Away(Action act)
    {
        // The player is moved 40 m to the right, and the finally block brings them back even when
        // an assertion fails.
        var p = World.Player; var home = p.transform.position;
        p.transform.position = home + p.transform.right * 40f;
        try { act(); } finally { p.transform.position = home; }
    }

    // A bow shot, drawn in full: the attack key held, then let go.
    internal static void Shoot()
    {
        var p = World.Player;
        // Stamina is topped up so the full draw cannot fail for lack of it.
        p.AddStamina(100f);
        Loop.Hold(KeyCode.Mouse0);
        // The button is held for 1.1 s before release, enough for a full draw.
        Game.Wait(1.1f);
        Loop.Release(KeyCode.Mouse0);
        Game.Wait(0.5f);
        Assert.True(p.GetTimeSinceLastAttack() < 0.6f);                 // shot on letting go
    }

    // The rarity glow behind a slot's icon: its colour, or null when the slot shows none.
    static Color? Frame(Image icon)
    {
        // The glow is a child named ZallaRex_Rarity under the icon's parent.
        var back = icon.transform.parent.Find("ZallaRex_Rarity");
        // Returns null when that child is missing or inactive, or when its Image is disabled.
        return back != null && back.gameObject.activeSelf && back.GetComponent<Image>().enabled ? back.GetComponent<Image>().color : null;
    }

    [Fact]
    public void RarityFramesMarkInventoryAndHotbarSlots()
    {
        var inv = World.Player.GetInventory();
        var epic = Loot("Epic 20 HelmetBronze").m_itemData;
        var rare = Loot("Rare 20 SwordIron").m_itemData;
        Remove(Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Where(d => d.m_itemData == epic || d.m_itemData == rare));
        inv.AddItem(epic); inv.AddItem(rare);
        (epic.m_gridPos, rare.m_gridPos) = (new Vector2i(5, 2), new Vector2i(7, 0));  // dragged to a bag slot and the hotbar
        var grid = InventoryGui.instance.m_playerGrid;
        var bar = Object.FindObjectsByType<HotkeyBar>(FindObjectsSortMode.None).Single();
        try
        {
            // Tab opens the inventory so the grid slots are laid out and drawn.
            Game.Press(KeyCode.Tab);
            // Bag slots are stored row by row, so grid position (5, 2) is element 2 × width + 5;
            // hotbar element 7 is row 0, column 7.
            Color? bag = Frame(grid.m_elements[2 * grid.m_width + 5].m_icon), hot = Frame(bar.m_elements[7].m_icon);
            Assert.Equal(new Color(0.64f, 0.21f, 0.93f, 0.35f), bag.Value);           // Epic purple
            Assert.Equal(new Color(0f, 0.44f, 0.87f, 0.35f), hot.Value);              // Rare blue
            // The slot to the right of the Epic helmet is empty and shows no glow.
            Assert.Null(Frame(grid.m_elements[2 * grid.m_width + 6].m_icon));          // an empty slot
            // Removing the helmet must clear its frame after a short wait.
            inv.RemoveItem(epic);
            Game.Wait(0.1f);
            Assert.Null(Frame(grid.m_elements[2 * grid.m_width + 5].m_icon));
        }
        finally { if (InventoryGui.IsVisible()) Game.Press(KeyCode.Tab); inv.RemoveItem(epic); inv.RemoveItem(rare); }
    }

    // The drop's ground glow (LootGlow) is up.
    static bool Glows(ItemDrop d)
    {
        // The component is found by its type name; First throws if the drop has no LootGlow.
        var g = d.GetComponents<MonoBehaviour>().First(c => c.GetType().Name == "LootGlow");
        // The glow is up when the private _root field holds a transform whose object is active.
        var root = (Transform)g.GetType().GetField("_root", (System.Reflection.BindingFlags)36).GetValue(g);
        return root != null && root.gameObject.activeSelf;
    }

    [Fact]
    public void PersonalLootIsHiddenFromOtherPlayers()
    {
        var d = Loot("Epic 20 HelmetBronze");
        var zdo = d.GetComponent<ZNetView>().GetZDO();
        // Adding 1 to the player's ID gives the drop to a different player.
        zdo.Set("zallarex_for", World.Player.GetPlayerID() + 1);       // another player's drop
        // The 0.6 s wait lets the drop react to its new owner before it is checked.
        Game.Wait(0.6f);
        // Another player's drop shows no hover text, cannot be picked up or used, and does not
        // glow.
        Assert.Equal("", d.GetHoverText());
        Assert.Equal("", d.GetHoverName());
        Assert.False(d.CanPickup(false));
        Assert.False(World.Player.Interact(d.gameObject, false, false));
        Assert.DoesNotContain(d.m_itemData.m_shared.m_name, World.Player.GetInventory().GetAllItems().Select(i => i.m_shared.m_name));
        Assert.False(Glows(d));
        // Giving the drop back to the player must restore the Epic hover tag and the glow.
        zdo.Set("zallarex_for", World.Player.GetPlayerID());           // mine
        Game.Wait(0.6f);
        Assert.StartsWith("<color=#a335ee>[Epic]</color>", d.GetHoverText());
        Assert.True(Glows(d));
        var item = d.m_itemData;
        Assert.True(World.Player.Interact(d.gameObject, false, false));
        Game.Wait(0.2f);
        // Looks for an item in the inventory with the same name and the rarity value "3" that this
        // Epic drop carries, and prints the inventory if none is found.
        Assert.True(World.Player.GetInventory().GetAllItems().Exists(i => i.m_customData.TryGetValue("zallarex_rar", out var r) && r == "3" && i.m_shared.m_name == item.m_shared.m_name), string.Join(",", World.Player.GetInventory().GetAllItems().Select(i => i.m_shared.m_name)) + d.CanPickup(false));
        var got = World.Player.GetInventory().GetAllItems().First(i => i.m_shared.m_name == item.m_shared.m_name);
        World.Player.UnequipItem(got);                                                 // picked up, it was put on
        World.Player.GetInventory().RemoveItem(got);
    }

    [Fact]
    public void RecallingSpearThrownComesBackToTheThrower()
    {
        Warrior();
        var p = World.Player;
        var d = Loot("Rare 30 SpearBronze"); var spear = d.m_itemData; Remove(new[] { d });
        spear.m_customData["zallarex_sec"] = "recall:1:1";
        Assert.Contains("Recalling", Tip(spear));
        p.GetInventory().AddItem(spear); p.EquipItem(spear);
        // Held checks whether the weapon in hand carries the recall stat, that is, whether the
        // spear is back.
        bool Held() => p.GetCurrentWeapon().m_customData.GetValueOrDefault("zallarex_sec") == "recall:1:1";
        Away(() =>
        {
            // Stamina is refilled and 0.6 s passes so the throw starts cleanly.
            p.AddStamina(100f); Game.Wait(0.6f);                        // (clear of any attack still running)
            var left = NewGear(() =>
            {
                Game.Press(KeyCode.Mouse2);                                 // the secondary attack: a throw
                Assert.False(Held());                                   // it left the hand
                Game.Wait(2f);
            });
            Assert.Empty(left);                                         // it landed and came back, not left lying
            Assert.True(Held());
        });
        // The spear that came back is the current weapon, and it is removed from the inventory.
        var back = p.GetCurrentWeapon();
        p.UnequipItem(back); p.GetInventory().RemoveItem(back);
    }
}
