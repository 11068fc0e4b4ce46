namespace DALLEVO.PcPos.Infrastructure
{
    /// <summary>
    /// Where PcPosFactory sends its calls; None, the default, sends them nowhere.
    /// </summary>
    public enum MediaType
    {
        None,
        Com,
        Network
    }
}
