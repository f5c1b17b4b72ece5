/*
 * Selects which kind of native allocation fcxFreeMemory releases.
 */
namespace Tunnel.Fcx0e01.Native
{
    public enum fcxMemoryType
    {
        fcxMemoryTypeInfo = 0
    }
}
