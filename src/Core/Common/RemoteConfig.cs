/*
 * Downloads JSON from a URL and turns it into a T, with a caller-given default used when that
 * fails.
 */
using System;
using System.Net;
using System.Reactive.Linq;
using Newtonsoft.Json;

namespace AudioConnect.Common
{
    public interface IRemoteConfig<T>
    {
        IObservable<T> Get(T defaultValue);
    }

    public class RemoteConfig<T> : IRemoteConfig<T>
    {
        private readonly Uri _url;

        public RemoteConfig(Uri url)
        {
            _url = url ?? throw new ArgumentNullException(nameof(url));
        }

        public IObservable<T> Get(T defaultValue)
        {
            // Observable.Start runs the download as soon as Get is called and replays its single
            // result to each subscriber; any web or JSON exception becomes the default value
            // instead of an error.
            return Observable.Start(() => JsonConvert.DeserializeObject<T>(new WebClient().DownloadString(_url)))
                .Catch(Observable.Return(defaultValue));
        }
    }
}
