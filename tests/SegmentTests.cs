/*
 * Tests segments: words masked to the word size, adjacent runs merged into one block, defaults for
 * missing words, strings and bytes, merging one segment into another, range and word-size errors,
 * lookup by name in a segment list, and the text dump layouts.
 */
using System;
using System.IO;
using Xunit;

namespace Dallatix.Tests
{
    public class SegmentTests
    {
        [Fact]
        public void WordsAreStoredMaskedMergedAndReadBack()
        {
            Segment Seg = new Segment("ram", 0x100, 0x1FF, 12);
            // 0xABCD is cut to 12 bits, which gives 0xBCD.
            Seg.SetValue(0x110, 0xABCD);
            Seg.AddValues(0x112, new UInt32[] { 1, 2 });
            // Address 0x111 fills the gap between the word at 0x110 and the run at 0x112, so all
            // four words merge into one block starting at 0x110.
            Seg.AddValue(0x111, 3);
            Assert.Single(Seg.Blocks);
            Assert.Equal(0x110u, Seg.FindBlock(0x113).StartAddress);
            Assert.Equal(0xBCDu, Seg.GetValue(0x110));
            Seg.SetValue(0x110, 5);
            // SetValue overwrites the existing word, and 0x114, just past the block, comes back as
            // the default 9.
            Assert.Equal(new UInt32[] { 5, 3, 1, 2, 9 }, Seg.GetValuesDefault(0x110, 5, 9));
            Assert.Null(Seg.FindBlock(0x114));
            Assert.False(Seg.ValueExists(0x10F));
            Assert.False(Seg.RangeUsed(0x114, 16));
            // The range 0x10F to 0x110 counts as used because its second address holds a word.
            Assert.True(Seg.RangeUsed(0x10F, 2));

            Seg.SetString(0x140, "Hi");
            Assert.Equal("Hi", Seg.GetString(0x140));
            Seg.SetBytes(0x150, new byte[] { 7, 8 });
            // Writing one byte at 0x151 replaces the 8 stored there.
            Seg.SetBytes(0x151, new byte[] { 6 });
            Assert.Equal(new byte[] { 7, 6 }, Seg.GetBytes(0x150, 2));
            Assert.Equal(new byte[] { 6, 0xEE }, Seg.GetBytesDefault(0x151, 2, 0xEE));

            Segment Other = new Segment("more", 0, 0xFFFF, 12);
            Other.AddValues(0x160, new UInt32[] { 4, 4 });
            Seg.Add(Other);
            // The eleven words are four in the first block, two bytes at 0x150, two words copied
            // from Other and, by subtraction, three for the string "Hi". At two bytes per 12-bit
            // word that makes 22 bytes, held in four blocks.
            Assert.Equal(11, Seg.CountWords());
            Assert.Equal(22, Seg.CountBytes());
            Assert.Equal(4, Seg.Blocks.Count);

            Segment Wide = new Segment("wide", 0, 1, 32);
            // With 32-bit words no bits are masked away, so 0xFFFFFFFF keeps its value.
            Wide.SetValue(0, 0xDEADBEEF);
            Wide.AddValue(1, 0xFFFFFFFF);
            Assert.Equal(new UInt32[] { 0xDEADBEEF, 0xFFFFFFFF }, Wide.GetValuesDefault(0, 2, 0));
        }

        [Fact]
        public void InvalidAccessesThrowMemoryException()
        {
            // Word sizes of 0 and 33 bits are both refused.
            Assert.Throws<MemoryException>(() => new Segment("s", 0, 15, 0));
            Assert.Throws<MemoryException>(() => new Segment("s", 0, 15, 33));
            Segment Seg = new Segment("s", 0x10, 0x1F, 8);
            Assert.Throws<MemoryException>(() => Seg.SetValue(0x20, 1));
            Assert.Throws<MemoryException>(() => Seg.GetValue(0x0F));
            // 0x10 lies inside the range but holds no word yet, so reading it also throws.
            Assert.Throws<MemoryException>(() => Seg.GetValue(0x10));
            Seg.AddValues(0x10, new UInt32[] { 1, 2 });
            // AddValue refuses an address that already holds a word, whereas SetValue overwrites
            // it.
            MemoryException e = Assert.Throws<MemoryException>(() => Seg.AddValue(0x11, 3));
            Assert.Equal("address intersection occured", e.Message);
            Assert.Throws<MemoryException>(() => Seg.SetString(0x11, "xy"));
            Assert.Throws<MemoryException>(() => Seg.GetString(0x10));
        }

