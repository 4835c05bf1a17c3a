using System.Linq;
using Xunit;

namespace IpSocket.Tests
{
    public class SocketMessageTests
    {
        [Fact]
        public void FrameReadsBackAndDetectsDamage()
        {
            var bytes = SocketMessage.Create("héllo ✓").Output;
            var message = new SocketMessage(bytes, true);
            Assert.Equal("héllo ✓", message.Text);
            Assert.True(message.IsValid);

            /* one flipped content byte */
            bytes[bytes.Length - 1] ^= 1;
            Assert.False(new SocketMessage(bytes, true).IsValid);

            /* a size bigger than the bytes that follow it */
            var cut = bytes.Take(bytes.Length - 2).ToArray();
            Assert.False(new SocketMessage(cut, true).IsValid);
        }
    }
}
