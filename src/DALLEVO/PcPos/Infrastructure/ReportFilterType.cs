/*
 * Report filter kinds, numbered from 0 in declaration order.
 */
namespace DALLEVO.PcPos.Infrastructure
{
    public enum ReportFilterType
    {
        ByDate,
        BySerial,
        ByTime
    }
}
