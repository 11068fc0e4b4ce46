/*
 * Language choice for responses; Farsi is 0, the default value.
 */
namespace DALLEVO.PcPos.Infrastructure
{
    public enum ResponseLanguage
    {
        Farsi,
        English
    }
}
