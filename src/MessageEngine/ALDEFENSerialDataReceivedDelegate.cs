namespace MessageEngine
{
    using DALLEVO.PcPos.Infrastructure;

    /// <summary>
    /// Takes a message that a channel received; PcPos.ALDEFENSerialResultReceived is one.
    /// </summary>
    internal delegate PosResult ALDEFENSerialDataReceivedDelegate(PcPosMsg posMsg);
}
