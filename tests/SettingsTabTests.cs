/*
 * Drives the mod's tab in the game's Settings menu as a player would, through named clicks, direct
 * button clicks, slider values and key presses. Each test then checks the config entries, the
 * config file on disk and the tab's own widgets. A test opens the tab with OpenTab, stages
 * changes, and then keeps them with Ok or drops them with Back. Entries change only on Ok, except
 * Scroll speed, which the tests expect to apply at once. Every test ends in a finally that closes
 * the tab and puts its entries back, because the running game and its entries are shared with the
 * other tests of the "game" collection.
 */
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using Host;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

// The mod's tab in the game's Settings menu (issue 21): open it from the menu, change values, OK or Back.
[Collection("game")]
public class SettingsTabTests
{
    /// <summary>
    /// Opens the tab from any state. Escape is pressed only when the menu is closed, because a
    /// second Escape would close it again; then the clicks go through Settings to the tab.
    /// </summary>
    internal static void OpenTab()
    {
        if (!Menu.IsVisible()) Game.Press(KeyCode.Escape);
        Game.Click("Settings");
        Game.Click("Einherjar");
    }

    internal static void CloseTab()
    {
        // Backs out of an open Settings panel first, which drops anything still staged, so the
        // next test does not meet a half-edited tab. The null check covers a game where Settings
        // never opened.
        if (Settings.instance != null && Settings.instance.gameObject.activeSelf) Settings.instance.OnBack();
        // Then closes the menu itself, if it is still showing, so the game is back in play.
        if (Menu.IsVisible()) Game.Press(KeyCode.Escape);
    }

    /// <summary>
    /// The tab's root under the Settings panel. The tests find their widgets by paths below it, so
    /// a renamed child breaks those lookups.
    /// </summary>
    static Transform Tab => Settings.instance.transform.Find("Panel/TabContent/ZallaRex_Settings");

    /// <summary>
    /// Entries default to the general section; other sections are named at each call.
    /// </summary>
    static ConfigEntry<T> Cfg<T>(string key, string section = "0 - General") => HudTests.Cfg<T>(key, section);

    /// <summary>
    /// Sets each entry back to its default through the untyped BoxedValue, so entries of any type
    /// can go in one call.
    /// </summary>
    static void Reset(params ConfigEntryBase[] entries) { foreach (var e in entries) e.BoxedValue = e.DefaultValue; }

    // A click on that very element (several buttons share a label, like the Change buttons).
    static string Click(Transform button) => Game.Capture(() =>
    {
        // Raises the click on this exact button rather than searching by label, then waits 0.2 s
        // so the tab can react. What the game prints meanwhile is returned by Capture.
        button.GetComponent<Button>().OnPointerClick(new PointerEventData(EventSystem.current));
        World.Frames(0.2f);
    });

    /// <summary>
    /// Walks the list's children in order, skips up to the Label whose text matches, then takes the
    /// first Slider at or after it. The slider must therefore come after its label, and First
    /// throws when either one is missing.
    /// </summary>
    static Slider SliderAfter(string label, Transform list) =>
        list.Cast<Transform>().SkipWhile(t => t.name != "Label" || t.GetComponent<TMPro.TMP_Text>().text != label).First(t => t.name == "Slider").GetComponent<Slider>();

    [Fact]
    public void OkWritesTheChangedValuesToTheirEntriesAndFileAndBackLeavesThem()
    {
        // The three entries this test changes, held here so finally can reset them whatever an
        // assertion does.
        var (popups, size, rings) = (Cfg<bool>("Show EXP popups"), Cfg<float>("Einherjar settings size"), Cfg<bool>("Show level rings on map"));
        try
        {
            OpenTab();
            // Both toggles start on, so one click each stages them off.
            Game.Click("Show EXP Popups");
            Game.Click("Monster Level Rings (M map)");
            SliderAfter("Text Size", Tab.Find("General/Content")).value = 1.23f;     // kept in steps of 0.05
            Assert.True(popups.Value);                                                 // nothing is kept before OK
            Game.Click("Ok");
            // Ok closes the Settings panel as well as keeping the values.
            Assert.False(Settings.instance.gameObject.activeSelf);
            Assert.False(popups.Value);
            Assert.False(rings.Value);
            // The 1.23 put on the slider is kept as 1.25, the nearest step of 0.05.
            Assert.Equal(1.25f, size.Value, 3);
            // Ok writes the config file too, not only the in-memory entries.
            string file = File.ReadAllText(popups.ConfigFile.ConfigFilePath);
            Assert.Contains("Show EXP popups = false", file);
            Assert.Contains("Einherjar settings size = 1.25", file);

            // Reopened: a toggle staged and then dropped with Back must change neither the entry
            // nor the file.
            OpenTab();
            Game.Click("Show EXP Popups");
            Game.Click("Back");
            Assert.False(popups.Value);
            Assert.DoesNotContain("Show EXP popups = true", File.ReadAllText(popups.ConfigFile.ConfigFilePath));
        }
        finally { CloseTab(); Reset(popups, size, rings); }
    }

