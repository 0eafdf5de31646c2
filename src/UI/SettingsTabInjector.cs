using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ZallaRex.UI;

/// <summary>
/// Adds an "Einherjar" tab to the game's own Settings menu, beside the game's tabs. It clones
/// the Gameplay tab button and adds a new page under the tab content. A
/// <see cref="ZallarexSettingsTab"/> sits on that page, and the tab is registered with the menu's
/// TabHandler.
///
/// The tab bar, the Gameplay tab button and the TabHandler are found by hierarchy and checked
/// at runtime. If the menu's layout ever changes, it logs and the tab is simply missing.
/// </summary>
internal static class SettingsTabInjector
{
    private const string PageName = "ZallaRex_Settings";
    private const string ButtonName = "ZallaRex_SettingsTab";

    internal static void Inject(GameObject prefab)
    {
        if (prefab == null) return;

        // Failures are logged, not thrown, so they can't escape into Settings.Awake, which runs
        // right after this prefix.
        try
        {
            Transform tabContent = prefab.transform.Find("Panel/TabContent");
            Transform tabButtonsRoot = prefab.transform.Find("Panel/TabButtons");
            // The Gameplay button may sit straight under TabButtons or under a Tabs child; both
            // are tried.
            Transform gameplayButton = prefab.transform.Find("Panel/TabButtons/Gameplay")
                                       ?? prefab.transform.Find("Panel/TabButtons/Tabs/Gameplay");
            TabHandler handler = tabButtonsRoot != null ? tabButtonsRoot.GetComponent<TabHandler>() : null;

            if (tabContent == null || gameplayButton == null || handler == null)
            {
                Plugin.Log.LogWarning("Settings tab: the game's Settings menu has changed; the Einherjar tab couldn't be added.");
                return;
            }
            // Each Settings instance runs Awake, so the page name marks an instance that already
            // has the tab and keeps the button and page from being added twice.
            if (tabContent.Find(PageName) != null) return;      // already injected

            // A clone of the Gameplay tab button, under the same parent.
            Transform newButton = Object.Instantiate(gameplayButton, gameplayButton.parent, false);
            newButton.name = ButtonName;
            newButton.SetAsLastSibling();                       // last in the order
            Transform keyHint = newButton.Find("KeyHint");      // the clone shows no key hint
            if (keyHint != null) keyHint.gameObject.SetActive(false);

            // Passing true also renames labels on inactive children.
            foreach (TMP_Text label in newButton.GetComponentsInChildren<TMP_Text>(true))
                label.text = "Einherjar";

            GameObject page = new GameObject(PageName, typeof(RectTransform));
            page.transform.SetParent(tabContent, false);
            ZallarexUI.Fill((RectTransform)page.transform, 0f);
            page.AddComponent<ZallarexSettingsTab>();
            // Starts hidden; with m_default false it only shows once the player picks the tab.
            page.SetActive(false);

            TabHandler.Tab tab = new TabHandler.Tab
            {
                m_default = false,                              // never selected on open; the player picks the tab
                m_button = newButton.GetComponent<Button>(),    // the clone's own button, not the Gameplay's
                m_page = (RectTransform)page.transform,
            };
            // The initializer leaves m_onClick unset, so it gets an empty event and every tab in
            // the list carries one.
            if (tab.m_onClick == null) tab.m_onClick = new UnityEngine.Events.UnityEvent();
            handler.m_tabs.Add(tab);
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogWarning("Settings tab: " + e);
        }
    }

    // Runs before Settings.Awake(), so the tab is in place before the menu starts.
    [HarmonyPatch(typeof(Settings), "Awake")]
    private static class SettingsAwakePatch
    {
        private static void Prefix(Settings __instance) => Inject(__instance.gameObject);
    }
}
