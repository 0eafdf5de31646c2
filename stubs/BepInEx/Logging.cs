// Stand-in for BepInEx.Logging (host not available here): plain working behaviour written from the mod's callers.
namespace BepInEx.Logging
{

public class ManualLogSource {}
}
