namespace MessageEngine
{
    /// <summary>
    /// A field that holds bytes, such as the MAC in field 64.
    /// </summary>
    public class ISOBinaryField : ISOComponent
    {
        private byte[] value;

        public ISOBinaryField(int n, byte[] v)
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
