namespace MessageEngine.ISOFields
{
    using System;

    /// <summary>
    /// The bitmap: the primary 8 bytes, and the secondary 8 when its first bit is set.
    /// </summary>
    public class IFB_BITMAP : ISOFieldPackager
    {
        public IFB_BITMAP(int len, string description) : base(len, description, false)
        {
        }

        public override byte[] pack(ISOComponent c)
        {
            return (byte[])c.getValue();
        }

        public override ISOComponent unpack(int fldno, byte[] b, ref int offset)
        {
            byte[] bitmap = new byte[(b[offset] & 0x80) != 0 ? 16 : 8];
            Array.Copy(b, offset, bitmap, 0, bitmap.Length);
            offset += bitmap.Length;
            return new ISOBinaryField(fldno, bitmap);
        }
    }
}
