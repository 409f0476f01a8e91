/*
 * Drives the main page. It starts a client-listener pipeline that turns each successful listener
 * result into a session, and it broadcasts this machine's server config. It also starts a set of
 * background watchers. The broadcast subscription goes in the base class's CloseDisposables. Every
 * other subscription goes in _stoppedDisposables, which Stop disposes when the page is deactivated
 * with close. Listener results flow through: machine info, then ServerConfig, then Listen, then a
 * filter that drops failures, then a premium check, then a SessionConfig with the currently
 * selected device, and finally SessionManagement.StartOrReplace on the main thread. _isStopping is
 * set by Stop so that errors raised during shutdown are not reported.
 */
using System;
using System.Collections.Generic;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using AudioConnect.Errors;
using AudioConnect.Guards;
using AudioConnect.Network;
using AudioConnect.Network.Config;
using AudioConnect.Network.HeartBeat;
using AudioConnect.Network.Listener;
using AudioConnect.Premium;
using AudioConnect.Rx;
using AudioConnect.Sessions;
using AudioConnect.Utils;
using AudioConnect.Views.Common;
using AudioConnect.Views.Errors;
using AudioConnect.Views.Links;
using AudioConnect.Views.Network;
using AudioConnect.Views.Settings;
using AudioConnect.Views.Sources;
using AudioConnect.Views.Updates;
using ViewLibrary.ViewModel;

namespace AudioConnect.Views.Main
{
    public class MainVM : ScreenBase, IPage
    {
        private readonly IServerBroadcaster _broadcaster;
        private readonly SessionManagement _sessions;
        private readonly PremiumManager _premiumManager;
        private readonly RxBus<SessionHeartbeat> _heartbeats;
        private readonly Devices.Volume.DeviceVolumeWatcher _volumeWatcher;
        private readonly IClientListener _clientListener;
        private readonly MultiSessionGuard _multiSessionGuard;
        private readonly ProcessPriorityUpdater _priorityUpdater;
        private readonly MachineInfoProvider _machineInfoProvider;
        private readonly Devices.SourceSelectionStore _deviceSelectionStore;
        private readonly ExceptionDispatcher _exceptionDispatcher;
        private readonly ISchedulers _schedulers;
        /// <summary>
        /// Holds the subscriptions that Stop ends. Start swaps in a fresh instance, so anything
        /// added before Start runs is not in the one Stop disposes.
        /// </summary>
        private CompositeDisposable _stoppedDisposables = new CompositeDisposable();
        /// <summary>
        /// Set once by Stop and checked by OnError, so that errors caused by tearing down sessions
        /// and the listener are not dispatched or sent to analytics.
        /// </summary>
        private bool _isStopping;
        public MainVM(SessionManagement sessions,
            PremiumManager premiumManager,
            RxBus<SessionHeartbeat> heartbeats,
            Devices.Volume.DeviceVolumeWatcher volumeWatcher,
            IServerBroadcaster broadcaster,
            IClientListener clientListener,
            MultiSessionGuard multiSessionGuard,
            ProcessPriorityUpdater priorityUpdater,
            MachineInfoProvider machineInfoProvider,
            Devices.SourceSelectionStore deviceSelectionStore,
            ExceptionDispatcher exceptionDispatcher,
            NetworkInfoCardVM networkInfo,
            SourceCardVM sourceCard,
            StatusVM status,
            ErrorsVM errors,
            UpdateCardVM updateCard,
            SettingsVM settings,
            LinksVM links,
            FooterVM footer,
            ISchedulers schedulers)
        {
            _sessions = sessions ?? throw new ArgumentNullException(nameof(sessions));
            _premiumManager = premiumManager ?? throw new ArgumentNullException(nameof(premiumManager));
            _heartbeats = heartbeats ?? throw new ArgumentNullException(nameof(heartbeats));
            _volumeWatcher = volumeWatcher ?? throw new ArgumentNullException(nameof(volumeWatcher));
            _clientListener = clientListener ?? throw new ArgumentNullException(nameof(clientListener));
            _multiSessionGuard = multiSessionGuard ?? throw new ArgumentNullException(nameof(multiSessionGuard));
            _priorityUpdater = priorityUpdater ?? throw new ArgumentNullException(nameof(priorityUpdater));
            _broadcaster = broadcaster ?? throw new ArgumentNullException(nameof(broadcaster));
            _machineInfoProvider = machineInfoProvider ?? throw new ArgumentNullException(nameof(machineInfoProvider));
            _deviceSelectionStore =
                deviceSelectionStore ?? throw new ArgumentNullException(nameof(deviceSelectionStore));
            _exceptionDispatcher = exceptionDispatcher ?? throw new ArgumentNullException(nameof(exceptionDispatcher));
            _schedulers = schedulers ?? throw new ArgumentNullException(nameof(schedulers));
            NetworkInfo = networkInfo ?? throw new ArgumentNullException(nameof(networkInfo));
            SourceCard = sourceCard ?? throw new ArgumentNullException(nameof(sourceCard));
            Status = status ?? throw new ArgumentNullException(nameof(status));
            Errors = errors ?? throw new ArgumentNullException(nameof(errors));
            UpdateCard = updateCard ?? throw new ArgumentNullException(nameof(updateCard));
            Settings = settings ?? throw new ArgumentNullException(nameof(settings));
            Links = links ?? throw new ArgumentNullException(nameof(links));
            Footer = footer ?? throw new ArgumentNullException(nameof(footer));
        }
        public NetworkInfoCardVM NetworkInfo { get; }
        public SourceCardVM SourceCard { get; }
        public StatusVM Status { get; }
        public ErrorsVM Errors { get; }
        public UpdateCardVM UpdateCard { get; }
        public SettingsVM Settings { get; }
        public LinksVM Links { get; }
        public FooterVM Footer { get; }
        public string PageName => "MAIN";

