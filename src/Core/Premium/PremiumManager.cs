/*
 * Tracks whether premium is on, starting as false and replaying the current value to every
 * subscriber.
 */
using System;
using System.Reactive.Subjects;
using AudioConnect.Network.Config;

namespace AudioConnect.Premium
{
    public class PremiumManager
    {
        private readonly BehaviorSubject<bool> _isPremium = new BehaviorSubject<bool>(false);

        public void Read(ClientConfig config)
        {
            // Only a true flag changes anything: null or false never turns premium off, so once
            // any client reports premium it stays on.
            if (config?.IsPremium == true)
            {
                _isPremium.OnNext(true);
            }
        }

        public IObservable<bool> IsPremiumStream() => _isPremium;
    }
}
