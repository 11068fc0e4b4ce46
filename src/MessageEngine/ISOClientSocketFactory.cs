/*
 * Creates a connected socket for a host and port.
 */
namespace MessageEngine
{
    using System.Net.Sockets;

    public interface ISOClientSocketFactory
    {
        Socket createSocket(string host, int port);
    }
}
