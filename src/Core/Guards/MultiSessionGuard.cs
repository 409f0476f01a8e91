/*
 * Combines the session list with the premium flag into one over-limit state: more than one session
 * without premium. The countdown stream turns that state into a ticking time left, and Guard waits
 * out the same limit before stopping every session but the first. Both use SwitchMap on the state,
 * so falling back to one session or becoming premium cancels a running countdown or a pending
 * stop.
 */
using System;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using AudioConnect.Premium;
using AudioConnect.Rx;
using AudioConnect.Sessions;

namespace AudioConnect.Guards
{
    /// <summary>
    /// Without premium, more than one session may run for one minute only; the countdown is zero when not over that.
    /// </summary>
    public class MultiSessionGuard
    {
        /// <summary>
        /// Used as the countdown's starting value and also as the delay before extra sessions are
        /// stopped.
        /// </summary>
        private static readonly TimeSpan Limit = TimeSpan.FromMinutes(1);
        private readonly SessionManagement _sessions;
        private readonly PremiumManager _premiumManager;

        public MultiSessionGuard(SessionManagement sessions, PremiumManager premiumManager)
        {
            _sessions = sessions ?? throw new ArgumentNullException(nameof(sessions));
            _premiumManager = premiumManager ?? throw new ArgumentNullException(nameof(premiumManager));
        }

        public IObservable<TimeSpan> WillDisconnectCountdownStream(TimeSpan interval, IScheduler scheduler)
        {
            // With a 15-second interval, ticks 0 to 4 give 60, 45, 30, 15 and 0 seconds, and
            // Math.Max keeps every later tick at 0.
            return OverLimitStream(scheduler).SwitchMap(overLimit => overLimit
                ? Observable.Timer(TimeSpan.Zero, interval, scheduler)
                    .Select(i => TimeSpan.FromTicks(Math.Max(0, Limit.Ticks - interval.Ticks * i)))
                : Observable.Return(TimeSpan.Zero));
        }

        public IObservable<Unit> Guard(IScheduler scheduler)
        {
            // When the timer fires, the current list is read once; Take(1) gets it at once because
            // the BehaviorSubject behind it replays the latest list, and sessions after the first
            // are stopped.
            return OverLimitStream(scheduler)
                .SwitchMap(overLimit => overLimit ? Observable.Timer(Limit, scheduler) : Observable.Empty<long>())
                .SelectMany(_ => _sessions.SessionsStream(scheduler).Take(1))
                .Select(sessions => sessions.Skip(1).ToList())
                .Do(extraSessions => extraSessions.ForEach(_sessions.Stop))
                .Select(_ => Unit.Default);
        }

        private IObservable<bool> OverLimitStream(IScheduler scheduler)
        {
            // DistinctUntilChanged drops repeats, so a new list that leaves the state the same
            // does not restart the timers.
            return _sessions.SessionsStream(scheduler)
                .CombineLatest(_premiumManager.IsPremiumStream(), (sessions, isPremium) => sessions.Count > 1 && !isPremium)
                .DistinctUntilChanged();
        }
    }
}
