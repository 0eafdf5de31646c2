// Stand-in for Valheim's game types (host not available here): plain working behaviour written from the mod's callers.

public interface IDestructible {}
public interface Interactable {}
public interface Hoverable {}
public class WearNTear : UnityEngine.MonoBehaviour {}
public class Destructible : UnityEngine.MonoBehaviour {}
public class MineRock : UnityEngine.MonoBehaviour {}
public class MineRock5 : UnityEngine.MonoBehaviour {}
public class OfferingBowl : UnityEngine.MonoBehaviour {}
public class ItemStand : UnityEngine.MonoBehaviour {}
public class CreatureSpawner : UnityEngine.MonoBehaviour {}
public class Ship : UnityEngine.MonoBehaviour {}
public class Vagon : UnityEngine.MonoBehaviour {}
public class Sadle : UnityEngine.MonoBehaviour {}
public class Leviathan : UnityEngine.MonoBehaviour {}
public class Fish : UnityEngine.MonoBehaviour {}
