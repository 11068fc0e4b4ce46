/*
 * Packs message components to bytes and unpacks them from a byte array or a stream. It also
 * creates empty messages and exposes field packagers.
 */
namespace MessageEngine
{
    using System.IO;

    public interface ISOPackager : LogSource
    {
        byte[] pack(ISOComponent m);
        /// <summary>
        /// The array form returns an int; the stream form returns nothing.
        /// </summary>
        int unpack(ISOComponent m, byte[] b);
        void unpack(ISOComponent m, Stream input);
        string getFieldDescription(ISOComponent m, int fldNumber);
        ISOFieldPackager[] getFieldPackager();
        PcPosMsg createISOMsg();
    }
}
