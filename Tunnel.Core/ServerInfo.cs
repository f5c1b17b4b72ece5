/*
 * Holds the runtime state for one device: a cancellation source, the device, a tunnel multiplexer,
 * the servers started per setting, and a streaming IP extractor. The extractor's two events pass
 * found endpoints to the unknown tunnel data receiver, and the multiplexer is built with that same
 * receiver. Dispose tears everything down in a fixed order: servers first, then the event
 * subscriptions, then the cancellation source, multiplexer, receiver and device.
 */
namespace Tunnel.Core
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using Tunnel.Core.Configuration;

    public class ServerInfo : IDisposable
    {
        private readonly UnknownTunnelDataReceiver unknownTunnelDataReceiver;

        public ServerInfo(IDevice device)
        {
            this.CancellationTokenSource = new CancellationTokenSource();
            this.Device = device;
            this.unknownTunnelDataReceiver = new UnknownTunnelDataReceiver();

            this.StreamingIpExtractor = new StreamingIpExtractor();
            this.StreamingIpExtractor.StreamingIpExtracted += this.StreamingIpExtractor_StreamingIpExtracted;
            this.StreamingIpExtractor.ReplayStatisticsStreamIpExtracted += this.StreamingIpExtractor_ReplayStatisticsIpExtracted;

            // The multiplexer gets the same receiver whose stream addresses the extractor's events
            // update.
            this.Multiplexer = new TunnelMultiplexer(device, this.UnknownTunnelDataReceiver);
            this.Servers = new Dictionary<Setting, IDisposable>();
        }

        public CancellationTokenSource CancellationTokenSource { get; }

        public IDevice Device { get; }

        public ITunnelMultiplexer Multiplexer { get; }

        public Dictionary<Setting, IDisposable> Servers { get; }

        public StreamingIpExtractor StreamingIpExtractor { get; }

        public ITunnelDataReceiver UnknownTunnelDataReceiver => this.unknownTunnelDataReceiver;

        public void Dispose()
        {
            // Iterates over a copy of the values and skips null entries, then clears the map.
            foreach (var server in this.Servers.Values.ToList())
            {
                server?.Dispose();
            }

            this.Servers.Clear();

            // Unsubscribing drops the extractor's references to this instance's handlers before
            // the remaining parts are disposed.
            this.StreamingIpExtractor.StreamingIpExtracted -= this.StreamingIpExtractor_StreamingIpExtracted;
            this.StreamingIpExtractor.ReplayStatisticsStreamIpExtracted -= this.StreamingIpExtractor_ReplayStatisticsIpExtracted;

            this.CancellationTokenSource?.Dispose();
            this.Multiplexer?.Dispose();
            this.UnknownTunnelDataReceiver.Dispose();
            this.Device?.Dispose();
        }

        private void StreamingIpExtractor_StreamingIpExtracted(object sender, IpEndPointEventArgs e)
        {
            // Streaming endpoints go to the receiver's streaming address.
            this.unknownTunnelDataReceiver.SetStreamingIpAddress(e.Endpoint);
        }

        private void StreamingIpExtractor_ReplayStatisticsIpExtracted(object sender, IpEndPointEventArgs e)
        {
            // Replay statistics endpoints go to the receiver's separate replay statistics address.
            this.unknownTunnelDataReceiver.SetReplayStatisticsStreamIp(e.Endpoint);
        }
    }
}
