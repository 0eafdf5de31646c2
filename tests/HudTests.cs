/*
 * Tests the class HUD and its settings: exp globe, hotbar placement, key hint layout, HUD edit
 * mode with saved layouts, monster and player nameplates, and damage numbers split by type. Cfg
 * reaches the plugin's BepInEx config entries by section and key, so tests change a setting and
 * put it back. Mage makes the player a Mage of a given level through console commands, and Spawn
 * places a monster with the elite chance briefly at zero. Assertions read UI objects found by name
 * under ZallaRex_UI and ZallaRex_Nameplates, the screen dump, or text printed while an action
 * runs. Settings and spawned characters are restored in finally.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using Host;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using ZallaRex;

// The class HUD, HUD edit mode, nameplates and split damage numbers (issue 20).
[Collection("game")]
public class HudTests
{
    /// <summary>
    /// Looks the entry up on the loaded plugin's config; the cast needs T to match the entry's
    /// declared type.
    /// </summary>
    internal static ConfigEntry<T> Cfg<T>(string key, string section = "0 - General") =>
        (ConfigEntry<T>)BepInEx.Bootstrap.Chainloader.PluginInfos["local.LegacyOfTheEinherjar"].Instance.Config[section, key];

    internal static void Mage(int level)
    {
        // The command runs only while cheats are off, so a test that starts with them on keeps
        // them on.
        if (!Terminal.m_cheat) Game.Run("devcommands");
        // The class choice is made only when the current class is not already Mage, and the level
        // is then set directly.
        if (Progress.Current?.Name != "Mage") { Game.Run("ZALLAREX_class_choice"); Game.Click("Mage"); }
        Game.Run("zallarex_setlevel " + level);
    }

    /// <summary>
    /// Bar 1 holds the emblem and the health and stamina bars that later tests read.
    /// </summary>
    static Transform Hotbar(int n) => GameObject.Find("ZallaRex_UI").transform.Find("ZallaRex_Hotbar" + n);

    // A plain monster: no Elite roll (it comes in the first frames) to change its plate, resistances or numbers.
    internal static Character Spawn(string prefab, int level = 1)
    {
        // The saved chance is restored in finally even if the spawn throws. The 0.1 s wait runs
        // while the chance is still zero, covering the frames in which the roll happens.
        var (p, chance) = (World.Player.transform, Cfg<float>("Elite chance (percent)", "7 - Elites"));
        float was = chance.Value;
        chance.Value = 0f;
        try { var c = World.Spawn(prefab, p.position + p.forward * 4f, level).GetComponent<Character>(); Game.Wait(0.1f); return c; }
        finally { chance.Value = was; }
    }

    /// <summary>
    /// Builds a hit from the player at the creature's top point and returns whatever was printed
    /// while Damage ran, such as damage numbers.
    /// </summary>
    static string Hit(Character c, float slash, float frost) => Game.Capture(() =>
    {
        var hit = new HitData { m_point = c.GetTopPoint(), m_dir = World.Player.transform.forward };
        hit.m_damage.m_slash = slash;
        hit.m_damage.m_frost = frost;
        hit.SetAttacker(World.Player);
        c.Damage(hit);
    });

    [Fact]
    public void ExpGlobeFillsWithTheClassExpAndShowsItOnHover()
    {
        Mage(5);
        long lo = Progress.XpToReach(5), hi = Progress.XpToReach(6);
        // A quarter of the span between levels 5 and 6, by integer division, so the expected fill
        // is add/(hi-lo), close to 0.25.
        long add = (hi - lo) / 4;
        Game.Run("zallarex_addxp " + add);
        Game.Wait(2f);
        var globe = Hotbar(1).Find("Hud/Emblem");
        // Compared to 3 decimals after a 2 s wait that gives the fill time to settle.
        Assert.Equal((float)add / (hi - lo), globe.Find("XpFill").GetComponent<Image>().fillAmount, 3);

        var corners = new Vector3[4];
        ((RectTransform)globe.Find("XpGlass")).GetWorldCorners(corners);
        Game.Press(KeyCode.Escape);                         // the menu frees the mouse
        // Corners 0 and 2 are the bottom-left and top-right, so their midpoint is the centre of
        // the glass.
        Loop.Mouse((corners[0] + corners[2]) * 0.5f);
        string tip = Game.Wait(0.1f) + Host.Screen.Dump();
        Loop.Mouse(Vector2.zero);
        Game.Press(KeyCode.Escape);
        Assert.Contains("Level 5 Mage", tip);
        // EXP shows add with one decimal, the span with none, and the percentage floored.
        Assert.Contains($"{add:N1} / {hi - lo:N0} EXP ({Math.Floor(100.0 * add / (hi - lo))}%)", tip);
    }

    [Fact]
    public void HotbarsStandWhereTheirSettingsPutThemAndHideTheValheimBars()
    {
        Mage(5);
        var (slots, x, y, scale) = (Cfg<int>("Slots", "3 - Hotbar"), Cfg<float>("Bar 2 X", "3 - Hotbar position"), Cfg<float>("Bar 2 Y", "3 - Hotbar position"), Cfg<float>("Bar 2 scale", "3 - Hotbar position"));
        var hud = Hud.instance;
        try
        {
            (slots.Value, x.Value, y.Value, scale.Value) = (13, -300f, 95f, 1.5f);
            Game.Wait(0.1f);
            var bar = (RectTransform)Hotbar(2);
            Assert.True(bar.gameObject.activeSelf);
            Assert.Equal(new[] { "Slot11", "Slot12", "Slot13" }, bar.Find("Slots").Cast<Transform>().Select(t => t.name));
            Assert.Equal(new Vector2(-300f, 95f), bar.anchoredPosition);
            Assert.Equal(1.5f, bar.localScale.x);
            Assert.StartsWith(Mathf.RoundToInt(World.Player.GetHealth()) + " / ", Hotbar(1).Find("Hud/Bars/Health/Text").GetComponent<TMPro.TMP_Text>().text);
            // The game's own health bar is hidden while the class HUD is shown.
            Assert.False(hud.m_healthBarRoot.activeSelf);                 // the class HUD shows them instead

            slots.Value = 10;
            Cfg<bool>("Show HUD").Value = false;
            Game.Wait(0.1f);
            Assert.False(Hotbar(1).gameObject.activeSelf);
            Assert.False(Hotbar(2).gameObject.activeSelf);
            // With the class HUD hidden, both the game's health and stamina bars come back.
            Assert.True(hud.m_healthBarRoot.activeSelf && hud.m_staminaBar2Root.activeSelf);
        }
        finally
        {
            Cfg<bool>("Show HUD").Value = true;
            // Each entry is reset through BoxedValue to its default, whatever its type.
            foreach (ConfigEntryBase e in new ConfigEntryBase[] { slots, x, y, scale }) e.BoxedValue = e.DefaultValue;
        }
    }

    [Fact]
    public void KeyHintsStandInOneColumnAtTheBottomRight()
    {
        var hints = (RectTransform)GameObject.Find("KeyHints").transform.Find("CombatHints");
        Assert.Equal(new Vector2(1f, 0f), hints.anchorMin);
        // Anchored to the bottom right corner, 24 units in and 150 up.
        Assert.Equal(new Vector2(-24f, 150f), hints.anchoredPosition);
        Assert.NotNull(hints.GetComponent<VerticalLayoutGroup>());
        Assert.Null(hints.GetComponent<HorizontalLayoutGroup>());
    }

    [Fact]
    public void EditModeMovesTheBarsAndASavedLayoutLoadsBack()
    {
        Mage(5);
        var (x, y) = (Cfg<float>("Bar 1 X", "3 - Hotbar position"), Cfg<float>("Bar 1 Y", "3 - Hotbar position"));
        SettingsTabTests.OpenTab();
        try
        {
            Game.Click("Customize HUD");
            Game.Click("Edit Mode");
            // Edit mode hides the settings window, so the bars can be dragged freely.
            Assert.DoesNotContain("Settings(Clone)", Host.Screen.Dump());      // the menus step aside
            var ui = GameObject.Find("ZallaRex_UI").transform;
            // Dropping the Move handle onto the high Save Layout button moves bar 1 high on the
            // screen, which the next lines check as Y above 300.
            Assert.True(Host.Screen.Drag(Hotbar(1).Find("Move").gameObject, ui.Find("ZallaRex_HudEdit/Bar/SaveLayout").gameObject));
            var moved = new Vector2(x.Value, y.Value);
            Assert.True(moved.y > 300f);
            // The drag writes the new position to the config, and the bar stands exactly there.
            Assert.Equal(moved, ((RectTransform)Hotbar(1)).anchoredPosition);

            Game.Click("Save Layout");
            // Click returns false because Save does nothing until a name is given.
            Assert.False(Host.Screen.Click("Save"));                              // no name yet
            // The tab in the name comes back as a space in the message, while the layouts file
            // uses a tab between the name and its numbers.
            ui.Find("ZallaRex_HudEdit/Drop/Name").GetComponent<TMPro.TMP_InputField>().text = "Top\tof screen";
            Assert.Contains("[Message] HUD layout \"Top of screen\" saved.", Game.Click("Save"));
            // The X value is written with the invariant culture, so the check does not depend on
            // the locale's decimal mark.
            Assert.Contains("Top of screen\t" + moved.x.ToString(System.Globalization.CultureInfo.InvariantCulture) + ",",
                File.ReadAllText(Path.Combine(BepInEx.Paths.ConfigPath, "LegacyOfTheEinherjar.HudLayouts.txt")));

            Game.Click("Reset");
            // Reset puts bar 1 at its default of 0,12, the same values finally restores.
            Assert.Equal(new Vector2(0f, 12f), ((RectTransform)Hotbar(1)).anchoredPosition);
            Game.Click("Load Layout");
            Game.Click("Top of screen");
            Assert.Contains("loaded.", Game.Click("Load"));
            // Loading writes the saved position back to the config as well as moving the bar.
            Assert.Equal(moved, new Vector2(x.Value, y.Value));
            Assert.Equal(moved, ((RectTransform)Hotbar(1)).anchoredPosition);
            Game.Click("Return");
            Assert.Contains("Customize HUD", Host.Screen.Dump());
        }
        finally
        {
            x.Value = 0f; y.Value = 12f;
            SettingsTabTests.CloseTab();
        }
    }

    /// <summary>
    /// The first active plate whose Name text contains the given name. With no match it returns
    /// null, and callers that call Find on it would throw.
    /// </summary>
    static Transform PlateOf(string name) => GameObject.Find("ZallaRex_Nameplates").transform.Cast<Transform>()
        .FirstOrDefault(p => p.gameObject.activeSelf && p.Find("Name").GetComponent<TMPro.TMP_Text>().text.Contains(name));

    /// <summary>
    /// Joins every text under the transform with "|" after removing rich-text tags.
    /// </summary>
    static string Texts(Transform t) => string.Join("|", t.GetComponentsInChildren<TMPro.TMP_Text>().Select(x => System.Text.RegularExpressions.Regex.Replace(x.text, "<[^>]*>", "")));

    [Fact]
    public void AMonsterGetsANameplateWithItsLevelAndHealth()
    {
        Character c;
        // The settings hold only inside the using scope, which covers the spawn; level ring 2 with
        // no night bonus yields the 2 shown before the name.
        using (Mon.Set(("6 - Monsters", "Ring 1 levels", "2"), ("6 - Monsters", "Night bonus", "0"))) c = Spawn("Draugr");   // 2 stars
        try
        {
            Game.Wait(0.1f);
            float max = c.GetMaxHealth();
            // A full-health plate shows level, name, 100% and current over max.
            Assert.StartsWith($"2  Draugr|100%   {max:N0} / {max:N0}", Texts(PlateOf("Draugr")));
            Hit(c, 20f, 0f);
            Game.Wait(0.1f);
            // After a 20 slash hit the percentage is rounded from current over max.
            Assert.Contains($"{Mathf.RoundToInt(100f * c.GetHealth() / max)}%   {c.GetHealth():N0} / {max:N0}", Texts(PlateOf("Draugr")));
            Assert.True(c.GetHealth() < max);
        }
        finally { UnityEngine.Object.Destroy(c.gameObject); }
    }

    [Fact]
    public void NameplatePanelsFollowTheirOptionsAndTheVanillaBarHides()
    {
        var c = Spawn("Skeleton");
        var (pct, row, size) = (Cfg<bool>("Nameplate percentages"), Cfg<int>("Nameplate resistances row"), Cfg<float>("Nameplate resistances size"));
        try
        {
            Game.Wait(0.1f);
            var plate = PlateOf("Skeleton");
            string t = Texts(plate);
            Assert.Contains("Weaknesses|+50%", t);
            Assert.Contains("Resistances|-50%", t);
            var weak = (RectTransform)plate.Find("Section_weak");
            var resist = (RectTransform)plate.Find("Section_resist");
            // The same Y means weaknesses and resistances share a row; resistances stand to the
            // right.
            Assert.Equal(weak.anchoredPosition.y, resist.anchoredPosition.y);   // both on row 2, side by side
            Assert.True(resist.anchoredPosition.x > weak.anchoredPosition.x);

            (pct.Value, row.Value, size.Value) = (false, 3, 1.5f);
            Game.Wait(0.1f);
            // With percentages off, the "%   " gap before the health numbers disappears.
            Assert.DoesNotContain("%   ", Texts(plate));
            // Moving resistances to row 3 puts them below the weaknesses.
            Assert.True(resist.anchoredPosition.y < weak.anchoredPosition.y);
            Assert.Equal(1.5f, resist.localScale.x);
            Assert.False(EnemyHud.instance.m_huds[c].m_gui.activeSelf);       // the nameplate replaces the game's bar
        }
        finally
        {
            foreach (ConfigEntryBase e in new ConfigEntryBase[] { pct, row, size }) e.BoxedValue = e.DefaultValue;
            UnityEngine.Object.Destroy(c.gameObject);
        }
    }

    [Fact]
    public void APoisonedMonstersPlateShowsTheDebuffWithItsTime()
    {
        var c = Spawn("Boar");
        try
        {
            var hit = new HitData { m_point = c.GetTopPoint() };
            hit.m_damage.m_poison = 30f;
            hit.SetAttacker(World.Player);
            c.Damage(hit);
            // The wait lets the poison take hold before the plate is read.
            Game.Wait(0.6f);
            var debuffs = PlateOf("Boar").Find("Section_debuff");
            Assert.True(debuffs.gameObject.activeSelf);
            // Each debuff shows its remaining time in whole seconds.
            Assert.Matches(@"Debuffs\|\d+s", Texts(debuffs));
            // A missing buff section counts the same as an inactive one.
            Assert.False(PlateOf("Boar").Find("Section_buff")?.gameObject.activeSelf ?? false);
        }
        finally { UnityEngine.Object.Destroy(c.gameObject); }
    }

    [Fact]
    public void ElitesShowTheirAffixAndTamesTheirBadge()
    {
        // The elite is made by console command, so the test holds no reference to it; finally
        // destroys it by name.
        var elite = Game.Run("zallarex_elite Deer Thorned 1");
        var wolf = Spawn("Hen");
        try
        {
            wolf.SetTamed(true);
            Game.Wait(0.1f);
            Assert.Contains("Deer  Thorned", Texts(PlateOf("Deer")));
            Assert.Contains("Hen  Tame", Texts(PlateOf("Hen")));
            // Tamed creatures show a Tame badge and no resistance panels.
            Assert.False(PlateOf("Hen").Find("Section_weak")?.gameObject.activeSelf ?? false);   // no resistance panels on tames
        }
        finally
        {
            UnityEngine.Object.Destroy(wolf.gameObject);
            foreach (var d in Character.GetAllCharacters().Where(x => x.name.StartsWith("Deer")).ToList()) UnityEngine.Object.Destroy(d.gameObject);
        }
    }

    [Fact]
    public void ThePlayerPublishesClassLevelAndBarsForOthers()
    {
        Mage(7);
        // The wait gives the player's values time to reach the ZDO.
        Game.Wait(0.6f);
        var zdo = World.Player.GetComponent<ZNetView>().GetZDO();
        Assert.Equal("Mage", zdo.GetString("zallarex_cls", ""));
        Assert.Equal(7, zdo.GetInt("zallarex_lvl", 0));
    }

    [Fact]
    public void ALookedAtPlayerShowsWhatTheirGamePublishes()
    {
        var other = World.Spawn("Player", GameCamera.instance.transform.position + new Vector3(0f, -1.5f, 8f)).GetComponent<Player>();
        try
        {
            other.m_playerName = "Astrid";
            // Setting these keys by hand stands in for what another player's game would write to
            // its ZDO.
            var zdo = other.GetComponent<ZNetView>().GetZDO();          // as PlayerSync on Astrid's own game writes it
            zdo.Set("zallarex_cls", "Warrior");
            zdo.Set("zallarex_lvl", 12);
            zdo.Set("zallarex_st", 40f);
            zdo.Set("zallarex_stm", 80f);
            Game.Wait(0.6f);
            Assert.StartsWith("12  Astrid  Warrior|", Texts(PlateOf("Astrid")));
            // Stamina 40 of 80 shows as 50%.
            Assert.Contains("50%   40 / 80", Texts(PlateOf("Astrid")));
        }
        finally { UnityEngine.Object.Destroy(other.gameObject); }
    }

    [Fact]
    public void AHitWithTwoDamageTypesShowsOneNumberPerType()
    {
        var c = Spawn("Troll");
        var (split, crits) = (Cfg<bool>("Split damage numbers by type"), Cfg<bool>("Crits", "8 - Crits"));
        // Crits off, so each number is the plain damage dealt.
        crits.Value = false;
        try
        {
            // One number per damage type: 10 slash in white and 6 frost in light blue.
            Assert.Equal(new[] { "[Text] Normal <color=#ffffff>10</color>", "[Text] Normal <color=#8fd8ff>6</color>" }, Lines(Hit(c, 10f, 6f)));
            Assert.Equal(new[] { "[Text] Normal 7" }, Lines(Hit(c, 7f, 0f)));       // one type: the plain number
            split.Value = false;
            // With splitting off, the same hit shows one total, 10 + 6 = 16.
            Assert.Equal(new[] { "[Text] Normal 16" }, Lines(Hit(c, 10f, 6f)));
        }
        finally { split.Value = crits.Value = true; UnityEngine.Object.Destroy(c.gameObject); }
    }

    /// <summary>
    /// Keeps only the printed [Text] lines, leaving out experience gains, so the assertions see
    /// damage numbers alone.
    /// </summary>
    static string[] Lines(string s) => s.Split('\n', StringSplitOptions.RemoveEmptyEntries).Where(l => l.StartsWith("[Text]") && !l.Contains("EXP")).ToArray();
}
