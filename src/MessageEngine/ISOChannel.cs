/*
 * Full message channel: connection control, send and receive of PcPosMsg, a packager and a name.
 */
namespace MessageEngine
{
    /// <summary>
    /// send and isConnected are declared again from ISOSource, so one implementation serves both
    /// interfaces.
    /// </summary>
    public interface ISOChannel : ISOSource
    {
        int GetChannelID(int SwitchID);
        void setPackager(ISOPackager p);
        bool connect();
        void disconnect();
        void reconnect();
        bool isConnected();
        PcPosMsg receive();
        void send(PcPosMsg m);
        PcPosMsg readysend(PcPosMsg m);
        void setUsable(bool b);
        void setName(string name);
        string getName();
        ISOPackager getPackager();
        object Clone();
        string getDefaultTme();
    }
}
