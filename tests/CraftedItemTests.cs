/*
 * Tests for crafted items, run inside the live game: oils and poisons applied to a weapon, tipped
 * arrows, workbench staves, the summoning staff, an eitr food and the give command. Each test
 * builds what it needs through console commands, player calls and UI clicks, then checks tooltips,
 * status effects, captured messages and inventory counts. The helpers below share the one player
 * and inventory, so each test removes what it gave before it ends. Sword calls LootTests.Cheats
 * before giving anything.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Host;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

/// <summary>
/// xUnit does not run tests in the same collection in parallel, so these tests never touch the
/// shared game at the same time.
/// </summary>
[Collection("game")]
public class CraftedItemTests
{
    static Player P => World.Player;
    static Inventory Inv => P.GetInventory();
    /// <summary>
    /// Gives through the console and then returns the last inventory entry with that prefab, which
    /// is the newest stack if older ones exist; Last throws if nothing arrived.
    /// </summary>
    static ItemDrop.ItemData Give(string prefab, int n = 1) { Game.Run($"zallarex_give {prefab} {n}"); return Inv.GetAllItems().Last(i => i.m_dropPrefab?.name == prefab); }
    /// <summary>
    /// Unequips first so the item is not left equipped once it leaves the inventory.
    /// </summary>
    static void Drop(ItemDrop.ItemData i) { if (i.m_equipped) P.UnequipItem(i); Inv.RemoveItem(i); }
    /// <summary>
    /// Matches by shared name (for example "$item_wood") and removes the whole counted amount.
    /// </summary>
    static void Clear(params string[] names) { foreach (string n in names) Inv.RemoveItem(n, Inv.CountItems(n)); }

    // An equipped iron sword (what oils and poisons coat).
    static ItemDrop.ItemData Sword() { LootTests.Cheats(); var s = Give("SwordIron"); P.EquipItem(s); return s; }

    // One swing at a monster standing in front of the player.
    // (the target is put back in front first: hits push it away)
    static void Swing(Character at = null)
    {
        // Places the target 1.5 units ahead and 0.1 up, so a hit can reach it.
        if (at != null) at.transform.position = P.transform.position + P.transform.forward * 1.5f + Vector3.up * 0.1f;
        // Refills stamina so that StartAttack, asserted next, can begin on every call.
        P.AddStamina(100f);
        Assert.True(P.StartAttack(null, false));
        // Waits in 0.1 s steps while the attack lasts, at most 30 steps (3 s).
        for (int i = 0; i < 30 && P.InAttack(); i++) Game.Wait(0.1f);
    }

    [Fact]
    public void OilCoatsTheWeaponAndEachHitAddsFireDamage()
    {
        var sword = Sword();
        var oil = Give("ZallaRex_FireOil1", 2);
        // Capture returns the text logged while the action runs.
        string saw = Game.Capture(() => P.UseItem(Inv, oil, true));           // right click on the oil
        Assert.Contains("[Message] Fire Oil I on Sword Iron: 10 hits", saw);
        // Two oils were given and one is used up in coating.
        Assert.Equal(1, oil.m_stack);
        Assert.Contains("Fire Oil I: +8 fire damage, 10 hits left", sword.GetTooltip());
        // The status effect is checked after a short wait, not at once.
        Game.Wait(0.3f);
        Assert.Contains(P.GetSEMan().GetStatusEffects(), s => s.m_name == "Fire Oil" && s.m_tooltip == "Fire Oil I: +8 fire damage, 10 hits left"); // the HUD buff

        var troll = LootTests.Dummy("Troll");
        Swing(troll);
        Assert.Contains(troll.GetSEMan().GetStatusEffects(), s => s.m_name == "$se_burning_name");  // an iron sword has no fire of its own
        Assert.Contains("Fire Oil I: +8 fire damage, 9 hits left", sword.GetTooltip());
        // Writes the coat data directly instead of swinging eight more times.
        sword.m_customData["zallarex_coat"] = "0;1;1;1";                        // the last hit left
        Assert.Contains("[Message] Fire Oil I has worn off your Sword Iron.", Game.Capture(() => Swing(troll)));
        Assert.DoesNotContain("Fire Oil", sword.GetTooltip());
        Game.Wait(0.3f);
        Assert.DoesNotContain(P.GetSEMan().GetStatusEffects(), s => s.m_name == "Fire Oil");
        ZNetScene.instance.Destroy(troll.gameObject);
        P.UnequipItem(sword);
        // With no weapon equipped the oil is refused and the stack stays at 1.
        Assert.Contains("Equip a melee weapon to coat it.", Game.Capture(() => P.UseItem(Inv, oil, true)));
        Assert.Equal(1, oil.m_stack);
        Drop(sword); Drop(oil);
    }

    /// <summary>
    /// Each type builds its vial prefab name, for example "ZallaRex_Poison_Venom1".
    /// </summary>
    [Theory]
    [InlineData("Venom")]
    [InlineData("Crippling")]
    [InlineData("Weakening")]
    [InlineData("Withering")]
    public void PoisonHitsStackItsDamageAndSideEffect(string type)
    {
        var sword = Sword();
        var vial = Give("ZallaRex_Poison_" + type + "1");
        P.UseItem(Inv, vial, true);
        Assert.Matches(@"poison per stack, 10 hits left", sword.GetTooltip());
        var troll = LootTests.Dummy("Troll");
        Swing(troll); Swing(troll);
        // Single requires exactly one poison effect, so the second hit must add a stack, not a
        // second effect.
        var se = troll.GetSEMan().GetStatusEffects().OfType<ZallaRex.SE_ZallaRex_Poison>().Single();
        Assert.Equal("x2", se.GetIconText());                                   // two hits, two stacks                                   // two hits, two stacks
        // A negative rate means health lost each second.
        Assert.True(se.RatePerSecond < 0f);
        float hp = troll.GetHealth();
        // Waits past two seconds before comparing health again.
        Game.Wait(2.1f);
        Assert.True(troll.GetHealth() < hp, "poison ticks");
        // Probes the side effects: a 100 blunt hit through ModifyAttack, a speed of 10 through the
        // speed mods, and a 100-point heal from 100 health.
        var hit = new HitData(); hit.m_damage.m_blunt = 100f;
        float speed = 10f; troll.GetSEMan().ApplyStatusEffectSpeedMods(ref speed, Vector3.forward);
        troll.GetSEMan().ModifyAttack(Skills.SkillType.Clubs, ref hit);
        troll.SetHealth(100f); troll.Heal(100f, false);
        // Each check compares two booleans, so only the matching type may show its effect; for
        // Venom all three must be false.
        Assert.Equal(type == "Crippling", speed < 10f);                          // slowed
        Assert.Equal(type == "Weakening", hit.m_damage.m_blunt < 100f);          // deals less
        Assert.Equal(type == "Withering", troll.GetHealth() < 200f);            // heals less
        ZNetScene.instance.Destroy(troll.gameObject);
        Drop(sword);
    }

    [Fact]
    public void TippedArrowsShotFromABowStackThePoison()
    {
        LootTests.Cheats();
        var bow = Give("Bow"); P.EquipItem(bow);
        var arrows = Give("ZallaRex_PInfused_ArrowWood_Venom1", 2);
        // The bow is dropped in finally, even when an assertion fails.
        try { LootTests.Away(() =>
        {
            var troll = LootTests.Dummy("Troll");
            for (int i = 0; i < 2; i++)
            {
                // Moved back in front before each shot.
                troll.transform.position = P.transform.position + P.transform.forward * 1.5f + Vector3.up * 0.1f;
                LootTests.Shoot();
            }
            Assert.False(Inv.ContainsItem(arrows));                             // both shot
            Assert.Equal("x2", troll.GetSEMan().GetStatusEffects().OfType<ZallaRex.SE_ZallaRex_Poison>().Single().GetIconText());
            ZNetScene.instance.Destroy(troll.gameObject);
        }); }
        finally { Drop(bow); }
    }

    [Fact]
    public void BeginnerStaffIsCraftedAtTheWorkbenchAndUpgradedWithItsOwnAmounts()
    {
        LootTests.Cheats();
        // Every one of the six staves must have a workbench recipe.
        foreach (string s in new[] { "ZallaRex_StaffFire", "ZallaRex_StaffFrost", "ZallaRex_StaffLightning", "ZallaRex_StaffHoly", "ZallaRex_StaffNature", "ZallaRex_StaffSummoning" })
            Assert.Contains(ObjectDB.instance.m_recipes, r => r.m_item?.name == s && r.m_craftingStation?.m_name == "$piece_workbench");
        // Clears first so the counts below start from exactly the given amounts.
        Clear("$item_wood", "$item_resin", "$item_leatherscraps", "Garnet", "Beginner's Fire Staff");
        Give("Wood", 25); Give("Resin", 20); Give("LeatherScraps", 8); Give("ZallaRex_Garnet", 5);
        // Returns the counts in a fixed order: wood, resin, leather scraps, garnet.
        int[] Left() => new[] { Inv.CountItems("$item_wood"), Inv.CountItems("$item_resin"), Inv.CountItems("$item_leatherscraps"), Inv.CountItems("Garnet") };
        ItemDrop.ItemData Staff() => Inv.GetAllItems().Last(i => i.m_shared.m_name == "Beginner's Fire Staff");
        Game.Run("zallarex_setskill crafting 0");                               // no bonus crafts or refunds
        var bench = World.Spawn("piece_workbench");
        try
        {
            Assert.True(P.Interact(bench, false, false));
            Game.Click("Craft");
            Game.Click("Beginner's Fire Staff");
            Assert.Contains("Beginner's Fire Staff", Host.Screen.Dump());
            Game.Click("CraftButton");
            var staff = Staff();
            // 25 − 10 = 15, 20 − 8 = 12, 8 − 4 = 4, 5 − 2 = 3.
            Assert.Equal(new[] { 15, 12, 4, 3 }, Left());                      // Wood 10, Resin 8, Leather 4, Garnet 2
            Assert.DoesNotContain("Crafted:", staff.GetTooltip());
            Game.Click("Upgrade");
            Game.Click("Beginner's Fire Staff +2");
            Game.Click("CraftButton");
            Assert.Equal(2, staff.m_quality);
            // 15 − 5 = 10, 12 − 4 = 8, leather stays 4, 3 − 1 = 2.
            Assert.Equal(new[] { 10, 8, 4, 2 }, Left());                       // quality 2: Wood 5, Resin 4, Garnet 1
            // A second staff is crafted at skill 100, and Staff() returns this newest one.
            Game.Run("zallarex_setskill crafting 100");
            Game.Click("Craft");
            Game.Click("Beginner's Fire Staff");
            Game.Click("CraftButton");
            string tip = Staff().GetTooltip();
            Assert.Contains("Crafted: +50% durability", tip);                   // Crafting 100 stamps
            Assert.Contains("Masterwork: +20% damage, armor and block", tip);
        }
        finally
        {
            // Closes the inventory window if it is still open, so later tests do not start inside
            // it.
            if (InventoryGui.IsVisible()) Game.Press(KeyCode.Tab);
            // Restores the skill to 0 along with removing the bench and items, whatever the
            // outcome.
            Game.Run("zallarex_setskill crafting 0");
            ZNetScene.instance.Destroy(bench);
            Clear("$item_wood", "$item_resin", "$item_leatherscraps", "Garnet", "Beginner's Fire Staff");
        }
    }

    [Fact]
    public void SummoningStaffCallsOneSpiritWolfThatFollowsYou()
    {
        LootTests.Cheats();
        var staff = Give("ZallaRex_StaffSummoning");
        P.EquipItem(staff);
        P.AddEitr(100f);
        // SingleOrDefault throws if two wolves exist, so each call also checks that there is only
        // one.
        Character Wolf() => Character.GetAllCharacters().SingleOrDefault(c => c.name.StartsWith("ZallaRex_SpiritWolf"));
        // Swing with no target only starts the staff's attack, which calls the wolf.
        Swing();
        var wolf = Wolf();
        Assert.NotNull(wolf);
        Assert.True(wolf.IsTamed());
        Assert.Equal(Character.Faction.Players, wolf.m_faction);
        // Compared to 0 decimal places.
        Assert.Equal(60f, wolf.GetMaxHealth(), 0);                            // quality 1, no Summoning yet
        Assert.Equal(P.gameObject, wolf.GetComponent<MonsterAI>().GetFollowTarget());
        P.AddEitr(100f);
        Swing();
        // A second cast must replace the wolf; a leftover first wolf would make Wolf() throw.
        Assert.NotSame(wolf, Wolf());                                           // one at a time: the old one is sent away
        ZNetScene.instance.Destroy(Wolf().gameObject);
        Drop(staff);
    }

    [Fact]
    public void EitrFoodRaisesEitr()
    {
        LootTests.Cheats();
        var tea = Give("ZallaRex_ThistleTea");
        Assert.Contains(ObjectDB.instance.m_recipes, r => r.m_item?.name == "ZallaRex_ThistleTea" && r.m_craftingStation?.m_name == "$piece_cauldron");
        // Waits just over one second so that the reading below is current.
        Game.Wait(1.1f);                                                        // the pool as it is now (it's worked out once a second)
        float before = P.GetMaxEitr();
        P.UseItem(Inv, tea, true);
        Game.Wait(0.2f);
        // The tea must add 20 to maximum eitr.
        Assert.Equal(before + 20f, P.GetMaxEitr(), 0);
    }

    [Fact]
    public void GiveCommandFillsTheInventoryAndNamesWhatItCannotFind()
    {
        LootTests.Cheats();
        Assert.Contains("[Console] Gave 3 Garnet.", Game.Run("zallarex_give ZallaRex_Garnet 3"));
        Assert.Contains("No item called Bogus (use the prefab name", Game.Run("zallarex_give Bogus"));
        // Free slots are the grid size minus the item count; with 32 slots and 5 items, 27 swords
        // fit and 73 are reported as not fitting.
        int free = Inv.GetWidth() * Inv.GetHeight() - Inv.GetAllItems().Count;
        Assert.Contains($"Gave {free} Sword Iron; your inventory is full ({100 - free} didn't fit).", Game.Run("zallarex_give SwordIron 100"));
        // Removes the swords and garnets by their shared names.
        Clear("$item_swordiron", "Garnet");
    }
}
