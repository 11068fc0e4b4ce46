/*
 * Adds host and port access to a channel, with host and port set together.
 */
namespace MessageEngine
{
    public interface ClientChannel : ISOChannel, ISOSource
    {
        new string getHost();
        new int getPort();
        void setHost(string host, int port);
    }
}
