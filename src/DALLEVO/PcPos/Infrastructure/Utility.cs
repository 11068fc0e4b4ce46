/*
 * Byte-level helpers for the message code: turning hex digit characters into values, an XOR check
 * byte over a buffer, a SHA-1 digest as hex, and packing and unpacking digit strings as BCD, two
 * digits to a byte. The BCD writers and readers share one nibble layout: an even position is the
 * high nibble and an odd position is the low nibble. With padLeft and an odd count, both start at
 * position 1, so the first high nibble stays zero. GetMasked and hexString turn card numbers and
 * bytes into display text.
 */
namespace DALLEVO.PcPos.Infrastructure
{
    using System;
    using System.Security.Cryptography;
    using System.Text;

    internal static class Utility
    {
        /// <summary>
        /// Accepts only '0'-'9' and uppercase 'A'-'F'; lowercase letters throw. For example, 'C'
        /// (0x43) gives 10 + 2 = 12.
        /// </summary>
        internal static byte GetDigit(byte b)
        {
            if ((b >= 0x30) && (b <= 0x39))
            {
                return (byte)(b - 0x30);
            }
            if ((b < 0x41) || (b > 0x46))
            {
                throw new Exception("Invalid Hex String");
            }
            return (byte)(10 + (b - 0x41));
        }

        /// <summary>
        /// XOR of every byte, so an empty array gives 0; for example, {0x01, 0x03} gives 0x02.
        /// </summary>
        internal static byte GetLRC(byte[] input)
        {
            byte lrc = 0;
            int index = 0;
            for (int len = input.Length; len > 0; len--)
            {
                lrc = (byte)(lrc ^ input[index++]);
            }
            return lrc;
        }

        /// <summary>
        /// SHA-1 of the UTF-8 bytes, written as 40 uppercase hex characters.
        /// </summary>
        internal static string SepHash(string input)
        {
            using (SHA1Managed sha = new SHA1Managed())
            {
                byte[] bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(input));
                StringBuilder builder = new StringBuilder(bytes.Length * 2);
                foreach (byte item in bytes)
                {
                    builder.Append(item.ToString("X2"));
                }
                return builder.ToString();
            }
        }

        internal static string BCDToString(byte[] b, int offset, int len, bool padLeft)
        {
            StringBuilder builder = new StringBuilder(len);
            int shiftBits;
            // With an odd length and padLeft, reading starts at nibble 1 and skips the unused high
            // nibble of the first byte; len 3 then reads the low nibble of byte 0 and both nibbles
            // of byte 1.
            int shift = ((1 == (len & 1)) && padLeft) ? 1 : 0;
            for (int i = shift; i < (len + shift); i++)
            {
                shiftBits = (1 == (i & 1)) ? 0 : 4;
                // Nibbles above 9 become the ASCII characters after '9', so 13 becomes '='.
                char c = (char)(((b[offset + (i >> 1)] >> shiftBits) & 15) + 0x30);
                if (c == 'd')
                {
                    c = '=';
                }
                builder.Append(char.ToUpper(c));
            }
            return builder.ToString();
        }

        /// <summary>
        /// Same nibble walk as BCDToString, without its character substitution step.
        /// </summary>
        internal static string BCDToString2(byte[] b, int offset, int len, bool padLeft)
        {
            StringBuilder builder = new StringBuilder(len);
            int shift = ((1 == (len & 1)) && padLeft) ? 1 : 0;
            for (int i = shift; i < (len + shift); i++)
            {
                int shiftBits = (1 == (i & 1)) ? 0 : 4;
                char c = (char)(((b[offset + (i >> 1)] >> shiftBits) & 15) + 0x30);
                builder.Append(char.ToUpper(c));
            }
            return builder.ToString();
        }

