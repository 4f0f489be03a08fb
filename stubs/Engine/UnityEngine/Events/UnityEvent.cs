// Engine stand-in: UnityEngine.Events.UnityEvent and UnityEvent<T0> (runtime listeners only).
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    [Serializable]
    public abstract class UnityEventBase
    {
        // The listeners added at run time, in the order they were added.
        internal readonly List<Delegate> calls = new List<Delegate>();

        public void RemoveAllListeners()
        {
            calls.Clear();
        }

        internal void AddCall(Delegate call)
        {
            calls.Add(call);
        }

        internal void RemoveCall(Delegate call)
        {
            calls.Remove(call);
        }

        // A copy, so that a listener may add or remove listeners while the event runs.
        internal Delegate[] CurrentCalls()
        {
            return calls.ToArray();
        }
    }

    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call)
        {
            AddCall(call);
        }

        public void RemoveListener(UnityAction call)
        {
            RemoveCall(call);
        }

        public void Invoke()
        {
            foreach (Delegate call in CurrentCalls())
            {
                ((UnityAction)call)();
            }
        }
    }

    [Serializable]
    public class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call)
        {
            AddCall(call);
        }

        public void RemoveListener(UnityAction<T0> call)
        {
            RemoveCall(call);
        }

        public void Invoke(T0 arg0)
        {
            foreach (Delegate call in CurrentCalls())
            {
                ((UnityAction<T0>)call)(arg0);
            }
        }
    }
}
