using System.Linq;
using Host;
using UnityEngine;
using Xunit;
using ST = Skills.SkillType;

/// <summary>
/// Every test in this class shares the "game" collection, so none runs alongside another and the
/// world and player carry over from one test to the next.
/// </summary>
[Collection("game")]
public class EliteTests
{
    /// <summary>
    /// Settings section that every Mon.Set below changes; the settings keys must match it exactly.
    /// </summary>
    const string E = "7 - Elites";

    /// <summary>
    /// Affixes and infusions are kept on the ZDO as comma-separated names; a monster with none
    /// reads as "".
    /// </summary>
    static string Affixes(Character c) => c.GetZDO().GetString("zallarex_affixes");
    static string Infusions(Character c) => c.GetZDO().GetString("zallarex_infusions");
    static bool Has(Character c, string se) => c.GetSEMan().GetStatusEffects().Any(s => s.name == se);

    // An Elite from the console, moved out of the player's way.
    static Character Elite(string args, float x)
    {
        // Cheats go on first, because the command runs from the console.
        Mon.Cheats();
        Character c = Mon.Command("zallarex_elite " + args).c;
        // Moved away along x, so Elites from different tests or calls are spaced apart.
        c.transform.position = Mon.At(x, 300f);
        Game.Wait(1f);                                    // what it threw on the way lands first
        // The heal comes after the wait, so damage that arrived during the wait is wiped too.
        Mon.Heal();
        return c;
    }

    [Fact]
    public void CommandSpawnsAnEliteWithItsAffixesAndInfusions()
    {
        Mon.Cheats();
        var (c, text) = Mon.Command("zallarex_elite Greyling Thorned splitting 5 Fire");
        Assert.Contains("Spawned Greyling as an Elite: Thorned, Splitting, infused with Fire, 5 stars.", text);
        // Level is stars plus one, so 5 stars reads as level 6.
        Assert.Equal((6, "Thorned,Splitting", "Fire"), (c.GetLevel(), Affixes(c), Infusions(c)));
        // Worked: (20 + 37.5 + 25) × 1.25 = 103.125, checked to one decimal place.
        Assert.Equal((20f + 50f * 0.15f * 5 + 25f) * 1.25f, c.GetMaxHealth(), 1);     // the stars' health, then +25%
        Game.Wait(1f);
        // Worked: 1.02 × 1.25 = 1.275, checked to three places.
        Assert.Equal(1.02f * 1.25f, c.transform.localScale.x, 3);                    // 1% per even star, then +25%
        // On failure the message shows the last "canvas 2]" part of the screen dump.
        Assert.True(Host.Screen.Dump().Contains("5  Greyling  Thorned Splitting"), Host.Screen.Dump().Split("canvas 2]").Last());       // its nameplate
        Mon.Remove(c);
        Mon.Done();
    }

    [Theory]
    [InlineData("zallarex_elite Nobody Thorned", "No monster called \"Nobody\"")]
    [InlineData("zallarex_elite Greydwarf Sparkly", "\"Sparkly\" isn't an affix, an infusion or a star count; skipped")]
    [InlineData("zallarex_elite Greydwarf Fire 3", "Name at least one affix")]
    [InlineData("zallarex_elite Greydwarf", "Usage: zallarex_elite <monster> <affix>")]
    public void CommandRefusesWhatItCannotSpawn(string line, string message)
    {
        Mon.Cheats();
        // Waits only 0.1 s, because a refused command spawns nothing to wait for.
        var (c, text) = Mon.Command(line, 0.1f);
        Assert.Contains(message, text);
        Assert.Null(c);
    }

    [Fact]
    public void ListNamesEveryAffixAndInfusion()
    {
        Mon.Cheats();
        string text = Mon.Command("zallarex_elite list", 0.1f).text;
        // The first line holds the affix names with the "Affixes:" label stuck to the first one,
        // so 23 pieces means 23 affixes.
        Assert.Equal(23, text.Split('\n')[0].Split(',').Length);
        Assert.Contains("Infusions: Fire, Frost, Lightning, Poison, Spirit, Holy, Shadow, Arcane, Nature, Chaos, Blood, Necrotic, Earth", text);
    }

