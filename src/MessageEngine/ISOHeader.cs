/*
 * A cloneable message header that packs to bytes, unpacks from bytes and carries a source and
 * destination.
 */
namespace MessageEngine
{
    using System;

    public interface ISOHeader : ICloneable
    {
        byte[] pack();
        int unpack(byte[] b);
        void setDestination(string dst);
        string getDestination();
        void setSource(string src);
        string getSource();
        int getLength();
        /// <summary>
        /// Declared for turning a header around, such as for a reply.
        /// </summary>
        void swapDirection();
        object Clone();
    }
}
