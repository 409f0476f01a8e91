/*
 * Describes one client connection: its config (the client's data, an optional audio device and the
 * TCP client) and the heartbeats it posts. Start runs a heartbeat reader thread and, when a device
 * is set, an audio sender thread, both using the same TCP stream. Stop clears _running and closes
 * the client, which makes the blocking calls in both threads throw and end. The reader checks
 * _running to tell a requested stop from a lost connection, so only a lost connection is posted as
 * TimedOut. Volume is read by the sender for each sample and set from outside, for example by the
 * volume watcher.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using AudioConnect.Devices;
using AudioConnect.Network.Config;
using AudioConnect.Network.HeartBeat;
using AudioConnect.Rx;

namespace AudioConnect.Sessions
{
    public class SessionConfig
    {
        /// <summary>
        /// A config without a device gives a session that only reads heartbeats.
        /// </summary>
        public SessionConfig(ClientNetworkConfig networkConfig, TcpClient client) : this(networkConfig, null, client)
        {
        }

        public SessionConfig(ClientNetworkConfig networkConfig, AudioDevice device, TcpClient client)
        {
            NetworkConfig = networkConfig ?? throw new ArgumentNullException(nameof(networkConfig));
            Device = device;
            Client = client ?? throw new ArgumentNullException(nameof(client));
        }

        public ClientNetworkConfig NetworkConfig { get; }
        public AudioDevice Device { get; }
        public TcpClient Client { get; }
    }

    public class SessionHeartbeat
    {
        public SessionHeartbeat(Session session, HeartBeatStatus status)
        {
            Session = session ?? throw new ArgumentNullException(nameof(session));
            Status = status;
        }

        public Session Session { get; }
        public HeartBeatStatus Status { get; }
    }

    /// <summary>
    /// Sends the device's audio to the client, scaled by Volume, and posts the client's heartbeats;
    /// nothing for 5 s, or a closed connection, is TimedOut.
    /// </summary>
    public class Session
    {
        private readonly RxBus<SessionHeartbeat> _heartbeats;
        /// <summary>
        /// volatile so that the value written by Stop on one thread is seen by both worker threads.
        /// </summary>
        private volatile bool _running;

        public Session(SessionConfig config, RxBus<SessionHeartbeat> heartbeats)
        {
            Config = config ?? throw new ArgumentNullException(nameof(config));
            _heartbeats = heartbeats ?? throw new ArgumentNullException(nameof(heartbeats));
        }

        public SessionConfig Config { get; }
        /// <summary>
        /// A value of 1 sends samples unchanged, and 0.5 halves them.
        /// </summary>
        public float Volume { get; set; } = 1;

        public void Start()
        {
            _running = true;
            // This applies only to reads, so 5 seconds with no heartbeat makes ReadString throw.
            Config.Client.ReceiveTimeout = 5000;
            // Background threads do not keep the process alive when it exits.
            new Thread(ReadHeartbeats) { IsBackground = true }.Start();
            if (Config.Device != null)
            {
                new Thread(SendAudio) { IsBackground = true }.Start();
            }
        }

        public void Stop()
        {
            _running = false;
            // Closing the client makes the blocked reads and writes in both threads throw, which
            // ends them.
            Config.Client.Close();
        }

        private void SendAudio()
        {
            // 3840 bytes hold 1920 16-bit samples per write.
            var buffer = new byte[3840];
            try
            {
                var stream = Config.Client.GetStream();
                while (_running)
                {
                    Config.Device.Read(buffer);
                    // Each pair of bytes is one 16-bit sample: it is read with BitConverter,
                    // scaled, and written back low byte first.
                    for (var i = 0; i < buffer.Length; i += 2)
                    {
                        // The float product is cast back to short; with Volume 0.5 a sample of
                        // 1000 becomes 500.
                        var sample = (short)(BitConverter.ToInt16(buffer, i) * Volume);
                        buffer[i] = (byte)sample;
                        buffer[i + 1] = (byte)(sample >> 8);
                    }
                    stream.Write(buffer, 0, buffer.Length);
                }
            }
            catch (Exception)
            {
                // Closed: ReadHeartbeats reports it.
            }
        }

        private void ReadHeartbeats()
        {
            try
            {
                var reader = new BinaryReader(Config.Client.GetStream());
                while (true)
                {
                    var heartbeat = reader.ReadString();
                    // Each heartbeat is a length-prefixed string: "stop" and "reconnecting" map to
                    // their statuses, and any other text maps to None.
                    var status = heartbeat == "stop" ? HeartBeatStatus.StopRequested
                        : heartbeat == "reconnecting" ? HeartBeatStatus.IsReconnecting
                        : HeartBeatStatus.None;
                    _heartbeats.Post(new SessionHeartbeat(this, status));
                }
            }
            catch (Exception)
            {
                // After Stop, the read fails because the client was closed, which is not a
                // timeout, so nothing is posted.
                if (_running)
                {
                    _heartbeats.Post(new SessionHeartbeat(this, HeartBeatStatus.TimedOut));
                }
            }
        }
    }
}
