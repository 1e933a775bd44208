/*
 * Keeps named string, long and string-array values in one string-keyed dictionary and exposes them
 * to COM through the Bundle interface. Typed getters fetch through get(), which throws
 * MissingFieldException for an absent key, and then convert the value. Every put goes through
 * put(), which rejects a key that is already present.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Braribex.Identity
{
    [ComVisible(true)]
    [Guid("8FC3D564-4F7D-4326-B8D6-BE4F55EECBC9")]
    [ClassInterface(ClassInterfaceType.None)]
    internal class BundleImpl : Bundle
    {
        private Dictionary<string, object> collection = new Dictionary<string, object>();

        public string getString(string key)
        {
            // Convert.ToString turns a stored long such as 42 into "42", and a stored null into an
            // empty string.
            return Convert.ToString(get(key));
        }

        public long getLong(string key)
        {
            // A stored string is parsed, so "42" gives 42 and non-numeric text throws
            // FormatException.
            return Convert.ToInt64(get(key));
        }

        public string[] getStringArray(string key)
        {
            // Throws InvalidCastException unless the key holds a string array; the clone keeps
            // callers from changing the stored array.
            return (string[])((string[])(get(key))).Clone();
        }

        public void putString(string key, string value)
        {
            put(key, value);
        }

        public void putLong(string key, long value)
        {
            put(key, value);
        }

        public void putStringArray(string key, string[] value)
        {
            put(key, value.Clone());
        }

        public bool containsKey(string key)
        {
            return collection.ContainsKey(key);
        }

        public string[] getKeys()
        {
            List<string> keyList = new List<string>();
            foreach (KeyValuePair<string, object> pair in collection)
            {
                keyList.Add(pair.Key);
            }
            return keyList.ToArray();
        }

        private object get(string key)
        {
            object value = null;
            if (!collection.TryGetValue(key, out value))
            {
                throw new MissingFieldException();
            }
            return value;
        }

        private void put(string key, object value)
        {
            // Dictionary.Add throws ArgumentException for a duplicate key, so a value cannot be
            // overwritten.
            collection.Add(key, value);
        }
    }
}
