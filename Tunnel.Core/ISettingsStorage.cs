namespace Tunnel.Core
{
    using System.Collections.Generic;
    using Tunnel.Core.Configuration;

    /// <summary>
    /// Stores the tunnel settings of each device under its identifier.
    /// </summary>
    public interface ISettingsStorage
    {
        /// <summary>
        /// True when the stored settings come from an older version and may lack default tunnels.
        /// </summary>
        bool NeedsUpdate { get; }

        /// <summary>
        /// A new copy of the default tunnels on each read.
        /// </summary>
        IEnumerable<Setting> Default { get; }

        IEnumerable<Setting> LoadSettings(ulong deviceIdentifier);

        bool Save(ulong deviceIdentifier, IEnumerable<Setting> settings);

        /// <summary>
        /// Sets every source and target address of the device's settings, or of the defaults
        /// where it has none, to the given address and saves them.
        /// </summary>
        void UpdateSourceIpAddress(ulong deviceIdentifier, string ipAddress);
    }
}
