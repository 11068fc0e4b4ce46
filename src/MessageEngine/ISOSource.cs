/*
 * The least a message source offers: send, connection state and an ID.
 */
namespace MessageEngine
{
    public interface ISOSource
    {
        void send(PcPosMsg m);
        bool isConnected();
        string GetID();
    }
}
