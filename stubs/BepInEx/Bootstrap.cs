// Stand-in for BepInEx.Bootstrap (host not available here): plain working behaviour written from the mod's callers.
namespace BepInEx.Bootstrap
{

public static class Chainloader {}
}