    // 15% of the damage it takes goes back at the attacker, at most 20% of the attacker's max health a second.
    [Fact]
    public void ThornedEliteHurtsItsAttacker()
    {
        Character c = Elite("Troll Thorned 10", 0f);
        Player p = World.Player;
        float max = p.GetMaxHealth();
        float took = Mon.Hit(c, p, 10f);
        // The player started at full health, so the whole loss is the reflected 15%.
        Assert.Equal(max - took * 0.15f, p.GetHealth(), 2);
        Mon.Hit(c, p, c.GetHealth() * 0.2f);                   // a big hit it lives through, even as a crit with class bonuses
        // The cap counts the first hit's reflection too: both hits together take exactly 20% of
        // max.
        Assert.Equal(max * 0.8f, p.GetHealth(), 2);
        // Just over a second, so the cap's window has passed and reflection counts from zero
        // again.
        Game.Wait(1.05f);
        took = Mon.Hit(c, p, 10f);
        Assert.Equal(max * 0.8f - took * 0.15f, p.GetHealth(), 2);
        Mon.Remove(c);
        Mon.Done();
    }

    // On death it bursts into 5 copies one star lower, which don't split again.
    [Fact]
    public void SplittingEliteSplitsOnDeath()
    {
        // Elite chance is 0, so the copies roll no affixes of their own and must show "".
        using (Mon.Set((E, "Elite chance (percent)", "0")))
        {
            Character c = Elite("Greydwarf Splitting 3", 30f);
            Vector3 at = c.transform.position;
            Mon.Kill(c);
            Game.Wait(0.1f);
            // Copies are told apart by their clone name and by lying within 5 m of where the Elite
            // died.
            var copies = Character.s_characters.Where(x => x.name.StartsWith("Greydwarf(") && Vector3.Distance(x.transform.position, at) < 5f).ToList();
            Assert.Equal(5, copies.Count);
            // The Elite had 3 stars (level 4), so one star lower is level 3.
            Assert.All(copies, x => Assert.Equal((3, ""), (x.GetLevel(), Affixes(x))));
            Mon.Kill(copies[0]);
            Game.Wait(0.1f);
            // One copy dead leaves 4, so a copy's death made no new copies.
            Assert.Equal(4, Character.s_characters.Count(x => x.name.StartsWith("Greydwarf(") && Vector3.Distance(x.transform.position, at) < 5f));
            Mon.Remove(copies.ToArray());
        }
    }

    // Spawns roll Elite at the chance; rare Elites start with 2 and add more at the extra chance, up to the most;
    // every Elite gets an infusion at 100% (Split Focus: two); passive animals never.
    [Theory]
    [InlineData("Greydwarf", "0", "0", "0", 0)]
    [InlineData("Greydwarf", "100", "0", "0", 1)]
    [InlineData("Greydwarf", "100", "100", "0", 2)]
    [InlineData("Greydwarf", "100", "100", "100", 3)]
    [InlineData("Deer", "100", "100", "100", 0)]
    public void SpawnsRollTheirAffixes(string prefab, string chance, string rare, string extra, int count)
    {
        // "Most affixes" is 3, so an extra-affix chance of 100% stops at 3 rather than running on.
        using (Mon.Set((E, "Elite chance (percent)", chance), (E, "Rare Elite chance (percent)", rare), (E, "Extra affix chance (percent)", extra),
                   (E, "Most affixes", "3"), (E, "Infusion chance (percent)", "100")))
        {
            Character c = Mon.Spawn(prefab, Mon.At(600f, 600f));
            string[] a = Affixes(c).Split(',', System.StringSplitOptions.RemoveEmptyEntries);
            Assert.Equal(count, a.Length);
            // No affixes means no infusion; Split Focus means two; otherwise one.
            Assert.Equal(count == 0 ? 0 : a.Contains("SplitFocus") ? 2 : 1, Infusions(c).Split(',', System.StringSplitOptions.RemoveEmptyEntries).Length);
            Mon.Remove(c);
        }
    }

