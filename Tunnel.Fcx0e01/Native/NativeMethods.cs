/*
 * P/Invoke declarations for the Fcx0e01 library, each returning fcxErrorCode. fcxOpen yields the
 * handle that the tunnel, reset and close calls take. fcxGetDevices returns a native list that
 * must be released through fcxFreeMemory with fcxMemoryTypeInfo. Transfer calls take caller-owned
 * byte arrays plus explicit lengths, and report byte counts, ids and flags through ref parameters.
 */
using System;
using System.Runtime.InteropServices;

namespace Tunnel.Fcx0e01.Native
{
    public static class NativeMethods
    {
        [DllImport(Configuration.DllName)]
        internal static extern fcxErrorCode fcxGetDevices(ref IntPtr pDeviceInfos);

        [DllImport(Configuration.DllName)]
        internal static extern fcxErrorCode fcxOpen(out IntPtr pHandle, ulong identifier);

        [DllImport(Configuration.DllName)]
        internal static extern fcxErrorCode fcxClose(IntPtr handle);

        [DllImport(Configuration.DllName)]
        internal static extern fcxErrorCode fcxTunnelWrite(
            IntPtr handle,
            byte[] bytes,
            uint bytesToSend,
            ref uint bytesSent,
            uint sourceId,
            uint destinationId,
            uint flags);

        [DllImport(Configuration.DllName)]
        internal static extern fcxErrorCode fcxTunnelRead(
            IntPtr handle,
            byte[] bytes,
            uint bufferLength,
            ref uint bytesReceived,
            ref uint sourceId,
            ref uint destinationId,
            ref uint flags);

        [DllImport(Configuration.DllName)]
        internal static extern fcxErrorCode fcxTunnelReset(IntPtr handle);

        [DllImport(Configuration.DllName)]
        internal static extern fcxErrorCode fcxHpsReset(IntPtr handle);

        [DllImport(Configuration.DllName)]
        internal static extern fcxErrorCode fcxFreeMemory(fcxMemoryType memoryType, IntPtr p);
    }
}
