/*
 * Sends each value only to those subscribed at that moment, with no replay, and Synchronize
 * serializes posts from several threads.
 */
using System;
using System.Reactive.Subjects;

namespace AudioConnect.Rx
{
    public class RxBus<T>
    {
        private readonly ISubject<T> _subject = Subject.Synchronize(new Subject<T>());

        public void Post(T value) => _subject.OnNext(value);

        public IObservable<T> Stream() => _subject;
    }
}
