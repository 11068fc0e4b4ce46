/*
 * Converts between values and packed bytes at a given offset, and reports the packed size for a
 * byte count.
 */
namespace MessageEngine
{
    using System;

    public interface BinaryInterpreter
    {
        void interpret(Byte[] data, Byte[] b, int offset);
        Byte[] uninterpret(Byte[] rawData, int offset, int Length);
        int getPackedLength(int nBytes);
    }
}
