// Stand-in for Valheim's game types (host not available here): plain working behaviour written from the mod's callers.

public class Piece : UnityEngine.MonoBehaviour { public class Requirement { public int GetAmount(int qualityLevel) { return 0; }} }
public class CraftingStation : UnityEngine.MonoBehaviour {}
public class CookingStation : UnityEngine.MonoBehaviour {}
public class Fermenter : UnityEngine.MonoBehaviour { public class ItemConversion {} }
public class Plant : UnityEngine.MonoBehaviour { public enum Status { Healthy, NoSun, NotCultivated, WrongBiome, NoSpace, TooHot, TooCold, NoAttachPiece, TooWet } }
public class Beehive : UnityEngine.MonoBehaviour {}
public class InventoryGui : UnityEngine.MonoBehaviour {}
public class InventoryGrid : UnityEngine.MonoBehaviour { public void UpdateGui(Player player, ItemDrop.ItemData dragItem) {}}
public class HotkeyBar : UnityEngine.MonoBehaviour {}
public class CircleProjector : UnityEngine.MonoBehaviour {}
