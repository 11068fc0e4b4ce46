/*
 * Handler signature with no arguments and no return value.
 */
namespace DALLEVO.PcPos.Infrastructure
{
    public delegate void ALDEFENPosTimeoutDelegate();
}
