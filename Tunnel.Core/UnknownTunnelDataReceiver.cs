/*
 * Handles each packet handed to it by port alone. A packet whose destination port matches the
 * streaming endpoint, or failing that the replay statistics endpoint, has its payload sent there
 * as one UDP datagram through a single shared UdpClient. Any other packet is logged at debug level
 * and dropped. The setters can change either endpoint at any time, and an endpoint that was never
 * set matches nothing.
 */
namespace Tunnel.Core
{
    using System.Net;
    using System.Net.Sockets;
    using Serilog;

    /// <summary>
    /// Takes the packets that no tunnel server registered for: those addressed to the port of the
    /// streaming or replay statistics endpoint go to that endpoint as UDP datagrams, all others are
    /// logged and dropped.
    /// </summary>
    public class UnknownTunnelDataReceiver : ITunnelDataReceiver
    {
        private static readonly ILogger Logger = Log.ForContext<UnknownTunnelDataReceiver>();

        private readonly UdpClient client = new UdpClient();

        private IPEndPoint streamingEndPoint;

        private IPEndPoint replayStatisticsEndPoint;

        public void SetStreamingIpAddress(IPEndPoint endPoint)
        {
            Logger.Information("Streaming endpoint set to {endPoint}", endPoint);
            this.streamingEndPoint = endPoint;
        }

        public void SetReplayStatisticsStreamIp(IPEndPoint endPoint)
        {
            Logger.Information("Replay statistics endpoint set to {endPoint}", endPoint);
            this.replayStatisticsEndPoint = endPoint;
        }

        public void ProcessTunnelRead(Packet packet)
        {
            // Each field is read once, so the null check and the port comparison below see the
            // same endpoint even if a setter runs in between.
            var streaming = this.streamingEndPoint;
            var replayStatistics = this.replayStatisticsEndPoint;

            // Streaming is tried first, so it wins when both endpoints share a port. With
            // streaming on 5000 and replay on 5001, a packet for port 5001 goes to replay, and one
            // for 6000 is dropped.
            var target = streaming != null && packet.DestinationPort == streaming.Port ? streaming
                : replayStatistics != null && packet.DestinationPort == replayStatistics.Port ? replayStatistics
                : null;

            if (target == null)
            {
                Logger.Debug("Dropped packet from {SourceType}/{SourcePort} to {DestinationType}/{DestinationPort} with {length} bytes",
                    packet.SourceTunnelType,
                    packet.SourcePort,
                    packet.DestinationTunnelType,
                    packet.DestinationPort,
                    packet.Payload.Length);
                return;
            }

            // The payload goes out as it is, with only the endpoint chosen above as the address;
            // the packet's source fields are not sent.
            this.client.Send(packet.Payload, packet.Payload.Length, target);
        }

        public void Dispose()
        {
            this.client.Dispose();
        }
    }
}
