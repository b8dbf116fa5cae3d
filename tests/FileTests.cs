/*
 * Tests loading Intel HEX and Motorola S-record files into segments, and the error message given
 * for each kind of bad record. Also tests saving and loading the binary image format, including
 * its MD5 check and its header checks. Each test writes its files into a fresh temporary folder,
 * and Dispose deletes that folder with everything in it.
 */
using System;
using System.IO;
using Xunit;

namespace Dallatix.Tests
{
    public class FileTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own folder.
        /// </summary>
        private readonly string Folder = Directory.CreateTempSubdirectory("dallatix").FullName;

        public void Dispose()
        {
            Directory.Delete(Folder, true);
        }

        private string Write(params string[] Lines)
        {
            // A GUID name keeps several files written by one test from overwriting each other.
            string FileName = Path.Combine(Folder, Guid.NewGuid().ToString());
            File.WriteAllLines(FileName, Lines);
            return FileName;
        }

        /// <summary>
        /// The first record sets the extended linear address to 0x0001, so the data record lands at
        /// byte address 0x10000. The start-address record and the record after the end-of-file
        /// record add no words, as the CountWords checks show.
        /// </summary>
        private static readonly string[] IntelHex =
        {
            ":020000040001F9", ":040000001234ABCD3E", ":0400000500000000F7", ":00000001FF", ":0400000000000000FC"
        };

        [Fact]
        public void IntelHexLoadsWordsInEitherByteOrder()
        {
            string FileName = Write(IntelHex);
            Segment Big = new Segment("big", 0, 0xFFFFFFFF, 16);
            Big.LoadIntelHex(FileName, ByteOrder.BIGENDIAN);
            Segment Little = new Segment("little", 0, 0xFFFFFFFF, 16);
            Little.LoadIntelHex(FileName, ByteOrder.LITTLEENDIAN);
            Segment Wide = new Segment("wide", 0, 0xFFFFFFFF, 32);
            Wide.LoadIntelHex(FileName, ByteOrder.BIGENDIAN);

            // Byte address 0x10000 becomes word address 0x8000 with two-byte words and 0x4000 with
            // four-byte words; the byte order decides whether the bytes 12 34 read as 0x1234 or
            // 0x3412.
            Assert.Equal(new UInt32[] { 0x1234, 0xABCD }, Big.GetValuesDefault(0x8000, 2, 0));
            Assert.Equal(new UInt32[] { 0x3412, 0xCDAB }, Little.GetValuesDefault(0x8000, 2, 0));
            Assert.Equal(0x1234ABCDu, Wide.GetValue(0x4000));
            Assert.Equal(2, Big.CountWords());
            Assert.Equal(1, Wide.CountWords());
        }

        /// <summary>
        /// Each line breaks one rule: a checksum off by one, a record too short to hold its fields,
        /// an odd byte address that cannot start a 16-bit word, and three data bytes that do not
        /// fill whole 16-bit words.
        /// </summary>
        [Theory]
        [InlineData(":040000001234ABCD3F", "invalid checksum")]
        [InlineData(":0000", "invalid data")]
        [InlineData(":020001000102FA", "odd address")]
        [InlineData(":03000000010203F7", "odd number of data bytes")]
        public void IntelHexRejectsBadRecords(string Line, string Message)
        {
            Segment Seg = new Segment("s", 0, 0xFFFF, 16);
            ApplicationException e = Assert.Throws<ApplicationException>(() => Seg.LoadIntelHex(Write(Line), ByteOrder.BIGENDIAN));
            Assert.Equal(Message, e.Message);
        }

        [Fact]
        public void MotorolaSRecordsLoadAndCheckTheCount()
        {
            Segment Seg = new Segment("s", 0, 0xFFFF, 8);
            // Data records with 16-, 24- and 32-bit addresses each load as a block of their own,
            // and the S5 count of 3 matches those three data records.
            Seg.LoadMotorolaSRecords(Write("S0030000FC", "S10500101234A4", "S205000020AB2F", "S30600000030CDFC", "S5030003F9", "S9030000FC"), ByteOrder.BIGENDIAN);
            Assert.Equal(new UInt32[] { 0x12, 0x34 }, Seg.GetValuesDefault(0x10, 2, 0));
            Assert.Equal(0xABu, Seg.GetValue(0x20));
            Assert.Equal(0xCDu, Seg.GetValue(0x30));
            Assert.Equal(3, Seg.Blocks.Count);
        }

