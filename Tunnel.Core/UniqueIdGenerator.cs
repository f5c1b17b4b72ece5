/*
 * Issues tunnel ids from an atomically incremented shared counter.
 */
using System.Threading;

namespace Tunnel.Core
{
    public class UniqueIdGenerator : IUniqueIdGenerator
    {
        private int uniqueIdCounter = -1;

        public uint GenerateUniqueId(TunnelType tunnelType)
        {
            // First call yields 0; the ushort cast wraps 65536 to 0.
            return ((ushort)Interlocked.Increment(ref uniqueIdCounter)).GenerateId(tunnelType);
        }
    }
}
