// Stand-in for Valheim's game types (host not available here): plain working behaviour written from the mod's callers.

public class Game : UnityEngine.MonoBehaviour {}
public class EnvMan : UnityEngine.MonoBehaviour {}
public class Heightmap : UnityEngine.MonoBehaviour { public enum Biome { None = 0 } }
public class Localization {}
public class GameCamera : UnityEngine.MonoBehaviour {}
public class FejdStartup : UnityEngine.MonoBehaviour {}
public class PlayerController : UnityEngine.MonoBehaviour {}
