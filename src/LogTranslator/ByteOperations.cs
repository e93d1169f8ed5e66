using System;
using System.Runtime.InteropServices;

namespace Velvavex.LogTranslator
{
    /// <summary>
    /// Byte helpers for reading the packed binary records of a log.
    /// </summary>
    public static class ByteOperations
    {
        /// <summary>
        /// Copies source[start..end) into dest, starting at dest[0].
        /// </summary>
        public static void CopyBytes(ref byte[] dest, byte[] source, int start, int end)
        {
            Array.Copy(source, start, dest, 0, end - start);
        }

        /// <summary>
        /// Marshals the bytes into a struct of type T, laid out as its StructLayout attributes say.
        /// </summary>
        public static T RawDeserialize<T>(byte[] rawData) where T : struct
        {
            GCHandle handle = GCHandle.Alloc(rawData, GCHandleType.Pinned);
            try
            {
                return Marshal.PtrToStructure<T>(handle.AddrOfPinnedObject());
            }
            finally
            {
                handle.Free();
            }
        }

        /// <summary>
        /// Swaps the two bytes of the value (big-endian to little-endian and back).
        /// </summary>
        public static UInt16 ByteSwap(UInt16 value)
        {
            return (UInt16)((value >> 8) | (value << 8));
        }
    }
}
