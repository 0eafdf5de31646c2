// Stand-in for Valheim.SettingsGui (the settings menu's tab contract): plain working behaviour written from the mod's callers.
using System;
using UnityEngine.UI;

namespace Valheim.SettingsGui
{
public delegate void OkActionCompletedHandler();

public interface ISettingsTab
{
    event Action<string, int> SharedSettingChanged;
    void Initialize();
    void Terminate();
    void OnTabOpen(Button left, Button right);
    void OnBack();
    void OnSharedSettingChanged(string name, int value);
    void OnOkAsync(OkActionCompletedHandler done);
}
}
