using System;

namespace Dallatix
{
    /// <summary>
    /// A segment access that the segment's range, word size or contents do not allow.
    /// </summary>
    public class MemoryException : ApplicationException
    {
        public MemoryException(string Message) : base(Message)
        {
        }
    }
}
