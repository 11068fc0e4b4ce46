/*
 * Message states, numbered from 0 in the order they are listed.
 */
namespace DALLEVO.PcPos.Infrastructure
{
    public enum MsgState
    {
        Start,
        CardSwiped,
        ResultReceived,
        End
    }
}
