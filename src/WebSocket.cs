using System;
using System.Diagnostics;
using System.IO;
using System.Net.WebSockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
namespace IpSocket
{
    public class WebSocket
    {
        public delegate void NewException(Exception ex, MethodBase method, params object[] args);
        public delegate void NewMessage(string message);

        #region Properties
        private ClientWebSocket Socket { get; set; }
        public Uri URI { get; protected set; }
        #endregion

        #region Events
        /// <summary>
        /// this event gets fired for each new socket ServerMessage
        /// </summary>
        public event NewMessage NewServerMessage;
        /// <summary>
        /// this event gets fired when the socket gets disconnected
        /// </summary>
        public event NewMessage Disconnected;
        /// <summary>
        /// this event gets fired when a new exception happens in the class
        /// </summary>
        public event NewException CatchNewException;

        public bool Connected { get; protected set; }
        private Task ListenTask { get; set; }
        #endregion
        #region Methods

        /// <summary>
        /// No initialized value. A problem will happen if you call Send or Listen before connecting
        /// </summary>
        public WebSocket()
        {
            try
            {
                Connected = false;
                // A placeholder address so URI is never null before the first Connect.
                URI = new UriBuilder("ws", "localhost").Uri;
            }
            catch (Exception ex)
            {
                CatchException(ex, MethodInfo.GetCurrentMethod());
            }
        }
        /// <summary>
        /// Tries to connect to an IP address. 
        /// </summary>
        /// <param name="uri"> the full address. for example ws://127.0.0.1/ </param>
        /// <returns>true=connected / false=failed</returns>
        public bool Connect(string uri)
        {
            try
            {
                // A string with no scheme, for example 127.0.0.1:2222, is taken as a ws address.
                var u = new UriBuilder(uri.Contains("://") ? uri : "ws://" + uri).Uri;
                return Connect(u);
            }
            catch (Exception ex)
            {
                CatchException(ex, MethodInfo.GetCurrentMethod(), uri);
            }
            return false;
        }


        /// <summary>
        /// Tries to connect to an IP address. 
        /// </summary>
        /// <param name="host">the host part. for example 127.0.0.1 </param>
        /// <param name="port">the PORT. for example 2222 </param>
        /// <param name="scheme">the scheme. mostly it is ws OR wss if you use SSL </param>
        /// <param name="msecTimeout">the connection timeout in miliseconds</param>
        /// <returns>true=connected / false=failed</returns>
        public bool Connect(string host, int port, string scheme = "ws", int msecTimeout = 3000)
        {
            try
            {
                var u = new UriBuilder(scheme, host, port).Uri;
                return Connect(u, msecTimeout);
            }
            catch (Exception ex)
            {
                CatchException(ex, MethodInfo.GetCurrentMethod(), host, port, scheme, msecTimeout);
            }
            return false;
        }
        /// <summary>
        /// Tries to connect to an IP address. 
        /// </summary>
        /// <param name="uri">the full address. for example ws://127.0.0.1/ </param>
        /// <param name="msecTimeout">the connection timeout in miliseconds</param>
        /// <returns>true=connected / false=failed</returns>
        public bool Connect(Uri uri, int msecTimeout = 3000)
        {
            bool success = false;
            try
            {
                URI = uri;
                // A new ClientWebSocket is made on every call because a ClientWebSocket can be
                // connected only once.
                Socket = new ClientWebSocket();
                // Wait returns false when the timeout elapses first, for example after 3000 ms by
                // default; the socket is then aborted, so a connect that completes later leaves
                // no connection open.
                success = Socket.ConnectAsync(uri, CancellationToken.None).Wait(msecTimeout);
                if (!success)
                    Socket.Abort();
            }
            catch (Exception ex)
            {
                CatchException(ex, MethodInfo.GetCurrentMethod(), uri, msecTimeout);
            }
            if (success)
            {
                try
                {
                    Connected = true;
                    // The listener is started only after a successful connect, because Listen
                    // reads Socket.State and exits at once on a socket that is not Open.
                    ListenTask = new Task(Listen);
                    ListenTask.Start();
                }
                catch (Exception ex)
                {
                    CatchException(ex, MethodInfo.GetCurrentMethod(), uri, msecTimeout);
                }
            }
            return success;
        }

        public Task Send(string message)
        {
            Task result = null;
            try
            {
                // Encoding.Default is used on both send and receive, so the peer must use the same
                // encoding for text to round-trip.
                var segment = new ArraySegment<byte>(Encoding.Default.GetBytes(message));
                // Returns the pending send task; the caller awaits it. Null is returned when the
                // call threw, including before any Connect when Socket is still null.
                result = Socket.SendAsync(segment, WebSocketMessageType.Text, true, CancellationToken.None);
            }
            catch (Exception ex)
            {
                CatchException(ex, MethodInfo.GetCurrentMethod(), message);
            }
            return result;
        }

        public void Listen()
        {
            try
            {
                var buffer = new ArraySegment<byte>(new byte[65535]);
                var received = new MemoryStream();
                var ct = new CancellationToken();
                while (Socket.State == WebSocketState.Open)
                {
                    try
                    {
                        // Blocks this background thread until a frame arrives; the token is never
                        // cancelled, so the wait ends only when a frame comes in or the receive
                        // fails. The frames are gathered until the end of the message, so a message
                        // larger than the 65535-byte buffer arrives as one NewServerMessage call.
                        var res = Socket.ReceiveAsync(buffer, ct); res.Wait(ct);
                        received.Write(buffer.Array, 0, res.Result.Count);
                        if (!res.Result.EndOfMessage)
                            continue;
                    }
                    catch (Exception ex)
                    {
                        CatchNewException?.Invoke(ex, MethodInfo.GetCurrentMethod());
                    }
                    // A Close frame or a failed receive leaves the socket no longer Open: no
                    // message was received, so the loop ends.
                    if (Socket.State != WebSocketState.Open)
                        break;
                    string message = Encoding.Default.GetString(received.ToArray());
                    received.SetLength(0);
                    NewServerMessage?.Invoke(message);
                }
                // Reached once the socket leaves the Open state; Disconnected is raised once per
                // Listen run with the final state text.
                Connected = false;
                Disconnected?.Invoke("Socket State = " + Socket.State.ToString());
            }
            catch (Exception ex)
            {
                CatchException(ex, MethodInfo.GetCurrentMethod());
            }
        }

        /// <summary>
        /// this function will write the exception into debugging output and fire the CatchNewException event
        /// </summary>
        /// <param name="method">this must be a reflection to the calling method</param>
        /// <param name="ex">the exception</param>
        /// <param name="args">the input argument of the called method. it will be written into the output</param>
        private void CatchException(Exception ex, MethodBase method, params object[] args)
        {
            // this event will notify the parent/user of the class about the hapenning of the exception
            CatchNewException?.Invoke(ex, method, args);
            try
            {
                string s = "Method Name:" + method.Name;
                s += "\r\nParameters:";
                // Assumes args are given in the same order as the method's parameters; more args
                // than parameters throws here and is reported by the inner catch.
                for (int i = 0; i < args.Length; i++)
                {
                    if (method.GetParameters()[i] == null || args[i] == null)
                        s += $"\r\n null";
                    else
                        s += $"\r\n{method.GetParameters()[i].Name}={args[i].ToString()}";
                }
                s += "\r\n";
                Debug.Write(s + ex.Message, method.Name);
            }
            catch (Exception ex2)
            {
                Debug.Write(ex2.Message, MethodBase.GetCurrentMethod().Name);
            }
        }

        #endregion

    }

}
