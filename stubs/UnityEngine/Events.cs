// Stand-in for UnityEngine.Events: plain working behaviour written from the mod's callers.
namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public enum UnityEventCallState { Off = 0 }

    // Only run-time listeners exist here (nothing can add persistent, serialised ones); like Unity's,
    // they are not carried over to a copy made by Instantiate.
    public abstract class UnityEventBase
    {
        public int GetPersistentEventCount()
        {
            return 0;
        }

        public void SetPersistentListenerState(int index, UnityEventCallState state)
        {
            throw new System.ArgumentOutOfRangeException(nameof(index));
        }

        public abstract void RemoveAllListeners();
    }

    public class UnityEvent : UnityEventBase
    {
        private UnityAction m_calls;

        public void AddListener(UnityAction call)
        {
            m_calls += call;
        }

        public override void RemoveAllListeners()
        {
            m_calls = null;
        }

        public void Invoke()
        {
            m_calls?.Invoke();
        }
    }

    public class UnityEvent<T0> : UnityEventBase
    {
        private UnityAction<T0> m_calls;

        public void AddListener(UnityAction<T0> call)
        {
            m_calls += call;
        }

        public override void RemoveAllListeners()
        {
            m_calls = null;
        }

        public void Invoke(T0 arg0)
        {
            m_calls?.Invoke(arg0);
        }
    }
}
