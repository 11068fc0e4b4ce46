/*
 * Converts between a string and packed bytes at an offset, and reports the packed size for a count
 * of data units.
 */
namespace MessageEngine
{
    using System;

    public interface Interpreter
    {
        void interpret(string data, Byte[] b, int offset);
        string uninterpret(Byte[] rawData, int offset, int Length);
        int getPackedLength(int nDataUnits);
    }
}
