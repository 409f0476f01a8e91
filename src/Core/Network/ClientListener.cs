/*
 * Accepts TCP clients on a fixed port and runs a handshake with each: the server's config goes out
 * as a length-prefixed JSON string, and the client's network config comes back the same way.
 * Listen starts the listener when subscribed, then loops on a pool thread, emitting one result per
 * accepted client. Stop, or disposing the subscription, stops the listener, and the blocked accept
 * then throws. The _listener field lets that catch tell a requested stop from a real failure.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading.Tasks;
using AudioConnect.Network.Config;
using Newtonsoft.Json;

namespace AudioConnect.Network.Listener
{
    public interface IClientListener
    {
        IObservable<ClientListenerResult> Listen(ServerConfig config);
        void Stop();
    }

    public class ClientListenerResult
    {
        public ClientNetworkConfig NetworkConfig { get; set; }
        public TcpClient Client { get; set; }
        public Exception Exception { get; set; }
    }

    /// <summary>
    /// The handshake's failure is a result too, and listening goes on.
    /// </summary>
    public class ClientListener : IClientListener
    {
        private readonly int _port;
        /// <summary>
        /// Set by each subscription to Listen and cleared by Stop, and read by the accept loop on
        /// another thread.
        /// </summary>
        private TcpListener _listener;

        public ClientListener(int port)
        {
            _port = port;
        }

        public IObservable<ClientListenerResult> Listen(ServerConfig config)
        {
            return Observable.Create<ClientListenerResult>(observer =>
            {
                var listener = new TcpListener(IPAddress.Any, _port);
                listener.Start();
                // A later Listen replaces this reference, so Stop then stops only the newest
                // listener.
                _listener = listener;
                Task.Run(() =>
                {
                    try
                    {
                        while (true)
                        {
                            // Each accept blocks until a client connects, and every result,
                            // success or failure, is emitted from this pool thread.
                            observer.OnNext(Handshake(listener.AcceptTcpClient(), config));
                        }
                    }
                    catch (Exception ex)
                    {
                        // Stop() clears _listener first, so that the stream ends without an error.
                        if (_listener == listener) observer.OnError(ex);
                        else observer.OnCompleted();
                    }
                });
                // Unsubscribing stops this listener, which ends the accept loop with an exception.
                return Disposable.Create(listener.Stop);
            });
        }

        public void Stop()
        {
            // The field is cleared before stopping, so the loop woken by the stop already sees
            // that it no longer matches and completes.
            var listener = _listener;
            _listener = null;
            listener?.Stop();
        }

        private static ClientListenerResult Handshake(TcpClient client, ServerConfig config)
        {
            try
            {
                // If the client sends nothing for 5000 ms, ReadString throws, and that becomes a
                // failed result.
                client.ReceiveTimeout = 5000;
                var stream = client.GetStream();
                // The server writes its config before reading anything, so the exchange begins on
                // this side.
                new BinaryWriter(stream).Write(JsonConvert.SerializeObject(config));
                // A JSON null reply deserializes to null and is turned into an error here.
                var networkConfig = JsonConvert.DeserializeObject<ClientNetworkConfig>(new BinaryReader(stream).ReadString())
                    ?? throw new InvalidDataException("The client sent no config.");
                return new ClientListenerResult { NetworkConfig = networkConfig, Client = client };
            }
            catch (Exception ex)
            {
                // On any failure the connection is closed and only the exception is returned, so
                // no caller gets a client from a failed handshake.
                client.Close();
                return new ClientListenerResult { Exception = ex };
            }
        }
    }
}
