/*
 * Frames a byte payload for TCP as one head byte, a four-byte length, a SHA-256 digest of the
 * payload and then the payload, and parses that layout back from a byte array or a connected
 * stream. The content constructor computes the header from the payload. The header constructor and
 * Read first rebuild Headers and IndexOf, then copy bytes straight into the size and hash arrays
 * those collections point at. Read does not check the digest; IsValid recomputes it when asked.
 * Errors inside the constructors, Read, Send and HeaderIndex are caught and passed to the static
 * CatchNewException event, so callers get a partly filled object instead of an exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;

namespace IpSocket
{
    public class SocketData
    {
        /// <summary>
        /// All instances share one hasher, and every ComputeHash call locks on it because a
        /// HashAlgorithm object keeps state between calls. Its 256-bit HashSize fixes the hash
        /// field at 32 bytes.
        /// </summary>
        public static HashAlgorithm HashType = HashAlgorithm.Create("SHA256");
        public delegate void NewException(Exception ex, MethodBase method, params object[] args);

        #region Properties
        /// <summary>
        /// Concatenates the frame in wire order, so a two-byte payload gives 1 + 4 + 32 + 2 = 39
        /// bytes; head is written as stored, not recomputed.
        /// </summary>
        public byte[] Output
        {
            get
            {
                List<byte> output = new List<byte>();
                output.Add(head);
                output.AddRange(size);
                output.AddRange(hash);
                output.AddRange(content);
                return output.ToArray();
            }
        }

        public int Size
        {
            // The length is read in the machine's byte order, the same order the setter writes, so
            // frames only round-trip between machines of the same endianness.
            get => BitConverter.ToInt32(size, 0);
            // The setter replaces the size array with a new one, so Headers and IndexOf built
            // earlier still point at the old array until HeaderIndex runs again.
            protected set => size = BitConverter.GetBytes(value);
        }

        public byte[] Hash
        {
            // Returns a copy, so callers cannot alter the stored digest.
            get => (byte[])hash.Clone();
            protected set
            {
                // A value of the wrong length is silently ignored and the previous hash stays.
                if (value.Length == HashType.HashSize / 8)
                    hash = value;
            }
        }

        public List<byte> Content
        {
            get => new List<byte>(content);
            // A null list leaves the existing content in place instead of clearing it.
            protected set => content = value?.ToArray() ?? content;
        }

        public bool IsValid
        {
            get
            {
                byte[] hash_content;
                // Recomputes the digest of the current content. The frame is valid only if that
                // digest matches the stored hash and the content length equals Size; a frame whose
                // Size says 10 but carries 8 bytes fails.
                lock (HashType) hash_content = HashType.ComputeHash(content);
                var ValidHash = Hash.SequenceEqual(hash_content);
                var valid_size = Content.Count == Size;
                return valid_size && ValidHash;
            }
        }

        /// <summary>
        /// True only when both the head byte and the length read as zero. A new instance starts
        /// with head 1, so it is not empty until a read stores a zero head.
        /// </summary>
        public bool IsEmpty => head == 0 & Size == 0;

        public bool IsOverRead => OverRead.Length != 0;
        #endregion

        #region Values
        /// <summary>
        /// head starts at 1 for its own byte. The content constructor adds each header length to
        /// it, so it becomes the content offset: 37 with SHA-256.
        /// </summary>
        protected byte head { get; set; } = 1;
        protected byte[] size { get; set; } = new byte[4];
        protected byte[] hash { get; set; } = new byte[HashType.HashSize / 8];
        protected byte[] content { get; set; } = new byte[0];

        protected List<byte[]> Headers { get; set; } = new List<byte[]>();
        /// <summary>
        /// Headers and IndexOf hold the very arrays used as fields. The dictionary compares byte[]
        /// keys by reference, so lookups only work with the current size, hash and content objects.
        /// </summary>
        protected Dictionary<byte[], int> IndexOf { get; set; } = new Dictionary<byte[], int>();

        /// <summary>
        /// Holds bytes that Read took beyond head plus Size; it stays empty otherwise.
        /// </summary>
        public byte[] OverRead { get; set; } = new byte[0];
        #endregion       

        public SocketData()
        {

        }

        /// <summary>
        /// With withHeader false, data is the payload and the header is computed from it; with
        /// true, data is a whole frame in the Output layout and is parsed.
        /// </summary>
        public SocketData(byte[] data, bool withHeader = false)
        {
            try
            {
                // Must run before the copies below, because they write into the arrays listed in
                // Headers.
                HeaderIndex();

                if (withHeader)
                {
                    /* =================
                     * Construct from data
                     * =================*/
                    /* read head */
                    int k = 0;
                    head = data[k];
                    k++;

                    /* read headers */
                    for (int i = 0; i < Headers.Count; i++)
                    {
                        // Headers[i] is the size or hash field itself, so after this loop Size and
                        // Hash reflect the frame. A frame shorter than 37 bytes makes Array.Copy
                        // throw into the catch.
                        Array.Copy(data, k, Headers[i], 0, Headers[i].Length);
                        k += Headers[i].Length;
                    }

                    /* read content */
                    int length = Size;
                    // k here is the sum of the header lengths, not the received head byte. A
                    // negative or oversized length is refused before allocation: a 40-byte frame
                    // whose size says 10 leaves only 40 - 37 = 3 bytes and throws.
                    if (length < 0 || length > data.Length - k)
                        throw new ArgumentException("Content size exceeds data length.", nameof(data));
                    content = new byte[length];
                    Array.Copy(data, k, content, 0, content.Length);
                }
                else
                {
                    /* =================
                     * Construct from content
                     * =================*/
                    foreach (byte[] item in Headers)
                        head += (byte)item.Length;
                    // head already holds 1 + 4 + 32 = 37, summed from the header arrays before
                    // this setter replaces size with a new array.
                    Size = data.Length;
                    lock (HashType) Hash = HashType.ComputeHash(data);
                    Content = new List<byte>(data);
                }
            }
            catch (Exception ex)
            {
                // The instance is left as far as it got, and the arguments are reported in
                // parameter order.
                CatchException(ex, MethodBase.GetCurrentMethod(), new object[] { data, withHeader });
            }
        }

        /// <summary>
        /// Reads one frame from the client's stream into this instance and returns it. The header
        /// comes from one blocking call and the payload from a second phase.
        /// </summary>
        public SocketData Read(TcpClient socket)
        {
            try
            {
                /* -- Read head, Size, Hash
                 * --- Add Indexed at HEAD 
                 * --- Add overread bytes
                 * - Read content (Over Read)
                 * */
                HeaderIndex();

                /* read from steam */
                NetworkStream stream = socket.GetStream();
                // Only the first 37 bytes of this 255-byte buffer are requested below, so the
                // header read never consumes payload bytes.
                byte[] read_buffer = new byte[byte.MaxValue];
                /* the header can come in several reads */
                int len = stream.ReadAtLeast(read_buffer.AsSpan(0, IndexOf[content]), IndexOf[content], false);

                /* head */
                int index = 0;
                // len is 37 unless the stream ended early, because ReadAtLeast with
                // throwOnEndOfStream false returns fewer bytes only at end of stream.
                head = read_buffer[index++];

                /* headers */
                for (int i = 0; i < Headers.Count; i++)
                {
                    var h = Headers[i];
                    // h is the size or hash field itself, so these copies set Size and Hash.
                    Array.Copy(read_buffer, index, h, 0, h.Length);
                    index += h.Length;
                }

                /* content */
                index = head;
                // The payload offset comes from the received head byte here, not from the header
                // lengths.
                int length = Size;
                // At most 37 bytes were read, so this branch is taken only when head + Size fits
                // in them, such as an empty payload with head 37. Head 37 with Size 2 goes to the
                // else branch.
                if (len >= (long)head + length)
                {
                    /* - read steam all in buffer,make sure
                     */
                    content = new byte[length];
                    Array.Copy(read_buffer, index, content, 0, length);

                    /* - read over a socket message
                     */
                    if (len > head + length)
                    {
                        /* check if overread
                         */
                        OverRead = new byte[len - (head + length)];
                        // Bytes past head + Size are kept in OverRead instead of being dropped.
                        Array.Copy(read_buffer, head + length, OverRead, 0, OverRead.Length);
                    }
                }
                else
                {                    
                    /* - content bigger than buffer / socket stram closed
                     * read new byte[] to global content by from buffer_size
                     */
                    int readed = len - head;
                    // readed counts payload bytes already in read_buffer; it is zero when head is
                    // 37 and all 37 header bytes were read.
                    var received = new MemoryStream();

                    received.Write(read_buffer, index, readed);
                    // The chunk buffer is the remaining payload size, capped by the socket's
                    // receive buffer size and at least 1, so a two-byte payload gets a two-byte
                    // buffer.
                    read_buffer = new byte[Math.Max(1, Math.Min(length - readed, socket.ReceiveBufferSize))];
                    while (readed < length)
                    {
                        // Each read asks for no more than the bytes still missing, so this path
                        // never reads into the next frame.
                        len = stream.Read(read_buffer, 0, Math.Min(read_buffer.Length, length - readed));
                        // A zero-byte read means the peer closed before the payload was complete.
                        // The exception goes to the catch, and content keeps its earlier value.
                        if (len <= 0)
                            throw new EndOfStreamException();
                        received.Write(read_buffer, 0, len);
                        readed += len;
                    }
                    content = received.ToArray();
                }
            }
            catch (Exception er)
            {
                CatchException(er, MethodBase.GetCurrentMethod(), new object[] { socket });
            }
            // The instance is returned even after an error, so callers see failure only through
            // IsEmpty, IsValid or the event.
            return this;
        }

        /// <summary>
        /// Writes the whole frame in one call; a write error goes to the event and is not rethrown.
        /// </summary>
        public SocketData Send(TcpClient socket)
        {
            try
            {
                var output = Output;
                socket.GetStream().Write(output, 0, output.Length);
            }
            catch (Exception ex)
            {
                CatchException(ex, MethodBase.GetCurrentMethod(), new object[] { socket });
            }
            return this;
        }

        /// <summary>
        /// Rebuilds the header list and offsets from the current size, hash and content arrays:
        /// size at 1, hash at 5, content at 37. It must run again whenever one of those fields is
        /// replaced, because both collections keep the old array references.
        /// </summary>
        private void HeaderIndex()
        {
            try
            {
                /* =================
                 * Header length indexer
                 * =================*/
                /* Header & Index */
                Headers = new List<byte[]>();
                Headers.Add(size);
                Headers.Add(hash);
                IndexOf = new Dictionary<byte[], int>();
                int index = 1;
                IndexOf.Add(size, index);
                index += size.Length;
                IndexOf.Add(hash, index);
                index += hash.Length;
                IndexOf.Add(content, index);
            }
            catch (Exception ex)
            {
                CatchException(ex, MethodBase.GetCurrentMethod());
            }
        }

        /// <summary>
        /// A hex dump of the whole frame, with bytes joined by dashes such as 01-02-00.
        /// </summary>
        public override string ToString() => BitConverter.ToString(Output);

        #region Error Event
        /// <summary>
        /// The event is static, so every subscriber hears errors from every SocketData and
        /// SocketMessage instance in the process.
        /// </summary>
        public static event NewException CatchNewException;
        protected static void CatchException(Exception ex, MethodBase method, params object[] args)
        {
            // Listeners are told first. An error while formatting the details is raised as a
            // second event with the same method and arguments.
            CatchNewException?.Invoke(ex, method, args);
            try
            {
                string msg = "\r\nEeception:\r\n";
                msg += ex.Message + "\r\n";
                msg += "\r\nMethod Name:" + method.Name;
                msg += "\r\nParameters:";
                // args are matched to the method's parameters by position, so callers pass them in
                // declaration order.
                for (int i = 0; i < args.Length; i++)
                {
                    if (method.GetParameters()[i] == null || args[i] == null)
                        msg += "\r\n null";
                    else
                        msg += "\r\n" + method.GetParameters()[i].Name + "=" + args[i].ToString();
                }
                msg += "\r\n\r\nStackTrace:\r\n";
                msg += ex.StackTrace;
            }
            catch (Exception me)
            {
                CatchNewException?.Invoke(me, method, args);
            }
        }
        #endregion
    }
}