        /// <summary>
        /// For a 16-digit number this keeps the first six and the last four digits:
        /// "6037991234567890" gives "603799-**-7890". For 19 digits ending in "000", it shows the
        /// four digits before those zeros instead. Any other length is returned unmasked.
        /// </summary>
        internal static string GetMasked(string pan)
        {
            if (pan.Length == 0x10)
            {
                return (pan.Substring(0, 6) + "-**-" + pan.Substring(pan.Length - 4, 4));
            }
            if (pan.Length == 0x13)
            {
                if (pan.Substring(0x10, 3) != "000")
                {
                    return (pan.Substring(0, 6) + "-**-" + pan.Substring(pan.Length - 4, 4));
                }
                return (pan.Substring(0, 6) + "-**-" + pan.Substring(pan.Length - 7, 4));
            }
            return pan;
        }

        internal static string hexString(byte[] b)
        {
            StringBuilder builder = new StringBuilder(b.Length * 2);
            for (int i = 0; i < b.Length; i++)
            {
                char c1 = (char)(((b[i] >> 4) & 15) + 0x30);
                char c2 = (char)((b[i] & 15) + 0x30);
                // Values 10 to 15 land past '9' and are moved onto 'A'..'F', then lowered; 0xAB
                // gives "ab".
                c1 = (char)((c1 <= '9') ? c1 : (((c1 - '9') + 0x41) - 1));
                c2 = (char)((c2 <= '9') ? c2 : (((c2 - '9') + 0x41) - 1));
                builder.Append(char.ToLower(c1));
                builder.Append(char.ToLower(c2));
            }
            return builder.ToString();
        }

        internal static byte[] StringToBCD(string s, bool padLeft)
        {
            // One byte for every two digits, rounded up: 3 digits need 2 bytes.
            byte[] d = new byte[(s.Length + 1) >> 1];
            return StringToBCD(s, padLeft, d, 0);
        }

        internal static byte[] StringToBCD(string s, bool padLeft, int outputLen)
        {
            int length = s.Length;
            // outputLen is raised to at least the packed size, so the digits are never cut off.
            if (outputLen < ((length + 1) >> 1))
            {
                outputLen = (length + 1) >> 1;
            }
            byte[] packed = new byte[(length + 1) >> 1];
            byte[] result = new byte[outputLen];
            packed = StringToBCD(s, padLeft, packed, 0);
            // Right-aligns the packed digits, leaving leading zero bytes: "123" with padLeft and
            // outputLen 4 gives {0, 0, 0x01, 0x23}.
            Array.Copy(packed, 0, result, outputLen - packed.Length, packed.Length);
            return result;
        }

        internal static byte[] StringToBCD(string s, bool padLeft, byte[] d, int offset)
        {
            int length = s.Length;
            int shift = ((1 == (length & 1)) && padLeft) ? 1 : 0;
            for (int i = shift; i < (length + shift); i++)
            {
                // ORs nibbles into d, so those bytes must start at zero. "123" gives 0x01 0x23
                // with padLeft and 0x12 0x30 without it.
                d[offset + (i >> 1)] = (byte) (d[offset + (i >> 1)] | (GetDigit((byte)s[i - shift]) << ((1 == (i & 1)) ? 0 : 4)));
            }
            return d;
        }

        /// <summary>
        /// Same packing as StringToBCD, written out step by step.
        /// </summary>
        internal static byte[] StringToBCD2(string s, bool padLeft, byte[] d, int offset)
        {
            int length = s.Length;
            int shift = ((1 == (length & 1)) && padLeft) ? 1 : 0;
            for (int i = shift; i < (length + shift); i++)
            {
                int position = offset + (i >> 1);
                byte current = d[position];
                byte digit = GetDigit((byte)s[i - shift]);
                byte nibble;
                if (1 == (i & 1))
                {
                    nibble = digit;
                }
                else
                {
                    nibble = (byte)(digit << 4);
                }
                d[position] = (byte)(current | nibble);
            }
            return d;
        }
    }
}
