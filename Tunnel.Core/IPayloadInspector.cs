/*
 * Defines a hook taking a payload together with its network endpoint.
 */
using System.Net;

namespace Tunnel.Core
{
    public interface IPayloadInspector
    {
        void InspectPayload(EndPoint endpoint, byte[] payload);
    }
}
