/*
 * Opens a device for each started identifier through the device creator, resets it and tries to
 * start one TCP or UDP tunnel server per setting. The results are kept on a ServerInfo stored
 * under that identifier. Each server listens on its setting's source endpoint and forwards,
 * through the ServerInfo's multiplexer, to an id made from the target's tunnel type and port. Stop
 * removes and disposes that ServerInfo, and Dispose stops every entry. GetTunnelInfo and
 * ResetEmbedded only read the same dictionary.
 */
namespace Tunnel.Core
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Linq;
    using Serilog;
    using Tunnel.Core.Configuration;

    /// <summary>
    /// Runs the tunnel servers of each started device, one ServerInfo per device; disposing it
    /// stops every device.
    /// </summary>
    public class ServerManager : IServerManager, IDisposable
    {
        private static readonly ILogger Logger = Log.ForContext<ServerManager>();

        private readonly IDeviceCreator deviceCreator;

        /// <summary>
        /// One entry per started device. It is stored only after every setting of the device has
        /// been tried.
        /// </summary>
        private readonly ConcurrentDictionary<ulong, ServerInfo> serverInfos = new ConcurrentDictionary<ulong, ServerInfo>();

        public ServerManager(IDeviceCreator deviceCreator)
        {
            this.deviceCreator = deviceCreator;
        }

        /// <summary>
        /// False when the device cannot be opened, which includes a device already started. A
        /// server that fails to start stays in ServerInfo.Servers as null.
        /// </summary>
        public bool Start(ulong deviceIdentifier, IEnumerable<Setting> settings)
        {
            IDevice device;
            try
            {
                device = this.deviceCreator.Create(deviceIdentifier);
            }
            catch (Exception e)
            {
                Logger.Error(e, "Failed to open device {deviceIdentifier}", deviceIdentifier);
                return false;
            }

            device.Reset();
            var serverInfo = new ServerInfo(device);

            foreach (var setting in settings)
            {
                // A setting whose server could not be built is still recorded, with null, so
                // GetTunnelInfo lists it with Running false.
                serverInfo.Servers[setting] = StartServer(serverInfo, setting);
            }

            this.serverInfos[deviceIdentifier] = serverInfo;
            return true;
        }

        public void Stop(ulong deviceIdentifier)
        {
            // TryRemove makes a second Stop for the same device do nothing.
            if (this.serverInfos.TryRemove(deviceIdentifier, out var serverInfo))
            {
                serverInfo.Dispose();
            }
        }

        /// <summary>
        /// Empty for a device that is not started.
        /// </summary>
        public IEnumerable<TunnelInfo> GetTunnelInfo(ulong deviceIdentifier)
        {
            if (!this.serverInfos.TryGetValue(deviceIdentifier, out var serverInfo))
            {
                return Enumerable.Empty<TunnelInfo>();
            }

            // ToList takes a snapshot at call time. Running is true only where a server object was
            // created.
            return serverInfo.Servers.Select(x => new TunnelInfo
            {
                Id = x.Key.Id,
                TunnelType = x.Key.SourceConnection.TunnelType,
                Port = x.Key.SourceConnection.Port,
                Description = x.Key.Description,
                Running = x.Value != null,
            }).ToList();
        }

        public void ResetEmbedded(ulong deviceIdentifier)
        {
            if (this.serverInfos.TryGetValue(deviceIdentifier, out var serverInfo))
            {
                serverInfo.Device.ResetHps();
            }
        }

        public void Dispose()
        {
            // ConcurrentDictionary.Keys returns a snapshot, so Stop may remove entries while this
            // loop runs.
            foreach (var deviceIdentifier in this.serverInfos.Keys)
            {
                this.Stop(deviceIdentifier);
            }
        }

        private static IDisposable StartServer(ServerInfo serverInfo, Setting setting)
        {
            var target = setting.TargetConnection;
            // A setting without a target gets no server and shows as not running.
            if (target == null)
            {
                return null;
            }

            try
            {
                // The id is ((uint)TargetConnection.TunnelType << 16) | port. For a Tcp target on
                // port 1500 that is the Tcp code in the high half and 1500 in the low half, and
                // every client's data is written to it.
                var destinationId = ((ushort)target.Port).GenerateId(target.TunnelType);
                switch (target.TunnelType)
                {
                    case TunnelType.Tcp:
                        // Only a TCP tunnel whose target port is SettingManager.ConfigurationPort
                        // (1500) gets the ServerInfo's StreamingIpExtractor to inspect client
                        // data. Every other TCP tunnel gets null.
                        return new TunnelTcpServer(setting.SourceConnection.CreateEndPoint(), serverInfo.Multiplexer, destinationId, target.Port == SettingManager.ConfigurationPort ? serverInfo.StreamingIpExtractor : null);
                    case TunnelType.Udp:
                        return new TunnelUdpServer(setting.SourceConnection.CreateEndPoint(), serverInfo.Multiplexer, destinationId);
                }
            }
            catch (Exception e)
            {
                // The failure is logged and the method returns null, so one bad setting does not
                // stop the others. A tunnel type other than Tcp or Udp also ends in null.
                Logger.Error(e, "Failed to start service for {description}", setting.Description);
            }

            return null;
        }
    }
}
