/*
 * Declares the shared vocabulary of the tunnel core: interfaces for devices, managers, validation,
 * multiplexing and id generation, plus the enums and constants they exchange. Devices are
 * addressed by a ulong identifier and tunnels within them by uint ids.
 */
namespace Tunnel.Core
{
    using System;
    using System.Collections.Generic;

    public static class Constants
    {
        public const int MaximumBufferSize = 65536;
        public const string ProductName = "FL3X Device/Interface PXIe/PCIe";
    }

    public enum DeviceType
    {
        Unknown = 0,
        /// <summary>
        /// FlexCardPXIe3 and FL3X_Device_PXIe share value 1 (and the PCIe pair share 2), so either
        /// name compares equal and converts to the same number.
        /// </summary>
        FlexCardPXIe3 = 1,
        FL3X_Device_PXIe = 1,
        FlexCardPCIe3 = 2,
        FL3X_Device_PCIe = 2,
        FL3X_Interface_PXIe = 3,
        FL3X_Interface_PCIe = 4,
    }

    public interface IDevice : IDisposable
    {
        /// <summary>
        /// Send and Read report their outcome as a Result value, and Read hands the received packet
        /// back through its out parameter.
        /// </summary>
        Result Send(Packet packet);
        Result Read(out Packet packet);
        void Reset();
        void ResetHps();
    }

    public interface IDeviceCreator
    {
        IDevice Create(ulong deviceIdentifier);
    }

    public interface IDeviceManager
    {
        IEnumerable<DeviceInfo> Devices { get; }
        IEnumerable<RuntimeInfo> RuntimeInfos { get; }

        bool Start(ulong deviceIdentifier);
        bool Stop(ulong deviceIdentifier);
        bool Restart(ulong deviceIdentifier);

        bool Add(ulong deviceIdentifier, TunnelInfo tunnelInfo);
        bool Delete(ulong deviceIdentifier, uint tunnelId);

        RuntimeInfo SetDefault(ulong deviceIdentifier);
        bool Reset(ulong deviceIdentifier);
    }

    public interface IServerManager
    {
        bool Start(ulong deviceIdentifier, IEnumerable<Configuration.Setting> settings);
        void Stop(ulong deviceIdentifier);

        IEnumerable<TunnelInfo> GetTunnelInfo(ulong deviceIdentifier);

        void ResetEmbedded(ulong deviceIdentifier);
    }

    public interface ISettingsValidator
    {
        bool IsValid(IEnumerable<Configuration.Setting> settings);
    }

    public interface ITunnelDataReceiver : IDisposable
    {
        void ProcessTunnelRead(Packet packet);
    }

    public interface ITunnelMultiplexer : IDisposable
    {
        void Register(uint sourceId, uint destinationId, ITunnelDataReceiver tunnelDataReceiver);
        void Unregister(uint sourceId, uint destinationId, ITunnelDataReceiver tunnelDataReceiver);

        void Write(uint sourceId, uint destinationId, byte[] payload, TcpFlags flags);
    }

    public interface IUniqueIdGenerator
    {
        uint GenerateUniqueId(TunnelType tunnelType);
    }

    public enum Mode
    {
        Device,
        SimpleMemory,
    }

    public enum Result
    {
        Success,
        Busy,
        Error
    }

    public enum TcpFlags : uint
    {
        /// <summary>
        /// Each flag sits in its own bit, so SocketConnect and SocketShutdown can be told apart
        /// when OR-ed together, with None meaning no flag set.
        /// </summary>
        None = 0x0,
        SocketConnect = 0x1,
        SocketShutdown = 0x2,
    }

    public enum TunnelType
    {
        /// <summary>
        /// Undefined is 0, so a Connection whose TunnelType is never set reports Undefined.
        /// </summary>
        Undefined,
        Tcp,
        Udp
    }
}
