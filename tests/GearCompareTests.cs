/*
 * Checks what the loot features add to the inventory and crafting windows. Rolled makes a looted
 * item with fixed stat strings and places it at a chosen slot in row 3. The tests open the
 * inventory with Tab, hover slots by name, and read the screen dump. The compare test expects a
 * ZallaRex_GearCompare box only while Left Control is held over an item that is not worn. The
 * upgrade test reads the forge's recipe rows and description, and the cauldron test unfolds
 * grouped recipe headers and crafts infused arrows by hand. Each test undoes its equips, items and
 * stations in finally.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Host;
using UnityEngine;
using Xunit;

/// <summary>
/// Shares the "game" collection, so it never runs in parallel with other tests on the same player.
/// </summary>
[Collection("game")]
public class GearCompareTests
{
    static Player P => World.Player;
    static Inventory Inv => P.GetInventory();

    // A rolled item in the inventory, at a slot off the hotbar, with the stats given (key:share:roll parts).
    static ItemDrop.ItemData Rolled(string args, string stats, string secondary, int x)
    {
        // The drop is rolled and then destroyed, keeping only its ItemData.
        var d = LootTests.Loot(args);
        var item = d.m_itemData;
        ZNetScene.instance.Destroy(d.gameObject);
        (item.m_customData["zallarex_stats"], item.m_customData["zallarex_sec"]) = (stats, secondary);
        // The target slot must be empty, or moving the item there would overlap another one.
        Assert.Null(Inv.GetItemAt(x, 3));
        // AddItem chooses its own slot, so the grid position is set afterwards.
        Assert.True(Inv.AddItem(item));
        item.m_gridPos = new Vector2i(x, 3);                                   // dragged there
        return item;
    }

    static string Dump => Host.Screen.Dump();
    static string Open() => Game.Press(KeyCode.Tab);
    /// <summary>
    /// Tab toggles the window, so it is pressed only while the inventory shows; otherwise Close
    /// would open it.
    /// </summary>
    static void Close() { if (InventoryGui.IsVisible()) Game.Press(KeyCode.Tab); }

    [Fact]
    public void HoldingCtrlOverAnItemComparesItWithWhatIsWorn()
    {
        // Both items share a base and a roll, but the worn one has strength and sprint cost while
        // the other has agility and weightless, so switching shows gains and losses.
        var worn = Rolled("Rare 30 HelmetBronze", "str:1:0.5", "sprintcost:1:1", 6);
        var other = Rolled("Rare 30 HelmetBronze", "agi:1:0.5", "weightless:0", 7);
        P.EquipItem(worn);
        try
        {
            Open();
            Assert.True(Host.Screen.Hover("Slot 7,3"));
            Game.Wait(0.1f);
            Assert.Contains("Text \"Rare  Item Level 30 | +", Dump);                  // the tooltip, with the loot header
            Assert.DoesNotContain("ZallaRex_GearCompare", Dump);
            // Held, not pressed, so the compare box stays up across the hovers that follow.
            Loop.Hold(KeyCode.LeftControl);
            Game.Wait(0.1f);
            // Only the text from the compare box's object name onward is searched.
            string box = Dump.Substring(Dump.IndexOf("ZallaRex_GearCompare"));
            Assert.Contains("Topic \"Equipped: Helmet Bronze\"", box);
            // Captures the change list between "If you switch: | " and the next empty segment.
            string changes = Regex.Match(box, @"If you switch: \| (.*?) \|  \|").Groups[1].Value;
            // The backreference requires the agility gained to equal the strength lost, since both
            // were rolled with share 1 and roll 0.5.
            Assert.Matches(@"^\+(\d+) Agility \| Gain Weightless \| -\1 Strength \| \+[\d.]+% Sprint Stamina Use$", changes); // losing a cut: more use
            Assert.True(Host.Screen.Hover("Slot 6,3"));                                // the worn one itself: nothing to compare
            Game.Wait(0.1f);
            Assert.DoesNotContain("ZallaRex_GearCompare", Dump);
            Assert.True(Host.Screen.Hover("Slot 7,3"));
            Game.Wait(0.1f);
            Loop.Release(KeyCode.LeftControl);
            Game.Wait(0.1f);
            Assert.DoesNotContain("ZallaRex_GearCompare", Dump);
        }
        finally
        {
            // Released again in finally, so a failed assertion never leaves Control held for later
            // tests.
            Loop.Release(KeyCode.LeftControl);
            Close();
            P.UnequipItem(worn);
            Inv.RemoveItem(worn); Inv.RemoveItem(other);
        }
    }

    [Fact]
    public void UpgradePreviewShowsTheItemLevelAndStatsBeforeAndAfter()
    {
        // A Rare level 30 sword, set to show the level and stat rows in the upgrade list.
        var sword = Rolled("Rare 30 SwordIron", "str:1:0.5", "weapondamage:1:0.5", 6);
        LootTests.Cheats();
        // A plain bronze sword is given as the Common comparison.
        Game.Run("zallarex_give SwordBronze");
        var forge = World.Spawn("forge");
        try
        {
            Assert.True(P.Interact(forge, false, false));
            Game.Click("Upgrade");
            var rows = InventoryGui.instance.m_recipeListRoot.GetComponentsInChildren<TMPro.TMP_Text>().Select(t => t.text).ToList();
            // The row colours the name by rarity and adds the level in a smaller size. The token
            // is swapped for the display name because the row text is already localized.
            Assert.Contains("<color=#0070dd>$item_swordiron +2</color> <size=75%><color=#bfb59e>Lvl 30</color></size>".Replace("$item_swordiron", "Sword Iron"), rows);
            Assert.Contains("Sword Bronze +2", rows);                                   // Common gear: no rarity, no level
            Game.Click("Sword Iron +2 Lvl 30");
            string tip = Regex.Match(Dump, @"RecipeDescription ""([^""]*)""").Groups[1].Value;
            // This upgrade shows item level 30 going to 33.
            Assert.StartsWith("Rare  Item Level 30 → 33 | ", tip);
            Assert.Matches(@"\| \+(\d+) → \+(\d+) Strength", tip);
            var m = Regex.Match(tip, @"\+(\d+) → \+(\d+) Strength");
            // The strength after upgrading must be higher than before.
            Assert.True(int.Parse(m.Groups[2].Value) > int.Parse(m.Groups[1].Value));
            Assert.Matches(@"\| \+\d+ → \+\d+ Weapon Damage", tip);
            Game.Click("Sword Bronze +2");
            // Common gear shows no item level in its description.
            Assert.DoesNotContain("Item Level", Regex.Match(Dump, @"RecipeDescription ""([^""]*)""").Groups[1].Value);
        }
        finally
        {
            Close();
            ZNetScene.instance.Destroy(forge);
            Inv.RemoveItem(sword);
            Inv.RemoveItem("$item_swordbronze", 1);
        }
    }

    [Fact]
    public void CauldronAndHandRecipesAreGroupedAndInfusedArrowsAreMadeByHand()
    {
        LootTests.Cheats();
        var cauldron = World.Spawn("piece_cauldron");
        try
        {
            Assert.True(P.Interact(cauldron, false, false));
            Game.Click("Craft");
            Assert.Contains("[button \"- Food (", Dump);                                // food starts open
            Assert.Contains("[button \"+ Oils (30)\"]", Dump);                         // 5 elements x 6 tiers, folded
            Assert.Contains("[button \"+ Poisons (", Dump);
            Assert.DoesNotContain("[button \"Fire Oil I\"]", Dump);
            Game.Click("+ Oils (30)");
            Game.Click("+ Tier I (5)");
            Assert.Contains("[button \"Fire Oil I\"]", Dump);
            Assert.DoesNotContain("Infused", Dump);                                    // infused ammo isn't made at a station
            Game.Click("- Tier I (5)");
            Game.Click("- Oils (30)");
            Close();

            // One oil and ten wood arrows are enough for one batch of infused arrows.
            Game.Run("zallarex_give ZallaRex_FireOil1"); Game.Run("zallarex_give ArrowWood 10");
            // With no station used, the inventory's craft tab offers hand recipes.
            Open();                                                                     // no station: hand crafting
            Game.Click("Craft");
            // Group headers carry their recipe count, so the count is read from the dump to build
            // the exact label to click.
            Game.Click("+ Infused Ammo (" + Regex.Match(Dump, @"\+ Infused Ammo \((\d+)\)").Groups[1].Value + ")");
            Game.Click("+ Tier I (" + Regex.Match(Dump, @"\+ Tier I \((\d+)\)").Groups[1].Value + ")");
            Game.Click("+ Fire Oil (" + Regex.Match(Dump, @"\+ Fire Oil \((\d+)\)").Groups[1].Value + ")");
            // The arrow row is found by its "Fire-Infused" and "Wood" parts, and its label doubles
            // as the localized item name below.
            string row = Regex.Match(Dump, @"\[button ""(Fire-Infused [^""]*Wood[^""]*)""\]").Groups[1].Value;
            Game.Click(row);
            Game.Click("CraftButton");
            var arrows = Inv.GetAllItems().Single(i => Localization.instance.Localize(i.m_shared.m_name) == row);
            // One oil infuses all ten arrows.
            Assert.Equal(10, arrows.m_stack);
            Assert.True(arrows.m_shared.m_damages.m_fire >= 8f);
            Assert.Equal(0, Inv.CountItems("Fire Oil I") + Inv.CountItems("$item_arrowwood"));
            // Folds the groups back, innermost first, so the hand craft list is left collapsed.
            foreach (string g in new[] { "Fire Oil", "Tier I", "Infused Ammo" }) Game.Click(Regex.Match(Dump, @"- " + g + @" \(\d+\)").Value);
            Inv.RemoveItem(arrows);
        }
        finally
        {
            Close();
            ZNetScene.instance.Destroy(cauldron);
        }
    }
}
