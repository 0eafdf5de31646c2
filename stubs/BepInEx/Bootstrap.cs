// Stand-in for BepInEx.Bootstrap: plain working behaviour written from the mod's callers.
using System.Collections.Generic;

namespace BepInEx.Bootstrap
{

public static class Chainloader
{
    public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
}
}
