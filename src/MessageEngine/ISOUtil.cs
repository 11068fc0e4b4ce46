namespace MessageEngine
{
    using System;
    using System.Security.Cryptography;

    internal static class ISOUtil
    {
        /// <summary>
        /// The MAC of ISO 9797-1 algorithm 1 with DES: the last block of the DES-CBC encryption
        /// of the data, zero IV, the data padded with zeros to a multiple of 8 bytes.
        /// </summary>
        internal static byte[] CalculateMAC(byte[] key, byte[] data)
        {
            byte[] padded = new byte[(data.Length + 7) / 8 * 8];
            data.CopyTo(padded, 0);
            using (DES des = DES.Create())
            {
                des.Key = key;
                byte[] cipher = des.EncryptCbc(padded, new byte[8], PaddingMode.None);
                return cipher.AsSpan(cipher.Length - 8).ToArray();
            }
        }
    }
}
