/*
 * Four unsigned version parts, laid out sequentially for marshaling; Device converts them to
 * System.Version.
 */
using System.Runtime.InteropServices;

namespace Tunnel.Fcx0e01.Native
{
    [StructLayout(LayoutKind.Sequential, Pack = Configuration.StructAlignment)]
    public class VersionNumber
    {
        public uint Major { get; set; }
        public uint Minor { get; set; }
        public uint Update { get; set; }
        public uint Release { get; set; }
    }
}
