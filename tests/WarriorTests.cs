using System.Linq;
using Host;
using UnityEngine;
using Xunit;
using ZallaRex.Warrior;

// The Warrior's abilities, each cast from its hotbar slot (Alt+1, Alt+2) as a player does.
[Collection("game")]
public class WarriorTests : System.IDisposable
{
    /// <summary>
    /// xUnit makes a new instance per test, so this holds the cheat state from before the test for
    /// Dispose to restore.
    /// </summary>
    readonly bool _cheat = Terminal.m_cheat;

    // After each test: no monsters, loot or Warrior buffs left, the player standing still at the start spot.
    public void Dispose()
    {
        Clear();
        NoBuffs();
        P.m_moveDir = Vector3.zero;
        P.transform.position = new Vector3(0f, 32f, 0f);
        // devcommands toggles the state, so it runs only when the state differs from the saved
        // one.
        if (Terminal.m_cheat != _cheat) Game.Run("devcommands");
    }

    static Player P => World.Player;
    static readonly KeyCode[] Slot1 = { KeyCode.LeftAlt, KeyCode.Alpha1 }, Slot2 = { KeyCode.LeftAlt, KeyCode.Alpha2 };

    // Warrior (class menu) at a level with cheats on, no monsters about, full and standing at the start spot
    // looking north, none of the Warrior's buffs; each ability dragged from the book onto slots 1, 2...
    static void Warrior(int level, params string[] abilities)
    {
        if (!Terminal.m_cheat) Game.Run("devcommands");
        Clear();
        Game.Run("ZALLAREX_class_choice");
        // When the menu has no Warrior button to click, it is closed with X instead.
        if (!Host.Screen.Click("Warrior")) Game.Click("X");
        Game.Run("zallarex_setlevel " + level);
        Game.Run("zallarex_resetcooldowns");
        NoBuffs();
        P.transform.position = new Vector3(0f, 32f, 0f);
        P.transform.rotation = Quaternion.identity;
        P.SetLookDir(Vector3.forward);
        P.m_moveDir = Vector3.zero;
        // The maxima follow the food totals once a second, so Health and Stamina are filled only
        // after this wait.
        Game.Wait(1f);
        P.SetHealth(P.GetMaxHealth());
        P.m_stamina = P.GetMaxStamina();
        if (abilities.Length == 0) return;
        Game.Press(KeyCode.K);
        Game.Click("ACTIVE");
        for (int i = 0; i < abilities.Length; i++)
        {
            Game.Click(abilities[i]);
            Assert.True(Host.Screen.Drag(GameObject.Find("Detail").transform.Find("Icon").gameObject, GameObject.Find("Slot" + (i + 1))));
        }
        Game.Press(KeyCode.K);
    }

    static Character Mob(float x, float z, bool still = false)
    {
        // The setting is put back when Mob returns, after the spawn has already happened with it
        // at 0.
        using var elites = Setting("7 - Elites", "Elite chance (percent)", 0f);   // no Elite affixes in the numbers
        var m = World.Spawn("Greydwarf", new Vector3(x, 32f, z)).GetComponent<Character>();
        // A still monster has its AI off, so it stays where it was spawned.
        m.GetComponent<BaseAI>().enabled = !still;
        Game.Wait(0.05f);
        // The 5000 is set after the wait so it lands on a spawned monster.
        m.SetMaxHealth(5000f);   // sturdy: lives through every hit a test counts
        m.SetHealth(5000f);
        return m;
    }