        /// <summary>
        /// Order matters: Start replaces _stoppedDisposables, so it runs before the watchers add
        /// to it, and Stop disposes their subscriptions.
        /// </summary>
        protected override void OnInitialize()
        {
            base.OnInitialize();
            Start();
            // The broadcast goes into CloseDisposables rather than _stoppedDisposables, so Stop
            // does not end it.
            StartBroadcasting();
            WatchHeartbeats();
            WatchVolumeDevices();
            GuardMultiSessions();
            UpdateProcessPriority();
            RestartSessionsOnDeviceSelectionChange();
        }

        /// <summary>
        /// Order of this sequence is the order in which the base class receives the child screens.
        /// </summary>
        protected override IEnumerable<IChildScreen> GetChildren()
        {
            yield return NetworkInfo;
            yield return SourceCard;
            yield return Status;
            yield return UpdateCard;
            yield return Settings;
            yield return Errors;
            yield return Links;
            yield return Footer;
        }

        private void StartBroadcasting()
        {
            // SwitchMap receives each ServerConfig emitted by machine info and passes it to
            // StartBroadcast. Errors are sent to analytics first, then DelayedRetry is given a 500
            // ms delay. The chain is subscribed on the IO scheduler.
            CreateServerConfig()
                .SwitchMap(t => _broadcaster
                    .StartBroadcast(t))
                .DoOnError(ex =>
                {
                    Analytics.SendEvent("broadcast", "broadcasting_error", ex.Message);
                    Analytics.SendException(ex);
                })
                .DelayedRetry(TimeSpan.FromMilliseconds(500))
                .SubscribeOn(_schedulers.Io())
                .Subscribe()
                .AddTo(CloseDisposables);
        }
        
        protected override void OnDeactivate(bool close)
        {
            base.OnDeactivate(close);
            // Only a closing deactivation stops sessions and the listener; a plain deactivation
            // leaves everything running.
            if (close)
            {
                Stop();
            }
        }

        private void Stop()
        {
            // The flag is raised before anything is torn down, so errors that arrive while
            // sessions and the listener stop are ignored by OnError. The subscriptions are
            // disposed last.
            _isStopping = true;
            _sessions.StopAll();
            _clientListener.Stop();
            _stoppedDisposables.Dispose();
        }

        private IObservable<ServerConfig> CreateServerConfig()
        {
            // One ServerConfig is produced for each machine info value. Name and operating system
            // come from that value; the version comes from the app itself.
            return _machineInfoProvider.GetInfo().Select(t => new ServerConfig
            {
                Name = t.Name,
                OperatingSystem = t.OperatingSystem,
                Version = AppUtils.GetSemVer()
            });
        }
        
        private void Start()
        {  
            // The new CompositeDisposable must exist before the watchers in OnInitialize add to
            // it, which is why Start runs first.
            _stoppedDisposables = new CompositeDisposable();
            
            // SelectMany starts a Listen for every ServerConfig and merges their results. Failed
            // results are removed by SelectSuccess, so only successes reach the premium check and
            // session creation. StartOrReplace runs on the main thread. An error reaching
            // Subscribe ends this whole pipeline under Rx rules and goes to OnError.
            CreateServerConfig()
                .SelectMany(config => _clientListener.Listen(config))
                .SelectMany(SelectSuccess)
                .Do(t => UnlockPremiumIfPossible(t.NetworkConfig))
                .SelectMany(CreateSessionConfig)
                .SubscribeOnIoObserveOnMain(_schedulers)
                .Subscribe(StartOrReplace, OnError)
                .AddTo(_stoppedDisposables);
        }

        private void UnlockPremiumIfPossible(ClientNetworkConfig config)
        {
            // Reads the client's network config for every accepted client, before its session is
            // started.
            _premiumManager.Read(config.Config);
        }

