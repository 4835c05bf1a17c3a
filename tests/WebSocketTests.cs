/*
 * Tests the WebSocket client against an HttpListener echo server on a free port. The server sends
 * back each echo split into two fragments and then closes. The client therefore has to join the
 * fragments into one message and report the close exactly once. A second test checks how failures
 * are reported when Send comes before any connection and when Connect targets a port with no
 * listener.
 */
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;
using Xunit;
using static IpSocket.Tests.TcpSocketTests;

namespace IpSocket.Tests
{
    public class WebSocketTests
    {
        /* HttpListener server: echoes the given number of text frames, each as two fragments, then closes */
        static Task EchoThenClose(HttpListener listener, int frames) => Task.Run(async () =>
        {
            var socket = (await (await listener.GetContextAsync()).AcceptWebSocketAsync(null)).WebSocket;
            var buffer = new byte[1024];
            for (int i = 0; i < frames; i++)
            {
                var received = await socket.ReceiveAsync(buffer, CancellationToken.None);
                // Each echo goes out as its first byte with endOfMessage false, then the rest with
                // true; the slice of received.Count - 1 needs messages of at least one byte.
                await socket.SendAsync(new ArraySegment<byte>(buffer, 0, 1), WebSocketMessageType.Text, false, CancellationToken.None);
                await socket.SendAsync(new ArraySegment<byte>(buffer, 1, received.Count - 1), WebSocketMessageType.Text, true, CancellationToken.None);
            }
            await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "done", CancellationToken.None);
        });

        [Fact]
        public void EchoesThenDisconnectsOnce()
        {
            int port = FreePort();
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            var server = EchoThenClose(listener, 2);
            var socket = new WebSocket();
            BlockingCollection<string> messages = new BlockingCollection<string>(), disconnected = new BlockingCollection<string>();
            socket.NewServerMessage += messages.Add;
            socket.Disconnected += disconnected.Add;
            try
            {
                Assert.True(socket.Connect($"ws://127.0.0.1:{port}/"));
                socket.Send("one").Wait(5000);
                socket.Send("two").Wait(5000);
                Assert.Equal("one", Next(messages));
                Assert.Equal("two", Next(messages));
                // The server's close is reported through Disconnected, and the text carries the
                // socket state.
                Assert.Equal("Socket State = CloseReceived", Next(disconnected));
                Assert.True(server.Wait(5000));
                // After the server task has ended, no extra message and no second Disconnected may
                // have arrived.
                Assert.Empty(messages);
                Assert.Empty(disconnected);
            }
            finally
            {
                listener.Close();
            }
        }

        [Fact]
        public void FailedConnectAndEarlySendReportFailure()
        {
            var socket = new WebSocket();
            var errors = new BlockingCollection<Exception>();
            socket.CatchNewException += (ex, method, args) => errors.Add(ex);
            // Send before Connect returns null instead of a Task and raises CatchNewException.
            Assert.Null(socket.Send("early"));
            Next(errors);
            // Nothing listens on the fresh port, so Connect returns false and raises a second
            // CatchNewException.
            Assert.False(socket.Connect($"ws://127.0.0.1:{FreePort()}/"));
            Next(errors);
        }
    }
}
