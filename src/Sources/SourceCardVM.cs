/*
 * Shows the audio sources and the selected one, and keeps them in step with the selection store
 * both ways: a pick made in the view goes to the store, and each snapshot from the store refills
 * the list and sets the selection. _selectedDevice changes only when the store publishes, so the
 * store stays the one source of the current choice.
 */
using System;
using System.Collections.ObjectModel;
using AudioConnect.Devices;
using AudioConnect.Rx;
using AudioConnect.Utils;
using AudioConnect.Views.Common;

namespace AudioConnect.Views.Sources
{
    public class SourceCardVM : ChildScreenBase
    {
        private readonly SourceSelectionStore _store;
        private readonly ISchedulers _schedulers;
        private SourceDevice _selectedDevice;

        public SourceCardVM(SourceSelectionStore store, ISchedulers schedulers)
        {
            _store = store ?? throw new ArgumentNullException(nameof(store));
            _schedulers = schedulers ?? throw new ArgumentNullException(nameof(schedulers));
        }

        public ObservableCollection<SourceDevice> Devices { get; } = new ObservableCollection<SourceDevice>();

        public SourceDevice SelectedDevice
        {
            get => _selectedDevice;
            set
            {
                // null while the list is refilled
                if (value != null && value != _selectedDevice)
                {
                    // A value equal to the current one is ignored, so setting the same device
                    // again publishes nothing.
                    _store.Select(value);
                }
            }
        }

        public override IDisposable OnChildInitialize()
        {
            // The BehaviorSubject replays the current snapshot, so the card fills as soon as it is
            // initialized, and values are handled on the UI thread because they change bound
            // collections.
            return _store.SelectionStream()
                .SubscribeOnIoObserveOnMain(_schedulers)
                .Subscribe(selection =>
                {
                    // The list is refilled before the selection is raised, so the selected device
                    // is already among the items when the view looks for it.
                    Devices.Set(selection.Devices);
                    Set(ref _selectedDevice, selection.SelectedDevice, nameof(SelectedDevice));
                });
        }
    }
}
