/*
 * Runs the enchanting table feature end to end in the shared game world. Each test builds or
 * spawns a table, uses it as the player would, and walks through its screens by clicking button
 * labels read from Host.Screen.Dump. It then checks inventory counts and the item's custom data.
 * Give and Gear put plain and rolled items in the inventory, and ClickStarting finds a button by
 * the start of its label. Every table a test makes is recorded in s_tables, so Dispose destroys it
 * even when an assertion fails midway. The mining test sets two gem rates and restores them in
 * finally, and the raven test resets its seen-message state before counting lines.
 */
using System.Collections.Generic;
using System;
using System.Linq;
using System.Text.RegularExpressions;
using Host;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

/// <summary>
/// Sharing the "game" collection keeps these tests from running in parallel with other classes that
/// use the same player, inventory and world.
/// </summary>
[Collection("game")]
public class EnchantTests : IDisposable
{
    /// <summary>
    /// Static because the helpers that fill it are static. Dispose empties it after every test, so
    /// it only ever holds the tables of the test that is running.
    /// </summary>
    static readonly List<GameObject> s_tables = new List<GameObject>();

    // A table gone closes its window: whatever a test left, the next one starts with none.
    public void Dispose() { s_tables.ForEach(t => { if (t) ZNetScene.instance.Destroy(t); }); s_tables.Clear(); Game.Wait(0.05f); }

    /// <summary>
    /// Read through World.Player on each use rather than cached, so it always reaches the current
    /// player's inventory.
    /// </summary>
    static Inventory Inv => World.Player.GetInventory();
    /// <summary>
    /// Tests compare totals after spending. For example, 4 Rune Dust given minus the 3 an Uncommon
    /// enchant costs leaves 1.
    /// </summary>
    static int Count(string name) => Inv.CountItems(name);

    // Spawns an enchanting table next to the player and uses it (the E key on it).
    static GameObject Open()
    {
        // World.Spawn with no position is relied on to place the table within reach, because the
        // Interact below must succeed.
        var t = World.Spawn("ZallaRex_EnchantingTable");
        // Recorded before Interact is asserted, so a failed use still leaves the table for Dispose
        // to destroy.
        s_tables.Add(t);
        // If the table refuses the use, the test stops here instead of failing later on a missing
        // button.
        Assert.True(World.Player.Interact(t, false, false));
        // A short wait lets the window build before callers dump or click the screen.
        Game.Wait(0.1f);
        return t;
    }

    /// <summary>
    /// The table argument is ignored. The method just clicks the button labelled X, so it closes
    /// whichever window shows that button.
    /// </summary>
    static void Close(GameObject table) => Game.Click("X");

    // Clicks the button whose label starts with the text (labels such as item rows run over two lines).
    static string ClickStarting(string start)
    {
        // The dump writes buttons as [button "label"]. The pattern takes the escaped prefix and
        // then any run of non-quote characters, so it captures the whole longer label up to its
        // closing quote. The first match in dump order wins.
        var m = Regex.Match(Host.Screen.Dump(), @"\[button ""(" + Regex.Escape(start) + @"[^""]*)""\]");
        // On failure the message lists every inventory item with its name, stored rarity, grid
        // position and an E when equipped, to show why no matching row appeared.
        Assert.True(m.Success, "no button " + start + "\n" + string.Join(",", Inv.GetAllItems().Select(i => i.m_shared.m_name + ":" + i.m_customData.GetValueOrDefault("zallarex_rar") + "@" + i.m_gridPos.x + i.m_gridPos.y + (i.m_equipped ? "E" : ""))));
        // The dump indents each continued label line with a space after the newline. That space is
        // stripped so the text passed to Game.Click is the label itself.
        return Game.Click(m.Groups[1].Value.Replace("\n ", "\n"));
    }

    /// <summary>
    /// Items come through the give console command, not Inventory.AddItem. The method then returns
    /// the last inventory item whose drop prefab matches, and Last throws if the command added
    /// nothing.
    /// </summary>
    static ItemDrop.ItemData Give(string prefab, int n = 1) { Game.Run($"zallarex_give {prefab} {n}"); return Inv.GetAllItems().Last(i => i.m_dropPrefab?.name == prefab); }

    static ItemDrop.ItemData Gear(string args)
    {
        // LootTests.Loot takes text such as "Uncommon 30 HelmetBronze" (rarity, level, prefab) and
        // yields a dropped item in the world.
        var d = LootTests.Loot(args);
        var item = d.m_itemData;
        // The world drop is destroyed and only its ItemData object is kept, so the item ends up
        // only in the inventory and the caller's reference tracks that same object.
        ZNetScene.instance.Destroy(d.gameObject);
        Inv.AddItem(item);
        return item;
    }

