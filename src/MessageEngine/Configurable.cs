/*
 * Lets an object receive its settings as a Configuration.
 */
namespace MessageEngine
{
    public interface Configurable
    {
        void setConfiguration(Configuration cfg);
    }
}
