/*
 * Assigns each known device a source IP address at construction and keeps each device's stored
 * tunnel settings in step with the server manager. The constructor loads each device's settings
 * and migrates them when storage reports an update. It then gives any device with no address, or
 * one that repeats an earlier device's address, a free address from a fixed pool, and writes that
 * address back to storage. Add, Delete and SetDefault change and save settings, then stop the
 * device on the server manager and start it again. Reset does the same stop and start after
 * ResetEmbedded. The address map is filled by the constructor and read by RuntimeInfos, Add and
 * SetDefault.
 */
namespace Tunnel.Core
{
    using Serilog;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Tunnel.Core.Configuration;

    public class DeviceManager : IDeviceManager
    {
        private static readonly ILogger Logger = Log.ForContext<DeviceManager>();

        private readonly ISettingsStorage settingsStorage;

        private readonly IServerManager serverManager;

        /// <summary>
        /// Maps a device identifier to its source IP. During construction an empty string means no
        /// address yet. After construction, every device in Devices has a non-empty entry.
        /// </summary>
        private readonly Dictionary<ulong, string> deviceIpAddressMap = new Dictionary<ulong, string>();

        /// <summary>
        /// Pool of candidate addresses handed to devices that lack a usable one.
        /// </summary>
        private readonly List<string> localhostIps = Extensions.GetLocalHostIpAddress(0, 0, 1, 254, 1, 1).ToList();

        public DeviceManager(
            IEnumerable<DeviceInfo> deviceInfos,
            ISettingsStorage settingsStorage,
            IServerManager serverManager)
        {
            this.settingsStorage = settingsStorage ?? throw new ArgumentNullException(nameof(settingsStorage));
            this.serverManager = serverManager;
            this.Devices = deviceInfos ?? throw new ArgumentNullException(nameof(deviceInfos));
            Logger.Debug("Reading all device configuration settings");
            // The first pass only records what storage already holds for each device.
            foreach (var deviceInfo in this.Devices)
            {
                var settings = settingsStorage.LoadSettings(deviceInfo.Identifier);

                if (settings != null && settings.Any())
                {
                    // Migration appends default settings missing from this device's list before
                    // its address is read from it.
                    if (settingsStorage.NeedsUpdate)
                    {
                        settings = this.MigrateSettings(deviceInfo.Identifier, settings);
                    }

                    Logger.Debug("Device configuration setting found for {deviceIdentifier}", deviceInfo.Identifier);
                    Logger.Debug("{deviceIdentifier}, {Settings}", deviceInfo.Identifier, settings);
                    // The device's address is the trimmed source IP of its first stored setting;
                    // later settings are not consulted.
                    this.deviceIpAddressMap[deviceInfo.Identifier] = settings.Select(x => x.SourceConnection.Ip).FirstOrDefault().Trim();
                }
                else
                {
                    Logger.Debug("No device configuration setting found for {deviceIdentifier}", deviceInfo.Identifier);
                    this.deviceIpAddressMap[deviceInfo.Identifier] = string.Empty;
                }
            }

            // These are addresses already claimed by stored settings, possibly with repeats.
            var foundIps = this.deviceIpAddressMap.Where(x => !string.IsNullOrEmpty(x.Value)).Select(x => x.Value).ToList();

            // Except removes claimed addresses and also collapses repeats within the pool, so each
            // free address is handed out at most once.
            var unused = this.localhostIps.Except(foundIps).ToList();
            // Holds the addresses kept or given so far in this pass, in device order, so a later
            // device reusing one is detected.
            var deviceIpsInThisRun = new List<string>();

            foreach (var deviceInfo in this.Devices)
            {
                var deviceIp = this.deviceIpAddressMap[deviceInfo.Identifier];
                var isEmpty = string.IsNullOrEmpty(deviceIp);
                // Example: devices A, B and C stored P, P and nothing. A keeps P. B repeats P and
                // takes the first free address F1. C is empty and takes F2.
                var isUsed = !isEmpty && deviceIpsInThisRun.Contains(deviceIp);

                if (isEmpty || isUsed)
                {
                    // First throws InvalidOperationException when no free address is left, which
                    // aborts construction.
                    var newIpAddress = unused.First();
                    unused.Remove(newIpAddress);

                    Logger.Debug("Setting new device ip {ip} for device for {deviceIdentifier}", newIpAddress, deviceInfo.Identifier);
                    // The new address is written back to storage so the next construction finds it
                    // as stored.
                    settingsStorage.UpdateSourceIpAddress(deviceInfo.Identifier, newIpAddress);

                    this.deviceIpAddressMap[deviceInfo.Identifier] = newIpAddress;
                    deviceIpsInThisRun.Add(newIpAddress);
                }
                else
                {
                    deviceIpsInThisRun.Add(deviceIp);
                }
            }
        }

        public IEnumerable<DeviceInfo> Devices { get; }