    // Bosses never split or summon, and roll nothing with "Boss affixes" off; the Undead are never Holy-infused.
    [Fact]
    public void BossesAndUndeadRollOnlyWhatSuitsThem()
    {
        Mon.Cheats();
        string list = Mon.Command("zallarex_elite list", 0.1f).text;
        // Every affix but Splitting, Summoner and Armored is turned off. A boss may not split or
        // summon, so Armored is all it can get.
        var off = list.Split('\n')[0].Replace("[Console] Affixes: ", "").Split(", ").Where(a => a is not ("Splitting" or "Summoner" or "Armored"))
            .Select(a => (E, "Affix " + a.Trim(), "false"))
            .Concat(list.Split('\n')[1].Replace("[Console] Infusions: ", "").Split(", ").Where(i => i.Trim() != "Holy").Select(i => (E, "Infusion " + i.Trim(), "false")));
        // With the rare chance at 0, every Elite gets exactly one affix.
        using (Mon.Set(off.Append((E, "Elite chance (percent)", "100")).Append((E, "Rare Elite chance (percent)", "0")).Append((E, "Infusion chance (percent)", "100")).ToArray()))
        {
            Character boss = Mon.Spawn("Eikthyr", Mon.At(600f, 600f)), draugr = Mon.Spawn("Draugr", Mon.At(600f, 640f));
            Assert.Equal(("Armored", "Holy"), (Affixes(boss), Infusions(boss)));
            // Holy is the only infusion left on and the Undead never get it, so the Draugr has
            // none.
            Assert.Equal("", Infusions(draugr));
            using (Mon.Set((E, "Boss affixes", "false")))
            {
                Character boss2 = Mon.Spawn("Eikthyr", Mon.At(600f, 680f));
                Assert.Equal("", Affixes(boss2));
                Mon.Remove(boss2);
            }
            Mon.Remove(boss, draugr);
        }
    }

    // What the Elite's affixes take off a hit of 100 (Fortified: 15% of its max health at most).
    [Theory]
    [InlineData("Armored", ST.Swords, false, 67f)]
    [InlineData("Shielded", ST.Bows, true, 50f)]
    [InlineData("Shielded", ST.Swords, false, 100f)]
    [InlineData("Spellbreaker", ST.ElementalMagic, false, 50f)]
    [InlineData("Fortified", ST.Swords, false, -15f)]
    public void AffixesCutTheHitsTheEliteTakes(string affix, ST skill, bool ranged, float took)
    {
        // 0 stars, so only the affix changes the damage.
        Character c = Elite("Troll " + affix + " 0", 60f);
        // A negative expected value marks the Fortified case. Worked: a 10000 hit comes out as max
        // health × 15 / 100.
        float hit = took < 0f ? 10000f : 100f;
        Assert.Equal(took < 0f ? c.GetMaxHealth() * -took / 100f : took, Mon.Hit(c, null, hit, skill, ranged), 1);
        Mon.Remove(c);
    }

    // Commander: allies near it take 20% less; Regenerating: 2% a second; Healer: the most hurt ally +40%;
    // Leeching Aura: 1% of the player's max health a second; Second Wind: +30% at 25%, once; Resilient: debuffs half as long.
    [Fact]
    public void EliteAurasAndHealsWork()
    {
        using (Mon.Set((E, "Elite chance (percent)", "0")))
        {
            Character cmd = Elite("Draugr Commander 0", 100f), regen = Elite("Draugr Regenerating 0", 150f), healer = Elite("Draugr Healer 0", 200f);
            Character sw = Elite("Draugr SecondWind 0", 250f), res = Elite("Draugr Resilient 0", 300f), leech = Elite("Dverger LeechingAura 0", 0f);   // a Dvergr leaves players be
            // Within 10 m of the player, so the aura reaches them.
            leech.transform.position = World.Player.transform.position + Vector3.forward * 10f;
            Character ally = Mon.Spawn("Draugr", Mon.At(100f, 305f)), hurt = Mon.Spawn("Draugr", Mon.At(200f, 305f));
            // Worked: 50% + 2% a second for one second gives 0.52.
            regen.SetHealth(regen.GetMaxHealth() / 2f);
            // Worked: 30% + 40% from the Healer gives 0.7.
            hurt.SetHealth(hurt.GetMaxHealth() * 0.3f);
            // The player starts at full health, so one second of the aura leaves 0.99.
            Mon.Heal();
            Game.Wait(1.05f);
            Assert.True(Has(ally, "ZallaRex_Commanded"));
            // Worked: 100 less the Commander's 20% gives 80.
            Assert.Equal(80f, Mon.Hit(ally, null, 100f), 1);
            Assert.Equal(0.52f, regen.GetHealthPercentage(), 2);
            Assert.Equal(0.7f, hurt.GetHealthPercentage(), 2);
            Assert.Equal(0.99f, World.Player.GetHealthPercentage(), 2);
            Mon.Hit(sw, null, sw.GetMaxHealth() * 0.8f);
            // Worked: 20% left + 30% from Second Wind gives 0.5.
            Assert.Equal(0.5f, sw.GetHealthPercentage(), 2);
            Mon.Hit(sw, null, sw.GetMaxHealth() * 0.3f);
            // A second drop below 25% gets no lift, since Second Wind fires once.
            Assert.True(sw.GetHealthPercentage() < 0.3f);
            // Poison on a Resilient Elite lasts 5 s, half as long as it would otherwise.
            Assert.Equal(5f, res.GetSEMan().AddStatusEffect("Poison".GetStableHashCode(), true).m_ttl);
            Mon.Remove(cmd, regen, healer, sw, res, leech, ally, hurt);
            Mon.Done();
        }
    }