    /// <summary>
    /// Each name is removed by passing its full current count. A name with no items counts zero and
    /// removes nothing.
    /// </summary>
    static void Clear(params string[] names) { foreach (string n in names) Inv.RemoveItem(n, Count(n)); }

    [Fact]
    public void TableIsBuiltFromItsRecipeAndEnchantingTakesItsMaterials()
    {
        LootTests.Cheats();
        var piece = ZNetScene.instance.GetPrefab("ZallaRex_EnchantingTable").GetComponent<Piece>();
        Assert.Contains(piece.gameObject, ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces.m_pieces);
        // The recipe is checked as an exact ordered list of prefab:amount pairs.
        Assert.Equal(new[] { "Wood:10", "Stone:10", "Flint:5", "GreydwarfEye:5" }, piece.m_resources.Select(r => r.m_resItem.name + ":" + r.m_amount));
        // Exactly the recipe amounts are given, so placing the piece should use all of them. Wood
        // and eyes are checked for zero right after placing.
        foreach (var r in piece.m_resources) Give(r.m_resItem.name, r.m_amount);
        var p = World.Player;
        Assert.True(p.PlacePiece(piece, p.transform.position + p.transform.forward * 2f, Quaternion.identity, false, true));
        Assert.Equal(0, Count("$item_wood") + Count("$item_greydwarfeye"));
        // The placed piece is found by name prefix among every Piece in the scene. Dispose has
        // removed tables left by earlier tests, so the match is the one just placed.
        var placed = Object.FindObjectsByType<Piece>(FindObjectsSortMode.None).Last(x => x.name.StartsWith("ZallaRex_EnchantingTable"));
        // The hover text is read through whichever component implements Hoverable, so the test
        // does not depend on that component's type.
        Assert.Contains("Enchanting Table", ((Hoverable)placed.GetComponents<MonoBehaviour>().First(c => c is Hoverable)).GetHoverText());
        var sword = Give("SwordIron");
        // Four dust are given: an Uncommon enchant costs 3 (the row reads "3 Rune Dust (4)", cost
        // then owned), leaving 1. That is not enough for Rare, which shows as disabled.
        Give("ZallaRex_RuneDust1", 4);
        // Added to s_tables only now, so Dispose destroys the built table along with spawned ones.
        s_tables.Add(placed.gameObject);
        Assert.True(p.Interact(placed.gameObject, false, false));
        Game.Click("Enchant");
        ClickStarting("Sword Iron\nCommon");
        Assert.Contains("[button \"Rare (not enough materials)\"]", Host.Screen.Dump());
        Game.Click("Uncommon");
        Assert.Contains("3 Rune Dust (4)", Host.Screen.Dump());
        Game.Click("Enchant as Uncommon");
        Assert.Equal(1, Count("Rune Dust"));
        // Rarity is stored as a number string under zallarex_rar, and Uncommon is "1".
        Assert.Equal("1", sword.m_customData["zallarex_rar"]);
        // The stats line puts two spaces between the rarity and "Item Level", then a stat as +N
        // Name.
        Assert.Matches(@"Stats ""Uncommon  Item Level \d+ \| \+\d+ \w+", Host.Screen.Dump());
        Game.Click("Done");
        Close(placed.gameObject);
        Inv.RemoveItem(sword);
        Clear("Rune Dust");
    }

    [Fact]
    public void ReforgeShowsTheOutcomesThenOffersFourChoices()
    {
        LootTests.Cheats();
        // A rolled Uncommon level 30 helmet; Gear has already put it in the inventory.
        var item = Gear("Uncommon 30 HelmetBronze");
        // Two dust are given and one reforge spends them all, which is checked as a zero count
        // after the click.
        Give("ZallaRex_RuneDust1", 2);
        var table = Open();
        Game.Click("Reforge");
        ClickStarting("Helmet Bronze\nUncommon");
        // Reforge stays disabled until a stat row is chosen.
        Assert.Contains("[button \"Reforge\" disabled]", Host.Screen.Dump());         // no stat picked yet
        // Captures the "+N Name" start of the first stat button, so the same text can be clicked
        // and later found as choice 1.
        string stat = Regex.Match(Host.Screen.Dump(), @"Stat \[button ""(\+\d+ \w+)[^""]*""\]").Groups[1].Value;
        ClickStarting(stat);
        string outcomes = Regex.Match(Host.Screen.Dump(), @"Outcomes ""([^""]*)""").Groups[1].Value;
        Assert.StartsWith("Besides keeping it, a reforge offers three of:", outcomes);
        // Each outcome line carries a percentage, and three picks make them sum to about 300. The
        // 297 to 303 range allows for rounding of each shown percentage.
        Assert.InRange(Regex.Matches(outcomes, @"(\d+)%").Sum(m => int.Parse(m.Groups[1].Value)), 297, 303); // three picks in all
        Game.Click("Reforge");
        Assert.Equal(0, Count("Rune Dust"));
        string dump = Host.Screen.Dump();
        Assert.Contains("[button \"1. " + stat, dump);
        Assert.Contains("(keep)", dump);
        // Four choices: the kept stat as "1." plus the three rolled offers.
        Assert.Equal(4, Regex.Matches(dump, @"Choice \[button").Count);
        // Choice 2 is the first new offer, so taking it must change the item.
        string pick = Regex.Match(dump, @"\[button ""(2\. [^""]*)""\]").Groups[1].Value;
        Game.Click(pick);
        Game.Click("Take this one");
        // Drops the "2. " prefix and any parenthesised tail from the label before looking for the
        // stat in the item's tooltip.
        Assert.Contains(Regex.Replace(pick.Substring(3), @" \(.*", ""), LootTests.Tip(item));
        // Each accepted reforge is counted under zallarex_reforges; one reforge gives "1".
        Assert.Equal("1", item.m_customData["zallarex_reforges"]);
        Close(table);
        Inv.RemoveItem(item);
    }