        /// <summary>
        /// Built fresh on each read. ipAddress stays null for a device missing from the map, and
        /// tunnel info is whatever the server manager reports at that moment.
        /// </summary>
        public IEnumerable<RuntimeInfo> RuntimeInfos
        {
            get
            {
                var infos = new List<RuntimeInfo>();

                foreach (var deviceInfo in this.Devices)
                {
                    this.deviceIpAddressMap.TryGetValue(deviceInfo.Identifier, out var ipAddress);
                    var info = new RuntimeInfo
                    {
                        DeviceInfo = deviceInfo,
                        IpAddress = ipAddress,
                        TunnelInfo = this.serverManager.GetTunnelInfo(deviceInfo.Identifier)
                    };

                    infos.Add(info);
                }

                return infos;
            }
        }

        public bool Start(ulong deviceIdentifier)
        {
            // Starts with whatever storage holds now, which can be null when nothing is stored for
            // the device.
            return this.Start(deviceIdentifier, this.settingsStorage.LoadSettings(deviceIdentifier));
        }

        public bool Stop(ulong deviceIdentifier)
        {
            Logger.Debug("Stopping device with id {deviceIdentifier}", deviceIdentifier);
            // Reports true whatever the server manager did.
            this.serverManager.Stop(deviceIdentifier);

            return true;
        }

        public bool Restart(ulong deviceIdentifier)
        {
            Logger.Debug("Restarting device with id {deviceIdentifier}", deviceIdentifier);
            return true;
        }

        /// <summary>
        /// Returns false when nothing is stored for the device, when a setting with the same source
        /// tunnel type and port exists, or when saving fails. Otherwise it restarts the device with
        /// the new list and returns Start's result.
        /// </summary>
        public bool Add(ulong deviceIdentifier, TunnelInfo tunnelInfo)
        {
            var loadedSettings = this.settingsStorage.LoadSettings(deviceIdentifier);

            if (loadedSettings == null)
            {
                return false;
            }

            var settings = loadedSettings.ToList();

            // Check if setting for this entry aleady exists...
            var existingSetting = settings.FirstOrDefault(
                x =>
                    x.SourceConnection.TunnelType == tunnelInfo.TunnelType
                    && x.SourceConnection.Port == tunnelInfo.Port);

            if (existingSetting != null)
            {
                return false;
            }

            existingSetting = new Setting
            {
                SourceConnection = new Connection(),
                TargetConnection = new Connection()
            };

            settings.Add(existingSetting);

            // deviceIp is null for a device the constructor did not see. Source and target both
            // get this address.
            this.deviceIpAddressMap.TryGetValue(deviceIdentifier, out var deviceIp);

            // The id is built from the port narrowed to ushort and the tunnel type; Delete looks
            // tunnels up by this id.
            existingSetting.Id = ((ushort)tunnelInfo.Port).GenerateId(tunnelInfo.TunnelType);
            existingSetting.Description = tunnelInfo.Description;
            existingSetting.SourceConnection.TunnelType = tunnelInfo.TunnelType;
            existingSetting.SourceConnection.Ip = deviceIp;
            existingSetting.SourceConnection.Port = tunnelInfo.Port;
            existingSetting.SourceConnection.Description = tunnelInfo.Description;
            existingSetting.TargetConnection.TunnelType = tunnelInfo.TunnelType;
            existingSetting.TargetConnection.Ip = deviceIp;
            existingSetting.TargetConnection.Port = tunnelInfo.Port;
            existingSetting.TargetConnection.Description = tunnelInfo.Description;

            if (!this.settingsStorage.Save(deviceIdentifier, settings))
            {
                return false;
            }

            // The restart uses the in-memory list rather than reloading, so the added tunnel is
            // passed straight to the server manager.
            this.Stop(deviceIdentifier);

            return this.Start(deviceIdentifier, settings);
        }

        /// <summary>
        /// Removes the setting with the given id if one exists. An unknown id still saves the
        /// unchanged list and restarts the device.
        /// </summary>
        public bool Delete(ulong deviceIdentifier, uint tunnelId)
        {
            var loadedSettings = this.settingsStorage.LoadSettings(deviceIdentifier);

            if (loadedSettings == null)
            {
                return false;
            }

            var settings = loadedSettings.ToList();

            // Check if setting for this entry aleady exists...
            var existingSetting = settings.FirstOrDefault(
                x => x.Id == tunnelId);

            if (existingSetting != null)
            {
                settings.Remove(existingSetting);
            }

            if (!this.settingsStorage.Save(deviceIdentifier, settings))
            {
                return false;
            }

            this.Stop(deviceIdentifier);
            // Unlike Add, this restart reloads settings from storage.
            return this.Start(deviceIdentifier);
        }

