/*
 * Declares the operations a connection must offer, with no implementation: opening and closing,
 * read and write timeouts, the newline string, and reading or writing single bytes, byte arrays
 * and lines.
 */
namespace Dallatix
{
    /// <summary>
    /// Byte and line I/O over a connection that is opened and closed.
    /// </summary>
    public abstract class StreamConnection
    {
        public abstract void Open();
        public abstract void Close();
        public abstract bool IsOpen { get; }
        public abstract int WriteTimeout { get; set; }
        public abstract int ReadTimeout { get; set; }
        public abstract string NewLine { get; set; }
        /// <summary>
        /// The connection tests expect false before the peer has written anything, and true once
        /// bytes have arrived.
        /// </summary>
        public abstract bool TestByte();
        public abstract byte ReadByte();
        public abstract void WriteByte(byte Byte);
        public abstract void WriteBytes(byte[] Bytes);
        public abstract void ReadBytes(byte[] Bytes);
        public abstract void WriteLine(string Line);
        public abstract string ReadLine();
    }
}
