namespace Dallatix
{
    /// <summary>
    /// Order of the bytes of a multi-byte word in a HEX or S-record file.
    /// </summary>
    public enum ByteOrder
    {
        BIGENDIAN,
        LITTLEENDIAN
    }
}