    // Ranks taken in a tree of the book (its tab, the spec, then each node clicked once a rank) and submitted;
    // given back (Reset All) when the returned scope ends.
    static System.IDisposable Talents(string tab, string spec, params string[] nodes)
    {
        Game.Press(KeyCode.K);
        Game.Click(tab);
        if (spec != null) Game.Click(spec);
        foreach (string n in nodes) Game.Click(n);
        Game.Click("Submit");
        Game.Click("Submit");
        Game.Press(KeyCode.K);
        return new Undo(() =>
        {
            Game.Press(KeyCode.K);
            Game.Click(tab);
            Game.Click("ResetAll");
            var pay = System.Text.RegularExpressions.Regex.Match(Host.Screen.Dump(), @"\[button ""Pay (\d+)""\]");
            // The coins are granted first so the paid reset always goes through.
            if (pay.Success) Game.Run("zallarex_give Coins " + pay.Groups[1].Value);   // a reset past the free levels costs coins
            Game.Click(pay.Success ? "Pay " + pay.Groups[1].Value : "Reset");
            Game.Press(KeyCode.K);
        });
    }

    sealed class Undo : System.IDisposable
    {
        readonly System.Action _undo;
        public Undo(System.Action undo) { _undo = undo; }
        public void Dispose() => _undo();
    }

    /// <summary>
    /// Each node is repeated n times in a row. Ranks(3, "A", "B") gives A, A, A, B, B, B.
    /// </summary>
    static string[] Ranks(int n, params string[] nodes) => nodes.SelectMany(x => Enumerable.Repeat(x, n)).ToArray();

    // Holds the slot key while aiming at the ground that far ahead, then lets go.
    static string Aim(float ahead, KeyCode[] slot)
    {
        // The aim target is the ground at height 32 straight north of x = 0, so it only lines up
        // with the player at the start spot.
        Vector3 eye = P.m_eye.position + P.m_eye.right * 0.3f + Vector3.up * 0.5f;
        P.SetLookDir(new Vector3(0f, 32f, ahead) - eye);
        Loop.Hold(slot);
        string seen = Game.Wait(0.3f);
        Loop.Release(slot);
        // The extra 0.1 s catches what is shown after the key is let go.
        return seen + Game.Wait(0.1f);
    }

    // The damage numbers shown over monsters (plain white ones and coloured ones).
    static float[] Damage(string seen, bool coloured = false) => System.Text.RegularExpressions.Regex.Matches(seen, @"\[Text\] Normal (<color=#\w+>)?([\d.]+)")
        .Where(x => !coloured || x.Groups[1].Success)
        .Select(x => float.Parse(x.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture)).ToArray();

    // A game setting changed for one test and put back after it.
    static System.IDisposable Setting<T>(string section, string key, T value)
    {
        // Every plugin's config is searched for the section and key. First throws when none has
        // it, and the cast fails if T doesn't match the entry's type.
        var entry = (BepInEx.Configuration.ConfigEntry<T>)BepInEx.Bootstrap.Chainloader.PluginInfos.Values.Select(i => i.Instance.Config)
            .First(c => c.ContainsKey(new BepInEx.Configuration.ConfigDefinition(section, key)))[section, key];
        T old = entry.Value;
        entry.Value = value;
        return new Undo(() => entry.Value = old);
    }

    static T Buff<T>() where T : StatusEffect => P.GetSEMan().GetStatusEffects().OfType<T>().FirstOrDefault();

    static void NoBuffs()
    {
        foreach (string se in new[] { "BattleCry", "SecondWind", "IronSkin", "Berserk", "Rally", "Rend" })
            P.GetSEMan().RemoveStatusEffect(("ZallaRex_" + se).GetStableHashCode());
    }

    // Takes away the monsters about the start spot, their ragdolls and their loot: nothing in the way of the next test.
    static void Clear()
    {
        // Only things within 60 m of the origin that aren't part of a player are removed.
        bool Near(Component c) => c.transform.position.magnitude < 60f && c.GetComponentInParent<Player>() == null;
        foreach (var c in Character.GetAllCharacters().Where(Near)) Object.Destroy(c.gameObject);
        foreach (var r in Object.FindObjectsOfType<Ragdoll>().Where(Near)) Object.Destroy(r.gameObject);
        foreach (var d in Object.FindObjectsOfType<ItemDrop>().Where(Near)) Object.Destroy(d.gameObject);
        Game.Wait(0.05f);
    }

