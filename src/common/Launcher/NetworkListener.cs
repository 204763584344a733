/*
 * Accepts TCP clients on every local address at NetworkConstants.PORT and gives each its own
 * NetworkConnection on a new thread. Connections call back through the internal On… methods, which
 * raise the public events and read replies from the event args. Start blocks the calling thread
 * until accepting fails, which Stop brings about by stopping the listener.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace MultiLaunch
{
    public class NetworkListener
    {
        private readonly TcpListener _listener;
        /// <summary>
        /// Every accepted connection, locked because Stop runs on another thread than Start.
        /// </summary>
        private readonly List<NetworkConnection> _networkConnections = new List<NetworkConnection>();
        private bool _isRunning;
        private Thread _connectionThread;
        /// <summary>
        /// _networkConnection and _connectionThread hold only the most recently accepted client.
        /// </summary>
        private NetworkConnection _networkConnection;

        public event EventHandler<LauncherEventArgs> ClientConnected;
        public event EventHandler<LauncherEventArgs> MessageReceived;
        public event EventHandler<LauncherEventArgs> RequestReceived;

        public NetworkListener()
        {
            _listener = new TcpListener(IPAddress.Any, NetworkConstants.PORT);
        }

        /// <summary>
        /// Read by each connection every time it decrypts or encrypts a frame.
        /// </summary>
        public string Token { get; set; }

        public void Start()
        {
            _listener.Start();
            _isRunning = true;

            while (_isRunning)
            {
                TcpClient tcpClient;
                try
                {
                    tcpClient = _listener.AcceptTcpClient();
                }
                catch
                {
                    _isRunning = false;
                    break;
                }

                _networkConnection = new NetworkConnection(this, tcpClient);
                lock (_networkConnections)
                {
                    _networkConnections.Add(_networkConnection);
                }
                _connectionThread = new Thread(_networkConnection.Start);
                _connectionThread.Start();
            }
        }

        public void Stop()
        {
            _listener?.Stop();
            lock (_networkConnections)
            {
                _networkConnections.ForEach(networkConnection => networkConnection.Close());
            }
        }

        internal bool OnMessageReceived(string remoteEndPoint, string message)
        {
            var eventArgs = new LauncherEventArgs(remoteEndPoint, message);

            MessageReceived?.Invoke(this, eventArgs);

            // True when no handler replaced Message, including when there are no handlers; the
            // connection answers ACK for true and ERR for false.
            return eventArgs.Message == message;
        }

        internal void OnClientConnected(string remoteEndPoint)
        {
            ClientConnected?.Invoke(this, new LauncherEventArgs(remoteEndPoint, string.Empty));
        }

        internal string OnRequestReceived(string remoteEndPoint, string message)
        {
            // With no subscriber the reply is an empty string, which the connection still encrypts
            // and sends.
            if (RequestReceived == null)
                return string.Empty;

            var eventArgs = new LauncherEventArgs(remoteEndPoint, message);

            RequestReceived.Invoke(this, eventArgs);

            return eventArgs.Message;
        }
    }
}
