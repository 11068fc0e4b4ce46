/*
 * Alignment choices whose explicit numbers fix their stored integer values.
 */
namespace DALLEVO.PcPos.Infrastructure
{
    public enum Alignment
    {
        Right = 0,
        Left = 1,
        Center = 2
    }
}