        [Fact]
        public void SegmentsAreFoundByName()
        {
            // Names may repeat: Find and the indexer return the first match and FindIndexes
            // returns every match. For a missing name, Find returns null and the indexer throws an
            // ApplicationException.
            SegmentList List = new SegmentList();
            List.Add(new Segment("a", 0, 1, 8));
            List.Add(new Segment("b", 0, 2, 8));
            List.Add(new Segment("a", 0, 3, 8));
            Assert.Equal(1u, List.Find("a").EndAddress);
            Assert.Equal(1, List.FindIndex("b"));
            Assert.Equal(-1, List.FindIndex("c"));
            Assert.Equal(new[] { 0, 2 }, List.FindIndexes("a"));
            Assert.True(List.Contains("b"));
            Assert.False(List.Contains("c"));
            Assert.Null(List.Find("c"));
            Assert.Equal(2u, List["b"].EndAddress);
            Assert.Throws<ApplicationException>(() => List["c"]);
        }

        private static string Dump(Action<StreamWriter> Write)
        {
            MemoryStream Stream = new MemoryStream();
            StreamWriter sw = new StreamWriter(Stream);
            // A fixed newline keeps the expected texts the same on every platform.
            sw.NewLine = "\n";
            Write(sw);
            sw.Flush();
            return System.Text.Encoding.UTF8.GetString(Stream.ToArray());
        }

        [Fact]
        public void DumpsShowBlocksAndRange()
        {
            Segment Seg = new Segment("s", 0, 0x1F, 8);
            Seg.AddValues(0x0E, new UInt32[] { 0x41, 0x42, 0x43, 0x01 });

            // Dump1 writes a blank line, the header and one line per block. It then writes rows of
            // 16 words from the range start, with -- for empty words and a text column where 0x01
            // shows as a dot and empty words as spaces.
            Assert.Equal("\nsegment \"s\"; start=0x00; end=0x1F; 1 blocks\nblock 0; start=0x0E; length=4\n" +
                "00: -- -- -- -- -- -- -- -- -- -- -- -- -- -- 41 42                AB\n" +
                "10: 43 01 -- -- -- -- -- -- -- -- -- -- -- -- -- --  C.              \n", Dump(Seg.Dump1));
            // Dump2 leaves out the block lines and the text column; Dump3 prints only each block's
            // own words, starting at the block address.
            Assert.Equal("segment \"s\"; start=0x00; end=0x1F; 1 blocks\n" +
                "00: -- -- -- -- -- -- -- -- -- -- -- -- -- -- 41 42\n" +
                "10: 43 01 -- -- -- -- -- -- -- -- -- -- -- -- -- --\n", Dump(Seg.Dump2));
            Assert.Equal("segment \"s\"; start=0x00; end=0x1F; 1 blocks\nblock 0; start=0x0E; length=4\n" +
                "0E: 41 42 43 01\n", Dump(Seg.Dump3));

            Image Img = new Image();
            Img.Segments.Add(Seg);
            Img.Segments.Add(new Segment("t", 0, 3, 4));
            string Text = Dump(Img.Dump1);
            Assert.StartsWith("2 segments\n\nsegment \"s\"", Text);
            // With no blocks, Image.Dump1 prints only the header for t, while Dump2 still prints
            // its row. For a 4-bit segment ending at 3, addresses and words use one hex digit.
            Assert.EndsWith("segment \"t\"; start=0x0; end=0x3; 0 blocks\n", Text);
            Assert.EndsWith("\"t\"; start=0x0; end=0x3; 0 blocks\n0: - - - -\n", Dump(Img.Dump2));
        }
    }
}
