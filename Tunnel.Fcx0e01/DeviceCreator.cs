/*
 * Factory behind IDeviceCreator that opens a Device for each identifier.
 */
using Tunnel.Core;

namespace Tunnel.Fcx0e01
{
    public class DeviceCreator : IDeviceCreator
    {
        public IDevice Create(ulong deviceIdentifier)
        {
            return new Device(deviceIdentifier);
        }
    }
}
