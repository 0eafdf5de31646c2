// Stand-in for UnityEngine.Events (host not available here): plain working behaviour written from the mod's callers.
namespace UnityEngine.Events
{

public delegate void UnityAction();
public delegate void UnityAction<T0>(T0 arg0);
public class UnityEvent {}
public class UnityEvent<T0> {}
}
