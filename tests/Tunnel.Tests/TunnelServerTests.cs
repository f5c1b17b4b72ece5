/*
 * Runs the tunnel servers over real loopback sockets. With the echo device 0x1001, TCP and UDP
 * clients get their own bytes back. With SimpleMemoryDevice, data reaches real TCP and UDP
 * targets, and a close at either end of a TCP connection reaches the other. Invoking the Tunnel
 * program with -d writes the default settings file and prints help. Every wait is bounded by
 * Timeout.
 */
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using Newtonsoft.Json;
using Tunnel.Core;
using Tunnel.Core.Configuration;
using Tunnel.Fcx0e01;
using Xunit;

namespace Tunnel.Tests
{
    public class TunnelServerTests
    {
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(5);

        /// <summary>
        /// A single read of at most 100 bytes; a peer's shutdown reads 0 bytes and gives an empty
        /// array, which the close checks rely on.
        /// </summary>
        private static async Task<byte[]> ReceiveAsync(Socket socket)
        {
            var buffer = new byte[100];
            var count = await socket.ReceiveAsync(buffer, SocketFlags.None).WaitAsync(Timeout);
            return buffer[..count];
        }

        private static async Task<Socket> ConnectAsync(IPEndPoint endPoint)
        {
            // With no address family given, the socket is dual mode where IPv6 is available, and
            // it still connects to the IPv4 endpoints used here.
            var client = new Socket(SocketType.Stream, ProtocolType.Tcp);
            await client.ConnectAsync(endPoint);
            return client;
        }

        [Fact]
        public async Task TcpAndUdpClientsGetTheirEchoThroughTheDevice()
        {
            using var device = new Device(0x1001);
            using var unknown = new UnknownTunnelDataReceiver();
            using var multiplexer = new TunnelMultiplexer(device, unknown);
            // Each test binds its own fixed ports, 15000 to 15003, so servers from different tests
            // never clash.
            var tcpEndPoint = IPEndPoint.Parse("127.0.3.1:15000");
            var udpEndPoint = IPEndPoint.Parse("127.0.3.1:15001");
            // The server's id is Tcp port 1500; the device echoes what the client sends, so the
            // client reads it back.
            using var tcpServer = new TunnelTcpServer(tcpEndPoint, multiplexer, ((ushort)1500).GenerateId(TunnelType.Tcp), null);
            using var udpServer = new TunnelUdpServer(udpEndPoint, multiplexer, ((ushort)1501).GenerateId(TunnelType.Udp));

            using var client = await ConnectAsync(tcpEndPoint);
            await client.SendAsync(new byte[] { 1, 2, 3 });
            Assert.Equal(new byte[] { 1, 2, 3 }, await ReceiveAsync(client));

            using var udpClient = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            await udpClient.SendAsync(new byte[] { 4, 5 }, udpEndPoint);
            var reply = await udpClient.ReceiveAsync().WaitAsync(Timeout);
            Assert.Equal(new byte[] { 4, 5 }, reply.Buffer);
            // The reply comes from the address the UDP server is bound to, not from another
            // socket.
            Assert.Equal(udpEndPoint, reply.RemoteEndPoint);
        }