    [Fact]
    public void DisenchantAndSalvageGiveMaterials()
    {
        LootTests.Cheats();
        var unc = Gear("Uncommon 10 HelmetBronze");
        var rare = Gear("Rare 10 ArmorBronzeChest");
        // Both rolled items are moved to fixed row 2 slots.
        unc.m_gridPos = new Vector2i(0, 2); rare.m_gridPos = new Vector2i(1, 2);
        // An equipped item is added to check that worn gear is left out of the disenchant list.
        var worn = Gear("Rare 10 SwordIron");
        World.Player.EquipItem(worn);
        // Cleared first so the material counts below start at zero.
        Clear("Rune Dust", "Seidr Essence", "$item_trophydeer");
        // Two trophies: salvage takes one and leaves one, as the later count of 1 checks.
        Give("TrophyDeer", 2);
        var table = Open();
        Game.Click("Disenchant");
        string dump = Host.Screen.Dump();
        Assert.DoesNotContain("Sword Iron", dump);                                    // worn gear isn't listed
        ClickStarting("Helmet Bronze\nUncommon");
        Assert.Contains("1 Rune Dust", Host.Screen.Dump());
        Game.Click("Disenchant");
        Assert.False(Inv.ContainsItem(unc));
        // The Uncommon helmet yields exactly the 1 Rune Dust its row announced.
        Assert.Equal(1, Count("Rune Dust"));
        ClickStarting("Armor Bronze Chest\nRare");
        Game.Click("Disenchant");
        Assert.True(Inv.ContainsItem(rare));                                          // Rare and up asks first
        // The second click confirms; only then is the Rare chest removed and its Seidr Essence
        // given.
        Game.Click("Disenchant");
        Assert.False(Inv.ContainsItem(rare));
        Assert.Equal(1, Count("Seidr Essence"));
        Game.Click("Salvage");
        ClickStarting("Trophy Deer");
        Assert.Contains("You get one of:", Host.Screen.Dump());
        Game.Click("Salvage");
        Assert.Equal(1, Count("$item_trophydeer"));
        // 1 Rune Dust from the helmet, 1 Seidr Essence from the chest and one material from the
        // trophy make 3.
        Assert.Equal(3, Count("Rune Dust") + Count("Seidr Essence"));                // one material from the trophy
        Close(table);
        World.Player.UnequipItem(worn);
        Inv.RemoveItem(worn);
        Clear("Rune Dust", "Seidr Essence", "$item_trophydeer");
    
    }

    /// <summary>
    /// Keeps the prefab names of drops that start with ZallaRex_, which is how gems are told apart
    /// from stone and ore.
    /// </summary>
    static string[] GemNames(IEnumerable<ItemDrop> d) => d.Select(x => x.m_itemData.m_dropPrefab.name).Where(n => n.StartsWith("ZallaRex_")).ToArray();

