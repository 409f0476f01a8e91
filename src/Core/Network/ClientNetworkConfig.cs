/*
 * Data a client sends in the handshake (id, display name and premium flag), plus the statuses that
 * a session's heartbeats map to.
 */
namespace AudioConnect.Network.Config
{
    public class ClientNetworkConfig
    {
        /// <summary>
        /// Sessions are matched on this Id, so a client that connects again with the same Id
        /// replaces its old session.
        /// </summary>
        public string Id { get; set; }
        public string Name { get; set; }
        public ClientConfig Config { get; set; }
    }

    public class ClientConfig
    {
        public bool IsPremium { get; set; }
    }
}

namespace AudioConnect.Network.HeartBeat
{
    public enum HeartBeatStatus
    {
        None,
        TimedOut,
        StopRequested,
        IsReconnecting
    }
}
