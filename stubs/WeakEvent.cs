// Stands in for the IDE host: its event type, on which handlers are run now and then or once.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace SolbeTec.Core.Utils
{
    public class WeakEvent<T> where T : Delegate
    {
        private readonly List<(T handler, bool once)> m_handlers = new List<(T, bool)>();

        public void DoEveryTime(T _handler) { lock (m_handlers) m_handlers.Add((_handler, false)); }

        public void DoOnce(T _handler) { lock (m_handlers) m_handlers.Add((_handler, true)); }

        public void Remove(T _handler) { lock (m_handlers) m_handlers.RemoveAll(_h => _h.handler.Equals(_handler)); }

        /// <summary>
        /// Runs the handlers held when it is thrown; those added while it runs wait for the next throw.
        /// </summary>
        public void Throw(params object[] _args)
        {
            (T handler, bool once)[] snapshot;
            lock (m_handlers)
            {
                snapshot = m_handlers.ToArray();
                m_handlers.RemoveAll(_h => _h.once);
            }
            foreach (var h in snapshot)
            {
                try
                {
                    h.handler.DynamicInvoke(_args);
                }
                catch (TargetInvocationException ex)
                {
                    ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
                }
            }
        }
    }
}
