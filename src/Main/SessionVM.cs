/*
 * Wraps a session for display, exposing its client's name, with a factory that makes one per
 * session; Dispose does nothing.
 */
using System;
using AudioConnect.Sessions;

namespace AudioConnect.Views.Main
{
    public class SessionVM : IDisposable
    {
        public SessionVM(Session session)
        {
            Session = session ?? throw new ArgumentNullException(nameof(session));
        }

        public Session Session { get; }
        public string Name => Session.Config.NetworkConfig.Name;

        public void Dispose()
        {
        }
    }

    public class SessionVMFactory
    {
        public SessionVM Create(Session session) => new SessionVM(session);
    }
}
