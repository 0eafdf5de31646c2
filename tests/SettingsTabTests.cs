using System.Linq;
using Host;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

// The mod's tab in the game's Settings menu (issue 21).
[Collection("game")]
public class SettingsTabTests
{
    internal static void OpenTab()
    {
        if (!Menu.IsVisible()) Game.Press(KeyCode.Escape);
        Game.Click("Settings");
        Game.Click("Einherjar");
    }

    internal static void CloseTab()
    {
        if (Settings.instance != null && Settings.instance.gameObject.activeSelf) Settings.instance.OnBack();
        if (Menu.IsVisible()) Game.Press(KeyCode.Escape);
    }
}
