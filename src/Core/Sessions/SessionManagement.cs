/*
 * Owns the list of running sessions and, after each change, publishes a copy through a
 * BehaviorSubject that starts with an empty list, so subscribers get the current list at once and
 * every later one after it. Every change happens under a lock on the list, and the copy is taken
 * inside that lock, so a published list never shows a change half done. Sessions are keyed by
 * their network config Id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using AudioConnect.Rx;

namespace AudioConnect.Sessions
{
    public class SessionManagement
    {
        private readonly RxBus<SessionHeartbeat> _heartbeats;
        private readonly List<Session> _sessions = new List<Session>();
        private readonly BehaviorSubject<IReadOnlyCollection<Session>> _subject =
            new BehaviorSubject<IReadOnlyCollection<Session>>(new Session[0]);

        public SessionManagement(RxBus<SessionHeartbeat> heartbeats)
        {
            _heartbeats = heartbeats ?? throw new ArgumentNullException(nameof(heartbeats));
        }

        public IObservable<IReadOnlyCollection<Session>> SessionsStream(IScheduler scheduler)
        {
            // ObserveOn moves delivery to the given scheduler; with Scheduler.Immediate it stays
            // on the publishing thread, inside the lock.
            return _subject.ObserveOn(scheduler);
        }

        public void StartOrReplace(SessionConfig config)
        {
            var session = new Session(config, _heartbeats);
            lock (_sessions)
            {
                // If client A connects twice, the old session is stopped and the new one takes its
                // slot, keeping its position, and that matters because the guard keeps only the
                // first session.
                var index = _sessions.FindIndex(t => t.Config.NetworkConfig.Id == config.NetworkConfig.Id);
                if (index < 0)
                {
                    _sessions.Add(session);
                }
                else
                {
                    // The old session is stopped before the new one starts, so two sessions never
                    // run at once for the same Id.
                    _sessions[index].Stop();
                    _sessions[index] = session;
                }
                // Start runs inside the lock and before the list is published, so subscribers only
                // see sessions that have already started.
                session.Start();
                Publish();
            }
        }

        public void Stop(Session session)
        {
            lock (_sessions)
            {
                // Only a session still in the list is stopped, so an unknown or already removed
                // session is ignored.
                if (_sessions.Remove(session))
                {
                    session.Stop();
                    Publish();
                }
            }
        }

        public void StopAll()
        {
            lock (_sessions)
            {
                // Stops each session and then publishes an empty list, even when the list was
                // already empty.
                _sessions.ForEach(t => t.Stop());
                _sessions.Clear();
                Publish();
            }
        }

        private void Publish()
        {
            _subject.OnNext(_sessions.ToList());
        }
    }
}
