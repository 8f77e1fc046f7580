// Stand-in for UnityEngine.Events: an event with listeners that Invoke calls in order.
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction<T0>(T0 arg0);

    public class UnityEvent<T0>
    {
        readonly List<UnityAction<T0>> _listeners = new();
        public void AddListener(UnityAction<T0> call) => _listeners.Add(call);
        public void Invoke(T0 arg0)
        {
            foreach (var l in _listeners.ToArray()) l(arg0);
        }
    }
}