    [Fact]
    public void KeyCaptureBindsThePressedKeyWithItsModifier()
    {
        // Open book is the entry bound by the Change button in the General list.
        var book = Cfg<KeyCode>("Open book", "4 - Keybinds");
        var (key3, mod3, use3, key4, key5) = (Cfg<KeyCode>("Slot 3 key", "4 - Keybinds"), Cfg<KeyCode>("Slot 3 modifier key", "4 - Keybinds"),
            Cfg<bool>("Slot 3 use modifier", "4 - Keybinds"), Cfg<KeyCode>("Slot 4 key", "4 - Keybinds"), Cfg<KeyCode>("Slot 5 key", "4 - Keybinds"));
        try
        {
            OpenTab();
            string Plate(string row) => Tab.Find(row + "/Key").GetComponent<TMPro.TMP_Text>().text;
            // Starting a capture puts a prompt on the plate until a key comes.
            Click(Tab.Find("General/Content/Change"));
            Assert.Contains("press a key...", Plate("General/Content/Plate"));
            Game.Press(KeyCode.Minus);
            Assert.Equal("-", Plate("General/Content/Plate"));

            // Shift is held through the press, so the capture records it as the modifier of the
            // slot 3 key.
            Click(Tab.Find("Keybinds/Scaled/Column1/Ability3/Change"));
            Loop.Hold(KeyCode.LeftShift);
            Game.Press(KeyCode.Alpha7);
            Loop.Release(KeyCode.LeftShift);
            Assert.Equal("Shift + 7", Plate("Keybinds/Scaled/Column1/Ability3/Plate"));
            Click(Tab.Find("Keybinds/Scaled/Column1/Ability4/Change"));
            Game.Press(KeyCode.Backspace);                                             // unbinds
            Click(Tab.Find("Keybinds/Scaled/Column1/Ability5/Change"));
            Game.Press(KeyCode.Escape);                                                // cancels, and the menu stays
            // After the cancel, the plate still shows the slot's existing binding, Alt with 5.
            Assert.Equal("Alt + 5", Plate("Keybinds/Scaled/Column1/Ability5/Plate"));
            Assert.True(Settings.instance.gameObject.activeSelf);

            Game.Click("Ok");
            Assert.Equal(KeyCode.Minus, book.Value);
            // The held Shift becomes the slot's modifier key, and its use-modifier flag is set.
            Assert.Equal((KeyCode.Alpha7, KeyCode.LeftShift, true), (key3.Value, mod3.Value, use3.Value));
            // Backspace left the slot with no key.
            Assert.Equal(KeyCode.None, key4.Value);
            Assert.Equal(KeyCode.Alpha5, key5.Value);
            // Escape closes the menu so that the next key press reaches the game.
            Game.Press(KeyCode.Escape);
            Game.Press(KeyCode.Minus);                                                 // the new key opens the book (or the class menu)
            Assert.Matches("ZallaRex_(Book|ClassChoice)", Host.Screen.Dump());
            Game.Press(KeyCode.Escape);
        }
        finally { CloseTab(); Reset(book, key3, mod3, use3, key4, key5); }
    }

