/*
 * Binds one UDP endpoint and tunnels every datagram to one destination id, naming the sender by an
 * id built from its port. The first datagram from a sender id creates a SenderReceiver registered
 * under (destination id, sender id). The multiplexer's replies go back through that receiver to
 * the sender over the same UdpClient. Dispose cancels the receive loop, unregisters every sender
 * and closes the client.
 */
namespace Tunnel.Core
{
    using System;
    using System.Collections.Concurrent;
    using System.Net;
    using System.Net.Sockets;
    using System.Threading;
    using System.Threading.Tasks;
    using Serilog;

    /// <summary>
    /// Writes each datagram through the multiplexer under its sender's id and sends the replies
    /// for that id back to the sender. Replaces UdpTunnelServer, which went through an IDispatcher.
    /// </summary>
    public class TunnelUdpServer : IDisposable
    {
        private static readonly ILogger Logger = Log.ForContext<TunnelUdpServer>();

        private readonly UdpClient server;

        private readonly ITunnelMultiplexer multiplexer;

        private readonly uint destinationId;

        /// <summary>
        /// The key comes from GenerateId of the sender's port alone, so the sender address is not
        /// part of it. The endpoint kept is the first one seen for that port.
        /// </summary>
        private readonly ConcurrentDictionary<uint, ITunnelDataReceiver> senders = new ConcurrentDictionary<uint, ITunnelDataReceiver>();

        private readonly CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();

        public TunnelUdpServer(IPEndPoint ipAddress, ITunnelMultiplexer multiplexer, uint destinationId)
        {
            this.multiplexer = multiplexer;
            this.destinationId = destinationId;

            Logger.Debug("Binding socket to address {address}", ipAddress);
            this.server = new UdpClient(ipAddress);

            Task.Run(this.ReceiveLoop);
        }

        public void Dispose()
        {
            // Cancelling first lets the loop tell the exception from the closed client apart from
            // a real error, so it is not logged.
            this.cancellationTokenSource.Cancel();

            foreach (var sender in this.senders)
            {
                this.multiplexer.Unregister(this.destinationId, sender.Key, sender.Value);
            }

            this.server.Dispose();
        }

        private async Task ReceiveLoop()
        {
            var cancellationToken = this.cancellationTokenSource.Token;

            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    var datagram = await this.server.ReceiveAsync(cancellationToken);
                    // For example, a datagram from port 50000 gives ((uint)TunnelType.Udp << 16) |
                    // 50000.
                    var sourceId = datagram.RemoteEndPoint.GenerateId(TunnelType.Udp);

                    // A sender's first datagram registers where its replies go; only this loop adds senders.
                    if (!this.senders.ContainsKey(sourceId))
                    {
                        var sender = new SenderReceiver(this.server, datagram.RemoteEndPoint);
                        this.senders[sourceId] = sender;
                        this.multiplexer.Register(this.destinationId, sourceId, sender);
                    }

                    // Each datagram becomes one packet with no flags. UDP has no connect or
                    // shutdown packets.
                    this.multiplexer.Write(sourceId, this.destinationId, datagram.Buffer, TcpFlags.None);
                }
                catch (Exception e)
                {
                    // After cancellation the loop ends quietly. Other errors are logged and
                    // receiving continues with the next datagram.
                    if (!cancellationToken.IsCancellationRequested)
                    {
                        Logger.Error(e, "Exception: source -> destination");
                    }
                }
            }
        }

        private class SenderReceiver : ITunnelDataReceiver
        {
            private readonly UdpClient server;

            private readonly IPEndPoint sender;

            public SenderReceiver(UdpClient server, IPEndPoint sender)
            {
                this.server = server;
                this.sender = sender;
            }

            public void ProcessTunnelRead(Packet packet)
            {
                // Sent from the bound socket, so the reply reaches the sender from the address it
                // sent to.
                this.server.Send(packet.Payload, packet.Payload.Length, this.sender);
            }

            /// <summary>
            /// Nothing to release: the UdpClient belongs to the server, which disposes it.
            /// </summary>
            public void Dispose()
            {
            }
        }
    }
}
