/*
 * Native device kinds; aliased names share values, so converting by value cannot tell them apart.
 */
namespace Tunnel.Fcx0e01.Native
{
    public enum fcxType
    {
        fcxTypeUnknown = 0,
        fcxTypeFlexCardPXIe3 = 1,
        fcxTypeFL3X_Device_PXIe = 1,
        fcxTypeFlexCardPCIe3 = 2,
        fcxTypeFL3X_Device_PCIe = 2,
        fcxTypeFL3X_Interface_PXIe = 3,
        fcxTypeFL3X_Interface_PCIe = 4
    }
}
