/*
 * Shows the current sessions and a countdown before a multi-session disconnect. The page can also
 * navigate to firewall settings. OnChildInitialize combines the session stream with the guard's
 * countdown stream, sampled at 200 ms, into one State. Each State is rendered on the main thread.
 * Render sets the idle flag and the countdown text, then merges the session list by identity. New
 * sessions get a SessionVM from the factory, and sessions that are gone lose theirs. Each
 * SessionVM is tracked in _disposables for as long as it is shown.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows.Input;
using AudioConnect.Common;
using AudioConnect.Guards;
using AudioConnect.Rx;
using AudioConnect.Sessions;
using AudioConnect.Utils;
using AudioConnect.Views.Common;
using AudioConnect.Views.Network.Firewall;
using Caliburn.Micro;
using ViewLibrary.ViewModel;

namespace AudioConnect.Views.Main
{
    public class StatusVM : PropertyChangedBase, IChildScreen
    {
        private readonly SessionManagement _sessions;
        private readonly SessionVMFactory _factory;
        private readonly MultiSessionGuard _multiSessionGuard;
        private readonly IPageNavigator _navigator;
        private readonly ISchedulers _schedulers;
        /// <summary>
        /// Holds the render subscription and every SessionVM that is currently shown. Removing a
        /// SessionVM from it also disposes that SessionVM.
        /// </summary>
        private readonly CompositeDisposable _disposables = new CompositeDisposable();
        
        public ObservableCollection<SessionVM> Sessions { get; } = new ObservableCollection<SessionVM>();
        public ObservableValue<bool> IsIdle { get; } = new ObservableValue<bool>();
        public ObservableValue<bool> ShouldShowCountDown { get; } = new ObservableValue<bool>();
        public ObservableValue<string> CountDownValue { get; } = new ObservableValue<string>();

        public StatusVM(
            SessionManagement sessions,
            SessionVMFactory factory,
            MultiSessionGuard multiSessionGuard,
            IPageNavigator navigator,
            ISchedulers schedulers)
        {
            _sessions = sessions ?? throw new ArgumentNullException(nameof(sessions));
            _factory = factory ?? throw new ArgumentNullException(nameof(factory));
            _multiSessionGuard = multiSessionGuard ?? throw new ArgumentNullException(nameof(multiSessionGuard));
            _navigator = navigator ?? throw new ArgumentNullException(nameof(navigator));
            _schedulers = schedulers ?? throw new ArgumentNullException(nameof(schedulers));
            GoToFirewallSettingsCommand = new DelegateCommand(GoToFirewallSettings);
        }
        public ICommand GoToFirewallSettingsCommand { get; }
        
        public IDisposable OnChildInitialize()
        {
            var interval = TimeSpan.FromMilliseconds(200);
            // CombineLatest emits nothing until both the session stream and the countdown stream
            // have produced a value. After that, a change in either one re-renders with the latest
            // value of the other. The subscription is both returned and kept in _disposables, so
            // disposing either one ends it.
            return _sessions.SessionsStream(_schedulers.Io())
                .CombineLatest
                (
                    _multiSessionGuard.WillDisconnectCountdownStream(interval, _schedulers.Io()),
                    (sessions, countDown) => new State
                    {
                        Sessions = sessions,
                        DisconnectCountDown = countDown
                    }
                )
                .ObserveOn(_schedulers.MainThread())
                .Subscribe(Render)
                .AddTo(_disposables);
        }

        public IDisposable OnChildActivation()
        {
            return Disposable.Empty;
        }

        private void Render(State state)
        {
            IsIdle.Value = state.Sessions.IsEmpty();
            // Any positive countdown shows the counter; zero hides it.
            ShouldShowCountDown.Value = state.DisconnectCountDown > TimeSpan.Zero;
            // Partial seconds round up, so 2.3 s displays "3" and 0.2 s displays "1". The counter
            // reaches "0" only when the countdown is zero and already hidden.
            CountDownValue.Value = Math.Ceiling(state.DisconnectCountDown.TotalSeconds).ToString("0");
            MergeSessions(state.Sessions);
        }
        
        private void MergeSessions(IReadOnlyCollection<Session> sessions)
        {
            // Sessions are matched by Contains, meaning Session equality, against a snapshot taken
            // before the collection changes. Example: shown {A, B} and incoming {B, C} create a
            // view model for C, remove A's, and keep B's unchanged.
            var currentSessions = Sessions.Select(t => t.Session).ToList();
            var newSessions = sessions
                .Where(newOrOldSession => !currentSessions.Contains(newOrOldSession))
                .Select(t => _factory.Create(t))
                .ToList();
            var oldSessions = Sessions
                .Where(t => !sessions.Contains(t.Session))
                .ToList();
            
            // New items are added before old ones are removed, so for a moment the list holds
            // both.
            Sessions.AddRange(newSessions);
            Sessions.RemoveRange(oldSessions);

            foreach (var session in newSessions)
            {
                _disposables.Add(session);
            }
            
            foreach (var session in oldSessions)
            {
                // CompositeDisposable.Remove disposes the removed SessionVM, so a session that
                // leaves the list also releases its view model.
                _disposables.Remove(session);
            }
        }

        public void GoToFirewallSettings()
        {
            Analytics.SendEvent("settings", "clicked_on_firewall");
            _navigator.NavigateTo<ApplicationFirewallPageVM>();
        }

        private class State
        {
            /// <summary>
            /// Snapshot of the two combined streams for one render pass.
            /// </summary>
            public IReadOnlyCollection<Session> Sessions { get; set; }
            public TimeSpan DisconnectCountDown { get; set; }
        }
    }
}
