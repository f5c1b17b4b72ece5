/*
 * Accepts TCP clients on one endpoint and gives each one its own tunnel. On accept, the client's
 * ConnectionReceiver is registered with the multiplexer under (destination id, connection Id) and
 * a SocketConnect is written. Relay then pumps client data to the destination, while the receiver
 * writes tunnel data back to the client. When either side ends, the client is closed once; when
 * Relay ends it, End also removes the registration. Dispose closes the listener, which ends
 * AcceptLoop, and ends every open connection.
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
    /// Listens on one endpoint and carries each accepted client through the multiplexer to one
    /// destination id, the client keyed by its connection Id. Replaces TcpTunnelServer, which
    /// went through an IDispatcher.
    /// </summary>
    public class TunnelTcpServer : IDisposable
    {
        private static readonly ILogger Logger = Log.ForContext<TunnelTcpServer>();

        private readonly Socket listenSocket;

        private readonly ITunnelMultiplexer multiplexer;

        private readonly uint destinationId;

        private readonly IPayloadInspector payloadInspector;

        /// <summary>
        /// Open clients with their receivers. End's TryRemove lets only one of Relay and Dispose
        /// unregister and close a given client.
        /// </summary>
        private readonly ConcurrentDictionary<SocketConnection, ConnectionReceiver> connections = new ConcurrentDictionary<SocketConnection, ConnectionReceiver>();

        /// <summary>
        /// The inspector, where there is one, sees every chunk a client sends.
        /// </summary>
        public TunnelTcpServer(IPEndPoint ipAddress, ITunnelMultiplexer multiplexer, uint destinationId, IPayloadInspector payloadInspector)
        {
            this.multiplexer = multiplexer;
            this.destinationId = destinationId;
            this.payloadInspector = payloadInspector;

            this.listenSocket = TunnelType.Tcp.CreateSocket();
            this.listenSocket.Bind(ipAddress);
            this.listenSocket.Listen(120);
            Logger.Debug("Listening on address {address}", ipAddress);

            // Accepting starts only at the end of construction, after every field is set.
            Task.Run(this.AcceptLoop);
        }

        public void Dispose()
        {
            // Disposing the listener makes the pending AcceptAsync throw, which ends AcceptLoop.
            this.listenSocket.Dispose();

            // Keys is a snapshot, so Relay tasks may remove entries meanwhile.
            foreach (var connection in this.connections.Keys)
            {
                this.End(connection);
            }
        }

        private async Task AcceptLoop()
        {
            while (true)
            {
                Socket acceptedSocket;
                try
                {
                    acceptedSocket = await this.listenSocket.AcceptAsync();
                }
                catch (Exception e) when (e is ObjectDisposedException || e is SocketException)
                {
                    Logger.Debug("Listening stopped");
                    return;
                }

                // Taken before wrapping so the payload inspector can be told which client sent
                // each chunk.
                var remoteEndPoint = acceptedSocket.RemoteEndPoint;
                var connection = new SocketConnection(acceptedSocket, TunnelType.Tcp);
                var receiver = new ConnectionReceiver(connection);

                this.connections[connection] = receiver;
                // Replies come back with source and destination swapped, hence the (destinationId,
                // connection.Id) key. Registering before the SocketConnect write means a reply
                // produced at once already finds this client.
                this.multiplexer.Register(this.destinationId, connection.Id, receiver);
                this.multiplexer.Write(connection.Id, this.destinationId, Array.Empty<byte>(), TcpFlags.SocketConnect);

                _ = Task.Run(() => this.Relay(connection, remoteEndPoint));
            }
        }

        /// <summary>
        /// Client to tunnel: each chunk read goes to the inspector and the multiplexer; the
        /// client's end is written as SocketShutdown.
        /// </summary>
        private async Task Relay(SocketConnection connection, EndPoint remoteEndPoint)
        {
            try
            {
                while (true)
                {
                    var buffer = new byte[Constants.MaximumBufferSize];
                    var numberOfBytesRead = await connection.Read(buffer);

                    // Zero bytes means the client closed its side.
                    if (numberOfBytesRead <= 0)
                    {
                        break;
                    }

                    // Trimmed so the inspector and the device get only the bytes read. For
                    // example, 300 bytes read gives a 300-byte payload.
                    Array.Resize(ref buffer, numberOfBytesRead);

                    this.payloadInspector?.InspectPayload(remoteEndPoint, buffer);
                    this.multiplexer.Write(connection.Id, this.destinationId, buffer, TcpFlags.None);
                }
            }
            catch (Exception e)
            {
                Logger.Error(e, "Exception: source -> destination {Id}", connection.Id);
            }

            // Reached after a normal end and after an error alike, so the destination is told of
            // the close either way.
            this.multiplexer.Write(connection.Id, this.destinationId, Array.Empty<byte>(), TcpFlags.SocketShutdown);
            this.End(connection);
        }

        private void End(SocketConnection connection)
        {
            if (this.connections.TryRemove(connection, out var receiver))
            {
                // Unregister passes the receiver, so an entry under that key that now holds
                // another receiver is left in place.
                this.multiplexer.Unregister(this.destinationId, connection.Id, receiver);
                receiver.Close();
            }
        }

        /// <summary>
        /// Tunnel to client: writes each payload to the client and closes it on SocketShutdown.
        /// </summary>
        private class ConnectionReceiver : ITunnelDataReceiver
        {
            private readonly SocketConnection connection;

            /// <summary>
            /// 0 while open, 1 once closed; it changes only through Interlocked.Exchange.
            /// </summary>
            private int closed;

            public ConnectionReceiver(SocketConnection connection)
            {
                this.connection = connection;
            }

            public void ProcessTunnelRead(Packet packet)
            {
                if (packet.Payload.Length > 0)
                {
                    // The payload is written before the shutdown check, so data carried on the
                    // closing packet still reaches the client.
                    this.connection.Write(packet.Payload, packet.Payload.Length);
                }

                if (((TcpFlags)packet.Flags).HasFlag(TcpFlags.SocketShutdown))
                {
                    Logger.Debug("Received socket close request from tunnel for socket connection {Id}", this.connection.Id);
                    this.Close();
                }
            }

            public void Close()
            {
                // Both the tunnel's SocketShutdown and the client's end close it; the first one counts.
                if (Interlocked.Exchange(ref this.closed, 1) == 1)
                {
                    return;
                }

                try
                {
                    this.connection.Close();
                }
                catch (Exception e) when (e is ObjectDisposedException || e is SocketException)
                {
                    Logger.Debug("Socket connection {Id} was closed already", this.connection.Id);
                }
            }

            public void Dispose()
            {
                this.Close();
            }
        }
    }
}
