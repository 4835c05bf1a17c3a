/*
 * Runs TcpSocket servers and clients over loopback on ports the OS picks, and collects their
 * events in BlockingCollections. The tests check connect and disconnect reports, the three
 * ServerSend lookups, message order and SendSync replies and timeouts. They also check failed
 * connects and GetInternetIP. Each test subscribes its handlers before ServerRun or Connect so
 * that no early event is missed. Every socket is closed and every server stopped in finally.
 * FreePort and Next are internal static so that WebSocketTests can import them.
 */
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace IpSocket.Tests
{
    public class TcpSocketTests
    {
        const string Host = "127.0.0.1";

        /// <summary>
        /// Binds port 0 so the OS picks a free port, reads that port, then stops the listener. A
        /// TcpSocket server can then bind the port, or, with nothing listening, a connect to it is
        /// refused.
        /// </summary>
        internal static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /* waits at most 5 s for the next event */
        internal static T Next<T>(BlockingCollection<T> events)
        {
            // TryTake turns a missing event into a failed assert with this message instead of a
            // test that blocks forever.
            Assert.True(events.TryTake(out var item, 5000), "no event within 5 s");
            return item;
        }

        /// <summary>
        /// Returns the client's own local port, which is the port the server sees for that
        /// connection and the key ServerSend(host, port, text) matches on.
        /// </summary>
        static int LocalPort(TcpClient socket) => ((IPEndPoint)socket.Client.LocalEndPoint).Port;

        [Fact]
        public void ServerAndAsyncClientsExchangeMessages()
        {
            int port = FreePort();
            var server = new TcpSocket();
            var joined = new BlockingCollection<TcpClient>();
            var fromClients = new BlockingCollection<string>();
            server.NewClientConnected += (client, time) => joined.Add(client);
            server.NewClientMessage += (client, message) => fromClients.Add(message);
            TcpSocket first = new TcpSocket(), second = new TcpSocket();
            BlockingCollection<string> toFirst = new BlockingCollection<string>(), toSecond = new BlockingCollection<string>();
            first.NewServerMessage += toFirst.Add;
            second.NewServerMessage += toSecond.Add;
            try
            {
                server.ServerRun(Host, port);
                Assert.True(first.Connect(Host, port));
                // The first client taken from joined is kept for the direct ServerSend and for the
                // GetIP and GetPort checks.
                var firstOnServer = Next(joined);
                Assert.True(second.Connect(Host, port, 1000));
                Next(joined);
                Assert.Equal(Host, server.GetIP(firstOnServer));
                Assert.Equal(LocalPort(first), server.GetPort(firstOnServer));

                first.Send("hello");
                Assert.Equal("hello", Next(fromClients));

                Assert.True(server.ServerSend(firstOnServer, "one"));
                Assert.Equal("one", Next(toFirst));
                Assert.True(server.ServerSend(Host, "two"));
                Assert.Equal("two", Next(toFirst));
                Assert.True(server.ServerSend(Host, LocalPort(second), "three"));
                Assert.Equal("three", Next(toSecond));

                Assert.False(server.ServerSend("127.0.0.2", "lost"));
                Assert.False(server.ServerSend(Host, port, "lost"));
            }
            finally
            {
                first.Close();
                second.Close();
                server.ServerStop();
            }
        }

        [Fact]
        public void MessagesSentBackToBackAllArrive()
        {
            int port = FreePort();
            var server = new TcpSocket();
            var joined = new BlockingCollection<TcpClient>();
            var fromClient = new BlockingCollection<string>();
            server.NewClientConnected += (client, time) => joined.Add(client);
            server.NewClientMessage += (client, message) => fromClient.Add(message);
            var socket = new TcpSocket();
            var fromServer = new BlockingCollection<string>();
            socket.NewServerMessage += fromServer.Add;
            var longText = new string('x', 100000);
            try
            {
                server.ServerRun(Host, port);
                Assert.True(socket.Connect(Host, port));
                var onServer = Next(joined);

                socket.Send("a");
                socket.Send("b");
                socket.Send(longText);
                // Three frames written without a pause, one of them 100000 characters long, must
                // arrive as three separate messages in the order they were sent.
                Assert.Equal(new[] { "a", "b", longText }, new[] { Next(fromClient), Next(fromClient), Next(fromClient) });

                server.ServerSend(onServer, "c");
                server.ServerSend(onServer, "d");
                server.ServerSend(onServer, longText);
                var replies = new[] { Next(fromServer), Next(fromServer), Next(fromServer) };
                // The replies are sorted by length and then by text before comparing, so only
                // their content is asserted, not the order the client raised them in.
                Assert.Equal(new[] { "c", "d", longText }, replies.OrderBy(m => m.Length).ThenBy(m => m));
            }
            finally
            {
                socket.Close();
                server.ServerStop();
            }
        }

        [Fact]
        public void SyncClientGetsReplyOrTimesOut()
        {
            int port = FreePort();
            var server = new TcpSocket();
            server.NewClientMessage += (client, message) => server.ServerSend(client, "echo " + message);
            server.ServerRun(Host, port);
            int silentPort = FreePort();
            var silent = new TcpSocket();
            silent.ServerRun(Host, silentPort);
            TcpSocket socket = new TcpSocket(), waiting = new TcpSocket(), both = new TcpSocket();
            var invalid = new BlockingCollection<string>();
            socket.InvalidServerData += invalid.Add;
            waiting.InvalidServerData += invalid.Add;
            try
            {
                Assert.True(socket.ConnectSync(Host, port));
                Assert.Equal("echo hi", socket.SendSync("hi"));

                /* bytes left from before are cleared, not taken as the reply */
                Assert.True(server.ServerSend(Host, "stale"));
                // Waiting until the stale frame sits in the receive buffer makes SendSync meet
                // leftover bytes before its own reply arrives.
                Assert.True(SpinWait.SpinUntil(() => socket.Available > 0, 5000));
                Assert.Equal("echo again", socket.SendSync("again"));
                // The cleared bytes are reported through InvalidServerData, and the report is
                // expected to end with these hex bytes.
                Assert.EndsWith("73 74 61 6C 65", Next(invalid));

                /* after Connect, the listen thread leaves the reply to SendSync, then reads on */
                var longText = new string('x', 8000000);
                var toBoth = new BlockingCollection<string>();
                both.NewServerMessage += toBoth.Add;
                Assert.True(both.Connect(Host, port));
                // A reply of more than 8 MB must still reach SendSync within 5 s, even though the
                // listening thread started by Connect is also running on this socket.
                Assert.Equal("echo " + longText, both.SendSync(longText, 5000));
                Assert.True(server.ServerSend(Host, LocalPort(both), "later"));
                Assert.Equal("later", Next(toBoth));

                Assert.True(waiting.ConnectSync(Host, silentPort));
                // The silent server never answers, so after 300 ms SendSync returns an empty
                // string and reports a message that contains Time Out.
                Assert.Equal("", waiting.SendSync("hi", 300));
                Assert.Contains("Time Out", Next(invalid));
            }
            finally
            {
                socket.Close();
                waiting.Close();
                both.Close();
                server.ServerStop();
                silent.ServerStop();
            }
        }

        [Fact]
        public void DisconnectAndServerStopEndConnections()
        {
            int port = FreePort();
            var server = new TcpSocket();
            BlockingCollection<TcpClient> joined = new BlockingCollection<TcpClient>(), left = new BlockingCollection<TcpClient>();
            server.NewClientConnected += (client, time) => joined.Add(client);
            server.ClientDisconnected += (client, time) => left.Add(client);
            TcpSocket leaving = new TcpSocket(), staying = new TcpSocket();
            BlockingCollection<string> leavingErrors = new BlockingCollection<string>(), stayingErrors = new BlockingCollection<string>();
            leaving.ConnectionError += leavingErrors.Add;
            staying.ConnectionError += stayingErrors.Add;
            try
            {
                server.ServerRun(Host, port);
                Assert.True(leaving.Connect(Host, port));
                var leavingOnServer = Next(joined);
                Assert.True(staying.Connect(Host, port));
                Next(joined);

                leaving.Disconnect();
                // Disconnect makes the server raise ClientDisconnected with the same TcpClient
                // instance it passed to NewClientConnected. It also makes the leaving client raise
                // its own ConnectionError.
                Assert.Same(leavingOnServer, Next(left));
                Next(leavingErrors);

                /* clients join and leave while sends look them up */
                var failedSends = new BlockingCollection<string>();
                server.CatchNewException += (ex, method, args) => { if (method.Name == "ServerSend") failedSends.Add(ex.Message); };
                var done = new CancellationTokenSource();
                // Port 1 belongs to no client, so each send is a lookup that finds nothing. The
                // loop runs until cancelled while 100 clients connect and are disposed. Any
                // exception that ServerSend catches while the client list changes ends up in
                // failedSends.
                var lookups = Task.Factory.StartNew(() => { while (!done.IsCancellationRequested) server.ServerSend(Host, 1, "lost"); }, TaskCreationOptions.LongRunning);
                for (int i = 0; i < 100; i++)
                    using (var passing = new TcpSocket())
                        passing.Connect(Host, port);
                // Once all the passing clients are gone, only staying should remain in ClientList.
                Assert.True(SpinWait.SpinUntil(() => server.ClientList.Count == 1, 5000));
                done.Cancel();
                Assert.True(lookups.Wait(5000));
                Assert.Empty(failedSends);

                // Stopping the server drops the remaining connection, so staying reports a
                // ConnectionError and ClientList is emptied.
                server.ServerStop();
                Next(stayingErrors);
                Assert.Empty(server.ClientList);
            }
            finally
            {
                leaving.Close();
                staying.Close();
                server.ServerStop();
            }
        }

        [Fact]
        public void ConnectToClosedPortFails()
        {
            int port = FreePort();
            var sockets = new[] { new TcpSocket(), new TcpSocket(), new TcpSocket() };
            try
            {
                // Nothing listens on the port from FreePort, so Connect, Connect with a 1000 ms
                // timeout and ConnectSync each return false.
                Assert.False(sockets[0].Connect(Host, port));
                Assert.False(sockets[1].Connect(Host, port, 1000));
                Assert.False(sockets[2].ConnectSync(Host, port));
            }
            finally
            {
                foreach (var socket in sockets)
                    socket.Close();
            }
        }

        [Fact]
        public void GetInternetIPConnectsThroughTheGivenAddress()
        {
            // Assert.Equal compares IPAddress values, so the returned loopback address matches
            // even when it is a different instance.
            Assert.Equal(IPAddress.Loopback, TcpSocket.GetInternetIP("127.0.0.1"));
        }
    }
}
