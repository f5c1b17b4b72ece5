/*
 * Event argument carrying one IP endpoint, received by ServerInfo from StreamingIpExtractor
 * events.
 */
namespace Tunnel.Core
{
    using System;
    using System.Net;

    public class IpEndPointEventArgs : EventArgs
    {
        public IpEndPointEventArgs(IPEndPoint endpoint)
        {
            this.Endpoint = endpoint;
        }

        public IPEndPoint Endpoint { get; }
    }
}
