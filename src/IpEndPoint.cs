/*
 * Copies the address text, port and address family out of a socket endpoint into a plain value,
 * which the server stores for each accepted client.
 */
using System.Net;
using System.Net.Sockets;

namespace IpSocket
{
    public struct IpEndPoint
    {
        #region Property
        public string IP { get; set; }
        public int Port { get; set; }
        public AddressFamily AddressFamily { get; set; }
        #endregion

        public IpEndPoint(EndPoint point)
        {
            // The cast gives null for any endpoint that is not an IP endpoint, and the next line
            // then throws.
            var p = point as IPEndPoint;
            IP = p.Address.ToString();
            Port = p.Port;
            AddressFamily = p.AddressFamily;
        }
    }
}
