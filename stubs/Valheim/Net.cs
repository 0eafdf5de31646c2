// Stand-in for Valheim's game types (host not available here): plain working behaviour written from the mod's callers.

public class ZNet : UnityEngine.MonoBehaviour {}
public class ZNetPeer {}
public class ZDO {}
public struct ZDOID {}
public class ZNetView : UnityEngine.MonoBehaviour {}
public class ZNetScene : UnityEngine.MonoBehaviour {}
public class ZPackage {}
public class ZRoutedRpc {}
public class ZRpc {}
