/*
 * Pairs a source and a target Connection under a numeric Id and description, with value equality
 * built on the connections' own equality.
 */
using System;

namespace Tunnel.Core.Configuration
{
    public class Setting
    {
        public uint Id { get; set; }

        public Connection SourceConnection { get; set; }

        public Connection TargetConnection { get; set; }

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

            if (obj.GetType() != GetType())
            {
                return false;
            }

            var setting = obj as Setting;
            // Id is left out, so two settings differing only in Id compare equal; the static
            // Equals treats two null connections as equal before calling Connection.Equals.
            return Equals(SourceConnection, setting.SourceConnection) && Equals(TargetConnection, setting.TargetConnection) && string.Equals(Description, setting.Description);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Hashes the same three members Equals uses, with null members contributing 0.
                var hashCode = SourceConnection != null ? SourceConnection.GetHashCode() : 0;
                hashCode = (hashCode * 397) ^ (TargetConnection != null ? TargetConnection.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (Description != null ? Description.GetHashCode() : 0);
                return hashCode;
            }
        }
    }
}
