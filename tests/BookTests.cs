/*
 * Drives the book window, talent tree and hotbar the way a player would, with key presses and
 * clicks, and checks the results in two places: the screen dump text and the mod's own state
 * (Progress, Talents, skill cooldowns and charges). The helpers at the top are small building
 * blocks: Shown reads the screen, Cast presses Alt with a key, Fill tops up Eitr and Stamina,
 * Spend clicks talent buttons and OpenTree opens the third talent tab with fresh points. Tests in
 * the "game" collection share one running game, so several end with zallarex_setlevel 1, which
 * takes every spent point back.
 */
using Host;
using UnityEngine;
using Xunit;
using ZallaRex;

[Collection("game")]
public class BookTests
{
    /// <summary>
    /// Shown is read again on each access, so a copy kept in a local, like book below, is a
    /// snapshot of the screen at that moment.
    /// </summary>
    static string Shown => Host.Screen.Dump();
    /// <summary>
    /// Cast passes on what Game.Press returns, and the tests search that text for refusals such as
    /// "Not enough Eitr" or "is ready in".
    /// </summary>
    static string Cast(KeyCode key) => Game.Press(KeyCode.LeftAlt, key);

    // Full Eitr and Stamina, once the maximums have caught up with the class and level (a second).
    static void Fill()
    {
        Game.Wait(1.1f);
        World.Player.AddEitr(1000);
        World.Player.AddStamina(1000);
    }

    /// <summary>
    /// Each id is left-clicked n times, in the order given. The order matters because a row needs
    /// enough points above it, and a parent talent must be at full rank before its child can take
    /// points.
    /// </summary>
    static void Spend(params (string id, int n)[] picks)
    {
        foreach (var (id, n) in picks)
            for (int i = 0; i < n; i++) Game.Click(id);
    }

    static void OpenTree(ZallarexClass c, int level)
    {
        Game.Run("zallarex_setlevel 1");   // going down takes every point back
        // Going to level 1 first means the tree opens with every point unspent for the new level;
        // for example, 25 gives the 16 points the caller counts on.
        Game.Run("zallarex_setlevel " + level);
        Game.Press(KeyCode.K);
        Game.Click("TALENTS");
        // Spec3 is the tab whose MR_ talents the callers then click.
        Game.Click("Spec3");
    }

    [Fact]
    public void TheBookKeyOpensItsPagesAndEscOrTheKeyClosesIt()
    {
        // The ACTIVE page lists each spell in one of three states: ranked, locked until a level,
        // or learned from a talent. The test checks one spell of each.
        Lx.Pick("Mage", 20);
        Game.Press(KeyCode.K);
        Assert.Contains("ZallaRex_Book", Shown);
        Game.Click("ACTIVE");
        string book = Shown;
        Assert.Contains("SPELLBOOK", book);
        // The closing quote is left out on purpose, so any rank number after "Rank " passes.
        Assert.Contains("\"Firebolt Rank ", book);
        Assert.Contains("\"Frozen Path Unlocks at level 22\"", book);
        Assert.Contains("\"Frostbite Learn it from the Frostbite talent (Cryomancer tree)\"", book);
        Game.Click("MAGE");
        Assert.Contains("Mage Talent Tree", Shown);
        Game.Click("TALENTS");
        Assert.Contains("Spec1 [clickable \"Pyromancer Fire\"]", Shown);
        Game.Click("STATS");
        Assert.Contains("COMBAT STATS", Shown);
        Game.Press(KeyCode.Escape);
        Assert.DoesNotContain("ZallaRex_Book", Shown);
        Game.Press(KeyCode.K);
        Assert.Contains("ZallaRex_Book", Shown);
        Game.Press(KeyCode.K);
        Assert.DoesNotContain("ZallaRex_Book", Shown);
    }

