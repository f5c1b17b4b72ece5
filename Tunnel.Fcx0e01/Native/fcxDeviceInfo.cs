/*
 * Managed mirror of one native device-info node. Its field order and packing must match the native
 * layout, and pNext is zero on the last node.
 */
using System;
using System.Runtime.InteropServices;

namespace Tunnel.Fcx0e01.Native
{
    [StructLayout(LayoutKind.Sequential, Pack = Configuration.StructAlignment)]
    public struct fcxDeviceInfo
    {
        public UInt64 Identifier;
        public fcxType Type;
        public UInt64 SerialNumber;
        public VersionNumber DllVersion;
        public VersionNumber DriverVersion;
        public VersionNumber FpgaVersion;
        public UInt32 FpgaImageType;
        public IntPtr pNext;
    }
}