    // An Elite's hit leaves its debuffs on the player (Crippling, Sundering, Cursed: half healing, Eitr Ignition) and its
    // infusion (Fire: burning); Vampiric heals 20% of what it dealt; Berserking at 10% health hits 40% harder.
    [Fact]
    public void EliteHitsLeaveTheirMark()
    {
        Player p = World.Player;
        Character c = Elite("Greyling Crippling Sundering Cursed EitrIgnition Vampiric Fire 0", 350f);
        float healed = Healed(p);                              // before the curse, with whatever the player's class adds
        // At half health the Vampiric heal isn't clipped by max health.
        c.SetHealth(c.GetMaxHealth() / 2f);
        float before = c.GetHealth();
        float dealt = Mon.Hit(p, c, 5f);
        // The Elite is the attacker here; worked: it regains 20% of what it dealt.
        Assert.Equal(before + dealt * 0.2f, c.GetHealth(), 2);
        foreach (string se in new[] { "ZallaRex_Crippled", "ZallaRex_Sundered", "ZallaRex_Cursed", "ZallaRex_EitrBurn", "Burning" }) Assert.True(Has(p, se), se);
        // Cursed halves the healing measured before the curse took hold.
        Assert.Equal(healed / 2f, Healed(p), 2);
        Mon.Remove(c);
        Mon.Heal();
        Character b = Elite("Greyling Berserking 0", 400f);
        b.SetHealth(b.GetMaxHealth() * 0.1f);
        Player other = World.Spawn("Player", Mon.At(400f, 250f)).GetComponent<Player>();   // no gear to take the hit
        // Worked: 5 × 1.4 = 7 at 10% health.
        Assert.Equal(7f, Mon.Hit(other, b, 5f), 2);
        Mon.Remove(b, other);
        Mon.Done();
    }

    // Quick: moves 50% faster; Summoner: in a fight, 2 allies 2 stars lower 3 s on; Rejuvenator: a hurt ally heals 2% a second;
    // Mage Hunter: a staff swung near it makes it hunt.
    [Fact]
    public void EliteFightAffixesWork()
    {
        using (Mon.Set((E, "Elite chance (percent)", "0")))
        {
            Player p = World.Player;
            Character hunt = Elite("Draugr MageHunter 0", 600f), quick = Elite("Draugr Quick 0", 450f), rej = Elite("Draugr Rejuvenator 0", 550f);
            // The ally spawns near the Rejuvenator at 550, far from the rest.
            Character sum = Elite("Draugr Summoner 3", 500f), ally = Mon.Spawn("Draugr", Mon.At(550f, 303f));
            ally.SetHealth(ally.GetMaxHealth() / 2f);
            // The player hits the Summoner for 1 to start the fight the summons need.
            Mon.Hit(sum, p, 1f);
            Game.Wait(1.05f);
            Assert.Equal(0.5f, (quick.GetSEMan().GetStatusEffect("ZallaRex_Quick".GetStableHashCode()) as SE_Stats)?.m_speedModifier);
            Assert.True(Has(ally, "ZallaRex_Rejuvenation"));
            Game.Wait(5f);
            // The range allows for timing: about six seconds at 2% a second from half health.
            Assert.InRange(ally.GetHealthPercentage(), 0.55f, 0.7f);
            // Summons are counted within 6 m of the Summoner. Worked: 3 stars is level 4, two
            // stars lower is level 2.
            var calls = Character.s_characters.Where(x => x != sum && x.name.StartsWith("Draugr(") && Vector3.Distance(x.transform.position, sum.transform.position) < 6f).ToList();
            Assert.Equal(2, calls.Count);
            Assert.All(calls, x => Assert.Equal(2, x.GetLevel()));
            Game.Run("zallarex_give StaffIceShards");
            ItemDrop.ItemData staff = p.GetInventory().GetAllItems().Last(i => i.m_shared.m_name.Contains("staff", System.StringComparison.OrdinalIgnoreCase));
            p.EquipItem(staff);
            // Eitr is refilled so the staff swing can start.
            p.AddEitr(10000f);
            Mon.Heal();
            // At 40 m, so nothing but the staff swing can set the hunt off.
            hunt.transform.position = p.transform.position + Vector3.forward * 40f;
            Assert.True(p.StartAttack(null, false));
            Game.Wait(0.2f);
            Assert.True(Has(hunt, "ZallaRex_Hunting"));
            p.UnequipItem(staff);
            p.GetInventory().RemoveItem(staff);
            Mon.Remove(calls.Append(quick).Append(sum).Append(rej).Append(hunt).Append(ally).ToArray());
            Mon.Done();
        }
    }

