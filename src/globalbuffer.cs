/*
 * Allocates Size bytes of unmanaged memory with Marshal.AllocHGlobal, exposes the pointer as
 * Handle, and frees it with FreeHGlobal on the first Dispose().
 */
using System;

namespace Dallatix
{
    public class GlobalBuffer : IDisposable
    {
        public IntPtr Handle;
        private bool Disposed;

        public GlobalBuffer(int Size)
        {
            Handle = System.Runtime.InteropServices.Marshal.AllocHGlobal(Size);
            Disposed = false;
        }

        public void Dispose()
        {
            Dispose(true);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Later Dispose calls return here, so the memory is freed only once.
            if (Disposed)
            {
                return;
            }

            if (!disposing)
            {
                return;
            }

            System.Runtime.InteropServices.Marshal.FreeHGlobal(Handle);
            Disposed = true;
        }
    }
}
