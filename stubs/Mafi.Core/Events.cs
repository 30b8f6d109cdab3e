// Stand-in for the host game's events (namespace Mafi): handlers are kept with their owner and run in the order they were added.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Mafi
{
    public partial interface IEvent
    {
        void AddNonSaveable<T>(T owner, Action handler) where T : class;
        void RemoveNonSaveable<T>(T owner, Action handler) where T : class;
    }

    public partial interface IEvent<TArg>
    {
        void AddNonSaveable<T>(T owner, Action<TArg> handler) where T : class;
        void RemoveNonSaveable<T>(T owner, Action<TArg> handler) where T : class;
    }

    public partial class Event : IEvent
    {
        private readonly List<(object owner, Action handler)> m_handlers = new List<(object, Action)>();
        public int HandlersCount => m_handlers.Count;
        public void AddNonSaveable<T>(T owner, Action handler) where T : class => m_handlers.Add((owner, handler));
        public void RemoveNonSaveable<T>(T owner, Action handler) where T : class
        {
            int i = m_handlers.FindIndex(h => ReferenceEquals(h.owner, owner) && h.handler == handler);
            if (i < 0) throw new InvalidOperationException("Handler was not registered.");
            m_handlers.RemoveAt(i);
        }
        public void Invoke() { foreach (var h in m_handlers.ToList()) h.handler(); }
    }

    public partial class Event<TArg> : IEvent<TArg>
    {
        private readonly List<(object owner, Action<TArg> handler)> m_handlers = new List<(object, Action<TArg>)>();
        public int HandlersCount => m_handlers.Count;
        public void AddNonSaveable<T>(T owner, Action<TArg> handler) where T : class => m_handlers.Add((owner, handler));
        public void RemoveNonSaveable<T>(T owner, Action<TArg> handler) where T : class
        {
            int i = m_handlers.FindIndex(h => ReferenceEquals(h.owner, owner) && h.handler == handler);
            if (i < 0) throw new InvalidOperationException("Handler was not registered.");
            m_handlers.RemoveAt(i);
        }
        public void Invoke(TArg arg) { foreach (var h in m_handlers.ToList()) h.handler(arg); }
    }
}
