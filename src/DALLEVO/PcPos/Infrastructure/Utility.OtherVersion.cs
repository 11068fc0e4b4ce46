using System;
using System.Text;

namespace DALLEVO.PcPos.Infrastructure
{
    /// <summary>
    /// Helper Class for processing PcPosNet Project
    /// </summary>
    internal static class Utility
    {
        /// <summary>
        /// XOR all bytes in input array
        /// </summary>
        internal static byte GetLRC(byte[] input)
        {
            byte lrc = 0;
            int len = 0;
            int i = 0;
            len = input.Length;
            while (len > 0)
            {
                // XOR is order-independent, and any byte that appears an even number of times
                // cancels out. An empty array yields 0.
                lrc = (byte)(lrc ^ input[i++]);
                len--;
            }
            return (lrc);
        }

        internal static byte GetDigit(byte b)
        {
            // Only '0'-'9' and uppercase 'A'-'F' are accepted. Lowercase hex or any other
            // character throws.
            if ((b >= 0x30) && (b <= 0x39))
                return ((byte)(b - 0x30));
            else if ((b >= 0x41) && (b <= 0x46))
                return ((byte)(10 + b - 0x41));
            else throw new System.Exception("Invalid Hex String");
        }

        /// <summary>
        /// Converts a String to BCD bytes
        /// </summary>
        /// <param name="s">The String to be converted</param>
        /// <param name="padLeft">Whether we pad to left or right</param>
        internal static byte[] StringToBCD(string s, bool padLeft)
        {
            int length = s.Length;
            // Two digits fit in each byte, so odd lengths round up. Example: 5 digits need 3
            // bytes. An empty string gives an empty array.
            byte[] result = new byte[(length + 1) / 2];

            return StringToBCD(s, padLeft, result, 0);
        }

        /// <summary>
        /// Converts a String to BCD bytes
        /// </summary>
        /// <param name="s">The String to be converted</param>
        /// <param name="padLeft">Whether we pad to left or right</param>
        /// <param name="outputLen">Set fix Length for output</param>
        internal static byte[] StringToBCD(string s, bool padLeft, int outputLen)
        {
            int length = s.Length;

            // outputLen is never allowed below what the digits need, so the copy offset never goes
            // negative.
            if (outputLen < ((length + 1) / 2))
                outputLen = (length + 1) / 2;

            byte[] temp = new byte[(length + 1) / 2];
            byte[] result = new byte[outputLen];
            temp = StringToBCD(s, padLeft, temp, 0);
            // The packed digits go at the right end of the fixed-length output and the leading
            // bytes stay zero. Example: "123" with outputLen 4 gives 00 00 01 23.
            Array.Copy(temp, 0, result, outputLen - temp.Length, temp.Length);
            return result;
        }

        /// <summary>
        /// Converts a String to BCD bytes
        /// </summary>
        /// <param name="s">The String to be converted</param>
        /// <param name="padLeft">Whether we pad to left or right</param>
        /// <param name="d">The target array</param>
        /// <param name="offset">Start position in target array</param>
        internal static byte[] StringToBCD(string s, bool padLeft, byte[] d, int offset)
        {
            int length = s.Length;
            // With odd length and padLeft, writing starts at nibble 1, so the first high nibble
            // stays zero. Example: "123" gives 0x01 0x23, or 0x12 0x30 without padLeft.
            int shift = ((length & 0x01) == 0x01) && padLeft ? 1 : 0;

            for (int i = shift; i < length + shift; i++)
                d[offset + (i >> 1)] |= (byte)(GetDigit((byte)s[i - shift]) << (((i & 0x01) == 0x01) ? 0 : 4));
            return (d);
        }

        /// <summary>
        /// Converts a String to BCD bytes
        /// Overwrites data in d ONLY
        /// Ignores Lowest 4-bits in d
        /// </summary>
        /// <param name="s">The String to be converted</param>
        /// <param name="padLeft">Whether we pad to left or right</param>
        /// <param name="d">The target array</param>
        /// <param name="offset">Start position in target array</param>
        internal static byte[] StringToBCD2(string s, bool padLeft, byte[] d, int offset)
        {
            int length = s.Length;
            int shift = ((length & 0x01) == 0x01) && padLeft ? 1 : 0;

            byte tByte, tByte2;
            int tAdd;

            for (int i = shift; i < length + shift; i++)
            {
                tAdd = offset + (i >> 1);
                tByte = d[tAdd];
                tByte2 = GetDigit((byte)s[i - shift]);
                // Even positions take the high nibble. The existing byte is ORed in, so other bits
                // already set in d are kept.
                if ((i & 0x01) != 0x01)
                    tByte2 <<= 4;
                d[tAdd] = (byte)(tByte | tByte2);
            }
            return (d);
        }

