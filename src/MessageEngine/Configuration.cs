/*
 * Declares typed access to named properties, each with or without a default value. It also covers
 * multi-valued lookups, nested elements and writes.
 */
namespace MessageEngine
{
    using System.Collections.Generic;

    public interface Configuration
    {
        new string get(string propertyName);
        new string get(string propertyName, string defaultValue);
        int getInt(string propertyName);
        int getInt(string propertyName, int defaultValue);
        long getLong(string propertyName);
        long getLong(string propertyName, long defaultValue);
        double getDouble(string propertyName);
        double getDouble(string propertyName, double defaultValue);
        bool getBoolean(string propertyName);
        bool getBoolean(string propertyName, bool defaultValue);
        /// <summary>
        /// Returns nested configuration blocks under an element name, as their own Configuration
        /// objects.
        /// </summary>
        Configuration[] getElement(string ElementName);
        void put(string name, object value);
        string getProperty(string name);
        /// <summary>
        /// The plural getters return every value stored under one name, where the singular getters
        /// return one.
        /// </summary>
        string[] getAll(string propertyName);
        int[] getInts(string propertyName);
        long[] getLongs(string propertyName);
        double[] getDoubles(string propertyName);
        bool[] getBooleans(string propertyName);
        KeyValuePair<string, string>[] getProperties();
    }
}
