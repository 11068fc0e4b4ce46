using DALLEVO.PcPos.Infrastructure;

namespace DALLEVO.PcPos.BaseClasses
{
    /// <summary>
    /// The COM event interface of PcPosFactory: one method for each of its two events.
    /// </summary>
    [System.Runtime.InteropServices.Guid("5B0E5C7A-3F7D-4C8E-9B1A-2D6F0E4A7C31")]
    [System.Runtime.InteropServices.InterfaceType(System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIDispatch)]
    public interface IPcPosFactoryEventBase
    {
        void PosResultReceived(IPosResult result);
        void CardSwiped(IPosResult result);
    }
}