    [Fact]
    public void BattleCryRaisesTheDamageOfHits()
    {
        Warrior(60, "Warrior_BattleCry");
        Game.Press(Slot1);
        Assert.Equal(20f, Buff<SE_ZallaRex_BattleCry>().m_ttl);
        Assert.Contains("StatusEffect(Clone) \"Battle Cry 20\"", Host.Screen.Dump());   // on the HUD, with its time
        var hit = new HitData();
        hit.m_damage.m_slash = 100f;
        P.GetSEMan().ModifyAttack(Skills.SkillType.Swords, ref hit);
        // At level 60 Battle Cry adds 30%, so 100 slash becomes 130.
        Assert.Equal(130f, hit.m_damage.m_slash, 0.01f);
    }

    [Fact]
    public void ChargeDashesForwardAndHitsWhatIsInThePath()
    {
        Warrior(60, "Warrior_Charge");
        var m = Mob(0f, 10f);
        float hp = m.GetHealth();
        string seen = Game.Press(Slot1) + Game.Wait(0.5f);
        Assert.True(P.transform.position.z > 5f, seen + P.transform.position);
        Assert.True(m.GetHealth() < hp);
        Assert.Contains("[Text] Normal", seen);
    }

    [Fact]
    public void SecondWindRestoresStaminaThenRegenerates()
    {
        Warrior(8, "Warrior_SecondWind");
        P.m_stamina = 0f;
        Game.Press(Slot1);
        float max = P.GetMaxStamina(), now = P.GetStamina();
        // The cast restores 60% of max Stamina at once, within 2 points.
        Assert.Equal(0.6f * max, now, 2f);
        var wind = Buff<SE_ZallaRex_SecondWind>();
        Assert.Equal("Regenerating 40% Stamina over 20s", wind.GetTooltipString());
        Game.Wait(5f);
        // 40% over 20 s adds a quarter of that in 5 s. With max 100, Stamina goes from 60 to past
        // 69, with 1 point allowed for timing.
        Assert.True(P.GetStamina() > now + 0.4f * max * 5f / 20f - 1f);
    }

    [Theory]
    [InlineData("Warrior_IronSkin", 0.6f, "Iron Skin 15")]
    [InlineData("Warrior_Berserk", 1.2f, "Berserk 15")]
    public void IronSkinAndBerserkChangeDamageTakenAndStopStagger(string ability, float factor, string hud)
    {
        Warrior(60, ability);
        float Hit()
        {
            float before = P.GetHealth();
            P.Damage(new HitData { m_damage = new HitData.DamageTypes { m_blunt = 50f }, m_point = P.transform.position });
            Game.Wait(0.1f);
            return before - P.GetHealth();
        }
        float plain = Hit();
        Game.Press(Slot1);
        // Iron Skin takes 40% off the hit (factor 0.6); Berserk adds 20% (factor 1.2).
        Assert.Equal(plain * factor, Hit(), 0.5f);
        P.Stagger(Vector3.back);
        Assert.False(P.IsStaggering());
        Assert.Contains($"\"{hud}\"", Host.Screen.Dump());
    }

    [Fact]
    public void GroundSlamHitsEveryEnemyAround()
    {
        Warrior(60, "Warrior_GroundSlam");
        var near = new[] { Mob(3f, 0f), Mob(0f, -4f) };
        var far = Mob(0f, 20f);
        float[] hp = near.Select(m => m.GetHealth()).ToArray();
        float farHp = far.GetHealth();
        Game.Press(Slot1);
        Assert.True(near[0].GetHealth() < hp[0] && near[1].GetHealth() < hp[1]);
        Assert.Equal(farHp, far.GetHealth());
    }

