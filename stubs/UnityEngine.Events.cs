// Stand-in for Unity's UnityEngine.Events: persistent-free UnityEvent with runtime listeners.
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);

    public class UnityEvent
    {
        /// <summary>
        /// Runtime listeners only; Unity's UnityEvent also has persistent calls.
        /// </summary>
        private readonly List<UnityAction> _listeners = new List<UnityAction>();

        public void AddListener(UnityAction call)
        {
            _listeners.Add(call);
        }

        public void Invoke()
        {
            foreach (UnityAction listener in _listeners.ToArray()) listener();
        }
    }
}
