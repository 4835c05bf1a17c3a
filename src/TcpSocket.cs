/*
 * Extends TcpClient so one object can act as a client, with a background Listen thread, or as a
 * server that accepts connections on a separate thread and runs one ListenClient thread per
 * accepted client. Every message goes out and comes in as a SocketMessage frame, so the peer is
 * expected to use the same framing. Client-side texts pass through MessageQueue and are handed to
 * NewServerMessage on pool tasks; server-side texts go to NewClientMessage on the client's own
 * thread. SendSync shares the stream with Listen and uses ReadLock so that only one of them reads
 * a given reply. The ClientList object is the lock for both ClientList and EndPointOf.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace IpSocket
{
    public class TcpSocket : TcpClient
    {
        #region CallBack Events Functions
        /// <summary>
        /// Used by the client-side events. The string is a received text, discarded bytes as hex,
        /// or an error text, depending on the event.
        /// </summary>
        public delegate void CallBack(string msgReceive);
        public ClientCallBack InvalidClientData;

        /// <summary>
        /// The client is the connection the event concerns. The string is the message text, or the
        /// local time as text for connect and disconnect.
        /// </summary>
        public delegate void ClientCallBack(TcpClient client, string msgReceive);

        public delegate void NewException(Exception ex, MethodBase method, params object[] args);
        #endregion

        /// <summary>
        /// Holds received texts until Listen finds no bytes waiting. Only Listen touches it, so it
        /// takes no lock.
        /// </summary>
        private Queue<string> MessageQueue = new Queue<string>();
        /* held by SendSync while it waits for its reply, so Listen does not read it */
        private object ReadLock = new object();

        /// <summary>
        /// Sets defaults, looks up local IPv4 addresses, subscribes to the shared framing-error
        /// event and turns on TCP keep-alive for the underlying socket.
        /// </summary>
        public TcpSocket()
        {
            try
            {
                #region Base Info
                Encoding = Encoding.UTF8;
                BufferSize = 65535;
                DefaultServerPort = 1234;
                #endregion

                #region Local IP
                WirelessIP = GetInterfaceIP(NetworkInterfaceType.Wireless80211);
                EthernetIP = GetInterfaceIP(NetworkInterfaceType.Ethernet);
                // The default server endpoint is the first up Ethernet IPv4 address on port 1234;
                // with no such address LocalServerIP stays null.
                if (EthernetIP.Length > 0)
                    LocalServerIP = new IPEndPoint(EthernetIP[0], DefaultServerPort);
                #endregion

                #region Server variable
                ClientList = new List<TcpClient>();
                EndPointOf = new Dictionary<TcpClient, IpEndPoint>();
                #endregion

                // This is a static event, so this instance receives errors from every SocketData
                // in the process, not just its own, and the subscription keeps this object
                // reachable until it is removed.
                SocketData.CatchNewException += CatchException;

                #region Configuration
                /* set socket connection always-on
                 * */
                if (OperatingSystem.IsWindows())
                Client.IOControl(
                    IOControlCode.KeepAliveValues,
                    KeepAliveValue(1, 1000, 1000),
                    null);

                // The Windows-only IOControl above sets a 1000 ms idle time and a 1000 ms probe
                // interval; this option switches keep-alive on for every platform.
                Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);
                #endregion
            }
            catch (Exception ex)
            {
                CatchException(ex, MethodBase.GetCurrentMethod());
            }
        }

        #region Shared Properties
        /// <summary>
        /// NewServerMessage gets each received text. InvalidServerData gets discarded bytes as hex
        /// or the SendSync timeout notice. ConnectionError gets IO error messages and the
        /// disconnect notice.
        /// </summary>
        public event CallBack NewServerMessage;
        public event CallBack InvalidServerData;
        public event CallBack ConnectionError;

        public Encoding Encoding { get; protected set; }
        /// <summary>
        /// Used only by Clear as its chunk size; 65535 by default.
        /// </summary>
        public int BufferSize { get; protected set; }
        /// <summary>
        /// Replaced on each successful connect; the previous thread is not joined.
        /// </summary>
        private Thread ListenThread { get; set; }
        #endregion

        #region Shared Methods
        /// <summary>
        /// Hides TcpClient.Connect. The Listen thread starts only after a successful connect, and
        /// because Connected is read after the catch, a failed connect returns false.
        /// </summary>
        new public bool Connect(string host, int port)
        {
            try
            {
                base.Connect(host, port);
                if (Connected)
                {
                    /* Connected => listen server */
                    ListenThread = new Thread(Listen);
                    ListenThread.Start();
                }
            }
            catch (Exception ex)
            {
                CatchException(ex, MethodBase.GetCurrentMethod(), new object[] { host, port });
            }
            return Connected;
        }
        public bool Connect(string host, int port, int msecTimeout)
        {
            var connected = false;
            try
            {
                /* try connect in msec seconds
                 * */
                var result = BeginConnect(host, port, null, null);
                // WaitOne returns false when the attempt is still running after msecTimeout, and
                // the Connected check turns a finished but failed attempt into false as well.
                connected = result.AsyncWaitHandle.WaitOne(msecTimeout);
                connected &= Connected;

                if (connected)
                {
                    /* Connected => listen server */
                    ListenThread = new Thread(Listen);
                    ListenThread.Start();
                }
            }
            catch (Exception ex)
            {
                CatchException(ex, MethodBase.GetCurrentMethod(), new object[] { host, port, msecTimeout });
            }

            return connected;
        }

        /// <summary>
        /// Shuts the connection down through the socket; with reuse true the socket may be used for
        /// a later connect.
        /// </summary>
        public void Disconnect(bool reuse = true)
        {
            try
            {
                Client.Disconnect(reuse);
            }
            catch (Exception ex)
            {
                CatchException(ex, MethodBase.GetCurrentMethod(), new object[] { reuse });
            }
        }

        /* stop hearing the static framing errors once this socket is closed */
        protected override void Dispose(bool disposing)
        {
            SocketData.CatchNewException -= CatchException;
            base.Dispose(disposing);
        }

        /* KeepAliveValue
         * http://stackoverflow.com/a/17544792 */
        /// <summary>
        /// Create keep alive parameter
        /// </summary>
        /// <param name="onOff">1 Enable | 0 Disable</param>
        /// <param name="keepAliveTime">Timeout Time(msec)</param>
        /// <param name="keepAliveInterval">ACK Interval</param>
        byte[] KeepAliveValue(int onOff, int keepAliveTime, int keepAliveInterval)
        {
            // Three 32-bit integers in machine byte order at offsets 0, 4 and 8: the on/off,
            // idle-time and interval fields that KeepAliveValues expects.
            byte[] inOptionValues = new byte[12];
            BitConverter.GetBytes(onOff).CopyTo(inOptionValues, 0);
            BitConverter.GetBytes(keepAliveTime).CopyTo(inOptionValues, 4);
            BitConverter.GetBytes(keepAliveInterval).CopyTo(inOptionValues, 8);
            return inOptionValues;
        }

        /// <summary>
        /// Frames the text as a SocketMessage and writes it to this connection. Write errors are
        /// reported by SocketData's handler, which this instance hears through its subscription.
        /// </summary>
        public void Send(string message)
        {
            try
            {
                SocketMessage.Create(message).Send(this);
            }
            catch (Exception ex)
            {
                CatchException(ex, MethodBase.GetCurrentMethod());
            }
        }

        /// <summary>
        /// Connect to server with timeout, no call back event return, but return value
        /// </summary>
        /// <returns>true : Connected|false : Time out</returns>
        public bool ConnectSync(string host, int port, int msecTimeout = 1000)
        {
            var connected = false;
            Task task;

            try
            {
                /* try connect in msec seconds
                 * */
                task = new Task(() => base.Connect(host, port));
                // The task calls base.Connect directly, so unlike Connect no Listen thread starts
                // and replies are read only by SendSync.
                task.Start();
                // Wait returns false when the connect is still running at the timeout. A failed
                // connect makes Wait throw, and the catch turns that into false.
                connected = task.Wait(msecTimeout);
            }
            catch (Exception ex)
            {
                CatchException(ex, MethodBase.GetCurrentMethod(), new object[] { host, port, msecTimeout });
            }
            return connected;
        }

        public string SendSync(string message, int msecTimeout = 1000)
        {
            // Stays empty when not connected, on timeout, or when the reply frame reads as empty.
            var reply = "";
            Task task;
            bool finished;

            try
            {
                if (Connected)
                {
                    task = new Task(() =>
                    {
                        // Clear, Send and Read run as one step under the lock, so stale bytes are
                        // drained before the request and the next frame read is taken as its
                        // reply.
                        lock (ReadLock)
                        {
                            /* get server reply within msec
                             * remove invalid bytes then send message
                             * */
                            var stream = GetStream();
                            Clear(stream);

                            Send(message);

                            var receive = new SocketMessage().Read(this);
                            if (!(receive.IsEmpty))
                                reply = receive.Text;
                        }
                    });
                    task.Start();
                    // On timeout the task is not cancelled. It keeps ReadLock until its read ends,
                    // so Listen cannot read until then, and the reply it later gets never reaches
                    // the caller.
                    finished = task.Wait(msecTimeout);

                    if (!finished)
                        InvalidServerData?.Invoke("Sync Socket Reply Time Out.\r\nMessage Send = " + message);
                }
            }
            catch (Exception ex)
            {
                CatchException(ex, MethodBase.GetCurrentMethod(), new object[] { message, msecTimeout });
            }
            return reply;
        }

        /// <summary>
        /// Drains whatever bytes are already buffered and reports each chunk to InvalidServerData
        /// as space-separated hex, such as 01 0A FF.
        /// </summary>
        public void Clear(NetworkStream stream)
        {
            try
            {
                while (stream.DataAvailable)
                {
                    /* clear reading steam and call event
                     * */
                    var read_buffer = new byte[BufferSize];
                    var len = stream.Read(read_buffer, 0, read_buffer.Length);

                    var write_buffer = new byte[len];
                    Array.Copy(read_buffer, write_buffer, write_buffer.Length);

                    /* bytes invalid
                     * */
                    var invalid = BitConverter.ToString(write_buffer).Replace("-", " ");
                    InvalidServerData?.Invoke(invalid);
                    Thread.Sleep(10);
                }
            }
            catch (Exception ex)
            {
                CatchException(ex, MethodBase.GetCurrentMethod());
            }
        }

        /// <summary>
        /// Runs on ListenThread until the connection closes. It reads frames while bytes are
        /// waiting, and once none are, it dispatches one queued text per pass.
        /// </summary>
        private void Listen()
        {
            try
            {
                while (Connected)
                {
                    try
                    {
                        /* read all steam
                         * */
                        if (Available > 0)
                        {
                            /* read bytes, unless a SendSync took them
                             * */
                            SocketMessage message;
                            lock (ReadLock)
                            {
                                // SendSync may have consumed the bytes while this thread waited
                                // for the lock; continue leaves the lock and restarts the loop.
                                if (Available == 0)
                                    continue;
                                // The read happens under the lock, so SendSync cannot start its
                                // exchange in the middle of this frame.
                                message = new SocketMessage().Read(this);
                            }

                            /* invalid data
                             * */
                            if (message.IsEmpty)
                            {
                                // A frame whose head and length read as zero is dropped without
                                // any event.
                                continue;
                            }
                            /* read a socket message 
                             * */
                            MessageQueue.Enqueue(message.Text);
                        }
                        else
                        {
                            if (MessageQueue.Count > 0)
                            {
                                /* pout message from queue
                                 * */
                                var msg = MessageQueue.Dequeue();

                                // Each text is raised on its own task so a slow handler does not
                                // stall reading; as a result, handlers can run concurrently and
                                // out of order.
                                var task = new Task(() =>
                                    {
                                        NewServerMessage?.Invoke(msg);
                                    });
                                task.Start();
                            }
                            else
                            {
                                /* check client is connected
                                 * */
                                if (Connected)
                                {
                                    // The Poll result is not used. The one-byte Peek leaves data
                                    // in the buffer for the next Read and returns 0 when the peer
                                    // has closed, which ends the loop. On a blocking socket it
                                    // waits until a byte arrives, so an idle connection does not
                                    // spin here.
                                    Client.Poll(0, SelectMode.SelectRead);
                                    byte[] buff = new byte[1];
                                    if (Client.Receive(buff, SocketFlags.Peek) == 0)
                                    {
                                        break;
                                    }

                                    //sleep
                                    Thread.Sleep(1);
                                }
                            }
                        }
                    }
                    catch (IOException exio)
                    {
                        // IO errors are reported, and the loop continues while Connected is true.
                        ConnectionError?.Invoke(exio.Message);
                    }
                    catch (Exception ex)
                    {
                        CatchException(ex, MethodBase.GetCurrentMethod());
                    }
                }
                /* if connection disconnected , close connect
                 * */
                ConnectionError?.Invoke("TCP Socket Disconected.");
            }
            catch (Exception ex)
            {
                CatchException(ex, MethodBase.GetCurrentMethod());
            }
        }
        #endregion

        #region Server Variable
        /// <summary>
        /// Whether the local server is running
        /// </summary>
        public bool LocalServerRunning { get; protected set; }

        /// <summary>
        /// Socket listen port (from 1 to 65535)
        /// </summary>
        public int DefaultServerPort { get; protected set; }

        /* Server Listenner */
        private TcpListener tcpListener { get; set; }

        /// <summary>
        /// List of all conncted tcp socket client
        /// </summary>
        public List<TcpClient> ClientList { get; protected set; }

        /// <summary>
        /// take client IP dictionary
        /// </summary>
        public Dictionary<TcpClient, IpEndPoint> EndPointOf { get; set; }

        /// <summary>
        /// vaild Wifi IP of device
        /// </summary>
        public IPAddress[] WirelessIP { get; set; }

        /// <summary>
        /// vaild Ethernet IP of device
        /// </summary>
        public IPAddress[] EthernetIP { get; set; }

        /// <summary>
        /// Listen IPAddress
        /// </summary>
        public IPEndPoint LocalServerIP { get; set; }
        #endregion

        #region Server Events
        /* CallBack for server now event */
        // new client connected
        public event ClientCallBack NewClientConnected;

        /* CallBack for server now event */
        // client disconnect
        public event ClientCallBack ClientDisconnected;

        public event ClientCallBack NewClientMessage;
        public event NewException CatchNewException;
        #endregion

        #region Server Function
        /// <summary>
        /// Strat tcp server to listen client socket
        /// </summary>
        public void ServerRun(string ip, int port)
        {
            try
            {
                // IPAddress.Parse throws on malformed text, and the catch reports it before any
                // listener exists.
                LocalServerIP = new IPEndPoint(IPAddress.Parse(ip), port);
                tcpListener = new TcpListener(LocalServerIP);
                // The flag is set before the accept thread starts because WaitNewConnection loops
                // only while it is true.
                LocalServerRunning = true;
                tcpListener.Start();

                /* wait for client to connect
                 * */
                var thdListener = new Thread(WaitNewConnection);
                thdListener.Start();
            }
            catch (Exception ex)
            {
                CatchException(ex, MethodBase.GetCurrentMethod(), new object[] { ip, port });
            }
        }

        /// <summary>
        /// Close tcp server listener and disconnact all client on list
        /// </summary>
        public void ServerStop()
        {
            try
            {
                LocalServerRunning = false;
                // Stopping the listener makes a blocked AcceptTcpClient throw. WaitNewConnection
                // reports that, then leaves its loop because the flag is already false.
                tcpListener.Stop();

                lock (ClientList)
                    foreach (var client in ClientList.ToArray())
                    {
                        // The loop iterates over a copy because removing from ClientList while
                        // enumerating it would throw. Only ClientList is changed here; EndPointOf
                        // is left as it is.
                        ClientList.Remove(client);
                        client.Close();
                    }
            }
            catch (Exception er)
            {
                CatchException(er, MethodBase.GetCurrentMethod());
            }
        }

        /// <summary>
        /// Send message to a specific client
        /// </summary>
        /// <returns>return send action success</returns>
        public bool ServerSend(TcpClient client, string message)
        {
            // Returns false only when an exception reaches this catch; write errors are already
            // handled inside SocketData.Send.
            try
            {
                var bytes = SocketMessage.Create(message);
                bytes.Send(client);
                return true;
            }
            catch (Exception ex)
            {
                CatchException(ex, MethodBase.GetCurrentMethod(), new object[] { client, message });
            }
            return false;
        }

        /// <summary>
        /// Send message to specific client with certain IP address
        /// </summary>
        /// <returns>return find specific client in client list</returns>
        public bool ServerSend(String ip, string message)
        {
            try
            {
                /* try find client by ip address
                 * */
                TcpClient client;
                // GetIP takes this same lock again on this thread, which Monitor allows. Matching
                // is an exact comparison with the stored address text, and the first match wins.
                lock (ClientList)
                    client = ClientList.Find(x => (GetIP(x) == ip));
                if (client == null)
                    return false;

                /* send message
                 * */
                return ServerSend(client, message);
            }
            catch (Exception ex)
            {
                CatchException(ex, MethodBase.GetCurrentMethod(), new object[] { ip, message });
            }
            return false;
        }

        /// <summary>
        /// Send message to specific socket with certain ip address and port
        /// </summary>
        public bool ServerSend(string ip, int port, string message)
        {
            try
            {
                /* try find client by ip address
                 * */
                TcpClient client;
                // Both address text and port must match, so this picks one connection when a host
                // has several.
                lock (ClientList)
                    client = ClientList.Find(x => (GetIP(x) == ip && GetPort(x) == port));
                if (client == null)
                    return false;

                /* send message
                 * */
                return ServerSend(client, message);
            }
            catch (Exception ex)
            {
                CatchException(ex, MethodBase.GetCurrentMethod(), new object[] { ip, port, message });
            }
            return false;
        }

        /// <summary>
        /// find RemoteEndPoint Port from client
        /// </summary>
        /// <returns>Port number of remote endpoint</returns>
        public int GetPort(TcpClient client)
        {
            // EndPointOf is read under the ClientList lock; -1 marks a client that was never
            // recorded or has been removed.
            lock (ClientList)
                if (EndPointOf.ContainsKey(client))
                    return EndPointOf[client].Port;
            return -1;
        }

        /// <summary>
        /// find RemoteEndPoint IP from client
        /// </summary>
        /// <returns>IP Address of remote endpoint</returns>
        public string GetIP(TcpClient client)
        {
            // An empty string marks a client with no recorded endpoint.
            lock (ClientList)
                if (EndPointOf.ContainsKey(client))
                    return EndPointOf[client].IP;
            return "";
        }

        /// <summary>
        /// Runs on its own thread and blocks in AcceptTcpClient. Each accepted client is recorded,
        /// announced with the local time as text, then given its own ListenClient thread.
        /// </summary>
        private void WaitNewConnection()
        {
            while (LocalServerRunning)
            {
                try
                {
                    /* When new client join , create a new thread to listen new client
                     * */
                    var client = tcpListener.AcceptTcpClient();         // client join
                    // List and endpoint map are updated together under the same lock their readers
                    // take.
                    lock (ClientList)
                    {
                        ClientList.Add(client);                         // add client to list
                        // The remote endpoint is copied into an IpEndPoint value at accept time.
                        EndPointOf.Add(client, new IpEndPoint(client.Client.RemoteEndPoint));
                    }
                    NewClientConnected?.Invoke(client, DateTime.Now.ToString());

                    var thdSignal = new Thread(ListenClient);           // for client listen thread
                    thdSignal.Start(client);
                }
                catch (Exception ex)
                {
                    CatchException(ex, MethodBase.GetCurrentMethod());
                }
            }
        }

        /// <summary>
        /// Reads frames from one accepted client until it disconnects, then raises
        /// ClientDisconnected, drops the client from both collections and closes it.
        /// </summary>
        private void ListenClient(object arg)
        {
            try
            {
                /* everytime a client is connect , create thread for it
                 * */
                var client = arg as TcpClient;                               // convert arg to client

                while (client.Connected)
                {
                    try
                    {
                        /* read all steam
                         * */
                        if (client.Available > 0)
                        {
                            /* read
                             * */
                            var message = new SocketMessage().Read(client);

                            /* invalid data
                             * */
                            if (message.IsEmpty)
                            {
                                continue;
                            }

                            // The handler runs on this client's thread, so no further frames from
                            // this client are read until it returns.
                            NewClientMessage?.Invoke(client, message.Text);

                        }
                        else
                        {
                            /* check client is connected
                             * */
                            if (client.Connected)
                            {
                                // As in Listen, a zero-byte Peek means the client closed, and that
                                // ends the loop.
                                client.Client.Poll(0, SelectMode.SelectRead);
                                byte[] buff = new byte[1];
                                if (client.Client.Receive(buff, SocketFlags.Peek) == 0)
                                {
                                    break;
                                }

                                //sleep
                                Thread.Sleep(1);
                            }
                        }
                    }
                    catch (SocketException)
                    {
                    }
                    catch (Exception ex)
                    {
                        // Socket errors are swallowed by the catch above. Other errors are
                        // reported, and the loop continues while the client reports Connected.
                        CatchException(ex, MethodBase.GetCurrentMethod());
                    }
                }

                /* if connection disconnected , close connect
                 * */
                ClientDisconnected?.Invoke(client, DateTime.Now.ToString());
                // Removal takes the same lock as the lookups and sends that search these
                // collections.
                lock (ClientList)
                {
                    ClientList.Remove(client);
                    EndPointOf.Remove(client);
                }
                client.Close();
            }
            catch (Exception ex)
            {
                CatchException(ex, MethodBase.GetCurrentMethod(), new object[] { arg });
            }
        }
        #endregion

        #region Exception
        /// <summary>
        /// Raises this object's CatchNewException; through the constructor's subscription it also
        /// receives errors from every SocketData.
        /// </summary>
        protected void CatchException(Exception ex, MethodBase method, params object[] args)
        {
            CatchNewException?.Invoke(ex, method, args);
            try
            {
                string msg = "\r\nEeception:\r\n";
                msg += ex.Message + "\r\n";
                msg += "\r\nMethod Name:" + method.Name;
                msg += "\r\nParameters:";
                for (int i = 0; i < args.Length; i++)
                {
                    if (method.GetParameters()[i] == null || args[i] == null)
                        msg += "\r\n null";
                    else
                        msg += "\r\n" + method.GetParameters()[i].Name + "=" + args[i].ToString();
                }
                msg += "\r\n\r\nStackTrace:\r\n";
                msg += ex.StackTrace;
                // Debug.Write is compiled only into builds with DEBUG defined, so release builds
                // keep just the event.
                Debug.Write(msg + ex.Message, method.Name);
            }
            catch (Exception me)
            {
                CatchNewException?.Invoke(me, method, args);
            }
        }
        #endregion
        #region Static
        #region IP address function
        /// <summary>
        /// Collects the IPv4 unicast addresses of every interface of the given type that is up. An
        /// empty array means none, for example when no Ethernet adapter is active.
        /// </summary>
        public static IPAddress[] GetInterfaceIP(NetworkInterfaceType type = NetworkInterfaceType.Ethernet)
        {
            var addresses = new List<IPAddress>();
            NetworkInterface[] fNetworkInterfaces = NetworkInterface.GetAllNetworkInterfaces();
            foreach (NetworkInterface ni in fNetworkInterfaces)
            {
                if (ni.NetworkInterfaceType == type)
                {
                    if (ni.OperationalStatus == OperationalStatus.Up)
                    {
                        IPInterfaceProperties adapterProperties = ni.GetIPProperties();
                        foreach (UnicastIPAddressInformation ip in adapterProperties.UnicastAddresses)
                        {
                            if (ip.Address.AddressFamily == AddressFamily.InterNetwork)
                                addresses.Add(ip.Address);
                        }
                    }
                }
            }
            return addresses.ToArray();
        }

        /// <summary>
        /// Finds the local address the system would use to reach host by connecting a UDP socket,
        /// which only selects a route and sends no packet. Unlike the instance methods, errors here
        /// are not caught and reach the caller.
        /// </summary>
        public static IPAddress GetInternetIP(string host = "8.8.8.8")
        {
            using (Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.IP))
            {
                socket.Connect(host, 65530);
                // The local end of the connected socket carries the chosen address.
                var localep = (IPEndPoint)socket.LocalEndPoint;
                return localep.Address;
            }
        }
        #endregion
        #endregion
    }
}
