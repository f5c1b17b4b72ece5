/*
 * Relays UDP datagrams through the dispatcher. Each datagram is written under an id computed from
 * its sender's endpoint to a fixed destination id, and a reply read back for that id is sent to
 * the sender. Receiving is a chain of BeginReceive callbacks, each re-arming the next, and each
 * callback adds a request to a shared queue. A background loop takes requests from that queue and
 * sends the reply if the dispatcher has one, otherwise it queues the request again.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Serilog;

namespace Tunnel.Core
{
    public class UdpTunnelServer : IDisposable
    {
        private static readonly ILogger Logger = Log.ForContext<UdpTunnelServer>();

        private readonly IDispatcher dispatcher;
        private readonly uint destinationId;
        private readonly IUniqueIdGenerator generator;
        private readonly UdpClient server;
        private readonly bool isDebug = Log.IsEnabled(Serilog.Events.LogEventLevel.Debug);

        /// <summary>
        /// One entry per received datagram, consumed by the reply loop; with no reply ready for a
        /// request, that request is queued again.
        /// </summary>
        private readonly BlockingCollection<RequestInfo> requests = new BlockingCollection<RequestInfo>();

        private readonly CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();

        public UdpTunnelServer(IPEndPoint ipAddress, IDispatcher dispatcher, uint destinationId, IUniqueIdGenerator generator)
        {
            this.dispatcher = dispatcher;
            this.destinationId = destinationId;
            this.generator = generator;

            Logger.Debug("Binding socket to address {address}", ipAddress);

            this.server = new UdpClient(ipAddress);
            // The first receive is armed before the reply loop starts; every later one is armed
            // from Receive.
            this.server.BeginReceive(this.Receive, null);

            var cancellationToken = this.cancellationTokenSource.Token;

            Task.Factory.StartNew(async () =>
            {
                Logger.Debug("Task for reading Dispatcher.Read started");

                while (!cancellationToken.IsCancellationRequested)
                {
                    try
                    {
                        // Waits up to 10 ms for a request. Cancelling throws
                        // OperationCanceledException, which the catch below logs before the loop
                        // condition ends the loop.
                        if (this.requests.TryTake(out RequestInfo info, 10, cancellationToken))
                        {
                            // One reply per request, so a datagram that gets several replies
                            // delivers just the first available one.
                            var (buffer, _) = await this.dispatcher.ReadAsync(destinationId, info.SourceId);

                            // The read swaps the ids used by the write in Receive; a null buffer
                            // means no reply is ready yet.
                            if (buffer != null)
                            {

                                // The reply goes to the endpoint the request came from.
                                var numberOfBytesTransmitted = this.server.Send(buffer, buffer.Length, info.RemoteEndPoint);

                                if (this.isDebug && numberOfBytesTransmitted > 0)
                                {
                                    Logger.Debug(" Written {numberOfBytesTransmitted} of {numberOfBytes} bytes to {remoteEndPoint}: {payload}",
                                        numberOfBytesTransmitted,
                                        buffer.Length,
                                        info.RemoteEndPoint,
                                        string.Join(" ", buffer.Take(numberOfBytesTransmitted).Select(b => b.ToString("X2"))));
                                }
                            }
                            else
                            {
                                // Added at the tail, so other waiting requests are served first:
                                // with A then B queued and no reply for A, the order becomes B, A.
                                this.requests.Add(info);
                                await Task.Delay(10);
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        // The loop keeps running after any error, but a request taken before the
                        // error is not queued again.
                        Logger.Fatal(e, "Exception: destination -> source");
                    }
                }
            }, cancellationToken);
        }

        public void Dispose()
        {
            this.cancellationTokenSource.Cancel();
            // Disposing the client ends the pending receive; the callback's EndReceive then throws
            // ObjectDisposedException, which Receive logs.
            this.server?.Dispose();
        }

        /// <summary>
        /// Completes one datagram, records its sender, forwards the bytes and arms the next
        /// receive; the request is queued before the write is started.
        /// </summary>
        void Receive(IAsyncResult ar)
        {
            try
            {
                IPEndPoint endpoint = null;

                // EndReceive sets endpoint to the datagram's sender.
                var buffer = this.server.EndReceive(ar, ref endpoint);

                if (this.isDebug && buffer.Length > 0)
                {
                    Logger.Debug(" Received {bytesReceived} bytes from {endPoint}: {payload}", buffer.Length, endpoint, string.Join(" ", buffer.Select(b => b.ToString("X2"))));
                }

                var info = new RequestInfo(endpoint, endpoint.GenerateId(TunnelType.Udp));

                this.requests.Add(info);

                // The write task is not awaited, so the next receive is armed without waiting for
                // the dispatcher.
                this.dispatcher.WriteAsync(info.SourceId, this.destinationId, buffer).ConfigureAwait(false);

                // Re-armed only after the datagram has been handled; if an exception is thrown
                // before this point, re-arming is left to the catch below.
                this.server.BeginReceive(this.Receive, null);
            }
            catch (SocketException e)
            {
                Logger.Fatal(e, string.Format(CultureInfo.InvariantCulture, "Received SocketException during finishing the asynchronous receiving. SocketErrorCode: {0} NativeErrorCode: {1} ErrorCode: {2}", e.SocketErrorCode, e.NativeErrorCode, e.ErrorCode));

                // ConnectionReset can come from an earlier send to an unreachable peer; receiving
                // is re-armed so the server keeps serving other clients; any other error ends
                // receiving.
                if (e.SocketErrorCode == SocketError.ConnectionReset)
                {
                    // Retries BeginReceive with no delay until it starts, counting failures in i
                    // for the log.
                    var isDone = false;

                    var i = 0;

                    while (!isDone)
                    {
                        try
                        {
                            this.server.BeginReceive(this.Receive, null);

                            isDone = true;
                        }
                        catch (SocketException ex)
                        {
                            i++;

                            Logger.Fatal(ex, string.Format(CultureInfo.InvariantCulture, "#{3} Received SocketException during finishing the asynchronous receiving. SocketErrorCode: {0} NativeErrorCode: {1} ErrorCode: {2}", ex.SocketErrorCode, ex.NativeErrorCode, ex.ErrorCode, i));
                        }
                    }
                }
            }
            catch (ObjectDisposedException e)
            {
                Logger.Fatal(e, "Received exception during finishing the asynchronous receiving.");
            }
        }

        /// <summary>
        /// Immutable pair of a sender's endpoint and the id computed from it, carried from Receive
        /// to the reply loop.
        /// </summary>
        class RequestInfo
        {
            public RequestInfo(IPEndPoint remoteEndPoint, uint sourceId)
            {
                this.RemoteEndPoint = remoteEndPoint;
                this.SourceId = sourceId;
            }

            public IPEndPoint RemoteEndPoint { get; }
            public uint SourceId { get; }
        }
    }
}