    [Fact]
    public void TheHudCustomizerStagesItsOptionsAndKeepsTheSlotCountInRange()
    {
        var (slots, hud, bars, costs, hints) = (Cfg<int>("Slots", "3 - Hotbar"), Cfg<bool>("Show HUD"), Cfg<bool>("Hide Valheim bars"), Cfg<bool>("Show resource costs"), Cfg<bool>("Key hints on the right"));
        // An entry from the Paladin's config, reset together with the others.
        var conviction = ZallaRex.Paladin.PalConfig.ConvictionHideEmpty;
        try
        {
            OpenTab();
            Game.Click("Customize HUD");
            var slotText = Tab.Find("CustomizeHud/Options/Content/Slots").GetComponent<TMPro.TMP_Text>();
            // Twelve presses of minus go past the bottom, and the count stops at 1.
            for (int i = 0; i < 12; i++) Game.Click("-");
            Assert.Equal("1", slotText.text);
            // Twenty-five presses of plus stop at 20, the top.
            for (int i = 0; i < 25; i++) Game.Click("+");
            Assert.Equal("20", slotText.text);
            // Six presses down from 20 leave 14 slots, so Ability14 is the last one shown at full
            // alpha.
            for (int i = 0; i < 6; i++) Game.Click("-");
            Assert.Equal(1f, Tab.Find("Keybinds/Scaled/Column2/Ability14").GetComponent<CanvasGroup>().alpha);
            Assert.Equal(0.4f, Tab.Find("Keybinds/Scaled/Column2/Ability15").GetComponent<CanvasGroup>().alpha);   // past the slots: dimmed
            // Each click turns one option away from its starting value; only the Paladin option
            // ends true.
            foreach (string t in new[] { "Show HUD", "Hide Valheim Bars", "Show Resource Costs", "Key Hints on the Right (after restart)", "Hide Conviction Bar When Empty (Paladin)" })
                Game.Click(t);
            // Done leaves the customizer; nothing is kept until Ok.
            Game.Click("Done");
            Game.Click("Ok");
            Assert.Equal(14, slots.Value);
            Assert.Equal((false, false, false, false, true), (hud.Value, bars.Value, costs.Value, hints.Value, conviction.Value));
        }
        finally { CloseTab(); Reset(slots, hud, bars, costs, hints, conviction); }
    }

    [Fact]
    public void TheNameplateCustomizerPreviewsPlacesTheFixedSpotAndResets()
    {
        var (pct, style, fix, fx, fy) = (Cfg<bool>("Nameplate percentages"), Cfg<string>("Nameplate style"), Cfg<bool>("Nameplate in a fixed spot"), Cfg<float>("Fixed nameplate X"), Cfg<float>("Fixed nameplate Y"));
        try
        {
            OpenTab();
            Game.Click("Customize Nameplate");
            // The preview plate is drawn from the staged options, before any Ok.
            var preview = Tab.Find("CustomizeNameplate/PreviewSide/Frame/PreviewRoot/Plate");
            TMPro.TMP_Text Health() => preview.Find("Health/Text").GetComponent<TMPro.TMP_Text>();
            // The preview's health line before any change: the percent, then current over max.
            Assert.Equal("64%   1,280 / 2,000", Health().text);
            // Turning percentages off and moving the style on are both only staged, and the
            // preview reflects both.
            Game.Click("Bar Percentages");
            Click(Tab.Find("CustomizeNameplate/Options/Content/StyleNext"));
            Game.Wait(0.2f);
            Assert.Equal("1,280 / 2,000", Health().text);                            // the preview follows the staged options
            Assert.Contains("Level 12", preview.Find("Title").GetComponent<TMPro.TMP_Text>().text);   // Classic: level under the name

            Game.Click("Fixed Spot (only the one you look at)");
            Game.Wait(0.2f);
            var mini = Tab.Find("CustomizeNameplate/PreviewSide/Frame/MiniScreen");
            Assert.True(mini.gameObject.activeSelf);
            // Dragging the handle onto the caption, above the little screen, moves the fixed spot
            // upward. Drag reports whether the drag went through.
            Assert.True(Host.Screen.Drag(mini.Find("Screen/Handle").gameObject, mini.Find("Caption").gameObject));
            Game.Click("Ok");
            Assert.Equal((false, "Classic", true), (pct.Value, style.Value, fix.Value));
            // 170 is the Y that the reset expects as its default, so a smaller Y shows that the
            // drag moved it.
            Assert.True(fy.Value < 170f);                                              // dragged up the little screen

            OpenTab();
            Game.Click("Customize Nameplate");
            // Reset to Default asks first; the second click confirms, and the preview goes back to
            // its first text.
            Game.Click("Reset to Default");
            Game.Click("Reset");                                                       // the confirmation
            Game.Wait(0.2f);
            Assert.Equal("64%   1,280 / 2,000", Tab.Find("CustomizeNameplate/PreviewSide/Frame/PreviewRoot/Plate/Health/Text").GetComponent<TMPro.TMP_Text>().text);
            Game.Click("Ok");
            // The reset values are staged too, and are only kept on Ok.
            Assert.Equal((true, "Minimal", false, 0f, 170f), (pct.Value, style.Value, fix.Value, fx.Value, fy.Value));
        }
        finally { CloseTab(); Reset(pct, style, fix, fx, fy); }
    }

