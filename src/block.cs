using System;
using System.Collections.Generic;

namespace Dallatix
{
    /// <summary>
    /// One contiguous run of words starting at StartAddress.
    /// </summary>
    public class Block
    {
        public UInt32 StartAddress;
        public List<UInt32> Data;

        public Block(UInt32 StartAddress)
        {
            this.StartAddress = StartAddress;
            Data = new List<UInt32>();
        }

        /// <summary>
        /// Reads what Save writes: the start address, the word count, then each word in
        /// BytesPerWord bytes, least significant first.
        /// </summary>
        public Block(BinReader br, int BytesPerWord)
        {
            StartAddress = br.Read32();
            int Count = (int)br.Read32();
            Data = new List<UInt32>(Count);
            for (int i = 0; i < Count; i++)
            {
                UInt32 Value = 0;
                for (int j = 0; j < BytesPerWord; j++)
                {
                    Value |= (UInt32)br.ReadByte() << (8 * j);
                }
                Data.Add(Value);
            }
        }

        public void Save(BinWriter bw, int BytesPerWord)
        {
            bw.Write32(StartAddress);
            bw.Write32((UInt32)Data.Count);
            foreach (UInt32 Value in Data)
            {
                for (int j = 0; j < BytesPerWord; j++)
                {
                    bw.Write((byte)(Value >> (8 * j)));
                }
            }
        }
    }
}