    [Fact]
    public void TheTreeSpendsAndSubmitsPointsAndATalentSpellJoinsTheSpellbook()
    {
        var c = Lx.Pick("Mage");
        OpenTree(c, 25);   // 16 points
        // 3+3+2+2+3+2+1 = 16, so every point of level 25 is now spent.
        Spend(("MR_BitterCold", 3), ("MR_FrostArmor", 3), ("MR_SplinteringIce", 2), ("MR_DeepFreeze", 2), ("MR_GlacialBarrier", 3),
              ("MR_Whiteout", 2), ("MR_FrostbiteSpell", 1));
        // The right-click tries to take a point off Whiteout and is refused. With 16 spent and 1
        // of them in Frostbite, the rows above Frostbite hold exactly 15, and removing a point
        // would leave 14.
        Assert.Contains("Frostbite's row needs 15 points above it", Game.Click("MR_Whiteout", right: true));
        // With Frostbite emptied first, nothing below depends on Whiteout, so its second point can
        // come off and the label shows 1/2.
        Game.Click("MR_FrostbiteSpell", right: true);
        Game.Click("MR_Whiteout", right: true);
        Assert.Contains("MR_Whiteout [clickable \"1/2\"]", Shown);
        // Puts both points back, for 16 again, all unsubmitted.
        Spend(("MR_Whiteout", 1), ("MR_FrostbiteSpell", 1));
        Assert.Contains("16 points not submitted", Shown);
        // The button label carries the count of unsubmitted points, so the exact text must match.
        Game.Click("Submit (16)");
        Game.Click("Submit");   // the confirmation
        // SavedRank reads the submitted rank, which only changes after the confirmation click.
        Assert.Equal(1, Talents.SavedRank(c, "MR_FrostbiteSpell"));
        Game.Click("ACTIVE");
        // Once Frostbite is learned, the spellbook drops the hint telling the player where to
        // learn it.
        Assert.DoesNotContain("Learn it from the Frostbite talent", Shown);
        Game.Press(KeyCode.Escape);
        Game.Run("zallarex_setlevel 1");
    }

    [Fact]
    public void TalentRulesRowsParentsChoicesPointsAndResetCost()
    {
        var c = Lx.Pick("Mage");
        OpenTree(c, 36);   // 27 points
        // Level 36 gives 27 points, and Permafrost's row needs 10 in the rows above it before it
        // will take any.
        Assert.Contains("Needs 10 points in the rows above it (0 spent)", Game.Click("MR_Permafrost"));
        // 3+2+2+2+1 = 10 points above Permafrost, which clears the row rule. Bitter Cold is left
        // at 2, so the parent rule fails next.
        Spend(("MR_FrostArmor", 3), ("MR_BitterCold", 2), ("MR_SplinteringIce", 2), ("MR_DeepFreeze", 2), ("MR_GlacialBarrier", 1));
        Assert.Contains("Needs Bitter Cold at full rank", Game.Click("MR_Permafrost"));
        // 1+3+2+2+3+1+3 = 15 more points, for 25 spent.
        Spend(("MR_BitterCold", 1), ("MR_Permafrost", 3), ("MR_GlacialBarrier", 2), ("MR_Whiteout", 2), ("MR_IceVeins", 3), ("MR_FrostbiteSpell", 1), ("MR_CreepingCold", 3));
        // Bitter Cold cannot lose a point while its child Permafrost holds ranks.
        Assert.Contains("Permafrost needs it", Game.Click("MR_BitterCold", right: true));
        // Picking an option spends the 26th point. The other option is removed, and CanLearn then
        // refuses its talent with the reason shown below.
        Game.Click("Option0");   // a choice: the other option goes
        Assert.Equal(1, Talents.Rank(c, "MR_Shatter"));
        Assert.DoesNotContain("Option1", Shown);
        Assert.False(Talents.CanLearn(c, c.GetTalent("MR_SpreadingFrost"), out string why));
        Assert.Equal("You chose Shatter instead", why);
        // The 27th and last point.
        Spend(("MR_EitrSiphon", 1));
        Assert.Contains("No talent points left", Game.Click("MR_EitrSiphon"));
        Game.Click("Submit (27)");
        Game.Click("Submit");
        Assert.Contains("Submitted points can only be removed with a Reset", Game.Click("MR_EitrSiphon", right: true));

        // 27 points, 11 of them free (earned by level 20), 25 coins for each other one
        Game.Click("Reset (400)");
        // The player holds no coins, so paying the 400 is refused.
        Assert.Contains("Resetting costs 400 coins (you have 0)", Game.Click("Pay 400"));
        var free = Lx.Cfg<int>("FreeRespecLevel");
        // With FreeRespecLevel at 40, a level 36 character resets for free. Clicking TALENTS
        // reopens the page so the button label updates.
        free.Value = 40;
        Game.Click("TALENTS");
        Game.Click("Reset (free)");
        Game.Click("Reset");
        free.Value = 20;
        Assert.Equal(0, Talents.Spent(c));
        Game.Press(KeyCode.Escape);
        Game.Run("zallarex_setlevel 1");
    }

