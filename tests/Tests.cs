/*
 * Exercises the network, session and status code over real loopback sockets. NetworkTests checks
 * the UDP broadcast of the server config and the TCP handshake of the client listener.
 * SessionTests builds sessions from connected socket pairs made by Loopback, then checks audio
 * flow, replacement, heartbeat statuses and volume. StatusTests passes itself as ISchedulers, so a
 * TestScheduler's virtual time drives the countdown and removal of extra sessions.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Text;
using AudioConnect.Common;
using AudioConnect.Devices;
using AudioConnect.Devices.Volume;
using AudioConnect.Guards;
using AudioConnect.Links;
using AudioConnect.Network;
using AudioConnect.Network.Config;
using AudioConnect.Network.HeartBeat;
using AudioConnect.Network.Listener;
using AudioConnect.Premium;
using AudioConnect.Rx;
using AudioConnect.Sessions;
using AudioConnect.Views.Main;
using AudioConnect.Views.Network.Firewall;
using AudioConnect.Views.Shell;
using Microsoft.Reactive.Testing;
using Newtonsoft.Json;
using Xunit;

namespace AudioConnect.Tests
{
    public class NetworkTests
    {
        /// <summary>
        /// Only Name is checked, so "pc" is what each network test expects to come back.
        /// </summary>
        private static readonly ServerConfig Config = new ServerConfig { Name = "pc" };

        [Fact]
        public void BroadcastReachesReceiver()
        {
            // Port 0 lets the OS pick a free loopback port, and the broadcaster is aimed at it;
            // leaving the using block disposes the subscription.
            using (var receiver = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            using (new ServerBroadcaster((IPEndPoint)receiver.Client.LocalEndPoint).StartBroadcast(Config).Subscribe())
            {
                // Makes Receive throw after 5000 ms instead of hanging when no datagram arrives.
                receiver.Client.ReceiveTimeout = 5000;
                IPEndPoint from = null;
                var datagram = Encoding.UTF8.GetString(receiver.Receive(ref from));
                Assert.Equal("pc", JsonConvert.DeserializeObject<ServerConfig>(datagram).Name);
            }
        }

        [Fact]
        public void ListenerReportsBadHandshakeAndHandsOnGoodClient()
        {
            var port = Loopback.FreePort();
            var listener = new ClientListener(port);
            // Replay is connected before any client dials in, so results emitted before Take
            // subscribes are kept.
            var results = listener.Listen(Config).Replay();
            results.Connect();

            // The invalid reply must yield a result with Exception set, and the next call shows
            // the listener still accepts clients afterwards.
            Connect(port, "not json");
            Assert.Equal("pc", Connect(port, "{\"Id\":\"phone\",\"Config\":{\"IsPremium\":true}}"));
            // Take(2) keeps arrival order: the bad handshake first, then the good one.
            var received = results.Take(2).ToArray().Timeout(TimeSpan.FromSeconds(5)).Wait();
            Assert.NotNull(received[0].Exception);
            Assert.True(received[1].NetworkConfig.Config.IsPremium);

            listener.Stop();
            // Count only returns once the stream completes, so this checks that Stop ends Listen
            // within 5 seconds.
            results.Count().Timeout(TimeSpan.FromSeconds(5)).Wait();
        }

        private static string Connect(int port, string reply)
        {
            // The order matters: the server writes its config first as a BinaryWriter
            // length-prefixed string, and only then does the client answer.
            var stream = new TcpClient("127.0.0.1", port).GetStream();
            var server = JsonConvert.DeserializeObject<ServerConfig>(new BinaryReader(stream).ReadString());
            new BinaryWriter(stream).Write(reply);
            return server.Name;
        }
    }

    public class SessionTests
    {
        /// <summary>
        /// The same bus is given to SessionManagement, so tests can watch the heartbeats it
        /// publishes.
        /// </summary>
        private readonly RxBus<SessionHeartbeat> _heartbeats = new RxBus<SessionHeartbeat>();
        private readonly SessionManagement _sessions;

        public SessionTests()
        {
            _sessions = new SessionManagement(_heartbeats);
        }

        [Fact]
        public void SessionStreamsAudioUntilItsClientReconnects()
        {
            _sessions.StartOrReplace(Loopback.Session("phone", AudioDevice.All()[0], out var client));
            client.ReceiveTimeout = 5000;
            var buffer = new byte[65536];
            // With the 5000 ms timeout, Read throws rather than blocks if no audio bytes arrive.
            Assert.True(client.GetStream().Read(buffer, 0, buffer.Length) > 0);

            var second = Loopback.Session("phone", AudioDevice.All()[0], out _);
            // The same client id "phone" makes StartOrReplace swap sessions; Single asserts that
            // only the new one remains.
            _sessions.StartOrReplace(second);
            Assert.Same(second, Loopback.Current(_sessions).Single().Config);
            // Draining until Read returns 0 proves the replaced session closed its socket; if it
            // stays open, the timeout makes Read throw.
            while (client.GetStream().Read(buffer, 0, buffer.Length) > 0)
            {
            }

            _sessions.StopAll();
            Assert.Empty(Loopback.Current(_sessions));
        }

        [Theory]
        [InlineData("stop", HeartBeatStatus.StopRequested)]
        [InlineData("reconnecting", HeartBeatStatus.IsReconnecting)]
        [InlineData("hello", HeartBeatStatus.None)]
        [InlineData(null, HeartBeatStatus.TimedOut)]
        public void HeartbeatBecomesStatusOfItsSession(string heartbeat, HeartBeatStatus expected)
        {
            // Connected before the session starts, so the first heartbeat cannot be missed.
            var received = _heartbeats.Stream().Replay();
            received.Connect();
            _sessions.StartOrReplace(Loopback.Session("phone", null, out var client));
            // The null case writes nothing, so the only expected status is TimedOut, which must
            // arrive within the 10 second wait.
            if (heartbeat != null)
            {
                new BinaryWriter(client.GetStream()).Write(heartbeat);
            }

            var first = received.FirstAsync().Timeout(TimeSpan.FromSeconds(10)).Wait();
            Assert.Equal(expected, first.Status);
            Assert.Same(Loopback.Current(_sessions).Single(), first.Session);
        }

        [Fact]
        public void SessionFollowsItsDeviceVolume()
        {
            var device = AudioDevice.All()[1];
            _sessions.StartOrReplace(Loopback.Session("phone", device, out _));
            using (new DeviceVolumeWatcher(_sessions).Watch().Subscribe())
            {
                // The assertion follows right away, so the new volume has to reach the session
                // while Volume is being set.
                device.Volume = 0.5f;
                Assert.Equal(0.5f, Loopback.Current(_sessions).Single().Volume);
            }
            // Devices are static and shared between tests, so the volume is put back to 1.
            device.Volume = 1;
        }
    }

    public class StatusTests : ISchedulers
    {
        /// <summary>
        /// Both Io and MainThread return this scheduler, so no queued work runs until AdvanceBy.
        /// </summary>
        private readonly TestScheduler _scheduler = new TestScheduler();
        private readonly SessionManagement _sessions = new SessionManagement(new RxBus<SessionHeartbeat>());
        private readonly PremiumManager _premiumManager = new PremiumManager();
        private readonly ShellVM _shell = new ShellVM();
        private readonly MultiSessionGuard _guard;
        private readonly StatusVM _status;

        public StatusTests()
        {
            _guard = new MultiSessionGuard(_sessions, _premiumManager);
            _status = new StatusVM(_sessions, new SessionVMFactory(), _guard, _shell, this);
        }

        public IScheduler Io() => _scheduler;

        public IScheduler MainThread() => _scheduler;

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void ExtraSessionStopsAfterAMinuteUnlessPremium(bool isPremium)
        {
            _status.OnChildInitialize();
            _guard.Guard(_scheduler).Subscribe();
            _premiumManager.Read(new ClientConfig { IsPremium = isPremium });
            _sessions.StartOrReplace(Loopback.Session("first", null, out _));
            // 100 ticks lets the already queued work run without moving the clock near the minute.
            _scheduler.AdvanceBy(100);
            Assert.False(_status.IsIdle.Value);
            Assert.False(_status.ShouldShowCountDown.Value);

            _sessions.StartOrReplace(Loopback.Session("second", null, out _));
            _scheduler.AdvanceBy(100);
            Assert.Equal(!isPremium, _status.ShouldShowCountDown.Value);
            // A non-premium second session starts its countdown at "60"; with premium it stays
            // "0".
            Assert.Equal(isPremium ? "0" : "60", _status.CountDownValue.Value);

            // TestScheduler ticks match TimeSpan ticks, so this moves virtual time one minute;
            // only the non-premium second session is then gone.
            _scheduler.AdvanceBy(TimeSpan.FromMinutes(1).Ticks);
            Assert.Equal(isPremium ? new[] { "first", "second" } : new[] { "first" }, _status.Sessions.Select(t => t.Name));
            Assert.False(_status.ShouldShowCountDown.Value);
        }

        [Fact]
        public void FirewallCommandOpensFirewallPage()
        {
            var firewallPage = new ApplicationFirewallPageVM(_shell);
            _shell.Items.Add(firewallPage);
            _status.GoToFirewallSettingsCommand.Execute(null);
            Assert.Same(firewallPage, _shell.ActiveItem);
        }

        [Fact]
        public void RemoteConfigReadsFileOrGivesDefault()
        {
            // The Uri of an absolute path is a file URI, and links.json next to the test binaries
            // must hold two links.
            var url = new Uri(Path.Combine(AppContext.BaseDirectory, "links.json"));
            Assert.Equal(2, new RemoteConfig<LinkCollection>(url).Get(new LinkCollection()).Wait().Count);
            // A missing file yields the default passed to Get, here null.
            Assert.Null(new RemoteConfig<LinkCollection>(new Uri(url + ".missing")).Get(null).Wait());
        }
    }

    static class Loopback
    {
        public static int FreePort()
        {
            // Binding port 0 and stopping again frees the port, though another process could take
            // it before the test reuses it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public static SessionConfig Session(string clientId, AudioDevice device, out TcpClient client)
        {
            // The listener accepts one connection: the client end goes out to the test, and the
            // server end goes into the SessionConfig.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            client = new TcpClient("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port);
            var server = listener.AcceptTcpClient();
            listener.Stop();
            return new SessionConfig(new ClientNetworkConfig { Id = clientId, Name = clientId }, device, server);
        }

        public static Session[] Current(SessionManagement sessions)
        {
            // With the Immediate scheduler, FirstAsync gives the current session list at once.
            return sessions.SessionsStream(Scheduler.Immediate).FirstAsync().Wait().ToArray();
        }
    }
}