        /// <summary>
        /// The cases are a checksum off by one, a file without the S0 header, an S5 count of 2
        /// after only one data record, and a file with no S9 end record.
        /// </summary>
        [Theory]
        [InlineData("invalid checksum", "S0030000FC", "S10500101234A5", "S9030000FC")]
        [InlineData("S0-record expected at the beginning", "S10500101234A4", "S9030000FC")]
        [InlineData("S5-record contains wrong count", "S0030000FC", "S10500101234A4", "S5030002FA")]
        [InlineData("unexpected end of file", "S0030000FC", "S10500101234A4")]
        public void MotorolaSRecordsRejectBadFiles(string Message, params string[] Lines)
        {
            Segment Seg = new Segment("s", 0, 0xFFFF, 8);
            ApplicationException e = Assert.Throws<ApplicationException>(() => Seg.LoadMotorolaSRecords(Write(Lines), ByteOrder.BIGENDIAN));
            Assert.Equal(Message, e.Message);
        }

        private string SaveImage(int Version)
        {
            Image Img = new Image();
            // Each 12-bit word takes two bytes in the file, and the two separate runs give two
            // blocks. The empty 32-bit segment checks that a segment with no blocks and end
            // address 0xFFFFFFFF also survives the round trip.
            Segment Code = new Segment("code", 0x100, 0x1FF, 12);
            Code.AddValues(0x100, new UInt32[] { 0xABC, 0x123 });
            Code.AddValues(0x180, new UInt32[] { 0xFFF });
            Img.Segments.Add(new Segment("empty", 0, 0xFFFFFFFF, 32));
            Img.Segments.Add(Code);
            string FileName = Path.Combine(Folder, "image.bin");
            Img.Save(FileName, Version);
            return FileName;
        }

        [Theory]
        [InlineData(0x0300)]
        [InlineData(0x0400)]
        public void ImageRoundTrip(int Version)
        {
            Image Img = new Image();
            Img.Load(SaveImage(Version));

            // Load appends a fileinfo segment after the saved ones, and its first 16 bytes equal
            // the HashValue computed during loading.
            Assert.Equal(new[] { "empty", "code", "fileinfo" }, Img.Segments.ConvertAll(s => s.Name));
            Segment Code = Img.Segments["code"];
            Assert.Equal(12, Code.BitsPerWord);
            Assert.Equal(0x1FFu, Code.EndAddress);
            Assert.Equal(2, Code.Blocks.Count);
            Assert.Equal(new UInt32[] { 0xABC, 0x123 }, Code.GetValuesDefault(0x100, 2, 0));
            Assert.Equal(0xFFFu, Code.GetValue(0x180));
            Assert.Equal(0xFFFFFFFFu, Img.Segments["empty"].EndAddress);
            Assert.Equal(Img.HashValue, Img.Segments["fileinfo"].GetBytes(0, 16));

            // A loaded image saves again with one new fileinfo in place of the old one.
            string Again = Path.Combine(Folder, "again.bin");
            Img.Save(Again, Version);
            Img.Load(Again);
            Assert.Equal(new[] { "empty", "code", "fileinfo" }, Img.Segments.ConvertAll(s => s.Name));
        }

        /// <summary>
        /// Changing byte 0 or byte 3 of the header gives the two header errors, while the third
        /// case changes a data byte, so the stored MD5 no longer matches.
        /// </summary>
        [Theory]
        [InlineData(0, 0xFF, "illegal file header")]
        [InlineData(3, 0x05, "unknown file format")]
        [InlineData(-50, 0x0A, "MD5 value is not valid")]
        public void ImageRejectsChangedFiles(int Offset, byte Value, string Message)
        {
            string FileName = SaveImage(0x0400);
            byte[] Bytes = File.ReadAllBytes(FileName);
            // A negative offset counts from the end: -50 is the last data byte before fileinfo.
            Bytes[Offset < 0 ? Bytes.Length + Offset : Offset] = Value;
            File.WriteAllBytes(FileName, Bytes);
            ApplicationException e = Assert.Throws<ApplicationException>(() => new Image().Load(FileName));
            Assert.Equal(Message, e.Message);
        }
    }
}
