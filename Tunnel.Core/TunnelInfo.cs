namespace Tunnel.Core
{
    /// <summary>
    /// One tunnel of a device as the admin site shows and adds it.
    /// </summary>
    public class TunnelInfo
    {
        public uint Id { get; set; }

        public TunnelType TunnelType { get; set; }

        public int Port { get; set; }

        public string Description { get; set; }

        public bool Running { get; set; }
    }
}
