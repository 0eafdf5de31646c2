// Stand-in for BepInEx (host not available here): plain working behaviour written from the mod's callers.
namespace BepInEx
{

public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour {}
[System.AttributeUsage(System.AttributeTargets.Class)] public class BepInPlugin : System.Attribute { public BepInPlugin(string GUID, string Name, string Version) {} }
[System.AttributeUsage(System.AttributeTargets.Class, AllowMultiple = true)] public class BepInDependency : System.Attribute { [System.Flags] public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 } public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) {} }
[System.AttributeUsage(System.AttributeTargets.Class, AllowMultiple = true)] public class BepInIncompatibility : System.Attribute { public BepInIncompatibility(string IncompatibilityGUID) {} }
public static class Paths {}
}
