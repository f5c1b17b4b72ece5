/*
 * Moves byte payloads between numeric source and destination ids, and reads also report whether
 * the socket is closed.
 */
using System;
using System.Threading.Tasks;

namespace Tunnel.Core
{
    public interface IDispatcher : IDisposable
    {
        Task WriteAsync(uint sourceId, uint destinationId, byte[] payload);

        Task<(byte[], bool isSocketClosed)> ReadAsync(uint sourceId, uint destinationId, bool onlyExisting = false);
    }
}
