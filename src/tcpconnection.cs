/*
 * Implements the StreamConnection byte and line operations over a TCP socket's NetworkStream.
 * TcpConnection holds the TcpClient and the stream, and the subclasses differ only in Open:
 * TcpClientConnection connects to the host and port it was given, TcpServerConnection takes an
 * already connected client. Stream stays unset until Open, so timeouts, reads and writes all need
 * Open first. Lines are ASCII text ended by the NewLine string, which must be set before line
 * operations.
 */
using System;

using System.IO;
using System.Net.Sockets;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Dallatix
{
    public abstract class TcpConnection : StreamConnection
    {
        protected TcpClient Client;
        public NetworkStream Stream;
        private string NewLineString;

        /// <summary>
        /// Any error while closing is ignored.
        /// </summary>
        override public void Close()
        {
            try
            {
                Client.Close();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Reports the socket state as of its last I/O operation, not a live probe of the peer.
        /// </summary>
        public override bool IsOpen
        {
            get
            {
                return Client.Connected;
            }
        }

        public override int WriteTimeout
        {
            get
            {
                return Stream.WriteTimeout;
            }
            set
            {
                Stream.WriteTimeout = value;
            }
        }

        public override int ReadTimeout
        {
            get
            {
                return Stream.ReadTimeout;
            }
            set
            {
                Stream.ReadTimeout = value;
            }
        }

        public override string NewLine
        {
            get
            {
                return NewLineString;
            }
            set
            {
                NewLineString = value;
            }
        }

        /// <summary>
        /// True only when bytes are already received and waiting; it does not block.
        /// </summary>
        public override bool TestByte()
        {
            return Stream.DataAvailable;
        }

        /// <summary>
        /// End of stream means the peer closed; it becomes an exception, so callers always get a
        /// real byte.
        /// </summary>
        public override byte ReadByte()
        {
            int Value = Stream.ReadByte();
            if (Value < 0)
            {
                throw new System.ApplicationException("Connection was closed by remote host");
            }
            return (byte)Value;
        }

        public override void WriteByte(byte Byte)
        {
            Stream.WriteByte(Byte);
        }

        public override void WriteBytes(byte[] Bytes)
        {
            Stream.Write(Bytes, 0, Bytes.Length);
        }

        /// <summary>
        /// Stream.Read may return fewer bytes than asked, so this loops until the array is full; a
        /// zero-byte read means the peer closed.
        /// </summary>
        public override void ReadBytes(byte[] Bytes)
        {
            int Offset = 0;
            int Remaining = Bytes.Length;

            while (Remaining > 0)
            {
                int Count = Stream.Read(Bytes, Offset, Remaining);
                if (Count == 0)
                {
                    throw new System.ApplicationException("Connection was closed by remote host");
                }
                Offset += Count;
                Remaining -= Count;
            }
        }

        /// <summary>
        /// ASCIIEncoding turns non-ASCII characters into '?'; NewLine is appended and sent in the
        /// same write.
        /// </summary>
        public override void WriteLine(string Line)
        {
            byte[] Bytes = (new ASCIIEncoding()).GetBytes(Line + NewLine);
            Stream.Write(Bytes, 0, Bytes.Length);
        }

        /// <summary>
        /// Reads bytes until the NewLine sequence arrives and returns the text without it. A
        /// mismatch keeps the partially matched bytes in the line. A NewLine that is null fails,
        /// and an empty one returns an empty line at once.
        /// </summary>
        public override string ReadLine()
        {
            List<byte> Line = new List<byte>();
            ASCIIEncoding Encoding = new ASCIIEncoding();
            byte[] TargetString = Encoding.GetBytes(NewLine);
            int IndexRecognized = 0;

            while(IndexRecognized < TargetString.Length)
            {
                byte Byte = ReadByte();
                if (Byte == TargetString[IndexRecognized])
                {
                    IndexRecognized++;
                }
                else
                {
                    // Moves the partially matched bytes and this byte into the line, then takes
                    // back the longest tail of them that starts the NewLine sequence again.
                    Line.AddRange(TargetString.Take(IndexRecognized));
                    Line.Add(Byte);
                    // Example with NewLine "aab" and input "aaab": the third 'a' fails at index 2,
                    // Line becomes "aaa", its tail "aa" still starts "aab", so two bytes go back
                    // and the final 'b' completes the match, giving "a".
                    while ((IndexRecognized > 0) &&
                        !Line.Skip(Line.Count - IndexRecognized).SequenceEqual(TargetString.Take(IndexRecognized)))
                    {
                        IndexRecognized--;
                    }
                    Line.RemoveRange(Line.Count - IndexRecognized, IndexRecognized);
                }
            }

            byte[] Bytes = Tools.CopyBytesFrom(Line);
            return Encoding.GetString(Bytes, 0, Bytes.Length);
        }
    }

    public class TcpClientConnection : TcpConnection
    {
        private string HostName;
        private int Port;

        public TcpClientConnection(string HostName, int Port)
        {
            // The client starts unconnected; Open makes the connection.
            Client = new TcpClient();
            this.HostName = HostName;
            this.Port = Port;
        }

        override public void Open()
        {
            try
            {
                Client.Connect(HostName, Port);
                Stream = Client.GetStream();
            }
            catch (Exception)
            {
                throw;
            }
        }
    }

    public class TcpServerConnection : TcpConnection
    {
        /// <summary>
        /// Wraps a client that is already connected, such as one accepted by a listener; Open only
        /// fetches its stream.
        /// </summary>
        public TcpServerConnection(TcpClient Client)
        {
            this.Client = Client;
        }

        override public void Open()
        {
            Stream = Client.GetStream();
        }
    }
}
