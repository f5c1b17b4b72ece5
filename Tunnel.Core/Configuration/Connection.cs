/*
 * Holds one tunnel endpoint (address, port, tunnel type, description) and gives it value equality
 * over all four fields.
 */
using System;

namespace Tunnel.Core.Configuration
{
    public class Connection
    {
        public string Ip { get; set; }
        public int Port { get; set; }
        public TunnelType TunnelType { get; set; }
        public string Description { get; set; }

        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }

            if (ReferenceEquals(this, obj))
            {
                return true;
            }

            // An exact type match is required, so an instance of a derived class never equals a
            // base Connection.
            if (obj.GetType() != GetType())
            {
                return false;
            }

            var connection = obj as Connection;
            return string.Equals(Ip, connection.Ip) && Port == connection.Port && TunnelType == connection.TunnelType && string.Equals(Description, connection.Description);
        }

        public override int GetHashCode()
        {
            // Combines the same four fields that Equals compares, with null strings contributing
            // 0; unchecked lets the multiply by 397 wrap on overflow instead of throwing.
            unchecked
            {
                var hashCode = Ip != null ? Ip.GetHashCode() : 0;
                hashCode = (hashCode * 397) ^ Port;
                hashCode = (hashCode * 397) ^ (int)TunnelType;
                hashCode = (hashCode * 397) ^ (Description != null ? Description.GetHashCode() : 0);
                return hashCode;
            }
        }
    }
}
