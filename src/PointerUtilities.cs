using System;
using System.Runtime.InteropServices;

namespace DPUruNet
{
    /// <summary>
    /// Every non-zero pointer returned here comes from AllocHGlobal, and the caller owns it and
    /// must free it with Marshal.FreeHGlobal.
    /// </summary>
    internal static class PointerUtilities
    {
        /// <summary>
        /// Gets a zero element pointer for a given size.
        /// </summary>
        /// <param name="size">Size of zeroed pointer to return</param>
        /// <returns>Pointer to size number of zero bytes</returns>
        internal static IntPtr GetEmptyDataIntPtr(int size)
        {
            // Zero size yields IntPtr.Zero with no allocation. A negative size is passed on to
            // AllocHGlobal.
            if (size == 0)
                return IntPtr.Zero;
            IntPtr ret = Marshal.AllocHGlobal(size);
            // AllocHGlobal does not clear memory, so copying in a fresh zeroed array is what makes
            // the block zero.
            Marshal.Copy(new byte[size], 0, ret, size);
            return ret;
        }

        /// <summary>
        /// Converts a byte array into a pointer.
        /// </summary>
        /// <param name="bytes">Byte array to be converted to a pointer</param>
        /// <returns>Pointer to byte array</returns>
        internal static IntPtr GetDataIntPtr(byte[] bytes)
        {
            // Null or empty input returns IntPtr.Zero, so the native call receives a null buffer.
            if ((bytes == null) || (bytes.Length == 0))
                return IntPtr.Zero;
            IntPtr ret = Marshal.AllocHGlobal(bytes.Length);
            Marshal.Copy(bytes, 0, ret, bytes.Length);
            // Clears only the local parameter; the caller's array is untouched.
            bytes = null;
            return ret;
        }

        /// <summary>
        /// Converts a pointer to a byte array.
        /// </summary>
        /// <param name="ptrOut">Data to be returned</param>
        /// <param name="size">The byte size of the data returned</param>
        /// <returns>Byte array</returns>
        internal static byte[] GetPointerBytes(IntPtr ptrOut, int size)
        {
            // Returns null, not an empty array, for a zero pointer or zero size. A negative size
            // throws when the array is created.
            if ((ptrOut == IntPtr.Zero) || (size == 0))
                return null;

            byte[] ret = new byte[size];
            Marshal.Copy(ptrOut, ret, 0, size);

            return ret;
        }
    }
}
