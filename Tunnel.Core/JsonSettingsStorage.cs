/*
 * Keeps every device's settings, the admin port and a version in one JSON file. Each load rereads
 * the whole file, and each save rewrites this whole object to it.
 */
namespace Tunnel.Core
{
    using System.Collections.Generic;
    using System.IO;
    using Newtonsoft.Json;

    public class JsonSettingsStorage : BaseSettingsStorage
    {
        private readonly string filePath;

        /// <summary>
        /// Stays true when no file exists; otherwise the constructor sets it from the stored
        /// version.
        /// </summary>
        private readonly bool needsUpdate = true;

        public JsonSettingsStorage(string filePath = "tunnel.core.json")
        {
            this.filePath = filePath;

            this.Settings = new Dictionary<ulong, IEnumerable<Configuration.Setting>>();
            var currentVersion = this.GetType().Assembly.GetName().Version;

            if (File.Exists(filePath))
            {
                using (var file = File.OpenText(filePath))
                using (JsonReader reader = new JsonTextReader(file))
                {
                    var serializer = new JsonSerializer();
                    var existingSettings  = serializer.Deserialize<JsonSettingsStorage>(reader);
                    // Only a running assembly strictly newer than the version in the file marks an
                    // update.
                    this.needsUpdate = currentVersion > existingSettings.Version;
                }
            }

            // The running assembly's version is what the next save records.
            this.Version = currentVersion;
        }

        public System.Version Version { get; set; }

        public override int AdminPort { get; set; }

        public Dictionary<ulong, IEnumerable<Configuration.Setting>> Settings { get; set; }

        public override bool NeedsUpdate => this.needsUpdate;

        public override IEnumerable<Configuration.Setting> LoadSettings(ulong deviceIdentifier)
        {
            if (File.Exists(this.filePath))
            {
                using (var file = File.OpenText(this.filePath))
                using (JsonReader reader = new JsonTextReader(file))
                {
                    var serializer = new JsonSerializer();
                    var loadedSettings = serializer.Deserialize<JsonSettingsStorage>(reader);
                    this.Version = this.GetType().Assembly.GetName().Version;
                    this.AdminPort = loadedSettings.AdminPort;
                    // Loading replaces the in-memory settings of all devices with the file's
                    // contents.
                    this.Settings = loadedSettings.Settings;
                }

                if (this.Settings.TryGetValue(deviceIdentifier, out var deviceSettings))
                {
                    return deviceSettings;
                }
            }

            // Returns null when the file is missing or has no entry for the device.
            return null;
        }

        public override bool Save(ulong deviceIdentifier, IEnumerable<Configuration.Setting> settings)
        {
            // Serializing this whole object writes every device's settings, AdminPort and Version,
            // overwriting the file.
            this.Settings[deviceIdentifier] = settings;

            using (JsonWriter writer = new JsonTextWriter(new StreamWriter(this.filePath)))
            {
                var serializer = new JsonSerializer();
                serializer.Serialize(writer, this);
            }

            return true;
        }
    }
}
