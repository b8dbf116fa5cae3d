/*
 * Copies the bytes gathered in a list into a new array.
 */
using System.Collections.Generic;

namespace Dallatix
{
    public static class Tools
    {
        public static byte[] CopyBytesFrom(List<byte> Bytes)
        {
            return Bytes.ToArray();
        }
    }
}
