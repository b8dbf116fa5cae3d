using System;
using System.IO;

namespace Dallatix
{
    /// <summary>
    /// Writes the binary image format read by BinReader. Version holds the format version that
    /// the caller writes.
    /// </summary>
    public class BinWriter : BinaryWriter
    {
        public int Version;

        public BinWriter(Stream Output, int Version) : base(Output)
        {
            this.Version = Version;
        }

        public void Write16(UInt32 Value)
        {
            Write((UInt16)Value);
        }

        public void Write32(UInt32 Value)
        {
            Write(Value);
        }

        public void WriteString(string Value)
        {
            Write(Value);
        }
    }
}
