/*
 * Shows each dispatched exception's message in a list: on initialization it subscribes to the
 * dispatcher and adds messages on the UI thread, and disposing the returned subscription stops it.
 */
using System;
using System.Collections.ObjectModel;
using System.Reactive.Linq;
using AudioConnect.Errors;
using AudioConnect.Rx;
using AudioConnect.Views.Common;

namespace AudioConnect.Views.Errors
{
    public class ErrorsVM : ChildScreenBase
    {
        private readonly ExceptionDispatcher _dispatcher;
        private readonly ISchedulers _schedulers;

        public ErrorsVM(ExceptionDispatcher dispatcher, ISchedulers schedulers)
        {
            _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
            _schedulers = schedulers ?? throw new ArgumentNullException(nameof(schedulers));
        }

        public ObservableCollection<string> Errors { get; } = new ObservableCollection<string>();

        public override IDisposable OnChildInitialize()
        {
            // Exceptions posted before initialization are never shown, because the bus keeps
            // nothing. ObserveOn is needed because Dispatch can be called from any thread while
            // Errors is bound to the view.
            return _dispatcher.Stream()
                .ObserveOn(_schedulers.MainThread())
                .Subscribe(ex => Errors.Add(ex.Message));
        }
    }
}
