/*
 * Two-valued choice; Sync is 0, so it is the default value.
 */
namespace DALLEVO.PcPos.Infrastructure
{
    public enum AsyncType
    {
        Sync,
        Async
    }
}
