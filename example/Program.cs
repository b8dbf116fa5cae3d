using System;
using System.IO;
using Dallatix;

namespace Example
{
    /// <summary>
    /// Loads an Intel HEX (.hex) or Motorola S-record file, saves it as an image file beside it,
    /// loads that image back and dumps it.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] Args)
        {
            if (Args.Length != 1)
            {
                Console.Error.WriteLine("usage: dotnet run --project example -- FILE(.hex or S-records)");
                return 1;
            }

            Segment Flash = new Segment("flash", 0, 0xFFFFFFFF, 8);
            if (Args[0].EndsWith(".hex"))
            {
                Flash.LoadIntelHex(Args[0], ByteOrder.BIGENDIAN);
            }
            else
            {
                Flash.LoadMotorolaSRecords(Args[0], ByteOrder.BIGENDIAN);
            }

            Image Saved = new Image();
            Saved.Segments.Add(Flash);
            Saved.Save(Args[0] + ".img", 0x0400);

            Image Loaded = new Image();
            Loaded.Load(Args[0] + ".img");
            StreamWriter sw = new StreamWriter(Console.OpenStandardOutput());
            Loaded.Dump1(sw);
            sw.Flush();
            return 0;
        }
    }
}
