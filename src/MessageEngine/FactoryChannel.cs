/*
 * Lets a channel take the factory it uses to create client sockets.
 */
namespace MessageEngine
{
    using System.Net.Sockets;

    public interface FactoryChannel
    {
        void setSocketFactory(ISOClientSocketFactory sfac);
    }
}
