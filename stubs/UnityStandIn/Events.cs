// Plain stand-in for UnityEngine.Events: not the real engine.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
    public delegate void UnityAction<T0, T1, T2>(T0 arg0, T1 arg1, T2 arg2);

    /// <summary>The listeners of an event; Invoke calls a snapshot of them in order.</summary>
    public abstract class UnityEventBase
    {
        internal readonly List<Delegate> listeners = new List<Delegate>();

        // Removes every listener.
        public void RemoveAllListeners() => listeners.Clear();

        // Calls every listener.
        protected void InvokeAll(Action<Delegate> call)
        {
            foreach (Delegate listener in listeners.ToArray())
            {
                call(listener);
            }
        }

        // A copy with the same listeners (Instantiate's copy of a serialized event).
        internal UnityEventBase Clone()
        {
            UnityEventBase copy = (UnityEventBase)Activator.CreateInstance(GetType());
            copy.listeners.AddRange(listeners);
            return copy;
        }
    }

    /// <summary>An event without arguments.</summary>
    public class UnityEvent : UnityEventBase
    {
        // Adds a listener.
        public void AddListener(UnityAction call) => listeners.Add(call);
        // Removes a listener.
        public void RemoveListener(UnityAction call) => listeners.Remove(call);
        // Calls the listeners.
        public void Invoke() => InvokeAll(d => ((UnityAction)d)());
    }

    /// <summary>An event with one argument.</summary>
    public class UnityEvent<T0> : UnityEventBase
    {
        // Adds a listener.
        public void AddListener(UnityAction<T0> call) => listeners.Add(call);
        // Removes a listener.
        public void RemoveListener(UnityAction<T0> call) => listeners.Remove(call);
        // Calls the listeners.
        public void Invoke(T0 arg0) => InvokeAll(d => ((UnityAction<T0>)d)(arg0));
    }

    /// <summary>An event with two arguments.</summary>
    public class UnityEvent<T0, T1> : UnityEventBase
    {
        // Adds a listener.
        public void AddListener(UnityAction<T0, T1> call) => listeners.Add(call);
        // Removes a listener.
        public void RemoveListener(UnityAction<T0, T1> call) => listeners.Remove(call);
        // Calls the listeners.
        public void Invoke(T0 arg0, T1 arg1) => InvokeAll(d => ((UnityAction<T0, T1>)d)(arg0, arg1));
    }

    /// <summary>An event with three arguments.</summary>
    public class UnityEvent<T0, T1, T2> : UnityEventBase
    {
        // Adds a listener.
        public void AddListener(UnityAction<T0, T1, T2> call) => listeners.Add(call);
        // Removes a listener.
        public void RemoveListener(UnityAction<T0, T1, T2> call) => listeners.Remove(call);
        // Calls the listeners.
        public void Invoke(T0 arg0, T1 arg1, T2 arg2) => InvokeAll(d => ((UnityAction<T0, T1, T2>)d)(arg0, arg1, arg2));
    }
}
