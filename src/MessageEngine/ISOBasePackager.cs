/*
 * Turns a PcPosMsg into bytes and back, using an array of per-field packers indexed by field
 * number. On packing, the bitmap is computed from which fields are present, but it is written
 * between the MTI and the data fields. On unpacking, the bitmap read after the MTI decides which
 * field packers consume the following bytes, in field-number order. setFieldPackager must be
 * called first, and its array must cover every field number that can appear.
 */
namespace MessageEngine
{
    using System.Collections.Generic;
    using System.IO;

    /// <summary>
    /// Packs a message as its MTI (field 0), its bitmap (field 1) and its fields in order, each by
    /// the packager that the field table fld holds for its number.
    /// </summary>
    public class ISOBasePackager : ISOPackager
    {
        /// <summary>
        /// Index is the field number; 0 is the MTI packer and 1 is the bitmap packer.
        /// </summary>
        private ISOFieldPackager[] fld;

        public void setFieldPackager(ISOFieldPackager[] fld)
        {
            this.fld = fld;
        }

        public byte[] pack(ISOComponent m)
        {
            PcPosMsg msg = (PcPosMsg)m;
            int maxField = msg.getMaxField();
            // With fields above 64, a 16-byte bitmap is used, and the top bit of its first byte
            // marks the second half.
            byte[] bitmap = new byte[maxField > 64 ? 16 : 8];
            if (maxField > 64)
            {
                bitmap[0] |= 0x80;
            }
            List<byte> packed = new List<byte>(fld[0].pack(msg.getComponent(0)));
            for (int i = 2; i <= maxField; i++)
            {
                if (msg.hasField(i))
                {
                    // Field i sets bit (i-1)%8, counted from the most significant bit, of byte
                    // (i-1)/8: field 3 gives 0x20 in byte 0, and field 64 gives 0x01 in byte 7.
                    bitmap[(i - 1) / 8] |= (byte)(0x80 >> ((i - 1) % 8));
                }
            }
            packed.AddRange(fld[1].pack(new ISOBinaryField(1, bitmap)));
            for (int i = 2; i <= maxField; i++)
            {
                if (msg.hasField(i))
                {
                    packed.AddRange(fld[i].pack(msg.getComponent(i)));
                }
            }
            return packed.ToArray();
        }

        public int unpack(ISOComponent m, byte[] b)
        {
            PcPosMsg msg = (PcPosMsg)m;
            int offset = 0;
            msg.set(fld[0].unpack(0, b, ref offset));
            byte[] bitmap = (byte[])fld[1].unpack(1, b, ref offset).getValue();
            // Checks every bit the bitmap length allows, and each present field advances offset
            // past its bytes.
            for (int i = 2; i <= bitmap.Length * 8; i++)
            {
                if ((bitmap[(i - 1) / 8] & (0x80 >> ((i - 1) % 8))) != 0)
                {
                    msg.set(fld[i].unpack(i, b, ref offset));
                }
            }
            return offset;
        }

        public void unpack(ISOComponent m, Stream input)
        {
            MemoryStream buffer = new MemoryStream();
            // Reads the stream to its end before unpacking; the consumed byte count is discarded.
            input.CopyTo(buffer);
            unpack(m, buffer.ToArray());
        }

        public string getFieldDescription(ISOComponent m, int fldNumber)
        {
            return fld[fldNumber].getDescription();
        }

        public ISOFieldPackager[] getFieldPackager()
        {
            return fld;
        }

        public PcPosMsg createISOMsg()
        {
            return new PcPosMsg();
        }
    }
}
