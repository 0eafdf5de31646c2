// Stand-in for Valheim.SettingsGui (host not available here): plain working behaviour written from the mod's callers.
namespace Valheim.SettingsGui
{

public interface ISettingsTab {}
public delegate void OkActionCompletedHandler();
}
