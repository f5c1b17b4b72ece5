/*
 * Shared interop settings: the native library name and the struct packing.
 */
namespace Tunnel.Fcx0e01.Native
{
    internal static class Configuration
    {
        internal const int StructAlignment = 8;

        internal const string DllName = "Fcx0e01";
    }
}
