/*
 * Native tunnel transport kinds, with zero meaning undefined.
 */
namespace Tunnel.Fcx0e01.Native
{
    public enum fcxTunnelType
    {
        Undefined = 0,
        Tcp = 1,
        Udp = 2
    }
}
