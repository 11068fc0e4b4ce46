/*
 * Declares the host, port and connection controls that a managed channel exposes.
 */
namespace MessageEngine
{
    public interface BaseChannelMBean
    {
        string getHost();
        bool isConnected();
        bool connect();
        void disconnect();
        void setHost(string host);
        void setPort(int port);
        void reconnect();
        int getPort();
    }
}
