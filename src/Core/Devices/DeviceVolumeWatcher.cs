using System;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using AudioConnect.Rx;
using AudioConnect.Sessions;

namespace AudioConnect.Devices.Volume
{
    /// <summary>
    /// Loopback audio is taken before the PC's volume is applied, so each session is scaled by its
    /// device's volume here.
    /// </summary>
    public class DeviceVolumeWatcher
    {
        private readonly SessionManagement _sessions;

        public DeviceVolumeWatcher(SessionManagement sessions)
        {
            _sessions = sessions ?? throw new ArgumentNullException(nameof(sessions));
        }

        public IObservable<Unit> Watch()
        {
            return _sessions.SessionsStream(Scheduler.Immediate)
                .SwitchMap(sessions => sessions
                    .Where(t => t.Config.Device != null)
                    .Select(t => t.Config.Device.VolumeStream().Do(volume => t.Volume = volume))
                    .Merge())
                .Select(_ => Unit.Default);
        }
    }
}