    // An Elite gives 25% more class EXP than the same monster at the same stars.
    [Fact]
    public void EliteGivesMoreExp()
    {
        Mon.Cheats();
        // EXP needs a chosen class.
        if (ZallaRex.Progress.Current == null) Lx.Pick("Warrior");
        int level = ZallaRex.Progress.Level(), max = Lx.Cfg<int>("MaxLevel").Value;
        if (level >= max) Game.Run("zallarex_setlevel " + (max - 1));      // the highest level gets no EXP
        // Zeroing the ring, biome and night bonuses gives the plain Troll and the Elite the same
        // stars, so only the Elite bonus differs.
        using (Mon.Set(("6 - Monsters", "Ring 1 levels", "0"), ("6 - Monsters", "Biome bonus Meadows", "0"), ("6 - Monsters", "Night bonus", "0"), (E, "Elite chance (percent)", "0")))
        {
            double plain = Exp(Mon.Spawn("Troll", World.Player.transform.position + Vector3.forward * 8f));
            Assert.True(plain > 0);
            Assert.Equal(plain * 1.25, Exp(Mon.Command("zallarex_elite Troll Armored 0").c), 1);
        }
        // The level is put back only if it was lowered above.
        if (level >= max) Game.Run("zallarex_setlevel " + level);
        Mon.Done();
    }

    /// <summary>
    /// Kills the monster outright with 1e7 damage from the player and returns the class EXP it
    /// gave.
    /// </summary>
    static double Exp(Character c)
    {
        double before = ZallaRex.Progress.XpExact(ZallaRex.Progress.Current);
        Mon.Heal();
        Mon.Hit(c, World.Player, 1e7f);
        // The EXP is read only after 0.3 s has passed.
        Game.Wait(0.3f);
        return ZallaRex.Progress.XpExact(ZallaRex.Progress.Current) - before;
    }

    /// <summary>
    /// Starts 10 below max, so a heal of 4 plus any class bonus isn't clipped at max health.
    /// </summary>
    static float Healed(Player p)
    {
        p.SetHealth(p.GetMaxHealth() - 10f);
        p.Heal(4f);
        return p.GetHealth() - (p.GetMaxHealth() - 10f);
    }

    // The glossary in the Einherjar settings tab shows the current Elite settings.
    [Fact]
    public void GlossaryShowsTheSettings()
    {
        using (Mon.Set((E, "Elite chance (percent)", "30"), (E, "Affix Thorned", "false")))
        {
            // At most three presses, so an open window can't make this loop forever.
            for (int i = 0; i < 3 && !Host.Screen.Dump().Contains("[button \"Settings\"]"); i++) Game.Press(KeyCode.Escape);   // past any open window
            Game.Click("Settings");
            Game.Click("Einherjar");
            Game.Click("Affix Glossary");
            string screen = Host.Screen.Dump();
            // The windows are closed before the asserts, so a failing check doesn't leave the game
            // in the menu for the next test.
            Game.Click("Done");
            Game.Click("Back");
            Game.Click("Continue");
            Assert.Contains("30% of monsters spawn as Elites", screen);
            Assert.Contains("Thorned (turned off): reflects 15% of the damage", screen);
        }
    }
}
