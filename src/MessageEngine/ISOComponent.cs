namespace MessageEngine
{
    /// <summary>
    /// A message or one of its fields, found by its number.
    /// </summary>
    public abstract class ISOComponent
    {
        protected int fieldNumber;

        public int getKey()
        {
            return fieldNumber;
        }

        public abstract object getValue();
    }
}
