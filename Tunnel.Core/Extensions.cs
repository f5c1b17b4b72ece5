namespace Tunnel.Core
{
    using System;
    using System.Collections.Generic;
    using System.Net;
    using System.Net.Sockets;
    using Tunnel.Core.Configuration;

    public static class Extensions
    {
        /// <summary>
        /// The tunnel type (the native type code) in the high 16 bits, the port in the low 16.
        /// </summary>
        public static uint GenerateId(this ushort port, TunnelType tunnelType)
        {
            return ((uint)tunnelType << 16) | port;
        }

        public static uint GenerateId(this IPEndPoint endPoint, TunnelType tunnelType)
        {
            return ((ushort)endPoint.Port).GenerateId(tunnelType);
        }

        /// <summary>
        /// A stream socket for Tcp, a datagram socket for Udp.
        /// </summary>
        public static Socket CreateSocket(this TunnelType tunnelType)
        {
            switch (tunnelType)
            {
                case TunnelType.Tcp:
                    return new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                case TunnelType.Udp:
                    return new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                default:
                    throw new ArgumentOutOfRangeException(nameof(tunnelType), tunnelType, null);
            }
        }

        public static IPEndPoint CreateEndPoint(this Connection connection)
        {
            return new IPEndPoint(IPAddress.Parse(connection.Ip), connection.Port);
        }

        /// <summary>
        /// The loopback addresses 127.x.y.z for the given inclusive ranges of the second, third
        /// and fourth octet, the fourth counting fastest.
        /// </summary>
        public static IEnumerable<string> GetLocalHostIpAddress(int secondFrom, int secondTo, int thirdFrom, int thirdTo, int fourthFrom, int fourthTo)
        {
            for (var second = secondFrom; second <= secondTo; second++)
            {
                for (var third = thirdFrom; third <= thirdTo; third++)
                {
                    for (var fourth = fourthFrom; fourth <= fourthTo; fourth++)
                    {
                        yield return $"127.{second}.{third}.{fourth}";
                    }
                }
            }
        }
    }
}
