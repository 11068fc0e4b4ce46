/*
 * Receives log events, with or without a terminal ID, and returns a LogEvent.
 */
namespace MessageEngine
{
    public interface LogListener
    {
        LogEvent log(LogEvent ev);
        LogEvent log(LogEvent ev, string TermId);
    }
}
