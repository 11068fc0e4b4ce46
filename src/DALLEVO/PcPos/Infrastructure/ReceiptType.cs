/*
 * Receipt choices whose explicit numbers fix their integer values.
 */
namespace DALLEVO.PcPos.Infrastructure
{
    public enum ReceiptType
    {
        Customer = 0,
        Merchant = 1,
        Both = 2
    }
}
