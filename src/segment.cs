/*
 * Models word-addressed memory images. A Segment holds words of up to 32 bits between StartAddress
 * and EndAddress as a list of Blocks, each a start address plus a run of consecutive words, kept
 * sorted and joined when a new word makes two of them touch. Words enter through SetValue
 * (overwriting), AddValue (rejecting overlap) or the Intel HEX and Motorola S-record loaders,
 * which turn byte addresses into word addresses; they leave through the getters and three text
 * dumps. SegmentList looks segments up by name. Image reads and writes a whole list through
 * BinReader and BinWriter behind a header and guards it with an MD5 hash stored in a trailing
 * 16-byte segment named fileinfo.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;

namespace Dallatix
{
    public class Segment
    {
        public string Name; 
        public UInt32 StartAddress, EndAddress;
        public int BitsPerWord;
        /// <summary>
        /// Kept in ascending StartAddress order with no shared addresses; SetValue and AddValue
        /// rely on this when they insert before the first block that starts higher and when they
        /// join a block with its successor.
        /// </summary>
        public List<Block> Blocks;

        // internal variables
        public int DataDigits;
        public int BytesPerWord;
        /// <summary>
        /// Hex digits needed to print EndAddress, used as the pad width for every address the dumps
        /// print.
        /// </summary>
        public int AddressDigits;
        
        /// <summary>
        /// Derives the widths from BitsPerWord and EndAddress, so both must be set before it runs.
        /// For BitsPerWord 12 it gives 3 hex digits and 2 bytes per word; for EndAddress 0x1000 the
        /// loop counts 13 significant bits, so AddressDigits is (13 + 3) / 4 = 4.
        /// </summary>
        private void PreInit()
        {
            DataDigits = (BitsPerWord + 3) / 4;
            BytesPerWord = (BitsPerWord + 7) / 8;

            UInt32 temp = EndAddress;
            int cnt = 0;
            while (temp > 0)
            {
                temp >>= 1;
                cnt++;
            }
            AddressDigits = (cnt + 3) / 4;
        }

        /// <summary>
        /// The 1..32 check keeps the mask shift (32 - BitsPerWord) in SetValue and AddValue between
        /// 0 and 31, so masks run from 0x1 to 0xFFFFFFFF.
        /// </summary>
        public Segment(string Name, UInt32 StartAddress, UInt32 EndAddress, int BitsPerWord)
        {
            this.Name = Name;
            this.StartAddress = StartAddress;
            this.EndAddress = EndAddress;
            this.BitsPerWord = BitsPerWord;
            if ((BitsPerWord < 1) || (BitsPerWord > 32))
            {
                throw new MemoryException("word size must be between 1 and 32 bits");
            }
            
            PreInit();

            Blocks = new List<Block>();
        }

        /// <summary>
        /// Builds the segment entirely from the stream through Load, which takes BitsPerWord as
        /// read, without the 1..32 check the other constructor makes.
        /// </summary>
        public Segment(BinReader br)
        {
            Load(br);
        }


        // service
        public void Load(BinReader br)
        {
            // Field order must match Save: name, start, end, word width, block count, then each
            // block.
            Name = br.ReadString();
            StartAddress = br.Read32();
            EndAddress = br.Read32();
            BitsPerWord = (int)br.Read32();

            // PreInit has to run before the blocks are read, because each Block is read with the
            // BytesPerWord it computes.
            PreInit();

            int BlockCount = (int)br.Read32();

            Blocks = new List<Block>();
            for (int i = 0; i < BlockCount; i++)
            {
                Blocks.Add(new Block(br, BytesPerWord));
            }
        }

        /// <summary>
        /// Writes exactly the layout Load reads back; the block count precedes the blocks so the
        /// reader knows how many follow.
        /// </summary>
        public void Save(BinWriter bw)
        {
            bw.WriteString(Name);
            bw.Write32(StartAddress);
            bw.Write32(EndAddress);
            bw.Write32((UInt32)BitsPerWord);
            bw.Write32((UInt32)Blocks.Count);
            for (int i = 0; i < Blocks.Count; i++)
            {
                Blocks[i].Save(bw, BytesPerWord);
            }
        }

        /// <summary>
        /// Both bounds are inclusive, so EndAddress itself is a valid address.
        /// </summary>
        public void EnsureValidAddress(UInt32 Address)
        {
            if ((Address < StartAddress) || (Address > EndAddress))
            {
                throw new MemoryException(String.Format("address 0x{0} exeeds range 0x{1}-0x{2}", Address.ToString("X"), StartAddress.ToString("X"), EndAddress.ToString("X")));
            }
        }

        /// <summary>
        /// Stores a word, overwriting any existing one, masked to BitsPerWord, e.g. 0x1234 into an
        /// 8-bit segment stores 0x34. The first loop either overwrites inside a block or stops at a
        /// block ending just before Address so the word extends it; otherwise a new empty block is
        /// inserted before the first block that starts higher.
        /// </summary>
        public void SetValue(UInt32 Address, UInt32 Value)
        {
            int i;

            EnsureValidAddress(Address);

            for (i = 0; i < Blocks.Count; i++)
            {
                if ((Address >= Blocks[i].StartAddress) && (Address < Blocks[i].StartAddress + Blocks[i].Data.Count))
                {
                    Blocks[i].Data[(int)(Address - Blocks[i].StartAddress)] = Value & (UInt32.MaxValue >> (32 - BitsPerWord));
                    return;
                }
                // Address is one past this block's last word: leave with i pointing at the block
                // so the word is appended to it.
                if (Address == Blocks[i].StartAddress + Blocks[i].Data.Count)
                {
                    break;
                }
            }

            // either block not found, or we should add it before the block
            if (i == Blocks.Count)
            {
                // search for bigger address
                for (i = 0; i < Blocks.Count; i++)
                {
                    // If no block starts higher, i ends at Blocks.Count and the new block goes
                    // last.
                    if (Blocks[i].StartAddress > Address)
                    {
                        break;
                    }
                }

                // create new block
                Blocks.Insert(i, new Block(Address));
            }

            // add the value
            Blocks[i].Data.Add(Value & (UInt32.MaxValue >> (32 - BitsPerWord)));

            // check for adjacent block
            if ((i < Blocks.Count - 1) && (Blocks[i + 1].StartAddress == Address + 1))
            {
                // Example: blocks at 0x10 (3 words) and 0x14; writing 0x13 appends to the first
                // block, which now ends at 0x13, so the block at 0x14 is copied onto it and
                // removed.
                Blocks[i].Data.AddRange(Blocks[i + 1].Data);
                Blocks.RemoveAt(i + 1);
            }
        }

        /// <summary>
        /// Same placement, masking and joining as SetValue, but an address that already holds a
        /// word throws instead of being overwritten, so the loaders built on it reject overlapping
        /// records. Blocks before the stopping block are all tested for overlap.
        /// </summary>
        public void AddValue(UInt32 Address, UInt32 Value)
        {
            EnsureValidAddress(Address);

            // the address must be bigger than the addresses of all previous blocks
            int i;
            for (i = 0; i < Blocks.Count; i++)
            {
                // we can append to the existing block
                if (Address == Blocks[i].StartAddress + Blocks[i].Data.Count)
                {
                    break;
                }
                // the address already exists
                if ((Address >= Blocks[i].StartAddress) && (Address < Blocks[i].StartAddress + Blocks[i].Data.Count))
                {
                    throw new MemoryException("address intersection occured");
                }
            }

            // either block Length is 0, or we should add it before the block
            if (i == Blocks.Count)
            {
                // search for bigger address
                for (i = 0; i < Blocks.Count; i++)
                {
                    if (Blocks[i].StartAddress > Address)
                    {
                        break;
                    }
                }

                // create new block
                Blocks.Insert(i, new Block(Address));
            }

            // add the value
            Blocks[i].Data.Add(Value & (UInt32.MaxValue >> (32 - BitsPerWord)));

            // check for adjacent block
            if ((i < Blocks.Count - 1) && (Blocks[i + 1].StartAddress == Address + 1))
            {
                // Joins the next block when it starts right after the new word, so no two blocks
                // stay adjacent.
                Blocks[i].Data.AddRange(Blocks[i + 1].Data);
                Blocks.RemoveAt(i + 1);
            }
        }

        /// <summary>
        /// Stores Values at consecutive addresses; a clash part way through throws after the
        /// earlier words were already added.
        /// </summary>
        public void AddValues(UInt32 Address, UInt32[] Values)
        {
            for (int i = 0; i < Values.Length; i++)
            {
                AddValue(Address++, Values[i]);
            }
        }

        /// <summary>
        /// Copies every word of Seg to the same addresses here through AddValue, so each address
        /// must be in this segment's range and free, and each word is masked to this segment's
        /// BitsPerWord.
        /// </summary>
        public void Add(Segment Seg)
        {
            for (int i = 0; i < Seg.Blocks.Count; i++)
            {
                UInt32 Address = Seg.Blocks[i].StartAddress;
                for (int j = 0; j < Seg.Blocks[i].Data.Count; j++)
                {
                    AddValue(Address++, Seg.Blocks[i].Data[j]);
                }
            }
        }

        /// <summary>
        /// Linear scan for the block holding Address; gaps give null. No range check is made.
        /// </summary>
        public Block FindBlock(UInt32 Address)
        {
            for (int i = 0; i < Blocks.Count; i++)
            {
                Block CurrentBlock = Blocks[i];
                if ((Address >= CurrentBlock.StartAddress) && (Address < CurrentBlock.StartAddress + CurrentBlock.Data.Count))
                {
                    return CurrentBlock;
                }
            }
            return null;
        }

        public bool ValueExists(UInt32 Address)
        {
            return (FindBlock(Address) != null);
        }

        /// <summary>
        /// Throws both for addresses outside the range and for in-range addresses without a stored
        /// word; the word is indexed by its offset from the block start.
        /// </summary>
        public UInt32 GetValue(UInt32 Address)
        {
            EnsureValidAddress(Address);

            Block TheBlock = FindBlock(Address);

            if (TheBlock == null)
            {
                throw new MemoryException(String.Format("error while reading value from address 0x{0} in segment {1}",
                    Address.ToString("X"), Name));
            }

            return TheBlock.Data[(int)(Address - TheBlock.StartAddress)];
        }

        /// <summary>
        /// Any address without a stored word, including one outside the range, gives DefaultValue
        /// instead of an exception, since ValueExists makes no range check.
        /// </summary>
        public UInt32 GetValueDefault(UInt32 Address, UInt32 DefaultValue)
        {
            if (ValueExists(Address))
            {
                return GetValue(Address);
            }
            return DefaultValue;
        }

        /// <summary>
        /// Reads Count consecutive words from Address, filling gaps with DefaultValue.
        /// </summary>
        public UInt32[] GetValuesDefault(UInt32 Address, int Count, UInt32 DefaultValue)
        {
            UInt32[] Values = new UInt32[Count];
            for (int i = 0; i < Count; i++)
            {
                Values[i] = GetValueDefault(Address++, DefaultValue);
            }
            return Values;
        }

        /// <summary>
        /// True as soon as one of the Count addresses from Address holds a word; a Count of zero or
        /// less gives false.
        /// </summary>
        public bool RangeUsed(UInt32 Address, int Count)
        {
            while (Count > 0)
            {
                if (ValueExists(Address))
                {
                    return true;
                }
                Address++;
                Count--;
            }
            return false;
        }

        /// <summary>
        /// Reads a zero-terminated string, one character per word taken from the word's low 16
        /// bits. Hitting a gap or the range end before a zero word throws from GetValue.
        /// </summary>
        public string GetString(UInt32 Address)
        {
            string Result = "";
            while (true)
            {
                UInt32 Value = GetValue(Address);
                if (Value == 0)
                {
                    break;
                }
                Result = Result + (char)Value;
                Address++;
            }
            return Result;
        }

        /// <summary>
        /// Writes each character's low byte as one word and then a zero word, e.g. "AB" at 0x100
        /// fills 0x100..0x102 with 0x41, 0x42, 0. AddValue is used, so all these words must be
        /// free.
        /// </summary>
        public void SetString(UInt32 Address, string String)
        {
            for (int i = 0; i < String.Length; i++)
            {
                AddValue(Address + (UInt32)i, (byte)String[i]);
            }
            AddValue(Address + (UInt32)String.Length, 0);
        }

        /// <summary>
        /// Unlike SetString this goes through SetValue, so existing words are overwritten.
        /// </summary>
        public void SetBytes(UInt32 Address, byte[] Bytes)
        {
            for (int i = 0; i < Bytes.Length; i++)
            {
                SetValue(Address, Bytes[i]);
                Address++;
            }
        }
        
        /// <summary>
        /// Keeps only the low byte of each word; a missing word throws.
        /// </summary>
        public byte[] GetBytes(UInt32 Address, int Count)
        {
            byte[] Bytes = new byte[Count];
            for (int i = 0; i < Count; i++)
            {
                Bytes[i] = (byte)GetValue(Address);
                Address++;
            }
            return Bytes;
        }

        /// <summary>
        /// As GetBytes, but a gap takes the low byte of DefaultValue.
        /// </summary>
        public byte[] GetBytesDefault(UInt32 Address, int Count, uint DefaultValue)
        {
            byte[] Bytes = new byte[Count];
            for (int i = 0; i < Count; i++)
            {
                Bytes[i] = (byte)GetValueDefault(Address, DefaultValue);
                Address++;
            }
            return Bytes;
        }

        /// <summary>
        /// Counts stored words only, not the size of the address range.
        /// </summary>
        public int CountWords()
        {
            int CountWords = 0;
            foreach (var Block in Blocks)
            {
                CountWords += Block.Data.Count;
            }
            return CountWords;
        }

        /// <summary>
        /// Whole bytes per word times stored words, e.g. 10 words of 12 bits give 10 × 2 = 20.
        /// </summary>
        public int CountBytes()
        {
            int BytesPerWord = (BitsPerWord + 7) / 8;
            return CountWords() * BytesPerWord;
        }

        /// <summary>
        /// Lists each block in order, up to 16 words per line, each line starting with the address
        /// of its first word; lines are not aligned to multiples of 16.
        /// </summary>
        public void Dump3(StreamWriter sw)
        {
            sw.WriteLine(String.Format("segment \"{0}\"; start=0x{1}; end=0x{2}; {3} blocks", Name,
                StartAddress.ToString("X" + AddressDigits.ToString()),
                EndAddress.ToString("X" + AddressDigits.ToString()), Blocks.Count));

            for (int i = 0; i < Blocks.Count; i++)
            {
                Block CurrentBlock = Blocks[i];

                sw.WriteLine(String.Format("block {0}; start=0x{1}; length={2}", i,
                    CurrentBlock.StartAddress.ToString("X" + AddressDigits.ToString()), CurrentBlock.Data.Count));

                int j = 0;
                for (int k = 0; k < CurrentBlock.Data.Count; k++)
                {
                    if (j == 0)
                    {
                        sw.Write(String.Format("{0}:", (CurrentBlock.StartAddress + k).ToString("X" + AddressDigits.ToString())));
                    }
                    sw.Write(String.Format(" {0}", CurrentBlock.Data[k].ToString("X" + DataDigits.ToString())));
                    j++;

                    // A line ends after 16 words or at the block's last word, so each block starts
                    // on a fresh line.
                    if ((j == 16) || (k == CurrentBlock.Data.Count - 1))
                    {
                        j = 0;
                        sw.WriteLine("");
                    }
                }
                if (j > 0)
                {
                    sw.WriteLine("");
                }
            }
        }

        /// <summary>
        /// Hex-dump view: rows cover 16-word aligned address ranges, with dashes where the block
        /// holds nothing, followed by a character column built from the low byte of each word.
        /// </summary>
        public void Dump1(StreamWriter sw)
        {
            sw.WriteLine("");
            sw.WriteLine(String.Format("segment \"{0}\"; start=0x{1}; end=0x{2}; {3} blocks", Name,
                StartAddress.ToString("X" + AddressDigits.ToString()),
                EndAddress.ToString("X" + AddressDigits.ToString()), Blocks.Count));

            for (int i = 0; i < Blocks.Count; i++)
            {
                Block CurrentBlock = Blocks[i];

                sw.WriteLine(String.Format("block {0}; start=0x{1}; length={2}", i,
                    CurrentBlock.StartAddress.ToString("X" + AddressDigits.ToString()), CurrentBlock.Data.Count));

                // align
                UInt32 Address = CurrentBlock.StartAddress & ~(UInt32)15;
                // Rows start at the block start rounded down to 16; a 5-word block at 0x23 gives
                // one row from 0x20 with dashes for 0x20-0x22, values for 0x23-0x27 and dashes for
                // 0x28-0x2F.
                for (; Address < CurrentBlock.StartAddress + CurrentBlock.Data.Count; Address += 16)
                {
                    // Capacity estimate: address digits and colon, 16 values each with a leading
                    // space, two separator spaces and 16 characters.
                    StringBuilder sb = new StringBuilder(AddressDigits + 1 + 16 * (1 + DataDigits) + 2 + 16);

                    sb.AppendFormat("{0}:", Address.ToString("X" + AddressDigits.ToString()));

                    UInt32 TheAddress = Address;
                    for (int j = 0; j < 16; j++)
                    {
                        if ((TheAddress < CurrentBlock.StartAddress) || (TheAddress >= CurrentBlock.StartAddress + CurrentBlock.Data.Count))
                        {
                            sb.Append(" " + new string('-', DataDigits));
                        }
                        else
                        {
                            sb.AppendFormat(" {0}", CurrentBlock.Data[(int)(TheAddress - CurrentBlock.StartAddress)].ToString("X" + DataDigits.ToString()));
                        }
                        TheAddress++;
                    }
                    sb.Append("  ");

                    TheAddress = Address;
                    for (int j = 0; j < 16; j++)
                    {
                        if ((TheAddress >= CurrentBlock.StartAddress) && (TheAddress < CurrentBlock.StartAddress + CurrentBlock.Data.Count))
                        {
                            UInt32 Byte = CurrentBlock.Data[(int)(TheAddress - CurrentBlock.StartAddress)];
                            Byte &= 0xff;
                            // Low bytes 32 to 127 appear as characters and others as '.', while
                            // addresses outside the block get a space.
                            if ((Byte >= 32) && (Byte <= 127))
                            {
                                sb.Append((char)(Byte));
                            }
                            else
                            {
                                sb.Append(".");
                            }
                        }
                        else
                        {
                            sb.Append(" ");
                        }
                        TheAddress++;
                    }
                    sw.WriteLine(sb);
                }
            }
        }

        /// <summary>
        /// Walks every address of the declared range rather than the stored blocks, 16 per line
        /// with dashes for gaps, so output length follows EndAddress - StartAddress. Each stored
        /// address costs two linear block searches, ValueExists and then GetValue.
        /// </summary>
        public void Dump2(StreamWriter sw)
        {
            sw.WriteLine(String.Format("segment \"{0}\"; start=0x{1}; end=0x{2}; {3} blocks", Name,
                StartAddress.ToString("X" + AddressDigits.ToString()),
                EndAddress.ToString("X" + AddressDigits.ToString()), Blocks.Count));

            int j = 0;
            for (uint i = StartAddress; i != EndAddress + 1; i++)
            {
                if (j == 0)
                {
                    sw.Write(String.Format("{0}:", i.ToString("X" + AddressDigits.ToString())));
                }

                if (ValueExists(i))
                {
                    sw.Write(String.Format(" {0}", GetValue(i).ToString("X" + DataDigits.ToString())));
                }
                else
                {
                    sw.Write(" " + new string('-', DataDigits));
                }
                j++;

                if (j == 16)
                {
                    j = 0;
                    sw.WriteLine("");
                }
            }
            if (j > 0)
            {
                sw.WriteLine("");
            }
        }

        /// <summary>
        /// Parses Cnt hex digits from Line at Pos, e.g. "3F" gives 0x3F. Only 0-9 and uppercase A-F
        /// are accepted; anything else throws. The result is a byte, so with more than two digits
        /// the earlier ones shift out.
        /// </summary>
        private byte ScanHex(string Line, int Pos, int Cnt)
        {
            byte Result = 0;
            for (int i = 0; i < Cnt; i++)
            {
                Result <<= 4;
                char c = Line[Pos];
                if ((c >= '0') && (c <= '9'))
                {
                    Result += (byte)(c - '0');
                }
                else if ((c >= 'A') && (c <= 'F'))
                {
                    Result += (byte)(c - 'A' + 10);
                }
                else
                {
                    throw new ApplicationException("invalid hexadecimal digit");
                }
                Pos++;
            }
            return Result;
        }

        /// <summary>
        /// First byte most significant, e.g. {0x12, 0x34} gives 0x1234; beyond four bytes only the
        /// last four remain.
        /// </summary>
        private UInt32 ScanValueBigEndian(byte[] Data, int Pos, int Cnt)
        {
            UInt32 Result = 0;
            for (int i = Pos; i < Pos + Cnt; i++)
            {
                Result <<= 8;
                Result += Data[i];
            }
            return Result;
        }

        /// <summary>
        /// Last byte most significant: {0x12, 0x34} gives 0x3412.
        /// </summary>
        private UInt32 ScanValueLittleEndian(byte[] Data, int Pos, int Cnt)
        {
            UInt32 Result = 0;
            for (int i = Pos + Cnt - 1; i >= Pos; i--)
            {
                Result <<= 8;
                Result += Data[i];
            }
            return Result;
        }

        /// <summary>
        /// Picks the byte order of multi-byte words for the loaders; any other ByteOrder value
        /// throws.
        /// </summary>
        private UInt32 ScanValue(byte[] Data, int Pos, int Cnt, ByteOrder bo)
        {
            if (bo == ByteOrder.BIGENDIAN)
            {
                return ScanValueBigEndian(Data, Pos, Cnt);
            }
            else if (bo == ByteOrder.LITTLEENDIAN)
            {
                return ScanValueLittleEndian(Data, Pos, Cnt);
            }
            else
            {
                throw new ApplicationException("invalid byte order");
            }
        }

        /// <summary>
        /// Reads Intel HEX records into this segment. Byte addresses in the file are divided by
        /// BytesPerWord to get word addresses, so a data record must start on a word boundary and hold
        /// whole words.
        /// </summary>
        public void LoadIntelHex(string FileName, ByteOrder bo)
        {
            int BytesPerWord = (BitsPerWord + 7) / 8;
            UInt32 HighAddress = 0; // upper 16 bits produced by type 4 (extended linear address record)

            using StreamReader sr = new StreamReader(FileName);
            int LineNum = 0;
            while (true)
            {
                string Line = sr.ReadLine();
                if (Line == null)
                {
                    break;
                }

                LineNum++;

                // The shortest record is ':' plus five bytes in hex (length, two address bytes,
                // type, checksum), i.e. 11 characters.
                if ((Line.Length < 11) || (Line[0] != ':'))
                {
                    throw new ApplicationException("invalid data");
                }

                // Bytes are counted from the line length rather than the record's length byte; an
                // odd trailing character is dropped.
                int Cnt = (Line.Length - 1) / 2;
                if (Cnt < 5)
                {
                    throw new ApplicationException("line is too short");
                }

                byte[] Data = new byte[Cnt];

                byte Checksum = 0;
                int Pos = 1;
                for (int i = 0; i < Data.Length; i++)
                {
                    byte b = ScanHex(Line, Pos, 2);
                    Checksum += b;
                    Data[i] = b;
                    Pos += 2;
                }
                // The sum of all record bytes, checksum included, must wrap to 0.
                if (Checksum != 0)
                {
                    throw new ApplicationException("invalid checksum");
                }

                // Keeps the upper 16 bits from the last type 4 record and takes the lower 16 from
                // this record's address field. After a type 4 record holding 0x0001, a data record
                // at 0x0010 gives byte address 0x00010010, i.e. word 0x8008 with 2-byte words.
                HighAddress &= 0xffff0000;

                HighAddress |= ScanValueBigEndian(Data, 1, 2);
                UInt32 Address = HighAddress / (UInt32)BytesPerWord;

                // Data bytes left after removing length, two address bytes, type and checksum.
                int Count = Data.Length - 5;
                int CountWords = Count / BytesPerWord;

                byte RecordType = Data[3];

                // Record types other than 0, 1, 4 and 5 match no branch and are skipped.
                if (RecordType == 0) // data record
                {
                    // Byte address and length must both be whole words, since dividing by
                    // BytesPerWord would otherwise drop bytes.
                    if (HighAddress % BytesPerWord != 0)
                    {
                        throw new ApplicationException("odd address");
                    }
                    if (Count % BytesPerWord != 0)
                    {
                        throw new ApplicationException("odd number of data bytes");
                    }
                    int DataPos = 4;
                    for (int i = 0; i < CountWords; i++)
                    {
                        AddValue(Address, ScanValue(Data, DataPos, BytesPerWord, bo));
                        Address++;
                        DataPos += BytesPerWord;
                    }
                }
                else if (RecordType == 1) // End of File record
                {
                    // Lines after this record are not read; a file without one simply ends the
                    // loop at end of file.
                    break;
                }
                else if (RecordType == 4) // Extended Linear Address Record
                {
                    if (Count != 2)
                    {
                        throw new ApplicationException(String.Format("unexpected count of bytes in line [{0}]", LineNum));
                    }
                    // Replaces the upper 16 bits with the record's two big-endian data bytes,
                    // keeping the lower half.
                    HighAddress &= 0x0000ffff;
                    HighAddress |= ScanValueBigEndian(Data, 4, 2) << 16;
                    Address = HighAddress / (UInt32)BytesPerWord;
                }
                else if (RecordType == 5) // Start Linear Address Record
                {
                    if (Count != 4)
                    {
                        throw new ApplicationException(String.Format("unexpected count of bytes in line [{0}]", LineNum));
                    }
                    ScanValueBigEndian(Data, 4, 4);
                    // ignore
                }
            }
        }

        /// <summary>
        /// Splits one S-record into its type digit and the bytes between the length byte and the
        /// checksum, i.e. address plus data. The length byte counts address, data and checksum,
        /// hence Len - 1 bytes in Data.
        /// </summary>
        private void MSScanLine(string Line, out int Type, out byte[] Data)
        {
            if ((Line.Length < 6) || (Line[0] != 'S'))
            {
                throw new ApplicationException("invalid data");
            }

            // The character after 'S' is taken as a digit; a non-digit yields a number that
            // matches no data record type.
            Type = Line[1] - '0';
            int Len = ScanHex(Line, 2, 2);
            if (Line.Length < 4 + 2 * Len)
            {
                throw new ApplicationException("invalid data");
            }
            Data = new byte[Len - 1];
            byte RealChecksum = (byte)Len;
            for (int i = 0; i < Data.Length; i++)
            {
                Data[i] = ScanHex(Line, 4 + 2 * i, 2);
                RealChecksum += Data[i];
            }
            byte Checksum = ScanHex(Line, 4 + 2 * Data.Length, 2);
            // Adding one and the stored checksum makes the sum zero exactly when the checksum is
            // the ones' complement of length plus data. Length 4 with bytes 00 10 41 sums to 0x55,
            // so the checksum is 0xAA and 0x55 + 1 + 0xAA wraps to 0.
            RealChecksum++;
            RealChecksum += Checksum;
            if (RealChecksum != 0)
            {
                throw new ApplicationException("invalid checksum");
            }
        }

        /// <summary>
        /// Needs an S0 header, then reads S1/S2/S3 data records until any other record type; only
        /// an S5 there is checked, against the number of data records read. Byte addresses are
        /// divided by BytesPerWord with no alignment test, so byte 5 with 2-byte words lands at
        /// word 2.
        /// </summary>
        public void LoadMotorolaSRecords(string FileName, ByteOrder bo)
        {
            int BytesPerWord = (BitsPerWord + 7) / 8;

            using StreamReader sr = new StreamReader(FileName);
            int LineNum = 0;

            // An empty file fails before the header check.
            string Line = sr.ReadLine();
            if (Line == null)
            {
                throw new ApplicationException("unexpected end of file");
            }
            LineNum++;
            int Type;
            byte[] Data;
            MSScanLine(Line, out Type, out Data);
            if (Type != 0)
            {
                throw new ApplicationException("S0-record expected at the beginning");
            }

            int NumRecords = 0;

            while (true)
            {
                Line = sr.ReadLine();
                if (Line == null)
                {
                    break;
                }
                LineNum++;

                MSScanLine(Line, out Type, out Data);

                int AddressBytes;
                if (Type == 1)
                {
                    AddressBytes = 2;
                }
                else if (Type == 2)
                {
                    AddressBytes = 3;
                }
                else if (Type == 3)
                {
                    AddressBytes = 4;
                }
                else
                {
                    // Any non-data record ends the data section, and nothing after it is read.
                    break;
                }
                if (Data.Length < AddressBytes)
                {
                    throw new ApplicationException("invalid data");
                }
                // Counted for the S5 comparison after the loop.
                NumRecords++;

                UInt32 ByteAddress = ScanValueBigEndian(Data, 0, AddressBytes);
                UInt32 Address = ByteAddress / (UInt32)BytesPerWord;
                int i = AddressBytes;
                while (i < Data.Length)
                {
                    AddValue(Address, ScanValue(Data, i, BytesPerWord, bo));
                    Address++;
                    i += BytesPerWord;
                }
                if (i != Data.Length)
                {
                    throw new ApplicationException("invalid alignment data records");
                }
            }

            // Reaching end of file without a closing non-data record is an error.
            if (Line == null)
            {
                throw new ApplicationException("unexpected end of file");
            }

            // S5 carries the data record count in two big-endian bytes; other closing types such
            // as S7 to S9 are accepted as they are.
            if (Type == 5) // termination record
            {
                if (Data.Length != 2)
                {
                    throw new ApplicationException("invalid S5-record");
                }
                if (NumRecords != ScanValueBigEndian(Data, 0, 2))
                {
                    throw new ApplicationException("S5-record contains wrong count");
                }
            }
        }
    }

    /// <summary>
    /// Name lookups are linear and return the first match; names may repeat, which FindIndexes
    /// reports.
    /// </summary>
    public class SegmentList : List<Segment>
    {
        public Segment Find(string Name)
        {
            for (int i = 0; i < Count; i++)
            {
                if (this[i].Name == Name)
                {
                    return this[i];
                }
            }
            return null;
        }

        public int FindIndex(string Name)
        {
            for (int i = 0; i < Count; i++)
            {
                if (this[i].Name == Name)
                {
                    return i;
                }
            }
            return -1;
        }

        public List<int> FindIndexes(string Name)
        {
            var Result = new List<int>();
            for (int i = 0; i < Count; i++)
            {
                if (this[i].Name == Name)
                {
                    Result.Add(i);
                }
            }
            return Result;
        }

        /// <summary>
        /// Throws instead of returning null when no segment has this name.
        /// </summary>
        public Segment this[string Name] // overloaded property, read only
        {
            get
            {
                Segment seg = Find(Name);
                if (null == seg)
                {
                    throw new ApplicationException("The segment \"" + Name + "\" have not been found");
                }
                return seg;
            }
        }

        /// <summary>
        /// Name-based check beside the inherited List.Contains(Segment).
        /// </summary>
        public bool Contains(string Name)
        {
            return (Find(Name) != null);
        }
    }

    /// <summary>
    /// Segments are written by Save in list order, fileinfo excluded.
    /// </summary>
    public class Image
    {
        public SegmentList Segments;

        public Image()
        {
            Segments = new SegmentList();
        }

        /// <summary>
        /// FileStream that feeds every byte read or written through it into an MD5 hash until
        /// GetHashValue finishes it; after that the stream keeps working without hashing.
        /// </summary>
        private class FileStreamMD5: FileStream
        {
            System.Security.Cryptography.MD5 MD5Calc;
            byte[] SingleByte;

            public FileStreamMD5(string Path, FileMode Mode): base(Path, Mode)
            {
                MD5Calc = System.Security.Cryptography.MD5.Create();
                SingleByte = new byte[1];
            }

            public override int Read(byte[] Array, int Offset, int Count)
            {
                int Result = base.Read(Array, Offset, Count);
                if (MD5Calc != null)
                {
                    // Only the Result bytes actually delivered are hashed, so a short or empty
                    // read adds only what was returned.
                    MD5Calc.TransformBlock(Array, Offset, Result, null, Offset);
                }
                return Result;
            }

            public override int ReadByte()
            {
                int Result = base.ReadByte();
                if (Result < 0)
                {
                    return Result;
                }
                SingleByte[0] = (byte)Result;
                if (MD5Calc != null)
                {
                    MD5Calc.TransformBlock(SingleByte, 0, 1, null, 0);
                }
                return Result;
            }

            public override void Write(byte[] Array, int Offset, int Count)
            {
                base.Write(Array, Offset, Count);
                if (MD5Calc != null)
                {
                    MD5Calc.TransformBlock(Array, Offset, Count, null, 0);
                }
            }

            public override void WriteByte(byte Value)
            {
                SingleByte[0] = Value;
                if (MD5Calc != null)
                {
                    MD5Calc.TransformBlock(SingleByte, 0, 1, null, 0);
                }
                base.WriteByte(Value);
            }

            /// <summary>
            /// Finishes the hash over everything that has passed through the stream so far and
            /// drops the hasher, so it can be called once only.
            /// </summary>
            public byte[] GetHashValue()
            {
                SingleByte[0] = 0;
                MD5Calc.TransformFinalBlock(SingleByte, 0, 0);
                byte[] Result = MD5Calc.Hash;
                MD5Calc = null; // close
                return Result;
            }
        }

        /// <summary>
        /// MD5 digests are 16 bytes, which is also the size of the fileinfo segment.
        /// </summary>
        private const int HashLength = 16;
        /// <summary>
        /// Set by Load to the hash of the file bytes read before the last segment.
        /// </summary>
        public byte[] HashValue;

        public void Load(string FileName)
        {
            BinReader br = null; // otherwise compiler complains in catch-clause.
            try
            {
                FileStreamMD5 fs = new FileStreamMD5(FileName, FileMode.Open);
                br = new BinReader(fs);
                // Header: 16-bit magic 0xaffe, 16-bit format version (0x0300 or 0x0400, kept on
                // the reader), 32-bit segment count.
                if (br.Read16() != 0xaffe)
                {
                    throw new ApplicationException("illegal file header");
                }
                br.Version = (int)br.Read16();
                if ((br.Version != 0x0300) && (br.Version != 0x0400))
                {
                    throw new ApplicationException("unknown file format");
                }
                int SegCount = (int)br.Read32();

                Segments = new SegmentList();
                HashValue = null;

                // All but the last segment are read before taking the hash, matching Save, which
                // hashes everything before writing fileinfo last. A count of 0 reads no segments
                // at all.
                for (int i = 0; i < SegCount - 1; i++)
                {
                    Segments.Add(new Segment(br));
                }

                // Covers the header and every segment read so far.
                HashValue = fs.GetHashValue();
                if (HashValue.Length != HashLength)
                {
                    throw new ApplicationException("Internal error 593");
                }
                
                if (SegCount > 0)
                {
                    Segments.Add(new Segment(br));
                }

                // Without a fileinfo segment the hash is computed but not compared.
                Segment FileInfo = Segments.Find("fileinfo");
                if (FileInfo != null)
                {
                    if ((FileInfo.StartAddress != 0) || (FileInfo.EndAddress != 15) ||
                        (FileInfo.BitsPerWord != 8))
                    {
                        throw new ApplicationException("file info has unexpected format");
                    }
                    // Each of the 16 stored bytes must equal the computed hash byte; a missing
                    // byte throws from GetValue.
                    for (UInt32 i = 0; i < HashLength; i++)
                    {
                        if (FileInfo.GetValue(i) != HashValue[i])
                        {
                            throw new ApplicationException("MD5 value is not valid");
                        }
                    }
                }

                br.Close();
            }
            catch (Exception e)
            {
                if (br != null)
                {
                    br.Close();
                }
                throw e;
            }
        }

        /// <summary>
        /// The written count includes the fileinfo segment appended after the hash, which is what
        /// Load expects. A fileinfo segment that Load added is left out, as the new one replaces it.
        /// </summary>
        public void Save(string FileName, int WriteVersion)
        {
            BinWriter bw = null; // otherwise compiler complains in catch-clause.
            try
            {
                FileStreamMD5 fs = new FileStreamMD5(FileName, FileMode.Create);
                bw = new BinWriter(fs, WriteVersion);

                bw.Write16(0xaffe);

                bw.Write16((UInt32)WriteVersion);
                bw.Write32((UInt32)(Segments.Count - Segments.FindIndexes("fileinfo").Count + 1));

                // Existing fileinfo segments are skipped, so the hash covers only the header and
                // the data segments.
                foreach (Segment CurrentSegment in Segments)
                {
                    if (CurrentSegment.Name != "fileinfo")
                    {
                        CurrentSegment.Save(bw);
                    }
                }

                // Taken before the fileinfo segment is written, so it covers exactly the bytes
                // Load hashes.
                byte[] Hash = fs.GetHashValue();
                if (Hash.Length != HashLength)
                {
                    throw new ApplicationException("Internal error 592");
                }

                // Range 0-15 with 8-bit words is the exact shape Load checks for.
                Segment FileInfo = new Segment("fileinfo", 0, 15, 8);
                for (UInt32 i = 0; i < Hash.Length; i++)
                {
                    FileInfo.AddValue(i, Hash[i]);
                }
                FileInfo.Save(bw);

                bw.Close();
            }
            catch (Exception e)
            {
                if (bw != null)
                {
                    bw.Close();
                }
                throw e;
            }
        }

        /// <summary>
        /// Segment count line, then each segment's aligned hex dump.
        /// </summary>
        public void Dump1(StreamWriter sw)
        {
            sw.WriteLine(String.Format("{0} segments", Segments.Count));
            for (int i = 0; i < Segments.Count; i++)
            {
                Segments[i].Dump1(sw);
            }
        }

        /// <summary>
        /// Segment count line, then each segment's full-range dump with dashes for gaps.
        /// </summary>
        public void Dump2(StreamWriter sw)
        {
            sw.WriteLine(String.Format("{0} segments", Segments.Count));
            for (int i = 0; i < Segments.Count; i++)
            {
                Segments[i].Dump2(sw);
            }
        }
    }
}
