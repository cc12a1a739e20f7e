// Stand-in for UnityEngine.Events (UnityEngine.CoreModule): UnityEvent with runtime listeners.
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    /// <summary>
    /// Unlike Unity, no RemoveListener and no persistent calls.
    /// </summary>
    public class UnityEvent
    {
        [System.NonSerialized] readonly List<UnityAction> calls = new List<UnityAction>();

        public void AddListener(UnityAction call) => calls.Add(call);
        public void Invoke()
        {
            foreach (var call in calls.ToArray()) call();
        }
    }
}
