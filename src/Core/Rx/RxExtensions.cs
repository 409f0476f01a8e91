/*
 * Small Rx helpers used across the app.
 */
using System;
using System.Reactive.Disposables;
using System.Reactive.Linq;

namespace AudioConnect.Rx
{
    public static class RxExtensions
    {
        public static IObservable<T> SubscribeOnIoObserveOnMain<T>(this IObservable<T> source, ISchedulers schedulers)
        {
            // Subscribing, and so the source's setup work, happens on the pool, while values are
            // delivered on the UI thread.
            return source.SubscribeOn(schedulers.Io()).ObserveOn(schedulers.MainThread());
        }

        public static IObservable<TResult> SwitchMap<T, TResult>(this IObservable<T> source, Func<T, IObservable<TResult>> selector)
        {
            // Each new source value drops the previous inner stream, so only the latest inner
            // stream's values get through.
            return source.Select(selector).Switch();
        }

        public static IObservable<T> DoOnError<T>(this IObservable<T> source, Action<Exception> onError)
        {
            // Only watches errors; the error still reaches the subscriber afterwards.
            return source.Do(_ => { }, onError);
        }

        public static IObservable<T> DelayedRetry<T>(this IObservable<T> source, TimeSpan delay)
        {
            // After each error it waits for the delay and subscribes again, with no limit, so the
            // errors never reach the subscriber.
            return source.RetryWhen(errors => errors.Delay(delay));
        }

        public static IDisposable AddTo(this IDisposable disposable, CompositeDisposable disposables)
        {
            // Returns the same disposable, so the call can close a Subscribe chain.
            disposables.Add(disposable);
            return disposable;
        }
    }
}
