namespace Tunnel.Core
{
    /// <summary>
    /// One tunnel packet; source and destination are ids made by Extensions.GenerateId, so their
    /// tunnel type and port can be read back from them.
    /// </summary>
    public class Packet
    {
        public Packet(uint source, uint destination, byte[] payload, uint flags)
        {
            this.Source = source;
            this.Destination = destination;
            this.Payload = payload;
            this.Flags = flags;
        }

        public uint Source { get; }

        public uint Destination { get; }

        public byte[] Payload { get; }

        public uint Flags { get; }

        public TunnelType SourceTunnelType => (TunnelType)(this.Source >> 16);

        public int SourcePort => (int)(this.Source & 0xFFFF);

        public TunnelType DestinationTunnelType => (TunnelType)(this.Destination >> 16);

        public int DestinationPort => (int)(this.Destination & 0xFFFF);
    }
}
