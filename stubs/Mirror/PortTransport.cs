// Stand-in for Mirror's PortTransport (Mirror): a transport that listens on a port.
namespace Mirror
{
    public interface PortTransport
    {
        ushort Port { get; set; }
    }
}
