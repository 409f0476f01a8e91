/*
 * Keeps the list of audio sources and the selected one as a snapshot in a BehaviorSubject, so
 * every new subscriber gets the current selection at once. Select publishes a new snapshot that
 * reuses the same device list, and SourceDevice takes its id and name from the wrapped
 * AudioDevice.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Subjects;

namespace AudioConnect.Devices
{
    public class SourceDevice
    {
        public SourceDevice(AudioDevice realDevice)
        {
            RealDevice = realDevice ?? throw new ArgumentNullException(nameof(realDevice));
        }

        public string Id => RealDevice.Id;
        public string Name => RealDevice.Name;
        public AudioDevice RealDevice { get; }
    }

    public class SourceSelection
    {
        public IReadOnlyList<SourceDevice> Devices { get; set; }
        public SourceDevice SelectedDevice { get; set; }
        /// <summary>
        /// FirstOrDefault in the constructor leaves this null for an empty device list, and that is
        /// how no available device is shown.
        /// </summary>
        public bool NoDeviceAvailable => SelectedDevice == null;
    }

    public class SourceSelectionStore
    {
        private readonly BehaviorSubject<SourceSelection> _selection;

        public SourceSelectionStore(IReadOnlyList<SourceDevice> devices)
        {
            if (devices == null) throw new ArgumentNullException(nameof(devices));
            _selection = new BehaviorSubject<SourceSelection>(new SourceSelection { Devices = devices, SelectedDevice = devices.FirstOrDefault() });
        }

        public IObservable<SourceSelection> SelectionStream() => _selection;

        public void Select(SourceDevice device)
        {
            // Whatever device is passed, including null, becomes the selection, and subscribers
            // get the new snapshot on the calling thread.
            _selection.OnNext(new SourceSelection { Devices = _selection.Value.Devices, SelectedDevice = device });
        }
    }
}
