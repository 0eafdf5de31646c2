// Stand-in for Valheim's game types (host not available here): plain working behaviour written from the mod's callers.

public class Hud : UnityEngine.MonoBehaviour {}
public class Minimap : UnityEngine.MonoBehaviour { public bool Explore(UnityEngine.Vector3 p, float radius) { return false; } public class PinData {} public enum PinType { Icon0 } }
public class Terminal : UnityEngine.MonoBehaviour { public class ConsoleEventArgs {} public class ConsoleCommand {} public delegate void ConsoleEvent(ConsoleEventArgs args); }
public class DamageText : UnityEngine.MonoBehaviour { public enum TextType { Normal, Resistant, Weak, Immune, Heal, TooHard, Blocked, Bonus } }
public class EnemyHud : UnityEngine.MonoBehaviour {}
public class Menu : UnityEngine.MonoBehaviour {}
public class KeyHints : UnityEngine.MonoBehaviour {}
public class InventoryElement {}
public class Settings : UnityEngine.MonoBehaviour {}
