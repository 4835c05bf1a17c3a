/*
 * Adds a UTF-8 text view on top of the framed payload. A message built from a string or a byte
 * array decodes its payload into Text, and a read from a client fills Text from the received
 * content.
 */
using System;
using System.Net.Sockets;
using System.Reflection;
using System.Text;

namespace IpSocket
{
    public class SocketMessage : SocketData
    {
        protected static Encoding UFT8 = Encoding.UTF8;
        public string Text { get; protected set; } = "";

        #region Creator
        public SocketMessage()
        {

        }

        /// <summary>
        /// Hides the base Read rather than overriding it, so Text is filled only when the call goes
        /// through a SocketMessage-typed reference.
        /// </summary>
        new public SocketMessage Read(TcpClient socket)
        {
            try
            {
                base.Read(socket);
                Text = UFT8.GetString(content);
            }
            catch (Exception er)
            {
                CatchException(er, MethodBase.GetCurrentMethod());
            }
            return this;
        }

        public SocketMessage(byte[] data, bool withHeader = false):base (data,withHeader)
        {
            try
            {
                if (withHeader)
                    Text = UFT8.GetString(content);
                else
                    Text = UFT8.GetString(data);
            }
            catch (Exception er)
            {
                CatchException(er, MethodBase.GetCurrentMethod());
            }
        }

        /// <summary>
        /// If encoding fails, as with a null text, an empty-payload message is returned instead of
        /// null.
        /// </summary>
        public static SocketMessage Create(string text)
        {
            try
            {
                var data = UFT8.GetBytes(text);
                return new SocketMessage(data);
            }
            catch (Exception er)
            {
                CatchException(er, MethodBase.GetCurrentMethod());
            }
            return new SocketMessage(new byte[0]);
        }
        #endregion
        
        #region Overrides
        public override string ToString()
        {
            try
            {
                // Shows the text only when digest and length check out; otherwise it shows the
                // frame's hex dump.
                if (IsValid)
                    return Text;
                else
                    return base.ToString();
            }
            catch (Exception er)
            {
                CatchException(er, MethodBase.GetCurrentMethod());
            }
            return "";
        }
        #endregion
    }
}
