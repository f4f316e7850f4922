/*
 * Converts between packed protocol structures and byte arrays by pinning a buffer and using the
 * marshaler, and builds zero-terminated ASCII strings.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace BraroRio
{
    public static class Utils
    {
        public static T ByteToStruct<T>(byte[] pData) where T : struct
        {
            // A message shorter than the structure leaves the remaining fields zero
            byte[] pbyBuffer = new byte[Marshal.SizeOf(typeof(T))];
            // Longer input is cut to the structure's size, and a null array throws.
            Array.Copy(pData, pbyBuffer, Math.Min(pData.Length, pbyBuffer.Length));

            GCHandle hBuffer = GCHandle.Alloc(pbyBuffer, GCHandleType.Pinned);
            try
            {
                return (T)Marshal.PtrToStructure(hBuffer.AddrOfPinnedObject(), typeof(T));
            }
            finally
            {
                hBuffer.Free();
            }
        }

        public static byte[] StructToByte<T>(T pStruct) where T : struct
        {
            byte[] pbyBuffer = new byte[Marshal.SizeOf(typeof(T))];

            GCHandle hBuffer = GCHandle.Alloc(pbyBuffer, GCHandleType.Pinned);
            try
            {
                // Passes false because the buffer is freshly allocated and holds nothing to
                // release.
                Marshal.StructureToPtr(pStruct, hBuffer.AddrOfPinnedObject(), false);
            }
            finally
            {
                hBuffer.Free();
            }
            return pbyBuffer;
        }

        public static byte[] StringToNullByte(string sData)
        {
            // Characters outside ASCII become '?', and a null string yields a single zero byte
            // because null concatenates as empty.
            return Encoding.ASCII.GetBytes(sData + "\0");
        }
    }
}
