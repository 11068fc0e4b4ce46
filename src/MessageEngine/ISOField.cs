namespace MessageEngine
{
    /// <summary>
    /// A field that holds text (digits included).
    /// </summary>
    public class ISOField : ISOComponent
    {
        private string value;

        public ISOField(int n, string v)
        {
            fieldNumber = n;
            value = v;
        }

        public override object getValue()
        {
            return value;
        }
    }
}