    [Fact]
    public void ASpentTalentPointRaisesItsStat()
    {
        var c = Lx.Pick("Mage", 1);
        // Starting at level 1 and then going to 20 gives a tree with no spent points.
        Game.Run("zallarex_setlevel 20");
        float before = Talents.Stat("armorpct");
        Talents.Learn(c, c.GetTalent("MR_FrostArmor"));
        // A learned rank has no effect on stats until Submit; one Frost Armor rank then adds 5 to
        // armorpct.
        Assert.Equal(before, Talents.Stat("armorpct"));   // not yet submitted
        Talents.Submit(c);
        Assert.Equal(before + 5f, Talents.Stat("armorpct"), 3);
        Game.Run("zallarex_setlevel 1");
    }

    [Fact]
    public void AnAbilityDraggedOntoASlotShowsThereAndItsKeyCastsIt()
    {
        var c = Lx.Pick("Mage", 20);
        Game.Press(KeyCode.K);
        // Drag returns whether the drop landed. Slot1 on screen is index 0 in Progress.
        Assert.True(Host.Screen.Drag(GameObject.Find("Mage_Firebolt"), GameObject.Find("Slot1")));
        Game.Press(KeyCode.Escape);
        var bolt = Progress.SkillInSlot(0);
        Assert.Equal("Mage_Firebolt", bolt.Key);
        float cost = (float)Lx.Call("Balance", "CastCost", bolt);
        // The slot label shows its key and the cast cost rounded to a whole number.
        Assert.Contains($"Slot1 [clickable \"Alt+1 {Mathf.RoundToInt(cost)}\"]", Shown);

        var p = World.Player;
        Fill();
        float full = p.GetEitr();
        Cast(KeyCode.Alpha1);
        // The cast takes exactly its cost from Eitr, compared to 0 decimal places.
        Assert.Equal(full - cost, p.GetEitr(), 0);
    }

    [Fact]
    public void RightClickOnASlotCastsItsAbilityOrTakesAPassiveOff()
    {
        var c = Lx.Pick("Mage", 20);
        Progress.SetSlot(c, 0, "Mage_Firebolt");
        Progress.SetSlot(c, 2, "Mage_ArcaneFlow");
        // Clears cooldowns left by earlier tests so the right-click cast isn't refused.
        Game.Run("zallarex_resetcooldowns");
        Fill();
        float full = World.Player.GetEitr();
        Game.Click("Slot1", right: true);
        Assert.Equal(full - (float)Lx.Call("Balance", "CastCost", c.GetSkill("Mage_Firebolt")), World.Player.GetEitr(), 0);
        // Arcane Flow sits in the third slot, and a right-click there empties the slot instead of
        // casting.
        Game.Click("Slot3", right: true);
        Assert.Null(Progress.SkillInSlot(2));
    }