        private IObservable<SessionConfig> CreateSessionConfig(ClientListenerResult result)
        {
            // Looks up the selected device once per client. When there is none, the SessionConfig
            // is built without a device; otherwise the device's RealDevice is used.
            return GetSelectedDeviceOrNull().Select(deviceOrNull => deviceOrNull == null
                ? new SessionConfig(result.NetworkConfig, result.Client)
                : new SessionConfig(result.NetworkConfig, deviceOrNull.RealDevice, result.Client));
        }


        private IObservable<ClientListenerResult> SelectSuccess(ClientListenerResult result)
        {
            // A listener failure is dispatched and logged, then turned into an empty sequence. The
            // result is dropped without an error that would end the Start pipeline, so later
            // clients are still handled.
            var ex = result.Exception;
            if (ex != null)
            {
                _exceptionDispatcher.Dispatch(ex);
                Analytics.SendException(ex);
                return Observable.Empty<ClientListenerResult>();
            }

            return Observable.Return(result);
        }

        private void StartOrReplace(SessionConfig config)
        {
            _sessions.StartOrReplace(config);
        }

        private void RestartSessionsOnDeviceSelectionChange()
        {
            // Maps each selection to its device Id, with "" for no selection, and drops repeats.
            // Skip(1) ignores the value present at subscription, so only real changes stop
            // sessions. Example: the emissions A, A, B become A, B after DistinctUntilChanged,
            // then B after Skip(1), so StopAll runs once.
            _deviceSelectionStore.SelectionStream()
                .Select(t => t.SelectedDevice?.Id ?? "")
                .DistinctUntilChanged()
                .Skip(1)
                .Subscribe(_ => _sessions.StopAll())
                .AddTo(_stoppedDisposables);
        }

        private void GuardMultiSessions()
        {
            // The guard runs on the IO scheduler. Its output is not used here; the subscription
            // only keeps it alive until Stop.
            _multiSessionGuard.Guard(_schedulers.Io())
                .Subscribe()
                .AddTo(_stoppedDisposables);
        }

        private void WatchHeartbeats()
        {
            // Heartbeats are handled on the main thread, so Stop calls on SessionManagement happen
            // there as well.
            _stoppedDisposables.Add
            (
                _heartbeats.Stream()
                    .ObserveOn(_schedulers.MainThread())
                    .Subscribe(OnHeartbeat)
            );
        }

        private void OnHeartbeat(SessionHeartbeat heartbeat)
        {
            // None is ignored. The three remaining known statuses each stop the heartbeat's
            // session and differ only in their analytics label. Any other value throws.
            switch (heartbeat.Status)
            {
                case HeartBeatStatus.None:
                    break;
                case HeartBeatStatus.TimedOut:
                    Analytics.SendEvent("heartbeat", "timed out");
                    _sessions.Stop(heartbeat.Session);
                    break;
                case HeartBeatStatus.StopRequested:
                    Analytics.SendEvent("heartbeat", "stop requested");
                    _sessions.Stop(heartbeat.Session);
                    break;
                case HeartBeatStatus.IsReconnecting:
                    Analytics.SendEvent("heartbeat", "reconnecting");
                    _sessions.Stop(heartbeat.Session);
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        private void WatchVolumeDevices()
        {
            // Session counts are reduced to "has sessions", and only changes pass through.
            // SwitchMap gets the volume watcher while at least one session exists and an empty
            // sequence when none does. Example: counts 0, 1, 2, 0 give false, true, false, so
            // Watch is requested once.
            _stoppedDisposables.Add(_sessions.SessionsStream(_schedulers.Io())
                .Select(t => t.Count > 0)
                .DistinctUntilChanged()
                .SwitchMap(hasSessions => hasSessions ? _volumeWatcher.Watch() : Observable.Empty<Unit>())
                .Subscribe());
        }

        private void UpdateProcessPriority()
        {
            _priorityUpdater.Start(_schedulers.Io())
                .Subscribe()
                .AddTo(_stoppedDisposables);
        }

        private IObservable<Devices.SourceDevice> GetSelectedDeviceOrNull()
        {
            // Take(1) reads only the current selection and then completes. NoDeviceAvailable
            // yields null even if SelectedDevice is set, and CreateSessionConfig treats null as
            // "no device".
            return _deviceSelectionStore.SelectionStream()
                .Take(1)
                .SelectMany(result => result.NoDeviceAvailable
                    ? Observable.Return<Devices.SourceDevice>(null)
                    : Observable.Return(result.SelectedDevice));
        }

        private void OnError(Exception ex)
        {
            // Errors during Stop are expected as the listener and sessions shut down, so they are
            // swallowed; at any other time they are dispatched and logged.
            if (_isStopping) return;
            _exceptionDispatcher.Dispatch(ex);
            Analytics.SendException(ex);
        }
    }
}
