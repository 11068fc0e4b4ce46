namespace MessageEngine.ISOFields
{
    using System.Text;

    /// <summary>
    /// Fixed-length text in UTF-8, filled with spaces to its length: on the left with pad, else on
    /// the right. The spaces are taken off again when it is read.
    /// </summary>
    public class IF_CHAR : ISOFieldPackager
    {
        public IF_CHAR(int len, string description, bool pad = false) : base(len, description, pad)
        {
        }

        public override byte[] pack(ISOComponent c)
        {
            byte[] data = Encoding.UTF8.GetBytes((string)c.getValue() ?? string.Empty);
            checkLength(data.Length);
            byte[] packed = new byte[length];
            for (int i = 0; i < length; i++)
            {
                packed[i] = (byte)' ';
            }
            data.CopyTo(packed, pad ? length - data.Length : 0);
            return packed;
        }

        public override ISOComponent unpack(int fldno, byte[] b, ref int offset)
        {
            string s = Encoding.UTF8.GetString(b, offset, length);
            offset += length;
            return new ISOField(fldno, pad ? s.TrimStart(' ') : s.TrimEnd(' '));
        }
    }
}