    [Fact]
    public void CastingPaysOrRefusesAndKeepsTheCooldownsChargesAndGlobalCooldown()
    {
        var c = Lx.Pick("Mage", 20);
        Progress.SetSlot(c, 0, "Mage_Firebolt");
        Progress.SetSlot(c, 1, "Mage_FrostNova");
        Game.Run("zallarex_resetcooldowns");
        var p = World.Player;
        var nova = c.GetSkill("Mage_FrostNova");
        Fill();
        Cast(KeyCode.Alpha1);
        // This second press comes before the 1 s global cooldown from the first cast has passed,
        // so it is refused and Frost Nova's own cooldown never starts.
        Cast(KeyCode.Alpha2);   // within the global cooldown
        Assert.Equal(0f, nova.CooldownLeft);
        Game.Wait(1f);
        Cast(KeyCode.Alpha2);
        Assert.InRange(nova.CooldownLeft, 25f, 30f);
        // While cooling down, the label starts with the seconds left, rounded up, before the key
        // name.
        Assert.Contains($"Slot2 [clickable \"{Mathf.CeilToInt(nova.CooldownLeft)} Alt+2 ", Shown);
        Game.Wait(1f);
        Assert.Contains("Frost Nova is ready in", Cast(KeyCode.Alpha2));
        // Drains all Eitr; the wait lets the global cooldown pass, so the refusal is for Eitr
        // alone.
        p.UseEitr(p.GetEitr());
        Game.Wait(1f);
        Assert.Contains("Not enough Eitr", Cast(KeyCode.Alpha1));

        // Double Charge: two charges, the charge gap between them, then the cooldown
        var w = Lx.Pick("Warrior", 1);
        Game.Run("zallarex_setlevel 20");
        foreach (var (id, n) in new[] { ("WB_Precision", 3), ("WB_Might", 3), ("WB_HeadlongRush", 2), ("WB_Momentum", 2), ("WB_DoubleCharge", 1) })
            for (int i = 0; i < n; i++) Talents.Learn(w, w.GetTalent(id));
        Talents.Submit(w);
        var charge = w.GetSkill("Warrior_Charge");
        // Double Charge gives Charge a second charge.
        Assert.Equal(2, charge.MaxCharges);
        Progress.SetSlot(w, 0, "Warrior_Charge");
        // The casts move the player, so the start position is kept and restored afterwards.
        Vector3 at = p.transform.position;
        Fill();
        Cast(KeyCode.Alpha1);
        Assert.Equal(1, charge.Charges);
        // Between the two charges there is a 1 s gap, separate from the global cooldown.
        Assert.Contains("Charge is ready in 1s", Cast(KeyCode.Alpha1));
        Game.Wait(1f);
        Cast(KeyCode.Alpha1);
        Assert.Equal(0, charge.Charges);
        Game.Wait(1f);
        // With both charges spent, the refusal reports the full cooldown.
        Assert.Contains("Charge is ready in", Cast(KeyCode.Alpha1));
        p.transform.position = at;
        // Stamina is drained and cooldowns are reset, so the only thing left to refuse the cast is
        // the missing Stamina.
        p.UseStamina(p.GetStamina());
        Game.Run("zallarex_resetcooldowns");
        Game.Wait(1f);
        Assert.Contains("Not enough Stamina", Cast(KeyCode.Alpha1));
        Game.Run("zallarex_setlevel 1");
    }

    [Fact]
    public void ResetCooldownsMakesEveryAbilityReady()
    {
        var c = Lx.Pick("Mage", 20);
        Progress.SetSlot(c, 1, "Mage_FrostNova");
        Fill();
        Cast(KeyCode.Alpha2);
        Assert.True(c.GetSkill("Mage_FrostNova").CooldownLeft > 0f);
        Game.Run("zallarex_resetcooldowns");
        // Checks every skill of the class, not just the one that was cast.
        Assert.All(c.Skills, s => Assert.Equal(0f, s.CooldownLeft));
    }

    [Fact]
    public void LongCooldownsAreKeptWhenTheCharacterComesBack()
    {
        // Level 40 is used here so that Arcane Font is available.
        var c = Lx.Pick("Mage", 40);
        Progress.SetSlot(c, 0, "Mage_ArcaneFont");
        Progress.SetSlot(c, 1, "Mage_FrostNova");
        Game.Run("zallarex_resetcooldowns");
        Fill();
        Cast(KeyCode.Alpha1);
        // The wait clears the global cooldown so the second cast goes through.
        Game.Wait(1f);
        Cast(KeyCode.Alpha2);
        var font = c.GetSkill("Mage_ArcaneFont");
        var nova = c.GetSkill("Mage_FrostNova");
        float left = font.CooldownLeft;
        Assert.True(left > 60f && nova.CooldownLeft > 0f);
        World.Relog();
        Assert.Equal("mage", Progress.Current.Id);
        // The kept cooldown may have run down by up to 2 s during the relog, and the upper bound
        // allows 1 s of rounding.
        Assert.InRange(font.CooldownLeft, left - 2f, left + 1f);
        Assert.Equal(0f, nova.CooldownLeft);   // short ones start fresh
    }
}
