namespace Tunnel.Core
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net.Sockets;
    using System.Threading.Tasks;
    using Serilog;
    using Tunnel.Core.Configuration;

    /// <summary>
    /// The forwarder: stands where the card would and carries each tunnel to its target connection
    /// over this machine's network. Packets for a target id go to that target over a socket of
    /// their source; what the target sends back is queued for Read.
    /// </summary>
    public class SimpleMemoryDevice : IDevice
    {
        private static readonly ILogger Logger = Log.ForContext<SimpleMemoryDevice>();

        private readonly Dictionary<uint, Connection> targets;

        private readonly ConcurrentQueue<Packet> packets = new ConcurrentQueue<Packet>();

        /// <summary>
        /// One socket per source and target id pair.
        /// </summary>
        private readonly ConcurrentDictionary<(uint, uint), Socket> sockets = new ConcurrentDictionary<(uint, uint), Socket>();

        public SimpleMemoryDevice(IEnumerable<Connection> targets)
        {
            this.targets = targets
                .Where(x => x != null)
                .GroupBy(x => ((ushort)x.Port).GenerateId(x.TunnelType))
                .ToDictionary(x => x.Key, x => x.First());
        }

        /// <summary>
        /// Error for an unknown destination or a target that cannot be reached; a TCP socket is
        /// connected on SocketConnect or the first data and closed on SocketShutdown.
        /// </summary>
        public Result Send(Packet packet)
        {
            if (!this.targets.TryGetValue(packet.Destination, out var target))
            {
                return Result.Error;
            }

            var key = (packet.Source, packet.Destination);

            if (((TcpFlags)packet.Flags).HasFlag(TcpFlags.SocketShutdown))
            {
                if (this.sockets.TryRemove(key, out var closing))
                {
                    Close(closing);
                }

                return Result.Success;
            }

            try
            {
                Socket socket;
                lock (this.sockets)
                {
                    if (!this.sockets.TryGetValue(key, out socket))
                    {
                        socket = target.TunnelType.CreateSocket();
                        socket.Connect(target.CreateEndPoint());
                        this.sockets[key] = socket;
                        Task.Run(() => this.ReceiveLoop(key, socket, target.TunnelType));
                    }
                }

                if (packet.Payload.Length > 0)
                {
                    socket.Send(packet.Payload);
                }

                return Result.Success;
            }
            catch (SocketException e)
            {
                Logger.Error(e, "Failed to forward to {ip}:{port}", target.Ip, target.Port);

                if (target.TunnelType == TunnelType.Tcp)
                {
                    this.packets.Enqueue(new Packet(packet.Destination, packet.Source, Array.Empty<byte>(), (uint)TcpFlags.SocketShutdown));
                }

                return Result.Error;
            }
        }

        public Result Read(out Packet packet)
        {
            return this.packets.TryDequeue(out packet) ? Result.Success : Result.Error;
        }

        public void Reset()
        {
            foreach (var key in this.sockets.Keys)
            {
                if (this.sockets.TryRemove(key, out var socket))
                {
                    Close(socket);
                }
            }

            this.packets.Clear();
        }

        public void ResetHps()
        {
            this.Reset();
        }

        public void Dispose()
        {
            this.Reset();
        }

        private static void Close(Socket socket)
        {
            try
            {
                socket.Shutdown(SocketShutdown.Both);
            }
            catch (SocketException)
            {
                // Not connected any more; closing is all that is left.
            }

            socket.Close();
        }

        /// <summary>
        /// Target to source: queues what the target sends; a TCP target's close becomes a
        /// SocketShutdown packet unless the socket was closed from this side.
        /// </summary>
        private async Task ReceiveLoop((uint Source, uint Destination) key, Socket socket, TunnelType tunnelType)
        {
            while (true)
            {
                var buffer = new byte[Constants.MaximumBufferSize];
                int numberOfBytesRead;
                try
                {
                    numberOfBytesRead = await socket.ReceiveAsync(buffer, SocketFlags.None);
                }
                catch (SocketException e) when (tunnelType == TunnelType.Udp && e.SocketErrorCode == SocketError.ConnectionRefused)
                {
                    // An earlier datagram found no UDP target listening; later ones may.
                    continue;
                }
                catch (Exception e) when (e is ObjectDisposedException || e is SocketException)
                {
                    Logger.Debug("Receiving from target {id} for {source} stopped", key.Destination, key.Source);
                    break;
                }

                if (numberOfBytesRead <= 0 && tunnelType == TunnelType.Tcp)
                {
                    break;
                }

                Array.Resize(ref buffer, numberOfBytesRead);
                this.packets.Enqueue(new Packet(key.Destination, key.Source, buffer, (uint)TcpFlags.None));
            }

            if (tunnelType == TunnelType.Tcp && this.sockets.TryRemove(new KeyValuePair<(uint, uint), Socket>(key, socket)))
            {
                Close(socket);
                this.packets.Enqueue(new Packet(key.Destination, key.Source, Array.Empty<byte>(), (uint)TcpFlags.SocketShutdown));
            }
        }
    }
}