    [Fact]
    public void RallyingCryRaisesMaxHealthAndStamina()
    {
        Warrior(60, "Warrior_RallyingBanner");
        float hp = P.GetMaxHealth(), st = P.GetMaxStamina();
        Game.Press(Slot1);
        Game.Wait(1f);                           // the maxima follow the food totals once a second
        Assert.Equal(hp + 75f, P.GetMaxHealth(), 0.5f);
        Assert.Equal(st + 75f, P.GetMaxStamina(), 0.5f);
        Assert.Equal(60f, Buff<SE_ZallaRex_Rally>().m_ttl);
    }

    [Fact]
    public void WhirlwindSpinsWithDamageTicks()
    {
        Warrior(60, "Warrior_Whirlwind");
        var m = Mob(0f, 2f);
        int ticks = 0;
        float hp = m.GetHealth();
        // 200 frames cover the whole spin. Each frame in which Health dropped counts as one tick.
        for (int i = 0; i < 200; i++)
        {
            Loop.Frame();
            if (i == 0) Loop.Press(Slot1);
            if (m.GetHealth() < hp) ticks++;
            hp = m.GetHealth();
        }
        Assert.Equal(6, ticks);
    }

    // Bleed stacks: one per hit while Rending Strikes lasts, each ticking 25% of its hit every second, three at most.
    [Fact]
    public void RendingStrikesMakesHitsStackBleeds()
    {
        Warrior(60, "Warrior_RendingStrikes", "Warrior_ThunderousExecution");
        using var noCrits = Setting("8 - Crits", "Crits", false);
        var m = Mob(0f, 2.5f, true);
        Game.Press(Slot1);
        Assert.Equal(25f, Buff<SE_ZallaRex_Rend>().Percent);
        float Strike()
        {
            Game.Run("zallarex_resetcooldowns", 1f);
            P.m_stamina = P.GetMaxStamina();
            return Damage(Game.Press(Slot2) + Game.Wait(0.5f), true).Sum();
        }
        float NextTick()
        {
            float hp = m.GetHealth();
            // This waits up to 60 frames for the next drop. It returns 0 if no tick comes.
            for (int i = 0; i < 60 && m.GetHealth() == hp; i++) Loop.Frame();
            return hp - m.GetHealth();
        }
        float hit = Strike(), one = NextTick();
        // One stack ticks 25% of its hit.
        Assert.Equal(hit * 0.25f, one, 0.2f);
        float last3 = Strike() + Strike() + Strike();   // a fourth stack takes the place of the oldest
        // Only the three newest stacks tick, so one tick is 25% of their sum.
        Assert.Equal(last3 * 0.25f, NextTick(), 0.3f);
    }

    [Fact]
    public void LeapFliesToTheAimedSpotAndSlamsDown()
    {
        Warrior(60, "Warrior_Leap");
        var m = Mob(0f, 12f);
        float hp = m.GetHealth();
        Aim(10f, Slot1);
        Game.Wait(2f);
        Assert.Equal(10f, P.transform.position.z, 1f);
        Assert.True(m.GetHealth() < hp);
    }

    [Theory]
    [InlineData(0f, 4f)]      // the weapon's damage again as lightning (unarmed: 4)
    [InlineData(20f, 10f)]    // + 30% of the missing health
    [InlineData(2500f, 16f)]  // which never passes 3 times the weapon's damage
    public void ThunderousExecutionHitsHarderTheMoreHealthIsMissing(float missing, float lightning)
    {
        Warrior(60, "Warrior_ThunderousExecution");
        using var noCrits = Setting("8 - Crits", "Crits", false);
        var m = Mob(0f, 2.5f);
        // With 20 missing: 4 + 0.3 × 20 = 10. With 2500 missing the bonus is capped at 3 × 4 = 12,
        // giving 16.
        m.SetHealth(m.GetMaxHealth() - missing);
        Assert.Contains($"<color=#ffe14a>{lightning}</color>", Game.Press(Slot1) + Game.Wait(0.6f));
    }

