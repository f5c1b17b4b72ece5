/*
 * Accepts TCP clients on one endpoint and relays each one in both directions through the
 * dispatcher, using the client's connection id on one side and a fixed destination id on the
 * other. Each accepted socket gets two tasks: one reads the socket and writes to the dispatcher,
 * and the other polls the dispatcher and writes to the socket. A linked cancellation source ties
 * the pair to each other and to the server's own source. Only the second task closes the socket,
 * and Dispose cancels everything and releases the listening socket.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Serilog;

namespace Tunnel.Core
{
    public class TcpTunnelServer : IDisposable
    {
        private static readonly ILogger Logger = Log.ForContext<TcpTunnelServer>();
        private readonly Socket listenSocket;
        private readonly Task listenTask;
        private readonly bool isDebug = Log.IsEnabled(Serilog.Events.LogEventLevel.Debug);

        private readonly CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();

        public TcpTunnelServer(IPEndPoint ipAddress, TunnelType tunnelType, IDispatcher dispatcher, uint destinationId)
        {
            this.listenSocket = tunnelType.CreateSocket();

            this.listenSocket.Bind(ipAddress);

            var cancellationToken = this.cancellationTokenSource.Token;

            // StartNew with an async lambda returns a task that wraps the inner task, so
            // listenTask completes when the lambda reaches its first await, not when listening
            // stops.
            this.listenTask = Task.Factory.StartNew(async () =>
            {
                Logger.Debug("Listening on address {address}", ipAddress);
                // Up to 120 pending connections may wait in the backlog.
                this.listenSocket.Listen(120);

                // The token is checked only between accepts; a pending AcceptAsync ends with an
                // exception once Dispose releases the listening socket.
                while (!cancellationToken.IsCancellationRequested)
                {
                    var acceptedSocket = await this.listenSocket.AcceptAsync();

                    // 256 * 1024 = 262144 bytes for each direction of the client socket.
                    acceptedSocket.SendBufferSize = 256 * 1024;
                    acceptedSocket.ReceiveBufferSize = 256 * 1024;

                    // Shared by the two relay tasks of this client so that either side ending
                    // stops the other; disposing the server stops both.
                    var threadCancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);

                    var connection = new SocketConnection(acceptedSocket, tunnelType);
                    var remoteEndPoint = acceptedSocket.RemoteEndPoint;

                    Logger.Debug("{remoteEndpoint} with {Id} connected", remoteEndPoint, connection.Id);

                    Task.Factory.StartNew(async () =>
                    {
                        try
                        {
                            while (!threadCancellationTokenSource.IsCancellationRequested)
                            {
                                // A new array each time, because the array handed to WriteAsync
                                // must not be overwritten by the next receive; Array.Resize keeps
                                // the same array when a read fills it.
                                var buffer = new byte[Constants.MaximumBufferSize];

                                var numberOfBytesRead = await connection.Read(buffer);

                                // Zero means the peer closed, or Close already disposed the
                                // socket.
                                if (numberOfBytesRead <= 0)
                                {
                                    break;
                                }

                                // Trims the payload to what arrived: reading 300 bytes gives a
                                // 300-byte array.
                                Array.Resize(ref buffer, numberOfBytesRead);

                                if (this.isDebug)
                                {
                                    Logger.Debug("Received request from socket connection {Id}, Length: {length}", connection.Id, buffer.Length);
                                    Logger.Verbose(" Payload: {Payload}", string.Join(" ", buffer.Select(x => x.ToString("X2"))));
                                }

                                await dispatcher.WriteAsync(connection.Id, destinationId, buffer);
                            }
                        }
                        catch (Exception e)
                        {
                            Logger.Fatal(e, "Exception: source -> destination");

                            threadCancellationTokenSource.Cancel();
                        }

                        Logger.Debug("{remoteEndpoint} closed", remoteEndPoint);
                        Logger.Debug("Shutting down read thread. {Id}", connection.Id);

                        // Also cancels after a normal end, so the other task stops polling and
                        // closes the socket.
                        threadCancellationTokenSource.Cancel();
                    });

                    Task.Factory.StartNew(async () =>
                    {
                        try
                        {
                            while (!threadCancellationTokenSource.IsCancellationRequested)
                            {
                                // The ids are swapped relative to WriteAsync, so replies travel
                                // from destinationId to this connection.
                                var (payload, isSocketClosed) = await dispatcher.ReadAsync(destinationId, connection.Id);

                                if (payload != null)
                                {
                                    // An empty payload is a close request with no data, so nothing
                                    // is written.
                                    if (payload.Length == 0)
                                    {
                                        Logger.Debug("Received socket close request from tunnel for socket connection {Id}", connection.Id);
                                        break;
                                    }

                                    if (this.isDebug)
                                    {
                                        Logger.Debug("Writing to socket connection {Id}, Length: {length}", connection.Id, payload.Length);
                                        Logger.Verbose("Payload: {payload}", string.Join(" ", payload.Select(x => x.ToString("X2"))));
                                    }

                                    connection.Write(payload, payload.Length);

                                    // Here the last data is written first, then there is a 100 ms
                                    // pause before the task leaves the loop and closes the socket.
                                    if (isSocketClosed)
                                    {
                                        Logger.Debug("Received socket close request from tunnel for socket connection {Id}", connection.Id);

                                        await Task.Delay(100);

                                        break;
                                    }
                                }
                                else
                                {
                                    // Null means nothing is queued yet, so the task polls again in
                                    // 10 ms.
                                    await Task.Delay(10);
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            Logger.Fatal(e, "Exception: destination -> source");

                            threadCancellationTokenSource.Cancel();
                        }

                        // Reached on a close request, on cancellation from the read task or the
                        // server, or on an exception. Closing makes the read task's pending
                        // receive complete with 0, so that task ends too.
                        connection.Close();

                        threadCancellationTokenSource.Cancel();

                        Logger.Debug("Shutting down write thread. {Id}", connection.Id);
                    });
                }

                Logger.Debug("Listening stopped");
            }, cancellationToken);
        }

        /// <summary>
        /// Cancelling the server source also cancels every linked per-client source, so all relay
        /// tasks stop at their next check.
        /// </summary>
        public void Dispose()
        {
            this.cancellationTokenSource.Cancel();
            this.cancellationTokenSource.Dispose();
            this.listenSocket?.Dispose();
        }
    }
}
