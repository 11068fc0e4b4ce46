namespace DALLEVO.PcPos.Infrastructure
{
    /// <summary>
    /// The phone bill kinds; sent as their number in field 61.
    /// </summary>
    public enum PhoneBillType
    {
        MidTerm = 1,
        EndTerm = 2
    }
}
