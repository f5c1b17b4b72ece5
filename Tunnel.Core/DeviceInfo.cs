namespace Tunnel.Core
{
    using System;

    /// <summary>
    /// Managed copy of one device entry as the device library lists it.
    /// </summary>
    public class DeviceInfo
    {
        public DeviceType DeviceType { get; set; }

        public ulong Identifier { get; set; }

        public ulong SerialNumber { get; set; }

        public Version DllVersion { get; set; }

        public Version DriverVersion { get; set; }

        public Version FpgaVersion { get; set; }

        public uint FpgaImageType { get; set; }

        public override string ToString() => $"Type: {this.DeviceType} Serial: {this.SerialNumber} Identifier: {this.Identifier}";
    }
}
