namespace DALLEVO.PcPos.Infrastructure
{
    using System;
    using System.Security.Cryptography;
    using System.Text;

    internal static class Utility
    {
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

        internal static byte GetLRC(byte[] input)
        {
            byte num = 0;
            int index = 0;
            for (int num2 = input.Length; num2 > 0; num2--)
            {
                num = (byte)(num ^ input[index++]);
            }
            return num;
        }

        internal static string SepHash(string input)
        {
            using (SHA1Managed managed = new SHA1Managed())
            {
                byte[] bytes = managed.ComputeHash(Encoding.UTF8.GetBytes(input));
                StringBuilder builder = new StringBuilder(bytes.Length * 2);
                foreach (byte num in bytes)
                {
                    builder.Append(num.ToString("X2"));
                }
                return builder.ToString();
            }
        }

        internal static string BCDToString(byte[] b, int offset, int len, bool padLeft)
        {
            StringBuilder builder = new StringBuilder(len);
            int num;
            int num2 = ((1 == (len & 1)) && padLeft) ? 1 : 0;
            for (int i = num2; i < (len + num2); i++)
            {
                num = (1 == (i & 1)) ? 0 : 4;
                char ch = (char)(((b[offset + (i >> 1)] >> num) & 15) + 0x30);
                if (ch == 'd')
                {
                    ch = '=';
                }
                builder.Append(char.ToUpper(ch));
            }
            return builder.ToString();
        }

        internal static string BCDToString2(byte[] b, int offset, int len, bool padLeft)
        {
            StringBuilder builder = new StringBuilder(len);
            int num = ((1 == (len & 1)) && padLeft) ? 1 : 0;
            for (int i = num; i < (len + num); i++)
            {
                int num3 = (1 == (i & 1)) ? 0 : 4;
                char ch = (char)(((b[offset + (i >> 1)] >> num3) & 15) + 0x30);
                builder.Append(char.ToUpper(ch));
            }
            return builder.ToString();
        }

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
                char ch = (char)(((b[i] >> 4) & 15) + 0x30);
                char ch2 = (char)((b[i] & 15) + 0x30);
                ch = (char)((ch <= '9') ? ch : (((ch - '9') + 0x41) - 1));
                ch2 = (char)((ch2 <= '9') ? ch2 : (((ch2 - '9') + 0x41) - 1));
                builder.Append(char.ToLower(ch));
                builder.Append(char.ToLower(ch2));
            }
            return builder.ToString();
        }

        internal static byte[] StringToBCD(string s, bool padLeft)
        {
            byte[] d = new byte[(s.Length + 1) >> 1];
            return StringToBCD(s, padLeft, d, 0);
        }

        internal static byte[] StringToBCD(string s, bool padLeft, int outputLen)
        {
            int length = s.Length;
            if (outputLen < ((length + 1) >> 1))
            {
                outputLen = (length + 1) >> 1;
            }
            byte[] d = new byte[(length + 1) >> 1];
            byte[] destinationArray = new byte[outputLen];
            d = StringToBCD(s, padLeft, d, 0);
            Array.Copy(d, 0, destinationArray, outputLen - d.Length, d.Length);
            return destinationArray;
        }

        internal static byte[] StringToBCD(string s, bool padLeft, byte[] d, int offset)
        {
            int length = s.Length;
            int num2 = ((1 == (length & 1)) && padLeft) ? 1 : 0;
            for (int i = num2; i < (length + num2); i++)
            {
                d[offset + (i >> 1)] = (byte) (d[offset + (i >> 1)] | (GetDigit((byte)s[i - num2]) << ((1 == (i & 1)) ? 0 : 4)));
            }
            return d;
        }

        internal static byte[] StringToBCD2(string s, bool padLeft, byte[] d, int offset)
        {
            int length = s.Length;
            int num2 = ((1 == (length & 1)) && padLeft) ? 1 : 0;
            for (int i = num2; i < (length + num2); i++)
            {
                int num4 = i >> 1;
                int num5 = offset + num4;
                byte num6 = d[num5];
                byte digit = GetDigit((byte)s[i - num2]);
                byte num3;
                if (1 == (i & 1))
                {
                    num3 = digit;
                }
                else
                {
                    num3 = (byte)(digit << 4);
                }
                d[num5] = (byte)(num6 | num3);
            }
            return d;
        }
    }
}