    [Fact]
    public void MiningDropsGemsAndGemCheckMovesFloatingOnesDown()
    {
        LootTests.Cheats();
        // Both rates are set to 100 per 100, so each stone or ore drop brings one gem and each
        // silver ore one pure gem, making the counts below exact. The old values are kept as
        // objects for the finally block.
        object gems = LootTests.Setting("15 - Skills", "Gems per 100 stone or ore", 100f), pure = LootTests.Setting("15 - Skills", "Pure gems per 100 silver ore", 100f);
        var p = World.Player;
        var pick = Give("PickaxeIron");
        p.EquipItem(pick);
        var drops = new List<ItemDrop>();
        try
        {
            foreach (string rock in new[] { "rock4_copper", "rock4_silver" })
            {
                // Every ItemDrop present before the rock is hit, so only the new drops are
                // counted.
                var before = new HashSet<ItemDrop>(Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None));
                var r = World.Spawn(rock, p.transform.position + p.transform.forward * 1.5f);
                // Up to four swings, 1.2 s apart. The loop stops once the rock object is
                // destroyed, because a destroyed Unity object tests false.
                for (int i = 0; i < 4 && r; i++) { p.StartAttack(null, false); Game.Wait(1.2f); }
                if (r) ZNetScene.instance.Destroy(r);                                     // what is left of it would stop others' arrows
                var got = Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Where(d => !before.Contains(d)).ToList();
                drops.AddRange(got);
                // Every non-gem drop counts as stone or ore; silver is counted apart by its
                // SilverOre name prefix.
                int ore = got.Count(d => !d.name.StartsWith("ZallaRex_")), silver = got.Count(d => d.name.StartsWith("SilverOre"));
                Assert.True(ore > 0, rock);
                Assert.Equal(ore, GemNames(got).Count(n => !n.StartsWith("ZallaRex_Pure")));   // a gem for each stone or ore
                Assert.Equal(silver, GemNames(got).Count(n => n.StartsWith("ZallaRex_Pure")));  // a pure one for each silver ore
            }
            // Single throws unless exactly one recipe makes the pure garnet.
            var fuse = ObjectDB.instance.m_recipes.Single(r => r.m_item?.name == "ZallaRex_PureGarnet");          // ten gems fuse into a pure one
            Assert.Equal(("$piece_workbench", "ZallaRex_Garnet", 10), (fuse.m_craftingStation.m_name, fuse.m_resources.Single().m_resItem.name, fuse.m_resources.Single().m_amount));
            var gem = drops.First(d => d.name.StartsWith("ZallaRex_"));
            Assert.Contains(gem.GetComponents<MonoBehaviour>(), c => c.GetType().Name == "GemSettle");
            Vector3 at = p.transform.position + p.transform.right * 3f;
            // The gem is lifted to 5 m above the ground at a point three units to the player's
            // right.
            gem.transform.position = new Vector3(at.x, ZoneSystem.instance.GetGroundHeight(at) + 5f, at.z);
            // Kinematic, so physics cannot drop it before the check runs.
            gem.GetComponent<Rigidbody>().isKinematic = true;                            // stuck in the air
            Game.Wait(0.2f);
            string report = Game.Run("zallarex_gemcheck");
            // The drop's name contains parentheses (such as a clone suffix), so they are escaped
            // before the name is used in the pattern.
            Assert.Matches(gem.name.Replace("(", @"\(").Replace(")", @"\)") + @" at 5\.\d m above ground: owner me, kinematic True", report);
            Assert.Contains("gem(s) checked", report);
            Assert.Contains("moved to the ground.", Game.Run("zallarex_gemcheck drop"));
            // After the drop command the gem must sit between 0 and 1 m above the ground height at
            // its new position.
            Assert.InRange(gem.transform.position.y - ZoneSystem.instance.GetGroundHeight(gem.transform.position), 0f, 1f);
        }
        finally
        {
            // Runs even when an assertion fails, so later tests see the original gem rates.
            LootTests.Setting("15 - Skills", "Gems per 100 stone or ore", gems); LootTests.Setting("15 - Skills", "Pure gems per 100 silver ore", pure);
            LootTests.Remove(drops);
            p.UnequipItem(pick); Inv.RemoveItem(pick);
        }
    }

    [Fact]
    public void HuginTellsOfTheTablesOnceUntilReset()
    {
        // Reset first, so both messages can play whatever earlier tests triggered.
        Game.Run("zallarex_resetraven");
        // Spawning the enchanting table and the mage table each triggers one raven message.
        var tables = new[] { World.Spawn("ZallaRex_EnchantingTable"), World.Spawn("piece_magetable") };
        s_tables.AddRange(tables);
        string said = Game.Wait(0.2f);
        Assert.Contains("[Hugin] Enchanting table: So, you have raised an enchanting table.", said);
        Assert.Equal(2, Regex.Matches(said, @"\[Hugin\]").Count);
        Assert.DoesNotContain("[Hugin]", Game.Wait(0.2f));                             // once each
        // A zero wait keeps the command's reply separate from the messages that follow, which the
        // last line counts.
        Assert.Contains("Hugin will speak again at the enchanting table and the Galdr table (2 of 2 messages were marked seen).", Game.Run("zallarex_resetraven", 0f));
        Assert.Equal(2, Regex.Matches(Game.Wait(0.2f), @"\[Hugin\]").Count);
    }
}
