/*
 * Gives every settings storage the same default tunnel list and an address update built on the
 * subclass's own LoadSettings and Save, so a subclass only has to supply persistence, the admin
 * port and the update flag.
 */
namespace Tunnel.Core
{
    using System.Collections.Generic;
    using System.Linq;
    using Newtonsoft.Json;
    using Tunnel.Core.Configuration;

    /// <summary>
    /// What every settings storage shares: the defaults and the address update; reading and
    /// writing are the storage's own.
    /// </summary>
    public abstract class BaseSettingsStorage : ISettingsStorage
    {
        public abstract int AdminPort { get; set; }

        public abstract bool NeedsUpdate { get; }

        [JsonIgnore]
        public IEnumerable<Setting> Default => new SettingManager(false, "Fcx0e01").Default;

        public abstract IEnumerable<Setting> LoadSettings(ulong deviceIdentifier);

        public abstract bool Save(ulong deviceIdentifier, IEnumerable<Setting> settings);

        public void UpdateSourceIpAddress(ulong deviceIdentifier, string ipAddress)
        {
            // A device with no stored settings (LoadSettings returning null) starts from the
            // defaults. ToList enumerates once, so the Setting objects changed below are the same
            // ones handed to Save.
            var settings = (this.LoadSettings(deviceIdentifier) ?? this.Default).ToList();

            foreach (var setting in settings)
            {
                // Both ends of every tunnel are moved to the one address. Ports and tunnel types
                // stay as they were.
                setting.SourceConnection.Ip = ipAddress;
                setting.TargetConnection.Ip = ipAddress;
            }

            this.Save(deviceIdentifier, settings);
        }
    }
}