        /// <summary>
        /// Replaces the device's settings with the storage defaults, bound to its assigned address,
        /// then saves and restarts. Returns null for an unmapped device, a failed save or a failed
        /// start. Otherwise it returns a snapshot built the same way as in RuntimeInfos.
        /// </summary>
        public RuntimeInfo SetDefault(ulong deviceIdentifier)
        {
            if (this.deviceIpAddressMap.TryGetValue(deviceIdentifier, out var ipAddress))
            {
                var settings = this.settingsStorage.Default;

                foreach (var setting in settings)
                {
                    // Both ends of every default tunnel are pointed at the device's assigned
                    // address before saving.
                    setting.SourceConnection.Ip = ipAddress;
                    setting.TargetConnection.Ip = ipAddress;
                }

                if (!this.settingsStorage.Save(deviceIdentifier, settings))
                {
                    return null;
                }

                this.serverManager.Stop(deviceIdentifier);

                if (!this.Start(deviceIdentifier, settings))
                {
                    return null;
                }

                return new RuntimeInfo
                {
                    DeviceInfo = this.Devices.FirstOrDefault(x => x.Identifier == deviceIdentifier),
                    IpAddress = ipAddress,
                    TunnelInfo = this.serverManager.GetTunnelInfo(deviceIdentifier)
                };
            }

            return null;
        }

        /// <summary>
        /// Resets on the server manager, then stops and restarts from stored settings, returning
        /// Start's result.
        /// </summary>
        public bool Reset(ulong deviceIdentifier)
        {
            this.serverManager.ResetEmbedded(deviceIdentifier);
            this.Stop(deviceIdentifier);
            return this.Start(deviceIdentifier);
        }

        /// <summary>
        /// Logs the start, then passes the settings to the server manager, whose result is
        /// returned.
        /// </summary>
        private bool Start(ulong deviceIdentifier, IEnumerable<Setting> settings)
        {
            Logger.Debug("Starting device with id {deviceIdentifier}", deviceIdentifier);
            return this.serverManager.Start(deviceIdentifier, settings);
        }

        /// <summary>
        /// Appends each default whose source port and tunnel type are missing from the device's
        /// list. Ids, ports, types and descriptions are copied from the default, but both ends get
        /// the address of the first existing setting. Nothing is added when either list is empty.
        /// </summary>
        private IEnumerable<Setting> MigrateSettings(
            ulong deviceIdentifier,
            IEnumerable<Setting> settings)
        {
            var finalSettings = new List<Setting>(settings);

            // Except uses the comparer below, so a default counts as present when any stored
            // setting has the same source port and tunnel type, whatever its id or address.
            var toUpdateSettings = this.settingsStorage.Default.Except(finalSettings, new SpecialSettingsComparer()).ToList();

            if (toUpdateSettings.Any() && finalSettings.Any())
            {
                var currentIp = finalSettings.First().SourceConnection.Ip;

                foreach (var setting in toUpdateSettings)
                {
                    var newSetting = new Setting
                    {
                        Id = setting.Id,
                        SourceConnection = new Connection(),
                        TargetConnection = new Connection(),
                        Description = setting.Description,
                    };

                    newSetting.SourceConnection.TunnelType = setting.SourceConnection.TunnelType;
                    newSetting.SourceConnection.Ip = currentIp;
                    newSetting.SourceConnection.Port = setting.SourceConnection.Port;
                    newSetting.SourceConnection.Description = setting.SourceConnection.Description;
                    newSetting.TargetConnection.TunnelType = setting.TargetConnection.TunnelType;
                    newSetting.TargetConnection.Ip = currentIp;
                    newSetting.TargetConnection.Port = setting.TargetConnection.Port;
                    newSetting.TargetConnection.Description = setting.TargetConnection.Description;

                    finalSettings.Add(newSetting);
                    // Storage is rewritten after each appended setting, holding the list built so
                    // far.
                    this.settingsStorage.Save(deviceIdentifier, finalSettings);
                }
            }

            return finalSettings;
        }

        /// <summary>
        /// Two different settings are equal when their source connections share port and tunnel
        /// type. A setting with no source connection equals only itself.
        /// </summary>
        private class SpecialSettingsComparer : IEqualityComparer<Setting>
        {
            public bool Equals(Setting x, Setting y)
            {
                if (ReferenceEquals(x, y))
                {
                    return true;
                }

                if (ReferenceEquals(x, null))
                {
                    return false;
                }

                if (ReferenceEquals(y, null))
                {
                    return false;
                }

                if (x.GetType() != y.GetType())
                {
                    return false;
                }

                if (x.SourceConnection == null)
                {
                    return false;
                }

                if (y.SourceConnection == null)
                {
                    return false;
                }

                if (ReferenceEquals(x.SourceConnection, y.SourceConnection))
                {
                    return true;
                }

                return x.SourceConnection.Port == y.SourceConnection.Port
                       && x.SourceConnection.TunnelType == y.SourceConnection.TunnelType;
            }

            public int GetHashCode(Setting obj)
            {
                if (obj.SourceConnection == null)
                {
                    return 0;
                }

                // The hash uses port and tunnel type only, matching Equals. Example: port 80 with
                // a tunnel type of value 1 gives (397^80)*(397^1) = 477*396 = 188892.
                return (397 ^ obj.SourceConnection.Port) * (397 ^ (int)obj.SourceConnection.TunnelType);
            }
        }
    }
}
