/*
 * Decodes each configuration-tunnel payload as ASCII and searches it for the two address keys,
 * raising the matching event with the parsed IPEndPoint. Both keys are checked on every payload,
 * so a single chunk can raise both events. A key whose address or port does not parse raises
 * nothing.
 */
namespace Tunnel.Core
{
    using System;
    using System.Net;
    using System.Text;
    using System.Text.RegularExpressions;

    /// <summary>
    /// Reads the configuration tunnel's payloads: "StreamingIp=IPv4:port" raises
    /// StreamingIpExtracted, "ReplayStatisticsStreamIp=IPv4:port" raises
    /// ReplayStatisticsStreamIpExtracted.
    /// </summary>
    public class StreamingIpExtractor : IPayloadInspector
    {
        /// <summary>
        /// \b keeps the key from matching inside a longer word. The pattern only checks the shape
        /// of the octets and the port; TryExtract checks their ranges.
        /// </summary>
        private static readonly Regex StreamingIp = new Regex(@"\bStreamingIp=(\d{1,3}(?:\.\d{1,3}){3}):(\d{1,5})");

        private static readonly Regex ReplayStatisticsStreamIp = new Regex(@"\bReplayStatisticsStreamIp=(\d{1,3}(?:\.\d{1,3}){3}):(\d{1,5})");

        public event EventHandler<IpEndPointEventArgs> StreamingIpExtracted;

        public event EventHandler<IpEndPointEventArgs> ReplayStatisticsStreamIpExtracted;

        public void InspectPayload(EndPoint endpoint, byte[] payload)
        {
            var text = Encoding.ASCII.GetString(payload);

            if (TryExtract(StreamingIp, text, out var streaming))
            {
                this.StreamingIpExtracted?.Invoke(this, new IpEndPointEventArgs(streaming));
            }

            if (TryExtract(ReplayStatisticsStreamIp, text, out var replayStatistics))
            {
                this.ReplayStatisticsStreamIpExtracted?.Invoke(this, new IpEndPointEventArgs(replayStatistics));
            }
        }

        private static bool TryExtract(Regex regex, string text, out IPEndPoint endPoint)
        {
            // Only the first match in the payload is used.
            var match = regex.Match(text);

            if (match.Success
                && IPAddress.TryParse(match.Groups[1].Value, out var address)
                && int.TryParse(match.Groups[2].Value, out var port)
                && port <= IPEndPoint.MaxPort)
            {
                endPoint = new IPEndPoint(address, port);
                return true;
            }

            endPoint = null;
            return false;
        }
    }
}