        [Fact]
        public async Task ForwarderCarriesTcpAndUdpToTheTargetsAndClosesBothWays()
        {
            using var tcpTarget = new Socket(SocketType.Stream, ProtocolType.Tcp);
            tcpTarget.Bind(new IPEndPoint(IPAddress.Loopback, 0));
            tcpTarget.Listen();
            using var udpTarget = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            // Both targets bind port 0 and publish the port they got; each server's id below
            // carries its target's port and type.
            var tcp = new Connection { Ip = "127.0.0.1", Port = ((IPEndPoint)tcpTarget.LocalEndPoint).Port, TunnelType = TunnelType.Tcp };
            var udp = new Connection { Ip = "127.0.0.1", Port = ((IPEndPoint)udpTarget.Client.LocalEndPoint).Port, TunnelType = TunnelType.Udp };
            var tcpEndPoint = IPEndPoint.Parse("127.0.3.1:15002");
            var udpEndPoint = IPEndPoint.Parse("127.0.3.1:15003");

            using var device = new SimpleMemoryDevice(new[] { tcp, udp });
            using var unknown = new UnknownTunnelDataReceiver();
            using var multiplexer = new TunnelMultiplexer(device, unknown);
            using var tcpServer = new TunnelTcpServer(tcpEndPoint, multiplexer, ((ushort)tcp.Port).GenerateId(TunnelType.Tcp), null);
            using var udpServer = new TunnelUdpServer(udpEndPoint, multiplexer, ((ushort)udp.Port).GenerateId(TunnelType.Udp));

            // The client's close reaches the target.
            using (var client = await ConnectAsync(tcpEndPoint))
            using (var accepted = await tcpTarget.AcceptAsync().WaitAsync(Timeout))
            {
                await client.SendAsync(new byte[] { 1 });
                Assert.Equal(new byte[] { 1 }, await ReceiveAsync(accepted));
                await accepted.SendAsync(new byte[] { 2 });
                Assert.Equal(new byte[] { 2 }, await ReceiveAsync(client));

                client.Shutdown(SocketShutdown.Both);
                // The forwarder passes the client's shutdown on, so the target reads 0 bytes.
                Assert.Empty(await ReceiveAsync(accepted));
            }

            // The target's close reaches the client.
            using (var client = await ConnectAsync(tcpEndPoint))
            using (var accepted = await tcpTarget.AcceptAsync().WaitAsync(Timeout))
            {
                accepted.Shutdown(SocketShutdown.Both);
                Assert.Empty(await ReceiveAsync(client));
            }

            using var udpClient = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            await udpClient.SendAsync(new byte[] { 3 }, udpEndPoint);
            var request = await udpTarget.ReceiveAsync().WaitAsync(Timeout);
            Assert.Equal(new byte[] { 3 }, request.Buffer);
            // The reply goes to the address the forwarder sent from, so it travels back through
            // the tunnel to the client.
            await udpTarget.SendAsync(new byte[] { 4 }, request.RemoteEndPoint);
            Assert.Equal(new byte[] { 4 }, (await udpClient.ReceiveAsync().WaitAsync(Timeout)).Buffer);

            // Tcp port 9 matches neither connection, so the device refuses the packet.
            Assert.Equal(Result.Error, device.Send(new Packet(1, ((ushort)9).GenerateId(TunnelType.Tcp), new byte[] { 5 }, 0)));
        }

        [Fact]
        public void DefaultFileHoldsTheDefaultTunnelsAtTheGivenAddress()
        {
            var path = Path.GetTempFileName();
            // Console output is captured to check the help text and restored in finally.
            var consoleOut = System.Console.Out;
            var output = new StringWriter();
            System.Console.SetOut(output);
            try
            {
                // Invoke takes the parameter list, so the string array for Main is wrapped in an
                // object array.
                Assembly.Load("Tunnel").EntryPoint.Invoke(null, new object[] { new[] { "-d", path } });

                // -h belongs to the help, so the help shows headless by its long name alone.
                Assert.Contains("  --headless", output.ToString());
                Assert.DoesNotContain("-h|--headless", output.ToString());

                var settings = JsonConvert.DeserializeObject<List<Setting>>(File.ReadAllText(path));
                Assert.Equal(new[] { "Configuration", "Data" }, settings.Select(x => x.Description));
                Assert.Equal(new[] { 1500, 1501 }, settings.Select(x => x.SourceConnection.Port));
                Assert.Equal(new[] { TunnelType.Tcp, TunnelType.Udp }, settings.Select(x => x.TargetConnection.TunnelType));
                Assert.All(settings, x => Assert.Equal("127.0.1.1", x.SourceConnection.Ip));
            }
            finally
            {
                System.Console.SetOut(consoleOut);
                File.Delete(path);
            }
        }
    }
}