    [Fact]
    public void EarthquakeRootsWhileItsShockwavesHit()
    {
        Warrior(60, "Warrior_Earthquake");
        var m = Mob(0f, 8f, true);
        int hits = 0;
        float hp = m.GetHealth(), z = 0f;
        Game.Press(Slot1);
        Loop.Hold(KeyCode.W);   // walking on
        for (int i = 0; i < 150; i++)
        {
            Loop.Frame();
            if (i == 0) z = P.transform.position.z;
            // Frame 105 is still inside the root. The position may not move even with W held.
            if (i == 105) Assert.Equal(z, P.transform.position.z, 0.01f);   // rooted till the last quake is struck
            if (m.GetHealth() < hp) hits++;
            hp = m.GetHealth();
        }
        Loop.Release(KeyCode.W);
        Assert.Equal(3, hits);
        // Once the root ends, the held W carries the player forward.
        Assert.True(P.transform.position.z > z + 0.5f);
    }

    // Blood Reaver talents: Hemorrhage (bleeds tick 30% faster), Open Wounds (+30% on enemies under half Health),
    // Blood in the Water (a dying enemy's bleeds jump to enemies within 10 m).
    [Fact]
    public void BleedTalentsSpeedUpStrengthenAndSpreadBleeds()
    {
        Warrior(60, "Warrior_RendingStrikes", "Warrior_ThunderousExecution");
        using var noCrits = Setting("8 - Crits", "Crits", false);
        using var taken = Talents("TALENTS", "Spec3", Ranks(3, "WR_BloodThirst", "WR_SerratedEdge", "WR_Hemorrhage", "WR_Savagery", "WR_OpenWounds")
            .Concat(Ranks(2, "WR_BloodInTheWater")).ToArray());
        var m = Mob(0f, 2.5f, true);
        var next = Mob(6f, 2.5f, true);
        // At 40% Health the target is under half, so Open Wounds applies.
        m.SetHealth(m.GetMaxHealth() * 0.4f);
        Game.Press(Slot1);
        float rend = Buff<SE_ZallaRex_Rend>().Percent / 100f;
        Game.Wait(1f);
        float hit = Damage(Game.Press(Slot2) + Game.Wait(0.5f), true).Sum();
        var ticks = new System.Collections.Generic.List<(int frame, float dmg)>();
        float hp = m.GetHealth();
        for (int i = 0; i < 100; i++) { Loop.Frame(); if (m.GetHealth() < hp) ticks.Add((i, hp - m.GetHealth())); hp = m.GetHealth(); }
        // At 50 frames a second, 1 s / 1.3 ≈ 0.77 s ≈ 38 frames.
        Assert.InRange(ticks[1].frame - ticks[0].frame, 37, 40);           // every 0.77 s (50 frames without)
        // The first tick is hit × Rend's percent × 1.3 from Open Wounds.
        Assert.Equal(hit * rend * 1.3f, ticks[0].dmg, 0.2f);
        m.SetHealth(1f);                                                   // the next tick kills it
        Game.Wait(3f);
        Assert.True(next.GetHealth() < next.GetMaxHealth(), "no bleed jumped over");
    }

    // Battlemaster's Sunder at 3/3: a hit, an ability's too, strikes again for 6% of it as true damage.
    [Fact]
    public void SunderAddsAShareOfTheHitAsTrueDamage()
    {
        Warrior(60, "Warrior_GroundSlam");
        using var noCrits = Setting("8 - Crits", "Crits", false);
        using var taken = Talents("TALENTS", "Spec1", Ranks(3, "WB_Precision", "WB_Might", "WB_Momentum", "WB_Shockwave", "WB_Brutality", "WB_Skyfall", "WB_Economy", "WB_Sunder"));
        Mob(0f, 2.5f, true);
        float[] hits = Damage(Game.Press(Slot1) + Game.Wait(0.5f));
        // The two numbers are the slam's hit and Sunder's extra strike.
        Assert.Equal(2, hits.Length);
        // The smaller is 6% of the larger: a 200 hit gives 12.
        Assert.Equal(hits.Max() * 0.06f, hits.Min(), 0.5f);
    }

