/*
 * Wraps one connected socket with an id computed from its remote endpoint and the tunnel type. It
 * sends synchronously and receives through a Task built from BeginReceive and EndReceive. Both
 * directions log byte counts at debug level and the bytes as hex at verbose level.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Serilog;

namespace Tunnel.Core
{
    public class SocketConnection
    {
        private static readonly ILogger Logger = Log.ForContext<SocketConnection>();
        readonly Socket socket;
        /// <summary>
        /// Read once per instance, so a log level changed later does not switch payload logging on
        /// or off for this connection.
        /// </summary>
        readonly bool isDebug = Log.IsEnabled(Serilog.Events.LogEventLevel.Debug);

        public SocketConnection(Socket socket, TunnelType tunnelType)
        {
            this.socket = socket;

            this.Id = (this.socket.RemoteEndPoint as IPEndPoint).GenerateId(tunnelType);

            Logger.Debug("SocketConnection created. {Id} LocalEndPoint: {LocalEndPoint} RemoteEndPoint: {RemoteEndPoint}", this.Id, this.socket.LocalEndPoint, this.socket.RemoteEndPoint);
        }

        public uint Id { get; }

        /// <summary>
        /// Sends the first length bytes of buffer in one blocking call and returns the count that
        /// Socket.Send reports.
        /// </summary>
        public int Write(byte[] buffer, int length)
        {
            var numberOfBytesTransmitted = this.socket.Send(buffer, length, SocketFlags.None);

            if (this.isDebug && numberOfBytesTransmitted > 0)
            {
                Logger.Debug("{Id}: Written {numberOfBytesTransmitted} of {numberOfBytes} bytes", this.Id, numberOfBytesTransmitted, length);
                Logger.Verbose("Payload: {payload}", string.Join(" ", buffer.Take(length).Select(b => b.ToString("X2"))));
            }

            return numberOfBytesTransmitted;
        }

        public void Close()
        {
            Logger.Debug("SocketConnection closed. {Id}", this.Id);

            // Shutdown comes before Close so both directions are ended on the peer before the
            // handle is released; the handle is released even where Shutdown fails.
            try
            {
                this.socket.Shutdown(SocketShutdown.Both);
            }
            finally
            {
                this.socket.Close();
            }
        }

        /// <summary>
        /// Starts the receive at once, into the whole buffer from offset 0. The task's result is
        /// the byte count, which is 0 both when the peer closes and when the socket was already
        /// disposed, so callers can treat 0 as the end.
        /// </summary>
        public Task<int> Read(byte[] buffer)
        {
            var asyncResult = this.socket.BeginReceive(buffer, 0, buffer.Length, SocketFlags.None, null, null);

            return Task<int>.Factory.FromAsync(asyncResult, _ =>
            {
                try
                {
                    // Socket errors come back through the discarded out value instead of as
                    // exceptions, so only the count reaches the caller.
                    var numberOfBytesToRead = this.socket.EndReceive(asyncResult, out SocketError _);

                    if (this.isDebug && numberOfBytesToRead > 0)
                    {
                        Logger.Debug("{Id}: Received {bytesReceived} bytes", this.Id, numberOfBytesToRead);
                        Logger.Verbose("Payload: {payload}", string.Join(" ", buffer.Take(numberOfBytesToRead).Select(by => by.ToString("X2"))));
                    }

                    return numberOfBytesToRead;
                }
                catch (ObjectDisposedException)
                {
                    return 0;
                }
            });
        }

        public override string ToString() => $"Id: {this.Id} Local:  {this.socket.LocalEndPoint}, {this.socket.RemoteEndPoint}";
    }
}
