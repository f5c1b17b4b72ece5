/*
 * Snapshot pairing a device with its assigned IP address and tunnel info.
 */
namespace Tunnel.Core
{
    using System.Collections.Generic;

    public class RuntimeInfo
    {
        public DeviceInfo DeviceInfo { get; set; }

        public string IpAddress { get; set; }

        public IEnumerable<TunnelInfo> TunnelInfo { get; set; }
    }
}