    // The Warrior tree's passives at 3/3: Toughness and Endurance +50 max Health and Stamina, Sword Mastery +15 Swords,
    // Vitality heals 0.75% of max Health a second (with its text), Bloodlust up to +40% damage as Health runs out.
    [Fact]
    public void WarriorTreePassivesWorkAtTheirRank()
    {
        Warrior(60);
        float hp = P.GetMaxHealth(), st = P.GetMaxStamina(), swords = P.GetSkills().GetSkillLevel(Skills.SkillType.Swords);
        using var taken = Talents("WARRIOR", null, Ranks(3, "Warrior_Toughness", "Warrior_Endurance", "Warrior_ClubMastery",
            "Warrior_SwordMastery", "Warrior_AxeMastery", "Warrior_Vitality", "Warrior_Bloodlust"));
        // This waits for the maxima to pick up the new totals.
        Game.Wait(1f);
        Assert.Equal(hp + 50f, P.GetMaxHealth(), 0.5f);
        Assert.Equal(st + 50f, P.GetMaxStamina(), 0.5f);
        Assert.Equal(swords + 15f, P.GetSkills().GetSkillLevel(Skills.SkillType.Swords), 0.01f);
        P.SetHealth(P.GetMaxHealth() / 2f);
        // One decimal, as shown: max Health 200 heals +1.5 a second.
        Assert.Contains($"[Text] Heal +{P.GetMaxHealth() * 0.0075f:0.0} Vitality", Game.Wait(1.1f));
        var hit = new HitData();
        hit.m_damage.m_slash = 100f;
        P.GetSEMan().ModifyAttack(Skills.SkillType.Swords, ref hit);
        // At half Health the bonus is 20%, so 100 becomes 120.
        Assert.Equal(100f * (1f + 0.4f * (1f - P.GetHealthPercentage())), hit.m_damage.m_slash, 0.1f);
    }

    // Rank scaling from the skill's settings: rank 1 at level 1 (the MIN values), rank 5 at level 30, rank 10 at the
    // top (the MAX values); the book shows them and the cast pays, applies and waits what it shows.
    [Theory]
    [InlineData(1, "Current Rank (1)", 10f, 30f, "60 Alt+1 30", "Damage Bonus: 10% | Duration: 10s | Ally Radius: 10m | Cooldown: 60s | Stamina Cost: 30")]
    [InlineData(30, "Current Rank (5)", 19f, 23.3f, "47 Alt+1 23", "Damage Bonus: 18.9% | Duration: 14.4s | Ally Radius: 14.4m | Cooldown: 46.7s | Stamina Cost: 23.3")]
    [InlineData(60, "Current Rank (10) - max", 30f, 15f, "30 Alt+1 15", "Damage Bonus: 30% | Duration: 20s | Ally Radius: 20m | Cooldown: 30s | Stamina Cost: 15")]
    public void RanksScaleValueCostAndCooldown(int level, string rank, float bonus, float cost, string slot, string lines)
    {
        Warrior(level, "Warrior_BattleCry");
        Game.Press(KeyCode.K);
        string book = Host.Screen.Dump();
        Game.Press(KeyCode.K);
        Assert.Contains($"Head \"{rank}\"", book);
        Assert.Contains($"Lines \"{lines}\"", book);
        float stamina = P.GetStamina();
        Game.Press(Slot1);
        Assert.Equal(bonus, Buff<SE_ZallaRex_BattleCry>().DamagePercent);
        Assert.Equal(cost, stamina - P.GetStamina(), 0.5f);
        // The slot reads cooldown left, key, then Stamina cost, as in "30 Alt+1 15".
        Assert.Contains($"Slot1 [clickable \"{slot}\"]", Host.Screen.Dump());   // cooldown left, key, cost
    }

