// Stand-in for Unity's events (UnityEngine.Events: UnityAction, UnityEvent): listeners are kept and called in order.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public delegate void UnityAction<T0>(T0 arg0);

    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);

    public abstract class UnityEventBase
    {
        // Listeners set in the editor: a method name and the call (stand-in: added with AddPersistentListener).
        private readonly List<(string method, Delegate call)> _persistent = new List<(string, Delegate)>();

        internal readonly List<Delegate> Calls = new List<Delegate>();

        public int GetPersistentEventCount() => _persistent.Count;

        public string GetPersistentMethodName(int index) => _persistent[index].method;

        /// <summary>Stand-in only: adds a listener as the editor would, named by its method.</summary>
        public void AddPersistentListener(string methodName, Delegate call) => _persistent.Add((methodName, call));

        public void RemoveAllListeners() => Calls.Clear();

        internal UnityEventBase CopyPersistent()
        {
            var copy = (UnityEventBase)Activator.CreateInstance(GetType(), true);
            copy._persistent.AddRange(_persistent);
            return copy;
        }

        protected void Raise(params object[] args)
        {
            foreach ((string _, Delegate call) in _persistent.ToArray()) Call(call, args);
            foreach (Delegate call in Calls.ToArray()) Call(call, args);
        }

        private static void Call(Delegate call, object[] args)
        {
            if (call == null) return;
            int wanted = call.Method.GetParameters().Length;
            // DynamicInvoke wraps a listener's exception in TargetInvocationException; Unity's
            // event calls listeners directly, so the exception comes through unwrapped.
            call.DynamicInvoke(wanted == args.Length ? args : new object[0]);
        }
    }

    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) => Calls.Add(call);

        public void RemoveListener(UnityAction call) => Calls.Remove(call);

        public void Invoke() => Raise();
    }

    public class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) => Calls.Add(call);

        public void RemoveListener(UnityAction<T0> call) => Calls.Remove(call);

        public void Invoke(T0 arg0) => Raise(arg0);
    }
}
