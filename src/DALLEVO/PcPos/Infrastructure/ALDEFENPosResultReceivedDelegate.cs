/*
 * Handler signature that takes one IPosResult and returns nothing.
 */
namespace DALLEVO.PcPos.Infrastructure
{
    public delegate void ALDEFENPosResultReceivedDelegate(IPosResult result);
}
