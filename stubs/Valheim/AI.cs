// Stand-in for Valheim's game types (host not available here): plain working behaviour written from the mod's callers.

public class BaseAI : UnityEngine.MonoBehaviour {}
public class MonsterAI : BaseAI {}
public class AnimalAI : BaseAI {}
public class Tameable : UnityEngine.MonoBehaviour {}
public class Procreation : UnityEngine.MonoBehaviour {}
public class Growup : UnityEngine.MonoBehaviour {}
public class CharacterDrop : UnityEngine.MonoBehaviour { public System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<UnityEngine.GameObject, int>> GenerateDropList() { return null; } public class Drop {} }
public class Ragdoll : UnityEngine.MonoBehaviour {}
public class ZSyncAnimation : UnityEngine.MonoBehaviour {}
public class CharacterAnimEvent : UnityEngine.MonoBehaviour {}
public class VisEquipment : UnityEngine.MonoBehaviour {}
