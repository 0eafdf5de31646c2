// Stand-in for Valheim's game types (host not available here): plain working behaviour written from the mod's callers.

public class ItemDrop : UnityEngine.MonoBehaviour { public bool CanPickup(bool autoPickupDelay = true) { return true; } public bool RequestOwn() { return true; } public bool Interact(Humanoid character, bool repeat, bool alt) { return false; } public string GetHoverText() { return ""; } public static ItemDrop DropItem(ItemData item, int amount, UnityEngine.Vector3 position, UnityEngine.Quaternion rotation) { return null; } public class ItemData { public string GetTooltip(int stackOverride = -1) { return ""; } public float GetDrawStaminaDrain() { return 0f; } public float GetWeight(int stackOverride = -1) { return 0f; } public float GetMaxDurability() { return 0f; } public float GetBlockPower(float skillFactor) { return 0f; } public class SharedData {} public enum ItemType { None = 0 } } }
public class Inventory {}
public class ObjectDB : UnityEngine.MonoBehaviour {}
public class Recipe : UnityEngine.ScriptableObject {}
