/*
 * Packs a byte array into exactly the configured length after checkLength; shorter data is
 * zero-filled at the end. Unpacking always takes that fixed length from the offset.
 */
namespace MessageEngine.ISOFields
{
    using System;

    /// <summary>
    /// Fixed-length bytes, filled with zeros to their length.
    /// </summary>
    public class IFB_BINARY : ISOFieldPackager
    {
        public IFB_BINARY(int len, string description) : base(len, description, false)
        {
        }

        public override byte[] pack(ISOComponent c)
        {
            byte[] data = (byte[])c.getValue();
            checkLength(data.Length);
            byte[] packed = new byte[length];
            data.CopyTo(packed, 0);
            return packed;
        }

        public override ISOComponent unpack(int fldno, byte[] b, ref int offset)
        {
            byte[] data = new byte[length];
            Array.Copy(b, offset, data, 0, length);
            offset += length;
            return new ISOBinaryField(fldno, data);
        }
    }
}
