// Stand-in for UnityEngine.Events: plain working behaviour written from the mod's callers.
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public enum UnityEventCallState { Off = 0 }

    // Only run-time listeners exist here: nothing can add persistent (serialised) ones.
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
        private readonly List<UnityAction> m_calls = new List<UnityAction>();

        public void AddListener(UnityAction call)
        {
            m_calls.Add(call);
        }

        public override void RemoveAllListeners()
        {
            m_calls.Clear();
        }

        public void Invoke()
        {
            foreach (UnityAction call in m_calls.ToArray())
            {
                call();
            }
        }
    }

    public class UnityEvent<T0> : UnityEventBase
    {
        private readonly List<UnityAction<T0>> m_calls = new List<UnityAction<T0>>();

        public void AddListener(UnityAction<T0> call)
        {
            m_calls.Add(call);
        }

        public override void RemoveAllListeners()
        {
            m_calls.Clear();
        }

        public void Invoke(T0 arg0)
        {
            foreach (UnityAction<T0> call in m_calls.ToArray())
            {
                call(arg0);
            }
        }
    }
}
