/*
 * Announces the server on the network: StartBroadcast serializes the config to UTF-8 JSON and
 * sends it as one UDP datagram to the target at once and then every second. The UDP client is made
 * per subscription and disposed when it ends, so sending lasts exactly as long as the subscription
 * does. MachineInfoProvider separately reports the machine name and OS version.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Reactive;
using System.Reactive.Linq;
using System.Text;
using Newtonsoft.Json;

namespace AudioConnect.Network
{
    public class ServerConfig
    {
        public string Name { get; set; }
        public string OperatingSystem { get; set; }
        public string Version { get; set; }
    }

    public interface IServerBroadcaster
    {
        IObservable<Unit> StartBroadcast(ServerConfig config);
    }

    public class ServerBroadcaster : IServerBroadcaster
    {
        private readonly IPEndPoint _target;

        public ServerBroadcaster(IPEndPoint target)
        {
            _target = target ?? throw new ArgumentNullException(nameof(target));
        }

        public IObservable<Unit> StartBroadcast(ServerConfig config)
        {
            // Serialized once per call, so later changes to the config object are not sent.
            var datagram = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(config));
            // EnableBroadcast allows sending to a broadcast address, and an exception from Send
            // ends the stream with that error.
            return Observable.Using(() => new UdpClient { EnableBroadcast = true }, udp => Observable
                .Timer(TimeSpan.Zero, TimeSpan.FromSeconds(1))
                .Select(_ => udp.Send(datagram, datagram.Length, _target))
                .Select(_ => Unit.Default));
        }
    }

    public class MachineInfo
    {
        public string Name { get; set; }
        public string OperatingSystem { get; set; }
    }

    public class MachineInfoProvider
    {
        public IObservable<MachineInfo> GetInfo()
        {
            // Emits the values read at call time, once, and then completes.
            return Observable.Return(new MachineInfo
            {
                Name = Environment.MachineName,
                OperatingSystem = Environment.OSVersion.ToString()
            });
        }
    }
}
