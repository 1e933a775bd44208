/*
 * Holds one value per string key, such as a locale code, plus a fallback that Get returns when the
 * key is blank or has no entry.
 */
using System.Collections.Generic;

namespace Braribex.Tellemex.Platform.Globalization
{
    internal class MultilingualItem<T>
    {
        private readonly T _defaultValue;

        private readonly Dictionary<string, T> _itemMap = new Dictionary<string, T>();

        public MultilingualItem(T defaultValue)
        {
            _defaultValue = defaultValue;
        }

        public T this[string key]
        {
            get { return Get(key); }
            set
            {
                // Write-once: blank keys are ignored, and a later assignment to an existing key is
                // silently dropped, so the first value stored wins.
                if (string.IsNullOrWhiteSpace(key) || _itemMap.ContainsKey(key))
                {
                    return;
                }

                _itemMap.Add(key, value);
            }
        }

        public T Get()
        {
            return _defaultValue;
        }

        public T Get(string key)
        {
            return string.IsNullOrWhiteSpace(key) || !_itemMap.ContainsKey(key) ? Get() : _itemMap[key];
        }

        public Dictionary<string, T>.KeyCollection Keys()
        {
            return _itemMap.Keys;
        }
    }
}
