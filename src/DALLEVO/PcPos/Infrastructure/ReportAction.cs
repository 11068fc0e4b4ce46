namespace DALLEVO.PcPos.Infrastructure
{
    /// <summary>
    /// Numbered from 1: the terminal gets (int)action - 1 in field 57.
    /// </summary>
    public enum ReportAction
    {
        Detail = 1,
        Sum = 2
    }
}
