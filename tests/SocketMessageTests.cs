/*
 * Checks SocketMessage framing. A frame built by Create must parse back to its text through the
 * byte constructor, and must go invalid when it is damaged. On a live TCP connection, Read must
 * wait until a whole frame has arrived, even when it comes in pieces, and the same instance must
 * then read the next frame.
 */
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace IpSocket.Tests
{
    public class SocketMessageTests
    {
        [Fact]
        public void FrameReadsBackAndDetectsDamage()
        {
            // Non-ASCII characters make the encoded byte count differ from the character count, so
            // the round trip shows the frame is sized by bytes.
            var bytes = SocketMessage.Create("héllo ✓").Output;
            var message = new SocketMessage(bytes, true);
            Assert.Equal("héllo ✓", message.Text);
            Assert.True(message.IsValid);

            /* one flipped content byte */
            bytes[bytes.Length - 1] ^= 1;
            // Changing only the last content byte is enough to make the parsed frame report
            // IsValid false.
            Assert.False(new SocketMessage(bytes, true).IsValid);

            /* a size bigger than the bytes that follow it */
            var cut = bytes.Take(bytes.Length - 2).ToArray();
            Assert.False(new SocketMessage(cut, true).IsValid);

            /* frames made on several threads at once */
            var framers = Enumerable.Range(0, 4).Select(t => Task.Factory.StartNew(() =>
            {
                // Four long-running tasks each build 2000 frames at once, and every frame must be
                // valid; all tasks must finish within 5 s.
                for (int i = 0; i < 2000; i++)
                    Assert.True(SocketMessage.Create("message " + i).IsValid);
            }, TaskCreationOptions.LongRunning)).ToArray();
            Assert.True(Task.WaitAll(framers, 5000));
        }

        [Fact]
        public void ReadTakesWholeFramesFromTheStream()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            using var sender = new TcpClient { NoDelay = true };
            sender.Connect(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
            using var receiver = listener.AcceptTcpClient();
            listener.Stop();

            /* a header that comes in two parts, the second one later */
            var frame = SocketMessage.Create("first").Output;
            sender.GetStream().Write(frame, 0, 3);
            // Only 3 bytes are written before the spin waits for them to be buffered, so Read
            // starts with a partial header and has to block until the rest arrives 100 ms later.
            Assert.True(SpinWait.SpinUntil(() => receiver.Available == 3, 5000));
            var rest = Task.Run(() => { Thread.Sleep(100); sender.GetStream().Write(frame, 3, frame.Length - 3); });
            var message = new SocketMessage();
            Assert.Equal("first", message.Read(receiver).Text);
            Assert.True(rest.Wait(5000));

            /* the same instance reads the next frame */
            SocketMessage.Create("second").Send(sender);
            Assert.Equal("second", message.Read(receiver).Text);
        }
    }
}
