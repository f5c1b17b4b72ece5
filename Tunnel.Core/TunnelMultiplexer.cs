namespace Tunnel.Core
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Threading;
    using System.Threading.Tasks;
    using Serilog;

    /// <summary>
    /// Shares one device among all tunnel servers: one background loop reads the device and hands
    /// each packet to the receiver registered under its source and destination, or to the unknown
    /// receiver; writes go straight to the device. The device is disposed by its owner.
    /// </summary>
    public class TunnelMultiplexer : ITunnelMultiplexer
    {
        private static readonly ILogger Logger = Log.ForContext<TunnelMultiplexer>();

        private readonly IDevice device;

        private readonly ITunnelDataReceiver unknownTunnelDataReceiver;

        private readonly ConcurrentDictionary<(uint, uint), ITunnelDataReceiver> receivers = new ConcurrentDictionary<(uint, uint), ITunnelDataReceiver>();

        private readonly CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();

        private readonly Task readTask;

        public TunnelMultiplexer(IDevice device, ITunnelDataReceiver unknownTunnelDataReceiver)
        {
            this.device = device;
            this.unknownTunnelDataReceiver = unknownTunnelDataReceiver;
            this.readTask = Task.Factory.StartNew(this.ReadLoop, TaskCreationOptions.LongRunning);
        }

        public void Register(uint sourceId, uint destinationId, ITunnelDataReceiver tunnelDataReceiver)
        {
            this.receivers[(sourceId, destinationId)] = tunnelDataReceiver;
        }

        /// <summary>
        /// Removes the entry only while it still belongs to the given receiver.
        /// </summary>
        public void Unregister(uint sourceId, uint destinationId, ITunnelDataReceiver tunnelDataReceiver)
        {
            this.receivers.TryRemove(new KeyValuePair<(uint, uint), ITunnelDataReceiver>((sourceId, destinationId), tunnelDataReceiver));
        }

        /// <summary>
        /// Retries while the device is busy; any other failure is logged and the packet dropped.
        /// </summary>
        public void Write(uint sourceId, uint destinationId, byte[] payload, TcpFlags flags)
        {
            var packet = new Packet(sourceId, destinationId, payload, (uint)flags);

            Result result;
            while ((result = this.device.Send(packet)) == Result.Busy)
            {
                Thread.Sleep(1);
            }

            if (result != Result.Success)
            {
                Logger.Error("Failed to write {length} bytes from {sourceId} to {destinationId}", payload.Length, sourceId, destinationId);
            }
        }

        public void Dispose()
        {
            this.cancellationTokenSource.Cancel();
            this.readTask.Wait();
            this.cancellationTokenSource.Dispose();
        }

        private void ReadLoop()
        {
            var cancellationToken = this.cancellationTokenSource.Token;

            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    if (this.device.Read(out var packet) != Result.Success)
                    {
                        Thread.Sleep(1);
                        continue;
                    }

                    if (this.receivers.TryGetValue((packet.Source, packet.Destination), out var receiver))
                    {
                        receiver.ProcessTunnelRead(packet);
                    }
                    else
                    {
                        this.unknownTunnelDataReceiver.ProcessTunnelRead(packet);
                    }
                }
                catch (Exception e)
                {
                    Logger.Error(e, "Failed to hand on a packet read from the device");
                }
            }
        }
    }
}