    // What a cast is refused for: a locked ability, one cooling down, too little Stamina, a leap aimed too far.
    [Fact]
    public void CastsAreRefusedWithAMessage()
    {
        Warrior(49, "Warrior_Earthquake", "Warrior_Leap");
        // Level 49 is one short of Earthquake's unlock at 50.
        Assert.Contains("[Center] Earthquake unlocks at level 50", Game.Press(Slot1));
        Game.Run("zallarex_setlevel 60");
        Game.Press(Slot1);
        // Three seconds after the cast it is still cooling down.
        Assert.Contains("[Center] Earthquake is ready in", Game.Wait(3f) + Game.Press(Slot1));
        Game.Wait(1f);
        P.m_stamina = 10f;
        Assert.Contains("Not enough Stamina", Game.Press(Slot2));
        // A refused cast takes no Stamina.
        Assert.True(P.GetStamina() >= 10f);
        P.m_stamina = P.GetMaxStamina();
        float stamina = P.GetStamina();
        Assert.Contains("Too far", Aim(70f, Slot2));
        // A leap refused as too far pays its Stamina back.
        Assert.Equal(stamina, P.GetStamina(), 0.5f);          // paid back
        Game.Wait(1f);
        Aim(30f, Slot2);                                      // and no cooldown started: it leaps
        // The leap costs 40 Stamina.
        Assert.Equal(stamina - 40f, P.GetStamina(), 0.5f);
    }

    // The Warrior's buffs are its own effects, apart from the Elite affixes that once shared their names.
    [Fact]
    public void WarriorBuffsAreRegisteredUnderTheirOwnNames()
    {
        Warrior(1);
        Assert.IsType<SE_ZallaRex_Berserk>(ObjectDB.instance.GetStatusEffect("ZallaRex_Berserk".GetStableHashCode()));
        Assert.IsType<SE_ZallaRex_SecondWind>(ObjectDB.instance.GetStatusEffect("ZallaRex_SecondWind".GetStableHashCode()));
        // The Elite affixes are registered under their own names with types from the ZallaRex
        // namespace, apart from the Warrior's.
        Assert.IsType<ZallaRex.SE_ZallaRex_Berserk>(ObjectDB.instance.GetStatusEffect("ZallaRex_EliteBerserk".GetStableHashCode()));
        Assert.IsType<ZallaRex.SE_ZallaRex_SecondWind>(ObjectDB.instance.GetStatusEffect("ZallaRex_EliteSecondWind".GetStableHashCode()));
    }

    // Heavy armor training: from class level 10 a Warrior's armor no longer slows him (an iron chest that slows 5%).
    [Theory]
    [InlineData(9, -0.05f)]
    [InlineData(10, 0f)]
    public void HeavyArmorTrainingLiftsTheArmorsSlowdown(int level, float modifier)
    {
        Warrior(level);
        var shared = ObjectDB.instance.GetItemPrefab("ArmorIronChest").GetComponent<ItemDrop>().m_itemData.m_shared;
        float old = shared.m_movementModifier;
        // The shared item data is common to every iron chest, so it is restored below, before the
        // assert.
        shared.m_movementModifier = -0.05f;
        var chest = ObjectDB.instance.GetItemPrefab("ArmorIronChest").GetComponent<ItemDrop>().m_itemData.Clone();
        P.GetInventory().AddItem(chest);
        P.EquipItem(chest);
        // The modifier is read while the chest is on. Chest and prefab are then undone before
        // anything can fail.
        float now = P.GetEquipmentMovementModifier();
        P.UnequipItem(chest);
        P.GetInventory().RemoveItem(chest);
        shared.m_movementModifier = old;
        Assert.Equal(modifier, now, 0.001f);
    }
}
