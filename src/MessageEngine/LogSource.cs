namespace MessageEngine
{
    /// <summary>
    /// Marks a component that logs; ISOPackager extends it.
    /// </summary>
    public interface LogSource
    {
    }
}
