// Stands in for the Unity engine: UnityEngine.Events (UnityEvent, UnityEvent<T>, UnityAction).
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);

    /// <summary>Shared listener list: Invoke calls a snapshot, so listeners may add or remove during a call.</summary>
    public abstract class UnityEventBase
    {
        internal readonly List<System.Delegate> calls = new List<System.Delegate>();

        public void RemoveAllListeners() { calls.Clear(); }
        public int GetPersistentEventCount() { return 0; }
        internal System.Delegate[] Snapshot() { return calls.ToArray(); }
    }

    [System.Serializable]
    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) { calls.Add(call); }
        public void RemoveListener(UnityAction call) { calls.Remove(call); }
        public void Invoke() { foreach (var d in Snapshot()) ((UnityAction)d)(); }
    }

    [System.Serializable]
    public class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) { calls.Add(call); }
        public void RemoveListener(UnityAction<T0> call) { calls.Remove(call); }
        public void Invoke(T0 arg0) { foreach (var d in Snapshot()) ((UnityAction<T0>)d)(arg0); }
    }
}
