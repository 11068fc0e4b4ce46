namespace MessageEngine.ISOFields
{
    using DALLEVO.PcPos.Infrastructure;

    /// <summary>
    /// Digits of varying length as packed BCD after a one-byte BCD length. With track2, the '='
    /// separator of track 2 data travels as the nibble D and comes back as '='.
    /// </summary>
    public class IFB_LLNUM : ISOFieldPackager
    {
        private readonly bool track2;

        public IFB_LLNUM(int len, string description, bool pad, bool track2 = false) : base(len, description, pad)
        {
            this.track2 = track2;
        }

        public override byte[] pack(ISOComponent c)
        {
            string s = (string)c.getValue() ?? string.Empty;
            if (track2)
            {
                s = s.Replace('=', 'D');
            }
            checkLength(s.Length);
            byte[] prefix = Utility.StringToBCD(s.Length.ToString("D2"), true);
            byte[] data = Utility.StringToBCD(s, pad);
            byte[] packed = new byte[prefix.Length + data.Length];
            prefix.CopyTo(packed, 0);
            data.CopyTo(packed, prefix.Length);
            return packed;
        }

        public override ISOComponent unpack(int fldno, byte[] b, ref int offset)
        {
            int len = int.Parse(Utility.BCDToString(b, offset, 2, true));
            offset++;
            string s = Utility.BCDToString(b, offset, len, pad);
            offset += (len + 1) / 2;
            return new ISOField(fldno, s);
        }
    }
}
