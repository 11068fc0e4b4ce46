/*
 * Packs a message with numeric, amount, track, non-ASCII text and binary fields through the
 * packager, unpacks the bytes into a fresh message and compares every field. It then checks the
 * MAC routine against a known value and shows that mac_pack leaves field 64 out of what the MAC
 * covers.
 */
using DALLEVO.PcPos.Infrastructure;
using MessageEngine;
using Xunit;

namespace DALLEVO.PcPos.Tests
{
    public class MessageEngineTests
    {
        [Fact]
        public void EveryKindOfFieldPacksAndUnpacksThroughHypercomPackager()
        {
            HypercomPackager pack = new HypercomPackager();
            PcPosMsg msg = new PcPosMsg(Common.ALDEFENMti);
            msg.set(new ISOField(3, "000003"));
            msg.set(new ISOField(4, "12000"));
            msg.set(new ISOField(28, "C00000150"));
            msg.set(new ISOField(35, "6037991234567890=1234"));
            msg.set(new ISOField(41, "1234"));
            msg.set(new ISOField(48, "مبلغ ۱۲ هزار"));
            msg.set(new ISOBinaryField(64, new byte[] { 1, 2, 3, 4, 5, 6, 7, 0xFF }));
            msg.set(new ISOField(105, "تراکنش موفق"));
            msg.setPackager(pack);
            byte[] packed = msg.pack();
            // The first two bytes hold MTI 0300 in BCD. 0xB0 is 1011 0000, which sets bitmap bits
            // 1, 3 and 4: bit 1 flags the secondary bitmap that field 105 needs, and bits 3 and 4
            // mark fields 3 and 4.
            Assert.Equal(new byte[] { 0x03, 0x00, 0xB0 }, packed[..3]);

            PcPosMsg back = new PcPosMsg();
            back.setPackager(pack);
            // unpack returns the number of bytes it consumed, which must be the whole packed
            // buffer.
            Assert.Equal(packed.Length, back.unpack(packed));
            Assert.Equal("0300", back.getMTI());
            Assert.Equal("000003", back.getString(3));
            // Field 4 comes back zero-padded to 12 digits, so 12000 reads as 000000012000.
            Assert.Equal("000000012000", back.getString(4));
            Assert.Equal("C00000150", back.getString(28));
            Assert.Equal("6037991234567890=1234", back.getString(35));
            Assert.Equal("1234", back.getString(41));
            Assert.Equal("مبلغ ۱۲ هزار", back.getString(48));
            // The binary field 64 reads back as lower-case hex.
            Assert.Equal("01020304050607ff", back.getString(64));
            Assert.Equal("تراکنش موفق", back.getString(105));
            // A field that was never set reads as null.
            Assert.Null(back.getString(39));
        }

        [Fact]
        public void MacIsIso9797Algorithm1WithDesOverTheMessageWithoutField64()
        {
            // Expected: the last block of `openssl enc -des-cbc -K 0102030405060708
            // -iv 0000000000000000 -nopad -provider legacy -provider default` over the data padded
            // with zeros to 24 bytes (Python's cryptography, 3DES with K1=K2=K3, gives the same).
            byte[] data = System.Text.Encoding.ASCII.GetBytes("ALDEFEN MAC TEST 123");
            Assert.Equal(System.Convert.FromHexString("F112118E225B50B4"), ISOUtil.CalculateMAC(Common.SSPkey, data));

            PcPosMsg msg = new PcPosMsg(Common.ALDEFENMti);
            msg.set(new ISOField(3, Common.ALDEFENPurchase));
            msg.setPackager(new HypercomPackager());
            // The MAC is taken over mac_pack, the message without field 64. Adding field 64 and
            // recomputing gives the same bytes, which would not hold if mac_pack included it.
            byte[] mac = ISOUtil.CalculateMAC(Common.SSPkey, msg.mac_pack());
            msg.set(new ISOBinaryField(64, mac));
            Assert.Equal(mac, ISOUtil.CalculateMAC(Common.SSPkey, msg.mac_pack()));
        }
    }
}
