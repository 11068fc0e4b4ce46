/*
 * Two identifiers numbered 0 and 1 in declaration order.
 */
namespace DALLEVO.PcPos.Infrastructure
{
    public enum MultiPurchaseID
    {
        PurchaseMD,
        MultiPurchadeMID
    }
}
