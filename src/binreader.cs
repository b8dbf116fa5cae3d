using System;
using System.IO;

namespace Dallatix
{
    /// <summary>
    /// Reads the binary image format. Every byte comes from the stream's own Read or ReadByte, and
    /// nothing is read ahead, so a hashing stream sees exactly the bytes asked for.
    /// </summary>
    public class BinReader : BinaryReader
    {
        public int Version;

        public BinReader(Stream Input) : base(Input)
        {
        }

        public UInt32 Read16()
        {
            return ReadUInt16();
        }

        public UInt32 Read32()
        {
            return ReadUInt32();
        }
    }
}
