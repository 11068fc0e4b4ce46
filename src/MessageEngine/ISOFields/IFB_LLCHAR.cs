/*
 * Writes text as a BCD byte count followed by its UTF-8 bytes; unpacking reads the count and then
 * that many bytes.
 */
namespace MessageEngine.ISOFields
{
    using System.Text;
    using DALLEVO.PcPos.Infrastructure;

    /// <summary>
    /// Text of varying length in UTF-8 after its length in bytes, two BCD digits in one byte.
    /// </summary>
    public class IFB_LLCHAR : ISOFieldPackager
    {
        protected int prefixDigits = 2;

        public IFB_LLCHAR(int len, string description) : base(len, description, false)
        {
        }

        public override byte[] pack(ISOComponent c)
        {
            // A null value packs as empty text with prefix 0x00; checkLength sees bytes, not
            // characters.
            byte[] data = Encoding.UTF8.GetBytes((string)c.getValue() ?? string.Empty);
            checkLength(data.Length);
            // The count is in bytes: "سطر" is 6 UTF-8 bytes, so "06" is packed to 0x06.
            byte[] prefix = Utility.StringToBCD(data.Length.ToString().PadLeft(prefixDigits, '0'), true);
            byte[] packed = new byte[prefix.Length + data.Length];
            prefix.CopyTo(packed, 0);
            data.CopyTo(packed, prefix.Length);
            return packed;
        }

        public override ISOComponent unpack(int fldno, byte[] b, ref int offset)
        {
            int len = int.Parse(Utility.BCDToString(b, offset, prefixDigits, true));
            // Two prefix digits occupy (2+1)/2 = 1 byte.
            offset += (prefixDigits + 1) / 2;
            string s = Encoding.UTF8.GetString(b, offset, len);
            offset += len;
            return new ISOField(fldno, s);
        }
    }
}
