/*
 * Takes a message with its channel and a log event, and returns a message.
 */
namespace MessageEngine
{
    public interface ISOFilter
    {
        PcPosMsg filter(ISOChannel channel, PcPosMsg m, LogEvent evt);
    }
}
