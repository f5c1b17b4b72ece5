/*
 * Tests Device: listing the two devices with their ids, serial numbers, types and versions; the
 * ApiErrorException codes for an unknown id and for a device already open; and a send and read
 * loop, in which a sent packet comes back with source and destination swapped until Reset discards
 * what is pending.
 */
using Tunnel.Core;
using Tunnel.Fcx0e01;
using Tunnel.Fcx0e01.Native;
using Xunit;

// The stand-in devices and the loopback ports are shared by all tests.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tunnel.Tests
{
    public class DeviceTests
    {
        [Fact]
        public void GetDevicesListsBothDevicesWithTypesAndVersions()
        {
            var devices = Device.GetDevices().ToList();

            Assert.Equal(new ulong[] { 0x1001, 0x1002 }, devices.Select(x => x.Identifier));
            Assert.Equal(new ulong[] { 1001, 1002 }, devices.Select(x => x.SerialNumber));
            Assert.Equal(new[] { DeviceType.FL3X_Interface_PXIe, DeviceType.FL3X_Interface_PCIe }, devices.Select(x => x.DeviceType));
            Assert.Equal(new Version(2, 1, 0, 0), devices[0].DriverVersion);
            Assert.Equal(new Version(3, 2, 1, 1), devices[1].FpgaVersion);
        }

        [Fact]
        public void OpeningAnUnknownOrAnOpenDeviceThrows()
        {
            // 42 is neither listed id, 0x1001 nor 0x1002.
            Assert.Equal(fcxErrorCode.UNKOWN_ID, Assert.Throws<ApiErrorException>(() => new Device(42)).ErrorCode);

            // The second open happens while the first is still open; disposing it at the end of
            // the block lets other tests open 0x1001 again.
            using (new Device(0x1001))
            {
                Assert.Equal(fcxErrorCode.CONNECTION_ALREADY_OPEN, Assert.Throws<ApiErrorException>(() => new Device(0x1001)).ErrorCode);
            }
        }

        [Fact]
        public void SentPacketComesBackThroughReadAndResetDropsIt()
        {
            using var device = new Device(0x1001);
            // Read on an empty device returns Result.Error at once instead of waiting.
            Assert.Equal(Result.Error, device.Read(out _));

            // 0x10007 is Tcp port 7 and 0x205DC is Udp port 1500.
            Assert.Equal(Result.Success, device.Send(new Packet(0x10007, 0x205DC, new byte[] { 1, 2, 3 }, (uint)TcpFlags.SocketConnect)));
            Assert.Equal(Result.Success, device.Read(out var packet));

            Assert.Equal(0x205DCu, packet.Source);
            Assert.Equal(0x10007u, packet.Destination);
            Assert.Equal(new byte[] { 1, 2, 3 }, packet.Payload);
            Assert.Equal((uint)TcpFlags.SocketConnect, packet.Flags);

            // The echoed packet is sent again but not read, so the Error after Reset shows that
            // Reset dropped it.
            device.Send(packet);
            device.Reset();
            Assert.Equal(Result.Error, device.Read(out _));
        }
    }
}
