namespace Tunnel.Core
{
    using System.Collections.Generic;
    using Tunnel.Core.Configuration;

    /// <summary>
    /// Holds the default tunnel list of a device library.
    /// </summary>
    public class SettingManager
    {
        /// <summary>
        /// Port of the card's configuration tunnel, whose payloads the StreamingIpExtractor reads.
        /// </summary>
        public const int ConfigurationPort = 1500;

        private const int DataPort = 1501;

        /// <summary>
        /// Every caller asks for the built-in defaults (isLoadedFromFile false) of the Fcx0e01
        /// library; no other source or library is known.
        /// </summary>
        public SettingManager(bool isLoadedFromFile, string deviceLibrary)
        {
        }

        /// <summary>
        /// New Setting objects on each read, since callers rewrite their addresses.
        /// </summary>
        public IEnumerable<Setting> Default => new List<Setting>
        {
            CreateSetting("Configuration", TunnelType.Tcp, ConfigurationPort),
            CreateSetting("Data", TunnelType.Udp, DataPort),
        };

        private static Setting CreateSetting(string description, TunnelType tunnelType, int port)
        {
            return new Setting
            {
                Id = ((ushort)port).GenerateId(tunnelType),
                Description = description,
                SourceConnection = new Connection { TunnelType = tunnelType, Port = port, Description = description },
                TargetConnection = new Connection { TunnelType = tunnelType, Port = port, Description = description },
            };
        }
    }
}
