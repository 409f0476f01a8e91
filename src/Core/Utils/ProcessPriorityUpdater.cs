/*
 * Sets the current process to high priority while the returned stream is subscribed, and restores
 * the earlier class on dispose. The stream never emits anything.
 */
using System;
using System.Diagnostics;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;

namespace AudioConnect.Utils
{
    public class ProcessPriorityUpdater
    {
        public IObservable<Unit> Start(IScheduler scheduler)
        {
            return Observable.Create<Unit>(_ =>
            {
                var process = Process.GetCurrentProcess();
                var previous = process.PriorityClass;
                process.PriorityClass = ProcessPriorityClass.High;
                return Disposable.Create(() => process.PriorityClass = previous);
            }).SubscribeOn(scheduler);
        }
    }
}
