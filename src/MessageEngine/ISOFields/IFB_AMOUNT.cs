/*
 * Packs signed amount fields of a message as one sign byte followed by BCD digits, and reads them
 * back.
 */
namespace MessageEngine.ISOFields
{
    using DALLEVO.PcPos.Infrastructure;

    /// <summary>
    /// An amount: its sign character ('C' or 'D') as one byte, then its length - 1 digits as
    /// packed BCD.
    /// </summary>
    public class IFB_AMOUNT : ISOFieldPackager
    {
        public IFB_AMOUNT(int len, string description, bool pad) : base(len, description, pad)
        {
        }

        public override byte[] pack(ISOComponent c)
        {
            string s = (string)c.getValue();
            // The sign is dropped and the digits are zero-filled on the left to length - 1;
            // PadLeft never shortens, so an amount with too many digits reaches checkLength and
            // throws.
            string digits = s.Substring(1).PadLeft(length - 1, '0');
            checkLength(digits.Length + 1);
            byte[] data = Utility.StringToBCD(digits, pad);
            byte[] packed = new byte[data.Length + 1];
            packed[0] = (byte)s[0];
            data.CopyTo(packed, 1);
            return packed;
        }

        public override ISOComponent unpack(int fldno, byte[] b, ref int offset)
        {
            string s = (char)b[offset] + Utility.BCDToString(b, offset + 1, length - 1, pad);
            // For length 13: one sign byte plus 12 digits in 13 / 2 = 6 bytes, so offset moves 7.
            offset += 1 + length / 2;
            return new ISOField(fldno, s);
        }
    }
}
