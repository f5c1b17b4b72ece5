/*
 * Wraps one native device connection behind IDevice. The constructor opens a handle with fcxOpen,
 * Send and Read move tunnel packets through that handle, Reset and ResetHps issue native resets,
 * and Dispose closes it. GetDevices is static and needs no open connection: it walks the native
 * device-info list, copies each node into a DeviceInfo, then frees the list. Native failures
 * become ApiErrorException when opening or listing, and Result values when transferring.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Serilog;
using Tunnel.Core;
using Tunnel.Fcx0e01.Native;

namespace Tunnel.Fcx0e01
{
    public class Device : IDevice, IDisposable
    {
        private static readonly ILogger Logger = Log.ForContext<Device>();

        /// <summary>
        /// Read once when the instance is built, so changing the log level later does not turn
        /// packet logging on or off for an existing Device.
        /// </summary>
        private readonly bool isDebug = Log.IsEnabled(Serilog.Events.LogEventLevel.Debug);

        /// <summary>
        /// Connection handle set by fcxOpen, passed to every transfer and reset call, and zeroed by
        /// Dispose.
        /// </summary>
        private IntPtr handle;

        public Device(ulong identifier)
        {
            // A nonzero code leaves no usable handle, so construction fails and the code travels
            // in the exception.
            var errorCode = NativeMethods.fcxOpen(out handle, identifier);
            if (errorCode != fcxErrorCode.NONE)
            {
                Logger.Error("Failed to open connection to device with {identifier}", identifier);
                throw new ApiErrorException(errorCode);
            }
        }

        public static IEnumerable<DeviceInfo> GetDevices()
        {
            var deviceInfos = new List<DeviceInfo>();

            IntPtr pDeviceInfos = IntPtr.Zero;

            var errorCode = NativeMethods.fcxGetDevices(ref pDeviceInfos);
            if (errorCode != fcxErrorCode.NONE)
                throw new ApiErrorException(errorCode);

            // Copies each node into a managed struct and follows its pNext until a zero pointer
            // ends the list; a zero head yields an empty result.
            var pNext = pDeviceInfos;
            while (pNext != IntPtr.Zero)
            {
                var fcxDeviceInfo = Marshal.PtrToStructure<fcxDeviceInfo>(pNext);
                pNext = fcxDeviceInfo.pNext;

                deviceInfos.Add(new DeviceInfo
                {
                    DeviceType = Convert(fcxDeviceInfo.Type),
                    Identifier = fcxDeviceInfo.Identifier,
                    SerialNumber = fcxDeviceInfo.SerialNumber,
                    DllVersion = Convert(fcxDeviceInfo.DllVersion),
                    DriverVersion = Convert(fcxDeviceInfo.DriverVersion),
                    FpgaVersion = Convert(fcxDeviceInfo.FpgaVersion),
                    FpgaImageType = fcxDeviceInfo.FpgaImageType
                });
            }

            // Freed only after the loop has finished, because the loop reads every node through
            // pointers into this native block.
            NativeMethods.fcxFreeMemory(fcxMemoryType.fcxMemoryTypeInfo, pDeviceInfos);

            return deviceInfos;
        }

        /// <summary>
        /// Maps native BUSY to Result.Busy so callers can retry; every other failure becomes
        /// Error. Sent may be less than the payload length and is only logged.
        /// </summary>
        public Result Send(Packet packet)
        {
            // The native call fills this with the number of bytes it accepted; on success it is
            // logged beside the payload length.
            var sent = 0u;
            var errorCode = NativeMethods.fcxTunnelWrite(
                handle,
                packet.Payload,
                (uint) packet.Payload.Length,
                ref sent,
                packet.Source,
                packet.Destination,
                packet.Flags);

            if (errorCode == fcxErrorCode.NONE)
            {
                if (isDebug)
                {
                    Logger.Debug("Written to tunnel buffer: Source: {SourceType}/{SourcePort} Destination: {DestinationType}/{DestinationPort} Length: {packetLength}/{lengthSent} Flags: {flags} ",
                        packet.SourceTunnelType,
                        packet.SourcePort,
                        packet.DestinationTunnelType,
                        packet.DestinationPort,
                        packet.Payload.Length,
                        sent,
                        packet.Flags);

                    // Sits inside the Debug check, so the payload is dumped only when Debug is on
                    // as well; bytes 0x0A,0xFF appear as "0A FF".
                    Logger.Verbose("Payload: {payload}", string.Join(" ", packet.Payload.Select(b => b.ToString("X2"))));
                }

                return Result.Success;
            }

            if (errorCode == fcxErrorCode.BUSY)
                return Result.Busy;

            return Result.Error;
        }

        public Result Read(out Packet packet)
        {
            // Each call hands the driver a fresh buffer of the maximum size, whatever length
            // actually arrives.
            var payload = new byte[Constants.MaximumBufferSize];

            var bytesReceived = 0u;
            var sourceId = 0u;
            var destinationId = 0u;
            var flags = 0u;

            var errorCode = NativeMethods.fcxTunnelRead(handle, payload, Constants.MaximumBufferSize, ref bytesReceived, ref sourceId, ref destinationId, ref flags);

            if (errorCode == fcxErrorCode.NONE)
            {
                // Trims the buffer to the received count, so a 12-byte read yields a 12-element
                // payload.
                Array.Resize(ref payload, (int) bytesReceived);

                packet = new Packet(sourceId, destinationId, payload, flags);

                if (isDebug)
                {
                    Logger.Debug("Read from tunnel buffer: Source: {SourceType}/{SourcePort} Destination: {DestinationType}/{DestinationPort} Length: {packetLength}/{bytesReceived} Flags: {flags}",
                        packet.SourceTunnelType,
                        packet.SourcePort,
                        packet.DestinationTunnelType,
                        packet.DestinationPort,
                        packet.Payload.Length,
                        bytesReceived,
                        packet.Flags);

                    Logger.Verbose("Payload: {payload}", string.Join(" ", packet.Payload.Select(b => b.ToString("X2"))));
                }

                return Result.Success;
            }

            // Every nonzero code, BUSY included, is reported as Error, with a null packet.
            packet = null;
            return Result.Error;
        }

        public void Reset()
        {
            Logger.Debug("Triggered tunnel reset");
            NativeMethods.fcxTunnelReset(handle);
        }

        public void ResetHps()
        {
            NativeMethods.fcxHpsReset(handle);
        }

        public void Dispose()
        {
            // The native close result is not examined; the handle is zeroed afterwards.
            NativeMethods.fcxClose(handle);

            handle = IntPtr.Zero;
        }

        /// <summary>
        /// Casts each unsigned part to int; a part above int.MaxValue cannot form a valid Version,
        /// so the conversion throws.
        /// </summary>
        private static Version Convert(VersionNumber versionNumber)
        {
            return new Version(
                (int) versionNumber.Major,
                (int) versionNumber.Minor,
                (int) versionNumber.Update,
                (int) versionNumber.Release);
        }

        private static DeviceType Convert(fcxType type)
        {
            // The aliased fcxType names share values, so the FL3X_Device types land on the
            // FlexCard cases; anything unlisted becomes Unknown.
            switch (type)
            {
                case fcxType.fcxTypeFlexCardPXIe3:
                    return DeviceType.FlexCardPXIe3;
                case fcxType.fcxTypeFlexCardPCIe3:
                    return DeviceType.FlexCardPCIe3;
                case fcxType.fcxTypeFL3X_Interface_PXIe:
                    return DeviceType.FL3X_Interface_PXIe;
                case fcxType.fcxTypeFL3X_Interface_PCIe:
                    return DeviceType.FL3X_Interface_PCIe;
                default:
                    return DeviceType.Unknown;
            }
        }
    }
}
