/*
 * Tests parts of Tunnel.Core against device 0x1001, which returns each sent packet through Read
 * with source and destination swapped (see DeviceTests). One test covers the multiplexer: it hands
 * an echo to the registered receiver and passes an unregistered one to UnknownTunnelDataReceiver,
 * which forwards it over UDP. The others cover how StreamingIpExtractor spots its keys, how
 * JsonSettingsStorage saves and reloads settings, and how ids pack type and port and build the
 * loopback address pool.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Tunnel.Core;
using Tunnel.Core.Configuration;
using Tunnel.Fcx0e01;
using Xunit;

namespace Tunnel.Tests
{
    public class CoreTests
    {
        /// <summary>
        /// TrySetResult keeps the first packet and ignores later ones instead of throwing.
        /// </summary>
        private class Receiver : ITunnelDataReceiver
        {
            public TaskCompletionSource<Packet> Received { get; } = new();

            public void ProcessTunnelRead(Packet packet) => this.Received.TrySetResult(packet);

            public void Dispose()
            {
            }
        }

        [Fact]
        public async Task MultiplexerHandsEchoToRegisteredReceiverAndOthersToTheStreamingEndpoint()
        {
            // Port 0 lets the system pick a free port, read back on the next line.
            using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            var streaming = (IPEndPoint)udp.Client.LocalEndPoint;
            using var device = new Device(0x1001);
            using var unknown = new UnknownTunnelDataReceiver();
            unknown.SetStreamingIpAddress(streaming);
            var receiver = new Receiver();

            using (var multiplexer = new TunnelMultiplexer(device, unknown))
            {
                // Port 1500 is 0x5DC, and Tcp puts 1 above it, giving 0x105DC as the last test
                // asserts.
                var target = ((ushort)1500).GenerateId(TunnelType.Tcp);
                multiplexer.Register(target, 7, receiver);
                // The echo comes back from target to 7, the pair registered just above.
                multiplexer.Write(7, target, new byte[] { 9 }, TcpFlags.None);
                // WaitAsync makes a lost packet fail after five seconds instead of hanging the
                // test.
                Assert.Equal(new byte[] { 9 }, (await receiver.Received.Task.WaitAsync(TimeSpan.FromSeconds(5))).Payload);

                // No receiver is registered for this pair, so the echo reaches the unknown
                // receiver; its destination port is the UDP socket's port, so the payload is
                // forwarded there.
                multiplexer.Write(((ushort)streaming.Port).GenerateId(TunnelType.Udp), 3, new byte[] { 4, 5 }, TcpFlags.None);
                Assert.Equal(new byte[] { 4, 5 }, (await udp.ReceiveAsync().WaitAsync(TimeSpan.FromSeconds(5))).Buffer);
            }
        }

        [Fact]
        public void ExtractorRaisesTheEventOfEachKey()
        {
            var extractor = new StreamingIpExtractor();
            IPEndPoint streaming = null, replay = null;
            extractor.StreamingIpExtracted += (_, e) => streaming = e.Endpoint;
            extractor.ReplayStatisticsStreamIpExtracted += (_, e) => replay = e.Endpoint;

            // An endpoint without one of the two keys raises neither event.
            extractor.InspectPayload(null, Encoding.ASCII.GetBytes("Hello 10.0.0.1:80"));
            Assert.Null(streaming);
            Assert.Null(replay);

            extractor.InspectPayload(null, Encoding.ASCII.GetBytes("StreamingIp=127.0.0.1:5000"));
            Assert.Equal(new IPEndPoint(IPAddress.Loopback, 5000), streaming);
            Assert.Null(replay);

            extractor.InspectPayload(null, Encoding.ASCII.GetBytes("ReplayStatisticsStreamIp=127.0.0.2:5001"));
            Assert.Equal(IPEndPoint.Parse("127.0.0.2:5001"), replay);
        }

        [Fact]
        public void JsonStorageSavesAndLoadsSettingsWithTheirIds()
        {
            var path = Path.GetTempFileName();
            // GetTempFileName creates the file, so it is deleted to start from no file at all.
            File.Delete(path);
            try
            {
                var storage = new JsonSettingsStorage(path);
                // With no file there is nothing stored yet: NeedsUpdate is true and device 1 has
                // no settings.
                Assert.True(storage.NeedsUpdate);
                Assert.Null(storage.LoadSettings(1));

                storage.UpdateSourceIpAddress(1, "127.0.1.1");

                // A second instance over the same path shows the update was written to the file.
                var reopened = new JsonSettingsStorage(path);
                Assert.False(reopened.NeedsUpdate);
                var settings = reopened.LoadSettings(1).ToList();
                // Two settings for device 1: Tcp port 1500 (0x105DC) and Udp port 1501 (0x205DD).
                Assert.Equal(new[] { 0x105DCu, 0x205DDu }, settings.Select(x => x.Id));
                Assert.All(settings, x => Assert.Equal("127.0.1.1", x.TargetConnection.Ip));
                Assert.Null(reopened.LoadSettings(2));
                Assert.DoesNotContain("Default", File.ReadAllText(path));
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void IdsCarryTypeAndPortAndThePoolRunsOverTheThirdOctet()
        {
            Assert.Equal(0x105DCu, ((ushort)1500).GenerateId(TunnelType.Tcp));
            // Type and port are read back from the low and high parts of each id: 0xFFFF gives
            // port 65535.
            var packet = new Packet(new IPEndPoint(IPAddress.Loopback, 65535).GenerateId(TunnelType.Udp), 0x105DC, new byte[0], 0);
            Assert.Equal(TunnelType.Udp, packet.SourceTunnelType);
            Assert.Equal(65535, packet.SourcePort);
            Assert.Equal(TunnelType.Tcp, packet.DestinationTunnelType);
            Assert.Equal(1500, packet.DestinationPort);

            // With these arguments only the third octet varies, running 1 to 254, which gives 254
            // addresses.
            var pool = Extensions.GetLocalHostIpAddress(0, 0, 1, 254, 1, 1).ToList();
            Assert.Equal(254, pool.Count);
            Assert.Equal("127.0.1.1", pool[0]);
            Assert.Equal("127.0.2.1", pool[1]);
            Assert.Equal("127.0.254.1", pool[^1]);
        }
    }
}
