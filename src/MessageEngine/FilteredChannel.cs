/*
 * A channel whose messages pass through ISOFilter lists, kept separately for the incoming and
 * outgoing directions.
 */
using System.Collections;

namespace MessageEngine
{
    public interface FilteredChannel : ISOChannel, ISOSource
    {
        void addIncomingFilter(ISOFilter filter);
        void addOutgoingFilter(ISOFilter filter);
        /// <summary>
        /// addFilter has no direction in its name, unlike addIncomingFilter and addOutgoingFilter.
        /// </summary>
        void addFilter(ISOFilter filter);
        void removeFilter(ISOFilter filter);
        void removeIncomingFilter(ISOFilter filter);
        void removeOutgoingFilter(ISOFilter filter);
        ArrayList getIncomingFilters();
        ArrayList getOutgoingFilters();
        void setIncomingFilters(ICollection filters);
        void setOutgoingFilters(ICollection filters);
    }
}
