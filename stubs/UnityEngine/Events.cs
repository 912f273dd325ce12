// Stand-in for UnityEngine.Events: UnityAction and UnityEvent as the mod's buttons use them.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    // A class, not a delegate, so that `AddListener((Action)(...))` converts as it does through Il2CppInterop.
    public partial class UnityAction
    {
        private readonly Action m_action;

        public UnityAction(Action action)
        {
            m_action = action;
        }

        public void Invoke()
        {
            m_action?.Invoke();
        }

        public static implicit operator UnityAction(Action action)
        {
            return action == null ? null : new UnityAction(action);
        }

        internal bool Same(UnityAction other)
        {
            return other != null && (ReferenceEquals(this, other) || Equals(m_action, other.m_action));
        }
    }

    public partial class UnityEvent
    {
        private readonly List<UnityAction> m_listeners = new List<UnityAction>();

        public void AddListener(UnityAction call)
        {
            if (call != null)
            {
                m_listeners.Add(call);
            }
        }

        public void RemoveListener(UnityAction call)
        {
            m_listeners.RemoveAll(x => x.Same(call));
        }

        public void RemoveAllListeners()
        {
            m_listeners.Clear();
        }

        // Listeners run in the order they were added; one added or removed meanwhile takes effect next time.
        public void Invoke()
        {
            foreach (var listener in m_listeners.ToArray())
            {
                listener.Invoke();
            }
        }
    }
}