        /// <summary>
        /// Converts a block of BCD to a string
        /// </summary>
        /// <param name="b">The bytes to be converted</param>
        /// <param name="offset">Start position in target array</param>
        /// <param name="len">Length to be converted</param>
        /// <param name="padLeft">Whether we pad to left or right</param>
        internal static string BCDToString(byte[] b, int offset, int len, bool padLeft)
        {
            System.Text.StringBuilder result = new System.Text.StringBuilder(len);
            // This uses the same nibble layout as StringToBCD, so an odd-length value packed with
            // padLeft is read back by skipping its leading zero nibble.
            int shift = ((len & 0x01) == 0x01) && padLeft ? 1 : 0;

            int i;
            int shiftBits;
            char c;

            for (i = shift; i < len + shift; i++)
            {
                // Even positions read the high nibble and odd positions read the low nibble.
                shiftBits = ((i & 0x01) == 0x01) ? 0 : 4;
                c = (char)(((b[offset + (i >> 1)] >> shiftBits) & 0x0f) + 0x30);
                if (c == 'd')
                    c = '=';
                result.Append(Char.ToUpper(c));
            }
            return (result.ToString());
        }

        /// <summary>
        /// Converts a block of BCD to a string
        /// </summary>
        /// <param name="b">The bytes to be converted</param>
        /// <param name="offset">Start position in target array</param>
        /// <param name="len">Length converted</param>
        /// <param name="padLeft">Whether we pad to left or right</param>
        internal static string BCDToString2(byte[] b, int offset, int len, bool padLeft)
        {
            System.Text.StringBuilder result = new System.Text.StringBuilder(len);
            int shift = ((len & 0x01) == 0x01) && padLeft ? 1 : 0;

            int i;
            int shiftBits;
            char c;

            for (i = shift; i < len + shift; i++)
            {
                shiftBits = ((i & 0x01) == 0x01) ? 0 : 4;
                // A nibble above 9 becomes one of the characters ':' to '?' rather than a hex
                // letter.
                c = (char)(((b[offset + (i >> 1)] >> shiftBits) & 0x0f) + 0x30);
                result.Append(Char.ToUpper(c));
            }
            return (result.ToString());
        }

        /// <summary>
        /// Masked PAN to display to user
        /// </summary>
        internal static string GetMasked(string pan)
        {
            if (pan.Length == 16)
            {
                return pan.Substring(0, 6) + "-**-" + pan.Substring(pan.Length - 4, 4);
            }
            else if (pan.Length == 19)
            {
                // A 19-character PAN ending in "000" has its last four real digits at positions 12
                // to 15. Example: "1234567890123456000" gives "123456-**-3456".
                if (pan.Substring(16, 3) != "000")
                    return pan.Substring(0, 6) + "-**-" + pan.Substring(pan.Length - 4, 4);
                else
                    return pan.Substring(0, 6) + "-**-" + pan.Substring(pan.Length - 7, 4);
            }
            else
            {
                // Lengths other than 16 and 19 are returned unmasked.
                return pan;
            }
        }

        internal static string hexString(byte[] b)
        {
            System.Text.StringBuilder result = new System.Text.StringBuilder(b.Length * 2);
            char c1, c2;
            for (int i = 0; i < b.Length; i++)
            {
                c1 = (char)((b[i] >> 4 & 0x0f) + 0x30);
                c2 = (char)((b[i] & 0x0f) + 0x30);
                // Nibbles 10 to 15 land on ':' to '?' after adding 0x30, and this moves them to
                // 'A' to 'F'. They are then lowercased, so the output is lowercase hex.
                c1 = (char)((c1 <= '9') ? c1 : c1 - 0x39 + 0x41 - 1);
                c2 = (char)((c2 <= '9') ? c2 : c2 - 0x39 + 0x41 - 1);
                result.Append(Char.ToLower(c1));
                result.Append(Char.ToLower(c2));
            }
            return (result.ToString());
        }

        internal static string SepHash(string input)
        {
            using (System.Security.Cryptography.SHA1Managed sha = new System.Security.Cryptography.SHA1Managed())
            {
                // The text is hashed as UTF-8 bytes. The 20-byte digest becomes 40 uppercase hex
                // characters.
                byte[] b = sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(input));

                System.Text.StringBuilder result = new System.Text.StringBuilder(b.Length * 2);

                foreach (byte item in b)
                {
                    result.Append(item.ToString("X2"));
                }

                return result.ToString();
            }
        }
    } //end class Utility
}