    [Fact]
    public void PartyFramesGlossaryAndLootGlowAreInTheTab()
    {
        var (party, glow, bright) = (Cfg<bool>("Party frames"), Cfg<bool>("Ground glow", "20 - Loot"), Cfg<float>("Ground glow brightness", "20 - Loot"));
        try
        {
            OpenTab();
            // Joins what the click printed, the wait and the screen dump into one string, so the
            // preview's names can be searched in a single place.
            string s = Game.Click("Customize Party Frames") + Game.Wait(0.2f) + Host.Screen.Dump();
            Assert.Contains("Freya", s);
            Assert.Contains("Bjorn", s);
            Game.Click("Done");
            Game.Click("Affix Glossary");
            Assert.Contains("Thorned", Tab.Find("AffixGlossary/Text/Content/Body").GetComponent<TMPro.TMP_Text>().text);
            Game.Click("Done");
            // Both toggles start on, so one click each stages them off.
            Game.Click("Show Party Frames");
            Game.Click("Loot Glows Its Rarity on the Ground");
            SliderAfter("Glow Brightness", Tab.Find("General/Content")).value = 5f;      // the slider's top is 3
            Game.Click("Ok");
            // The brightness slider was set to 5 but is kept at 3.
            Assert.Equal((false, false, 3f), (party.Value, glow.Value, bright.Value));
        }
        finally { CloseTab(); Reset(party, glow, bright); }
    }

    [Fact]
    public void TextSizeScalesTheTabAndScrollSpeedTheWheelStep()
    {
        // Only Scroll speed is put back in finally, and it is set to 1 directly.
        var speed = Cfg<float>("Scroll speed");
        try
        {
            OpenTab();
            var list = Tab.Find("General");
            var content = (RectTransform)list.Find("Content");
            // The content scales as 0.75 times the text size, so 1.4 gives 1.05.
            SliderAfter("Text Size", content).value = 1.4f;
            Game.Wait(0.1f);
            Assert.Equal(0.75f * 1.4f, content.localScale.x, 3);
            SliderAfter("Scroll Speed", content).value = 2f;
            Assert.Equal(2f, speed.Value);                                            // live, to feel it while setting it

            var corners = new Vector3[4];
            ((RectTransform)list).GetWorldCorners(corners);
            // Puts the mouse at the middle of the list, since corners 0 and 2 are opposite, so the
            // wheel scrolls this list.
            Loop.Mouse((corners[0] + corners[2]) * 0.5f);
            // max is how far the content can move: its scaled height less the visible height.
            float view = ((RectTransform)list).rect.height, max = content.rect.height * content.localScale.y - view;
            Loop.Scroll(-1f);
            Game.Wait(0.05f);
            // One wheel notch moves by the larger of 60 and a quarter of the view, times the speed
            // of 2, and never past max. For example, a view of 400 gives 100 x 2 = 200.
            Assert.Equal(Mathf.Min(max, Mathf.Max(60f, view * 0.25f) * 2f), content.anchoredPosition.y, 2);
            // Five more notches are enough to reach the end, where the position stops at max.
            for (int i = 0; i < 5; i++) { Loop.Scroll(-1f); Game.Wait(0.05f); }
            Assert.Equal(max, content.anchoredPosition.y, 2);                          // no further than the end
        }
        finally { Loop.Mouse(Vector2.zero); CloseTab(); speed.Value = 1f; }
    }
}
