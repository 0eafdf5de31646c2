using System.Linq;
using Host;
using UnityEngine;
using Xunit;

[Collection("game")]
public class BossTests
{
    /// <summary>
    /// The config section the boss rule settings sit in.
    /// </summary>
    const string B = "23 - Boss rules";

    static Player P => World.Player;

    // A deer altar just ahead of the player, looked at, no window in the way (its boss comes 65 m past it, out of sight).
    static OfferingBowl Altar()
    {
        Mon.Cheats();
        Mon.Heal();
        Game.Wait(3.5f);                                  // the class menu a new player gets, out of the way
        if (Host.Screen.Dump().Contains("ZallaRex_ClassChoice")) Game.Press(KeyCode.Escape);
        // No deer trophies at the start, so the counts below are only what each test gives.
        P.GetInventory().RemoveItem("$item_trophydeer", Trophies());
        foreach (ItemDrop i in Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
            if (Vector3.Distance(i.transform.position, P.transform.position) < 6f) Object.Destroy(i.gameObject);   // what others left lying in the way
        var bowl = World.Spawn("offeraltar_deer", P.transform.position + new Vector3(0f, 0.4f, 2f)).GetComponent<OfferingBowl>();
        bowl.m_spawnBossMaxDistance = 65f;
        P.SetLookDir(Vector3.forward);
        Game.Wait(0.1f);
        // The offering key works on what the player hovers, so this altar has to be the hover
        // object.
        Assert.Same(bowl.gameObject, P.GetHoverObject());
        Intensity(0);
        return bowl;
    }

    static void Intensity(int steps)
    {
        // Twelve presses of minus bring the intensity down to 0 from wherever an earlier test left
        // it.
        for (int i = 0; i < 12; i++) Game.Press(KeyCode.Minus);
        // Alternates = and keypad + so both raise keys get used.
        for (int i = 0; i < steps; i++) Game.Press(i % 2 == 0 ? KeyCode.Equals : KeyCode.KeypadPlus);
    }

    // Offers the deer trophies the player carries (their hotbar key); returns what the player saw and the boss that came.
    static (string text, Character boss) Offer()
    {
        var before = Character.s_characters.ToList();
        ItemDrop.ItemData trophy = P.GetInventory().GetAllItems().First(i => i.m_shared.m_name == "$item_trophydeer");
        // Only the hotbar row has number keys; column 0 goes with key 1.
        Assert.Equal(0, trophy.m_gridPos.y);
        // The wait returns what showed meanwhile, so messages from the offering and the boss
        // arriving end up in the text.
        string text = Game.Press(KeyCode.Alpha1 + trophy.m_gridPos.x) + Game.Wait(5.5f);
        // The boss is a boss character that wasn't there before the offer; null if none came.
        return (text, Character.s_characters.Except(before).FirstOrDefault(c => c.IsBoss()));
    }

    static int Trophies() => P.GetInventory().CountItems("$item_trophydeer");

    static void Done(OfferingBowl bowl, Character boss)
    {
        Intensity(0);
        P.GetInventory().RemoveItem("$item_trophydeer", Trophies());
        if (boss != null) Mon.Remove(boss);
        Object.Destroy(bowl.gameObject);
        Mon.Done();
    }

    // Intensity 2 (= and keypad +): the altar says so, takes 2 more trophies, and Eikthyr comes 10 levels higher, on the clock.
    [Fact]
    public void IntensityRaisesTheBossLevelAndTheCost()
    {
        using (Mon.Set(("6 - Monsters", "Ring 1 levels", "0"), ("7 - Elites", "Elite chance (percent)", "0")))
        {
            Game.Run("zallarex_time 0.5");
            OfferingBowl bowl = Altar();
            Intensity(2);
            Assert.Contains("Intensity 2: boss +10 levels, 2 more Trophy Deer", bowl.GetHoverText());
            // Intensity n takes 2 + n trophies: 2 + 2 = 4, so none are left after.
            Game.Run("zallarex_give TrophyDeer 4");
            var (text, boss) = Offer();
            Assert.Contains("Intensity 2: 2 more Trophy Deer offered", text);
            Assert.Equal(0, Trophies());
            // 1 + 10 levels, with ring levels and elite chance at 0 so nothing else adds any.
            Assert.Equal(11, boss.GetLevel());
            // A few seconds pass after the spawn, so the clock may already read 29:5x.
            Assert.Matches("Eikthyr leaves in (30:00|29:5)", Host.Screen.Dump());     // the boss timer
            Done(bowl, boss);
            Game.Run("zallarex_time reset");
        }
    }

    // Too few offerings for the intensity: nothing is taken and no boss comes; the intensity stays within 0 and the highest.
    [Fact]
    public void IntensityNeedsItsOfferingsAndStaysInRange()
    {
        OfferingBowl bowl = Altar();
        using (Mon.Set(("22 - Boss intensity", "Highest intensity", "3")))
        {
            // Five steps are capped at the highest intensity, 3.
            Intensity(5);
            Assert.Contains("Intensity 3: boss +15 levels, 3 more", bowl.GetHoverText());
            Intensity(0);
            // Below 0 the intensity stays at 0.
            Game.Press(KeyCode.KeypadMinus);
            Assert.Contains("Intensity 0 (up to 3)", bowl.GetHoverText());
            Intensity(1);
            Game.Run("zallarex_give TrophyDeer 2");
            var (text, boss) = Offer();
            // Intensity 1 needs 3 trophies; with only 2, nothing is taken.
            Assert.Contains("Incomplete offering: Trophy Deer 2 / 3 (intensity 1)", text);
            Assert.Null(boss);
            Assert.Equal(2, Trophies());
        }
        Done(bowl, null);
    }

    // Past its time limit the boss leaves with no loot and everyone near is told.
    [Fact]
    public void BossPastItsTimeLeavesWithoutLoot()
    {
        OfferingBowl bowl = Altar();
        // 0.05 minutes is 3 s, so the 5 s wait below goes past it.
        using (Mon.Set((B, "Time limit (minutes)", "0.05")))
        {
            Game.Run("zallarex_give TrophyDeer 2");
            var (_, boss) = Offer();
            Vector3 at = boss.transform.position;
            string text = Game.Wait(5f);
            Assert.Contains("Eikthyr has left: it was never beaten (no loot or EXP)", text);
            // Unity's == counts a destroyed object as null; Assert.Null would not.
            Assert.True(boss == null);
            Assert.Equal(0, Mon.Count("TrophyEikthyr", at, 10f) + Mon.Count("HardAntler", at, 10f));
        }
        Done(bowl, null);
    }

    // A boss nobody is near for the alone seconds heals 10% a second (and the timer says so); with a player near, it doesn't.
    [Fact]
    public void BossLeftAloneHeals()
    {
        OfferingBowl bowl = Altar();
        using (Mon.Set((B, "Alone seconds", "2"), (B, "Alone range (m)", "80")))
        {
            Game.Run("zallarex_give TrophyDeer 2");
            var (_, boss) = Offer();
            boss.SetHealth(boss.GetMaxHealth() * 0.5f);
            // With the player still within 80 m, the boss doesn't heal.
            Game.Wait(3f);
            Assert.Equal(0.5f, boss.GetHealthPercentage(), 3);
            P.transform.position += new Vector3(0f, 0f, -30f);
            Game.Wait(3.1f);
            Assert.True(boss.GetHealthPercentage() > 0.65f);
            Assert.Contains("Healing 10% a second: nobody within 80 m", Host.Screen.Dump());
            Done(bowl, boss);
        }
    }
}
