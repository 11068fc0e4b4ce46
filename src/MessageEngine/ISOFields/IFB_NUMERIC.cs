/*
 * Left-pads digit text with zeros to the field length and packs it as BCD; unpacking reads back
 * the same number of digits.
 */
namespace MessageEngine.ISOFields
{
    using DALLEVO.PcPos.Infrastructure;

    /// <summary>
    /// Fixed-length digits as packed BCD, zero-filled on the left to their full length.
    /// </summary>
    public class IFB_NUMERIC : ISOFieldPackager
    {
        public IFB_NUMERIC(int len, string description, bool pad) : base(len, description, pad)
        {
        }

        public override byte[] pack(ISOComponent c)
        {
            // Padding happens before checkLength, so only values longer than length fail that
            // check.
            string s = ((string)c.getValue() ?? string.Empty).PadLeft(length, '0');
            checkLength(s.Length);
            return Utility.StringToBCD(s, pad);
        }

        public override ISOComponent unpack(int fldno, byte[] b, ref int offset)
        {
            string s = Utility.BCDToString(b, offset, length, pad);
            // A length of 6 digits advances 3 bytes; 5 digits also advance 3 bytes.
            offset += (length + 1) / 2;
            return new ISOField(fldno, s);
        }
    }
}
