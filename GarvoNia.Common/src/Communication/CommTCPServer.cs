/*
 * Runs a TCP server on every local IPv4 interface at one port, accepting connections through a
 * chain of asynchronous accept callbacks and keeping one record per connected client. Each
 * client's incoming bytes accumulate in its own queue; after every receive, ReceivedEvent gets the
 * whole unconsumed queue, and the handler reports how many bytes it used, an optional reply, and
 * new per-client state, encoding and broadcast flag. ConnectedEvent and DisconnectedEvent bracket
 * a client's life, with DisconnectedEvent raised through RemoveClient when a receive fails or the
 * peer closes. Start must be called before clients connect, Stop ends accepting and closes every
 * client, and Broadcast pushes text to clients marked for it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net;
using System.Net.Sockets;
using NLog;
using System.Diagnostics;

namespace GarvoNia.Common.Communication
{
    public class CommTCPServer
    {
        /// <summary>
        /// Per-connection record: the socket, the handler's state object, a 128-byte buffer reused
        /// for each receive, and the queue of bytes no ReceivedEvent handler has consumed yet,
        /// locked on itself.
        /// </summary>
        private class Client
        {
            public TcpClient client;
            public object state;
            public bool broadcast;
            public byte[] receiveBuf = new byte[128];
            public Queue<byte> received = new Queue<byte>();
            public Encoding Encoding = Encoding.ASCII;
        }

        /// <summary>
        /// A ConnectedEvent handler may replace State, which is stored on the client; the Broadcast
        /// field is not read back.
        /// </summary>
        public class ConnectedEventArgs : EventArgs
        {
            public object State;
            public TcpClient Client;
            public bool Broadcast;
            public ConnectedEventArgs(object state, TcpClient client)
            {
                this.State = state;
                this.Client = client;
            }
        }

        /// <summary>
        /// The handler sets NumReceiveBytesProcessed to drop that many bytes from the front of the
        /// client's queue and ReplyBytes to send an answer; State, Broadcast and Encoding are
        /// copied back to the client afterwards.
        /// </summary>
        public class ReceivedEventArgs : EventArgs
        {
            byte[] _receiveBytes;
            public bool Broadcast;
            public int NumReceiveBytesProcessed;
            byte[] _replyBytes;
            public object State;

            /// <summary>
            /// Bytes read from the port
            /// </summary>
            public byte[] ReceiveBytes
            {
                get { return _receiveBytes; }
            }
            /// <summary>
            /// Bytes to return to the client
            /// </summary>
            public byte[] ReplyBytes
            {
                internal get { return _replyBytes; }
                set { _replyBytes = value; }
            }

            /// <summary>
            /// The character encoding used to convert characters sent from the client.
            /// </summary>
            public Encoding Encoding 
            {
                get { return _encoding; }
                set { _encoding = value; }
            }

            private Encoding _encoding = Encoding.ASCII;

            public ReceivedEventArgs(byte[] received, object state, bool broadcast, Encoding encoding)
            {
                this.State = state;
                _receiveBytes = received;
                this.Broadcast = broadcast;
                this.Encoding = encoding;
            }
        }

        public class DisconnectedEventArgs : EventArgs
        {
            public object State;
            public bool Broadcast;
            public DisconnectedEventArgs(object state, bool broadcast)
            {
                this.State = state;
                this.Broadcast = broadcast; 
            }
        }

        public delegate void ConnectedEventHandler(CommTCPServer server, ConnectedEventArgs args);
        public delegate void DisconnectedEventHandler(CommTCPServer server, DisconnectedEventArgs args);
        public delegate void ReceivedEventHandler(CommTCPServer server, ReceivedEventArgs args);

        private bool _isBroadcast;
        /// <summary>
        /// Setting a new value overwrites every current client's flag, including flags a
        /// ReceivedEvent handler changed.
        /// </summary>
        public bool IsBroadcast
        {
            get
            {
                return _isBroadcast;
            }
            set
            {
                if (value != _isBroadcast)
                {
                    _isBroadcast = value;
                    _clients.ForEach(c => c.broadcast = IsBroadcast);
                }
            }
        }

        /// <summary>
        /// When true, replies are escaped for telnet: a NUL follows each CR and each 0xFF byte is
        /// doubled.
        /// </summary>
        public bool MaskTelnet
        {
            get { return _maskTelnet; }
            set { _maskTelnet = value; }
        }
        bool _maskTelnet = true;

        /// <summary>
        /// Sent ASCII-encoded to a connection refused because the server is full, just before it is
        /// closed.
        /// </summary>
        public string ServerFullMessage = "Server Full\r\n";
        /// <summary>
        /// Zero is rejected by the constructors; a negative value means no limit, since the check
        /// in AcceptCallback needs a positive value.
        /// </summary>
        int _maxClients = -1;



        IPEndPoint _endPoint;
        TcpListener _listener;

        List<Client> _clients = new List<Client>();

        protected NLog.Logger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Only records the endpoint on IPAddress.Any and the given port; nothing listens until
        /// Start.
        /// </summary>
        public CommTCPServer(int port,  int maxClients, bool maskTelnet)
        {
            this.MaskTelnet = maskTelnet;
            if (maxClients == 0)
                throw new InvalidOperationException();
            _maxClients = maxClients;
            _endPoint = new IPEndPoint(IPAddress.Any, port);
        }

        /// <summary>
        /// Leaves MaskTelnet at its default of true.
        /// </summary>
        public CommTCPServer(int port, int maxClients)
        {
            if (maxClients == 0)
                throw new InvalidOperationException();
            _maxClients = maxClients;
            _endPoint = new IPEndPoint(IPAddress.Any, port);
        }

        /// <summary>
        /// Starts listening and arms the first asynchronous accept; each AcceptCallback arms the
        /// next.
        /// </summary>
        public void Start()
        {
            _listener = new TcpListener(_endPoint);
            _listener.Start();

            _listener.BeginAcceptTcpClient(AcceptCallback, _listener);
        }

        /// <summary>
        /// Start must have run first. Clients are closed and dropped from the list directly, so
        /// their pending receives fail, RemoveClient finds them absent and no DisconnectedEvent is
        /// raised for them.
        /// </summary>
        public void Stop()
        {
            TcpListener listener = _listener;
            _listener = null;
            listener.Stop(); // Cause a exception in AcceptCallback to terminate the server.
            lock (_clients)
            {
                _clients.ForEach(client =>
                    {
                        client.client.Close();
                        client.client = null;
                    });
                _clients.Clear();
            }
        }

        /// <summary>
        /// Does nothing once Stop has cleared _listener, which ends the accept chain. Otherwise it
        /// completes the accept, refuses or registers the client, swallows any failure, and re-arms
        /// the next accept in finally while the listener remains.
        /// </summary>
        private void AcceptCallback(IAsyncResult ar)
        {
            if(_listener != null)
            { 
                try
                {
                    _logger.Debug("AcceptCallback ar.IsComplete={0}", ar.IsCompleted);
                    _logger.Debug("AcceptCallback _listener.LocalEndpoint={0}", _listener.LocalEndpoint.ToString());

                    TcpClient socket = _listener.EndAcceptTcpClient(ar);

                    _logger.Debug("AcceptCallback tcpClient.Client.LocalEndPoint={0}", socket.Client.LocalEndPoint);
                    _logger.Debug("AcceptCallback tcpClient.Client.RemoteEndPoint={0}", socket.Client.RemoteEndPoint);

                    // For example, with maxClients 2 and two clients connected, a third connection
                    // receives ServerFullMessage and is closed without raising any event.
                    if (_maxClients > 0 && _clients.Count >= _maxClients)
                    {
                        socket.Client.Send(Encoding.ASCII.GetBytes(ServerFullMessage));
                        socket.Client.Close();
                    }
                    else
                    {
                        Client client = new Client();
                        client.client = socket;
                        lock (_clients)
                        {
                            // The handler runs while _clients is locked and before the client is
                            // listed; its exceptions are swallowed in RaiseConnectedEvent.
                            RaiseConnectedEvent(client);
                            _clients.Add(client);
                        }
                        // Receive starts after the client is added to _clients, so events are only
                        // raised for a client already in the list. A client whose receive cannot
                        // start is removed again.
                        try
                        {
                            client.client.Client.BeginReceive(client.receiveBuf, 0, client.receiveBuf.Length, SocketFlags.None, ReceiveCallback, client);
                        }
                        catch
                        {
                            RemoveClient(client);
                        }
                    }
                }
                catch { }
                finally
                {
                    try
                    {
                        if (_listener != null)
                            _listener.BeginAcceptTcpClient(AcceptCallback, null);
                    }
                    catch { }
                }
            }

        }

        public event CommTCPServer.ConnectedEventHandler ConnectedEvent;
        /// <summary>
        /// Copies the handler's State back and gives the client the current IsBroadcast value; with
        /// no handler subscribed, the client's broadcast flag keeps its default of false.
        /// </summary>
        void RaiseConnectedEvent(Client client)
        {
            if (ConnectedEvent != null)
            {
                try
                {
                    _logger.Debug(string.Format("RaiseConnectedEvent {0}", client.client.Client.LocalEndPoint.ToString()));
                    var args = new ConnectedEventArgs(client.state, client.client);
                    this.ConnectedEvent(this, args);
                    client.state = args.State;
                    client.broadcast = this.IsBroadcast;
                    Trace.TraceError("Adding client");
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Completes one receive, queues the bytes, raises ReceivedEvent and only then arms the
        /// next receive, so a slow handler delays further reads for that client. Any exception,
        /// including the one thrown for a closed peer, removes the client.
        /// </summary>
        private void ReceiveCallback(IAsyncResult ar)
        {
            try
            {
                Client client = (Client)ar.AsyncState;
                int dataLength = client.client.Client.EndReceive(ar);

                // Detect 'shocking disconnect' via http://stackoverflow.com/questions/722240/instantly-detect-client-disconnection-from-server-socket
                // If the remote host shuts down the VNA socket connection, the client
                // does not receive an object disposed exception and subsequent writes 
                // succeed.  This hack seems to work to detect the disconnect and remove
                // the client from the server.
                if (dataLength == 0)
                {
                    var socket = client.client.Client;
                    // Poll with a zero timeout returns at once; if it reports readable and a
                    // one-byte peek still gets nothing, the exception thrown below sends the
                    // client into RemoveClient through the catch blocks.
                    if (socket.Poll(0, SelectMode.SelectRead))
                    {
                        byte[] buff = new byte[1];
                        if (socket.Receive(buff, SocketFlags.Peek) == 0)
                        {
                            // Remote host closed the socket.
                            throw new SocketException(10053);
                        }
                    }
                }

                if (dataLength > 0)
                {
                    lock (client.received)
                    {
                        for (int i = 0; i < dataLength; ++i)
                            client.received.Enqueue(client.receiveBuf[i]);
                    }

                    RaiseReceivedEvent(client);
                }
                // Re-armed even after a zero-byte read that was not judged a disconnect.
                client.client.Client.BeginReceive(client.receiveBuf, 0, client.receiveBuf.Length, SocketFlags.None, ReceiveCallback, client);
            }
            catch (ObjectDisposedException oex)
            {
                Trace.TraceError("ObjectDisposedException at CommTCPServer:126");
                Trace.TraceError(string.Format("SocketException = {0}", oex.Message));
                RemoveClient((Client)ar.AsyncState);
            }
            catch (SocketException sx)
            {
                Trace.TraceError("SocketException at CommTCPServer:128");
                Trace.TraceError(string.Format("SocketException = {0}", sx.Message));
                RemoveClient((Client)ar.AsyncState);
            }
            catch (Exception x)
            {
                Trace.TraceError("Exception at CommTCPServer:130");
                Trace.TraceError(string.Format("SocketException = {0}", x.Message));
                RemoveClient((Client)ar.AsyncState);
            }
        }

        public event CommTCPServer.ReceivedEventHandler ReceivedEvent;
        /// <summary>
        /// Hands the handler a snapshot of the whole queue, so unprocessed bytes are offered again
        /// together with the next data. For example, if 9 bytes are queued and the handler sets
        /// NumReceiveBytesProcessed to 7, the last 2 bytes stay queued and lead the next snapshot.
        /// With no handler subscribed, nothing is dequeued and bytes keep accumulating.
        /// </summary>
        void RaiseReceivedEvent(Client client)
        {
            if (ReceivedEvent != null)
            {
                byte[] buffer;
                lock (client.received)
                {
                    buffer = client.received.ToArray();
                }
                ReceivedEventArgs args = new ReceivedEventArgs(buffer, client.state, client.broadcast, client.Encoding);

                this.ReceivedEvent(this, args);
                client.state = args.State;
                client.broadcast = args.Broadcast;
                client.Encoding = args.Encoding;
                // With MaskTelnet, a reply of O, K, CR, LF goes out as O, K, CR, NUL, LF, and each
                // 0xFF byte is sent twice.
                if (args.ReplyBytes != null && args.ReplyBytes.Length > 0)
                {
                    List<byte> outputByets = new List<byte>();
                    foreach (byte b in args.ReplyBytes)
                    {
                        outputByets.Add(b);
                        if (MaskTelnet)
                        {
                            if (b == 0x0d)
                            {
                                outputByets.Add(0x00);
                            }
                            else if (b == 0xff)
                            {
                                outputByets.Add(0xff);
                            }
                        }
                    }
                    client.client.Client.Send(outputByets.ToArray());
                }
                // Must not exceed the snapshot length; Dequeue on an emptied queue throws, and
                // ReceiveCallback then removes the client.
                if (args.NumReceiveBytesProcessed > 0)
                {
                    lock (client.received)
                    {
                        for (int i = 0; i < args.NumReceiveBytesProcessed; i++)
                            client.received.Dequeue();
                    }
                }
            }
        }

        public event CommTCPServer.DisconnectedEventHandler DisconnectedEvent;
        /// <summary>
        /// Handler exceptions are swallowed so that removal of the client continues.
        /// </summary>
        void RaiseDisconnectedEvent(Client client)
        {
            if (DisconnectedEvent != null)
            {
                try
                {
                    var args = new DisconnectedEventArgs(client.state, client.broadcast);
                    this.DisconnectedEvent(this, args);
                    client.state = args.State;
                    client.broadcast = args.Broadcast;
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// The Contains check makes removal happen once per client: a second call finds it gone and
        /// raises no second DisconnectedEvent. The handler runs under the _clients lock before the
        /// socket is closed.
        /// </summary>
        void RemoveClient(Client client)
        {
            lock (_clients)
            {
                try
                {
                    if (_clients.Contains(client))
                    {
                        this.RaiseDisconnectedEvent(client);
                        _clients.Remove(client);
                        client.client.Close();
                        Console.WriteLine("Removing client");
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Sends the text, encoded with each client's own Encoding and without telnet escaping, to
        /// clients whose flag is set, or to all when IsBroadcast is true. A failed send to one
        /// client is ignored so the rest still receive it, and locking each TcpClient keeps
        /// concurrent broadcasts to the same client from interleaving.
        /// </summary>
        public void Broadcast(string message)
        {
            try
            {
                lock (_clients)
                {
                    foreach (Client client in _clients)
                    {
                        if (client.broadcast || IsBroadcast)
                        {
                            lock (client.client)
                            {
                                try
                                {
                                    byte[] bytes = client.Encoding.GetBytes(message);
                                    client.client.Client.Send(bytes, SocketFlags.None);
                                }
                                catch { }
                            }
                        }
                    }
                }
            }
            catch
            {
                throw;
            }
        }
    }
}
