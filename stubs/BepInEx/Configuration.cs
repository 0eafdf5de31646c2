// Stand-in for BepInEx.Configuration (host not available here): plain working behaviour written from the mod's callers.
namespace BepInEx.Configuration
{

public class ConfigFile {}
public abstract class ConfigEntryBase {}
public sealed class ConfigEntry<T> : ConfigEntryBase {}
public class ConfigDefinition {}
public class ConfigDescription {}
}
